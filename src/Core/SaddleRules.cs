using System;

namespace Ixrilio.Core
{
    /// <summary>Saddles on tame pack animals. Grid and burden math; tints sent as a string. No Valheim APIs, so it's testable from C#.</summary>
    public static class SaddleRules
    {
        // Names of young animals, drops and parts: a saddle never fits one of these.
        private static readonly string[] Young = { "cub", "calf", "baby", "egg", "hatch", "pup", "trophy", "meat",
            "pelt", "hide", "saddle", "ragdoll", "corpse", "fragment" };

        /// <summary>Saddled animal kind for a prefab name, else none.</summary>
        public static Mount KindOf(string prefab)
        {
            // Null, empty or blank-after-trim names give no mount.
            if (string.IsNullOrEmpty(prefab)) return Mount.None;
            string p = prefab.Trim().ToLowerInvariant();
            // The young-and-drops filter runs before the kind checks, so a name like an asksvin
            // egg or a wolf ragdoll is never taken for the adult animal.
            foreach (string y in Young) if (p.Contains(y)) return Mount.None;
            // Wolf and lox must match exactly after trim and lowering; any longer name gives none.
            if (p == "wolf") return Mount.Wolf;
            if (p == "lox") return Mount.Lox;
            if (p.Contains("asksvin") || p.Contains("askvin")) return Mount.Askvin;
            if (p.Contains("moose")) return Mount.Moose;
            return Mount.None;
        }

        /// <summary>Grid for the slot count: up to 4 across, rows grow. 15 -> 4x4, 16 -> 4x4, 9 -> 4x3, 1 -> 1x1.</summary>
        public static void Grid(int slots, out int w, out int h)
        {
            // Zero or negative counts become one slot, so w is never 0 and the division below is
            // defined.
            slots = Math.Max(1, slots);
            w = Math.Min(slots, 4);
            // Ceiling division: 9 slots gives w = 4 and h = (9 + 3) / 4 = 3.
            h = (slots + w - 1) / w;
        }

        /// <summary>How much burden a saddle holds; an empty saddle holds none.</summary>
        public static float Capacity(int slots, float perSlot) { return Math.Max(0, slots) * Math.Max(1f, perSlot); }

        /// <summary>Walk speed multiplier from carried burden: 1.0 light or empty, minMult fully laden.</summary>
        public static float SpeedMult(float carried, float capacity, float minMult)
        {
            // A zero capacity or nothing carried means full speed, and carried / capacity is never
            // divided by zero.
            if (capacity <= 0f || carried <= 0f) return 1f;
            // Over capacity counts as fully laden, so overloading never slows further.
            float frac = carried >= capacity ? 1f : carried / capacity;
            float floor = minMult < 0.1f ? 0.1f : minMult > 1f ? 1f : minMult;
            // Linear blend: 50 of 100 carried with minMult 0.6 gives 1 + (0.6 - 1) * 0.5 = 0.8.
            return 1f + (floor - 1f) * frac;
        }

        /// <summary>Climb limit while saddled: the higher of vanilla and the setting, the setting held to 45-75.</summary>
        public static float Climb(float vanilla, float setting) { return Math.Max(vanilla, setting < 45f ? 45f : setting > 75f ? 75f : setting); }

        /// <summary>True if a drop's shared name speaks of a saddle.</summary>
        public static bool IsSaddleName(string sharedName)
        {
            return !string.IsNullOrEmpty(sharedName) && sharedName.IndexOf("saddle", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Cloth colours as "r;g;b|r;g;b...", each 0-1, up to four panels.</summary>
        public static bool ValidDye(string code)
        {
            if (code == null) return false;
            // An empty code is accepted.
            if (code.Length == 0) return true;
            if (code.Length > 120) return false;
            // Only the length, the character set and the panel count are checked here, not the
            // numbers themselves.
            foreach (char c in code) if ((c < '0' || c > '9') && c != '.' && c != '-' && c != ';' && c != ':' && c != '|') return false;
            // Panels are one more than the bars: "a|b|c|d" is four and passes, a fifth bar fails.
            int panels = 1;
            foreach (char c in code) if (c == '|') panels++;
            return panels <= 4;
        }
    }
}
