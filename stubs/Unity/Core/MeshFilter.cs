// Stand-in for UnityEngine.MeshFilter (engine): holds the mesh; mesh gives this filter its own copy.
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;
        bool m_Own;

        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_Own = false; } }
        public Mesh mesh
        {
            get
            {
                if (!m_Own && m_Mesh != null) { m_Mesh = Instantiate(m_Mesh); m_Own = true; }
                return m_Mesh;
            }
            set { m_Mesh = value; m_Own = true; }
        }
    }
}
