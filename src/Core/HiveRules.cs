using UnityEngine;

namespace Ixrilio.Core
{
    /// <summary>
    /// Pure hive arithmetic.
    /// </summary>
    public static class HiveRules
    {
        /// <summary>
        /// The level cap to apply: a <paramref name="cap"/> still at its default is
        /// raised to the legacy cap when that is larger; any other value is kept.
        /// </summary>
        public static int KeepCap(int cap, int defaultCap, int legacyCap)
        {
            // With cap 10, default 10 and legacy 20 the result is 20. With cap 15 it stays 15.
            return cap == defaultCap
                ? Mathf.Max(cap, legacyCap)
                : cap;
        }

        /// <summary>
        /// The upper bound is at least 1, so a cap of 0 or below still allows level 1.
        /// </summary>
        public static int Level(int level, int cap) => Mathf.Clamp(level, 0, Mathf.Max(1, cap));

        /// <summary>
        /// The span in seconds a hive is evolved over. NaN and negative gaps come
        /// out as zero; longer gaps are clamped to one full cycle,
        /// (cap + 1) * secPerUnit.
        /// </summary>
        public static double GapSeconds(double gap, float secPerUnit, int cap)
        {
            if (double.IsNaN(gap) || gap < 0) return 0;
            // secPerUnit is floored at 0.1. With cap 9 and 60 s per unit, full = 600 s.
            double full = (Mathf.Max(1, cap) + 1) * (double)Mathf.Max(0.1f, secPerUnit);
            return gap > full ? full : gap;
        }

        /// <summary>
        /// The level a hive reaches after <paramref name="gap"/> seconds plus the
        /// product it already holds: unchanged while that total stays within one
        /// unit, otherwise raised by whole units of secPerUnit, up to the cap.
        /// </summary>
        public static int After(
            int level, double gap, double product, float secPerUnit, int cap)
        {
            level = Level(level, cap);
            double ea = product + GapSeconds(gap, secPerUnit, cap);
            if (ea <= secPerUnit) return level;
            // The unit count is truncated and capped at 1e9 so the cast to int cannot overflow.
            // From level 2, a 150 s gap at 60 s per unit with cap 9 adds 2 and gives level 4.
            long exact = (long)System.Math.Min(ea / Mathf.Max(0.1f, secPerUnit), 1e9);
            return (int)System.Math.Min((long)Level(0, cap) + level + exact, Mathf.Max(1, cap));
        }
    }
}
