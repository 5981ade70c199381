// Stand-in for UnityEngine.PlayerLoop.PostLateUpdate (engine): marker type of a frame loop phase.
namespace UnityEngine.PlayerLoop
{
    public struct PostLateUpdate
    {
    }
}
