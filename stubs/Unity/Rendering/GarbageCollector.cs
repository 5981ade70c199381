// Stand-in for UnityEngine.Scripting.GarbageCollector (engine): incremental collection settings (off, as on a plain runtime).
namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public static bool isIncremental => false;
        public static ulong incrementalTimeSliceNanoseconds { get; set; } = 3000000;
    }
}
