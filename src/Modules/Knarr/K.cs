using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Ixrilio.Core;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Modules.Knarr;

/// <summary>Config keys and shared constants for the Knarr.</summary>
internal static class K
{
    public const string PrefabName   = "HF_Knarr";
    /// <summary>
    /// Also names the old file read by ImportOnce: &lt;ConfigPath&gt;/ixrilio.knarrproto.cfg.
    /// </summary>
    public const string ProtoGuid    = "ixrilio.knarrproto";
    public const string Sec          = "Knarr";
    public const string SecAnchor    = "KnarrAnchor";
    public const string SecHold      = "KnarrHold";
    public const string SecLook      = "KnarrLook";
    public const string SecCal       = "KnarrCalibration";

    public const int ChestW = 8;  // columns
    /// <summary>
    /// 8 x 8 = 64 slots.
    /// </summary>
    public const int ChestH = 8;  // rows -> 64 slots

    internal static ManualLogSource Log;

    internal static ModOption<string> AshUpCost;
    internal static ModOption<bool> DumpPrefabs, AshlandsReady, SameTurningCircle,
        SleepGate, AnchorEnabled, AshwoodHull, StaticSail, BoardingLadders, HideDrakkarLadders,
        DeckSnapGrid, NativeDeckBuild, CustomHull, ShowAnchorStatus, SimpleHoldMask;
    internal static ModOption<float> Scale, HeadroomMeters, BulwarkMeters, SpeedFactor, AnchorGrip,
        CalDeckY, CalGunwaleY, CalHalfBeam, CalHalfLength, SailWidth, SailHeight, SailScale,
        HoldWarmth;
    internal static ModOption<int> Health, HearthComfort;
    internal static ModOption<KeyCode> AnchorKey;
    /// <summary>The yard length in meters.</summary>
    public const float YardMeters = 20.3f;

    internal static bool UsingCustomHull;

    /// <summary>Logs a note for each retired sail setting (width/height/scale) that was
    /// changed from its old defaults, so nobody stares at a setting that does nothing.</summary>
    internal static void LogRetiredSail()
    {
        void One(ModOption<float> o, string key, float[] olds)
        {
            // Skips an option that was never bound.
            if (o == null) return;
            float v = o.Value;
            foreach (float old in olds)
                if (Math.Abs(v - old) < 0.001f) return;     // still the default
            Log?.LogInfo($"[Knarr] {key} = {v:0.##} is kept in your config but no longer used " +
                $"(b30r6): the sail now scales with the ship (16.6 x " +
                $"13 m on this hull, yard {YardMeters:0.#} m)");
        }
        One(SailWidth,  "SailWidthMeters", new[] { 16.6f, 20f });
        One(SailHeight, "SailHeightMeters", new[] { 13f });
        One(SailScale,  "SailScale", new[] { 1.2f });
    }
}

public class KnarrTag : MonoBehaviour
{
}

