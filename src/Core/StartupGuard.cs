/*
 * Harmony patches on game startup: one prefix clears the scene loader's logo flag when the intro
 * module asks, another enables deferred modules before the main menu wakes, and a prefix/finalizer
 * pair tracks language-setup nesting and logs one stack trace once it repeats. Errors in the first
 * two are logged, not rethrown, so startup continues.
 */
using BepInEx.Configuration;
using System;

namespace Ixrilio.Core
{
    [HarmonyLib.HarmonyPatch]
    internal static class StartupGuard
    {
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(SceneLoader), "StartLoading")]
        static void SkipLogos(SceneLoader __instance)
        {
            try
            {
                if (Ixrilio.Modules.SkipIntroModule.SkipLogosNow)
                {
                    // Writes the private _showLogos field through the cached field reference
                    // before StartLoading runs.
                    showLogos(__instance) = false;
                    Plugin.Log.LogInfo("Skipping startup logos");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Skip logos failed: " + e.Message);
            }
        }
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(FejdStartup), "Awake")]
        static void MainMenu()
        {
            try
            {
                Plugin.Instance.Modules.EnableDeferred();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(e);
            }
        }
        internal static int LocalizationDepth;
        private static readonly HarmonyLib.AccessTools.FieldRef<SceneLoader, bool> showLogos
            = HarmonyLib.AccessTools.FieldRefAccess<SceneLoader, bool>("_showLogos");
        static int loads;
        static bool reported;

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(Localization), "SetupLanguage")]
        static void LocPre()
        {
            LocalizationDepth++;
            loads++;
            // The counter is never reset, so the fourth call triggers the report, and reported
            // keeps it to a single log.
            if (loads > 3 && !reported)
            {
                reported = true;
                Plugin.Log.LogError("==================== IXRILIO LOCALIZATION WATCHDOG ====================\n"
                    + $"Localization.SetupLanguage has run {loads} times (depth {LocalizationDepth}). Something keeps reloading the language files.\n"
                    + "Call stack:\n" + Environment.StackTrace + "\n"
                    + "===========================================================================");
            }
        }

        /// <summary>
        /// A finalizer also runs when SetupLanguage throws, so the depth is decremented either way.
        /// </summary>
        [HarmonyLib.HarmonyFinalizer]
        [HarmonyLib.HarmonyPatch(typeof(Localization), "SetupLanguage")]
        static void LocPost() { LocalizationDepth--; }
    }
}
