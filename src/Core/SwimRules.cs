namespace Ixrilio.Core;

/// <summary>Swim stamina math: drain while moving, and a fraction of land regen while
/// treading.</summary>
public static class SwimRules
{
    public const float DefaultDrainMult = 1f;
    public const float OldDrainMult = 0.75f;
    public const float DefaultTreadRegen = 0.25f;
    /// <summary>The pre-option behaviour: swimming stamina regen IS land stamina regen.</summary>
    public const float OldFloatRegen = 1f;
    public const float MoveThreshold = 0.1f;

    /// <summary>
    /// Strictly greater: an input of exactly 0.1 counts as treading.
    /// </summary>
    public static bool Moving(float moveInputMagnitude) => moveInputMagnitude > MoveThreshold;

    /// <summary>How much of vanilla's regen a SWIMMING idle player still gets: 0 = swimming
    /// never refills, 1 = vanilla. A moving swimmer gets none.</summary>
    public static float RegenFraction(bool moving, float treadRegen)
    {
        // The tread fraction is clamped to [0,1]; moving always gives zero regen.
        return moving ? 0f : System.Math.Max(0f, System.Math.Min(1f, treadRegen));
    }

    /// <summary>The per-second drain amount: from minSkill down to maxSkill as the skill factor
    /// goes 0..1, scaled by the drain and move-stamina multipliers.</summary>
    public static float DrainPerSec(float skillFactor, float drainMult,
        float minSkill = 5f, float maxSkill = 2f, float moveStaminaRate = 1f)
    {
        // Example: a skill factor of 0.5 gives 5 + (2 - 5) * 0.5 = 3.5 per second before the
        // multipliers. Higher skill drains less.
        return (minSkill + (maxSkill - minSkill) * System.Math.Max(0f, System.Math.Min(1f, skillFactor))) * drainMult * moveStaminaRate;
    }

    /// <summary>Land regeneration PER SECOND at its current value:
    /// regen + (1 - current/max) * regen * timeMult; 0 when max is not positive.</summary>
    public static float LandRegenPerSec(float cur, float max, float regen = 5f, float timeMult = 1f)
    {
        // Example: 25 of 100 with regen 5 gives 5 + 0.75 * 5 = 8.75 per second.
        return max <= 0f ? 0f : regen + (1f - cur / max) * regen * timeMult;
    }

    /// <summary>One simulation step: drain while moving, then that step's LAND regen scaled by
    /// the tread fraction. Result clamped to [0, max].</summary>
    public static float Step(float cur, float max, bool moving, float dt,
        float skillFactor, float drainMult, float treadRegen)
    {
        if (moving) cur -= DrainPerSec(skillFactor, drainMult, 5f, 2f, 1f) * dt;
        // Regen reads the post-drain value, floored at 0, so an overdrawn value does not inflate
        // the (1 - cur/max) term.
        cur += LandRegenPerSec(System.Math.Max(0f, cur), max) * RegenFraction(moving, treadRegen) * dt;
        return System.Math.Max(0f, System.Math.Min(max, cur));
    }
}
