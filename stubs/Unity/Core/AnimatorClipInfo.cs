// Stand-in for UnityEngine.AnimatorClipInfo (engine): a playing clip and its weight.
namespace UnityEngine
{
    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }
}
