/*
 * Registers two buildable pieces, full size and mini, each built by cloning a vanilla prefab that
 * carries a ResourceRoot. Build picks that prefab, records the clone's name in prefabName or
 * miniName, and strips the clone's destroy, drop and harvest behaviours. It then turns the clone
 * into a persistent, removable, ground-only piece and measures its meshes. For the mini, all
 * children are wrapped in a holder that a MiniScaler sizes and positions, again whenever the size
 * option changes. The Harmony patches recognise roots only by the names Build recorded, so none of
 * them match anything until Build has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Ixrilio.Core;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Yggdrasil root decorations. The vanilla ResourceRoot prefab is cloned
    /// into a buildable piece (full size and mini), so a Sap Extractor can be
    /// placed on it and taps sap at vanilla rates. Roots must sit on natural
    /// ground, not on ships or built pieces.
    /// </summary>
    public class YggdrasilRootModule : Module
    {
        /// <summary>
        /// Full-size name suffix. "Mini_HF" also ends in "_HF", so the EndsWith(Suffix) check in
        /// FindVanillaRoot skips both clone names, e.g. "X_HF" and "XMini_HF".
        /// </summary>
        const string Suffix = "_HF";
        static ModOption<string> Cost;
        static ModOption<string> Station;
        static ModOption<float> MiniScale;
        /// <summary>
        /// Stays null until Build(false) runs; IsRoot and Rename compare against it.
        /// </summary>
        static string prefabName;
        static string miniName;
        const string MiniSuffix = "Mini_HF";
        /// <summary>
        /// Shared by both pieces, so the missing-prefab warning is logged once even when both
        /// builds fail.
        /// </summary>
        static bool warned;
        /// <summary>
        /// Direct accessors to private Player fields, read and written by the placement patches.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, GameObject> ghostRef = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> statusRef = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        /// <summary>
        /// Zero means not yet computed; OnShipOrPiece fills it on first use.
        /// </summary>
        static int surfaceMask;

        public override string Name => "YggdrasilRoot";
        public override string DisplayName => "Yggdrasil Root";
        public override string Description => "Build an ancient Yggdrasil root at home and tap it with a Sap Extractor (vanilla rates)";

        protected override void BindOptions()
        {
            Cost = Options.Bind(Name, "Cost", "YggdrasilWood:40,Sap:20,BlackCore:2,Eitr:10",
                "Build cost (Prefab:amount, comma-separated). Refunded on deconstruct like any piece");
            Station = Options.Bind(Name, "Station", "piece_magetable",
                "Crafting station needed nearby (default: Galdr Table). Takes effect after a restart");
            MiniScale = Options.Bind(Name, "MiniRootScale", 0.25f,
                "Size of the Mini Yggdrasil Root compared to the full root (0.25 = about 11 m long). Applies to new and already placed minis", true, 0.10f, 1f);
            // Resizes every live mini in place, so changing the option affects roots that are
            // already built.
            MiniScale.Changed += v => MiniScaler.ApplyAll();

            // Cost and Enabled are lambdas and are read when used, but Station is read once here,
            // which is why the station option needs a restart.
            PieceKit.Add(new PieceKit.Def
            {
                Prefab = "HF_YggdrasilRoot_pending",
                Build = () => Build(false),
                Cost = () => Cost.Value,
                Station = Station.Value,
                IconItem = "YggdrasilWood",
                Enabled = () => Enabled.Value,
            });
            PieceKit.Add(new PieceKit.Def
            {
                Prefab = "HF_YggdrasilRootMini_pending",
                Build = () => Build(true),
                Cost = () => Cost.Value,
                Station = Station.Value,
                IconItem = "YggdrasilWood",
                Enabled = () => Enabled.Value,
            });
        }

        /// <summary>
        /// Prefers the object the Sap Extractor's m_mustConnectTo points at, as long as it has a
        /// ResourceRoot. Otherwise it falls back to the first prefab with a ResourceRoot whose name
        /// doesn't end in Suffix.
        /// </summary>
        static GameObject FindVanillaRoot()
        {
            // the root the Sap Extractor must connect to first
            var extractor = PieceKit.Find("piece_sapcollector")?.GetComponent<SapCollector>();
            if (extractor == null)
            {
                // Fallback when PieceKit doesn't know the extractor: the first prefab in the scene
                // list that has a SapCollector.
                extractor = ZNetScene.instance.m_prefabs
                    .Where(g => g != null)
                    .Select(g => g.GetComponent<SapCollector>())
                    .FirstOrDefault(c => c != null);
            }
            var connected = extractor != null && extractor.m_mustConnectTo != null ? extractor.m_mustConnectTo.gameObject : null;
            if (connected != null && connected.GetComponent<ResourceRoot>() != null) return connected;

            return ZNetScene.instance.m_prefabs.FirstOrDefault(g =>
                g != null && !g.name.EndsWith(Suffix) && g.GetComponent<ResourceRoot>() != null);
        }

        static GameObject Build(bool mini)
        {
            // Without ZNetScene there is no prefab list to search, so nothing is built.
            if (ZNetScene.instance == null) return null;
            var vanilla = FindVanillaRoot();
            if (vanilla == null)
            {
                if (!warned)
                {
                    warned = true;
                    Plugin.Log.LogWarning("[YggdrasilRoot] no vanilla prefab with a ResourceRoot found; the piece is unavailable");
                }
                return null;
            }

            var clone = UnityEngine.Object.Instantiate(vanilla, Util.PrefabRoot, false);
            // Each kind records only its own name. With a vanilla name "X" these become "X_HF" and
            // "XMini_HF".
            if (mini) miniName = vanilla.name + MiniSuffix;
            else prefabName = vanilla.name + Suffix;
            Plugin.Log.LogInfo($"[YggdrasilRoot] cloned vanilla root '{vanilla.name}' as {(mini ? miniName : prefabName)}");

            // every gameplay behaviour goes: destroyable, droppable, harvestable
            foreach (var c in clone.GetComponentsInChildren<Component>(true))
            {
                // Matched by type across all children, inactive ones included. DestroyImmediate
                // removes them now rather than at frame end, so the steps below see the clone
                // without them.
                if (c is Destructible || c is DropOnDestroyed || c is MineRock || c is MineRock5 || c is TreeBase || c is Pickable)
                    UnityEngine.Object.DestroyImmediate(c);
            }

            var nview = clone.GetComponent<ZNetView>();
            // Persistent so the placed root is kept in the saved world data.
            if (nview != null) nview.m_persistent = true;

            var piece = clone.GetComponent<Piece>() ?? clone.AddComponent<Piece>();
            piece.m_name = mini ? "Mini Yggdrasil Root" : "Yggdrasil Root";
            piece.m_description = mini
                ? "A small living root of the world tree, sized for a home. Place a Sap Extractor on it to tap sap."
                : "A living root of the world tree. Place a Sap Extractor on it to tap sap.";
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_canBeRemoved = true;
            piece.m_groundPiece = false;
            // Ground-only placement works together with the ship/piece checks in Patches.
            piece.m_groundOnly = true;
            // drop the snappoints
            foreach (var tf in clone.GetComponentsInChildren<Transform>(true))
            {
                // The clone's own transform is excluded so that only snap-point children are
                // removed.
                if (tf != clone.transform && tf.CompareTag("snappoint")) UnityEngine.Object.DestroyImmediate(tf.gameObject);
            }

            var wnt = clone.GetComponent<WearNTear>() ?? clone.AddComponent<WearNTear>();
            // The root carries no structural load and suffers no roof or support wear; NoDamage
            // blocks hits separately.
            wnt.m_supports = false;
            wnt.m_noRoofWear = true;
            wnt.m_noSupportWear = true;
            if (clone.GetComponent<YawOnly>() == null) clone.AddComponent<YawOnly>();

            // Bounds are measured before the mini's children are reparented, in the clone's
            // unscaled local space.
            var bounds = MakeVisible(clone, mini);
            if (mini)
            {
                var holder = new GameObject("HF_MiniScale").transform;
                holder.SetParent(clone.transform, false);
                // ToList takes a snapshot because reparenting changes the child list while it is
                // being walked; the holder is skipped so it isn't parented to itself. HF_Visual
                // moves into the holder too.
                foreach (Transform c in clone.transform.Cast<Transform>().Where(c => c != holder).ToList()) c.SetParent(holder, false);
                var scaler = clone.AddComponent<MiniScaler>();
                // Stored so Apply can recompute the holder position whenever the scale changes.
                scaler.SizeY = bounds.size.y;
                scaler.MinY = bounds.min.y;
                scaler.Holder = holder;
                scaler.Apply();
            }
            return clone;
        }

        /// <summary>
        /// Moves the root's own mesh, renderer and collider onto a visual child
        /// and repoints the ResourceRoot at the new renderer. Then measures the
        /// bounds of all meshes in the root's local space and, for the full-size
        /// root, lifts the children so the base sits partly below the ground.
        /// Returns the measured bounds.
        /// </summary>
        static Bounds MakeVisible(GameObject go, bool mini)
        {
            // Only counts inactive children and disabled renderers for the log line; nothing is
            // switched on.
            int reactivated = 0;
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                if (!t.gameObject.activeSelf && t != go.transform) reactivated++;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) if (!r.enabled) reactivated++;
            // move the root's own mesh onto a visual child
            var filter = go.GetComponent<MeshFilter>();
            var renderer = go.GetComponent<MeshRenderer>();
            // Runs only when the root object itself has a filter, a renderer and a mesh; otherwise
            // its children are left as they are.
            if (filter != null && renderer != null && filter.sharedMesh != null)
            {
                var visual = new GameObject("HF_Visual");
                visual.transform.SetParent(go.transform, false);
                visual.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                var vr = visual.AddComponent<MeshRenderer>();
                vr.sharedMaterials = renderer.sharedMaterials;
                var coll = go.GetComponent<MeshCollider>();
                if (coll != null)
                {
                    // The collider follows the mesh onto the child, and the original collider is
                    // removed.
                    visual.AddComponent<MeshCollider>().sharedMesh = coll.sharedMesh;
                    UnityEngine.Object.DestroyImmediate(coll);
                }
                // repoint the ResourceRoot at the visual renderer
                var resourceRoot = go.GetComponent<ResourceRoot>();
                if (resourceRoot != null && resourceRoot.m_meshes != null)
                {
                    for (int i = 0; i < resourceRoot.m_meshes.Length; i++)
                    {
                        // Without this, ResourceRoot would keep a reference to the renderer
                        // destroyed just below.
                        if (resourceRoot.m_meshes[i] == renderer) resourceRoot.m_meshes[i] = vr;
                    }
                }
                UnityEngine.Object.DestroyImmediate(renderer);
                UnityEngine.Object.DestroyImmediate(filter);
            }

            Bounds bounds = default;
            bool have = false;
            // World-to-root matrix. Multiplied by each mesh's localToWorld, it maps mesh space
            // into the root's local space.
            var toWorld = go.transform.worldToLocalMatrix;
            int meshes = 0;
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                meshes++;
                var b = mf.sharedMesh.bounds;
                var m = toWorld * mf.transform.localToWorldMatrix;
                // Walks the 8 box corners. Bits 0, 1 and 2 of i pick the sign of x, y and z, e.g.
                // i = 5 (101) gives (+x, −y, +z).
                for (int i = 0; i < 8; i++)
                {
                    var corner = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    // The first corner seeds a zero-size box, so the default bounds at the origin
                    // never get encapsulated.
                    if (!have) { bounds = new Bounds(corner, Vector3.zero); have = true; }
                    else bounds.Encapsulate(corner);
                }
            }
            // raise the base clear of the ground. Full-size only: the mini scaler repositions from the base it measures
            float lift = 0f;
            if (!mini && have && bounds.size.y > 0.1f)
            {
                // Shifts the children so the new min.y equals −15% of the height. With size.y 10
                // and min.y 2, lift is −1.5 − 2 = −3.5, so the base ends at −1.5, below the pivot.
                lift = -0.15f * bounds.size.y - bounds.min.y;
                // Shifts under 5 cm are skipped.
                if (Mathf.Abs(lift) > 0.05f)
                {
                    // Only direct children move, which includes the new HF_Visual.
                    foreach (Transform child in go.transform) child.localPosition += new Vector3(0f, lift, 0f);
                }
            }
            Plugin.Log.LogInfo($"[YggdrasilRoot] visual: {meshes} mesh(es), bounds {(have ? bounds.size.ToString("F1") : "none")} min.y {(have ? bounds.min.y.ToString("F1") : "-")}, raised {lift:F1} m, {reactivated} disabled child(ren)/renderer(s){(mini ? " (mini: raised by its scaler)" : "")}");
            // With no meshes the result has zero size, so a MiniScaler gets SizeY 0 and leaves the
            // holder at the origin.
            return have ? bounds : new Bounds(Vector3.zero, Vector3.zero);
        }

        /// <summary>
        /// The registered full-size prefab, looked up by its registration name.
        /// </summary>
        static GameObject Made => PieceKit.Get("HF_YggdrasilRoot_pending");

        static bool IsRoot(Component c)
        {
            if (c == null) return false;
            // While both names are still null, nothing counts as a root.
            string n = Util.PrefabName(c.gameObject);
            return (prefabName != null && n == prefabName) || (miniName != null && n == miniName);
        }

        /// <summary>True when the ground probe hits a ship or a built piece, the root belongs on natural terrain.</summary>
        static bool OnShipOrPiece(Vector3 pos)
        {
            if (surfaceMask == 0) surfaceMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");
            // The ray starts 1 m above pos and runs 3 m down, so it probes from 1 m above to 2 m
            // below. With no hit, placement is allowed.
            if (!Physics.Raycast(pos + Vector3.up * 1f, Vector3.down, out var hit, 3f, surfaceMask, QueryTriggerInteraction.Ignore)) return false;
            var collider = hit.collider;
            if (collider == null) return false;
            // Refused when the hit collider has a Ship or a Piece among its parents, or is on the
            // vehicle layer.
            return collider.GetComponentInParent<Ship>() != null || collider.GetComponentInParent<Piece>() != null
                   || collider.gameObject.layer == LayerMask.NameToLayer("vehicle");
        }

        /// <summary>
        /// Keeps only the yaw, dropping pitch and roll.
        /// </summary>
        static Quaternion Flat(Quaternion q) => Quaternion.Euler(0f, q.eulerAngles.y, 0f);

        /// <summary>
        /// Scales the mini root's holder by the configured size and lifts it
        /// so the scaled base sits at the same relative depth as the full root.
        /// </summary>
        public class MiniScaler : MonoBehaviour
        {
            /// <summary>
            /// Every scaler that has had Awake, so ApplyAll can reach placed minis.
            /// </summary>
            static readonly List<MiniScaler> live = new();
            public float SizeY;
            public float MinY;
            public Transform Holder;

            void Awake()
            {
                // Falls back to finding the holder by name when the field isn't set.
                if (Holder == null) Holder = transform.Find("HF_MiniScale");
                Apply();
                live.Add(this);
            }

            void OnDestroy() => live.Remove(this);

            public static void ApplyAll()
            {
                // Iterates a copy and skips destroyed entries.
                foreach (var m in live.ToArray()) if (m != null) m.Apply();
            }

            public void Apply()
            {
                if (Holder == null) return;
                // Uses 0.25 when the option isn't bound yet, clamped to 0.1–1.
                float s = Mathf.Clamp(MiniScale?.Value ?? 0.25f, 0.1f, 1f);
                Holder.localScale = Vector3.one * s;
                // The full-size lift scaled by s. With SizeY 40, MinY 0 and s 0.25, y is −1.5, so
                // the scaled 10 m root sits 15% below the pivot.
                Holder.localPosition = SizeY > 0.1f ? new Vector3(0f, s * (-0.15f * SizeY - MinY), 0f) : Vector3.zero;
            }
        }

        /// <summary>Nulls roll and pitch on start when this client owns the zdo.</summary>
        public class YawOnly : MonoBehaviour
        {
            void Start()
            {
                var nview = GetComponent<ZNetView>();
                // Only the owner writes the ZDO rotation; other clients return here.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                var flat = YggdrasilRootModule.Flat(transform.rotation);
                // Rotations already within 0.01° of flat are left alone.
                if (Quaternion.Angle(flat, transform.rotation) < 0.01f) return;
                transform.rotation = flat;
                // Writing to the ZDO as well keeps the flattened rotation for saves and other
                // clients.
                nview.GetZDO().SetRotation(flat);
            }
        }

        [HarmonyPatch]
        static class Patches
        {
            /// <summary>
            /// Roots go on natural terrain. Over a ship or a built piece the
            /// placement is refused with a message.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Player), "TryPlacePiece")]
            static bool NoDeck(Player __instance, Piece piece, ref bool __result)
            {
                // Returning true lets the original TryPlacePiece run unchanged.
                if (!IsRoot(piece)) return true;
                var ghost = ghostRef(__instance);
                if (ghost == null || !OnShipOrPiece(ghost.transform.position)) return true;
                __instance.Message(MessageHud.MessageType.Center, "Must be placed on the ground");
                // Setting the result and returning false skips the original, so the piece isn't
                // placed.
                __result = false;
                return false;
            }

            /// <summary>Roots are placed with yaw only.</summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Player), "PlacePiece")]
            static void FlatPlace(Piece piece, ref Quaternion rot)
            {
                // rot is by ref, so the original PlacePiece receives the flattened rotation.
                if (IsRoot(piece)) rot = Flat(rot);
            }

            /// <summary>Marks the ghost invalid over a ship or a built piece.</summary>
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
            static void GhostCheck(Player __instance)
            {
                // Last priority lets this run after other postfixes have set the status.
                var ghost = ghostRef(__instance);
                if (ghost == null || !IsRoot(ghost.GetComponent<Piece>())) return;
                // Only a Valid status is downgraded; other invalid reasons are left in place.
                if (statusRef(__instance) == Player.PlacementStatus.Valid && OnShipOrPiece(ghost.transform.position))
                {
                    statusRef(__instance) = Player.PlacementStatus.Invalid;
                    // Looked up and invoked by reflection on each call; a missing method is
                    // skipped by the null check.
                    AccessTools.Method(typeof(Player), "SetPlacementGhostValid")?.Invoke(__instance, new object[] { false });
                }
            }

            /// <summary>Placed roots take no damage.</summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
            static bool NoDamage(WearNTear __instance) => !IsRoot(__instance);

            [HarmonyPostfix]
            [HarmonyPatch(typeof(PieceKit), "BuildAll")]
            static void Rename()
            {
                var made = Made;
                // Renames the registered prefabs to the names Build recorded, which are the names
                // IsRoot compares against.
                if (made != null && prefabName != null && made.name != prefabName) made.name = prefabName;
                var mini = PieceKit.Get("HF_YggdrasilRootMini_pending");
                if (mini != null && miniName != null && mini.name != miniName) mini.name = miniName;
            }
        }
    }
}
