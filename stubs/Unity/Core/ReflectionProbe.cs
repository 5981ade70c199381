// Stand-in for UnityEngine.ReflectionProbe (engine): probe settings as data.
namespace UnityEngine
{
    public sealed class ReflectionProbe : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        public bool hdr { get; set; } = true;
        public int resolution { get; set; } = 128;
        public float shadowDistance { get; set; } = 100f;
        public Rendering.ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; }
    }
}
