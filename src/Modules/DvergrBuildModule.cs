/*
 * Turns Dvergr town and prop prefabs from the loaded scene into pieces the hammer can build. When
 * ZNetScene wakes, Register filters its prefabs with Usable and clones each one through Make. Make
 * strips loot, gives the clone a WearNTear, rescales it, adds a Piece and stores a cost string in
 * costOf. Each time the local player spawns, Resolve turns those strings into requirements, picks
 * a crafting station and adds or removes the clones from the hammer table. EnsureTabs then grows
 * the HUD tab row to match the category count. The static made and costOf are filled in Register
 * and read in Resolve, so Register has to run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Ixrilio.Core;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Dvergr/Mistlands buildings for humans.
    /// </summary>
    public class DvergrBuildModule : Module
    {
        public override string Name => "DvergrBuild";
        public override string DisplayName => "Dvergr Masonry";
        public override string Description =>
            "Build Dvergr walls, beams, floors and furniture from a Dvergr hammer tab (Mistlands materials)";

        const string Prefix = "HF_Dv_";
        /// <summary>
        /// Resolve adds this category to the hammer table, with the label "Dvergr", only when it is
        /// not already present.
        /// </summary>
        const Piece.PieceCategory Tab = (Piece.PieceCategory)5;   // the dedicated Dvergr tab

        static ModOption<float> CostMultiplier, PropScale;
        static ModOption<bool> AutoScale;
        /// <summary>
        /// The static patch methods have no instance, so Resolve reads this reference to check
        /// whether the module is Active.
        /// </summary>
        public DvergrBuildModule() { inst = this; }
        static DvergrBuildModule inst;

        protected override void BindOptions()
        {
            // Every clone is named with Prefix in Make, so this predicate matches exactly the
            // pieces made here.
            PieceTags.Add(7012, "Dvergr", n => n.StartsWith(Prefix));
            // The multiplier is read inside Make when the cost string is built and stored.
            CostMultiplier = Options.Bind(Name, "CostMultiplier", 1f,
                "Multiplier on all Dvergr piece costs (applies on next spawn)", true, 0.5f, 3f);
            AutoScale = Options.Bind(Name, "SnapToVanillaGrid", true,
                "Rescale Dvergr walls/floors/beams so their size matches the vanilla 1/2/4 m " +
                "grid (applies on restart)");
            PropScale = Options.Bind(Name, "FurnitureScale", 1.15f,
                "Scale for Dvergr furniture and props (Dvergr are short; 1.15 matches vanilla " +
                "furniture height). Applies on restart", true, 0.8f, 1.5f);
        }

        // habitable interiors
        static bool Structural(string n) => new[]
        {
            "wall", "floor", "beam", "pole", "pillar", "stair", "roof", "arch", "door",
            "corner", "platform"
        }.Any(n.Contains);

        // props that are safe to put on our pieces: no loot spawners, creeps, or combat logic.
        // only things that are also BUILDABLE (WearNTear/Destructible) are included;
        // others are excluded so that there are no un-removable pieces.
        static bool Usable(GameObject g)
        {
            // Lower-casing makes every name check below case-insensitive.
            string n = g.name.ToLowerInvariant();
            // everything comes from tileset/props packs. DO NOT use vanilla prefabs.
            // (otherwise - VikingShip etc foundations appeared due to 'stair',
            //  and boats as furniture)
            if (!n.StartsWith("dvergrtown_") && !n.StartsWith("dvergrprops_")) return false;
            // Damaged, spawner, creep and old variants are rejected by substring, so a match
            // anywhere in the name excludes the prefab.
            if (new[]
            {
                "destruction", "broken", "ruin", "_frac", "fractured", "spawner", "creep", "_old"
            }.Any(n.Contains)) return false;
            // vanilla core contains ready-made pieces (DvergrStairs...) - not interior detail
            if (g.GetComponent<Character>() || g.GetComponent<ItemDrop>() || g.GetComponent<Piece>())
                return false;
            // Only prefabs that already carry WearNTear or Destructible pass; Make later swaps
            // Destructible for WearNTear.
            if (!g.GetComponent<WearNTear>() && !g.GetComponent<Destructible>()) return false;
            // The true argument includes inactive children, so a prefab whose only meshes are
            // disabled still counts as visible.
            return g.GetComponentsInChildren<MeshRenderer>(true).Any();
        }

        static Bounds LocalBounds(GameObject g)
        {
            // If no MeshFilter has a mesh, the loop never sets first and the default, zero-size
            // bounds at the origin are returned.
            Bounds b = default; bool first = false;
            foreach (var mf in g.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                // Maps mesh-local points into the root's local space, so the bounds ignore where
                // the root sits in the world.
                var m = g.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                var mb = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z, which gives all eight
                    // corners; for example, i = 5 gives (+, -, +).
                    var c = mb.center + Vector3.Scale(mb.extents,
                        new(i % 2 == 0 ? -1 : 1, (i / 2) % 2 == 0 ? -1 : 1,
                            (i / 4) % 2 == 0 ? -1 : 1));
                    var p = m.MultiplyPoint3x4(c);
                    if (!first) { b = new(p, Vector3.zero); first = true; } else b.Encapsulate(p);
                }
            }
            return b;
        }

        // snap to vanilla grid 1/2/4m so that they fit there
        static float Grid(float v)
        {
            // The comparison uses the log of the ratio, so distance is multiplicative. For v = 3,
            // |log(3/2)| = 0.405 and |log(3/4)| = 0.288, so 4 wins. On a tie the earlier value is
            // kept.
            float best = 1; foreach (float g in new[] { 0.5f, 1, 2, 4, 8 })
                if (Mathf.Abs(Mathf.Log(v / g)) < Mathf.Abs(Mathf.Log(v / best))) best = g;
            return best;
        }

        static readonly List<GameObject> made = new();
        static readonly Dictionary<GameObject, string> costOf = new();

        static GameObject Make(GameObject src)
        {
            // The clone is parented under Util.PrefabRoot, and its Prefix name is what the tag
            // predicate and the hash registration in Register rely on.
            var go = UnityEngine.Object.Instantiate(src, Util.PrefabRoot, false);
            go.name = Prefix + src.name;
            // Material and structural checks use the source name, without the prefix.
            string n = src.name.ToLowerInvariant();

            // DESTROY LOOT: scraps/ore/drops. They spawn on destruction, in piece, etc.
            // everything. Buildable only by definition.
            foreach (var d in go.GetComponentsInChildren<DropOnDestroyed>(true))
                UnityEngine.Object.DestroyImmediate(d);
            foreach (var p in go.GetComponentsInChildren<Pickable>(true))
                UnityEngine.Object.DestroyImmediate(p);
            foreach (var p in go.GetComponentsInChildren<PickableItem>(true))
                UnityEngine.Object.DestroyImmediate(p);
            foreach (var r in go.GetComponentsInChildren<RandomSpawn>(true))
                UnityEngine.Object.DestroyImmediate(r);
            // Containers are kept, but their default contents are replaced with an empty
            // DropTable.
            foreach (var c in go.GetComponentsInChildren<Container>(true))
                c.m_defaultItems = new DropTable();

            // Substrings are tested in order, so stone, marble and rock win over metal; for
            // example, "dvergrprops_stone_lantern" becomes Marble.
            WearNTear.MaterialType mat =
                n.Contains("stone") || n.Contains("marble") || n.Contains("rock")
                    ? WearNTear.MaterialType.Marble
                    : n.Contains("metal") || n.Contains("iron") || n.Contains("lantern")
                        ? WearNTear.MaterialType.Iron
                        : WearNTear.MaterialType.HardWood;

            Destructible dest = go.GetComponent<Destructible>();
            if (dest != null)
            {
                // Destructible and WearNTear block each other (`if destructible && wnt`), so we
                // choose one: DESTRUCTIBLE pieces (fracture furniture, boxes, pots, jars) come
                // from damage, not weathering. An indestructible destructible would be unbuildable.
                UnityEngine.Object.DestroyImmediate(dest);
            }
            // An existing WearNTear is reused; otherwise one is added.
            var wnt = go.GetComponent<WearNTear>() ?? go.AddComponent<WearNTear>();
            wnt.m_materialType = mat;
            wnt.m_health = mat == WearNTear.MaterialType.Marble ? 1500f
                : mat == WearNTear.MaterialType.Iron ? 1200f : 900f;
            wnt.m_noRoofWear = true;           // indoors regardless
            wnt.m_supports = true;
            // An exception thrown anywhere in Make is caught in Register, and that prefab is left
            // out of made.
            go.GetComponent<ZNetView>().m_persistent = true;

            // overall piece dimensions: for structures (walls/floors/beams) when grid snapping
            // is on, for props by the furniture scale (they are exactly what gives it character)
            var b = LocalBounds(go);
            float factor = 1f;
            // For example, a largest size of 3 snaps to 4, giving a factor of 1.33, and 1.2 snaps
            // to 1, giving 0.83. Sizes of 0.2 or less keep a factor of 1.
            if (Structural(n) && AutoScale.Value)
            {
                float size = Mathf.Max(b.size.x, b.size.y, b.size.z);
                if (size > 0.2f) factor = Mathf.Clamp(Grid(size) / size, 0.7f, 1.6f);
            }
            else if (!Structural(n)) factor = PropScale.Value;
            go.transform.localScale = go.transform.localScale * factor;
            // The scaled size feeds the cost calculation below.
            Vector3 eff = b.size * factor;

            // Usable rejected prefabs that already had a Piece, so this is the clone's only one.
            var piece = go.AddComponent<Piece>();
            piece.m_name = Nice(src.name);
            piece.m_description = "Dvergr craftsmanship, sized for human halls.";
            piece.m_category = Tab;
            PieceTags.EnsureUsage(go);
            piece.m_canBeRemoved = true;
            piece.m_groundPiece = false;
            piece.m_allowedInDungeons = false;
            piece.m_comfort = 0;

            // cost scales with size: a beam costs little, a wall costs several
            int amt = Mathf.Clamp(
                Mathf.CeilToInt(Mathf.Pow(Mathf.Max(0.05f,
                    eff.x * eff.y * eff.z), 0.5f) * 2f * CostMultiplier.Value), 1, 20);
            // With amt = 6, Iron yields Copper:3, BlackCore:0, YggdrasilWood:3. BlackCore appears
            // only above 6, and zero entries are dropped in Resolve.
            string cost = mat switch
            {
                WearNTear.MaterialType.Marble => $"BlackMarble:{amt}",
                WearNTear.MaterialType.Iron =>
                    $"Copper:{Mathf.Max(1, amt/2)},BlackCore:{(amt>6?1:0)},YggdrasilWood:{Mathf.Max(1, amt/2)}",
                _ => $"YggdrasilWood:{amt}",
            };
            // Props add Softtissue at a quarter of the amount, with a minimum of 1.
            if (!Structural(n)) cost += $",Softtissue:{Mathf.Max(1, amt/4)}";

            costOf[go] = cost;
            PieceKit.SetLayer(go, "piece");
            return go;
        }

        /// <summary>
        /// For example, "dvergrtown_wood_beam" becomes "Dvergr Wood Beam". Empty parts from doubled
        /// underscores are filtered out before x[0] is read.
        /// </summary>
        static string Nice(string n) =>
            "Dvergr " + string.Join(" ", n.Replace("dvergrtown_", "").Replace("dvergrprops_", "")
                .Replace('_', ' ').Split(' ').Where(x => x.Length > 0)
                .Select(x => char.ToUpperInvariant(x[0]) + x[1..]));

        static void Resolve(Player player)
        {
            var odb = ObjectDB.instance;
            // Nothing happens until both ObjectDB and ZNetScene exist.
            if (odb == null || ZNetScene.instance == null) return;
            var hammer = odb.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>();
            var table = hammer?.m_itemData.m_shared.m_buildPieces;
            if (table == null) return;

            var stonecutter = ZNetScene.instance.GetPrefab("piece_stonecutter")
                ?.GetComponent<CraftingStation>();
            var workbench = ZNetScene.instance.GetPrefab("piece_workbench")
                ?.GetComponent<CraftingStation>();

            // Requirements are rebuilt from the stored strings on every spawn.
            foreach (var go in made)
            {
                var piece = go.GetComponent<Piece>();
                var recs = new List<Piece.Requirement>();
                foreach ((string item, int amt) in Util.ParseCost(costOf[go]))
                {
                    if (amt <= 0) continue;
                    // Item names that ObjectDB does not know are skipped, so the piece is built
                    // without them.
                    var it = odb.GetItemPrefab(item)?.GetComponent<ItemDrop>(); if (it == null) continue;
                    recs.Add(new Piece.Requirement { m_resItem = it, m_amount = amt, m_recover = true });
                }
                piece.m_resources = recs.ToArray();
                // Marble pieces use the stonecutter and all others the workbench; either can be
                // null if that prefab is not found.
                piece.m_craftingStation = go.GetComponent<WearNTear>().m_materialType == WearNTear.MaterialType.Marble
                    ? stonecutter : workbench;
                // The icon is rendered once and reused on later spawns.
                if (piece.m_icon == null) piece.m_icon = IconRender.Render(go);
                // Adding only when absent keeps the table free of duplicates. When the module is
                // inactive, the pieces are removed, so a toggle takes effect at the next spawn.
                if (inst is { Active: true })
                {
                    if (!table.m_pieces.Contains(go)) table.m_pieces.Add(go);
                }
                else table.m_pieces.Remove(go);
            }

            if (!table.m_categories.Contains(Tab))
            {
                // The category and its label are appended together, so the two lists stay
                // parallel.
                table.m_categories.Add(Tab); table.m_categoryLabels.Add("Dvergr");
            }
            EnsureTabs(table.m_categories.Count);
        }

        // Tabs are visual segments in the Hammer HUD. If categories are added,
        // we will add segments and link them to the same click handler via reflection.
        internal static void EnsureTabs(int need)
        {
            var hud = global::Hud.instance;
            // Returns when there is no HUD, when there are already enough tabs, or when there is
            // no tab to clone.
            if (hud == null || hud.m_pieceCategoryTabs.Length >= need ||
                hud.m_pieceCategoryTabs.Length == 0) return;
            var list = new List<GameObject>(hud.m_pieceCategoryTabs);
            var click = AccessTools.Method(typeof(global::Hud), "OnLeftClickCategory");
            // Each new tab copies the last one and is offset by the spacing between the last two
            // tabs, or by the last tab's width when only one exists.
            while (list.Count < need)
            {
                var last = list[^1];
                var prev = list.Count > 1 ? list[^2] : null;
                var tab = UnityEngine.Object.Instantiate(last, last.transform.parent, false);
                tab.name = "HF_Tab" + list.Count;
                var rt = last.GetComponent<RectTransform>();
                var r2 = tab.GetComponent<RectTransform>();
                var step = prev != null
                    ? rt.anchoredPosition - prev.GetComponent<RectTransform>().anchoredPosition
                    : new Vector2(rt.rect.width, 0);
                r2.anchoredPosition = rt.anchoredPosition + step;
                var input = tab.GetComponent<UIInputHandler>();
                if (input != null && click != null)
                {
                    // The cloned handler is cleared and routed by reflection to Hud's
                    // OnLeftClickCategory with the clicked handler.
                    input.m_onLeftDown = null;
                    input.m_onLeftDown += h => click.Invoke(hud, new object[] { h });
                }
                list.Add(tab);
            }
            hud.m_pieceCategoryTabs = list.ToArray();
        }

        [HarmonyPatch]
        static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Awake")]
            static void Register(ZNetScene __instance)
            {
                // Clones are built only on the first Awake; later Awakes only register them again.
                if (made.Count == 0)
                {
                    foreach (var prefab in __instance.m_prefabs.ToList())
                    {
                        if (prefab == null || !Usable(prefab)) continue;
                        // A failing prefab is logged and skipped, so the rest still load.
                        try { made.Add(Make(prefab)); } catch (Exception ex) { Plugin.Log.LogWarning($"Dvergr piece {prefab.name}: {ex.Message}"); }
                    }
                    Plugin.Log.LogInfo(string.Format("Dvergr Masonry: {0} buildable Dvergr pieces", made.Count));
                }
                // The name-hash dictionary is private, so it is reached through a field-ref
                // accessor.
                var named = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");
                foreach (var go in made)
                {
                    int hash = go.name.GetStableHashCode();
                    // The hash check keeps a repeated Awake from adding a clone to m_prefabs
                    // twice.
                    if (!named.Invoke(__instance).ContainsKey(hash))
                    { named.Invoke(__instance)[hash] = go; __instance.m_prefabs.Add(go); }
                }
            }

            [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
            static void Spawned(Player __instance)
            { if (__instance == Player.m_localPlayer) Resolve(__instance); }
        }
    }
}
