/*
 * Adds thin black marble floors and walls by cloning six thin Grausten pieces when the ZNetScene
 * wakes, giving the clones the vanilla black marble floor's material, health and effects, and
 * pricing each in BlackMarble by collider volume relative to that floor. Build runs only while no
 * clones exist; every Awake then registers the stored clones under their stable name hash. When
 * the local player spawns, Resolve writes recipes, station, category and icons, and puts the
 * clones into the hammer's table only while the module is active. costOf carries each clone's
 * amount from Build to Resolve.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Ixrilio.Core;

namespace Ixrilio.Modules
{
    // Thin black marble floors and walls: copies of the thin Grausten shapes with the black
    // marble material, durability and effects. They cost what the marble floor does per volume.
    public class ThinMarbleModule : Module
    {
        /// <summary>
        /// Build strips "Piece_grausten_" and splits the rest on '_' into two parts, so "floor_2x2"
        /// becomes "Thin black marble floor 2x2"; new entries must follow that pattern.
        /// </summary>
        private static readonly string[] Sources =
        {
            "Piece_grausten_floor_1x1", "Piece_grausten_floor_2x2", "Piece_grausten_floor_4x4",
            "Piece_grausten_wall_1x2", "Piece_grausten_wall_2x2", "Piece_grausten_wall_4x2"
        };

        private const string Prefix = "HF_blackmarble_thin_";
        private const string Ref = "blackmarble_floor";

        /// <summary>
        /// Set by the constructor so the static Resolve can read Active; while it is null, Resolve
        /// only removes clones from the hammer.
        /// </summary>
        private static ThinMarbleModule inst;
        private static readonly List<GameObject> made = new List<GameObject>();
        /// <summary>
        /// BlackMarble amount per clone, written by Build and read when Resolve builds the
        /// requirement.
        /// </summary>
        private static readonly Dictionary<GameObject, int> costOf = new Dictionary<GameObject, int>();

        public ThinMarbleModule() { inst = this; }

        public override string Name => "ThinMarble";
        public override string DisplayName => "Thin Black Marble";
        public override string Description => "Thin Black Marble floors and walls, the same sizes and snaps as the vanilla thin Grausten set (hammer, Black Marble pieces, at the stonecutter)";

        protected override void BindOptions() { }

        // bounds of a prefab's colliders in its own transform space
        private static Vector3 Size(GameObject g)
        {
            // With no solid box or mesh collider the default Bounds stays untouched and the size
            // returned is zero.
            Bounds b = default;
            bool any = false;
            foreach (Collider c in g.GetComponentsInChildren<Collider>(true))
            {
                if (c.isTrigger) continue;
                Vector3 centre; Vector3 ext;
                if (c is BoxCollider bc) { centre = bc.center; ext = bc.size * .5f; }
                else if (c is MeshCollider mc && mc.sharedMesh)
                { centre = mc.sharedMesh.bounds.center; ext = mc.sharedMesh.bounds.extents; }
                else continue;
                // Maps collider space into the root's local space, so child offsets, rotations and
                // scales count but the root's own transform does not.
                Matrix4x4 m = g.transform.worldToLocalMatrix * c.transform.localToWorldMatrix;
                // The three low bits of i pick the sign on x, y and z, so i = 5 gives the corner
                // at +x, -y, +z.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = m.MultiplyPoint3x4(centre + Vector3.Scale(ext,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    // The first corner seeds the bounds so the origin of a default Bounds is not
                    // swept in.
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            return b.size;
        }

        /// <summary>
        /// The floor keeps a flat, zero-thickness collider from producing a zero divisor or a zero
        /// cost.
        /// </summary>
        private static float Vol(Vector3 s) { return Mathf.Max(0.001f, s.x * s.y * s.z); }

        private static void Build(ZNetScene zs)
        {
            GameObject marble = zs.GetPrefab(Ref);
            Piece pRef = marble?.GetComponent<Piece>();
            WearNTear wRef = marble?.GetComponent<WearNTear>();
            Material mat = marble?.GetComponentsInChildren<MeshRenderer>(true)
                .Select(r => r.sharedMaterial).FirstOrDefault(x => x != null);
            if (!pRef || !wRef || !mat)
            {
                Plugin.Log.LogWarning("[ThinMarble] vanilla blackmarble_floor not found; no thin marble pieces");
                return;
            }
            // the marble floor: what it costs, so the thin pieces can match per volume
            int refAmount = pRef.m_resources
                .Where(r => r.m_resItem && r.m_resItem.name == "BlackMarble").Sum(r => r.m_amount);
            // BlackMarble per cubic metre of the floor, at least one unit; if the floor took 2 for
            // 1 m3, density would be 2.
            float density = Mathf.Max(1, refAmount) / Vol(Size(marble));

            foreach (string src in Sources)
            {
                GameObject source = zs.GetPrefab(src);
                if (!source || !source.GetComponent<Piece>())
                { Plugin.Log.LogWarning($"[ThinMarble] vanilla {src} not found"); continue; }

                GameObject g = UnityEngine.Object.Instantiate(source, Util.PrefabRoot, false);
                string shape = src.Substring("Piece_grausten_".Length);
                g.name = Prefix + shape;
                // every mesh gets the marble material
                foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
                    if (r is MeshRenderer || r is SkinnedMeshRenderer)
                        r.sharedMaterials = Enumerable.Repeat(mat, Mathf.Max(1, r.sharedMaterials.Length)).ToArray();
                WearNTear w = g.GetComponent<WearNTear>();
                w.m_materialType = WearNTear.MaterialType.Marble;   // as on the marble
                w.m_health = wRef.m_health;
                w.m_destroyedEffect = wRef.m_destroyedEffect;
                w.m_hitEffect = wRef.m_hitEffect;
                w.m_switchEffect = wRef.m_switchEffect;
                Piece p = g.GetComponent<Piece>();
                var parts = shape.Split('_');
                p.m_name = $"Thin black marble {parts[0]} {parts[1]}";
                p.m_description = "A thin slab of polished black marble.";
                p.m_category = pRef.m_category;
                p.m_craftingStation = pRef.m_craftingStation;
                p.m_placeEffect = pRef.m_placeEffect;
                // icon rendered in Resolve
                p.m_icon = null;
                Vector3 size = Size(g);
                // The 0.01 stops float noise such as 1.0001 rounding up to 2: volume 0.5 at
                // density 2 gives ceil(0.99) = 1, and the result is never below 1.
                int amount = Mathf.Max(1, Mathf.CeilToInt(Vol(size) * density - 0.01f));
                costOf[g] = amount;
                made.Add(g);
                Plugin.Log.LogInfo($"[ThinMarble] {g.name}: copy of {src}, size {size.x:F2} x {size.y:F2} x {size.z:F2} m, {amount} BlackMarble ({Ref}: {refAmount} for {Vol(Size(marble)):F2} m3), {pRef.m_craftingStation?.name ?? "no station"}, category {pRef.m_category}, marble {w.m_health:F0} hp");
            }
        }

        private static void Resolve()
        {
            ObjectDB odb = ObjectDB.instance;
            ZNetScene zs = ZNetScene.instance;
            if (!odb || !zs) return;
            PieceTable hammer = odb.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            if (!hammer) return;
            ItemDrop marble = odb.GetItemPrefab("BlackMarble")?.GetComponent<ItemDrop>();
            Piece mref = zs.GetPrefab(Ref)?.GetComponent<Piece>();
            foreach (GameObject g in made)
            {
                Piece p = g.GetComponent<Piece>();
                // Replaces the Grausten recipe with a single recoverable BlackMarble requirement.
                if (marble) p.m_resources = new[]
                    { new Piece.Requirement { m_resItem = marble, m_amount = costOf[g], m_recover = true } };
                if (mref) { p.m_craftingStation = mref.m_craftingStation; p.m_category = mref.m_category; }
                if (!p.m_icon) p.m_icon = IconRender.Render(g);
                // Removing first stops repeated spawns from adding duplicates and leaves the clone
                // out when the module is inactive.
                hammer.m_pieces.Remove(g);
                if (inst != null && inst.Active)
                {
                    // right after the last black marble piece
                    int last = hammer.m_pieces.FindLastIndex(x => x && (x.name.StartsWith("blackmarble") || x.name.StartsWith(Prefix)));
                    if (last < 0) hammer.m_pieces.Add(g);
                    else hammer.m_pieces.Insert(last + 1, g);
                }
            }
        }

        // built once, registered with the scene on every ZNetScene.Awake
        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            private static void Register(ZNetScene __instance)
            {
                if (made.Count == 0)
                    try { Build(__instance); } catch (Exception e) { Plugin.Log.LogWarning("[ThinMarble] " + e.Message); }
                var named = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs")(__instance);
                foreach (GameObject g in made)
                {
                    int h = g.name.GetStableHashCode();
                    // The hash check keeps repeated Awake calls from adding a clone to m_prefabs
                    // twice.
                    if (!named.ContainsKey(h)) { named[h] = g; __instance.m_prefabs.Add(g); }
                }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "OnSpawned")]
            private static void Spawned(Player __instance) { if (__instance == Player.m_localPlayer) Resolve(); }
        }
    }
}
