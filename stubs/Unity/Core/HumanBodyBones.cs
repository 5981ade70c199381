// Stand-in for UnityEngine.HumanBodyBones (engine).
namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0,
        Spine = 7,
        Chest = 8,
        Neck = 9,
        Head = 10
    }
}
