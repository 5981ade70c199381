// Stand-in for UnityEngine.AnimationClip (engine): a clip's name, length and speed.
namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public float length { get; set; }
        public float apparentSpeed { get; set; }
    }
}
