/*
 * Replaces a ship's sail renderer with a static copy of its mesh hung from a new pivot, then
 * scales that pivot vertically to show the ship's speed setting. Start gets the mesh, puts the
 * pivot at the top-centre of its world bounds, builds a child object holding the mesh and
 * materials, and turns off the original renderer. If the ship, renderer or mesh is missing, the
 * component disables itself. Update then eases the sail height toward 1, 0.55 or 0.08.
 */
using UnityEngine;

namespace Ixrilio.Modules.Knarr
{
    public class StaticSail : MonoBehaviour
    {
        Ship ship;
        Transform pivot;
        /// <summary>
        /// A negative value means no height has been set yet, so the first Update snaps straight to
        /// the target.
        /// </summary>
        float cur = -1f;

        void Start()
        {
            ship = GetComponent<Ship>();
            if (ship == null) { enabled = false; return; }
            Renderer r = Builder.SailRenderer(ship);
            if (r == null) { K.Log.LogWarning("[Knarr] static sail: no sail renderer"); enabled = false; return; }

            Mesh m;
            if (r is SkinnedMeshRenderer smr)
            {
                m = new Mesh { name = "hf_static_sail" };
                // Bakes the current skinned pose with scale applied, giving a mesh that no longer
                // animates.
                smr.BakeMesh(m, true);
            }
            else
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                m = mf ? mf.sharedMesh : null;
            }
            if (m == null) { enabled = false; return; }

            // bounds in world space: pivot at top-centre so scaleY anchors the top edge (yard) and collapses downwards
            Vector3[] vs = m.vertices;
            // The bounds start at ±1e9 so the first vertex replaces both extremes.
            Vector3 mn = Vector3.one * 1e9f, mx = -Vector3.one * 1e9f;
            foreach (Vector3 v in vs) { Vector3 w = r.transform.TransformPoint(v); mn = Vector3.Min(mn, w); mx = Vector3.Max(mx, w); }

            pivot = new GameObject("hf_static_sail_pivot").transform;
            pivot.SetParent(r.transform.parent, false);
            pivot.position = new Vector3((mn.x + mx.x) / 2f, mx.y, (mn.z + mx.z) / 2f);
            // The pivot's local Y lines up with the ship's up axis, so scaling Y shortens the sail
            // down from the yard.
            pivot.rotation = Quaternion.LookRotation(transform.forward, transform.up);

            GameObject go = new GameObject("hf_static_sail") { layer = r.gameObject.layer };
            go.transform.SetParent(pivot, true);
            go.transform.position = r.transform.position;
            go.transform.rotation = r.transform.rotation;
            // bakedMesh (skinned) is already pre-scaled — compensate; static mesh takes the renderer's scale
            Vector3 ls = r.transform.lossyScale, ps = pivot.lossyScale;
            // For example, a static mesh with renderer scale 2 under a pivot of scale 1 gets local
            // scale 2. The baked mesh already has its scale, so it only cancels the pivot's scale.
            go.transform.localScale = r is SkinnedMeshRenderer ? new Vector3(1f / ps.x, 1f / ps.y, 1f / ps.z) : new Vector3(ls.x / ps.x, ls.y / ps.y, ls.z / ps.z);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = r.sharedMaterials;

            r.enabled = false;
        }

        void Update()
        {
            if (pivot == null || ship == null) return;
            float target = ship.GetSpeedSetting() switch { Ship.Speed.Full => 1f, Ship.Speed.Half => 0.55f, _ => 0.08f };
            // Changes at 0.8 per second, so going from 0.08 to 1 takes about 1.15 seconds.
            cur = cur < 0 ? target : Mathf.MoveTowards(cur, target, Time.deltaTime * 0.8f);
            pivot.localScale = new Vector3(1f, cur, 1f);
        }
    }
}
