// Stand-in for UnityEngine.PlayerLoop.EarlyUpdate (engine): marker type of a frame loop phase.
namespace UnityEngine.PlayerLoop
{
    public struct EarlyUpdate
    {
    }
}
