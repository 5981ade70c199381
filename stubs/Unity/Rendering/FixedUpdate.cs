// Stand-in for UnityEngine.PlayerLoop.FixedUpdate (engine): marker type of the fixed-step phase and its physics step.
namespace UnityEngine.PlayerLoop
{
    public struct FixedUpdate
    {
        public struct PhysicsFixedUpdate
        {
        }
    }
}
