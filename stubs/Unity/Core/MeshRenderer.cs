// Stand-in for UnityEngine.MeshRenderer (engine): draws the MeshFilter's mesh (as data only).
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
    }
}
