/*
 * Adds three buildable water pieces (a still pond, a flowing river strip and a waterfall) to the
 * Hammer's build table, and registers their runtime-built prefabs with the network scene each time
 * a scene starts. Each prefab carries a WaterPiece that builds its own trigger volume, surface
 * mesh, overlay, particles and sound. It sizes them from two floats in its ZDO, or from the
 * current per-kind choice while it is still a placement ghost. A Runner turns modifier+wheel input
 * into those shared choices and a surface offset, while Harmony patches mute the game's own wheel
 * reading, lift the ghost by the offset and refuse placement near sea level. The ocean material,
 * generated textures and a waterfall sound are looked up once per scene and shared by every piece.
 */
using Ixrilio.Core;
using Ixrilio.UI;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Hammer "Water" tab: ponds, rivers and waterfalls, built on top of the game's own
    /// WaterVolume machinery. A pond is one WaterVolume + a mesh, placed like a floor;
    /// placement is refused at sea level.
    /// Rivers add a gentle flow and a UV-scrolling overlay; waterfalls get a column of
    /// streaked sheet with mist, a splash pool and a looping sound.
    /// Everything scales with an uneven X/Z, and the dimensions live in the ZDO so every
    /// client generates the identical mesh.
    /// </summary>
    public class WaterModule : Module
    {
        public override string Name => "Water";
        public override string DisplayName => "Streamcraft";
        public override string Description =>
            "Hammer 'Water' tab: ponds, rivers and waterfalls. Shift+Wheel: size/length/height · " +
            "Ctrl+Wheel: width · Alt+Wheel: raise/lower the surface. Place a pond at the rim of a dug basin.";

        const int WaterTagId = 7002;
        const string PrefabPrefix = "HF_Water_";

        /// <summary>
        /// The Fish field shares its name with the game's Fish type, which is why TryFish reaches
        /// that type through global::Fish.
        /// </summary>
        static ModOption<bool> Fish, Current;
        static ModOption<float> CurrentSpeed;

        protected override void BindOptions()
        {
            // Every prefab built below is named with this prefix, so the name rule puts all three
            // kinds under the Water tag.
            PieceTags.Add(WaterTagId, "Water", n => n.StartsWith(PrefabPrefix), 50);
            Current = Options.Bind(Name, "RiverCurrent", true,
                "Rivers gently push swimmers along their flow", true);
            // The 0.2 and 4 bound this value; FixedUpdate reads it on every physics step, so a
            // change takes effect on the next step.
            CurrentSpeed = Options.Bind(Name, "RiverCurrentSpeed", 1.2f,
                "River current speed (m/s)", true, 0.2f, 4f);
            Fish = Options.Bind(Name, "FishInPonds", false,
                "Occasionally spawn a few fish in ponds 16 m or larger (experimental)", true);
        }

        protected override void OnEnable()
        {
            // The Runner carries the per-frame wheel handling and readout; it sits on the plugin's
            // own GameObject, which is where OnDisable looks for it by type.
            Plugin.Instance.gameObject.AddComponent<Runner>();
            // The table card even when the scene was already loaded, so enabling the module
            // mid-session shows the tab next to an already-spawned player.
            SetupHammer();
        }

        protected override void OnDisable()
        {
            var r = Plugin.Instance.GetComponent<Runner>();
            if (r) UnityEngine.Object.Destroy(r);
            // Take the cards out again so disabling the module takes its pieces with it.
            var ht = HammerTable();
            // HammerTable is null before ObjectDB exists; destroyed prefabs fail the Unity bool
            // check and are skipped.
            if (ht != null)
                foreach (var p in prefabs.Values)
                    if ((bool)p) ht.m_pieces.Remove(p);
        }

        // ---------------- prefabs ----------------

        // The local assets come from the zone prefab's water surface.
        static void Dbg(string m) => Plugin.Log.LogInfo("[Water] " + m);

        /// <summary>The local ocean water material (so a pond's surface looks like the sea,
        /// reflection and all), or null before a scene loads.</summary>
        internal static Material LakeWaterMaterial()
        {
            // FindAssets assigns waterMat in both of its branches, so once it has run this returns
            // either the ocean copy or the plain fallback.
            FindAssets();
            return waterMat;
        }

        /// <summary>Shared look for waterfalls: the streak material, a mist material, and a
        /// waterfall sound if one exists in this build (null otherwise — the waterfall is
        /// simply silent rather than borrowing an unrelated ambience).</summary>
        internal static void FallAssets(out Material streak, out Material mist, out AudioClip clip)
        { FindAssets(); streak = streakMat; mist = mistMat; clip = fallClip; }

        static bool assetsTried;
        static void FindAssets()
        {
            // The flag is set before searching, so a call made while ZoneSystem is missing settles
            // on the fallback material, and one made while ZNetScene is missing leaves the sound
            // as it was, until SceneGone clears the flag.
            if (assetsTried) return;
            assetsTried = true;
            var zprefab = (ZoneSystem.instance != null) ? ZoneSystem.instance.m_zonePrefab : null;
            // The ocean surface is read from the WaterVolume on the zone prefab, inactive children
            // included.
            var zw = (zprefab != null) ? zprefab.GetComponentInChildren<WaterVolume>(true) : null;
            // A copy keeps the ocean's own material separate from the one every pond and river
            // surface is given in Build.
            if (zw != null && zw.m_waterSurface != null && zw.m_waterSurface.sharedMaterial != null)
            {
                // A private copy of the ocean surface material.
                waterMat = new Material(zw.m_waterSurface.sharedMaterial) { name = "HF_PondWater" };
                Dbg("using ocean water material '" + zw.m_waterSurface.sharedMaterial.name +
                    "' (shader " + waterMat.shader.name + ")");
            }
            else
            {
                // Fallback: the Standard shader tinted blue-green at 0.85 alpha.
                waterMat = new Material(Shader.Find("Standard")) { color = new Color(0.15f, 0.35f, 0.45f, 0.85f) };
                Plugin.Log.LogWarning("[Water] ocean water material not found; using a plain fallback");
            }
            // Both generated materials use the sprite shader, which blends by texture alpha, so
            // the transparent gaps in the streak and dot textures show through.
            var sh = Shader.Find("Sprites/Default");
            streakMat = new Material(sh) { mainTexture = StreakTexture(),
                color = new Color(1f, 1f, 1f, 0.55f), name = "HF_WaterStreaks" };
            mistMat = new Material(sh) { mainTexture = SoftDot(), color = Color.white, name = "HF_Mist" };

            // Sound: pick a waterfall/river clip by name from any prefab that has one.
            if (ZNetScene.instance != null)
            {
                AudioClip best = null; int score = 0;
                foreach (var go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null) continue;
                    foreach (var a in go.GetComponentsInChildren<AudioSource>(true))
                    {
                        if (a.clip == null) continue;
                        string n = a.clip.name.ToLowerInvariant();
                        int s = n.Contains("waterfall") ? 3 : (n.Contains("river") || n.Contains("stream") ? 2 : 0);
                        // Clip names score 3 for "waterfall", 2 for "river" or "stream" and 0
                        // otherwise, and only a strictly higher score replaces the pick. Among
                        // equal scores the first clip met in prefab order wins, and a clip with
                        // none of the words is never chosen. For example, "river_a" followed by
                        // "waterfall_b" ends on "waterfall_b".
                        if (s > score) { score = s; best = a.clip; }
                    }
                }
                // When nothing scores, fallClip becomes null and Build adds no AudioSource.
                fallClip = best;
                Dbg(fallClip != null
                    ? "waterfall sound: " + fallClip.name
                    : "no waterfall/river sound found in this build; waterfalls are silent");
            }
        }

        /// <summary>Vertical streaks: near-opaque white with hard transparent gaps, so the
        /// material reads as curtains of falling water (scrolled along V in Update).</summary>
        static Texture2D StreakTexture()
        {
            // The texture is 64 wide and 256 tall, with mipmaps and repeat wrap. Each column's
            // sine runs a whole number of periods over the 256 rows, so the pattern wraps without
            // a seam as the offset scrolls.
            var t = new Texture2D(64, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
            // The fixed seed gives the same streak pattern in every session and on every client.
            var rnd = new System.Random(7);
            var px = new Color[64 * 256];
            for (int x = 0; x < 64; x++)
            {
                // Per column: a random phase, a frequency of 1 to 3 periods and a peak alpha
                // between 0.3 and 1.
                float phase = (float)rnd.NextDouble() * 6.28f;
                float freq = 1 + rnd.Next(3);
                float full = 0.3f + (float)rnd.NextDouble() * 0.7f;
                for (int y = 0; y < 256; y++)
                {
                    // Raising the 0–1 sine to the sixth power keeps it near zero for most of the
                    // period and leaves a narrow bright band. For example, 0.9 gives about 0.53
                    // and 0.5 gives about 0.016, before scaling by the column's peak.
                    float v = Mathf.Pow(Mathf.Sin((y / 256f) * 6.2832f * freq + phase) * 0.5f + 0.5f, 6f) * full;
                    // The array is row-major (index y*64+x), the order SetPixels reads it,
                    // starting at the bottom-left.
                    px[y * 64 + x] = new Color(0.85f, 0.93f, 1f, v);
                }
            }
            // Apply(true) rebuilds the mip levels from the written pixels.
            t.SetPixels(px); t.Apply(true);
            return t;
        }

        /// <summary>Soft round sprite for the mist particles.</summary>
        static Texture2D SoftDot()
        {
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // d is the pixel centre's distance from the texture centre in units of the
                    // 16-pixel radius. Alpha falls from 0.6 at the middle to 0 at the rim and
                    // stays 0 in the corners. For example, an edge-midpoint pixel (d ≈ 0.97) gets
                    // about 0.02.
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(16f, 16f)) / 16f;
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(1f - d) * 0.6f));
                }
            t.Apply();
            return t;
        }

        /// <summary>An N×N subdivided quad (normalized X/Z 0–1, UVs map 0–1), so a displaced
        /// surface (a gentle ripple) curves smoothly instead of kinking along the quad's single
        /// diagonal. Normals/bounds recalculated, so lighting and the mesh cull stay correct.</summary>
        const int GridDivs = 16;
        static Mesh grid;
        static Mesh Grid()
        {
            // The mesh is built once and shared by every surface, river overlay and waterfall
            // sheet; each one sizes it through its transform scale and never edits the vertices.
            if (grid) return grid;
            int n = GridDivs;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            for (int zi = 0; zi <= n; zi++)
                for (int xi = 0; xi <= n; xi++)
                {
                    // For 16 divisions there are 17×17 vertices. They are centred on the origin
                    // from -0.5 to 0.5 in X and Z, so a transform scale of s gives an s-metre
                    // square around the piece's pivot, while the UVs run 0–1 across the same grid.
                    verts.Add(new Vector3(xi / (float)n - 0.5f, 0f, zi / (float)n - 0.5f));
                    uvs.Add(new Vector2(xi / (float)n, zi / (float)n));
                }
            int stride = n + 1;
            var tris = new List<int>();
            for (int zi = 0; zi < n; zi++)
                for (int xi = 0; xi < n; xi++)
                {
                    // d is the cell's lower-left vertex in the row-major list (17 per row). Each
                    // cell becomes two triangles wound clockwise seen from above, which Unity
                    // treats as front-facing, so the surface faces up; that makes 512 triangles in
                    // all.
                    int d = zi * stride + xi;
                    tris.Add(d); tris.Add(d + stride); tris.Add(d + 1);
                    tris.Add(d + 1); tris.Add(d + stride); tris.Add(d + stride + 1);
                }
            grid = new Mesh { name = "HF_WaterGrid" };
            grid.SetVertices(verts); grid.SetUVs(0, uvs); grid.SetTriangles(tris, 0);
            // Normals come out pointing up from the flat grid, and the bounds are the unit square
            // before scaling.
            grid.RecalculateNormals(); grid.RecalculateBounds();
            return grid;
        }

        static PieceTable HammerTable()
        {
            // Null while ObjectDB is not up or has no Hammer; otherwise the build-piece table from
            // the Hammer prefab's shared item data.
            var hammerGo = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            return hammerGo != null ? hammerGo.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
        }

        /// <summary>Builds the prefabs that are missing. Runs on every ZNetScene.Awake: the
        /// prefabs may persist across sessions, so validate, don't trust.</summary>
        static void BuildPrefabs()
        {
            // Fast path: nothing to do when every kind has a live prefab. A prefab destroyed
            // between sessions fails the bool check and is rebuilt in the loop.
            if (prefabs.Count == info.Count && prefabs.Values.All(g => g))
                return;
            foreach (var kv in info)
            {
                if (!prefabs.TryGetValue(kv.Key, out var prefab) || !prefab)
                {
                    // The name is the prefix plus the kind, e.g. HF_Water_River, which
                    // SelectedKind, the tag rule and the sea-level check all match against.
                    var prefab2 = new GameObject(PrefabPrefix + kv.Key);
                    prefab2.transform.SetParent(Util.PrefabRoot, false);
                    var nv2 = prefab2.AddComponent<ZNetView>();
                    nv2.m_persistent = true;

                    var piece = prefab2.AddComponent<Piece>();
                    piece.m_name = kv.Value.Name;
                    piece.m_description = kv.Value.Desc;
                    piece.m_icon = Icon(kv.Key, kv.Value.Col);
                    piece.m_category = Piece.PieceCategory.All; // the tab carries the grouping
                    piece.m_usage = Piece.UsageTagFlags.None;
                    piece.m_canBeRemoved = true;
                    piece.m_clipEverything = true;
                    // Left empty here; SetupHammer fills it once the Stone and Resin prefabs can
                    // be looked up.
                    piece.m_resources = Array.Empty<Piece.Requirement>(); // filled in at card time

                    prefab2.AddComponent<WaterPiece>().kind = kv.Key;

                    // Rivers get two (inactive) snap points at their ends; no other kind has any.
                    if (kv.Key == Kind.River)
                        for (int i = 0; i < 2; i++)
                        {
                            // Inactive children tagged "snappoint"; WaterPiece.Apply moves them to
                            // the two ends of the river's length.
                            var p = new GameObject("_snappoint" + i) { tag = "snappoint" };
                            p.transform.SetParent(prefab2.transform, false);
                            p.SetActive(false);
                        }

                    prefabs[kv.Key] = prefab2;
                }
            }
        }

        /// <summary>Adds/refreshes the Water tab on the local player's Hammer: the requirements
        /// are assigned at card time (the shared data isn't final before the scene is up).</summary>
        static void SetupHammer()
        {
            // Called from OnEnable and on every player spawn. Repeat calls are harmless:
            // requirements are rebuilt only when empty or holding a null item, and cards are added
            // only if absent.
            BuildPrefabs();
            var pt = HammerTable();
            if (pt == null) return;
            var stone = ObjectDB.instance.GetItemPrefab("Stone")?.GetComponent<ItemDrop>();
            var resin = ObjectDB.instance.GetItemPrefab("Resin")?.GetComponent<ItemDrop>();
            foreach (var kv in prefabs)
            {
                if (!kv.Value) continue;
                var piece = kv.Value.GetComponent<Piece>();
                if (piece.m_resources == null || piece.m_resources.Length == 0 ||
                    piece.m_resources.Any(r => r.m_resItem == null))
                {
                    var reqs = new List<Piece.Requirement>();
                    // Each material that exists is added with the kind's amount and m_recover set,
                    // and a missing item prefab is left out. For example, a pond costs 10 Stone
                    // and 4 Resin when both exist.
                    if (stone) reqs.Add(new Piece.Requirement { m_resItem = stone, m_amount = info[kv.Key].Stone, m_recover = true });
                    if (resin) reqs.Add(new Piece.Requirement { m_resItem = resin, m_amount = info[kv.Key].Resin, m_recover = true });
                    piece.m_resources = reqs.ToArray();
                }
                if (!pt.m_pieces.Contains(kv.Value))
                    pt.m_pieces.Add(kv.Value);
            }
        }

        static Sprite Icon(Kind k, Color col)
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float u = (x + 0.5f) / 64f, v = (y + 0.5f) / 64f;
                    // d is the distance from the centre scaled so that 1 reaches the icon's edge.
                    // Below 0.98 is a dark disc, the band 0.82–0.98 takes the kind's colour as a
                    // rim, and outside is transparent.
                    float d = Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.5f)) * 2f;
                    var bg = d < 0.98f ? new Color(0.07f, 0.06f, 0.05f, 0.92f) : new Color(0f, 0f, 0f, 0f);
                    if (d > 0.82f && d < 0.98f) bg = col;
                    bool inner = false;
                    switch (k)
                    {
                        case Kind.Pond:
                            // Pond: a thin elliptical ring just below the middle, crossed by a
                            // short wavy line.
                            inner = (d < 0.6f && Mathf.Abs((u - 0.5f) * (u - 0.5f) / 0.09f + (v - 0.45f) * (v - 0.45f) / 0.025f - 1f) < 0.35f)
                                 || (Mathf.Abs(v - (0.5f + 0.03f * Mathf.Sin(u * 30f))) < 0.03f && Mathf.Abs(u - 0.5f) < 0.2f);
                            break;
                        case Kind.River:
                            // River: three wavy bands stacked at v = 0.32, 0.49 and 0.66, each
                            // spanning 0.6 of the width.
                            for (int s = 0; s < 3; s++) inner |= Mathf.Abs(v - (0.32f + s * 0.17f + 0.05f * Mathf.Sin(u * 14f))) < 0.035f && Mathf.Abs(u - 0.5f) < 0.3f;
                            break;
                        case Kind.Waterfall:
                            // Waterfall: a striped column from v 0.3 to 0.72 above a wider bar for
                            // the pool.
                            inner = (Mathf.Abs(u - 0.5f) < 0.12f && v > 0.3f && v < 0.72f && Mathf.Sin(u * 90f) > -0.3f)
                                 || (v > 0.22f && v < 0.3f && Mathf.Abs(u - 0.5f) < 0.26f);
                            break;
                    }
                    // Shape pixels are drawn in a lightened colour, and only inside 0.8 so the rim
                    // stays whole.
                    if (inner && d < 0.8f) bg = Color.Lerp(col, Color.white, 0.35f);
                    t.SetPixel(x, y, bg);
                }
            t.Apply();
            return Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }

        // ---------------- placement & scroll editing ----------------

        public enum Kind { Pond, River, Waterfall }

        /// <summary>
        /// Static, so the prefabs outlive a scene and are reused by the next ZNetScene.Awake unless
        /// they have been destroyed.
        /// </summary>
        static readonly Dictionary<Kind, GameObject> prefabs = new Dictionary<Kind, GameObject>();
        // default {X, Z} size; rivers: X = length, Z = width; waterfalls: X = height, Z = width
        static readonly Dictionary<Kind, Vector2> placing = new Dictionary<Kind, Vector2>
        {
            { Kind.Pond, new Vector2(8f, 0f) },      // Z unused for ponds (square)
            { Kind.River, new Vector2(12f, 4f) },
            { Kind.Waterfall, new Vector2(6f, 3f) }, // X = height, Z = shaft width
        };

        // One shared place for a piece kind's name, description and material costs.
        struct Info { public string Name, Desc; public Color Col; public int Stone, Resin; }

        /// <summary>
        /// Name, description, icon colour and costs per kind; BuildPrefabs reads the text and
        /// colour, and SetupHammer reads the costs.
        /// </summary>
        static readonly Dictionary<Kind, Info> info = new Dictionary<Kind, Info>
        {
            { Kind.Pond, new Info { Name = "Pond / Lake Surface", Col = new Color(0.3f, 0.65f, 1f),
                Stone = 10, Resin = 4,
                Desc = "A still, swimmable water surface. Place it at the rim of a dug basin; the " +
                    "ground hides the water outside the basin. Shift+Wheel: size (2–64 m) · Alt+Wheel: surface height." } },
            { Kind.River, new Info { Name = "River Strip", Col = new Color(0.25f, 0.85f, 0.85f),
                Stone = 8, Resin = 3,
                Desc = "A flowing, swimmable strip with a gentle current along its length. " +
                    "Snaps end to end. Shift+Wheel: length · Ctrl+Wheel: width · Alt+Wheel: surface height." } },
            { Kind.Waterfall, new Info { Name = "Waterfall", Col = new Color(0.75f, 0.9f, 1f),
                Stone = 12, Resin = 5,
                Desc = "Falling water with mist and a splash pool at the base. Place at the bottom " +
                    "of a cliff. Shift+Wheel: height · Ctrl+Wheel: width." } },
        };

        /// <summary>
        /// Accessor for Player's private placement-ghost field, used by the readout, the ghost
        /// offset and the sea-level check.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, GameObject> ghostRef
            = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        static Kind? SelectedKind(Player p)
        {
            // Null without a player, outside build mode, or when the selected piece isn't a water
            // prefab.
            if (p == null || !p.InPlaceMode()) return null;
            var piece = p.GetSelectedPiece();
            if (piece == null || !piece.name.StartsWith(PrefabPrefix)) return null;
            // match by prefix, so a "(Clone)" suffix doesn't matter
            foreach (var kv in prefabs)
                if (kv.Value && piece.name.StartsWith(kv.Value.name)) return kv.Key;
            // Reached when only the shared prefix matches but no live prefab's name does.
            return null;
        }

        /// <summary>
        /// Only the left-hand modifier keys are tested anywhere in this module.
        /// </summary>
        static bool Mod(KeyCode k) => ZInput.GetKey(k);

        // ---------------- scroll ownership ----------------

        static bool readingScroll;

        /// <summary>True when the Water card owns Shift/Ctrl/Alt + wheel on this player.</summary>
        public static bool OwnsScroll(Player p)
            => SelectedKind(p) != null && (Mod(KeyCode.LeftShift) || Mod(KeyCode.LeftControl) || Mod(KeyCode.LeftAlt));

        /// <summary>True when the local player has a Water-tab piece selected (card active).</summary>
        public static bool Selected(Player p) => SelectedKind(p) != null;

        // ---------------- find the game's own water material ----------------

        static Material waterMat;     // ocean surface material (ponds & rivers)
        static Material streakMat;    // waterfall sheet: vertical streaks, scrolls downward
        static Material mistMat;      // soft white circles for the splash / mist
        static AudioClip fallClip;    // waterfall sound, if this build has one

        // --------------- ponds & rivers: WaterVolume ---------------

        /// <summary>A pond/river/waterfall piece. All dimensions live in the ZDO so
        /// every client builds the identical mesh.</summary>
        public class WaterPiece : MonoBehaviour
        {
            /// <summary>
            /// Set on the prefab by BuildPrefabs; Build uses it to decide which child objects to
            /// create.
            /// </summary>
            public Kind kind;
            ZNetView nv;
            /// <summary>
            /// Starts at (-1,-1), so the first Size that yields real dimensions differs from it and
            /// triggers Apply.
            /// </summary>
            Vector2 applied = new Vector2(-1, -1);
            /// <summary>
            /// True when there is no ZNetView or it has no ZDO, as with the placement preview. A
            /// ghost takes its size from the current choice and gets no sound, fish or current.
            /// </summary>
            bool ghost;
            /// <summary>
            /// Both start at 0, so the first size check and the first fish attempt happen on the
            /// first frame that qualifies.
            /// </summary>
            float nextCheck, nextFish;
            Transform surf, overlay, sheet, grab;
            BoxCollider vol, grabCol;
            WaterVolume wv;
            ParticleSystem mist, drops;
            AudioSource audio;
            Material overlayMat;
            /// <summary>
            /// Stable hashes, identical on every client, used as the ZDO keys for the two
            /// dimensions.
            /// </summary>
            static readonly int HA = "hf_wa".GetStableHashCode();
            static readonly int HB = "hf_wb".GetStableHashCode();

            /// <summary>
            /// FindAssets must run before Build, which hands the shared water and streak materials
            /// to the new renderers.
            /// </summary>
            void Awake() { FindAssets(); nv = GetComponent<ZNetView>(); ghost = nv == null || nv.GetZDO() == null; Build(); }
            void Start()
            {
                // Only the owner of a piece whose ZDO has no size yet writes one. It stores this
                // client's current choice for the kind, so reloads and other clients read that
                // instead of their own choice.
                if (!ghost && nv.IsValid() && nv.IsOwner() && nv.GetZDO().GetFloat(HA, 0f) <= 0f)
                {
                    var p = placing[kind];
                    nv.GetZDO().Set(HA, p.x);
                    nv.GetZDO().Set(HB, p.y);
                    Dbg($"placed {kind} size {p.x:F0}x{p.y:F0} at {transform.position:F1}");
                }
            }

            void Build()
            {
                var volGo = new GameObject("volume");
                volGo.layer = LayerMask.NameToLayer("WaterVolume");
                volGo.transform.SetParent(transform, false);
                vol = volGo.AddComponent<BoxCollider>();
                vol.isTrigger = true;

                var surfGo = new GameObject("surface");
                // The surface is a child of the volume object, and the WaterVolume is given its
                // renderer.
                surfGo.transform.SetParent(volGo.transform, false);
                surf = surfGo.transform;
                surfGo.layer = LayerMask.NameToLayer("Water");
                surfGo.AddComponent<MeshFilter>().sharedMesh = Grid();
                var mr = surfGo.AddComponent<MeshRenderer>();
                mr.sharedMaterial = waterMat;
                mr.shadowCastingMode = ShadowCastingMode.Off;

                wv = volGo.AddComponent<WaterVolume>();
                wv.m_waterSurface = mr;
                wv.m_forceDepth = 0.6f;
                wv.m_useGlobalWind = false;
                wv.m_surfaceOffset = 0f;

                // A thin non-solid collider on the piece layer, so the piece can be targeted.
                var grabGo = new GameObject("grab");
                grabGo.layer = LayerMask.NameToLayer("piece_nonsolid");
                grabGo.transform.SetParent(transform, false);
                grab = grabGo.transform;
                grabCol = grabGo.AddComponent<BoxCollider>();

                if (kind == Kind.River)
                {
                    var flowGo = new GameObject("flow");
                    flowGo.transform.SetParent(transform, false);
                    overlay = flowGo.transform;
                    flowGo.AddComponent<MeshFilter>().sharedMesh = Grid();
                    var omr = flowGo.AddComponent<MeshRenderer>();
                    // A copy per piece, so each river's texture scale and scroll offset stay its
                    // own.
                    overlayMat = new Material(streakMat); // the waterfall's streak look, scrolled along the flow
                    omr.sharedMaterial = overlayMat;
                    omr.shadowCastingMode = ShadowCastingMode.Off;
                }
                if (kind == Kind.Waterfall)
                {
                    var sheetGo = new GameObject("sheet");
                    sheetGo.transform.SetParent(transform, false);
                    sheet = sheetGo.transform;
                    sheetGo.AddComponent<MeshFilter>().sharedMesh = Grid();
                    var smr = sheetGo.AddComponent<MeshRenderer>();
                    // The waterfall sheet's copy is more opaque than the shared streak material
                    // (0.8 against 0.55 alpha).
                    overlayMat = new Material(streakMat) { color = new Color(1f, 1f, 1f, 0.8f) };
                    smr.sharedMaterial = overlayMat;
                    smr.shadowCastingMode = ShadowCastingMode.Off;

                    mist = MakeParticles("mist", true);
                    drops = MakeParticles("drops", false);

                    // Ghosts still get the sheet and particles as a preview but no sound; with no
                    // clip found, every waterfall is silent.
                    if (!ghost && fallClip != null)
                    {
                        // A looping 3-D source: heard close by, rolling off linearly.
                        audio = gameObject.AddComponent<AudioSource>();
                        audio.clip = fallClip;
                        audio.loop = true;
                        audio.spatialBlend = 1f;
                        audio.rolloffMode = AudioRolloffMode.Linear;
                        audio.minDistance = 4f;
                        audio.maxDistance = 40f;
                        audio.volume = 0.6f;
                        // Uses the ambient mixer group when AudioMan exists; otherwise the source
                        // keeps Unity's default output.
                        var group = AudioMan.instance != null ? AudioMan.instance.m_ambientMixer : null;
                        if (group != null) audio.outputAudioMixerGroup = group;
                        audio.Play();
                    }
                }
            }

            ParticleSystem MakeParticles(string n, bool isMist)
            {
                var go = new GameObject(n);
                go.transform.SetParent(transform, false);
                var ps = go.AddComponent<ParticleSystem>();
                // Stopped and cleared first so the settings below are in place before any particle
                // exists; Play at the end restarts it.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.loop = true;
                main.playOnAwake = true;
                // In world space, particles already emitted stay put when the piece moves, e.g.
                // while the ghost follows the cursor.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = isMist ? 2.5f : 1.2f;
                main.startSpeed = isMist ? 1.2f : 0.5f;
                main.startSize = isMist ? new ParticleSystem.MinMaxCurve(1.5f, 3.5f) : new ParticleSystem.MinMaxCurve(0.15f, 0.4f);
                main.startColor = isMist ? new Color(1f, 1f, 1f, 0.22f) : new Color(0.85f, 0.95f, 1f, 0.6f);
                // Mist drifts slowly upward, while drops fall under full gravity.
                main.gravityModifier = isMist ? -0.05f : 1f;
                main.maxParticles = isMist ? 120 : 300;
                var emission = ps.emission;
                emission.rateOverTime = isMist ? 30 : 120;
                var shape = ps.shape;
                shape.shapeType = isMist ? ParticleSystemShapeType.Hemisphere : ParticleSystemShapeType.Box;
                var col = ps.colorOverLifetime;
                col.enabled = true;
                // Alpha fades in over the first fifth of each particle's life and out to zero at
                // its end, scaling the start colours above.
                col.color = new Gradient
                {
                    colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    alphaKeys = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) },
                };
                go.GetComponent<ParticleSystemRenderer>().sharedMaterial = mistMat;
                ps.Play();
                return ps;
            }

            /// <summary>
            /// Ghosts always use the current choice. A placed piece whose view is no longer valid
            /// keeps what it last applied; otherwise it uses the stored pair, or the current choice
            /// while HA is still unset (zero or less).
            /// </summary>
            Vector2 Size()
            {
                if (ghost) return placing[kind];
                if (!nv.IsValid()) return applied;
                var z = nv.GetZDO();
                float a = z.GetFloat(HA, 0f), b = z.GetFloat(HB, 0f);
                return a > 0f ? new Vector2(a, b) : placing[kind];
            }

            /// <summary>
            /// Maps the two stored numbers to local axes by kind. A pond uses X for both sides, and
            /// a river puts its length on Z and its width on X. A waterfall's pool ignores the
            /// height and is a square of width+2 (at least 3 m) that is 3 m deep.
            /// </summary>
            void Apply(Vector2 s)
            {
                applied = s;
                float x, z, depth = 8f;
                switch (kind)
                {
                    case Kind.Pond: x = z = s.x; break;
                    case Kind.River: z = s.x; x = s.y; break;
                    default: // Waterfall: a square pool at the base, width + 2 (at least 3), 3 deep
                        x = z = Mathf.Max(3f, s.y + 2f); depth = 3f; break;
                }
                // The trigger box runs from depth below the pivot to 0.5 m above it. For a pond's
                // 8 m, the centre is -3.75 and the height 8.5, so it spans -8 to +0.5.
                vol.center = new Vector3(0, -depth / 2f + 0.25f, 0);
                vol.size = new Vector3(x, depth + 0.5f, z);
                surf.localPosition = Vector3.zero;
                surf.localScale = new Vector3(x, 1f, z);
                // The targetable slab is 0.1 m thick, its top at the surface.
                grab.localPosition = new Vector3(0, -0.05f, 0);
                grabCol.size = new Vector3(x, 0.1f, z);

                if (kind == Kind.River)
                {
                    overlay.localPosition = new Vector3(0, 0.03f, 0);
                    overlay.localScale = new Vector3(x, 1f, z);
                    // One streak repeat per 4 m across and per 8 m along the flow; a 4 × 12 m
                    // river gets a scale of (1, 1.5).
                    overlayMat.mainTextureScale = new Vector2(x / 4f, z / 8f);
                    // The first snap point found goes to +z/2 and the second to -z/2, the river's
                    // two ends along its length.
                    int i = 0;
                    foreach (Transform child in transform)
                        if (child.name.StartsWith("_snappoint"))
                            child.localPosition = new Vector3(0, 0, i++ == 0 ? z / 2f : -z / 2f);
                }
                if (kind == Kind.Waterfall)
                {
                    // Rotating the flat grid -90° about X makes its local Z point up. Scaling Z by
                    // h and lifting it h/2 therefore makes the sheet run from the base to the lip,
                    // 0.2 m behind the pivot.
                    float h = s.x, w = s.y; // X = height, Z = shaft width (grid is 1x1, scaled)
                    sheet.localPosition = new Vector3(0, h / 2f, -0.2f);
                    sheet.localRotation = Quaternion.Euler(-90f, 0f, 0f);
                    sheet.localScale = new Vector3(w, 1f, h);
                    // A fall 3 m wide and 6 m high shows the streak texture exactly once.
                    overlayMat.mainTextureScale = new Vector2(w / 3f, h / 6f);

                    mist.transform.localPosition = new Vector3(0, 0.2f, 0.5f);
                    // The mist spreads slightly past the fall, e.g. a 2 m radius for a 3 m width.
                    var sm = mist.shape; sm.radius = w * 0.5f + 0.5f;
                    drops.transform.localPosition = new Vector3(0, h, -0.2f); // at the lip
                    var sd = drops.shape; sd.scale = new Vector3(w, 0.1f, 0.2f);
                    // Drop lifetime is the free-fall time from the lip, √(2h/g), plus 0.1 s. For h
                    // = 6 that is about 1.11 + 0.1 ≈ 1.21 s, so drops reach the pool before
                    // expiring.
                    var md = drops.main; md.startLifetime = Mathf.Sqrt(2f * h / 9.81f) + 0.1f;

                    // For a waterfall, the targetable box moves onto the sheet and stands upright,
                    // replacing the flat pool-sized one set above.
                    grab.localPosition = new Vector3(0, h / 2f, -0.2f);
                    grabCol.size = new Vector3(w, h, 0.3f);
                }
            }

            void Update()
            {
                // Ghosts re-read their size every frame so the preview follows the wheel at once;
                // placed pieces poll twice a second and rebuild only when the size changed.
                if (ghost || Time.time > nextCheck)
                {
                    nextCheck = Time.time + 0.5f;
                    var s = Size();
                    if (s != applied) Apply(s);
                }

                // water motion: the overlay streaks scroll along V
                // (the waterfall's downward, at a faster rate)
                if (overlayMat != null)
                {
                    float scroll = kind == Kind.Waterfall ? -1.2f : 0.25f;
                    var off = overlayMat.mainTextureOffset;
                    // The % keeps the offset within one texture repeat. The waterfall's negative
                    // rate moves its streaks down the sheet, while the river's slower positive
                    // rate moves them along the flow.
                    off.y = (off.y + Time.deltaTime * scroll) % 1f;
                    overlayMat.mainTextureOffset = off;
                }

                // Fish are tried only on the owning client, for ponds at least 16 m across, at
                // most once every 180 s per pond.
                if (!ghost && Fish.Value && kind == Kind.Pond && applied.x >= 16f &&
                    nv.IsValid() && nv.IsOwner() && Time.time > nextFish)
                {
                    nextFish = Time.time + 180f;
                    TryFish();
                }
            }

            void FixedUpdate()
            {
                // Rivers carry swimmers along their flow. Applied to the local player only.
                if (ghost || kind != Kind.River || !Current.Value) return;
                var p = Player.m_localPlayer;
                if (p == null || !p.InWater()) return;
                // The player counts as inside when within half the width on X, half the length on
                // Z, and from 8 m below to 0.5 m above the surface, the same box Apply gives the
                // river volume. A 12 × 4 m river accepts |x| ≤ 2 and |z| ≤ 6.
                var local = transform.InverseTransformPoint(p.transform.position);
                if (Mathf.Abs(local.x) > applied.y / 2f || Mathf.Abs(local.z) > applied.x / 2f ||
                    local.y > 0.5f || local.y < -8f) return;
                var rb = p.GetComponent<Rigidbody>();
                if (rb == null) return;
                // The rigidbody is moved directly along the piece's forward (local +Z, the length
                // axis); at 1.2 m/s and a 0.02 s step that is 0.024 m per step.
                rb.position += transform.forward * (CurrentSpeed.Value * Time.fixedDeltaTime);
            }

            /// <summary>Ponds 16 m or larger may hold Fish1 (the game's own prefab). Capped at
            /// three near this pond, on the pond's owner's client only; a spawn point with
            /// ground above it is skipped.</summary>
            void TryFish()
            {
                // Without the game's Fish1 prefab there is nothing to spawn.
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Fish1") : null;
                if (prefab == null) return;
                // Count only the fish near THIS pond.
                int near = global::Fish.Instances.OfType<Fish>()
                    .Count(f => f != null &&
                                Vector3.Distance(f.transform.position, transform.position) < applied.x * 0.6f);
                // Counts fish within 0.6 × size of the pond's pivot; a 16 m pond counts within 9.6
                // m and stops at three.
                if (near >= 3) return;
                // The spawn point is random within ±0.3 × size on X and Z (±4.8 m for 16 m), 1.2 m
                // below the pivot.
                var p = transform.position + new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f) * applied.x,
                                                         -1.2f,
                                                         UnityEngine.Random.Range(-0.3f, 0.3f) * applied.x);
                // If solid ground there lies higher than 0.3 m below the point, the attempt is
                // dropped and waits for the next 180 s slot.
                if (ZoneSystem.instance.GetSolidHeight(p, out float gh, 1000) && gh > p.y - 0.3f)
                    return; // ground above the point: not actually under water there
                Instantiate(prefab, p, Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0));
                Dbg($"spawned a fish in pond at {transform.position:F0} ({near + 1}/3)");
            }
        }

        /// <summary>Surface height offset for ponds and rivers, set with Alt+Wheel.</summary>
        static float heightOffset;

        // ---------------- readout & hooks ----------------

        static TextMeshProUGUI readout;
        static GameObject readoutGo;
        static string lastRead = "";
        /// <summary>
        /// Each frame it refreshes the readout; then, only with a water card selected, it reads the
        /// wheel and applies one step to whichever dimension the held modifier picks.
        /// </summary>
        class Runner : MonoBehaviour
        {
            void Update()
            {
                var p = Player.m_localPlayer;
                var k = SelectedKind(p);
                Readout(p, k);
                if (k == null) return;
                // The flag brackets this one read so MuteScroll lets the real value through here;
                // any other read while a modifier is held sees 0.
                readingScroll = true;
                float scroll = ZInput.GetMouseScrollWheel();
                readingScroll = false;
                // Tiny wheel values are ignored; any larger movement counts as exactly one step,
                // whatever its size.
                if (Mathf.Abs(scroll) < 0.01f) return;
                int step = scroll > 0 ? 1 : -1;
                var cur = placing[k.Value];
                string report = null;
                if (Mod(KeyCode.LeftShift))
                {
                    // Steps grow with size: 1 m below 8, 2 m below 24, then 4 m. Limits are 2–64
                    // m, with rivers starting at 4 and waterfalls capped at 30. A 22 m pond steps
                    // up to 24 and then to 28.
                    float min = k == Kind.Waterfall ? 2f : (k == Kind.River ? 4f : 2f);
                    float max = k == Kind.Waterfall ? 30f : 64f;
                    float s = cur.x < 8f ? 1f : (cur.x < 24f ? 2f : 4f);
                    cur.x = Mathf.Clamp(cur.x + step * s, min, max);
                    report = k == Kind.Pond ? $"Pond size {cur.x:F0} m"
                           : (k == Kind.River ? $"River length {cur.x:F0} m" : $"Waterfall height {cur.x:F0} m");
                }
                else if (Mod(KeyCode.LeftControl) && k != Kind.Pond)
                {
                    // Width moves 1 m at a time within 1–16 m. A pond has no width, so Ctrl on a
                    // pond falls through to the Alt branch.
                    cur.y = Mathf.Clamp(cur.y + step, 1f, 16f);
                    report = $"Width {cur.y:F0} m";
                }
                else if (Mod(KeyCode.LeftAlt) && k != Kind.Waterfall)
                {
                    // The surface's height offset, in 0.1 m steps.
                    heightOffset = Mathf.Clamp(Mathf.Round((heightOffset + step * 0.1f) * 10f) / 10f, -4f, 4f);
                    // Shown with a sign, e.g. +0.30, and as a plain 0 when level; the value is one
                    // offset shared by ponds and rivers.
                    report = $"Surface offset {heightOffset:+0.00;-0.00;0} m";
                }
                // Writing back is harmless when only the offset changed; ghosts pick up a new size
                // on their next Update.
                placing[k.Value] = cur;
                // The report stays null when the held modifier doesn't apply to this kind, so no
                // message appears.
                if (report != null) Util.Msg(report, false);
            }
        }

        /// <summary>Live size readout: a compact chip above the hotbar.</summary>
        static void Readout(Player p, Kind? k)
        {
            // The chip is hidden whenever no water card is selected.
            if (k == null)
            {
                if (readoutGo != null && readoutGo.activeSelf) readoutGo.SetActive(false);
                return;
            }
            if (readoutGo == null)
            {
                // Built lazily, once, and kept across scene loads; it is an overlay canvas scaled
                // from a 1920×1080 reference, matching width and height equally.
                readoutGo = new GameObject("HF_WaterReadout",
                    typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
                UnityEngine.Object.DontDestroyOnLoad(readoutGo);
                var c = readoutGo.GetComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                c.sortingOrder = 29400;
                var sc = readoutGo.GetComponent<CanvasScaler>();
                sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                sc.referenceResolution = new Vector2(1920, 1080);
                sc.matchWidthOrHeight = 0.5f;
                HfCanvas.Register(sc);
                var box = Theme.Rect("Panel", readoutGo.transform);
                // Anchored at the bottom centre, 230 units up, 760 × 64 at the reference
                // resolution.
                Theme.Place(box, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0, 230), new Vector2(760, 64));
                Theme.Img(box, Gilded.Slot ?? Theme.Slot, Color.white);
                readout = Theme.Label(box, "", 16, Theme.Text, TextAlignmentOptions.Center);
                readout.raycastTarget = false;
            }
            if (!readoutGo.activeSelf) readoutGo.SetActive(true);
            // The readout shows WHAT the next click will place
            // (pond/river size, waterfall height x shaft width).
            var size = placing[k.Value];
            // Without a ghost the height shows as 0.
            var ghost = ghostRef(p);
            // The READOUT must include the offset the ghost carries: preview and placement
            // must agree.
            float placedY = ghost != null ? ghost.transform.position.y : 0f;
            string text = k == Kind.Pond ? $"Pond {size.x:F0} m"
                        : (k == Kind.River ? $"River {size.x:F0} × {size.y:F0} m"
                                           : $"Waterfall {size.x:F0} m high, {size.y:F0} m wide");
            // The surface offset and ghost height are listed only for ponds and rivers, the kinds
            // the Alt branch and the Offset patch act on.
            if (k != Kind.Waterfall)
                text += $" · surface {heightOffset:+0.0;-0.0;0.0} m · height {placedY:0.0}";
            text += "\n<size=13><color=#999180>Shift+wheel size"
                  + (k != Kind.Pond ? " · Ctrl+wheel width" : "")
                  + (k != Kind.Waterfall ? " · Alt+wheel surface 0.1 m" : "") + "</color></size>";
            // The label is reassigned only when its text changes, so it isn't rebuilt every frame.
            if (text != lastRead) { lastRead = text; readout.text = text; }
        }

        // ---------------- registration ----------------

        [HarmonyPatch]
        static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Awake")]
            static void Register(ZNetScene __instance)
            {
                BuildPrefabs();
                // Each prefab is added to the scene's private name-hash lookup and to its prefab
                // list under the stable hash of its name. Entries already present are skipped, so
                // repeated Awakes add no duplicates.
                var named = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs")(__instance);
                foreach (var kv in prefabs)
                {
                    if (kv.Value == null) continue;
                    int hash = kv.Value.name.GetStableHashCode();
                    if (!named.ContainsKey(hash)) { named[hash] = kv.Value; __instance.m_prefabs.Add(kv.Value); }
                }
            }

            /// <summary>
            /// Without this reset, FindAssets would keep returning the previous scene's materials
            /// and sound.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
            static void SceneGone() => assetsTried = false; // next Awake re-finds the scene's assets

            [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
            static void Spawned(Player __instance)
            {
                // Refreshes the Hammer cards and requirements, then marks each live water piece as
                // known to the spawning player.
                SetupHammer();
                // Make every Water piece known to this player.
                foreach (var kv in prefabs)
                    if (kv.Value != null) PieceTags.AddKnown(__instance, kv.Value.GetComponent<Piece>());
            }

            [HarmonyPostfix, HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
            static void MuteScroll(ref float __result)
            {
                // While the Runner is reading, the real value passes through.
                if (readingScroll) return;
                // Otherwise, with a water card selected and a left modifier held, the game sees no
                // wheel movement.
                if (OwnsScroll(Player.m_localPlayer)) __result = 0f;
            }

            // Keep the water ghost at the chosen surface offset.
            [HarmonyPostfix, HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
            static void Offset(Player __instance)
            {
                // Only the local player's ghost moves, and only for ponds and rivers with a
                // non-zero offset; the shift is added after the game's own ghost update in the
                // same call.
                if (__instance != Player.m_localPlayer || heightOffset == 0f) return;
                var sel = SelectedKind(__instance);
                if (sel == null || sel == Kind.Waterfall) return;
                var ghost = ghostRef(__instance);
                if (ghost != null) ghost.transform.position += Vector3.up * heightOffset;
            }

            [HarmonyPrefix, HarmonyPatch(typeof(Player), "TryPlacePiece")]
            static bool NotInOcean(Player __instance, Piece piece, ref bool __result)
            {
                // Pieces that aren't water prefabs, and calls made before the zone system exists,
                // go through untouched.
                if (piece == null || !piece.name.StartsWith(PrefabPrefix) || ZoneSystem.instance == null) return true;
                var ghost = ghostRef(__instance);
                // The ghost's height, already including any offset, must be more than 0.3 m above
                // the world's water level, or placement is refused with a centre message.
                if (ghost == null || ghost.transform.position.y > ZoneSystem.instance.m_waterLevel + 0.3f) return true;
                __instance.Message(MessageHud.MessageType.Center, "Water pieces can't be placed at or below sea level", 0, null);
                __result = false;
                // Returning false skips the game's TryPlacePiece, and __result reports the
                // failure.
                return false;
            }
        }
    }
}
