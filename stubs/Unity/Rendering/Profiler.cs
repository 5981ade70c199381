// Stand-in for UnityEngine.Profiling.Profiler (engine): memory figures from the managed heap; no graphics driver.
namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetTotalReservedMemoryLong() => System.GC.GetTotalMemory(false);
        public static long GetAllocatedMemoryForGraphicsDriver() => 0;
    }
}
