// Stand-in for HarmonyX's Harmony.UnpatchSelf (loader): Lib.Harmony has no such method, so it is added here.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
