/*
 * Collects this kit's build pieces, items and status effects in static lists, builds their prefabs
 * lazily and inserts them into ZNetScene and ObjectDB from Harmony hooks on ObjectDB.Awake,
 * ObjectDB.CopyOtherDB, ZNetScene.Awake and Player.OnSpawned. Each hook calls BuildAll, which only
 * builds definitions whose Made is still null, and then RegisterAll, which checks for existing
 * entries before adding anything, so repeated hooks add nothing twice. On the local player's
 * spawn, recipe hooks run and Resolve applies costs, stations, icons and build-table membership.
 * The material helpers copy and tint vanilla materials. Those requested before the scene exists
 * get a plain colour and are queued for RetryPlain, which the ZNetScene.Awake postfix calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Core;

/// <summary>
/// Registers kit pieces, items and status effects with the game's databases,
/// and gives them materials copied from vanilla prefabs.
/// </summary>
public static class PieceKit
{
    #region Registry

    /// <summary>
    /// Keyed by Prefab: Add drops a later Def with the same Prefab, so the first registration wins.
    /// </summary>
    private static readonly List<Def> pieces = new List<Def>();

    /// <summary>A build piece: its prefab builder, cost, station and tool.</summary>
    public class Def
    {
        /// <summary>
        /// BuildAll assigns this as the built object's name. Add, Get and the registration checks
        /// use it as the lookup key, and the scene table stores the hash of that name.
        /// </summary>
        public string Prefab;
        /// <summary>
        /// Resolve looks this up in ZNetScene. Null or empty means no station, and an unknown name
        /// also leaves the station null.
        /// </summary>
        public string Station = "piece_workbench";
        /// <summary>
        /// Resolve adds the piece to this item's build-piece table, using "Hammer" when the field
        /// is null.
        /// </summary>
        public string Tool = "Hammer";
        /// <summary>
        /// Invoked on every Resolve, so the cost can change between spawns. A null delegate means
        /// no resources. Names in the result that ObjectDB doesn't know are skipped with a warning.
        /// </summary>
        public Func<string> Cost;
        /// <summary>
        /// Read on every Resolve: false removes the piece from the tool's table, and true adds it
        /// back.
        /// </summary>
        public Func<bool> Enabled = () => true;

        /// <summary>Builds and returns the piece (already prefab-configured).</summary>
        public Func<GameObject> Build;

        /// <summary>Icon taken from this item's prefab when the piece builds its own.</summary>
        public string IconItem;
        /// <summary>
        /// Used before IconItem, and only when the built Piece has no icon of its own.
        /// </summary>
        public Sprite Icon;
        /// <summary>
        /// Set by BuildAll. It stays null when Build threw or returned nothing, and such
        /// definitions are built again by each later hook.
        /// </summary>
        public GameObject Made;
    }

    /// <summary>
    /// A linear scan by Prefab; a duplicate is ignored without a warning.
    /// </summary>
    public static void Add(Def d)
    {
        if (pieces.All(x => x.Prefab != d.Prefab))
            pieces.Add(d);
    }

    /// <summary>
    /// Run each time the local player spawns, once the item database is final,
    /// so every mod's recipes exist whichever order the mods load in.
    /// </summary>
    public static event System.Action<ObjectDB> RecipeHooks;

    /// <summary>
    /// Each handler is invoked on its own through GetInvocationList, so one that throws is logged
    /// and the rest still run. A plain multicast call would stop at the first exception.
    /// </summary>
    internal static void RunRecipeHooks(ObjectDB db)
    {
        if (db == null || RecipeHooks == null) return;
        foreach (System.Action<ObjectDB> hook in RecipeHooks.GetInvocationList())
            try { hook(db); }
            catch (Exception ex) { Plugin.Log.LogWarning("Recipe hook failed: " + ex.Message); }
    }

    /// <summary>A plain item or network-only object.</summary>
    public class ItemDef
    {
        public string Prefab;
        public Func<GameObject> Build;
        /// <summary>
        /// Filled by BuildAll exactly as Def.Made is, with the same retry on null.
        /// </summary>
        public GameObject Made;

        /// <summary>
        /// Registered on ZNetScene but kept out of ObjectDB: creatures need to
        /// be network-registered to be spawnable, yet don't belong in the item
        /// database.
        /// </summary>
        public bool NetOnly;
    }

    /// <summary>
    /// First registration per Prefab wins, as with Add.
    /// </summary>
    public static void AddItem(ItemDef d)
    {
        if (items.All(x => x.Prefab != d.Prefab))
            items.Add(d);
    }

    private static readonly List<ItemDef> items = new List<ItemDef>();

    /// <summary>
    /// Contains compares by reference, so two distinct effect instances are both kept.
    /// </summary>
    private static readonly List<StatusEffect> effects = new List<StatusEffect>();

    /// <summary>Status effect added to ObjectDB alongside the items.</summary>
    public static void AddEffect(StatusEffect se)
    {
        // The same instance added twice is stored once.
        if (!effects.Contains(se)) effects.Add(se);
    }

    /// <summary>An item prefab, or else any scene prefab, by name.</summary>
    public static GameObject Find(string prefab)
    {
        // A null or empty name returns null without touching either database.
        if (string.IsNullOrEmpty(prefab)) return null;
        // Items are checked first, so when an item and a scene prefab share a name the item is
        // returned.
        GameObject g = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        if (g == null && ZNetScene.instance != null) g = ZNetScene.instance.GetPrefab(prefab);
        return g;
    }

    /// <summary>
    /// Only finds this kit's own built prefabs, searching pieces before items. Returns null for an
    /// unknown name or one not built yet.
    /// </summary>
    public static GameObject Get(string prefab) => pieces.FirstOrDefault(p => p.Prefab == prefab)?.Made
                                                   ?? items.FirstOrDefault(i => i.Prefab == prefab)?.Made;

    #endregion

    #region Materials

    /// <summary>
    /// A plain material for pieces/drops that use our own meshes.
    /// </summary>
    public static Material Mat(Color c, Color emission = default, float metal = 0f, float smooth = .2f)
    {
        // The shader is resolved on the first call and cached in lit, taking the first name in the
        // chain that is found.
        if (lit == null)
            lit = Shader.Find("Standard") ?? Shader.Find("Custom/Piece") ?? Shader.Find("Custom/Creature") ??
                  Shader.Find("Legacy Shaders/Diffuse");
        // When none of the chain was found, Diffuse is looked up again on every call.
        var m = new Material(lit != null ? lit : Shader.Find("Diffuse")) { color = c };
        // The property checks let this run on whichever shader was picked, since not every one has
        // metallic or glossiness slots.
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
        // The default emission is black (max component 0), so emission stays off unless a colour
        // above 0.01 is passed. For example, (0.005,0,0) stays off.
        if (emission.maxColorComponent > .01f)
        {
            m.EnableKeyword("_EMISSION");
            // Emission is doubled, so (0.5,0.25,0) is written as (1,0.5,0).
            m.SetColor("_EmissionColor", emission * 2f);
        }

        return m;
    }

    private static Shader lit;

    /// <summary>
    /// A copy of a material the game already has loaded (same shader, uniforms
    /// and textures), recoloured. Read off the first of the given prefabs that
    /// is in the game; a plain colour when none is.
    /// </summary>
    public static Material VanillaMat(Color tint, Color fallback, params string[] prefabs)
    {
        // Holds each failed name with its reason, for the log line when no prefab works.
        List<string> tried = new List<string>();
        foreach (string n in prefabs)
        {
            GameObject g = null;
            if (ZNetScene.instance != null)
            {
                g = ZNetScene.instance.GetPrefab(n);
                // The prefab dictionary hashes names; fall back to a name search.
                if (g == null)
                    g = ZNetScene.instance.m_prefabs?.Find(p => p != null && p.name == n);
            }

            // Item prefabs that aren't in the scene list are the last source tried.
            if (g == null && ObjectDB.instance != null) g = ObjectDB.instance.GetItemPrefab(n);
            if (g == null)
            {
                tried.Add($"{n}(no prefab)");
                continue;
            }

            // Prefer a textured material; any other is only a fallback.
            Renderer best = null;
            // Includes inactive children.
            foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                Material mat = r.sharedMaterial;
                if (mat == null || mat.shader == null) continue;
                // A material counts as textured when it has a main texture, either through
                // mainTexture or an explicit _MainTex. The first such renderer ends the search.
                if (mat.mainTexture != null || mat.HasProperty("_MainTex") && mat.GetTexture("_MainTex") != null)
                {
                    best = r;
                    break;
                }

                // Otherwise the first untextured renderer is kept as a fallback, which only a
                // later textured one replaces.
                best ??= r;
            }

            if (best == null)
            {
                tried.Add($"{n}(no material)");
                continue;
            }

            // The copy is its own Material, so tinting it leaves the vanilla shared material
            // unchanged.
            Material m = new Material(best.sharedMaterial) { name = $"HF_{best.sharedMaterial.name}" };
            // The tint multiplies componentwise: a source of (0.8,0.6,0.4,1) with a tint of
            // (0.5,1,1,1) gives (0.4,0.6,0.4,1). A white tint keeps the source colour.
            if (m.HasProperty("_Color")) m.color = best.sharedMaterial.color * tint;
            Plugin.Log.LogInfo(
                $"PieceKit: material {best.sharedMaterial.name} ({best.sharedMaterial.shader.name}) from {g.name}");
            return m;
        }

        // Reached when no name yields a usable renderer, including when prefabs is empty.
        Material plain = Mat(fallback);
        // A placeholder is queued only while no scene exists. With a scene present but the prefabs
        // missing, the plain colour stays.
        if (ZNetScene.instance == null)
        {
            // The returned instance itself is queued, so RetryPlain rewrites it in place and every
            // renderer already using it changes with it.
            pendingPlain.Add((plain, tint, prefabs));
            Plugin.Log.LogInfo(
                $"PieceKit: {string.Join("/", prefabs)} not loaded yet (main menu): plain colour until the world loads");
        }
        else Plugin.Log.LogInfo(
            $"PieceKit: no vanilla material from {string.Join("/", tried)}, using a plain colour");

        return plain;
    }

    /// <summary>
    /// Applies a fix to a material now, and again whenever <see cref="RetryPlain"/>
    /// later swaps the game's real material into it.
    /// </summary>
    public static void AfterVanilla(Material m, Action<Material> fix)
    {
        // Does nothing for a null material or a null fix.
        if (m == null || fix == null) return;
        // A later call for the same material replaces the earlier fix.
        afterCopy[m] = fix;
        // The fix runs at once on the current, possibly plain, material. An exception goes to
        // Diag.Quiet and is not rethrown.
        try { fix(m); }
        catch (Exception ex) { Diag.Quiet("PieceKit:AfterVanilla", ex); }
    }
    /// <summary>
    /// Keyed by material reference. RetryPlain looks entries up here after overwriting a material.
    /// </summary>
    private static readonly Dictionary<Material, Action<Material>> afterCopy = new();

    /// <summary>
    /// Filled by VanillaMat before the scene exists and drained by RetryPlain.
    /// </summary>
    private static readonly List<(Material mat, Color tint, string[] prefabs)> pendingPlain = new();

    /// <summary>
    /// Placeholders made at plugin load (main menu, vanilla not loaded yet)
    /// reach for the real material once the prefabs exist.
    /// </summary>
    internal static void RetryPlain()
    {
        if (pendingPlain.Count == 0 || ZNetScene.instance == null) return;
        int done = 0;
        // Walking backwards lets RemoveAt(i) drop an entry without shifting the entries still to
        // visit.
        for (int i = pendingPlain.Count - 1; i >= 0; i--)
        {
            (Material mat, Color tint, string[] prefabs) = pendingPlain[i];
            // A destroyed material compares equal to null under Unity's equality, and its entry is
            // dropped.
            if (mat == null)
            {
                pendingPlain.RemoveAt(i);
                continue;
            }

            Material src = null;
            // The same search as VanillaMat: the first prefab yielding any renderer wins, and
            // within it a textured material is preferred.
            foreach (string n in prefabs)
            {
                GameObject g = ZNetScene.instance.GetPrefab(n)
                               ?? ZNetScene.instance.m_prefabs?.Find(p => p != null && p.name == n);
                if (g == null && ObjectDB.instance != null) g = ObjectDB.instance.GetItemPrefab(n);
                if (g == null) continue;
                foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;
                    Material mm = r.sharedMaterial;
                    if (mm == null || mm.shader == null) continue;
                    if (mm.mainTexture != null || mm.HasProperty("_MainTex") && mm.GetTexture("_MainTex") != null)
                    {
                        src = mm;
                        break;
                    }

                    src ??= mm;
                }

                // Stops at the first prefab with any material, so an untextured match in an
                // earlier prefab beats a textured one in a later prefab.
                if (src != null) break;
            }

            // With no source yet, the entry stays queued for a later call.
            if (src == null) continue;
            try
            {
                // The shader is switched before the properties are copied so they land on the new
                // shader's slots. Keywords are copied separately after.
                mat.shader = src.shader;
                mat.CopyPropertiesFromMaterial(src);
                mat.shaderKeywords = src.shaderKeywords;
                mat.name = $"HF_{src.name}";
                // The same multiply as VanillaMat, taken from the source colour and not the
                // placeholder's colour.
                if (mat.HasProperty("_Color")) mat.color = src.color * tint;
                // Re-applies the AfterVanilla fix, because the copy just overwrote whatever it had
                // changed.
                if (afterCopy.TryGetValue(mat, out Action<Material> fix)) fix(mat);
                pendingPlain.RemoveAt(i);
                done++;
            }
            catch (Exception ex)
            {
                // A failing entry is dropped rather than retried and keeps whatever state it had
                // reached.
                Diag.Quiet("PieceKit:RetryPlain", ex);
                pendingPlain.RemoveAt(i);
            }
        }

        if (done > 0)
            Plugin.Log.LogInfo($"PieceKit: {done} placeholder material(s) now use the game's textures" +
                               (pendingPlain.Count > 0 ? $" ({pendingPlain.Count} still plain)" : ""));
    }

    #endregion

    #region Mesh building

    /// <summary>
    /// Creates a primitive under parent with the given local position, scale and rotation, and
    /// gives it the material. Its collider is removed unless collider is true.
    /// </summary>
    public static GameObject Part(Transform parent, PrimitiveType t, Vector3 pos, Vector3 scale, Vector3 euler,
        Material m, bool collider = false)
    {
        GameObject o = GameObject.CreatePrimitive(t);
        o.name = t.ToString();
        // DestroyImmediate removes the collider at once instead of at the end of the frame.
        if (!collider) UnityEngine.Object.DestroyImmediate(o.GetComponent<Collider>());
        // worldPositionStays false, so the local values set next are relative to the parent.
        o.transform.SetParent(parent, false);
        o.transform.localPosition = pos;
        o.transform.localScale = scale;
        o.transform.localEulerAngles = euler;
        // Setting sharedMaterial uses the given material without creating a per-renderer copy.
        o.GetComponent<MeshRenderer>().sharedMaterial = m;
        return o;
    }

    public static void SetLayer(GameObject go, string layer)
    {
        int l = LayerMask.NameToLayer(layer);
        // Covers the root and every descendant, inactive ones included.
        foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = l;
    }

    /// <summary>Adds a Piece on a fresh root so prefab saving works.</summary>
    public static GameObject NewPiece(string prefab, string name, string desc, Vector3 boxCenter, Vector3 boxSize)
    {
        GameObject root = new GameObject(prefab);
        root.transform.SetParent(Util.PrefabRoot, false);
        // The ZNetView is added before the Piece and marked persistent.
        root.AddComponent<ZNetView>().m_persistent = true;
        var pc = root.AddComponent<Piece>();
        pc.m_name = name;
        pc.m_description = desc;
        pc.m_category = Piece.PieceCategory.Misc;
        pc.m_canBeRemoved = true;
        // Starts with no cost; Resolve writes the real requirements later.
        pc.m_resources = new Piece.Requirement[0];
        // The box is in the root's local space.
        var col = root.AddComponent<BoxCollider>();
        col.center = boxCenter;
        col.size = boxSize;
        return root;
    }

    #endregion

    #region Registration

    /// <summary>
    /// Items are built before pieces. A build that throws is logged and leaves Made null, so the
    /// next hook tries it again. Made is renamed to Prefab so its name hash matches the registered
    /// name.
    /// </summary>
    private static void BuildAll()
    {
        foreach (ItemDef i in items)
            if (i.Made == null)
                try
                {
                    i.Made = i.Build();
                    // Unity's bool conversion, so a null or destroyed result is skipped.
                    if (i.Made) i.Made.name = i.Prefab;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Item {i.Prefab} failed: {e}");
                }

        foreach (Def d in pieces)
            if (d.Made == null)
                try
                {
                    d.Made = d.Build();
                    if (d.Made)
                    {
                        d.Made.name = d.Prefab;
                        // Puts the piece and all its children on the "piece" layer.
                        SetLayer(d.Made, "piece");
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Piece {d.Prefab} failed: {e}");
                }
    }

    /// <summary>Re-applies costs, stations, icons and build-menu entries for the local player.</summary>
    public static void Refresh()
    {
        Player player = Player.m_localPlayer;
        // Without a local player, ObjectDB and scene, this returns without doing anything.
        if (player == null || ObjectDB.instance == null || ZNetScene.instance == null) return;
        try
        {
            Resolve(player);
            // Called through reflection, and skipped when the method wasn't found.
            updatePieces?.Invoke(player, null);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[Pieces] refresh: " + ex.Message);
        }
    }

    /// <summary>
    /// For each built Def this rebuilds its cost, station, icon and table membership from the
    /// current config and databases.
    /// </summary>
    private static void Resolve(Player player)
    {
        ObjectDB db = ObjectDB.instance;
        if (db == null || ZNetScene.instance == null) return;
        foreach (Def d in pieces)
        {
            if (d.Made == null) continue;
            GameObject tool = db.GetItemPrefab(d.Tool ?? "Hammer");
            PieceTable table = tool != null ? tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
            Piece piece = d.Made.GetComponent<Piece>();

            var reqs = new List<Piece.Requirement>();
            // A null Cost parses an empty string; Util.ParseCost yields (item, amount) pairs.
            foreach ((string item, int amount) in Util.ParseCost(d.Cost?.Invoke() ?? ""))
            {
                ItemDrop drop = db.GetItemPrefab(item)?.GetComponent<ItemDrop>();
                if (drop != null)
                    reqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
                else Plugin.Log.LogWarning($"{d.Prefab}: unknown cost item '{item}' skipped");
            }

            // The whole array is replaced on every call, so cost changes take effect and nothing
            // accumulates across spawns.
            piece.m_resources = reqs.ToArray();
            // A usage mask of 0 is set to flag value 1.
            if (piece.m_usage == 0) piece.m_usage = (Piece.UsageTagFlags)1;

            GameObject station = string.IsNullOrEmpty(d.Station) ? null : ZNetScene.instance.GetPrefab(d.Station);
            piece.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;

            // Filled only while the piece has no icon, so once set, later changes to Icon or
            // IconItem don't apply.
            if (piece.m_icon == null)
                piece.m_icon = d.Icon ??
                               db.GetItemPrefab(d.IconItem ?? "")?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();

            bool on = d.Enabled();
            if (table != null)
            {
                // The Contains check keeps repeated spawns from adding the piece to the table
                // twice.
                if (on && !table.m_pieces.Contains(d.Made)) table.m_pieces.Add(d.Made);
                else if (!on) table.m_pieces.Remove(d.Made);
            }

            // Only enabled pieces go to PieceTags.AddKnown. A piece being disabled is not undone
            // here.
            if (on && player != null) PieceTags.AddKnown(player, piece);
        }
    }

    #endregion

    /// <summary>
    /// Resolved once when the class initialises; it is null if Player has no method of that name.
    /// </summary>
    private static readonly MethodInfo updatePieces =
        AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");

    /// <summary>Registers built prefabs, items and status effects with the scene and ObjectDB.</summary>
    [HarmonyPatch]
    internal static class Hooks
    {
        /// <summary>
        /// Prefab names already logged, so each item's registration message appears once.
        /// </summary>
        private static readonly HashSet<string> logged = new();

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void DbAwake(ObjectDB __instance)
        {
            // Db itself skips an ObjectDB that has no items yet.
            Db(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static void DbCopy(ObjectDB __instance)
        {
            Db(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Spawned(Player __instance)
        {
            // Spawns of other players' characters are ignored.
            if (__instance != Player.m_localPlayer) return;
            // The order matters: prefabs must exist and be registered before recipe hooks look
            // items up, and Resolve needs the final database.
            BuildAll();
            RegisterAll(ObjectDB.instance, ZNetScene.instance);
            // Recipe hooks run now the db is final, on every spawn.
            RunRecipeHooks(ObjectDB.instance);
            RecipeGuard.Report(ObjectDB.instance);
            Resolve(__instance);
            // Lists items still unbuilt after this spawn's BuildAll.
            foreach (string name in Pending())
                Plugin.Log.LogWarning(
                    $"[Items] {name} could not be built (its vanilla source prefab is missing)");
        }

        // Runs last among prefixes: drops duplicate prefabs (same name hash)
        // and clears a pre-filled named-prefab table, so Awake builds it from
        // an empty state.
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void DedupeScene(ZNetScene __instance)
        {
            try
            {
                // Compares name hashes, so two different names whose hashes collide also count as
                // duplicates, and the later one is removed.
                HashSet<int> seen = new();
                int removed = 0;
                for (int i = 0; i < __instance.m_prefabs.Count; i++)
                {
                    GameObject g = __instance.m_prefabs[i];
                    if (g == null) continue;
                    if (!seen.Add(g.name.GetStableHashCode()))
                    {
                        // i-- re-examines the slot the next element moved into. For [A,B,A,C],
                        // removing the second A at i=2 makes i=1, and the loop then checks C at 2.
                        __instance.m_prefabs.RemoveAt(i--);
                        removed++;
                        Plugin.Log.LogWarning($"[Items] duplicate prefab {g.name} removed before ZNetScene.Awake");
                    }
                }

                // The named-prefab dictionary: hashes as keys, prefabs as values.
                var named = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs")(__instance);
                if (named != null && named.Count > 0)
                {
                    Plugin.Log.LogWarning(
                        $"[Items] {named.Count} named prefab(s) pre-filled before ZNetScene.Awake; cleared so Awake can build the table");
                    // The dictionary is cleared in place, so the reference ZNetScene holds stays
                    // the same object.
                    named.Clear();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Items] ZNetScene dedupe failed: {ex.Message}");
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void Scene(ZNetScene __instance)
        {
            // Builds and registers before RetryPlain, so the scene lookups in RetryPlain run with
            // this kit's prefabs already added.
            BuildAll();
            RegisterAll(ObjectDB.instance, __instance);
            PieceKit.RetryPlain();
        }

        internal static void RegisterAll(ObjectDB db, ZNetScene zs)
        {
            // m_namedPrefabs is what GetPrefab looks up; it was built before
            // these prefabs existed, so add them to it.
            if (zs != null)
            {
                // Fetched by reflection on every call, the same field DedupeScene clears.
                FieldInfo f = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
                var named = (Dictionary<int, GameObject>)f.GetValue(zs);
                foreach (GameObject g in pieces.Select(p => p.Made).Concat(items.Select(i => i.Made)))
                {
                    if (g == null) continue;
                    int h = g.name.GetStableHashCode();
                    // An existing entry wins, so a prefab already stored under the same hash is
                    // not replaced.
                    if (!named.ContainsKey(h)) named[h] = g;

                    // ZNetScene.Awake's prefab loop has already run by the time
                    // the postfix fires, so append the prefab ourselves: the
                    // network ID is the index in that list.
                    if (!zs.m_prefabs.Contains(g)) zs.m_prefabs.Add(g);
                }
            }

            // ObjectDB is left alone while its item list is empty, as in Db.
            if (db != null && db.m_items != null && db.m_items.Count > 0)
            {
                bool added = false;
                foreach (ItemDef i in items)
                    if (i.Made != null && !i.NetOnly && i.Made.GetComponent<ItemDrop>() != null &&
                        !db.m_items.Contains(i.Made))
                    {
                        db.m_items.Add(i.Made);
                        added = true;
                    }

                foreach (StatusEffect se in effects)
                    if (!db.m_StatusEffects.Contains(se))
                    {
                        db.m_StatusEffects.Add(se);
                        added = true;
                    }

                // UpdateRegisters is called through reflection only when something was added, and
                // is skipped when the method isn't found.
                if (added) AccessTools.Method(typeof(ObjectDB), "UpdateRegisters")?.Invoke(db, null);
            }

            // Logs each item once, and only when it can be found in the scene and, unless NetOnly,
            // in ObjectDB. An item not yet findable is checked again on the next call.
            foreach (ItemDef i in items)
            {
                if (i.Made == null || logged.Contains(i.Prefab)) continue;
                bool net = zs != null && zs.GetPrefab(i.Prefab) != null;
                bool menu = i.NetOnly || db != null && db.GetItemPrefab(i.Prefab) != null;
                if (!net || !menu) continue;
                logged.Add(i.Prefab);
                Plugin.Log.LogInfo(
                    $"[Items] registered {i.Prefab} ({(i.NetOnly ? "creature/object" : "item")}) in ZNetScene{(i.NetOnly ? "" : " + ObjectDB")}");

                CharacterDrop iDrop = i.Made.GetComponent<CharacterDrop>();
                if (iDrop != null && iDrop.m_drops != null)
                    Plugin.Log.LogInfo($"[Items] {i.Prefab} drops: " +
                                       (iDrop.m_drops.Count == 0
                                            ? "nothing"
                                            : string.Join(", ", iDrop.m_drops.Select(d =>
                                                $"{(d.m_prefab != null ? d.m_prefab.name : "NULL")} {d.m_amountMin}-{d.m_amountMax} @{d.m_chance:P0}"))));
            }
        }

        /// <summary>
        /// Names of items whose build hasn't succeeded yet.
        /// </summary>
        internal static IEnumerable<string> Pending() =>
            items.Where(i => i.Made == null).Select(i => i.Prefab);

        /// <summary>
        /// Every item prefab that was built, NetOnly ones included.
        /// </summary>
        internal static IEnumerable<GameObject> AllItems() =>
            items.Where(i => i.Made != null).Select(i => i.Made);

        private static void Db(ObjectDB db)
        {
            // An ObjectDB with no items yet is skipped; the later CopyOtherDB or spawn hooks
            // register into it once it is filled.
            if (db.m_items == null || db.m_items.Count == 0) return;
            BuildAll();
            RegisterAll(db, ZNetScene.instance);
        }
    }
}
