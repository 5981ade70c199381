// Stand-in for UnityEngine.LODFadeMode (engine).
namespace UnityEngine
{
    public enum LODFadeMode
    {
        None = 0,
        CrossFade = 1,
        SpeedTree = 2
    }
}