/// <summary>Adopts ONE old prototype Knarr config file into the new module's settings.</summary>
internal static class ProtoConfig
{
    /// <summary>
    /// If the old prototype's config file is on disk and no
    /// <c>.imported-by-ixrilio</c> marker sits beside it, its known keys are copied
    /// into these settings and the marker is written, so this runs only once. The old
    /// file itself is kept.
    /// </summary>
    public static void ImportOnce(ManualLogSource log)
    {
        try
        {
            string path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, K.ProtoGuid + ".cfg");
            string stamp = path + ".imported-by-ixrilio";
            // Returns when there is no old file or a marker already exists. The marker is only
            // written after a successful pass, so an exception before it means the import is tried
            // again on the next launch.
            if (!System.IO.File.Exists(path) || System.IO.File.Exists(stamp)) return;

            // Parse the raw file as plain key = value lines, skipping comments and sections.
            var kv = new System.Collections.Generic.Dictionary<string, string>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string l = raw.Trim();
                // Section headers are skipped, so keys from all sections share one dictionary and
                // a key repeated in two sections keeps its last value.
                if (l.Length == 0 || l[0] == '#' || l[0] == '[') continue;
                int eq = l.IndexOf('=');
                // eq > 0 drops lines that start with '=' or have none; keys compare
                // case-insensitively.
                if (eq > 0) kv[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
            }

            int taken = 0;
            void Map(ModOption<bool> o, string key)
            {
                // A missing or unparsable value leaves the setting untouched and is not counted in
                // taken.
                if (kv.TryGetValue(key, out string s) && bool.TryParse(s, out bool v))
                { o.Value = v; taken++; }
            }
            void MapF(ModOption<float> o, string key)
            {
                // Invariant culture, so "1.5" parses the same on a machine whose locale uses a
                // comma.
                if (kv.TryGetValue(key, out string s) && float.TryParse(s,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float v))
                { o.Value = v; taken++; }
            }
            void MapI(ModOption<int> o, string key)
            {
                if (kv.TryGetValue(key, out string s) && int.TryParse(s, out int v))
                { o.Value = v; taken++; }
            }

            Map(K.AshwoodHull, "AshwoodHull");
            Map(K.StaticSail, "StaticSail");
            Map(K.SameTurningCircle, "SameTurningCircle");
            Map(K.AnchorEnabled, "Anchor");
            Map(K.SleepGate, "SleepNeedsAnchor");
            Map(K.BoardingLadders, "BoardingLadders");
            Map(K.HideDrakkarLadders, "HideDrakkarLadders");
            MapF(K.Scale, "Scale");
            MapF(K.HeadroomMeters, "HoldHeadroom");
            MapF(K.BulwarkMeters, "BulwarkHeight");
            MapF(K.SpeedFactor, "SpeedFactor");
            MapF(K.AnchorGrip, "AnchorGrip");
            MapF(K.CalDeckY, "DrakkarDeckY");
            MapF(K.CalGunwaleY, "DrakkarGunwaleY");
            MapF(K.CalHalfBeam, "DrakkarHalfBeam");
            MapF(K.CalHalfLength, "DrakkarHalfLength");
            MapI(K.HearthComfort, "HearthComfort");

            // The marker is written even when no key matched (taken = 0), so a file with no known
            // keys is never read again.
            System.IO.File.WriteAllText(stamp,
                "Imported into Ixrilio's Knarr settings on " + DateTime.Now.ToString("u") +
                "\n");
            log.LogInfo($"[Knarr] imported {taken} settings from the old {K.ProtoGuid}.cfg " +
                "(kept the file; marker written)");
        }
        catch (Exception e)
        {
            // Only the message is logged and no marker is written.
            log.LogWarning("[Knarr] could not import the old prototype settings: " + e.Message);
        }
    }
}

/// <summary>
/// The Knarr piece audit: finds any vanilla `Piece`, `Hoverable` or other usable
/// component on the ship that is not one of the expected parts.
/// </summary>
public static class KnarrPieceAudit
{
    /// <summary>Whether a component of this type, on a game object of this name, is
    /// expected on the Knarr (on the root or on a child).</summary>
    public static bool Expected(string type, string go, bool isRoot) => type switch
    {
        "Piece"           => isRoot || go == "hf_comfort",
        "ZNetView"        => isRoot,
        "ShipControlls"   => !isRoot,
        "Container"       => !isRoot,
        "Ladder"          => !isRoot && go.StartsWith("hf_"),
        _ => !Watched(type),
    };

    /// <summary>Whether a type is worth reporting at all.</summary>
    public static bool Watched(string type) =>
        type is "Piece" or "ZNetView" or "ShipControlls" or "Container" or "Ladder"
        or "StationExtension" or "CraftingStation" or "ItemDrop"
        or "ConditionalObject" or "HoverText" or "Hoverable" or "Interactable"
        or "Chair" or "Bed" or "Door" or "Fireplace" or "ItemStand" or "Sign"
        or "Pickable" or "PickableItem" or "RopeAttachment" or "Switch"
        or "TeleportWorld" or "Petable";

    private static string PathOf(Transform t, Transform root)
    {
        string p = t.name;
        // The walk stops at root.parent, so the root's own name starts the path, as in
        // "HF_Knarr/child/hf_comfort".
        for (Transform c = t.parent; c != null && c != root.parent; c = c.parent)
            p = c.name + "/" + p;
        return p;
    }

    private static string TypeOf(Component c)
    {
        string t = c.GetType().Name;
        // Known type names are kept. Any other component implementing Hoverable or Interactable is
        // reported under that interface name, so the default branch of Expected treats it as
        // watched.
        if (Watched(t)) return t;
        if (c is Hoverable) return "Hoverable";
        if (c is Interactable) return "Interactable";
        return t;
    }

    private static string NameOf(Hoverable h)
    {
        // A hover name that throws becomes "?" so one component cannot abort the audit.
        try { return h.GetHoverName(); } catch (Exception e) { Diag.Quiet("KnarrPieceAudit:name", e); return "?"; }
    }

    /// <summary>Every component on the ship that is not expected where it sits.
    /// Parts under our own deck snap pieces are skipped.</summary>
    private static List<(Component c, string type, string path)> Find(GameObject ship)
    {
        var found = new List<(Component, string, string)>();
        var root = ship.transform;
        foreach (Component c in ship.GetComponentsInChildren<Component>(true))
        {
            // Unity yields null for components whose script cannot be loaded; Transform is always
            // present and never reported.
            if (c == null || c is Transform) continue;
            // Anything under one of our deck snap pieces, the piece included, is left out of the
            // audit.
            if (c.GetComponentInParent<KnarrDeckPiece>() != null) continue;
            string type = TypeOf(c);
            if (Expected(type, c.gameObject.name, c.transform == root)) continue;
            found.Add((c, type, PathOf(c.transform, root)));
        }
        return found;
    }

