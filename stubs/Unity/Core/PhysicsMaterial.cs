// Stand-in for UnityEngine.PhysicsMaterial (engine): a collider's surface (no physics runs here).
namespace UnityEngine
{
    public class PhysicsMaterial : Object
    {
    }
}
