/*
 * Turns clones of vanilla chest prefabs into themed stores that each accept only their own class
 * of item, and shows each store's rules and fill level in the game UI. BindOptions registers, for
 * each StoreRules definition, a row-count option, an extra-accepts option and a PieceKit entry.
 * That entry's Build clones the source chest, strips its visuals and adds a generated mesh, a
 * collider and a StoreView. At runtime a weak table maps each store's Inventory to its kind; the
 * Gate patches read that table to refuse wrong items unless a per-thread bypass counter is raised.
 * Hover, header, window and server-load patches read the same kind to show what a store takes, its
 * fill level, a button that moves wrong stacks out, and a log of stores that load holding wrong
 * items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Ixrilio.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Ixrilio.Modules
{
    // Themed stores on a Storage hammer tab. Each is a reshaped clone of a
    // vanilla chest, takes only its own kind of item and refuses the rest.
    public class StorehouseModule : Module
    {
        /// <summary>
        /// Tag id passed to PieceTags.Add in BindOptions together with the Storage tab and the
        /// HF_Store_ name test.
        /// </summary>
        public const int TagId = 7013;
        /// <summary>
        /// Used both as the button caption and inside the hover hint, so the hint always names the
        /// button exactly as it reads.
        /// </summary>
        internal const string TakeWrongLabel = "Take wrong items";
        /// <summary>
        /// Set at the start of BindOptions; until then On is false and every store check lets items
        /// through.
        /// </summary>
        internal static StorehouseModule? Inst;
        /// <summary>
        /// Assigned in BindOptions despite the null! initialiser, so neither option may be read
        /// before BindOptions has run.
        /// </summary>
        internal static ModOption<bool> ShowContents = null!;
        internal static ModOption<float> ContentsDistance = null!;

        public override string Name => "Storehouse";
        public override string DisplayName => "Storehouse Stores";
        public override bool DefaultEnabled => false;
        public override string Description =>
            "BETA (off by default): eleven themed stores on a Storage hammer tab (Timber Crib, Ore Bin, " +
            "Metal Rack, Coal & Stone Bunker, Brewer's Cabinet, Larder, Pantry Shelf, Hide Rack, " +
            "Fletcher's Barrels, Trophy Hall, Treasure Hoard). Each only takes its own kind of item and " +
            "shows what's inside; size and cost match the vanilla chest of the same tier";

        /// <summary>
        /// Accepts and the header rewrite both test this, so with the module off stores take any
        /// item and show the game's own header.
        /// </summary>
        internal static bool On => Inst != null && Inst.Active;

        protected override void BindOptions()
        {
            // Set before any option is bound, so Changed handlers and Build calls that reach On or
            // Inst find the instance.
            Inst = this;
            // Only prefabs whose name starts with HF_Store_ go on the Storage tab; a null name is
            // excluded instead of throwing.
            PieceTags.Add(TagId, "Storage",
                n => n != null && n.StartsWith("HF_Store_"), 0, null);
            ShowContents = Options.Bind(Name, "ShowContents", true,
                "Show what's inside each store on its shelves (your own setting; turn off on a slow PC)",
                false, null, null);
            // Default 30 metres, bounded to the range 5 to 100.
            ContentsDistance = Options.Bind(Name, "ContentsDistance", 30f,
                "Stores farther away than this (metres) hide their contents. Only " +
                "these pieces; the game's draw distance and LOD are never changed",
                false, 5f, 100f);
            foreach (StoreRules.Def d in StoreRules.All)
            {
                // The Changed handlers, Build and Cost lambdas below all capture this def, one per
                // store definition.
                StoreRules.Def def = d;
                // The definition's Rows is both the default and the upper bound, so a 4-row
                // definition allows 1 to 4 rows and never exceeds its vanilla size.
                ModOption<int> rows = Options.Bind(Name, def.Key + "Rows", def.Rows,
                    $"{def.Title}: rows of {def.Width} slots, 1 to {def.Rows} (the vanilla " +
                    $"{TierName(def.Tier)} it costs the same as; never more). Rows that hold " +
                    "items are never removed",
                    true, 1f, (float)def.Rows);
                // Passing the kind limits the resize to stores of this definition; stores of other
                // kinds are left alone.
                rows.Changed += _ => ApplyRows(def.Kind);
                rowOpts[def.Kind] = rows;
                ModOption<string> acc = Options.Bind(Name, def.Key + "Accepts", "",
                    $"{def.Title}: extra item prefab names it also takes, comma separated " +
                    $"(admins only). It always takes: {def.Takes}",
                    true, null, null);
                // Parsed once now and again on each change. The acceptsVer bump invalidates the
                // header cache and the button check in LooksHeader, and DirtyAll asks every
                // StoreView to refresh.
                extra[def.Kind] = StoreRules.ParseList(acc.Value);
                acc.Changed += v => { extra[def.Kind] = StoreRules.ParseList(v); acceptsVer++; StoreView.DirtyAll(); };
                acceptOpts[def.Kind] = acc;
                // Build returns null until the source chest is loaded, and Enabled ties whether
                // the piece is offered to the module option.
                PieceKit.Add(new PieceKit.Def
                {
                    Prefab = def.Prefab,
                    Build = () => Build(def),
                    Cost = () => def.Cost,
                    IconItem = def.IconItem,
                    Enabled = () => Enabled.Value
                });
            }
        }

        protected override void OnEnable()
        {
            // Marks come first so Accepts already knows every live store's kind, then rows are
            // resized to the configured counts, then views and pieces are refreshed.
            MarkAll();
            ApplyRows(StoreRules.Kind.None);
            StoreView.DirtyAll();
            PieceKit.Refresh();
        }

        protected override void OnDisable()
        {
            // Turning off puts every store back to its definition's full row count; marks stay,
            // but Accepts lets everything through once On is false.
            ApplyRows(StoreRules.Kind.None, prefabRows: true);
            StoreView.DirtyAll();
            PieceKit.Refresh();
            // Also removes the Take wrong items button and drops the inventory change
            // subscription.
            LooksHeader.Hide();
        }

        // ---------- kinds ----------

        private static readonly Dictionary<StoreRules.Kind, ModOption<int>> rowOpts = new();
        private static readonly Dictionary<StoreRules.Kind, ModOption<string>> acceptOpts = new();
        /// <summary>
        /// Per kind, the extra prefab names that kind also takes; replaced whenever its Accepts
        /// option changes.
        /// </summary>
        private static readonly Dictionary<StoreRules.Kind, HashSet<string>> extra = new();
        /// <summary>
        /// Incremented on each Accepts option change; LooksHeader compares it with its cached hv
        /// and seenAccepts to know when to rebuild.
        /// </summary>
        internal static int acceptsVer;
        /// <summary>
        /// The game's private UpdateRows, found by name; if it is absent SetRows changes only
        /// m_height.
        /// </summary>
        private static readonly System.Reflection.MethodInfo? updateRows = AccessTools.Method(typeof(Container), "UpdateRows");
        /// <summary>
        /// Inventory-to-kind table with weak keys, so an entry goes away with its inventory and
        /// needs no cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory, StoreMark> marks = new();
        /// <summary>
        /// Direct accessors for private game fields, cheaper than reflection on each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, Inventory> cInv =
            AccessTools.FieldRefAccess<Container, Inventory>("m_inventory");
        private static readonly AccessTools.FieldRef<InventoryGui, Container> cur =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static readonly AccessTools.FieldRef<Container, ZNetView> cView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        /// <summary>
        /// Keys of audit lines already written by ServerLog; cleared once it passes 2000 entries to
        /// bound its size.
        /// </summary>
        private static readonly HashSet<string> logged = new();
        /// <summary>
        /// Unscaled time of the last refusal message, used to limit messages to one per second.
        /// </summary>
        private static float lastMsg;

        private sealed class StoreMark
        {
            /// <summary>
            /// Kind wrapped in a class because ConditionalWeakTable values must be reference types.
            /// </summary>
            public StoreRules.Kind K;
        }

        public static void Mark(Inventory inv, StoreRules.Kind k)
        {
            // A null inventory is ignored. Remove comes before Add because
            // ConditionalWeakTable.Add throws on an existing key; the lock keeps the pair
            // together, and Kind.None just clears the mark.
            if (inv is null) return;
            lock (marks)
            {
                marks.Remove(inv);
                if (k != StoreRules.Kind.None) marks.Add(inv, new StoreMark { K = k });
            }
        }

        public static StoreRules.Kind KindOf(Inventory inv)
        {
            // Any inventory not in the table, including null, counts as a plain container with
            // kind None.
            if (inv is null || !marks.TryGetValue(inv, out StoreMark m)) return StoreRules.Kind.None;
            return m.K;
        }

        public static StoreRules.Kind KindOf(Container c)
        {
            // Reads the StoreView component rather than the table, so it works before the
            // inventory exists or is marked, as in the Awake prefix.
            if (c == null) return StoreRules.Kind.None;
            StoreView v = c.GetComponent<StoreView>();
            return v != null ? v.KindNow : StoreRules.Kind.None;
        }

        private static void MarkAll()
        {
            // Re-marks every live store, for instance after the module is switched on again.
            foreach (StoreView v in StoreView.Live)
                if (v != null && v.C != null) Mark(v.C.GetInventory(), v.KindNow);
        }

        private static void ApplyRows(StoreRules.Kind only, bool prefabRows = false)
        {
            // Works on a snapshot of Live. Kind.None means every kind. Rows fall back to the
            // prefab count when asked to, or when the module is off even though a Changed event
            // fired.
            foreach (StoreView v in StoreView.Live.ToList())
            {
                if (v == null || v.C == null) continue;
                if (only != StoreRules.Kind.None && v.KindNow != only) continue;
                if (v.C.GetInventory() != null) SetRows(v.C, v.KindNow, prefabRows || !On);
            }
        }

        internal static void SetRows(Container c, StoreRules.Kind k, bool prefabRows)
        {
            // Unknown kinds are skipped. m_height is set before UpdateRows so the game resizes to
            // the new height; a failure is logged and does not propagate.
            StoreRules.Def? def = StoreRules.Get(k);
            if (def == null) return;
            // The prefab's rows when switching off, the configured rows otherwise
            c.m_height = prefabRows ? def.Rows : ConfiguredRows(k);
            try { updateRows?.Invoke(c, null); }
            catch (Exception e) { Plugin.Log.LogWarning($"[Storehouse] rows: {e.Message}"); }
        }

        /// <summary>
        /// Any tier other than the three named ones reads as black metal chest.
        /// </summary>
        internal static string TierName(StoreRules.Tier t) => t switch
        {
            StoreRules.Tier.Reinforced => "reinforced chest",
            StoreRules.Tier.Barrel => "barrel",
            StoreRules.Tier.Wood => "wood chest",
            _ => "black metal chest"
        };

        // ---------- build ----------

        private static readonly Dictionary<string, Material> mats = new();
        /// <summary>
        /// Counts builds skipped before a world loads; only the first of them is logged.
        /// </summary>
        private static int deferLogged;
        /// <summary>
        /// Successful builds, shown as a running count against StoreRules.All.Length in the build
        /// log.
        /// </summary>
        private static int builtCount;

        // Painted from a vanilla piece's own material
        private static Material MatFor(string key)
        {
            // Cached per key. A destroyed Material compares equal to null under Unity, so it is
            // rebuilt. Unknown keys get a plain dark PieceKit.Mat, and every material is named
            // HF_Store_ plus its key.
            if (mats.TryGetValue(key, out Material? m) && m != null) return m;
            m = key switch
            {
                "wood" => PieceKit.VanillaMat(Color.white, new Color(0.55f, 0.4f, 0.26f),
                    "wood_beam", "wood_pole", "wood_floor", "wood_wall_half"),
                "dark" => PieceKit.VanillaMat(new Color(0.62f, 0.52f, 0.45f), new Color(0.32f, 0.22f, 0.15f),
                    "darkwood_beam", "darkwood_pole", "wood_beam"),
                "iron" => PieceKit.VanillaMat(Color.white, new Color(0.32f, 0.32f, 0.34f),
                    "iron_wall_1x1", "iron_wall_2x2", "piece_chest"),
                "stone" => PieceKit.VanillaMat(Color.white, new Color(0.5f, 0.5f, 0.48f),
                    "stone_wall_1x1", "stone_wall_2x1", "stone_floor_2x2"),
                "black" => PieceKit.VanillaMat(new Color(0.42f, 0.42f, 0.46f), new Color(0.16f, 0.16f, 0.18f),
                    "iron_wall_1x1", "iron_wall_2x2", "piece_chest_blackmetal"),
                "gold" => PieceKit.VanillaMat(new Color(1f, 0.82f, 0.45f), new Color(0.85f, 0.65f, 0.2f),
                    "iron_wall_1x1", "iron_wall_2x2", "Coins"),
                _ => PieceKit.Mat(new Color(0.12f, 0.09f, 0.07f), default, 0f, 0.2f)
            };
            m.name = "HF_Store_" + key;
            return mats[key] = m;
        }

        // The store is a clone of the vanilla chest's own prefab with its
        // models, LODs and colliders replaced. Until the source chest is
        // loaded the build is skipped; at the main menu that is logged once.
        private static GameObject? Build(StoreRules.Def def)
        {
            // No ZNetScene, a missing source prefab or a source without a Container all leave the
            // piece unbuilt and return null.
            ZNetScene? scene = ZNetScene.instance;
            GameObject? src = scene != null ? scene.GetPrefab(def.Source) : null;
            if (src == null || src.GetComponent<Container>() == null)
            {
                // When MissIsReal says the miss matters it is warned each time; otherwise only the
                // first skip is logged, as info.
                if (StoreRules.MissIsReal(ZNet.instance != null))
                    Plugin.Log.LogWarning(
                        $"[Storehouse] {def.Prefab}: vanilla {def.Source} not found in the loaded world; " +
                        "piece not built");
                else if (deferLogged++ == 0)
                    Plugin.Log.LogInfo(
                        $"[Storehouse] main menu: vanilla chests not loaded yet; the {StoreRules.All.Length} " +
                        $"stores are built when the world loads (PieceKit retries at ZNetScene/ObjectDB Awake)");
                return null;
            }
            builtCount++;
            Plugin.Log.LogInfo($"[Storehouse] {def.Prefab} built from vanilla {def.Source} " +
                $"({builtCount}/{StoreRules.All.Length}){(Inst == null || Inst.Enabled.Value ? "" : "; the module is off (F7 > Storehouse, beta), so it is not in the hammer")}");
            // The clone goes under Util.PrefabRoot without keeping world position; its name
            // becomes the definition's prefab name, which the tab test matches.
            GameObject go = UnityEngine.Object.Instantiate(src, Util.PrefabRoot, false);
            go.name = def.Prefab;
            // Vanilla models off: children, renderers, LODs, colliders, animators
            for (int i = go.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
            foreach (Renderer r in go.GetComponents<Renderer>()) UnityEngine.Object.DestroyImmediate(r);
            foreach (MeshFilter f in go.GetComponents<MeshFilter>()) UnityEngine.Object.DestroyImmediate(f);
            foreach (LODGroup l in go.GetComponents<LODGroup>()) UnityEngine.Object.DestroyImmediate(l);
            foreach (Collider c in go.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
            foreach (Animator a in go.GetComponents<Animator>()) UnityEngine.Object.DestroyImmediate(a);
            // Not null, because the check above required a Container on the source. The settings
            // that follow clear lid sounds, starting loot, empty auto-destroy and the root
            // override, and make the store public.
            Container con = go.GetComponent<Container>();
            con.m_name = def.Title;
            con.m_width = def.Width;
            con.m_height = def.Rows;
            con.m_open = null;
            con.m_closed = null;
            con.m_defaultItems = new DropTable();
            con.m_autoDestroyEmpty = false;
            con.m_rootObjectOverride = null;
            con.m_privacy = Container.PrivacySetting.Public;
            // Piece is optional; when present its text, icon and placement rules are rewritten and
            // m_notOnFloor follows the definition's Wall flag.
            Piece? piece = go.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = def.Title;
                piece.m_description = $"Takes {def.Takes.ToLowerInvariant()}. " +
                    $"{def.Width}x{def.Rows} like the vanilla {TierName(def.Tier)}; shows what's inside.";
                piece.m_icon = null;
                piece.m_groundOnly = false;
                piece.m_groundPiece = false;
                piece.m_notOnFloor = def.Wall;
                piece.m_canBeRemoved = true;
            }
            // Damage-state renderers and fragment roots pointed at the destroyed vanilla models,
            // so they are cleared and automatic fragments are turned off.
            WearNTear wnt = go.GetComponent<WearNTear>();
            if (wnt != null)
            {
                wnt.m_new = null; wnt.m_worn = null; wnt.m_broken = null;
                wnt.m_wet = null; wnt.m_snow = null; wnt.m_snowWorn = null;
                wnt.m_snowBroken = null; wnt.m_fragmentRoots = null;
                wnt.m_autoCreateFragments = false;
                wnt.m_nonSolidRenderers?.Clear();
            }
            StoreArt.Look look = StoreArt.Get(def.Kind);
            // The generated mesh has one triangle list per material key. Above 65000 vertices it
            // switches to 32-bit indices, because 16-bit indices reach only 65535.
            StoreMesh.Data mesh = StoreMesh.Build(look);
            var m = new Mesh { name = def.Prefab + "_body",
                indexFormat = mesh.V.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            m.SetVertices(mesh.V);
            m.SetNormals(mesh.N);
            m.SetUVs(0, mesh.UV);
            // One submesh per material
            m.subMeshCount = mesh.Mats.Count;
            for (int s = 0; s < mesh.Mats.Count; s++) m.SetTriangles(mesh.Tris[s], s);
            m.RecalculateBounds();
            // A tangent failure is reported quietly and the mesh is used without tangents.
            try { m.RecalculateTangents(); } catch (Exception e) { Diag.Quiet("Storehouse:tangents", e); }
            var body = new GameObject("body");
            body.transform.SetParent(go.transform, false);
            body.AddComponent<MeshFilter>().sharedMesh = m;
            var mr = body.AddComponent<MeshRenderer>();
            // Submesh s is drawn with MatFor(mesh.Mats[s]), so triangle lists and materials stay
            // paired by index.
            mr.sharedMaterials = mesh.Mats.Select(MatFor).ToArray();
            mr.shadowCastingMode = ShadowCastingMode.On;
            mr.receiveShadows = true;
            var col = new GameObject("collider");
            col.transform.SetParent(go.transform, false);
            var bc = col.AddComponent<BoxCollider>();
            // One box from the art definition replaces all the vanilla colliders.
            bc.center = look.ColCenter;
            bc.size = look.ColSize;

            // The StoreView with its Kind is what makes an instance a store: KindOf(Container),
            // the Awake patches and ApplyRows all start from it.
            go.AddComponent<StoreView>().Kind = def.Kind;
            return go;
        }

        // Merges each group into one submesh, then the groups into one mesh
        // with a submesh per group. worldUv projects planar UVs from the
        // dominant normal axis.
        internal static Mesh Merge(string name, List<List<CombineInstance>> groups, bool worldUv)
        {
            // Vertices are counted over all groups first, so every part and the final mesh share
            // one index format.
            int verts = 0;
            foreach (var g in groups) foreach (var ci in g) verts += ci.mesh.vertexCount;
            // 16-bit until the mesh is past 65k vertices
            IndexFormat fmt = verts > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            var parts = new List<Mesh>();
            foreach (var g in groups)
            {
                // Each group is combined with its transforms into a single-submesh part.
                var part = new Mesh { indexFormat = fmt };
                part.CombineMeshes(g.ToArray(), true, true);
                parts.Add(part);
            }
            var m = new Mesh { name = name, indexFormat = fmt };
            // Parts are already in the target space, so matrices are ignored; mergeSubMeshes false
            // keeps one submesh per group. The temporary parts are destroyed after combining.
            m.CombineMeshes(parts.Select(s => new CombineInstance
            {
                mesh = s, transform = Matrix4x4.identity
            }).ToArray(), mergeSubMeshes: false, useMatrices: false);
            foreach (var s in parts) UnityEngine.Object.Destroy(s);
            if (worldUv)
            {
                Vector3[] vs = m.vertices, ns = m.normals;
                var uv = new Vector2[vs.Length];
                for (int i = 0; i < vs.Length; i++)
                {
                    // Projects onto the plane of the largest normal axis; ties go to x, then y.
                    // For example, normal (0, 0.9, 0.3) at vertex (2, 1, 4) uses y, giving (2, 4)
                    // × 0.5 = (1, 2).
                    Vector3 a = new Vector3(Mathf.Abs(ns[i].x), Mathf.Abs(ns[i].y), Mathf.Abs(ns[i].z));
                    uv[i] = a.x >= a.y && a.x >= a.z ? new Vector2(vs[i].z, vs[i].y)
                          : a.y >= a.z ? new Vector2(vs[i].x, vs[i].z)
                          : new Vector2(vs[i].x, vs[i].y);
                    uv[i] *= 0.5f;
                }
                m.uv = uv;
            }
            m.RecalculateBounds();
            return m;
        }

        // ---------- rules ----------

        internal static HashSet<string>? Extra(StoreRules.Kind k)
            => extra.TryGetValue(k, out HashSet<string>? x) ? x : null;

        public static bool Accepts(Inventory inv, ItemDrop.ItemData it)
        {
            // Anything is allowed when the module is off, the inventory is null or the item has no
            // shared data; an inventory that is not a store has kind None and takes everything.
            if (!On || inv == null || it?.m_shared == null) return true;
            StoreRules.Kind k = KindOf(inv);
            return k == StoreRules.Kind.None || StoreRules.Accepts(k, StoreRules.Of(it), Extra(k));
        }

        public static int ConfiguredRows(StoreRules.Kind k)
        {
            // An unknown kind falls back to 2 rows. The option is clamped to 1..definition rows,
            // so with 4 rows a setting of 7 gives 4 and a setting of 0 gives 1.
            int def = StoreRules.Get(k)?.Rows ?? 2;
            return rowOpts.TryGetValue(k, out ModOption<int>? o) ? Mathf.Clamp(o.Value, 1, def) : def;
        }

        public static string TakesText(StoreRules.Kind k)
        {
            // Empty for an unknown kind; with two extra names the text becomes the definition's
            // Takes followed by " + 2 more".
            StoreRules.Def? d = StoreRules.Get(k);
            HashSet<string>? x = Extra(k);
            return d == null ? "" : d.Takes + (x != null && x.Count > 0 ? $" + {x.Count} more" : "");
        }

        // Runs f with the store checks switched off
        public static T Bypass<T>(Func<T> f)
        {
            // A counter, not a flag, so nested calls work; finally restores it even when f throws.
            // It is ThreadStatic, so only checks on this thread are lifted.
            Gate.bypass++;
            try { return f(); }
            finally { Gate.bypass--; }
        }

        internal static int WrongCount(Inventory inv)
        {
            // Counts stacks, not units. A null or unmarked inventory yields 0, because KindOf
            // returns None for it.
            StoreRules.Kind k = KindOf(inv);
            if (k == StoreRules.Kind.None || inv == null) return 0;
            int n = 0;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (!StoreRules.Accepts(k, StoreRules.Of(it), Extra(k))) n++;
            return n;
        }

        private static void Refused(Inventory to, ItemDrop.ItemData it)
        {
            // Messages are only for a local player; the item itself is not used.
            if (Player.m_localPlayer is null) return;
            Tell(to);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Tell(Inventory to)
        {
            // Rate-limited to one message per second of unscaled time. The store title falls back
            // to the inventory's name.
            if (Player.m_localPlayer == null || Time.unscaledTime - lastMsg < 1f) return;
            lastMsg = Time.unscaledTime;
            StoreRules.Kind k = KindOf(to);
            Util.Msg((StoreRules.Get(k)?.Title ?? to.GetName()) + " only takes " + TakesText(k).ToLowerInvariant(), true);
        }

        // Moves every stack the store doesn't take into `to`: (moved, left behind)
        public static (int, int) TakeWrong(Inventory store, Inventory to)
        {
            // Returns (0, 0) for a non-store, a null target or a move into itself. It loops over a
            // copy because MoveItemToThis changes the store's list. A stack still in the store
            // afterwards counts as left, for example when the target is full, or when the target
            // is itself a store that refuses it.
            StoreRules.Kind k = KindOf(store);
            if (k == StoreRules.Kind.None || to == null || store == to) return (0, 0);
            int moved = 0, left = 0;
            foreach (ItemDrop.ItemData it in store.GetAllItems().ToList())
            {
                if (StoreRules.Accepts(k, StoreRules.Of(it), Extra(k))) continue;
                to.MoveItemToThis(store, it);
                if (store.ContainsItem(it)) left++;
                else moved++;
            }
            return (moved, left);
        }

        // ---------- patches ----------

        [HarmonyPatch]
        internal static class Gate
        {
            /// <summary>
            /// Nonzero means store checks are off on this thread; raised by Bypass and by adds by
            /// name.
            /// </summary>
            [ThreadStatic] internal static int bypass;
            /// <summary>
            /// The store a MoveAll is currently filling on this thread, or null; AddPrivate checks
            /// adds only while it is set.
            /// </summary>
            [ThreadStatic] private static Inventory? moveAllInto;
            private static readonly AccessTools.FieldRef<InventoryGrid, Inventory> gridInv =
                AccessTools.FieldRefAccess<InventoryGrid, Inventory>("m_inventory");

            /// <summary>
            /// True only when checks are on and Accepts rejects the item.
            /// </summary>
            internal static bool Refuses(Inventory inv, ItemDrop.ItemData it)
                => bypass == 0 && !Accepts(inv, it);

            /// <summary>
            /// Priority.First places this prefix ahead of other prefixes on CanAddItem; a refusal
            /// reports false and skips the original.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            [HarmonyPatch(typeof(Inventory), "CanAddItem", new[] { typeof(ItemDrop.ItemData), typeof(int) })]
            private static bool CanAdd(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!Refuses(__instance, item)) return true;
                __result = false;
                return false;
            }

            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
            private static bool Add(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!Refuses(__instance, item)) return true;
                __result = false;
                return false;
            }

            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
            private static bool AddAt(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!Refuses(__instance, item)) return true;
                __result = false;
                return false;
            }

            /// <summary>
            /// A move within the same inventory always passes, so wrong stacks already in a store
            /// can still be rearranged. A cross-inventory refusal returns false and tells the
            /// player.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            [HarmonyPatch(typeof(Inventory), "MoveItemToThis",
                new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
            private static bool MoveTo(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, ref bool __result)
            {
                if (fromInventory == __instance || !Refuses(__instance, item)) return true;
                __result = false;
                Refused(__instance, item);
                return false;
            }

            /// <summary>
            /// The void overload has no result to set; refusing simply skips the move.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
            private static bool MoveTo2(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
            {
                if (fromInventory == __instance || !Refuses(__instance, item)) return true;
                Refused(__instance, item);
                return false;
            }

            /// <summary>
            /// The outer value is saved in __state so nested MoveAll calls restore it. The target
            /// is recorded only when it is a store and differs from the source.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Inventory), "MoveAll")]
            private static void MoveAllPre(Inventory __instance, Inventory fromInventory, out Inventory? __state)
            {
                __state = moveAllInto;
                if (fromInventory != __instance && KindOf(__instance) != StoreRules.Kind.None)
                    moveAllInto = __instance;
            }

            /// <summary>
            /// As a finalizer this runs even when MoveAll throws; it restores the saved target and
            /// passes the exception on unchanged.
            /// </summary>
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Inventory), "MoveAll")]
            private static Exception? MoveAllPost(Exception? __exception, Inventory? __state)
            {
                moveAllInto = __state;
                return __exception;
            }

            /// <summary>
            /// This five-argument AddItem is checked only while a MoveAll into this same store is
            /// running; other calls through it pass.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            [HarmonyPatch(typeof(Inventory), "AddItem",
                new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
            private static bool AddPrivate(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (moveAllInto == null || moveAllInto != __instance || !Refuses(__instance, item)) return true;
                __result = false;
                return false;
            }

            /// <summary>
            /// An add by prefab name raises bypass for the whole call, so any nested AddItem inside
            /// it skips the store checks.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            [HarmonyPatch(typeof(Inventory), "AddItem",
                new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string),
                        typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
            private static void ByNamePre()
            {
                bypass++;
            }

            /// <summary>
            /// Runs even on an exception. The guard keeps the counter from going below zero.
            /// </summary>
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Inventory), "AddItem",
                new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string),
                        typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) })]
            private static Exception? ByNamePost(Exception? __exception)
            {
                if (bypass > 0) bypass--;
                return __exception;
            }

            /// <summary>
            /// Checks only a drop between two different inventories with a real item, and only when
            /// bypass is off. The target is the grid's inventory, read through gridInv.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
            private static bool Drop(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item,
                int amount, Vector2i pos, ref bool __result)
            {
                if (bypass > 0 || item?.m_shared == null || fromInventory == null) return true;
                Inventory into = gridInv(__instance);
                if (into == null || into == fromInventory) return true;
                if (Refuses(into, item))
                {
                    __result = false;
                    Refused(into, item);
                    return false;
                }
                // A drop onto another stack swaps it back into the source
                ItemDrop.ItemData at = into.GetItemAt(pos.x, pos.y);
                // The second check covers the stack that would come back: the source must accept
                // the item sitting at the target slot.
                if (at != null && at != item && SwapPath(at, item, amount) && Refuses(fromInventory, at))
                {
                    __result = false;
                    Refused(fromInventory, at);
                    return false;
                }
                return true;
            }

            /// <summary>
            /// A swap happens only when the whole stack is dropped and the slots can't merge.
            /// Dropping all 10 of a stack onto a different item swaps; dropping 5 of those 10 does
            /// not; equal names with differing quality (maxQuality &gt; 1) or unstackable items
            /// also swap.
            /// </summary>
            internal static bool SwapPath(ItemDrop.ItemData at, ItemDrop.ItemData item, int amount)
                => (at.m_shared.m_name != item.m_shared.m_name
                    || (item.m_shared.m_maxQuality > 1 && at.m_quality != item.m_quality)
                    || at.m_shared.m_maxStackSize == 1)
                   && item.m_stack == amount;
        }

        [HarmonyPatch]
        private static class Looks
        {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Container), "Awake")]
            private static void Rows(Container __instance)
            {
                // As a prefix it sets m_height before the game's Awake runs, so Awake sees the
                // configured row count. KindOf reads the StoreView on the object.
                StoreRules.Kind k = KindOf(__instance);
                if (k != StoreRules.Kind.None) __instance.m_height = ConfiguredRows(k);
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Container), "Awake")]
            private static void MarkIt(Container __instance)
            {
                // The postfix runs after Awake has run, then marks the inventory read from
                // m_inventory.
                StoreRules.Kind k = KindOf(__instance);
                if (k != StoreRules.Kind.None) Mark(cInv(__instance), k);
            }
        }

        [HarmonyPatch]
        private static class LooksHover
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Container), "GetHoverText")]
            private static void Hover(Container __instance, ref string __result)
            {
                try
                {
                    // Empty hover text is left as is. The Takes line is shown to everyone, but
                    // fill level and the wrong-stack hint only when a guard-stone check, if
                    // required, grants access.
                    StoreRules.Kind k = KindOf(__instance);
                    if (k == StoreRules.Kind.None || string.IsNullOrEmpty(__result)) return;
                    Inventory inv = cInv(__instance);
                    if (inv == null) return;
                    __result += "\n<color=#F5CC73>Takes: " + TakesText(k) + "</color>";
                    if (__instance.m_checkGuardStone &&
                        !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false))
                        return;
                    __result += "\n<color=#C8B88A>" +
                        StoreRules.FullText(inv.NrOfItems(), inv.GetWidth() * inv.GetHeight()) + "</color>";
                    // The plural follows the count: 1 gives "stack", 3 gives "stacks".
                    int wrong = WrongCount(inv);
                    if (wrong > 0)
                        __result += $"\n<color=#D98C6C>{wrong} stack{(wrong == 1 ? "" : "s")} it doesn't take: " +
                            $"open it and press \"{TakeWrongLabel}\"</color>";
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Storehouse] hover: " + e.Message); }
            }
        }

        [HarmonyPatch]
        internal static class LooksHeader
        {
            /// <summary>
            /// True when the transpiler swapped the name write.
            /// </summary>
            private static bool replaced;
            /// <summary>
            /// hk, hn, hu, ht, hv and hText are the Header cache key and its last result; the -1
            /// starts force the first build.
            /// </summary>
            private static StoreRules.Kind hk;
            private static string? hn;
            private static string? hText;
            private static int hu = -1;
            private static int ht = -1;
            private static int hv = -1;
            private static Button? btn;
            private static TMP_Text? btnText;
            private static Inventory? watched;
            /// <summary>
            /// Bumped by the watched inventory's m_onChanged; seenVer, seenAccepts, seenH and seenC
            /// are what Each last acted on.
            /// </summary>
            private static int invVer;
            private static int seenVer = -1;
            private static int seenAccepts = -1;
            private static int seenH = -1;
            private static Container? seenC;
            private static readonly System.Reflection.MethodInfo? setText =
                AccessTools.Method(typeof(TMP_Text), "set_text", new[] { typeof(string) });
            private static readonly System.Reflection.MethodInfo? setupDrag =
                AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
            private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> grid =
                AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");

            // Routes the container name write through SetName, only when
            // UpdateContainer has exactly one text write
            [HarmonyTranspiler]
            [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
            private static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> code)
            {
                // Counts every call to TMP_Text.set_text. Only exactly one is rewritten; with any
                // other count the IL is returned unchanged and a warning logged.
                List<CodeInstruction> list = code.ToList();
                int writes = 0;
                foreach (CodeInstruction ci in list)
                    if ((ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call) &&
                        ci.operand is System.Reflection.MethodInfo mi && mi == setText)
                        writes++;
                replaced = writes == 1 && setText != null;
                if (!replaced)
                {
                    Plugin.Log.LogWarning($"[Storehouse] header: UpdateContainer has {writes} text writes " +
                        "(expected 1); the store header stays the game's");
                    return list;
                }
                foreach (CodeInstruction ci in list)
                {
                    if ((ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call) &&
                        ci.operand is System.Reflection.MethodInfo mi && mi == setText)
                    {
                        // The stack already holds the text object and the string, matching
                        // SetName(TMP_Text, string). The opcode becomes Call because SetName is
                        // static.
                        ci.opcode = OpCodes.Call;
                        ci.operand = AccessTools.Method(typeof(LooksHeader), nameof(SetName));
                    }
                }
                return list;
            }

            internal static void SetName(TMP_Text t, string s)
            {
                try
                {
                    InventoryGui gui = InventoryGui.instance;
                    // Only the container name field is touched, and only for an open store with an
                    // inventory while the module is on; every other write passes through.
                    if (On && gui != null && t == gui.m_containerName)
                    {
                        Container c = cur(gui);
                        StoreRules.Kind k = KindOf(c);
                        Inventory? inv = c != null ? c.GetInventory() : null;
                        if (k != StoreRules.Kind.None && inv != null)
                            s = Header(k, s, inv.NrOfItems(), inv.GetWidth() * inv.GetHeight());
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Storehouse] header: " + e.Message); }
                // The write is skipped when the text is already equal, so an unchanged header per
                // frame costs no text update.
                if (!string.Equals(t.text, s, StringComparison.Ordinal)) t.text = s;
            }

            internal static string Header(StoreRules.Kind k, string name, int used, int total)
            {
                // Returns the cached string when kind, fill, size, acceptsVer and name all match.
                // For name "Store", 3 used of 12, the result is the name, then a 70% size Takes
                // part, then "3/12".
                if (k == hk && used == hu && total == ht && acceptsVer == hv &&
                    string.Equals(name, hn, StringComparison.Ordinal))
                    return hText!;
                hk = k;
                hu = used;
                ht = total;
                hv = acceptsVer;
                hn = name;
                return hText = $"{name}  <size=70%><color=#F5CC73>Takes: {TakesText(k)}</color>  " +
                    $"<color=#C8B88A>{used}/{total}</color></size>";
            }

            private static void Bump() => invVer++;

            internal static void Hide()
            {
                // Hides the button and unsubscribes. Resetting seenVer makes the next watched
                // inventory recompute the button state.
                if (btn != null && btn.gameObject.activeSelf) btn.gameObject.SetActive(false);
                if (watched != null)
                {
                    watched.m_onChanged -= Bump;
                    watched = null;
                    seenVer = -1;
                }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
            private static void Each(InventoryGui __instance)
            {
                try
                {
                    // A store is watched only while its window is open and this client owns the
                    // container; otherwise inv is null.
                    Container c = cur(__instance);
                    Inventory? inv = c != null && __instance.IsContainerOpen() && c.IsOwner() &&
                        KindOf(c) != StoreRules.Kind.None ? c.GetInventory() : null;
                    // On a change of inventory the m_onChanged subscription moves to the new one
                    // and seenVer resets, forcing a button check.
                    if (inv != watched)
                    {
                        if (watched != null) watched.m_onChanged -= Bump;
                        watched = inv;
                        if (inv != null) inv.m_onChanged += Bump;
                        seenVer = -1;
                    }
                    if (inv == null)
                    {
                        Hide();
                        seenC = null;
                        return;
                    }
                    // A new container resets the height memory and makes sure the grid can scroll.
                    if (c != seenC)
                    {
                        seenC = c;
                        seenH = -1;
                        EnsureScroll(__instance);
                    }
                    int h = inv.GetHeight();
                    // The view is reset only on a height change after the first one seen for this
                    // container, for example when its rows option changes while open.
                    if (h != seenH)
                    {
                        if (seenH >= 0) grid(__instance)?.ResetView();
                        seenH = h;
                    }
                    // WrongCount runs only after the inventory or an Accepts option changed, not
                    // every frame. The button is created the first time it is needed.
                    if (invVer != seenVer || acceptsVer != seenAccepts)
                    {
                        seenVer = invVer;
                        seenAccepts = acceptsVer;
                        bool show = WrongCount(inv) > 0;
                        if (show && btn == null) MakeButton(__instance);
                        if (btn != null && btn.gameObject.activeSelf != show) btn.gameObject.SetActive(show);
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Storehouse] window: " + e.Message); }
            }

            // A copy of the Take All button, placed one button-step past it
            private static void MakeButton(InventoryGui gui)
            {
                // Needs the game's Take All button. Localize components are removed so they can't
                // overwrite the caption. Gamepad hints inside the copy go too.
                Button take = gui.m_takeAllButton;
                if (take == null) return;
                GameObject go = UnityEngine.Object.Instantiate(take.gameObject, take.transform.parent, false);
                go.name = "HF_TakeWrong";
                foreach (Localize l in go.GetComponentsInChildren<Localize>(true))
                    UnityEngine.Object.DestroyImmediate(l);
                foreach (UIGamePad pad in go.GetComponentsInChildren<UIGamePad>(true))
                {
                    if (pad.m_hint != null && pad.m_hint.transform.IsChildOf(go.transform))
                        UnityEngine.Object.DestroyImmediate(pad.m_hint);
                    UnityEngine.Object.DestroyImmediate(pad);
                }
                btn = go.GetComponent<Button>();
                // A fresh onClick event replaces the cloned Take All listeners.
                btn.onClick = new Button.ButtonClickedEvent();
                btn.onClick.AddListener(OnTakeWrong);
                btnText = go.GetComponentInChildren<TMP_Text>(true);
                if (btnText != null) btnText.text = TakeWrongLabel;
                var rt = (RectTransform)go.transform;
                var takeRt = (RectTransform)take.transform;
                RectTransform? stackRt = gui.m_stackAllButton != null ? (RectTransform)gui.m_stackAllButton.transform : null;
                // The step is the offset from Stack All to Take All, so the new button continues
                // that line. Take All at (0, -40) and Stack All at (0, 0) give a step of (0, -40)
                // and a position of (0, -80).
                Vector2 step = stackRt != null
                    ? takeRt.anchoredPosition - stackRt.anchoredPosition
                    : new Vector2(0f, -(takeRt.rect.height + 6f));
                // Without Stack All, or when the two sit under one unit apart, the button goes one
                // button height plus 6 below.
                if (step.sqrMagnitude < 1f) step = new Vector2(0f, -(takeRt.rect.height + 6f));
                rt.anchoredPosition = takeRt.anchoredPosition + step;
                // Created hidden; Each shows it when the store holds wrong stacks.
                go.SetActive(false);
            }

            private static void OnTakeWrong()
            {
                InventoryGui gui = InventoryGui.instance;
                Player player = Player.m_localPlayer;
                Container? c = gui != null ? cur(gui) : null;
                // Only the owner of the open store can use it, and not while teleporting.
                if (player == null || c == null || !c.IsOwner() || player.IsTeleporting()) return;
                // Calls SetupDragItem with a null item and inventory before moving; a failure is
                // reported quietly.
                try { setupDrag?.Invoke(gui, new object?[] { null, null, 1 }); }
                catch (Exception e) { Diag.Quiet("Storehouse:drag", e); }
                (int taken, int left) = TakeWrong(c.GetInventory(), player.GetInventory());
                // Leftovers produce a message with both counts. When nothing was moved and nothing
                // left, no message is shown.
                if (left > 0)
                {
                    player.Message(MessageHud.MessageType.Center,
                        $"{taken} stack{(taken == 1 ? "" : "s")} taken; {left} didn't fit in your inventory (still in the store)");
                    return;
                }
                if (taken > 0)
                    player.Message(MessageHud.MessageType.Center,
                        $"{taken} wrong stack{(taken == 1 ? "" : "s")} moved to your inventory");
            }

            // Makes sure a tall container grid can scroll
            private static void EnsureScroll(InventoryGui gui)
            {
                // An existing ScrollRect whose content is or holds the grid root is reused; only
                // vertical scrolling is switched on.
                InventoryGrid g = grid(gui);
                if (g == null || g.m_gridRoot == null) return;
                ScrollRect? sr = g.m_ensureVisible != null ? g.m_ensureVisible.GetComponent<ScrollRect>() : null;
                if (sr == null) sr = g.m_gridRoot.GetComponentInParent<ScrollRect>();
                if (sr != null && sr.content != null &&
                    (sr.content == g.m_gridRoot || g.m_gridRoot.IsChildOf(sr.content)))
                {
                    if (!sr.vertical) sr.vertical = true;
                    return;
                }
                // Otherwise the grid root's parent becomes a clipped, vertical-only, clamped
                // viewport. It is skipped if that parent already has a ScrollRect of its own.
                RectTransform? view = g.m_gridRoot.parent as RectTransform;
                if (view == null || view.GetComponent<ScrollRect>() != null) return;
                if (view.GetComponent<Mask>() == null && view.GetComponent<RectMask2D>() == null)
                    view.gameObject.AddComponent<RectMask2D>();
                sr = view.gameObject.AddComponent<ScrollRect>();
                sr.content = g.m_gridRoot;
                sr.viewport = view;
                sr.horizontal = false;
                sr.vertical = true;
                sr.movementType = ScrollRect.MovementType.Clamped;
                sr.scrollSensitivity = 40f;
                Plugin.Log.LogInfo("[Storehouse] container window had no scroll area; added one");
                g.ResetView();
            }
        }

        [HarmonyPatch]
        private static class ServerAudit
        {
            // Logs, once per contents, a store that loads holding items it doesn't take
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Container), "Load")]
            private static void ServerLog(Container __instance, bool __result)
            {
                try
                {
                    // Runs only on the server after a successful Load, and only for store
                    // containers with an inventory.
                    if (!__result || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                    StoreRules.Kind k = KindOf(__instance);
                    Inventory inv = cInv(__instance);
                    if (k == StoreRules.Kind.None || inv == null) return;
                    List<ItemDrop.ItemData> wrong = inv.GetAllItems()
                        .Where(i => !StoreRules.Accepts(k, StoreRules.Of(i), Extra(k))).ToList();
                    if (wrong.Count == 0) return;
                    ZDO? zdo = cView(__instance)?.GetZDO();
                    // The key joins the ZDO id with each wrong prefab and stack size. The same
                    // store with the same wrong contents logs once, and a change in contents logs
                    // again.
                    string key = string.Format("{0}|", zdo?.m_uid) +
                        string.Join(",", wrong.Select(i => StoreRules.Of(i).Prefab + "x" + i.m_stack.ToString()));
                    // Clearing past 2000 keys bounds memory, at the cost of repeating older lines.
                    if (logged.Count > 2000) logged.Clear();
                    if (!logged.Add(key)) return;
                    // Lists at most 8 stacks; the items are only reported, never removed.
                    Plugin.Log.LogWarning(
                        string.Format("[Storehouse] {0} at {1:F0} holds {2} stack(s) it doesn't take: ",
                            StoreRules.Get(k)?.Title, __instance.transform.position, wrong.Count) +
                        string.Join(", ", wrong.Take(8).Select(i => $"{StoreRules.Of(i).Prefab} x{i.m_stack}")) +
                        " (kept, nothing removed)");
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Storehouse] log: " + e.Message); }
            }
        }
    }
}
