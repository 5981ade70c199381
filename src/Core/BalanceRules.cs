/*
 * Keeps paired old and new tuning values plus three pure helpers for a blood leech effect.
 * PoisonTaken maps a modifier code to the fraction of poison that lands. Leech turns a poison
 * amount into a capped gain. BloodStamina scales a stamina value when blood applies.
 */
using System;

namespace Ixrilio.Core
{
    public static class BalanceRules
    {
        public const string Tag = "Bal20261101";
        public const string Why = "balance rulings 2026-11-01";

        public const float MountHealthOld = 4f, MountHealthNew = 1.5f;
        public const float LoxRideOld = 2f, LoxRideNew = 1f;
        public const float MountSpeedOld = 1f, MountSpeedNew = 1.15f;
        public const float MountMinRunOld = 12f, MountMinRunNew = 0f;
        public const bool WeightlessCoinsOld = true, WeightlessCoinsNew = false;
        public const float SwimSpeedOld = 1.3f, SwimSpeedNew = 1f;
        public const float BloodLeechOld = 0.2f, BloodLeechNew = 0.1f;
        public const float BloodLeechCapDefault = 4f, BloodLeechCooldownDefault = 1f, BloodStaminaCostDefault = 0.1f;
        public const float StaggerCompOld = 1f, StaggerCompNew = 0.5f, StaggerCompRestored = 1f;
        public const string StaggerTag = "Bal20261101Stagger";
        public const string StaggerWhy = "stagger restore 2026-11-01";
        public const float RestTimeMult = 0.5f, RestedDurationMult = 1f;
        public const float TinShareOld = 0.4f, TinShareNew = 0.2f;
        public const float KnarrSpeed = 1.3f;

        /// <summary>
        /// Returns 0 for NaN or non-positive poison or share, or while the cooldown runs. Otherwise
        /// share is capped at 0.5 and poisonTaken is clamped to 0..1, with NaN counting as 0.
        /// Example: poison 100, share 0.2 and taken 0.5 give 10, which a cap of 4 cuts to 4.
        /// </summary>
        public static float Leech(float poison, float share, float poisonTaken, float capPerHit, float cooldownLeft)
        {
            if (float.IsNaN(poison) || poison <= 0f || float.IsNaN(share) || share <= 0f || cooldownLeft > 0f) return 0f;
            float taken = float.IsNaN(poisonTaken) ? 0f : Math.Max(0f, Math.Min(1f, poisonTaken));
            float v = poison * Math.Min(0.5f, share) * taken;
            if (!float.IsNaN(capPerHit) && capPerHit > 0f) v = Math.Min(v, capPerHit);
            return v;
        }
        /// <summary>
        /// Codes 3 and 4 block all poison, 1 lets half through, 5 a quarter and 7 three quarters;
        /// any other code lets all of it through.
        /// </summary>
        public static float PoisonTaken(int modifier) =>
            modifier == 3 || modifier == 4 ? 0f : modifier == 1 ? 0.5f : modifier == 5 ? 0.25f : modifier == 7 ? 0.75f : 1f;
        /// <summary>
        /// Stamina passes unchanged unless blood applies and both values are positive numbers. Then
        /// cost is capped at 0.5, so 20 at cost 0.1 becomes 22.
        /// </summary>
        public static float BloodStamina(float stamina, bool blood, float cost) =>
            !blood || float.IsNaN(stamina) || stamina <= 0f || float.IsNaN(cost) || cost <= 0f
                ? stamina : stamina * (1f + Math.Min(0.5f, cost));
    }
}
