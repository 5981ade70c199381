using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Core
{
    // A buildable piece. You supply a builder (the geometry) and the data; the backend
    // handles registration, the recipe and knowledge. Colliders use the
    // vanilla "piece" layer and a PrefabRoot parent, which a placed piece needs to persist.
    public static class PieceKit
    {
        private static readonly List<Def> pieces = new List<Def>();

        private static readonly List<ItemDef> items = new List<ItemDef>();

        public class Def
        {
            public string Prefab;
            public Func<GameObject> Build;
            public Func<string> Cost;
            public string Station = "piece_workbench";
            public string Tool = "Hammer";
            public string IconItem;              // vanilla item whose icon is reused
            public Sprite Icon;                  // or supplied directly
            public GameObject Made;
            public Func<bool> Enabled = () => true;
        }

        // Look up a built piece or item by prefab name.
        public static GameObject Get(string prefab)
        {
            GameObject go = pieces.FirstOrDefault(p => p.Prefab == prefab)?.Made;
            if (go is null) { var it = items.FirstOrDefault(i => i.Prefab == prefab); if (it == null) return null; go = it.Made; }
            return go;
        }

        public class ItemDef
        {
            public string Prefab;
            public Func<GameObject> Build;
            public GameObject Made;
            public bool NetOnly;   // creature/object: registered in ZNetScene only, never in ObjectDB.m_items
        }

        // register a NON-PIECE item (creature, object, ghost). No Piece/ItemDrop: they live
        // in ZNetScene only, so nothing tries to make an icon or craft them from a table.
        public static void AddItem(ItemDef d)
        {
            if (items.All(x => x.Prefab != d.Prefab)) items.Add(d);
        }

        public static void Add(Def d)
        {
            if (pieces.All(x => x.Prefab != d.Prefab)) pieces.Add(d);
        }

        // Other mods' recipe passes. PieceKit owns the only Awake/OnSpawned patches (its
        // own), and Core exposes no public hook, so a pass added from another Awake patch
        // can never land. Subscribers run from PieceKit's OnSpawned instead.
        public static event Action<ObjectDB> RecipeHooks;

        internal static void RunRecipeHooks(ObjectDB db)
        {
            if (db == null || RecipeHooks == null) return;
            // Each subscriber runs separately so one throwing hook is logged and the rest still
            // run.
            foreach (Action<ObjectDB> h in RecipeHooks.GetInvocationList())
            {
                try { h(db); } catch (Exception e) { Plugin.Log.LogWarning("Recipe hook failed: " + e.Message); }
            }
        }

        // effects go in ObjectDB and ZNetScene, so hold references here and re-add them each time both appear
        private static readonly List<StatusEffect> effects = new List<StatusEffect>();

        public static void AddEffect(StatusEffect se)
        {
            if (!effects.Contains(se)) effects.Add(se);
        }

        private static void BuildAll()
        {
            foreach (ItemDef d in items)
            {
                // Made is only set on success, so an entry whose build threw or returned null is
                // retried on the next call and listed by Pending until then.
                if (d.Made == null)
                {
                    try
                    {
                        d.Made = d.Build();                        // creature/object/ghost
                        if (d.Made) d.Made.name = d.Prefab;
                    }
                    catch (Exception e) { Plugin.Log.LogError("Item " + d.Prefab + " failed: " + e); }
                }
            }

            foreach (Def d in pieces)
            {
                if (d.Made == null)
                {
                    try
                    {
                        d.Made = d.Build();
                        if (d.Made)
                        {
                            d.Made.name = d.Prefab;
                            // The piece layer is applied to every child, including inactive ones,
                            // so all colliders of a placed piece are on the same layer.
                            SetLayer(d.Made, "piece");
                        }
                    }
                    catch (Exception e) { Plugin.Log.LogError("Piece " + d.Prefab + " failed: " + e); }
                }
            }
        }

        // Resolve crafting, ingredients, stations, knowledge once the DB is populated.
        private static void Resolve(Player player)
        {
            ObjectDB odb = ObjectDB.instance;
            if (odb == null || ZNetScene.instance == null) return;

            foreach (Def d in pieces)
            {
                if (d.Made == null) continue;
                // A null Tool falls back to the hammer; an unknown tool leaves table null, so the
                // piece gets its recipe but is not added to any build menu.
                GameObject tool = odb.GetItemPrefab(d.Tool ?? "Hammer");
                PieceTable table = tool != null ? tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
                Piece p = d.Made.GetComponent<Piece>();

                var reqs = new List<Piece.Requirement>();
                // A missing Cost gives an empty string, which yields no requirements; for example
                // "Wood:5,Stone:2" with an unknown Stone keeps only the wood entry.
                foreach ((string item, int amt) in Util.ParseCost(d.Cost?.Invoke() ?? ""))
                {
                    ItemDrop idrop = odb.GetItemPrefab(item)?.GetComponent<ItemDrop>();
                    if (idrop != null) reqs.Add(new Piece.Requirement { m_resItem = idrop, m_amount = amt, m_recover = true });
                    else Plugin.Log.LogWarning(d.Prefab + ": unknown cost item '" + item + "' skipped");
                }

                // Resources are replaced on every spawn, so a Cost function can return a different
                // value per world or config.
                p.m_resources = reqs.ToArray();

                // A piece without a usage flag gets the default one.
                if (p.m_usage == 0) p.m_usage = Piece.UsageTagFlags.Extra;
                GameObject stationObj = string.IsNullOrEmpty(d.Station) ? null : ZNetScene.instance.GetPrefab(d.Station);
                p.m_craftingStation = stationObj != null ? stationObj.GetComponent<CraftingStation>() : null;
                // An icon already on the piece wins; otherwise the supplied Icon, then the named
                // vanilla item's icon, else it stays null.
                if (p.m_icon == null) p.m_icon = d.Icon ?? odb.GetItemPrefab(d.IconItem ?? "")?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();

                bool enabled = d.Enabled();
                if (table != null)
                {
                    // Enabled is re-evaluated on every spawn, so turning a piece off removes it
                    // from the build menu without a restart.
                    if (enabled && !table.m_pieces.Contains(d.Made)) table.m_pieces.Add(d.Made);
                    else if (!enabled) table.m_pieces.Remove(d.Made);
                }

                if (enabled && player)
                    PieceTags.AddKnown(player, p);
            }
        }

        public static void SetLayer(GameObject go, string layer)
        {
            int l = LayerMask.NameToLayer(layer);
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = l;
        }

        // Vanilla-look material: copy albedo, tint, set metallic.
        private static Shader lit;

        // Prefab lookup: ObjectDB item first, then ZNetScene prefab.
        public static GameObject Find(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (go == null && ZNetScene.instance != null) go = ZNetScene.instance.GetPrefab(prefab);
            return go;
        }

        // A material cloned from a live vanilla prefab, so a new object uses the engine's
        // own material, shader and lighting instead of a material of its own guess.
        // Returns a tinted copy. Falls back to a plain Mat if no prefab yields a material
        // (for example it came from a mod that is not installed) so every caller gets something usable.
        public static Material VanillaMat(Color tint, Color fallback, params string[] prefabs)
        {
            var log = new System.Collections.Generic.List<string>();
            foreach (string prefab in prefabs)
            {
                GameObject src = null;
                if (ZNetScene.instance != null)
                {
                    src = ZNetScene.instance.GetPrefab(prefab);
                    // GetPrefab relies on the named table, which may be empty before Awake, so the
                    // prefab list is also searched by name.
                    if (src == null) src = ZNetScene.instance.m_prefabs?.Find(g => g != null && g.name == prefab);
                }
                if (src == null && ObjectDB.instance != null) src = ObjectDB.instance.GetItemPrefab(prefab);
                if (src == null) { log.Add(prefab + "(no prefab)"); continue; }
                Material best = null;
                foreach (Renderer r in src.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer || r.sharedMaterial == null || r.sharedMaterial.shader == null) continue;
                    // A renderer with a main texture is preferred; otherwise the first usable
                    // material is kept, and particle renderers are skipped.
                    if (r.sharedMaterial.mainTexture != null || (r.sharedMaterial.HasProperty("_MainTex") && r.sharedMaterial.GetTexture("_MainTex") != null)) { best = r.sharedMaterial; break; }
                    if (best == null) best = r.sharedMaterial;
                }
                if (best == null) { log.Add(prefab + "(no material)"); continue; }
                // The shared material is cloned so tinting never changes the vanilla prefab's
                // look.
                var m = new Material(best) { name = "HF_" + best.name };
                if (m.HasProperty("_Color")) m.color = best.color * tint;
                Plugin.Log.LogInfo("PieceKit: material " + best.name + " (" + best.shader.name + ") from " + src.name);
                return m;
            }
            Plugin.Log.LogInfo("PieceKit: no vanilla material from " + string.Join("/", log)
                + (ZNetScene.instance == null ? " (ZNetScene not ready)" : "") + ", using a plain colour");
            return Mat(fallback);
        }
        public static Material Mat(Color c, Color emission = default, float metal = 0f, float smooth = 0.2f)
        {
            // The shader is searched once and cached; later calls reuse it even if a better one
            // becomes available.
            if (lit == null)
                lit = Shader.Find("Standard") ?? Shader.Find("Custom/Piece")
                    ?? Shader.Find("Custom/Creature") ?? Shader.Find("Legacy Shaders/Diffuse");
            var m = new Material(lit != null ? lit : Shader.Find("Diffuse")) { color = c };
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
            // Emission is enabled only above a small threshold, and doubled so it reads as a glow
            // under the game's lighting.
            if (emission.maxColorComponent > 0.01f) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", emission * 2f); }
            return m;
        }

        // Primitive part. Parent new pieces under Util.PrefabRoot so they survive a restart.
        public static GameObject Part(Transform parent, PrimitiveType t, Vector3 pos, Vector3 scale, Vector3 euler, Material m, bool collider = false)
        {
            var go = GameObject.CreatePrimitive(t);
            go.name = t.ToString();
            // DestroyImmediate is used because these parts belong to prefabs built outside play
            // flow; a deferred Destroy would leave the collider on the prefab.
            if (!collider) UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            go.transform.localEulerAngles = euler;
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            return go;
        }

        // Skeleton for a buildable piece. The ZNetView with persistent = true is what makes it save and load.
        public static GameObject NewPiece(string prefab, string name, string desc, Vector3 boxCenter, Vector3 boxSize)
        {
            var piece = new GameObject(prefab);
            // Pieces are parented under PrefabRoot so the template is not a live object in the
            // scene.
            piece.transform.SetParent(Util.PrefabRoot, false);
            piece.AddComponent<ZNetView>().m_persistent = true;
            var p = piece.AddComponent<Piece>();
            p.m_name = name;
            p.m_description = desc;
            p.m_category = Piece.PieceCategory.Misc;
            p.m_canBeRemoved = true;
            p.m_resources = new Piece.Requirement[0];   // replaced later

            var box = piece.AddComponent<BoxCollider>();
            box.center = boxCenter;
            box.size = boxSize;
            return piece;
        }

        [HarmonyPatch]
        internal static class Hooks
        {
            // Item prefabs already reported as registered, so each is logged only once.
            private static readonly HashSet<string> logged = new HashSet<string>();

            /// <summary>
            /// Priority.Last makes this prefix run after other mods' prefixes on Awake, so prefabs
            /// they insert are deduplicated as well.
            /// </summary>
            [HarmonyPrefix, HarmonyPriority(Priority.Last),
             HarmonyPatch(typeof(ZNetScene), "Awake")]
            // Shared prefab names can exist twice before ZNetScene.Awake. Remove duplicate
            // entries (first one wins) and clear a pre-filled m_namedPrefabs before vanilla builds its table.
            private static void DedupeScene(ZNetScene __instance)
            {
                try
                {
                    var seen = new HashSet<int>();
                    int removed = 0;
                    for (int i = 0; i < __instance.m_prefabs.Count; i++)
                    {
                        GameObject prefab = __instance.m_prefabs[i];
                        if (prefab == null) continue;
                        // Duplicates are detected by the stable hash of the name, not the name
                        // string, because ZNetScene keys its lookup table by that hash; two names
                        // hashing alike would also collide there.
                        if (!seen.Add(prefab.name.GetStableHashCode()))
                        {
                            // The post-decrement keeps i on the same slot after RemoveAt, so the
                            // element shifted down is checked too; the first occurrence in list
                            // order always survives.
                            __instance.m_prefabs.RemoveAt(i--);
                            removed++;
                            Plugin.Log.LogWarning("[Items] duplicate prefab " + prefab.name + " removed before ZNetScene.Awake");
                        }
                    }

                    // m_namedPrefabs is read through a field accessor because it is not public;
                    // any pre-filled entries are cleared so vanilla Awake fills the table itself.
                    var named = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs")(__instance);
                    if (named != null && named.Count > 0)
                    {
                        Plugin.Log.LogWarning("[Items] " + named.Count + " named prefab(s) pre-filled before ZNetScene.Awake; cleared so Awake can build the table");
                        named.Clear();
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Items] ZNetScene dedupe failed: " + e.Message); }
            }

            [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Awake")]
            private static void Scene(ZNetScene __instance)
            {
                PieceKit.BuildAll();
                RegisterAll(ObjectDB.instance, __instance);
            }

            internal static void RegisterAll(ObjectDB db, ZNetScene zs)
            {
                if (zs != null)
                {
                    var named = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs")(zs);
                    foreach (GameObject go in pieces.Select(p => p.Made).Concat(items.Select(i => i.Made)))
                    {
                        if (go == null) continue;
                        int hash = go.name.GetStableHashCode();
                        // An existing hash entry is never overwritten, so a vanilla or earlier
                        // prefab with the same name keeps the slot and this prefab is only added
                        // to m_prefabs.
                        if (!named.ContainsKey(hash)) named[hash] = go;
                        if (!zs.m_prefabs.Contains(go)) zs.m_prefabs.Add(go);
                    }
                }

                // An empty m_items means the database is not populated yet; registering then would
                // put custom items ahead of the vanilla ones, so this step waits for a later call.
                if (db != null && db.m_items != null && db.m_items.Count > 0)
                {
                    bool added = false;
                    foreach (ItemDef i in items)
                    {
                        // NetOnly entries and prefabs without an ItemDrop stay out of m_items,
                        // since only droppable items belong in the item table.
                        if (i.Made != null && !i.NetOnly && i.Made.GetComponent<ItemDrop>() != null && !db.m_items.Contains(i.Made))
                        {
                            db.m_items.Add(i.Made);
                            added = true;
                        }
                    }
                    foreach (StatusEffect se in effects)
                    {
                        if (!db.m_StatusEffects.Contains(se)) { db.m_StatusEffects.Add(se); added = true; }
                    }
                    // UpdateRegisters rebuilds ObjectDB's lookup tables; it is called only when
                    // something was actually added, and looked up by reflection so a missing
                    // method is skipped rather than thrown.
                    if (added)
                        AccessTools.Method(typeof(ObjectDB), "UpdateRegisters")?.Invoke(db, null);
                }

                foreach (ItemDef i in items)
                {
                    // Each item is logged once, and only after it is found in both tables, so
                    // repeated calls from Awake, CopyOtherDB and OnSpawned do not repeat the
                    // message.
                    if (i.Made == null || logged.Contains(i.Prefab)) continue;
                    bool inScene = zs != null && zs.GetPrefab(i.Prefab) != null;
                    // NetOnly items count as present in the database because they are never placed
                    // there.
                    bool inDb = i.NetOnly || (db != null && db.GetItemPrefab(i.Prefab) != null);
                    if (inScene && inDb)
                    {
                        logged.Add(i.Prefab);
                        Plugin.Log.LogInfo("[Items] registered " + i.Prefab + " (" + (i.NetOnly ? "creature/object" : "item") + ") in ZNetScene" + (i.NetOnly ? "" : " + ObjectDB"));
                        var cd = i.Made.GetComponent<CharacterDrop>();
                        if (cd != null && cd.m_drops != null)
                            Plugin.Log.LogInfo("[Items] " + i.Prefab + " drops: " + (cd.m_drops.Count == 0 ? "nothing"
                                : string.Join(", ", cd.m_drops.Select(d => (d.m_prefab != null ? d.m_prefab.name : "NULL") + " " + d.m_amountMin + "-" + d.m_amountMax + " @" + d.m_chance.ToString("P0")))));
                    }
                }
            }

            internal static IEnumerable<string> Pending()
            {
                return items.Where(i => i.Made == null).Select(i => i.Prefab);
            }

            internal static IEnumerable<GameObject> AllItems()
            {
                return items.Where(i => i.Made != null).Select(i => i.Made);
            }

            // Runs whenever ObjectDB is filled, so the pieces and their tabs survive a world
            // rebuild instead of appearing once and then dropping off (the "Pieces disappear" bug).
            private static void Db(ObjectDB db)
            {
                // CopyOtherDB and Awake can both run on an empty database; building on one would
                // register into a table that is later replaced.
                if (db.m_items == null || db.m_items.Count == 0) return;
                PieceKit.BuildAll();
                RegisterAll(db, ZNetScene.instance);
            }

            [HarmonyPostfix, HarmonyPatch(typeof(ObjectDB), "Awake")]
            private static void DbAwake(ObjectDB __instance) { Db(__instance); }

            [HarmonyPostfix, HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
            private static void DbCopy(ObjectDB __instance) { Db(__instance); }

            [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
            private static void Spawned(Player __instance)
            {
                // OnSpawned fires for every player; only the local player gets pieces made known,
                // and recipes are resolved once per local spawn.
                if (__instance != Player.m_localPlayer) return;
                PieceKit.BuildAll();
                RegisterAll(ObjectDB.instance, ZNetScene.instance);
                // Order matters: prefabs must be built and registered before recipe hooks and
                // Resolve look up items and stations by name.
                PieceKit.RunRecipeHooks(ObjectDB.instance);
                RecipeGuard.Report(ObjectDB.instance);
                PieceKit.Resolve(__instance);
                foreach (string p in Pending()) Plugin.Log.LogWarning("[Items] " + p + " could not be built (its vanilla source prefab is missing)");
            }
        }
    }
}
