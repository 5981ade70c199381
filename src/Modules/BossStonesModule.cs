/*
 * Clones the game's own boss-stone prefabs into decorative build pieces for a custom hammer tab. A
 * second module lets the local player use hovered interactables while in placement mode. A
 * ZNetScene.Awake postfix clones every scene prefab holding a BossStone and registers the clones
 * in the scene's prefab tables. A ZoneSystem.Start postfix retries any bosses still missing from
 * the start temple location. When the local player spawns, Resolve turns the config costs into
 * requirements and adds or removes the pieces in the hammer's build table, which needs ObjectDB
 * loaded. ItemStand patches set each placed stone's trophy and block taking, putting and dropping
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Ixrilio.Modules;

/// <summary>Boss trophy stones: cloned from the game's own boss stones, so the model, material and the trophy display are the real thing. The trophy is set in when the stone is placed and can neither be taken nor swapped. Decorative only: no power, no world progress.</summary>
public class BossStonesModule : Core.Module
{
    public override string Name => "BossStones";
    public override string DisplayName => "Boss Stones";
    public override string Description => "Build decorative boss trophy stones from a Boss Stones hammer tab (trophy + a few biome materials)";

    private const string Prefix = "HF_BossStone_";
    /// <summary>
    /// The same value is added to the hammer table's categories in Resolve, and checked there so it
    /// is only added once.
    /// </summary>
    private const Piece.PieceCategory Tab = (Piece.PieceCategory)6; // the custom hammer tab

    /// <summary>
    /// Stripped of spaces, Nice forms both the option name suffix and the clone name after Prefix,
    /// e.g. "The Elder" gives "HF_BossStone_TheElder". Def is the default cost, Cost the bound
    /// option, and Made stays null until a clone succeeds.
    /// </summary>
    private class Boss
    {
        public string Key, Nice, Trophy, Def;
        public Core.ModOption<string> Cost;
        public GameObject Made;
    }

    /// <summary>
    /// Order matters: BossOf returns an index into Match that is used directly on this array.
    /// </summary>
    private static readonly Boss[] Bosses =
    {
        new() { Key = "eikthyr", Nice = "Eikthyr", Trophy = "TrophyEikthyr",   Def = "TrophyEikthyr:1,Stone:20,DeerHide:5" },
        new() { Key = "elder",   Nice = "The Elder", Trophy = "TrophyTheElder", Def = "TrophyTheElder:1,Stone:20,RoundLog:10" },
        new() { Key = "bonemass",Nice = "Bonemass", Trophy = "TrophyBonemass", Def = "TrophyBonemass:1,Stone:20,Iron:5" },
        new() { Key = "dragon",  Nice = "Moder",    Trophy = "TrophyDragonQueen", Def = "TrophyDragonQueen:1,Stone:20,Silver:5,Obsidian:5" },
        new() { Key = "yagluth", Nice = "Yagluth",  Trophy = "TrophyGoblinKing", Def = "TrophyGoblinKing:1,Stone:20,BlackMetal:5" },
        new() { Key = "queen",   Nice = "The Queen", Trophy = "TrophySeekerQueen", Def = "TrophySeekerQueen:1,Stone:20,BlackMarble:5" },
        new() { Key = "fader",   Nice = "Fader",    Trophy = "TrophyFader",     Def = "TrophyFader:1,Stone:20,FlametalNew:5" },
    };

    /// <summary>
    /// Lets the static Resolve read this module's Active state.
    /// </summary>
    public BossStonesModule() => inst = this;

    protected override void BindOptions()
    {
        // tag the prefix in piece filters
        Core.PieceTags.Add(7011, "Boss Stones",
            n => n.StartsWith(Prefix));
        // One option per boss, e.g. "CostTheElder", defaulting to its Def string.
        foreach (var b in Bosses)
            b.Cost = Ixrilio.Core.Options.Bind(Name, "Cost" + b.Nice.Replace(" ", ""), b.Def,
                $"Cost of the {b.Nice} stone (prefab:amount, comma separated; the trophy is refunded on removal)", true);
    }

    private static BossStonesModule? inst;

    /// <summary>
    /// Walks up to the nearest Piece; a prefix test rather than equality also matches instance
    /// names that carry a suffix.
    /// </summary>
    private static bool IsOurs(Component c) =>
        c != null && c.GetComponentInParent<Piece>() is { } p && p.gameObject.name.StartsWith(Prefix);

    /// <summary>
    /// Row i lists the name fragments for Bosses[i]; the extra fragments catch alternate internal
    /// names such as "gdking".
    /// </summary>
    private static readonly string[][] Match =
    {
        new[] { "eikthyr" }, new[] { "elder", "gdking" }, new[] { "bonemass" }, new[] { "dragon", "moder" },
        new[] { "yagluth", "goblinking" }, new[] { "queen", "seeker" }, new[] { "fader" },
    };

    // boss index by object-name fragment
    private static int BossOf(string name)
    {
        var n = name.ToLowerInvariant();
        // The first matching row wins, so "dragonqueen" maps to index 3 before the "queen" row is
        // reached; no match gives -1.
        for (var i = 0; i < Match.Length; i++)
            if (Match[i].Any(n.Contains)) return i;
        return -1;
    }

    private static void Build(IEnumerable<GameObject> sources, string from)
    {
        // each boss stone clones from the matching source, whatever order they come in
        foreach (var src in sources)
        {
            var bi = BossOf(src.name);
            // Skips unknown names and bosses already cloned, so the first matching source wins and
            // the start-temple retry never rebuilds.
            if (bi < 0 || Bosses[bi].Made != null) continue;
            // A failed clone is only logged and leaves Made null, so a later Build call can try
            // another source.
            try { Bosses[bi].Made = Make(src, Bosses[bi]); Plugin.Log.LogInfo($"[BossStones] {Bosses[bi].Nice} stone built from {from} '{src.name}'"); }
            catch (Exception ex) { Plugin.Log.LogWarning($"[BossStones] {src.name}: {ex.Message}"); }
        }
    }

    private static GameObject Make(GameObject src, Boss b)
    {
        // The name set here is what Register hashes and Fill matches against.
        var go = Object.Instantiate(src, Core.Util.PrefabRoot, false); go.name = Prefix + b.Nice.Replace(" ", "");
        go.transform.localPosition = Vector3.zero; go.transform.localRotation = Quaternion.identity;
        foreach (var z in go.GetComponentsInChildren<ZNetView>(true))
            if (z.gameObject != go) Object.DestroyImmediate(z); // NetViews on children would break the parent's network identity
        foreach (var sync in go.GetComponentsInChildren<ZSyncTransform>(true)) Object.DestroyImmediate(sync);
        // Only the root keeps a ZNetView; persistent so placed stones are saved with the world.
        var nv = go.GetComponent<ZNetView>() ?? go.AddComponent<ZNetView>();
        nv.m_persistent = true;
        // a decorative boss stone must never set a world key
        foreach (var s in go.GetComponentsInChildren<BossStone>(true)) s.m_setsWorldKey = "";
        foreach (var st in go.GetComponentsInChildren<ItemStand>(true))
        {
            // The stand uses the root's view, and Fill reads the stand's ZDO through this
            // override; with the guardian power cleared the stone grants nothing.
            st.m_guardianPower = null; st.m_canBeRemoved = false; st.m_autoAttach = false; st.m_netViewOverride = nv;
        }
        var pc = go.GetComponent<Piece>() ?? go.AddComponent<Piece>();
        pc.m_name = $"{b.Nice} Stone"; pc.m_description = $"A decorative stone bearing {b.Nice}'s trophy. Decorative only: no power, no world progress.";
        pc.m_category = Tab; Core.PieceTags.EnsureUsage(go);
        pc.m_canBeRemoved = true;
        pc.m_groundPiece = false; pc.m_allowedInDungeons = false; pc.m_comfort = 0;
        // Left empty until Resolve can look up items in ObjectDB.
        pc.m_resources = System.Array.Empty<Piece.Requirement>();
        var wnt = go.GetComponent<WearNTear>() ?? go.AddComponent<WearNTear>();
        wnt.m_materialType = WearNTear.MaterialType.Stone; wnt.m_health = 1500f; wnt.m_noRoofWear = true; // outdoor stone, never roofed-out
        wnt.m_supports = true;
        if (go.GetComponentsInChildren<Collider>(true).Length == 0) // clones without a collider of their own get a solid box
        { var box = go.AddComponent<BoxCollider>(); box.center = new Vector3(0, 1.2f, 0); box.size = new Vector3(2f, 2.4f, 1f); }
        Core.PieceKit.SetLayer(go, "piece"); // raycast often comes up empty without the layer
        return go;
    }

    private static void Register(ZNetScene zs)
    {
        if (zs == null) return;
        // Reads the scene's private name-hash lookup. The ContainsKey check makes repeated calls
        // (Awake, then Zones) add each clone only once, to both the lookup and m_prefabs.
        var named = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs").Invoke(zs);
        foreach (var b in Bosses)
            if (b.Made != null && !named.ContainsKey(b.Made.name.GetStableHashCode()))
            { named[b.Made.name.GetStableHashCode()] = b.Made; zs.m_prefabs.Add(b.Made); }
    }

    // recipe needs ObjectDB, which isn't loaded when the scene's prefab list is walked
    private static void Resolve()
    {
        // Returns quietly when either database is missing; the next spawn calls it again.
        var odb = ObjectDB.instance; if (odb == null || ZNetScene.instance == null) return;
        var table = odb.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        if (table == null) return;
        // Null if the stonecutter prefab isn't found, leaving the pieces with no station.
        var station = ZNetScene.instance.GetPrefab("piece_stonecutter")?.GetComponent<CraftingStation>();
        var made = 0;
        foreach (var b in Bosses)
        {
            if (b.Made == null) continue;
            var pc = b.Made.GetComponent<Piece>();
            var reqs = new List<Piece.Requirement>();
            // The default "TrophyEikthyr:1,Stone:20,DeerHide:5" yields three requirements. Zero or
            // negative amounts are dropped, and unknown items are logged and skipped. m_recover
            // refunds each item on removal.
            foreach (var (rid, a) in Core.Util.ParseCost(b.Cost.Value))
            {
                if (a <= 0) continue;
                ItemDrop? d = odb.GetItemPrefab(rid)?.GetComponent<ItemDrop>();
                if (d != null) reqs.Add(new Piece.Requirement { m_resItem = d, m_amount = a, m_recover = true });
                else Plugin.Log.LogWarning($"[BossStones] {b.Nice}: unknown cost item '{rid}' skipped");
            }
            pc.m_resources = reqs.ToArray();
            pc.m_craftingStation = station;
            // A clone without an icon of its own shows its trophy's icon.
            if (pc.m_icon == null) pc.m_icon = odb.GetItemPrefab(b.Trophy)?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
            // When active, each stone is added once and counted; when inactive it is removed, so a
            // later Resolve reflects the module's state.
            if (inst != null && inst.Active) { if (!table.m_pieces.Contains(b.Made)) table.m_pieces.Add(b.Made); made++; }
            else table.m_pieces.Remove(b.Made);
        }
        // Tab and label are appended together so the two lists stay aligned.
        if (made > 0 && !table.m_categories.Contains(Tab)) { table.m_categories.Add(Tab); table.m_categoryLabels.Add("Boss Stones"); }
        DvergrBuildModule.EnsureTabs(table.m_categories.Count);
        var missing = Bosses.Where(x => x.Made == null).Select(x => x.Nice).ToList();
        Plugin.Log.LogInfo($"[BossStones] {made} stone(s) in the hammer" + (missing.Count > 0 ? "; not found in this game: " + string.Join(", ", missing) : ""));
    }

    [HarmonyPatch]
    private static class Patches
    {
        // clone from every scene prefab that carries a boss stone
        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Awake")]
        static void Scene(ZNetScene __instance)
        {
            // The prefix filter keeps clones already in m_prefabs from being treated as sources.
            Build(__instance.m_prefabs.Where(g => g != null && g.GetComponentInChildren<BossStone>(true) != null && !g.name.StartsWith(Prefix))
                .ToList(), "prefab");
            Register(__instance);
        }
        // second chance: bosses still missing are cloned from the start temple's stones
        [HarmonyPostfix, HarmonyPatch(typeof(ZoneSystem), "Start")]
        static void Zones()
        {
            // Nothing to do once every boss has a clone.
            if (Bosses.All(b => b.Made != null)) return;
            var inLoc = Core.LocationAssets.Load(n => n.ToLowerInvariant().Contains("starttemple"));
            if (inLoc != null)
                Build(inLoc.GetComponentsInChildren<BossStone>(true).Select(s => s.gameObject).ToList(), "start temple");
            // Also runs when nothing new was built, which is harmless thanks to Register's
            // ContainsKey check.
            Register(ZNetScene.instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
        static void Spawned(Player __instance) { if (__instance == Player.m_localPlayer) Resolve(); }

        // a freshly placed stone gets its boss's trophy set in by the owner
        [HarmonyPostfix, HarmonyPatch(typeof(ItemStand), "Awake")]
        static void Fill(ItemStand __instance)
        {
            if (!IsOurs(__instance)) return;
            var nv = __instance.m_netViewOverride;
            var zdo = nv != null ? nv.GetZDO() : null;
            // Only the owner writes, and only into an empty stand, so stones reloaded with their
            // trophy are left as they are.
            if (zdo == null || !nv!.IsOwner() || zdo.GetInt(ZDOVars.s_item) != 0) return;
            var piece = __instance.GetComponentInParent<Piece>();
            // No clone name is a prefix of another, so at most one boss matches.
            var b = Bosses.FirstOrDefault(x => x.Made != null && piece.gameObject.name.StartsWith(x.Made.name));
            if (b == null) return;
            var prefab = ObjectDB.instance?.GetItemPrefab(b.Trophy);
            if (prefab == null) return;
            // A single-item copy whose drop prefab is the trophy, saved into the ZDO next to the
            // item hash.
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = 1;
            item.m_dropPrefab = prefab;
            zdo.Set(ZDOVars.s_item, b.Trophy.GetStableHashCode());
            ItemDrop.SaveToZDO(item, zdo, -1);
            // Calls the stand's private UpdateVisual so the trophy shows at once.
            AccessTools.Method(typeof(ItemStand), "UpdateVisual")?.Invoke(__instance, null);
        }

        // the trophy can't be taken off
        [HarmonyPrefix, HarmonyPatch(typeof(ItemStand), "Interact")]
        static bool NoTake(ItemStand __instance, ref bool __result)
        {
            if (!IsOurs(__instance)) return true;
            // Returning false skips the original method, and the interaction reports failure.
            __result = false;
            return false;
        }

        // nor can anything be put in
        [HarmonyPrefix, HarmonyPatch(typeof(ItemStand), "UseItem")]
        static bool NoPut(ItemStand __instance, ref bool __result)
        {
            if (!IsOurs(__instance)) return true;
            __result = false;
            return false;
        }

        // removing the stone doesn't drop the trophy (it is refunded with the cost instead)
        [HarmonyPrefix, HarmonyPatch(typeof(ItemStand), "OnDestroyed")]
        static bool NoDrop(ItemStand __instance) => !IsOurs(__instance);

        [HarmonyPrefix, HarmonyPatch(typeof(ItemStand), "DropItem")]
        static bool NoDropItem(ItemStand __instance) => !IsOurs(__instance);
    }
}

// Interact while building (free-building QoL)
public class BuildInteractModule : Core.Module
{
    public override string Name => "BuildInteract";
    public override string DisplayName => "Interact While Building";
    public override string Description => "Press E on doors, chests, stations, beds, portals and other interactables while the hammer, hoe or cultivator is out (placing stays on left-click)";
    /// <summary>
    /// Only changes the local player's hover, so it needs nothing from the server.
    /// </summary>
    public override bool ClientOnly => true;

    protected override void BindOptions() { } // no settings

    // Voxheim may bind E to its shape keys while the hoe is out; read from its loaded config, checked at most every 5 seconds
    private static float voxNext;
    private static bool voxE;
    private static bool VoxheimOwnsE()
    {
        // Within five seconds of the last check the cached answer is returned; otherwise it resets
        // to false and rechecks.
        if (Time.time < voxNext) return voxE; voxNext = Time.time + 5f; voxE = false;
        try
        {
            // Voxheim not loaded means E is free.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.modder.voxheim", out var info) || info.Instance == null) return false;
            foreach (var kv in info.Instance.Config)
            {
                var def = kv.Key.Key;
                // Only these two entries count, and only when their trimmed value is exactly "E".
                if (def == "RotateShapeLeftKey" || def == "RotateShapeRightKey")
                    if (kv.Value.BoxedValue != null && kv.Value.BoxedValue.ToString().Trim() == "E") { voxE = true; break; }
            }
        }
        catch (Exception ex) { Plugin.Log.LogDebug($"[BuildInteract] Voxheim key check: {ex.Message}"); }
        // Any exception above leaves this false.
        return voxE;
    }

    /// <summary>
    /// Writable refs to private fields, so Hover can read the equipped tool and set the hover
    /// target.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, GameObject> hovering = AccessTools.FieldRefAccess<Player, GameObject>("m_hovering");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> rightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
    private delegate void FindHoverFn(Player p, out GameObject? hover, out Character? creature);
    /// <summary>
    /// Null if the method can't be found, in which case Hover does nothing.
    /// </summary>
    private static readonly FindHoverFn? findHover = AccessTools.MethodDelegate<FindHoverFn>(AccessTools.Method(typeof(Player), "FindHoverObject")); // vanilla hover search; vanilla just doesn't run it in placement mode

    [HarmonyPatch]
    private static class Patches
    {
        // only overwrite the hover when the find hits an interactable
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "UpdateHover")]
        static void Hover(Player __instance)
        {
            // Only the local, living player in placement mode is handled.
            if (findHover == null || __instance != Player.m_localPlayer || !__instance.InPlaceMode() || __instance.IsDead()) return;
            // Skipped while using a doodad controller, on gamepad, or while the piece menu is
            // open.
            if (__instance.GetDoodadController() != null || ZInput.IsGamepadActive() || global::Hud.IsPieceSelectionVisible()) return;
            if (HomesteadModule.Ghost.Active) return;
            if (rightItem(__instance)?.m_shared.m_name == "$item_hoe" && VoxheimOwnsE()) return; // Voxheim does E's shape key while the hoe is out
            findHover!(__instance, out var hover, out _);
            // Anything else leaves the hover as vanilla set it, so placement keeps working.
            if (hover != null && hover.GetComponentInParent<Interactable>() != null) hovering(__instance) = hover;
        }
    }
}
