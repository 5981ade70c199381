using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Ixrilio.Core {
  /// <summary>Mount max-health retarget.</summary>
  public static class MountHealth {
    /// <summary>1.0 = health always full; raise it to make the mount tougher.</summary>
    public const float MinMult = 1.0f, MaxMult = 10.0f;

    /// <summary>
    /// NaN or infinite multipliers fall back to 1.0, so a bad option leaves the mount untouched.
    /// Any other value stays within 1..10.
    /// </summary>
    public static float Clamp(float mult) {
      return float.IsNaN(mult) || float.IsInfinity(mult) ? MinMult : Math.Max(MinMult, Math.Min(MaxMult, mult));
    }

    /// <summary>The multiplier to apply to this tick's base max (1.0 = leave it alone).</summary>
    public static float Want(bool enabled, bool mountKind, bool tamed, bool saddled, bool dead, float option) {
      // If any condition fails (disabled, wrong kind, untamed, unsaddled or dead), the result is
      // 1.0, which Decide treats as "restore the base max".
      return !enabled || !mountKind || !tamed || !saddled || dead ? MinMult : Clamp(option);
    }

    public struct Plan {
      public bool Change;
      public float Base, NewMax, NewHealth, NewApplied;
      /// <summary>The mount was at full health, so top it up. Mid-damage stays put.</summary>
      public bool Full;
    }

    /// <summary>Re-derive from the base so a multiplier change doesn't stack, and
    /// scale health by the fraction the mount was at.</summary>
    public static Plan Decide(float curMax, float curHealth, float applied, float setMax, float want) {
      // The default plan makes no change and sets NewApplied to 1.0, so a caller that stores it
      // forgets any earlier multiplier.
      var p = new Plan { NewApplied = MinMult };
      // A max at or below 0.001 would produce a meaningless base after the division below, so bail
      // out with no change.
      if (float.IsNaN(curMax) || float.IsInfinity(curMax) || curMax <= 0.001f
          || float.IsNaN(curHealth)) return p;
      want = Clamp(want);
      if (float.IsNaN(applied) || applied < MinMult) applied = MinMult;
      // The stored multiplier counts only while the current max still equals the max last set,
      // within 0.05% or 0.01. If the max was rewritten elsewhere, the current max becomes the new
      // base. Example: setMax 500 trusts curMax 500.2 but not 510.
      if (applied <= MinMult + 0.0001f || Math.Abs(curMax - setMax) > Math.Max(0.01f, curMax * 0.0005f))
        applied = MinMult;

      // Example: curMax 300, reached with applied 3, gives base 100. Then want 2 gives a target of
      // 200, not 600.
      float baseMax = curMax / applied;
      float target  = baseMax * want;
      p.Base = baseMax; p.NewApplied = want;
      // Skip when the target already matches and the multiplier is unchanged, so a repeated tick
      // never rewrites health.
      if (Math.Abs(target - curMax) < 0.005f
          && (Math.Abs(applied - want) < 0.0001f || (applied <= MinMult && want <= MinMult))) return p;

      // The fraction is clamped to 0..1, so overhealed or negative health still maps into the new
      // max. Example: 150 of 200 with a target of 400 gives 300.
      float frac = Math.Max(0f, Math.Min(1f, curHealth / curMax));
      p.Change = true; p.NewMax = target; p.NewHealth = frac * target;
      // The tolerance absorbs float rounding left by earlier rescales.
      p.Full = frac >= 0.9999f;
      return p;
    }
  }

  /// <summary>Mount input shaping plus speed and turn caps.</summary>
  public static class MountInput {
    /// <summary>
    /// Stick dead zone: a magnitude below 0.25 reads as zero for forward, strafe and steer.
    /// </summary>
    public const float Dead = 0.25f;
    public const float RiderBuffMax = 1.15f;
    public const float LoxTopCap = 18f;
    public const float WolfTopCap = 17.25f;
    public const float OtherCapMult = 1.15f;
    public const float VanillaRideBonus = 1.25f;
    public const float SwimCapMult = 1.15f;

    public struct Cmd {
      public float Forward, Side, Turn;
      public bool Run, Walk;
      public bool Moving { get { return Math.Abs(Forward) > 0.0001f || Math.Abs(Side) > 0.0001f; } }
      public bool Idle   { get { return !Moving && Math.Abs(Turn) < 0.0001f; } }
    }

    public static Cmd Decide(float fwd, float steer, float strafe, bool walkMod, bool canRun, bool reverseOn, float reverseFactor, bool strafeOn) {
      // Separate horizontal axes keep the two-thumbstick mounted layout: left stick
      // forward/back + turn, right stick can add true side drift.
      return DecideScaled(fwd, steer, strafe, walkMod, canRun, reverseOn, reverseFactor, strafeOn, 1f);
    }

    public static Cmd DecideScaled(float fwd, float steer, float strafe, bool walkMod, bool canRun, bool reverseOn, float reverseFactor, bool strafeOn, float strafeFactor) {
      var c = new Cmd();
      // Abs(NaN) < Dead is false, so the explicit NaN test is what zeroes a NaN axis.
      float f = Math.Abs(fwd) < Dead || float.IsNaN(fwd) ? 0f : Math.Max(-1f, Math.Min(1f, fwd));
      // Backward input is dropped entirely unless reverse is enabled.
      if (f < 0f && !reverseOn) f = 0f;
      float st = strafeOn && Math.Abs(strafe) >= Dead && !float.IsNaN(strafe) ? Math.Max(-1f, Math.Min(1f, strafe)) : 0f;
      float t = Math.Abs(steer) < Dead || float.IsNaN(steer) ? 0f : Math.Max(-1f, Math.Min(1f, steer));
      // Only forward input can run. Reverse and pure side drift never run.
      c.Run = f > 0f && !walkMod && canRun;
      // Walk covers any movement that is not running, including reverse and strafe.
      c.Walk = !c.Run && (f != 0f || st != 0f);
      // The reverse factor stays within 0.2..1, and NaN gives 0.6. Example: full back stick with
      // 0.6 gives Forward -0.6.
      float rf = Math.Max(0.2f, Math.Min(1f, float.IsNaN(reverseFactor) ? 0.6f : reverseFactor));
      float back = f < 0f ? f * rf : f;
      float sf = float.IsNaN(strafeFactor) ? 1f : Math.Max(0.2f, Math.Min(1f, strafeFactor));
      st *= sf;
      float mag = (float)Math.Sqrt(back * back + st * st);
      // Forward and side are normalised together, so a diagonal never exceeds unit length.
      // Example: 1 and 1 become about 0.707 each. Turn is not part of the magnitude.
      if (mag > 1f) { back /= mag; st /= mag; }
      c.Forward = back; c.Side = st; c.Turn = t;
      return c;
    }

    public static float FixedTopCap(bool lox, bool wolf, float baseRun) {
      if (lox) return LoxTopCap;
      if (wolf) return WolfTopCap;
      float baseSpeed = float.IsNaN(baseRun) || baseRun < 0f ? 0f : baseRun;
      // Other mounts get base run × 1.25 × 1.15, kept within 1..18. Example: base 8 gives 11.5.
      return Math.Max(1f, Math.Min(LoxTopCap, baseSpeed * VanillaRideBonus * OtherCapMult));
    }

    public static float VanillaTop(float baseRun, float vanillaFactor) {
      float baseSpeed = float.IsNaN(baseRun) || baseRun < 0f ? 0f : baseRun;
      float factor = float.IsNaN(vanillaFactor) || vanillaFactor < 1f ? 1f : vanillaFactor;
      return baseSpeed * factor;
    }

    public static float MountTopCap(bool lox, bool wolf, float baseRun, float vanillaFactor) {
      // The larger cap wins, so a vanilla factor above the fixed cap is never clipped.
      return Math.Max(FixedTopCap(lox, wolf, baseRun), VanillaTop(baseRun, vanillaFactor));
    }

    /// <summary>Swim speed cap: the mount's swim speed times SwimCapMult, at least 0.5.</summary>
    public static float MountSwimCap(float baseSwim) {
      float s = float.IsNaN(baseSwim) || baseSwim < 0f ? 0f : baseSwim;
      // The 0.5 floor keeps the cap positive for a mount with a zero or invalid swim speed.
      return Math.Max(0.5f, s * SwimCapMult);
    }

    /// <summary>Which speed limit applies this tick: true = ground top, false =
    /// swim top. A mount on the ground OR aboard a boat caps at the
    /// ground top; in open water it swims.</summary>
    public static bool UseGroundRef(bool swimming, bool onGround, bool overShip) {
      // Swimming overrides ground contact and the boat check.
      return !swimming && (onGround || overShip);
    }

    /// <summary>Is a point inside a ship's footprint, local space? Half-width /
    /// half-depth plus a margin for the hull.</summary>
    public static bool InsideFootprint(float x, float z, float w, float d, float margin) {
      if (float.IsNaN(x) || float.IsNaN(z) || float.IsNaN(w) || float.IsNaN(d)) return false;
      float m = float.IsNaN(margin) || margin < 0f ? 0f : margin;
      // Width and depth go through Abs, so negative extents still work.
      return Math.Abs(x) <= Math.Abs(w) * 0.5f + m && Math.Abs(z) <= Math.Abs(d) * 0.5f + m;
    }

    /// <summary>Factor that clamps the horizontal (vx,vz) magnitude to cap, vertical
    /// untouched - the lateral cap must not clip a legit jump or fall.</summary>
    public static float CapScale(float vx, float vz, float cap) {
      // Bad input or a non-positive cap leaves the velocity unscaled.
      if (float.IsNaN(vx) || float.IsNaN(vz) || float.IsNaN(cap) || cap <= 0f) return 1f;
      float m = vx * vx + vz * vz;
      // Squared magnitudes avoid the square root in the common under-cap case. Example: (6,8) with
      // cap 5 gives 0.5.
      if (m <= cap * cap) return 1f;
      return cap / (float)Math.Sqrt(m);
    }

    /// <summary>Ride speed: base speed scaled and floored, with the rider buff and
    /// the vanilla factor layered on, clamped to a cap, then expressed back as a
    /// run speed before the vanilla factor.</summary>
    public static float RideRun(float baseRun, float mult, float floor, float buff, float vanillaFactor, float cap) {
      float baseSpeed = float.IsNaN(baseRun) || baseRun < 0f ? 0f : baseRun;
      float mult2 = float.IsNaN(mult) || mult < 0f ? 1f : mult;
      float floor2 = float.IsNaN(floor) ? 0f : floor;
      float buff2 = float.IsNaN(buff) ? 1f : Math.Max(1f, Math.Min(RiderBuffMax, buff));
      float extended = float.IsNaN(vanillaFactor) || vanillaFactor < 1f ? 1f : vanillaFactor;
      // A NaN or non-positive cap falls back to 22.
      float fixedCap = float.IsNaN(cap) || cap <= 0f ? 22f : cap;
      float managedRes = Math.Max(baseSpeed * mult2, floor2);
      float managed = Math.Min(managedRes * buff2 * extended, fixedCap);
      // Dividing the factor back out lets RideTop multiply it in again and land exactly on the
      // capped speed. Example: base 10, buff 1.1, factor 1.25 gives 13.75, returned as 11. With
      // cap 12 it returns 9.6.
      return Math.Max(0f, managed / extended);
    }

    public static float RideTop(float runSpeed, float vanillaFactor) {
      float extended = float.IsNaN(vanillaFactor) || vanillaFactor < 1f ? 1f : vanillaFactor;
      return runSpeed * extended;
    }

    /// <summary>Picks the primary and secondary attack. When no second attack
    /// exists, the variant is used if the primary has a secondary of its own.</summary>
    public static void PickAttacks(IList<string> names, IList<string> anims, bool primaryHasSecondary,
        out int primary, out int secondary, out bool variant) {
      primary = -1; secondary = -1; variant = false;
      int n = names == null ? 0 : names.Count;
      if (n == 0) return;
      primary = 0;
      // A missing or null clip counts as empty, and an empty clip never qualifies as a different
      // one.
      string pa = anims != null && anims.Count > 0 ? (anims[0] ?? "") : "";
      // Prefer a different animation clip: it is visibly different.
      for (int i = 1; i < n && secondary < 0; i++) {
        string a = anims != null && i < anims.Count ? (anims[i] ?? "") : "";
        if (a.Length > 0 && a != pa) secondary = i;
      }
      if (secondary < 0) {
        // No visibly different swing: fall back to a different attack name, accepting
        // an identical clip - that is still a different attack.
        for (int i = 1; i < n && secondary < 0; i++)
          if (names[i] != names[0]) secondary = i;
      }
      // The variant is used only when neither search found a separate secondary.
      if (secondary < 0) variant = primaryHasSecondary;
    }

    /// <summary>Turn rate (deg/s): vanilla rate scaled and floored, times the
    /// sensitivity, then capped at the player's own turn rate times max(1, sensitivity).
    /// Never below 30.</summary>
    public static float TurnRate(float baseRate, float mult, float floor, float sens, float playerRun = 300f) {
      if (float.IsNaN(baseRate) || float.IsNaN(mult) || float.IsNaN(floor)) return 30f;
      // Sensitivity stays within 0.1..2, and NaN gives 0.6.
      float s = float.IsNaN(sens) ? 0.6f : Math.Max(0.1f, Math.Min(2f, sens));
      float shaped = Math.Max(baseRate * mult, floor) * s;
      // The ceiling grows only for sensitivity above 1. Example: base 90, mult 2, floor 120, sens
      // 1.5 gives 270 under a top of 450.
      float top = playerRun * Math.Max(1f, s);
      return Math.Max(30f, Math.Min(shaped, top));
    }
  }

  /// <summary>Procedural jump pose for a mount's legs: anticipation, airtime and landing.</summary>
  public static class MountJumpPose {
    public const float Anticipation = 0.12f, Landing = 0.28f, MaxAge = 3f;

    /// <summary>Airtime of a vertical launch: 2 * vy / g, clamped to 0.25..3s.</summary>
    public static float AirTime(float vy, float g) {
      // Gravity below 1 or NaN falls back to 9.81, and its sign is ignored. Example: vy 4.8 gives
      // about 0.98 s.
      float gg = float.IsNaN(g) || Math.Abs(g) < 1f ? 9.81f : Math.Abs(g);
      float v = float.IsNaN(vy) ? 4.8f : Math.Max(0.5f, Math.Min(15f, vy));
      return Math.Max(0.25f, Math.Min(3f, 2f * v / gg));
    }

    public static float Total(float anticipation, float air, float landing) { return anticipation + air + landing; }

    public static float Smooth(float x) {
      x = x < 0f ? 0f : x > 1f ? 1f : x;
      // Smoothstep gives zero slope at both ends, so curve segments join without kinks.
      return x * x * (3f - 2f * x);
    }

    /// <summary>Value of a toy curve packed as t1, v1, t2, v2, ... at t, with
    /// smoothstep segments and endpoint plateaus.</summary>
    public static float Eval(float[] k, float t) {
      // Key times must ascend. A time before the first key holds the first value.
      if (k == null || k.Length < 2 || float.IsNaN(t)) return 0f;
      if (t <= k[0]) return k[1];
      for (int i = 2; i < k.Length; i += 2) {
        if (t <= k[i]) {
          float t0 = k[i - 2], t1 = k[i];
          // Two keys at the same time jump to the later value instead of dividing by zero.
          float a = t1 > t0 ? (t - t0) / (t1 - t0) : 1f;
          return k[i - 1] + (k[i + 1] - k[i - 1]) * Smooth(a);
        }
      }
      return k[k.Length - 1];
    }

    public struct Pose {
      public float FrontUp, FrontLow, HindUp, HindLow, Pitch, Dip;
    }

    public static Pose At(float t, float a, float air, float land) {
      var p = new Pose();
      // The minimum phase lengths keep every key time strictly increasing.
      a = Math.Max(0.02f, a);
      air = Math.Max(0.1f, air);
      land = Math.Max(0.05f, land);
      // Outside the jump window every pose channel is zero.
      if (float.IsNaN(t) || t <= 0f || t >= a + air + land) return p;
      float phaseA = a;
      // Markers are fractions of the airtime. Example: a 0.12, air 1, land 0.28 gives 0.12, 0.27,
      // 0.62, 0.97, 1.12, 1.204, 1.4.
      float phaseC = a + 0.15f * air;
      float phaseD = a + 0.50f * air;
      float phaseE = a + 0.85f * air;
      float phaseL = a + air;
      float phaseM = phaseL + 0.3f * land;
      float phaseN = phaseL + land;
      p.FrontUp = Eval(new float[] {
        0, 0, phaseA, 0.15f, phaseC, 0.9f, phaseD, 0.7f,
        phaseE, 0.5f, phaseL, 0.3f, phaseM, 0.1f, phaseN, 0 }, t);
      p.FrontLow = Eval(new float[] {
        0, 0, phaseA, 0.2f, phaseC, 0.9f, phaseD, 0.9f,
        phaseE, 0.2f, phaseL, 0, phaseM, 0.25f, phaseN, 0 }, t);
      p.HindUp = Eval(new float[] {
        0, 0, phaseA, 0.4f, phaseC, -0.8f, phaseD, 0.1f,
        phaseE, 0.6f, phaseL, 0.5f, phaseM, 0.3f, phaseN, 0 }, t);
      p.HindLow = Eval(new float[] {
        0, 0, phaseA, 0.3f, phaseC, 0, phaseD, 0.8f,
        phaseE, 0.4f, phaseL, 0.1f, phaseM, 0.3f, phaseN, 0 }, t);
      // Pitch: nose-down load, scoop under the jump, nose-up flight, level at contact.
      p.Pitch = Eval(new float[] {
        0, 0, a, -0.4f, phaseC, 0.6f, phaseD, 0f,
        phaseE, -0.4f, phaseL, -0.2f, phaseN, 0 }, t);
      // Dip peaks at the crouch before takeoff and again 30% into the landing.
      p.Dip = Eval(new float[] {
        0, 0, phaseA, 1f, phaseC, 0, phaseL, 0, phaseM, 0.8f, phaseN, 0 }, t);
      return p;
    }

    /// <summary>Safety cap on the pose strength: an option above 2 would throw each
    /// toy bone out of the mesh.</summary>
    public static float Strength(float option, bool ownClip) {
      if (float.IsNaN(option) || option <= 0f) return 0f;
      return Math.Min(2f, option);
    }

    /// <summary>Age of a jump-clip play, or null once it is older than
    /// min(3s, total); the small negative floor absorbs clock-phase slack.</summary>
    public static float? Age(double nowSeconds, double startSeconds, float total) {
      double age = nowSeconds - startSeconds;
      // Age beyond min(3, total) ends the play. Slack down to -0.3 s is returned as 0.
      if (double.IsNaN(age) || age < -0.3 || age > Math.Min(MaxAge, total))
        return null;
      return (float)Math.Max(0.0, age);
    }

    /// <summary>Splits a bone name into lower-case letter tokens, breaking at
    /// non-letters and at camel-case boundaries.</summary>
    public static List<string> Tokens(string name) {
      var toks = new List<string>();
      if (string.IsNullOrEmpty(name)) return toks;
      var sb = new System.Text.StringBuilder();
      for (int i = 0; i < name.Length; i++) {
        char c = name[i];
        if (!char.IsLetter(c)) {
          if (sb.Length > 0) { toks.Add(sb.ToString().ToLowerInvariant()); sb.Clear(); }
          continue;
        }
        // Only a lower-to-upper change splits, so a run of capitals stays one token. Example:
        // "LeftFootIK" gives left, foot, ik, and "Leg_L2" gives leg, l.
        if (char.IsUpper(c) && sb.Length > 0 && !char.IsUpper(name[i - 1])) {
          toks.Add(sb.ToString().ToLowerInvariant());
          sb.Clear();
        }
        sb.Append(c);
      }
      if (sb.Length > 0) toks.Add(sb.ToString().ToLowerInvariant());
      return toks;
    }

    static readonly string[] NotLeg = {
      "tail","ear","ears","jaw","head","neck","tongue","nose","eye","eyes",
      "whisker","whiskers","snout","mouth","lip","hair","cloth","cape","ik",
      "target","pole","hook","attach","saddle","rope","bag","horn","horns",
      "tusk","antler","antlers","beard","mane" };

    public static bool IsNotLeg(string name) {
      var toks = Tokens(name);
      // A name with no letters is excluded.
      if (toks.Count == 0) return true;
      // Matching is per whole token, so a token like "earth" does not match "ear".
      foreach (var t in toks) if (Array.IndexOf(NotLeg, t) >= 0) return true;
      return false;
    }

    /// <summary>A bone rides in a clean chain of two to six bones.</summary>
    public static bool ChainOk(int bones) { return bones >= 2 && bones <= 6; }

  }
}
