/*
 * Computes world-space axis-aligned boxes for renderers, colliders and whole hierarchies by
 * transforming local bounds through Xf, with the GameObject overload merging each usable
 * renderer's box.
 */
using UnityEngine;
namespace Ixrilio.Modules.Knarr
{
    /// <summary>Renderer/collider → world AABB built from local mesh bounds and the transform.
    /// Renderer.bounds is only used as a fallback.</summary>
    internal static class Bnd
    {
        static Bounds Xf(Bounds local, Transform t)
        {
            var m = t.localToWorldMatrix; var ext = local.extents;
            var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            // Each bit of k picks one axis sign, so k=0..7 visits all eight corners, e.g. k=5
            // gives (+x, -y, +z); this keeps the box tight under rotation and scale.
            for (int k = 0; k < 8; k++) b.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((k & 1) == 0 ? -ext.x : ext.x, (k & 2) == 0 ? -ext.y : ext.y, (k & 4) == 0 ? -ext.z : ext.z)));
            return b;
        }
        static Vector3 CapsuleSize(CapsuleCollider cp)
        {
            var size = Vector3.one * cp.radius * 2f;
            // The long axis is at least the diameter, so height 1 with radius 0.8 gives 1.6.
            size[cp.direction] = Mathf.Max(cp.height, cp.radius * 2f);
            return size;
        }
        public static Bounds Of(Renderer r)
        {
            if (r is SkinnedMeshRenderer smr && smr.sharedMesh) return Xf(smr.sharedMesh.bounds, smr.transform);
            var mf = r.GetComponent<MeshFilter>();
            if (mf && mf.sharedMesh) return Xf(mf.sharedMesh.bounds, r.transform);
            return r.bounds;
        }
        public static Bounds Of(Collider col) => col switch
        {
            BoxCollider bx => Xf(new Bounds(bx.center, bx.size), bx.transform),
            SphereCollider sp => Xf(new Bounds(sp.center, Vector3.one * sp.radius * 2f), sp.transform),
            CapsuleCollider cp => Xf(new Bounds(cp.center, CapsuleSize(cp)), cp.transform),
            MeshCollider mc when mc.sharedMesh => Xf(mc.sharedMesh.bounds, mc.transform),
            _ => col.bounds,
        };
        /// <summary>All renderers under a root (skips particle renderers). False if nothing usable.</summary>
        public static bool Of(GameObject g, out Bounds b)
        {
            b = default; bool any = false;
            foreach (var r in g.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                // Zero-size boxes are skipped so they cannot stretch the union.
                var bb = Of(r); if (bb.size == Vector3.zero) continue;
                // The first usable box seeds b, because encapsulating into default would pull in
                // the origin.
                if (!any) { b = bb; any = true; } else b.Encapsulate(bb);
            }
            return any;
        }
    }
}
