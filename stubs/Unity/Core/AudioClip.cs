// Stand-in for UnityEngine.AudioClip (engine): a named sound (no samples here).
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length { get; set; }
    }
}
