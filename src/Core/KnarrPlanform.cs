using System;

namespace Ixrilio.Core;

/// <summary>Planform of the Knarr hull: half-width by station, the flared deck outline, and sail
/// sizes for a given beam.</summary>
public static class KnarrPlanform
{
    /// <summary>
    /// At station 0 the half-width is W0 (5.35). At HalfLength and beyond it is Tip (0.12).
    /// </summary>
    public const float W0 = 5.35f, A = 2.6f, B = 1.25f, Tip = 0.12f, HalfLength = 18f;
    public const float HollowStart = 16.35f, HollowEnd = 18f, HollowK = 0.18f;
    public const float Flare = 1.26f;
    public const float OverMargin = 0.5f;
    public const float RefBeam = 13.49f;
    public const float YardMeters = 20.3f, RefSailWidth = 18.3f, RefSailHeight = 14.5f;
    /// <summary>
    /// YardPerBeam is about 1.505, SailPerYard about 0.901 and SailAspect about 0.792. At RefBeam
    /// these give a yard of 20.3 and a sail of 18.3 by 14.5.
    /// </summary>
    public const float YardPerBeam = YardMeters / RefBeam;
    public const float SailPerYard = RefSailWidth / YardMeters;
    public const float SailAspect = RefSailHeight / RefSailWidth;
    public const float BowRailTop = 8.2f;
    public const float MidRailTop = 4.78f;
    /// <summary>
    /// SailFootMin is 4.78 + 1.5 = 6.28.
    /// </summary>
    public const float SailFootClear = 1.5f, SailFootMin = MidRailTop + SailFootClear;

    /// <summary>Hull half-width at station z: tapering from W0 amidships to Tip at the ends,
    /// hollowed near the ends between HollowStart and HollowEnd.</summary>
    public static float HalfWidth(float z)
    {
        if (float.IsNaN(z)) return 0f;
        float a = Math.Abs(z);
        // Clamped to 0..1 so stations past the ends keep the Tip width.
        float s = Math.Min(a, HalfLength) / HalfLength;
        // Math.Max keeps the base of the outer power non-negative, which avoids NaN.
        float w = Tip + (W0 - Tip) * (float)Math.Pow(Math.Max(0d, 1d - Math.Pow(s, A)), B);
        if (a > HollowStart)
        {
            // u runs from 0 to 1 across the hollow. sin² peaks at u 0.5 (z 17.175), where the
            // width drops by 18%.
            float u = (Math.Min(a, HollowEnd) - HollowStart) / (HollowEnd - HollowStart);
            float k = (float)Math.Sin(Math.PI * u);
            w *= 1f - HollowK * k * k;
        }
        return w;
    }

    public static float TopHalf(float z) => HalfWidth(z) * Flare;

    /// <summary>Whether (x, z) lies over the hull's flared outline between zAft and zFore, widened by margin.</summary>
    public static bool Over(float x, float z, float zAft, float zFore, float margin)
    {
        // An empty or inverted range (zFore <= zAft) never counts as over the hull.
        if (float.IsNaN(x) || float.IsNaN(z) || float.IsNaN(zAft) || float.IsNaN(zFore) || zFore <= zAft) return false;
        float m = float.IsNaN(margin) || margin < 0f ? 0f : margin;
        if (z < zAft - m || z > zFore + m) return false;
        return Math.Abs(x) <= TopHalf(z) + m;
    }

    /// <summary>Standard sail geometry for a known hull width. Unknown beams keep the
    /// shipped Knarr mast/yard/sail rather than guessing.</summary>
    public static float YardFor(float beam) => (float.IsNaN(beam) || beam < 1f || float.IsInfinity(beam) ? RefBeam : beam) * YardPerBeam;
    public static float SailWidthFor(float beam) => YardFor(beam) * SailPerYard;
    public static float SailHeightFor(float beam) => SailWidthFor(beam) * SailAspect;

    /// <summary>Height for a sail under a yard at yardY, keeping its foot at or above SailFootMin:
    /// at most SailHeightFor, at least 1 m. Without a usable yard height this is SailHeightFor.</summary>
    public static float SailHeightFit(float beam, float yardY)
    {
        float full = SailHeightFor(beam);
        if (float.IsNaN(yardY) || float.IsInfinity(yardY)) return full;
        // At RefBeam the full height is 14.5. A yard at 18 gives 18 - 6.28 = 11.72. A yard at 6
        // gives the 1 m floor.
        return Math.Max(1f, Math.Min(full, yardY - SailFootMin));
    }
}
