using System;

namespace Ixrilio.Core;

/// <summary>Locomotion plan for a ridden animal, per tick. For a grounded mount, strafe input is
/// folded into forward so animals without sideways clips still walk or run, and the locomotion
/// rate follows the input speed against the animal's own top speed, clamped to MinRate..MaxRate.
/// With almost no input but a fast turn, a mount without turn clips steps forward slowly.
/// Pure model, no game types.</summary>
public static class MountAnim
{
    public const float MinRate = 0.4f, MaxRate = 2.5f;
    public const float TurnMin = 10f;
    /// <summary>What forward+strafe does: fold strafe into forward so running animals run sideways;
    /// and the locomotion rate so speed reads against each animal's own top speed</summary>
    public struct Plan { public float Fwd, Side, Rate; public bool Changed; }

    public static Plan For(float vf, float vs, float top, bool grounded, float scale, float turnVel, bool turnClip, float walkRef)
    {
        var p = new Plan { Fwd = vf, Side = vs, Rate = 1f, Changed = false };
        // Non-finite input passes through unchanged at rate 1.
        if (float.IsNaN(vf) || float.IsNaN(vs) || float.IsInfinity(vf) || float.IsInfinity(vs)) return p;
        // Airborne mounts keep their raw input.
        if (!grounded) return p;
        // An unknown top speed counts as 4, with a floor of 0.5. Scale is clamped to 0.5..2.
        float tp = float.IsNaN(top) ? 4f : Math.Max(0.5f, top);
        float k = float.IsNaN(scale) ? 1f : Math.Max(0.5f, Math.Min(2f, scale));
        float mag = (float)Math.Sqrt(vf * vf + vs * vs);
        // Input below 0.15 counts as none.
        if (mag < 0.15f)
        {
            // turning in place without a turn clip: step forward at half the walking speed
            if (!turnClip && !float.IsNaN(turnVel) && Math.Abs(turnVel) >= TurnMin)
            {
                // For example, walkRef 3 gives Fwd 1.5, and a NaN walkRef gives 1.
                p.Fwd = Math.Max(0.5f, float.IsNaN(walkRef) ? 2f : walkRef) * 0.5f;
                p.Side = 0f; p.Changed = true;
            }
            return p;
        }
        // Slow input never lowers the rate below 1 before scaling. For example, mag 6 with top 4
        // gives 1.5, and mag 2 gives 1 (0.5 at scale 0.5).
        float gait = Math.Max(1f, mag / tp) * k;
        gait = Math.Max(MinRate, Math.Min(MaxRate, gait));
        // Counts as backward only when backward input is at least as large as the strafe.
        bool backward = vf < -0.1f && -vf >= Math.Abs(vs);
        bool sideward = Math.Abs(vs) > 0.1f;
        if (backward) { p.Fwd = mag; p.Side = 0f; p.Rate = -gait; p.Changed = true; }   // forward clips played in reverse
        else if (sideward) { p.Fwd = mag; p.Side = 0f; p.Rate = gait; p.Changed = true; }
        else { p.Rate = gait; p.Changed = Math.Abs(gait - 1f) > 0.01f; }
        return p;
    }
    /// <summary>Planar input magnitude, for the caller's own walking-speed floor-skip</summary>
    public static float Planar(float vf, float vs) => (float)Math.Sqrt(vf * vf + vs * vs);
}
