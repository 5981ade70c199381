// Stand-in for UnityEngine.Rendering.ReflectionProbeTimeSlicingMode (engine): how a reflection probe spreads its update over frames.
namespace UnityEngine.Rendering
{
    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce = 0 }
}
