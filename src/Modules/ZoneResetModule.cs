/*
 * Provides admin-only area reset tools that appear as extra hammer build pieces, one per
 * ResetMode. While a tool is selected, a ground ring and a HUD show the area, and Shift+Wheel
 * changes its radius. Placing the piece opens a confirmation dialog that shows counts from
 * Preview. Confirming calls Execute, which clears terrain edits on this client and sends a routed
 * request. On the server, the ServerReset coroutine saves the world, destroys matching ZDOs, marks
 * affected locations unplaced and regenerates each zone through ZoneSystem's placement methods,
 * then sends a summary back. Static fields hold the shared state, including the tool clones,
 * radius, mode, UI objects and the busy flag, and Runner polls admin status and input every frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules
{
    /// <summary>Worldmend — restore areas to their freshly generated state.
    ///
    /// Reset = delete the targeted ZDOs in the ring and regenerate the world objects of the
    /// ring's zones from ZoneSystem's own location and vegetation placement. Terrain edits
    /// are undone on the loaded TerrainComps of the executing client.
    ///
    /// Keep modes keep player structures, including the ground under them plus
    /// StructureMargin, and drop regenerated objects that would overlap them.
    ///
    /// SAFETY: host/server-admin gated, typed RPC, server re-checks admin and clamps the
    /// radius, preview before execute, optional world save before the reset.
    /// </summary>
    public class ZoneResetModule : Core.Module
    {
        /// <summary>
        /// Name is also the config section that every option in BindOptions is bound under, so
        /// renaming it moves all stored settings.
        /// </summary>
        public override string Name => "AreaReset";
        public override string DisplayName => "Worldmend";
        public override string Description => "Hammer 'Reset' tab: restore an area to its original generated state (admin only)";

        /// <summary>
        /// The numeric order matters: Execute writes (int)m and OnRequest casts it back, so the
        /// client and the server must share this exact order.
        /// </summary>
        public enum ResetMode { Full, KeepStructures, TerrainOnly, VegetationOnly, LocationsOnly, SpawnersOnly, ItemsOnly }
        struct ToolInfo { public string Name; public string Desc; public Color Col; }
        /// <summary>
        /// Per-mode name, description and colour are read by tool creation, icons, the ring, the
        /// HUD, the dialog and the server summary. Its keys decide which tool clones SetupHammer
        /// builds.
        /// </summary>
        static readonly Dictionary<ResetMode, ToolInfo> info = new Dictionary<ResetMode, ToolInfo>
        {
            { ResetMode.Full, new ToolInfo { Name = "Full Reset", Col = new Color(1.0f, 0.30f, 0.20f),
              Desc = "Everything in the ring returns to how the world generated it, INCLUDING player structures (your own bed and portals stay if protected)." } },
            { ResetMode.KeepStructures, new ToolInfo { Name = "Reset – Keep Structures", Col = new Color(1.0f, 0.80f, 0.30f),
              Desc = "Restore terrain, vegetation, locations and creatures; player pieces, their contents and the ground under them stay." } },
            { ResetMode.TerrainOnly, new ToolInfo { Name = "Reset Terrain Only", Col = new Color(0.75f, 0.55f, 0.30f),
              Desc = "Undo digging, raising, levelling and paths inside the ring. Nothing else changes; ground under structures is kept." } },
            { ResetMode.VegetationOnly, new ToolInfo { Name = "Reset Vegetation Only", Col = new Color(0.35f, 0.85f, 0.35f),
              Desc = "Regrow trees, rocks, ore boulders, shrubs and pickables (removes stumps/logs/leftovers first). Structures and locations untouched." } },
            { ResetMode.LocationsOnly, new ToolInfo { Name = "Reset Dungeons & Locations", Col = new Color(0.65f, 0.45f, 1.0f),
              Desc = "Rebuild dungeons, crypts, villages and other locations whose centre is in the ring, with fresh loot and spawns. Skips locations with player structures in them." } },
            { ResetMode.SpawnersOnly, new ToolInfo { Name = "Reset Spawners", Col = new Color(1.0f, 0.45f, 0.75f),
              Desc = "Respawn creature spawn points and restore destroyed spawner nests/structures in the ring." } },
            { ResetMode.ItemsOnly, new ToolInfo { Name = "Clear Dropped Items", Col = new Color(0.4f, 0.75f, 1.0f),
              Desc = "Remove items lying on the ground inside the ring (not chests, not tombstones)." } },
        };

        /// <summary>
        /// Tallies filled by Preview for the dialog. One ZDO can add to veg and spawners as well as
        /// to exactly one of the Kind buckets.
        /// </summary>
        struct Counts
        {
            public int pieces;
            /// <summary>
            /// Player pieces that Classify returns as Keep, so in Full mode only the protected own
            /// bed or portal lands here.
            /// </summary>
            public int kept;
            public int world;
            public int creatures;
            public int items;
            public int locations;
            /// <summary>
            /// TerrainComp ZDOs in the ring; they are counted and then skipped, so they never reach
            /// Classify.
            /// </summary>
            public int terrainZones;
            public int veg;
            public int spawners;
        }

        /// <summary>
        /// Tab id handed to PieceTags.Add; order 40 sets where the tab sits.
        /// </summary>
        const int ResetTagId = 7001;     // PieceTags addon id
        const string ToolName = "HF_ResetTool";   // shared prefix of the per-mode clones
        /// <summary>
        /// Both RPC names are registered in Patches.Register on every peer, so they must be
        /// identical on the client and the server.
        /// </summary>
        const string Rpc = "Ixrilio_AreaReset";
        const string RpcDone = "Ixrilio_AreaResetDone";

        /// <summary>
        /// One clone per mode, created lazily by SetupHammer and reused afterwards. Disabling the
        /// module removes the clones from the hammer but keeps them here.
        /// </summary>
        static readonly Dictionary<ResetMode, GameObject> tools = new Dictionary<ResetMode, GameObject>();

        /// <summary>
        /// MinRadius and MaxRadius bound both the client's Shift+Wheel radius and the server's
        /// clamp in OnRequest.
        /// </summary>
        static ModOption<float> MinRadius, MaxRadius, StartRadius;
        static ModOption<bool> ProtectTamed;
        static ModOption<bool> ProtectOwnBedPortals;
        static ModOption<bool> RegenLocations;
        static ModOption<bool> SaveFirst;
        static ModOption<bool> BackupNote;
        static ModOption<float> StructureMargin;

        protected override void BindOptions()
        {
            // The tab claims every piece whose name starts with ToolName. The fill callback adds,
            // for each mode in info's key order, the first available hammer piece whose name
            // equals that mode's clone name, so only tools currently in the player's available
            // list appear.
            PieceTags.Add(ResetTagId, "Reset", n => n.StartsWith(ToolName), order: 40,
                fill: (table, outList) =>
                {
                    foreach (var m in info.Keys)
                    {
                        if (tools.TryGetValue(m, out var t) && t != null)
                            foreach (var p in table.m_availablePieces)
                                if (p != null && p.gameObject.name == t.name) { outList.Add(p); break; }
                    }
                });
            MinRadius = Options.Bind(Name, "MinRadius", 5f, "Smallest reset radius (m)", min: 2f, max: 64f);
            MaxRadius = Options.Bind(Name, "MaxRadius", 128f, "Largest reset radius (m)", min: 8f, max: 256f);
            StartRadius = Options.Bind(Name, "StartRadius", 20f, "Radius when the tool is first selected (m)", showInGui: false, min: 2f, max: 256f);
            ProtectTamed = Options.Bind(Name, "ProtectTamedCreatures", true, "Never remove tamed creatures");
            ProtectOwnBedPortals = Options.Bind(Name, "ProtectOwnBedAndPortals", true, "Full mode still keeps your own bed and portals");
            RegenLocations = Options.Bind(Name, "RegenerateLocations", true, "Reset and regenerate dungeons/locations whose centre is inside the radius");
            // The margin is used in three places: the terrain keep boxes in ResetTerrain, the
            // location keep test in ServerReset and the overlap distance in OverlapsKept.
            StructureMargin = Options.Bind(Name, "StructureMargin", 1.5f, "Keep mode: extra margin (m) around structures where terrain and vegetation are left alone",
                min: 0f, max: 6f);
            // The save runs inside ServerReset before any ZDO is touched. A failed save only logs
            // a warning and the reset continues.
            SaveFirst = Options.Bind(Name, "SaveWorldFirst", true, "Force a world save right before the reset so the game's rolling backup holds the pre-reset state");
            BackupNote = Options.Bind(Name, "ShowBackupWarning", true, "Show a back-up-your-world warning in the confirmation dialog", showInGui: false);
        }

        protected override void OnEnable()
        {
            // Runner carries the per-frame admin poll, radius input and ring drawing. SetupHammer
            // can return early if ObjectDB is not ready yet; the Player.OnSpawned patch runs it
            // again later.
            Plugin.Instance.gameObject.AddComponent<Runner>();
            SetupHammer();
        }

        protected override void OnDisable()
        {
            // Only the hammer entries and the visible UI are removed here; the clone GameObjects
            // stay in tools for a later OnEnable.
            var r = Plugin.Instance.GetComponent<Runner>(); if (r) UnityEngine.Object.Destroy(r);
            RemoveFromHammer();
            if (ring) ring.enabled = false;
            if (hudGo) hudGo.SetActive(false);
            if (dialog) dialog.SetActive(false);
        }

        /// <summary>
        /// Read by NoScroll and Runner to freeze the wheel, free the cursor and hide the ring while
        /// confirmation is pending.
        /// </summary>
        public static bool DialogOpen => dialog != null && dialog.activeSelf;

        // ---------------- hammer tools per mode ----------------

        static PieceTable HammerTable()
        {
            // Returns null until ObjectDB exists or if no "Hammer" prefab is found, and every
            // caller bails out on null.
            var ht = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            return ht != null ? ht.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
        }

        /// Admin state the Reset tools were last added or removed for.
        static bool shownForAdmin;
        /// <summary>
        /// Unscaled time at which Runner polls LocalAdmin again, spacing the checks three seconds
        /// apart.
        /// </summary>
        static float adminCheckAt;

        /// Adds or removes the Reset clones from Hammer.m_pieces based on admin status.
        static void SetupHammer()
        {
            var table = HammerTable();
            if (table == null) return;

            // The hammer's repair piece serves as the template for every clone. If it is missing,
            // no new clones can be made.
            var repairPiece = table.m_pieces.Select(g => g != null ? g.GetComponent<Piece>() : null)
                .FirstOrDefault(p => p != null && p.m_repairPiece);

            foreach (var m in info.Keys)
            {
                if (!tools.TryGetValue(m, out var go) || go == null)
                {
                    if (repairPiece == null)
                    {
                        Plugin.Log.LogWarning("[AreaReset] hammer repair piece not found; tools not added");
                        // Returning here abandons the remaining modes and skips the shownForAdmin
                        // update, so Runner will call SetupHammer again at its next poll.
                        return;
                    }
                    // The name is ToolName plus the mode, which lets IsTool and ModeOf recognise
                    // the piece by prefix and lets the tab's fill callback find it by exact name.
                    go = UnityEngine.Object.Instantiate(repairPiece.gameObject, Util.PrefabRoot);
                    go.name = ToolName + "_" + m;
                    var p = go.GetComponent<Piece>();
                    // The copied repair and remove flags are cleared, and cost and usage are
                    // zeroed, so the game treats the clone as a plain, free build piece.
                    p.m_repairPiece = false;
                    p.m_removePiece = false;
                    p.m_name = info[m].Name;
                    p.m_description = info[m].Desc + "\n\nShift+Wheel: radius · Click: review and confirm (admin only)";
                    p.m_category = Piece.PieceCategory.Misc;
                    p.m_usage = 0;
                    p.m_resources = new Piece.Requirement[0];
                    p.m_icon = MakeIcon(m, info[m].Col);
                    tools[m] = go;
                }
                // Contains guards against duplicates when SetupHammer runs repeatedly (OnEnable,
                // every spawn, every admin flip); non-admins get the clone removed.
                if (LocalAdmin())
                {
                    if (!table.m_pieces.Contains(go)) table.m_pieces.Add(go);
                }
                else
                {
                    table.m_pieces.Remove(go);
                }
            }

            // Records the state just applied, so Runner's poll only acts when admin status
            // actually changes.
            shownForAdmin = LocalAdmin();
        }

        /// True for the server itself or a server admin.
        static bool LocalAdmin()
        {
            var net = ZNet.instance;
            if (net == null) return false;
            // Any exception from the network or staff check counts as not admin.
            try { return net.IsServer() || Staff.LocalIsAdmin(); }
            catch { return false; }
        }

        static void RemoveFromHammer()
        {
            var table = HammerTable();
            if (table == null) return;
            foreach (var go in tools.Values)
                if (go) table.m_pieces.Remove(go);
        }

        static bool IsTool(Piece p) => p != null && p.gameObject.name.StartsWith(ToolName);

        /// <summary>
        /// Uses a prefix match against each clone's name, so a name with a trailing suffix still
        /// maps to its mode. A piece that matches no clone falls back to KeepStructures.
        /// </summary>
        static ResetMode ModeOf(Piece p)
        {
            foreach (var kv in tools)
                if (kv.Value != null && p.gameObject.name.StartsWith(kv.Value.name)) return kv.Key;
            return ResetMode.KeepStructures;
        }

        /// <summary>
        /// Draws a 64×64 badge pixel by pixel. d is the distance from the centre divided by 32, so
        /// 1 means the icon edge. For example, pixel (0,32) samples (0.5,32.5), gives d ≈ 0.98 and
        /// stays transparent, while d between 0.82 and 0.98 is the coloured ring.
        /// </summary>
        static Sprite MakeIcon(ResetMode m, Color col)
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color[64 * 64];
            var center = new Vector2(32, 32);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), center) / 32f;
                    float u = (x + 0.5f) / 64f, v = (y + 0.5f) / 64f; // icon uv (origin bottom-left)
                    Color c = new Color(0, 0, 0, 0);
                    if (d < 0.98f) c = new Color(0.07f, 0.06f, 0.05f, 0.92f);   // dark badge
                    if (d > 0.82f && d < 0.98f) c = col;                        // ring
                    bool mark = false;
                    switch (m)
                    {
                        case ResetMode.Full: // crossed bolts
                            mark = d < 0.62f && (Mathf.Abs(u - v) < 0.07f || Mathf.Abs(u + v - 1f) < 0.07f) && d < 0.55f;
                            break;
                        case ResetMode.KeepStructures: // house with gable + door
                            mark = (u > 0.32f && u < 0.68f && v > 0.25f && v < 0.52f) // house block
                                || (v >= 0.52f && v < 0.72f && Mathf.Abs(u - 0.5f) < (0.72f - v) * 0.95f); // roof
                            break;
                        case ResetMode.TerrainOnly: // mountain with a path
                            mark = (v > 0.25f && v < 0.75f && Mathf.Abs(v - (0.42f + 0.08f * Mathf.Sin(u * 12f))) < 0.05f) // ridge line
                                || (v > 0.25f && v < 0.33f && u > 0.25f && u < 0.75f); // base
                            break;
                        case ResetMode.VegetationOnly: // tree
                            mark = (v > 0.38f && Mathf.Abs(u - 0.5f) < (0.78f - v) * 0.7f && v < 0.78f) // crown
                                || (Mathf.Abs(u - 0.5f) < 0.05f && v > 0.22f && v <= 0.38f); // trunk
                            break;
                        case ResetMode.LocationsOnly: // gate/arch with lintel
                            mark = (u > 0.30f && u < 0.70f && v > 0.24f && v < 0.70f
                                    && !(Mathf.Abs(u - 0.5f) < 0.10f && v < 0.52f)) // gate body (doorway cut out)
                                || (Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.70f)) < 0.20f && v >= 0.70f); // lintel
                            break;
                        case ResetMode.SpawnersOnly: // nest with a creature
                            mark = Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.55f)) < 0.20f
                                && !(Vector2.Distance(new Vector2(u, v), new Vector2(0.42f, 0.57f)) < 0.05f) // left eye
                                && !(Vector2.Distance(new Vector2(u, v), new Vector2(0.58f, 0.57f)) < 0.05f) // right eye
                                || (u > 0.40f && u < 0.60f && v > 0.28f && v < 0.38f); // chin/neck
                            break;
                        default: // ItemsOnly — scattered crystal
                            mark = Mathf.Abs(u - 0.5f) + Mathf.Abs(v - 0.48f) < 0.22f;
                            break;
                    }
                    // The glyph is lightened 25% toward white and drawn only where d < 0.80, so it
                    // never covers the ring band that starts at 0.82.
                    if (mark && d < 0.80f) c = Color.Lerp(col, Color.white, 0.25f);
                    px[y * 64 + x] = c;
                }
            t.SetPixels(px);
            t.Apply();
            // Pivot at the centre; the texture is built fresh for each mode and is never cached
            // outside the clone's Piece.
            return Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }

        // ---------------- placement preview + UI ----------------
        static float radius = -1f;
        static LineRenderer ring;
        static GameObject hudGo;
        static TextMeshProUGUI hudText;
        static GameObject dialog;
        static TextMeshProUGUI dialogText;
        /// <summary>
        /// Captured when the dialog opens, so Confirm resets that spot even if the placement ghost
        /// has moved since.
        /// </summary>
        static Vector3 pendingCenter;
        /// <summary>
        /// True for the duration of ServerReset; OpenDialog and OnRequest both refuse a new reset
        /// while it is set.
        /// </summary>
        static bool busy;
        /// <summary>
        /// Set only around Runner's own wheel read, so NoScroll passes the real value through for
        /// that one call.
        /// </summary>
        static bool readingScroll;

        /// <summary>
        /// Accessor for the Player's private placement ghost, whose position Center prefers as the
        /// ring centre.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, GameObject> ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        /// <summary>
        /// Reflection handles into TerrainComp's private state, which ResetTerrain reads and
        /// rewrites in place.
        /// </summary>
        static readonly Type tcType = typeof(TerrainComp);
        static readonly FieldInfo tcInstances = AccessTools.Field(tcType, "s_instances");
        static readonly FieldInfo tcInit = AccessTools.Field(tcType, "m_initialized");
        static readonly FieldInfo tcWidth = AccessTools.Field(tcType, "m_width");
        static readonly FieldInfo tcModH = AccessTools.Field(tcType, "m_modifiedHeight");
        static readonly FieldInfo tcLevel = AccessTools.Field(tcType, "m_levelDelta");
        static readonly FieldInfo tcSmooth = AccessTools.Field(tcType, "m_smoothDelta");
        static readonly FieldInfo tcModP = AccessTools.Field(tcType, "m_modifiedPaint");
        static readonly FieldInfo tcPaint = AccessTools.Field(tcType, "m_paintMask");
        static readonly FieldInfo tcHmap = AccessTools.Field(tcType, "m_hmap");
        static readonly FieldInfo tcView = AccessTools.Field(tcType, "m_nview");
        static readonly MethodInfo tcSave = AccessTools.Method(tcType, "Save");
        /// <summary>
        /// ZDOMan's private ID map, the source for every AllZdos scan.
        /// </summary>
        static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> zdoById = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

        static bool ToolSelected(Player p)
        {
            if (p == null || !p.InPlaceMode()) return false;
            var sel = p.GetSelectedPiece();
            if (!IsTool(sel)) return false;
            // Updates the shared mode as a side effect, so the ring colour, HUD, dialog and
            // Confirm button all follow the currently selected tool.
            mode = ModeOf(sel);
            return true;
        }

        static Vector3 Center(Player p)
        {
            var g = ghost(p);
            if (g != null && g.activeSelf) return g.transform.position;
            // Without an active ghost, Center casts a ray up to 60 m along the camera's forward
            // direction against the listed layers; with no hit it falls back to the player's
            // position.
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
            if (Physics.Raycast(cam.position, cam.forward, out var hit, 60f,
                    LayerMask.GetMask("terrain", "Default", "static_solid", "piece")))
                return hit.point;
            return p.transform.position;
        }

        static ResetMode mode = ResetMode.KeepStructures;

        /// <summary>
        /// Lazily creates one persistent LineRenderer and repositions its 128 points every frame
        /// the tool is in use.
        /// </summary>
        static void DrawRing(Vector3 c)
        {
            if (ring == null)
            {
                var go = new GameObject("HF_ResetRing");
                UnityEngine.Object.DontDestroyOnLoad(go);
                ring = go.AddComponent<LineRenderer>();
                ring.loop = true;
                ring.useWorldSpace = true;
                ring.positionCount = 128;
                ring.widthMultiplier = 0.25f;
                var sh = Shader.Find("Sprites/Default");
                if (sh != null) ring.material = new Material(sh);
                ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ring.receiveShadows = false;
            }
            ring.enabled = true;
            Color col = info[mode].Col;
            col.a = 0.95f;
            ring.startColor = ring.endColor = col;
            // Line width grows with the radius: for radius 64, Lerp(0.15, 0.6, 0.5) = 0.375. Radii
            // above 128 clamp at 0.6 because Lerp clamps t.
            ring.widthMultiplier = Mathf.Lerp(0.15f, 0.6f, radius / 128f);
            var zs = ZoneSystem.instance;
            for (int i = 0; i < 128; i++)
            {
                float a = i / 128f * Mathf.PI * 2f;
                var pos = c + new Vector3(Mathf.Cos(a) * radius, 0, Mathf.Sin(a) * radius);
                // Each point sits 0.3 m above the generated ground height; without a ZoneSystem,
                // points use the centre's height instead.
                pos.y = (zs != null ? zs.GetGroundHeight(pos) : c.y) + 0.3f;
                ring.SetPosition(i, pos);
            }

            if (hudGo == null) BuildHud();
            hudGo.SetActive(true);
            hudText.text = $"<color=#{ColorUtility.ToHtmlStringRGB(col)}>{info[mode].Name.ToUpperInvariant()}</color>   {radius:0} m\n<size=13><color=#999180>Shift+Wheel radius · Click to review</color></size>";
        }

        /// <summary>
        /// Builds a screen-space overlay canvas scaled from a 1920×1080 reference with width and
        /// height weighted equally; the sort order decides stacking.
        /// </summary>
        internal static Canvas MakeCanvas(string name, int order, out GameObject go)
        {
            go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            UnityEngine.Object.DontDestroyOnLoad(go);
            var c = go.GetComponent<Canvas>(); c.renderMode = RenderMode.ScreenSpaceOverlay; c.sortingOrder = order;
            var cs = go.GetComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; cs.referenceResolution = new Vector2(1920, 1080); cs.matchWidthOrHeight = 0.5f;
            HfCanvas.Register(cs);
            return c;
        }

        static void BuildHud()
        {
            // HUD order 29000 sits below the dialog's 30010, so the confirmation window draws over
            // the readout.
            MakeCanvas("HF_ResetHud", 29000, out hudGo);
            var root = Theme.Rect("Readout", hudGo.transform);
            Theme.Place(root, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(0, 170), new Vector2(560, 62));
            Theme.Img(root, Theme.Frame, new Color(1, 1, 1, 0.9f), sliced: true);
            hudText = Theme.Label(root, "", 17, Theme.Parchment, TextAlignmentOptions.Center);
        }

        // ---------------- area confirmation dialog ----------------
        static bool IsPlayerPiece(ZDO z, GameObject prefab)
            => prefab.GetComponent<Piece>() != null && z.GetLong(ZDOVars.s_creator, 0) != 0;

        /// <summary>
        /// Scans every ZDO the local ZDOMan holds, so its numbers cover only what this client
        /// knows, as the dialog text warns. The veg and spawner tallies ignore the mode, while the
        /// Kind buckets use Classify with the local player's ID in place of the requester.
        /// </summary>
        static Counts Preview(Vector3 c, float r, ResetMode m)
        {
            var n = new Counts();
            foreach (var z in AllZdos())
            {
                if (!InRadius(z.GetPosition(), c, r)) continue;
                var pf = ZNetScene.instance.GetPrefab(z.GetPrefab());
                if (pf == null) continue;
                if (pf.GetComponent<TerrainComp>() != null) { n.terrainZones++; continue; }
                if (IsVeg(pf) && !IsPlayerPiece(z, pf)) n.veg++;
                if (pf.GetComponent<CreatureSpawner>() != null || pf.GetComponent<SpawnArea>() != null) n.spawners++;
                switch (Classify(z, pf, m, Player.m_localPlayer.GetPlayerID()))
                {
                    case Kind.Keep: if (IsPlayerPiece(z, pf)) n.kept++; break;
                    case Kind.PlayerPiece: n.pieces++; break;
                    case Kind.Creature: n.creatures++; break;
                    case Kind.Item: n.items++; break;
                    default: n.world++; break;
                }
            }
            // Counts placed location instances whose centre lies in the ring; PreviewLines shows 0
            // for locations when RegenLocations is off.
            if (RegenLocations.Value && ZoneSystem.instance != null)
                n.locations = ZoneSystem.instance.m_locationInstances.Values.Count(l => l.m_placed && InRadius(l.m_position, c, r));
            return n;
        }

        static void OpenDialog(Vector3 c)
        {
            // This gate uses ZNet's own host-or-admin check. Execute later repeats the check
            // through LocalAdmin.
            if (ZNet.instance == null || !ZNet.instance.LocalPlayerIsAdminOrHost())
            {
                Util.Msg("Only the host or a server admin can reset areas", true);
                return;
            }
            if (busy) { Util.Msg("A reset is already running", true); return; }
            pendingCenter = c;
            if (dialog == null) BuildDialog();
            // Counts are computed once when the dialog opens and are not refreshed while it stays
            // up.
            var n = Preview(c, radius, mode);
            string head = $"<color=#{ColorUtility.ToHtmlStringRGB(info[mode].Col)}>{info[mode].Name.ToUpperInvariant()}</color>" +
                          $"\n<size=14>{info[mode].Desc}</size>";
            dialogText.text = $"{head}\nRadius <b>{radius:0} m</b> at {c.x:0}, {c.z:0}\n\n" + PreviewLines(n) +
                              $"<size=13><color=#999180>Counts are from objects loaded near you; far parts of a large ring may add more.</color></size>" +
                              (BackupNote.Value ? $"\n\n<color=#D14233>This cannot be undone. Back up your world (worlds_local/*.db, *.fwl) first." +
                              (SaveFirst.Value ? " A world save runs right before the reset." : "") + "</color>" : "");
            dialog.SetActive(true);
        }

        /// <summary>
        /// Picks the text by the static mode, not by anything in the Counts, so mode must still
        /// match the one Preview was run for.
        /// </summary>
        static string PreviewLines(Counts n)
        {
            switch (mode)
            {
                case ResetMode.Full:
                    return $"Player pieces removed: <b>{n.pieces}</b>\nWorld objects reset: <b>{n.world}</b>   Creatures: <b>{n.creatures}</b>   Items: <b>{n.items}</b>\nTerrain sections: <b>{n.terrainZones}</b>   Locations: <b>{(RegenLocations.Value ? n.locations : 0)}</b>\n";
                case ResetMode.KeepStructures:
                    return $"Player pieces kept: <b>{n.kept}</b>\nWorld objects reset: <b>{n.world}</b>   Creatures: <b>{n.creatures}</b>   Items: <b>{n.items}</b>\nTerrain sections: <b>{n.terrainZones}</b>   Locations: <b>{(RegenLocations.Value ? n.locations : 0)}</b>\n";
                case ResetMode.TerrainOnly:
                    return $"Terrain sections restored: <b>{n.terrainZones}</b>   (structures keep their ground)\n";
                case ResetMode.VegetationOnly:
                    return $"Vegetation objects in ring: <b>{n.veg}</b> (regrown from the world seed)\n";
                case ResetMode.LocationsOnly:
                    return $"Locations rebuilt: <b>{n.locations}</b>\n";
                case ResetMode.SpawnersOnly:
                    return $"Spawn points / spawners in ring: <b>{n.spawners}</b>\n";
                default:
                    return $"Dropped items removed: <b>{n.items}</b>\n";
            }
        }

        static void BuildDialog()
        {
            MakeCanvas("HF_ResetConfirm", 30010, out dialog);
            var root = Theme.Rect("Window", dialog.transform);
            Theme.Place(root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(700, 430));
            Gilded.WindowBg(root);

            var bar = Theme.Rect("Title", root, new Vector2(0, 1), new Vector2(1, 1), new Vector2(10, -58), new Vector2(-10, -10));
            Theme.TitleBarImg(bar);
            bar.gameObject.AddComponent<Draggable>().Target = root;
            var title = Theme.Label(bar, "RESET AREA?", 26, Theme.Gold, TextAlignmentOptions.Left);
            title.rectTransform.offsetMin = new Vector2(16, 0);

            dialogText = Theme.Label(Theme.Rect("Body", root, Vector2.zero, Vector2.one, new Vector2(24, 80), new Vector2(-24, -70)),
                "", 17, Theme.Text, TextAlignmentOptions.TopLeft);
            dialogText.textWrappingMode = TextWrappingModes.Normal;

            var ok = Theme.Rect("Confirm", root);
            Theme.Place(ok, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(-95, 22), new Vector2(170, 44));
            // Hides the dialog before calling Execute, passing the stored centre together with the
            // current radius and mode.
            Widgets.Button(ok, "Reset", () => { dialog.SetActive(false); Execute(pendingCenter, radius, mode); });
            var cancel = Theme.Rect("Cancel", root);
            Theme.Place(cancel, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(95, 22), new Vector2(170, 44));
            Widgets.Button(cancel, "Cancel", () => dialog.SetActive(false));
        }

        // ---------------- the reset ----------------
        static void Execute(Vector3 c, float r, ResetMode m)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            if (!LocalAdmin()) { Util.Msg("Worldmend reset tools are admin only", true); return; }
            // Terrain is cleared here on the confirming client before the request is sent, and
            // only for the three terrain modes; other modes report 0 sections. For TerrainOnly,
            // the server pass then removes nothing: ModeRemoves returns false, no location
            // qualifies and doRegen is false.
            int t = (m == ResetMode.Full || m == ResetMode.KeepStructures || m == ResetMode.TerrainOnly) ? ResetTerrain(c, r, m) : 0;
            var pkg = new ZPackage();
            // The write order (Vector3, float, int, long) must match the read order in OnRequest
            // exactly.
            pkg.Write(c); pkg.Write(r); pkg.Write((int)m); pkg.Write(p.GetPlayerID());
            // OnRequest ignores the call on any peer that is not the server.
            ZRoutedRpc.instance.InvokeRoutedRPC(Rpc, pkg);
            Util.Msg($"Resetting area… ({t} terrain sections restored)");
        }

        /// Undo the terrain edits of the loaded TerrainComps inside the ring on the executing
        /// client. Returns the number of terrain sections changed.
        static int ResetTerrain(Vector3 c, float r, ResetMode m)
        {
            // Keep modes: leave the ground under player structures (plus StructureMargin) alone.
            var keepBounds = new List<Bounds>();
            if (m != ResetMode.Full)
            {
                // Collects the solid collider bounds of player-created pieces within r + 20 m, so
                // pieces just outside the ring still protect the ground at its edge.
                foreach (var pc in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
                {
                    if (pc.GetCreator() == 0 || !InRadius(pc.transform.position, c, r + 20f)) continue;
                    foreach (var col in pc.GetComponentsInChildren<Collider>())
                    {
                        if (col.isTrigger) continue;
                        var b = col.bounds;
                        // Bounds.Expand adds to the full size, so margin × 2 widens each side by
                        // the margin. With 1.5 m, a box grows 3 m on x and z; y is never tested.
                        b.Expand(new Vector3(StructureMargin.Value * 2f, 0, StructureMargin.Value * 2f));
                        keepBounds.Add(b);
                    }
                }
            }
            // Tests only x and z, so a vertex anywhere above or below a kept footprint is left
            // alone.
            bool Kept(Vector3 a) { foreach (var b in keepBounds) if (a.x >= b.min.x && a.x <= b.max.x && a.z >= b.min.z && a.z <= b.max.z) return true; return false; }
            int hit = 0;
            // Copies the static instance list before iterating, because saving and poking may
            // touch the live list.
            var list = ((IEnumerable)tcInstances.GetValue(null)).Cast<TerrainComp>().ToList();
            foreach (var tc in list)
            {
                if (tc == null || !(bool)tcInit.GetValue(tc)) continue;
                var hmap = (Heightmap)tcHmap.GetValue(tc);
                var view = (ZNetView)tcView.GetValue(tc);
                if (hmap == null || view == null || !view.IsValid()) continue;
                float half = hmap.m_width * hmap.m_scale * 0.5f;
                var center0 = hmap.transform.position;
                // Square overlap test against the heightmap's extent. For example, with width 64
                // and scale 1, half is 32, so a comp is skipped when the ring centre is more than
                // 32 + r away on either axis.
                if (Mathf.Abs(c.x - center0.x) > half + r || Mathf.Abs(c.z - center0.z) > half + r) continue;

                // The comp stores one entry per vertex: width + 1 per side, indexed y × verts + x.
                int verts = (int)tcWidth.GetValue(tc) + 1;
                var modH = (bool[])tcModH.GetValue(tc);
                var level = (float[])tcLevel.GetValue(tc);
                var smooth = (float[])tcSmooth.GetValue(tc);
                var modP = (bool[])tcModP.GetValue(tc);
                var paint = (Color[])tcPaint.GetValue(tc);
                bool changed = false;
                int halfCells = hmap.m_width / 2;
                for (int y = 0; y < verts; y++)
                    for (int x = 0; x < verts; x++)
                    {
                        int i = y * verts + x;
                        // The vertex's world position relative to the heightmap centre. With width
                        // 64, halfCells is 32, so x = 0 lies 32 × scale to the negative side.
                        var wp = center0 + new Vector3((x - halfCells) * hmap.m_scale, 0, (y - halfCells) * hmap.m_scale);
                        if (!InRadius(wp, c, r) || Kept(wp)) continue;
                        // Clearing the modified flag and both deltas returns a vertex to generated
                        // height; clearing paint removes path and cultivate colour.
                        if (modH[i]) { modH[i] = false; level[i] = 0; smooth[i] = 0; changed = true; }
                        if (modP[i]) { modP[i] = false; paint[i] = Color.clear; changed = true; }
                    }
                if (changed)
                {
                    // claim ownership before saving the cleared edits
                    view.ClaimOwnership();
                    // After the cleared arrays are saved through reflection, the heightmap is
                    // poked to rebuild. Only comps that changed are counted.
                    tcSave.Invoke(tc, new object[] { false });
                    hmap.Poke(0, false);
                    hit++;
                }
            }
            // Grass in the ring is reset whether or not any terrain changed.
            if (ClutterSystem.instance) ClutterSystem.instance.ResetGrass(c, r);
            return hit;
        }

        /// <summary>
        /// Returns a copy of the ID map's values, so callers can destroy ZDOs while iterating.
        /// </summary>
        static IEnumerable<ZDO> AllZdos() => zdoById(ZDOMan.instance).Values.ToList();

        /// <summary>
        /// Horizontal distance only; height is ignored. The squared comparison avoids a square
        /// root, and a point exactly on the rim counts as inside.
        /// </summary>
        static bool InRadius(Vector3 a, Vector3 c, float r) { float dx = a.x - c.x, dz = a.z - c.z; return dx * dx + dz * dz <= r * r; }

        enum Kind { Keep, PlayerPiece, World, Creature, Item }
        /// <summary>
        /// The checks run in order: engine-owned types first, then characters, then player pieces,
        /// then dropped items, and everything else is World. The requester decides ownership for
        /// the Full-mode bed and portal exceptions, with the bed matched by owner and the portal by
        /// creator.
        /// </summary>
        static Kind Classify(ZDO z, GameObject pf, ResetMode m, long requester)
        {
            // things the game itself owns and that must never be deleted here:
            if (pf.GetComponent<Player>() != null || pf.GetComponent<TombStone>() != null
                || pf.GetComponent<TerrainComp>() != null || pf.GetComponent<SpawnSystem>() != null
                || pf.name == "_ZoneCtrl")
                return Kind.Keep;
            if (pf.GetComponent<Character>() != null)
                return (ProtectTamed.Value && z.GetBool(ZDOVars.s_tamed)) ? Kind.Keep : Kind.Creature;
            if (IsPlayerPiece(z, pf))
            {
                if (m != ResetMode.Full) return Kind.Keep;
                if (ProtectOwnBedPortals.Value)
                {
                    if (pf.GetComponent<Bed>() != null && z.GetLong(ZDOVars.s_owner) == requester) return Kind.Keep;
                    if (pf.GetComponent<TeleportWorld>() != null && z.GetLong(ZDOVars.s_creator) == requester) return Kind.Keep;
                }
                return Kind.PlayerPiece;
            }
            if (pf.GetComponent<ItemDrop>() != null) return Kind.Item;
            return Kind.World;
        }

        /// <summary>
        /// Destructibles count as vegetation only without a Piece or SpawnArea, so spawner nests
        /// and player-built destructibles fall outside it.
        /// </summary>
        static bool IsVeg(GameObject pf) =>
            pf.GetComponent<TreeBase>() != null || pf.GetComponent<TreeLog>() != null ||
            pf.GetComponent<MineRock>() != null || pf.GetComponent<MineRock5>() != null ||
            pf.GetComponent<Pickable>() != null ||
            (pf.GetComponent<Destructible>() != null && pf.GetComponent<Piece>() == null && pf.GetComponent<SpawnArea>() == null);

        /// <summary>
        /// Decides, after Classify has dropped Keep, whether a kind is deleted in this mode. Full
        /// and KeepStructures delete every remaining kind, LocationsOnly deletes anything within an
        /// affected location, and TerrainOnly deletes nothing.
        /// </summary>
        static bool ModeRemoves(ResetMode m, Kind k, GameObject pf, bool inAffectedLocation)
        {
            switch (m)
            {
                case ResetMode.Full:
                case ResetMode.KeepStructures:
                    return true;
                case ResetMode.VegetationOnly:
                    // VegetationOnly never selects locations, so affected is empty and
                    // inAffectedLocation is always false here.
                    return k == Kind.World && IsVeg(pf) && !inAffectedLocation;
                case ResetMode.LocationsOnly:
                    return inAffectedLocation;
                case ResetMode.SpawnersOnly:
                    return k == Kind.World && pf.GetComponent<SpawnArea>() != null;
                case ResetMode.ItemsOnly:
                    return k == Kind.Item;
                default: return false;
            }
        }

        /// Skip regenerating a stock object when a player structure would be buried under it.
        static bool OverlapsKept(GameObject go, List<Vector3> kept)
        {
            // Full mode clears keptPieces, so nothing overlaps there.
            if (kept.Count == 0) return false;
            float ext = 1f;
            foreach (var col in go.GetComponentsInChildren<Collider>())
            {
                var e = col.bounds.extents;
                ext = Mathf.Max(ext, Mathf.Max(e.x, e.z));
            }
            // The reach is the largest horizontal collider extent, at least 1 and at most 8, plus
            // the margin plus 1. For example, a tree with extents 0.5 gives 1 + 1.5 + 1 = 3.5 m; a
            // large rock caps at 8 + 1.5 + 1 = 10.5 m.
            ext = Mathf.Min(ext, 8f) + StructureMargin.Value + 1f;
            var a = go.transform.position;
            foreach (var k in kept) if (InRadius(k, a, ext)) return true;
            return false;
        }

        /// Whether this mode keeps a regenerated object of this kind.
        static bool ModeKeepsGenerated(ResetMode m, GameObject go)
        {
            switch (m)
            {
                case ResetMode.Full:
                case ResetMode.KeepStructures:
                    return true;
                case ResetMode.VegetationOnly:
                    return IsVeg(go);
                case ResetMode.SpawnersOnly:
                    return go.GetComponent<SpawnArea>() != null;
                default:
                    return false;
            }
        }

        // ---------------- server handling ----------------
        static void OnRequest(long sender, ZPackage pkg)
        {
            // Every peer registers this handler, but only the server acts on it.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            Vector3 c = pkg.ReadVector3(); float r = pkg.ReadSingle(); var m = (ResetMode)pkg.ReadInt(); long requester = pkg.ReadLong();
            if (!CallerIsAdmin(sender)) { ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcDone, "Area reset refused: admin only"); return; }
            if (busy) { ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcDone, "A reset is already running"); return; }
            // Server-side clamp. For example, a requested 500 m with MaxRadius 128 becomes 128. If
            // MaxRadius is set below MinRadius, Max(Min, Max) collapses the range to MinRadius.
            r = Mathf.Clamp(r, MinRadius.Value, Mathf.Max(MinRadius.Value, MaxRadius.Value));
            // Runs on the plugin object, so the reset spreads over frames instead of blocking.
            Plugin.Instance.StartCoroutine(ServerReset(sender, c, r, m, requester));
        }

        /// The host's own requests come from its own session id.
        static bool CallerIsAdmin(long sender)
            => sender == ZDOMan.GetSessionID() || Util.SenderIsAdmin(sender);

        /// <summary>
        /// Reflection handles to ZoneSystem's private placement routines; ClearArea is an inner
        /// type reachable only this way, so its list and items are built with Activator.
        /// </summary>
        static readonly MethodInfo placeLocations = AccessTools.Method(typeof(ZoneSystem), "PlaceLocations");
        static readonly MethodInfo placeVegetation = AccessTools.Method(typeof(ZoneSystem), "PlaceVegetation");
        static readonly MethodInfo pokeLocation = AccessTools.Method(typeof(ZoneSystem), "PokeCanSpawnLocation");
        static readonly Type clearAreaType = AccessTools.Inner(typeof(ZoneSystem), "ClearArea");

        static IEnumerator ServerReset(long sender, Vector3 c, float r, ResetMode m, long requester)
        {
            // Set before the save and cleared only at the end of the coroutine, so a second
            // request in between is refused.
            busy = true;
            int removed = 0, regenerated = 0, locationsBuilt = 0, plantsSkipped = 0;
            var zs = ZoneSystem.instance;
            var sceneForGuard = ZNetScene.instance;
            // The server's own session ID, assigned as owner before any ZDO it changes or
            // destroys.
            long sid = ZDOMan.GetSessionID();

            // Make sure the world state on disk includes
            // everything up to the moment the reset runs.
            try { if (SaveFirst.Value) ZNet.instance.Save(true, false, false); }
            catch (Exception e) { Plugin.Log.LogWarning($"[AreaReset] pre-reset save failed: {e.Message}"); }

            // affected holds the locations to rebuild, keyed by zone. untouched holds nearby
            // placed locations that must keep their objects and still feed clear areas to
            // vegetation placement.
            var affected = new Dictionary<Vector2s, ZoneSystem.LocationInstance>();
            var untouched = new List<ZoneSystem.LocationInstance>();

            // Copies the ZDO list once, so the destroy pass below works from a fixed set.
            var snapshot = AllZdos().ToList();
            var keptPieces = new List<Vector3>();    // structures near the ring (kept)
            foreach (var z in snapshot)
            {
                var pf = sceneForGuard.GetPrefab(z.GetPrefab());
                // Player pieces within r + 64 m become kept points for the location test and
                // OverlapsKept; Full mode discards them.
                if (pf != null && IsPlayerPiece(z, pf) && InRadius(z.GetPosition(), c, r + 64f))
                    keptPieces.Add(z.GetPosition());
            }
            if (m == ResetMode.Full) keptPieces.Clear();
            foreach (var kv in zs.m_locationInstances)
            {
                if (!kv.Value.m_placed) continue;
                var li = kv.Value;
                float ext = li.m_location.m_exteriorRadius;
                // A location is considered if its centre is within r plus its exterior radius. For
                // example, r 20 and exterior 32 give 52 m.
                if (!InRadius(li.m_position, c, r + ext)) continue;
                bool inRing = InRadius(li.m_position, c, r);
                // Any kept piece within the exterior radius plus the margin of the location's
                // centre blocks that location's rebuild.
                bool kept = m != ResetMode.Full && keptPieces.Any(k => InRadius(k, li.m_position, ext + StructureMargin.Value));
                bool regen = (m == ResetMode.Full || m == ResetMode.KeepStructures || m == ResetMode.LocationsOnly)
                             && (m == ResetMode.LocationsOnly || RegenLocations.Value);
                // Only locations whose centre lies in the ring are rebuilt. The rest go to
                // untouched, which later shields their world objects from deletion.
                if (inRing && regen && !kept) affected[kv.Key] = li; else untouched.Add(li);
            }

            int onCount = 0;
            foreach (var z in snapshot)
            {
                // Yields one frame every 4000 ZDOs.
                if (++onCount % 4000 == 0) yield return null;   // big worlds: stay responsive
                if (!z.IsValid()) continue;
                var pos = z.GetPosition();
                // A ZDO counts as inside when it is horizontally in the ring and below 3000 m, or
                // when it lies within an affected location. Objects at 3000 m or higher are
                // reached only through an affected location.
                bool inside = InRadius(pos, c, r) && (pos.y < 3000f || inAffected(pos));
                if (!inside && !inAffected(pos)) continue;
                var pf = ZNetScene.instance.GetPrefab(z.GetPrefab());
                if (pf == null) continue;
                var k = Classify(z, pf, m, requester);
                if (k == Kind.Keep) continue;
                // In SpawnersOnly, creature spawner ZDOs in the ring are reset in place rather
                // than destroyed: the link to their spawned creature is cleared and both timers
                // are zeroed. The summary counts them as removed.
                if (m == ResetMode.SpawnersOnly && pf.GetComponent<CreatureSpawner>() != null && inside)
                {
                    // reset the spawner's link and timers so it spawns again
                    z.SetOwner(sid);
                    z.SetConnection(ZDOExtraData.ConnectionType.None, ZDOID.None);
                    z.Set(ZDOVars.s_aliveTime, 0L);
                    z.Set(ZDOVars.s_spawnTime, 0L);
                    removed++;
                    continue;
                }
                if (!ModeRemoves(m, k, pf, inAffectedLocation: inAffected(pos))) continue;
                // leave world objects of untouched locations alone
                if (k == Kind.World && !inAffected(pos) && inAffectedUntouched(pos)) continue;
                // Takes ownership before DestroyZDO.
                z.SetOwner(sid);
                ZDOMan.instance.DestroyZDO(z);
                removed++;
            }
            // Two empty frames pass between the removal pass and regeneration.
            yield return null;
            yield return null;

            // 2) mark the affected locations as not placed so they can be placed again
            foreach (var kv in affected)
            {
                // The changed value is written back under its key, so the dictionary holds the
                // cleared flag that lets PlaceLocations place it again.
                var li = kv.Value; li.m_placed = false;
                zs.m_locationInstances[kv.Key] = li;
            }

            // 3) regenerate the ring zone by zone: the affected locations through PlaceLocations
            //    and the world objects through PlaceVegetation. Generated objects outside the
            //    ring, near kept structures or not kept by this mode are removed again.
            bool doRegen = m == ResetMode.Full || m == ResetMode.KeepStructures
                        || m == ResetMode.VegetationOnly || m == ResetMode.SpawnersOnly;
            var regenZones = new List<Vector2s>();
            if (doRegen || affected.Count > 0)
            {
                var centerZone = ZoneSystem.GetZone(c);
                // Zone grid search. For example, r = 20 gives zr = ceil(0.3125) + 1 = 2, a 5×5
                // block. Each zone is kept if its centre is within 32 + r = 52 m of c on both
                // axes, matching a 64 m zone.
                int zr = Mathf.CeilToInt(r / 64f) + 1;
                for (int zy = centerZone.y - zr; zy <= centerZone.y + zr; zy++)
                    for (int zx = centerZone.x - zr; zx <= centerZone.x + zr; zx++)
                    {
                        var id = new Vector2s(zx, zy);
                        var zp = ZoneSystem.GetZonePos(id);
                        if (Mathf.Abs(zp.x - c.x) > 32f + r
                            || Mathf.Abs(zp.z - c.z) > 32f + r) continue;
                        regenZones.Add(id);
                    }
                // The zone prefab's heightmap supplies the width, scale and LOD flag for the
                // terrain readiness check.
                var zoneTerrain = zs.m_zonePrefab.GetComponentInChildren<Heightmap>();
                foreach (var id in regenZones)
                {
                    var zp = ZoneSystem.GetZonePos(id);
                    float guard = 0f;
                    // Waits up to about 20 s of unscaled time for the zone's terrain, then carries
                    // on whether or not it is ready.
                    while (!HeightmapBuilder.instance.IsTerrainReady(zp, zoneTerrain.m_width, zoneTerrain.m_scale, zoneTerrain.IsDistantLod, WorldGenerator.instance)
                           && guard < 20f) { guard += Time.unscaledDeltaTime; yield return null; }  // wait for the zone's terrain
                    bool hasLoc = affected.ContainsKey(id);
                    if (hasLoc)
                    {
                        // wait until the location may spawn here
                        guard = 0f;
                        // For zones with a rebuilt location, polls the spawn check for up to about
                        // 30 s before placing.
                        while (!(bool)pokeLocation.Invoke(zs, new object[] { affected[id].m_location, true })
                               && guard < 30f) { guard += Time.unscaledDeltaTime; yield return null; }
                    }

                    // A temporary zone instance gives the placement calls a parent transform and
                    // heightmap; it is destroyed once the zone is handled.
                    var tmp = UnityEngine.Object.Instantiate(zs.m_zonePrefab, zp, Quaternion.identity);
                    var terrain = tmp.GetComponentInChildren<Heightmap>();
                    var vegArgs = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(clearAreaType));
                    // Clear areas come only from untouched locations that declare one, so
                    // regenerated vegetation keeps out of their footprint.
                    foreach (var li in untouched)
                        if (li.m_location.m_clearArea)
                            vegArgs.Add(Activator.CreateInstance(clearAreaType, li.m_position, li.m_location.m_exteriorRadius));
                    var lznet = new List<GameObject>();
                    var vznet = new List<GameObject>();
                    try
                    {
                        // Ghost spawn mode; the lists receive the created GameObjects, and their
                        // ZDOs are checked below.
                        if (hasLoc) { placeLocations.Invoke(zs, new object[] { id, zp, tmp.transform, terrain, vegArgs, ZoneSystem.SpawnMode.Ghost, lznet }); locationsBuilt++; }
                        if (doRegen) placeVegetation.Invoke(zs, new object[] { id, zp, tmp.transform, terrain, vegArgs, ZoneSystem.SpawnMode.Ghost, vznet });
                    }
                    catch (Exception e) { Plugin.Log.LogError($"[AreaReset] generation failed in zone {id}: {e}"); }
                    // Location objects count as regenerated without the ring, overlap or mode
                    // filters.
                    regenerated += lznet.Count;
                    foreach (var o in vznet)
                    {
                        var zn = o != null ? o.GetComponent<ZNetView>() : null;
                        var oz = zn != null ? zn.GetZDO() : null;
                        if (oz != null)
                        {
                            var opos = o.transform.position;
                            // A placed object survives only if it is in the ring, clear of kept
                            // pieces and kept by this mode; otherwise its ZDO is destroyed.
                            // plantsSkipped counts only the rejected objects inside the ring.
                            if (InRadius(opos, c, r) && !OverlapsKept(o, keptPieces) && ModeKeepsGenerated(m, o)) regenerated++;
                            else
                            {
                                if (InRadius(opos, c, r)) plantsSkipped++;
                                oz.SetOwner(sid); ZDOMan.instance.DestroyZDO(oz);
                            }
                        }
                        // The local GameObject is destroyed either way; a surviving object lives
                        // on through its ZDO.
                        if (o) UnityEngine.Object.Destroy(o);
                    }
                    foreach (var o in lznet) if (o) UnityEngine.Object.Destroy(o);
                    UnityEngine.Object.Destroy(tmp);
                    // Handles one zone per frame.
                    yield return null;
                }
            }

            busy = false;
            string summary = $"{info[m].Name} done: {removed} removed, {regenerated} regenerated, {locationsBuilt} location(s) rebuilt" +
                             (plantsSkipped > 0 ? $", {plantsSkipped} plants skipped near structures" : "");
            Plugin.Log.LogInfo($"[AreaReset] {summary}");
            // The summary goes only to the requesting peer; the server log gets the same text.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcDone, summary);

            // True when pos is within an affected location's exterior radius. At 3000 m or higher,
            // the radius is at least 64 m; for example, exterior 20 widens to 64 there.
            bool inAffected(Vector3 pos)
            {
                foreach (var li in affected.Values)
                    if (InRadius(pos, li.m_position, li.m_location.m_exteriorRadius)
                        || (pos.y > 3000f && InRadius(pos, li.m_position, Mathf.Max(li.m_location.m_exteriorRadius, 64f))))
                        return true;
                return false;
            }

            // Same test for untouched locations, except that at 3000 m or higher a fixed 64 m
            // radius is used alone.
            bool inAffectedUntouched(Vector3 pos)
            {
                foreach (var li in untouched)
                    if (InRadius(pos, li.m_position, li.m_location.m_exteriorRadius)
                        || (pos.y > 3000f && InRadius(pos, li.m_position, 64f)))
                        return true;
                return false;
            }

        }

        [HarmonyPatch]
        static class Patches
        {
            /// <summary>
            /// Registers both RPCs each time ZNet wakes; the done handler shows the server's
            /// message to the requester.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Awake")]
            static void Register()
            {
                var z = ZRoutedRpc.instance;
                if (z == null) return;
                z.Register<ZPackage>(Rpc, OnRequest);
                z.Register<string>(RpcDone, (s, msg) => Util.Msg(msg, true));
            }

            /// <summary>
            /// Re-runs SetupHammer on spawn, then marks each existing clone as known to the player
            /// through PieceTags.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
            static void Spawned(Player __instance)
            {
                SetupHammer();
                foreach (var go in tools.Values)
                    if (go != null) PieceTags.AddKnown(__instance, go.GetComponent<Piece>());
            }

            /// <summary>
            /// Intercepts placement of tool pieces: the original method is skipped and reports
            /// failure, and only the local admin's click opens the dialog at Center.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(Player), "TryPlacePiece")]
            static bool Use(Player __instance, Piece piece, ref bool __result)
            {
                if (!IsTool(piece)) return true;
                __result = false;
                if (__instance != Player.m_localPlayer) return false;
                if (!LocalAdmin()) { Util.Msg("Worldmend reset tools are admin only", true); return false; }
                OpenDialog(Center(__instance));
                return false;
            }

            // While a reset tool is selected or the dialog is open the wheel only changes the
            // radius; readingScroll lets our own read through.
            [HarmonyPostfix, HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
            static void NoScroll(ref float __result)
            {
                if (readingScroll) return;
                // Zeroes the wheel for the game while a tool is selected or the dialog is open;
                // ToolSelected also refreshes mode here.
                if (ToolSelected(Player.m_localPlayer) || DialogOpen) __result = 0f;
            }
        }

        /// Adds/removes the Reset tab based on *current* admin status, and refreshes
        /// Player.UpdateAvailablePiecesList on already-spawned Players when flipped so you
        /// do not need to respawn or reconnect to see the change.
        class Runner : MonoBehaviour
        {
            /// <summary>
            /// Every three seconds, Update compares admin status with what the hammer shows; on a
            /// change, it rebuilds the tools, refreshes the piece list and, on losing admin,
            /// deselects the tool and closes the dialog. The rest of Update runs every frame.
            /// </summary>
            void Update()
            {
                var lp = Player.m_localPlayer;
                if (lp != null && Time.unscaledTime >= adminCheckAt)
                {
                    adminCheckAt = Time.unscaledTime + 3f;
                    var nowAdmin = LocalAdmin();
                    if (nowAdmin != shownForAdmin)
                    {
                        SetupHammer();
                        try { AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList")?.Invoke(lp, null); }
                        catch (Exception e) { Plugin.Log.LogWarning($"[AreaReset] piece list refresh: {e.Message}"); }
                        if (!shownForAdmin && IsTool(lp.GetSelectedPiece())) lp.SetSelectedPiece(new Vector2Int(0, 0));
                        if (!shownForAdmin && DialogOpen) dialog.SetActive(false);
                        Plugin.Log.LogInfo($"[AreaReset] Reset tab {(shownForAdmin ? "shown (admin)" : "hidden (not an admin)")}");
                    }
                }

                // The tool counts as in use only while the dialog is closed, so the ring and HUD
                // hide during confirmation.
                bool usingTool = ToolSelected(lp) && !DialogOpen;
                if (radius < 0) radius = StartRadius.Value;
                if (!usingTool) { if (ring) ring.enabled = false; if (hudGo) hudGo.SetActive(false); }
                if (DialogOpen)
                {
                    // keep the cursor free while the dialog is up
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    // Escape closes the dialog and marks this frame so SettingsPanel does not
                    // react to the same key press.
                    if (ZInput.GetKeyDown(KeyCode.Escape))
                    {
                        dialog.SetActive(false);
                        SettingsPanel.SwallowEscapeFrame = Time.frameCount;
                    }
                }
                // No radius input or ring while the tool is unused or the player is typing.
                if (!usingTool || Util.Typing()) return;

                readingScroll = true;
                float scroll = ZInput.GetMouseScrollWheel();
                readingScroll = false;
                // Shift+Wheel scales the radius by up to ±60%. For example, radius 20 with scroll
                // 0.1 gives 20 × 1.06 = 21.2, and scroll -1 gives 20 × 0.4 = 8, both then clamped.
                if (scroll != 0 && (ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift)))
                    radius = Mathf.Clamp(radius * (1f + 0.6f * Mathf.Clamp(scroll, -1f, 1f)), MinRadius.Value, Mathf.Max(MinRadius.Value, MaxRadius.Value));
                // Re-clamps every frame, so changed Min or Max options take effect without any
                // wheel input.
                radius = Mathf.Clamp(radius, MinRadius.Value, Mathf.Max(MinRadius.Value, MaxRadius.Value));
                DrawRing(Center(lp));
            }
        }
    }
}
