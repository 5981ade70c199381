// Stand-in for UnityEngine.MeshCollider (engine): mesh shape as data.
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; } = MeshColliderCookingOptions.CookForFasterSimulation
            | MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices;
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : default;
    }
}
