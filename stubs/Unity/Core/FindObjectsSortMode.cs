// Stand-in for UnityEngine.FindObjectsSortMode (engine).
namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }
}
