using UnityEngine;

namespace Ixrilio.Core
{
    // Location protection rules, kept in one place: which prefabs are never POIs, the zone
    // radii and height band, and the build decision table.
    public static class PoiRules
    {
        // Never POIs, by prefab-name prefix (case-insensitive).
        public static readonly string[] Never =
        {
            // starting temple
            "StartTemple",
            // traders
            "Vendor", "Hildir",
            // boss altars and locations
            "BogWitch", "Eikthyrnir", "GDKing", "Bonemass",
            "Dragonqueen", "GoblinKing",
            "Mistlands_DvergrBossEntrance", "FaderLocation",
            "BossStone",
            "Mistlands_Giant",
            // dev pieces
            "DevHouse", "DevGround",
        };

        public static bool Excluded(string prefabName)
        {
            // A missing name counts as excluded, so it is never treated as a POI.
            if (string.IsNullOrEmpty(prefabName)) return true;
            foreach (var p in Never)
                if (prefabName.StartsWith(p, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // A protected POI's zone: exterior + margin, clamped.
        public const float BuildMargin = 30f;
        /// <summary>
        /// Adds 2 to the exterior and clamps to 12..34; exterior 5 gives 12, exterior 40 gives 34.
        /// </summary>
        public static float Radius(float exterior) => Mathf.Clamp(exterior + 2f, 12f, 34f);

        // Build-height band around the POI; sky pieces (>1000) are never inside.
        public const float HeightBand = 40f;

        public const string Marker = "HF_bt";
        public const string Warning = "Reset Zone: anything built here will be deleted when this area resets.";

        /// <summary>
        /// Squared distance on x and z avoids a square root; y is checked separately against the
        /// band.
        /// </summary>
        public static bool Inside(Vector3 p, Vector3 center, float radius)
            => p.y <= 1000f && System.Math.Abs(p.y - center.y) <= HeightBand
            && (p.x - center.x) * (p.x - center.x) + (p.z - center.z) * (p.z - center.z)
               <= radius * radius;

        public enum Act { Ignore, Delete, Block }

        public static Act Decide(bool creator, bool marked, bool inZone, bool withinOuter,
                                 bool zonesOn, bool deleteOn, bool blockUnmarked)
        {
            // Only the creator of the piece is ever acted on.
            if (!creator) return Act.Ignore;
            // A marked piece inside an active zone is deleted when deletion is on, otherwise falls
            // back to the unmarked block rule.
            if (zonesOn && inZone && marked) return deleteOn ? Act.Delete : (blockUnmarked ? Act.Block : Act.Ignore);
            return blockUnmarked && withinOuter ? Act.Block : Act.Ignore;
        }

        /// <summary>
        /// Blocks only when unmarked blocking is on and the ward covers; a marked piece is allowed
        /// only where zones are on and the spot has a zone.
        /// </summary>
        public static bool WardBlocks(bool covers, bool marked, bool spotHasZone, bool zonesOn, bool blockUnmarked)
            => blockUnmarked && covers && (!marked || !spotHasZone || !zonesOn);

        public static float ZoneRadius(float setting) => Mathf.Clamp(setting, 5f, BuildMargin);

        public static float DepositZone(float footprint, Vector3 scale, float buffer)
        {
            // A zero scale means unset and counts as 1; otherwise the larger horizontal axis,
            // 0.1..5. Footprint 10, scale 2, buffer 3 gives 23.
            float s = scale == Vector3.zero ? 1f : Mathf.Clamp(Mathf.Max(scale.x, scale.z), 0.1f, 5f);
            return Mathf.Clamp(footprint, 0f, 12f) * s + buffer;
        }

        public static float LocationZone(float exteriorRadius, float buffer)
            => Radius(exteriorRadius) + buffer;

        // POI = spawners or chests.
        public static bool IsPoi(int spawners, int lootChests) => spawners > 0 || lootChests > 0;
    }
}
