namespace Ixrilio.Core;

/// <summary>
/// For restLevel 10, sea mode may rise only while the ground is below 9.95.
/// </summary>
public static class FloatRules
{
    // Ocean floor must be at least this far below the sea bed before float mode rises.
    public const float LandMargin = 0.05f;
    // Re-measure the ground height only when the hull moves this far
    // or after this long, not every physics tick.
    public const float RecheckMeters = 0.5f;
    /// <summary>
    /// Stale compares squared distance, 0.25 for 0.5 m; either limit alone invalidates.
    /// </summary>
    public const float RecheckSeconds = 2f;

    // Sea mode may rise only while the landmass is still clearly below the sea bed.
    // haveGround=false means "unknown" (no measurement yet): keep the sink-only policy.
    public static bool SeaCanLift(bool haveGround, float groundY, float restLevel)
        => !haveGround || groundY < restLevel - LandMargin;
    // True when the (dx,dz) move or (age) interval invalidates a cached ground height.
    public static bool Stale(float dx, float dz, float age)
        => dx * dx + dz * dz > RecheckMeters * RecheckMeters || age > RecheckSeconds;
}
