// Stand-in for UnityEngine.LODGroup (engine): levels of detail as data.
namespace UnityEngine
{
    public class LODGroup : Component
    {
        LOD[] m_LODs = new LOD[0];

        public bool enabled { get; set; } = true;
        public bool animateCrossFading { get; set; }
        public LODFadeMode fadeMode { get; set; }
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public int lodCount => m_LODs.Length;

        public LOD[] GetLODs() => (LOD[])m_LODs.Clone();
        public void SetLODs(LOD[] lods) => m_LODs = lods == null ? new LOD[0] : (LOD[])lods.Clone();
        public void RecalculateBounds()
        {
            Bounds? b = null;
            foreach (var l in m_LODs)
                if (l.renderers != null)
                    foreach (var r in l.renderers)
                        if (r != null) { if (b == null) b = r.bounds; else { var x = b.Value; x.Encapsulate(r.bounds); b = x; } }
            if (b == null) return;
            localReferencePoint = transform.InverseTransformPoint(b.Value.center);
            var s = b.Value.size;
            size = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
        }
    }
}
