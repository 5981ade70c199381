// Stand-in for UnityEngine.ContactPoint (engine): one contact of a Collision.
namespace UnityEngine
{
    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Collider thisCollider { get; internal set; }
    }
}