    /// <summary>Scans the prefab, logs what it finds and optionally removes the
    /// unexpected components; returns how many were found.</summary>
    internal static int Prefab(GameObject prefab, bool remove)
    {
        var found = Find(prefab);
        // Lists every watched component, expected or not, for the summary line.
        var names = prefab.GetComponentsInChildren<Component>(true)
            .Where(c => c != null && c is not Transform &&
                Watched(TypeOf(c)))
            .Select(c => TypeOf(c) + "@" + PathOf(c.transform, prefab.transform)).ToList();
        K.Log.LogInfo($"[Knarr] piece audit: {names.Count} hoverable/usable/piece components on " +
            $"the prefab ({string.Join(", ", names)})");
        int removed = 0;
        // Piece and ZNetView sort last, so every other unexpected component is handled before
        // them.
        foreach (var (c, type, path) in found.OrderBy(x => x.type is "Piece" or "ZNetView" ? 1 : 0))
        {
            string name = c is Hoverable h ? NameOf(h) : (c is Piece p ? p.m_name : "");
            K.Log.LogWarning($"[Knarr] piece audit: {(remove ? "removed" : "found (fallback look, kept)")} " +
                $"unexpected {type} '{name}' on {path}");
            if (remove) UnityEngine.Object.DestroyImmediate(c);
            // Counts even when remove is false, so the result is the number found, not only the
            // number destroyed.
            removed++;
        }
        if (removed == 0) K.Log.LogInfo("[Knarr] piece audit: no unexpected Piece or Hoverable on the prefab");
        return removed;
    }

    /// <summary>The live scan: logs up to 20 unexpected components on the ship, then up
    /// to 20 world pieces inside the hull bounds that are not parented to the ship.
    /// </summary>
    internal static void Instance(GameObject ship)
    {
        if (ship == null) return;
        var found = Find(ship);
        foreach (var (c, type, path) in found.Take(20))
        {
            string name = c is Hoverable h ? NameOf(h) : "";
            K.Log.LogWarning($"[Knarr] piece audit (live): unexpected {type} '{name}' on {path}" +
                (c.GetComponentInParent<ZNetView>() != ship.GetComponent<ZNetView>()
                    ? " (own network object, parented to the ship)" : ""));
        }

        // Any foreign Piece overlapping the hull footprint that is not parented to the ship.
        var info = ship.GetComponent<KnarrHoldInfo>();
        var xf = ship.transform;
        // Falls back to 7 x 4 x 18 half extents without hold info. With a planform, the box is
        // symmetric, so it uses the longer deck end: DeckAft -15 and DeckFore 17 give 17.
        Vector3 half = new Vector3(info != null ? info.HalfX : 7f, 4f,
            info != null && info.Planform ? Mathf.Max(-info.DeckAft, info.DeckFore) : 18f);
        // Raised 3 m so the box spans local y -1 to 7 before scaling.
        Vector3 center = xf.TransformPoint(new Vector3(0f, 3f, 0f));
        var seen = new HashSet<Piece>();
        int hits = 0;
        // OverlapBox takes world-size half extents, hence the scale by lossyScale; all layers and
        // triggers are included.
        foreach (var col in Physics.OverlapBox(center, Vector3.Scale(half, xf.lossyScale),
                     xf.rotation, ~0, QueryTriggerInteraction.Collide))
        {
            if (col == null || col.transform.IsChildOf(xf)) continue;
            var piece = col.GetComponentInParent<Piece>();
            // A piece with several colliders is logged once.
            if (piece == null || !seen.Add(piece)) continue;
            if (piece.GetComponent<KnarrDeckPiece>() != null) continue;
            var hover = piece.GetComponentInParent<Hoverable>();
            string name = hover != null ? NameOf(hover) : "";
            long creator = piece.GetCreator();
            K.Log.LogInfo($"[Knarr] piece audit (live): world piece '{piece.name}' ('{name}') " +
                $"inside the hull bounds at ship-local {xf.InverseTransformPoint(piece.transform.position):F2}" +
                $", creator {creator}, not parented to the ship");
            if (++hits >= 20) break;
        }
        if (found.Count == 0 && hits == 0)
            K.Log.LogInfo("[Knarr] piece audit (live): no unexpected Piece or Hoverable on or inside the Knarr");
    }
}

/// <summary>Shared materials for the Knarr.</summary>
internal class Mats
{
    public Material ashwood, ashFloor, gold, black, stone;
    public Color ashMean = new Color(0.33f, 0.25f, 0.23f);
}
