using UnityEngine;
namespace Ixrilio.Core;

// Pure rules behind build protection.
public static class PoiRules
{
    public const float BuildMargin = 30f;
    // Vertical tolerance for Inside.
    public const float HeightBand = 40f;
    public const string Marker = "HF_bt";
    public const string Warning = "Reset Zone: anything built here will be deleted when this area resets.";

    // Location names never treated as points of interest (prefix match).
    public static readonly string[] Never =
    {
        "StartTemple", "Vendor", "Hildir", "BogWitch",
        "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing",
        "Mistlands_DvergrBossEntrance", "FaderLocation", "BossStone", "Mistlands_Giant", "DevHouse", "DevGround",
    };
    /// <summary>
    /// Matched anywhere in the name, ignoring case.
    /// </summary>
    static readonly string[] DeepNorthBoss = { "prison", "aesir", "frozenking", "strangebowl", "kallfimbul" };

    // Boss ground, matched anywhere in the name.
    public static bool IsBossGround(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName)) return false;
        for (int i = 0; i < DeepNorthBoss.Length; i++)
            if (prefabName.IndexOf(DeepNorthBoss[i], System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    // Locations that must not be flagged as points of interest.
    public static bool Excluded(string prefabName)
    {
        // A missing name counts as excluded, so it is never flagged.
        if (string.IsNullOrEmpty(prefabName)) return true;
        if (IsBossGround(prefabName)) return true;
        for (int i = 0; i < Never.Length; i++)
            if (prefabName.StartsWith(Never[i], System.StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // Exterior radius padded by 2 and clamped to 12..34.
    public static float Radius(float exterior) => Mathf.Clamp(exterior + 2f, 12f, 34f);

    // Horizontal circle test within the height band; points high above the world never count.
    public static bool Inside(Vector3 p, Vector3 center, float radius)
    {
        // Points above 1000 are never inside, whatever the center height. With the center at y 30,
        // a point at y 75 is out.
        if (p.y > 1000f || System.Math.Abs(p.y - center.y) > HeightBand) return false;
        float dx = p.x - center.x, dz = p.z - center.z;
        // The squared comparison avoids a square root; a point exactly on the edge counts.
        return dx * dx + dz * dz <= radius * radius;
    }

    public enum Act { Ignore, Delete, Block }

    // The single arbiter for a build request's fate.
    public static Act Decide(bool creator, bool marked, bool inZone, bool withinOuter, bool zonesOn, bool deleteOn, bool blockUnmarked)
    {
        // Only the creator's requests are judged.
        if (!creator) return Act.Ignore;
        // A marked piece in an active zone is deleted when deletion is on; otherwise it falls back
        // to blocking.
        if (zonesOn && inZone && marked) return deleteOn ? Act.Delete : blockUnmarked ? Act.Block : Act.Ignore;
        // Without a zone match, blocking needs both the setting and the outer radius.
        return blockUnmarked && withinOuter ? Act.Block : Act.Ignore;
    }

    // Blocks when covered, unless the piece is marked and sits in an active zone.
    public static bool WardBlocks(bool covers, bool marked, bool spotHasZone, bool zonesOn, bool blockUnmarked)
        => blockUnmarked && covers && (!marked || !spotHasZone || !zonesOn);

    // Zone width from the setting, clamped between 5 and BuildMargin.
    public static float ZoneRadius(float setting) => Mathf.Clamp(setting, 5f, BuildMargin);

    // Footprint clamped to 12, scaled by the larger horizontal scale (clamped 0.1..5), plus buffer.
    public static float DepositZone(float footprint, Vector3 scale, float buffer)
    {
        // A zero scale counts as 1. Footprint 20, scale (2, 1, 3), buffer 4 gives 12 * 3 + 4 = 40.
        float f = scale == Vector3.zero ? 1f : Mathf.Clamp(Mathf.Max(scale.x, scale.z), 0.1f, 5f);
        return Mathf.Clamp(footprint, 0f, 12f) * f + buffer;
    }

    /// <summary>
    /// Exterior 20, buffer 5 gives 22 + 5 = 27; exterior 5 gives the minimum of 12 plus 5.
    /// </summary>
    public static float LocationZone(float exteriorRadius, float buffer) => Radius(exteriorRadius) + buffer;

    // A location counts as a point of interest when it has spawners or loot chests.
    public static bool IsPoi(int spawners, int lootChests) => spawners > 0 || lootChests > 0;
}
