// Stand-in for UnityEngine.SkinnedMeshRenderer (engine): mesh, bones and local bounds as data.
namespace UnityEngine
{
    public class SkinnedMeshRenderer : Renderer
    {
        Bounds? m_LocalBounds;

        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds
        {
            get => m_LocalBounds ?? (sharedMesh != null ? sharedMesh.bounds : default);
            set => m_LocalBounds = value;
        }
        internal override Bounds LocalMeshBounds => localBounds;

        // No skinning here: the baked mesh is the bind-pose mesh.
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// The useScale argument is ignored here, while Unity uses it to decide whether the
        /// Transform's scale goes into the baked mesh.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null || sharedMesh == null) return;
            mesh.Clear();
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.colors = sharedMesh.colors;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i, false);
            mesh.RecalculateBounds();
        }
    }
}
