using System;

namespace Ixrilio.Core {
  /// <summary>ZDO save and refresh rules: when a fire, smelter or snow pile must
  /// actually write its state, and whether an object is near enough to matter.</summary>
  public static class NetRules {
    public const long TicksPerSecond = 10000000L;

    /// <summary>Per-ZDO memory for the fire save decision.</summary>
    public struct FireMem {
      public bool Has, PrevConsuming;
      public long PrevTick, SeenLast;
    }
    public struct FireStep {
      public bool WriteTime, WriteFuel;
      public float Fuel;
      public long LastTime;
    }

    /// <summary>Per-ZDO fire save decision: a burning fire writes its time together
    /// with its fuel whenever the fuel crosses an integer or the half threshold, or
    /// after burnSecs; a cold or already-dry fire writes its time only after idleSecs.</summary>
    /// <param name="fuel">Fuel the snapshot stored.</param>
    /// <param name="last">Time ticks the snapshot stored.</param>
    public static FireStep Fire(float fuel, long last, long now, bool consuming, bool resumable,
        float secPerFuel, float halfThreshold, ref FireMem m,
        double burnSecs, double idleSecs, bool force) {
      var s = new FireStep { Fuel = fuel, LastTime = last };
      // Continuity means the stored time is the one last written, the clock moved forward, and the
      // gap is at most 6 s. Anything else forces a full write.
      bool cont = m.Has && m.SeenLast == last && now >= m.PrevTick
                  && (now - m.PrevTick) <= 60000000L; // lull gap: full write
      if (consuming && secPerFuel > 0f) {
        // Continuous burn: closed-form catch-up fuel = fuel - elapsed/secPerFuel.
        // A consuming span broken by a dry, non-consuming gap must re-anchor the
        // elapsed at its resumption instead of silently draining across the dry gap.
        long anchor = cont && !m.PrevConsuming && m.PrevTick > last ? m.PrevTick : last;
        double elapsed = Math.Max(0.0, (now - anchor) / (double)TicksPerSecond);
        // Example: fuel 5 at 10 s per fuel after 25 s gives 2.5.
        float nf = fuel - (float)(elapsed / secPerFuel);
        if (nf <= 0f) nf = 0f;
        // Writes happen when forced, when continuity broke, when the burn just started, when fuel
        // runs out, when an integer or the half threshold is crossed, or after burnSecs. Example:
        // 5 to 2.5 crosses ceil 5 to 3.
        if (force || !cont || !m.PrevConsuming || nf <= 0f
            || Ceil(nf) != Ceil(fuel)
            || (nf >= halfThreshold) != (fuel >= halfThreshold)
            || ((now - last) / (double)TicksPerSecond) >= burnSecs) {
          s.WriteTime = true; s.WriteFuel = true; s.Fuel = nf;
          s.LastTime = now;
        }
      } else if (cont && m.PrevConsuming && secPerFuel > 0f) {
        // Burn ended (went dry or presence dropped): the sim consumed until
        // PrevTick. Close the span's fuel at that time with one write,
        // amount = elapsed/secPerFuel.
        double elapsed = Math.Max(0.0, (m.PrevTick - last) / (double)TicksPerSecond);
        float nf = fuel - (float)(elapsed / secPerFuel);
        if (nf <= 0f) nf = 0f;
        // Fuel is written only if it actually drained. Time is always rewritten.
        s.WriteFuel = nf != fuel; s.Fuel = nf;
        s.WriteTime = true; s.LastTime = now;
      } else if (force || !cont || resumable
                 || (now - last) / (double)TicksPerSecond >= idleSecs) {
        s.WriteTime = true; s.LastTime = now;
      }
      m.Has = true; m.PrevTick = now; m.PrevConsuming = consuming;
      // Tracking the stored time means a write made elsewhere breaks continuity on the next tick.
      m.SeenLast = s.LastTime;
      return s;
    }

    private static int Ceil(float f) { return (int)Math.Ceiling(f); }

    /// <summary>Whether a Smelter is due its refresh. First tick, conditions changed, or a
    /// stretched gap goes now; an active Smelter goes when its next product or the next fuel
    /// step is due, else after activeSecs; a cold one only after idleSecs.</summary>
    public static bool SmelterDue(bool firstTick, bool conditionsChanged, double sinceClock, float acc,
        bool active, float bake, float secPerProduct, float fuel, int maxFuel, int fuelPerProduct,
        float speed, double activeSecs, double idleSecs) {
      // A negative or very long gap (over 3000 s) always refreshes.
      if (firstTick || conditionsChanged || sinceClock < 0.0 || sinceClock > 3000.0) return true;
      if (!active) return sinceClock >= idleSecs;
      // Example: acc 0.4 and 2.3 s elapsed gives floor 2.7 = 2, times speed.
      double produced = Math.Floor(acc + sinceClock) * Math.Max(0.0, speed);
      if (secPerProduct > 0f && bake + produced >= secPerProduct)
        return true;
      // Fuel goes down while cooking: refresh at the exact consumption quantum
      // so the client's fuel display never misreports.
      if (maxFuel > 0 && secPerProduct > 0f) {
        // Example: fuel 3 with 15 produced and 1 fuel per 30 s leaves 2.5. Ceil 3 is unchanged, so
        // there is no refresh from fuel.
        double left = fuel - produced * fuelPerProduct / secPerProduct;
        if (left < 0.0001 || Math.Ceiling(left) != Math.Ceiling(fuel)) return true;
      }
      return sinceClock >= activeSecs;
    }

    /// <summary>Whether a snow-pile ZDO must be saved. With a positive step the pile
    /// is saved only when its bucket changes, when it reaches full snow, or when it
    /// goes down. step <= 0 = write on every change.</summary>
    public static bool SnowWrite(float stored, float value, float step) {
      if (step <= 0f) return value != stored;
      if (value >= 1f) return stored < 1f; // full-snow end bucket (the client's own clamp)
      if (value < stored) return true;     // colder-mapping bucket: never suppress
      // Example: step 0.25 with stored 0.3 stays silent at 0.49 but writes at 0.5.
      return Math.Floor(value / step) != Math.Floor(stored / step); // single sweep evaluation
    }

    /// <summary>Whether an object is within range of the nearest player this round.
    /// A range <= 0 always counts as near.</summary>
    public static bool Near(float sqr, float range) {
      // sqr must already be a squared distance, because it is compared with range².
      return range <= 0f || sqr <= range * range;
    }
  }
}
