/*
 * Turns off two startup sequences through Harmony postfixes, each gated by its own config option.
 * Clearing the menu animator's FirstStartup flag after the startup screen's Start skips the logos.
 * The new-character intro is skipped from Game.Start when the game reports it is in the intro.
 * SkipLogosNow gives other code one null-safe check for whether logo skipping is active.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;

namespace Ixrilio.Modules
{
    // Skips the startup logo sequence and/or the new-character intro text + Valkyrie flight.
    public class SkipIntroModule : Module
    {
        static ModOption<bool> Logos;
        static ModOption<bool> NewCharIntro;

        public override string Name => "SkipIntro";
        public override string DisplayName => "Swift Start";
        public override string Description => "Skip the startup logos and the new-character intro";

        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed module; it stays
        /// null until one exists.
        /// </summary>
        static SkipIntroModule instance;
        public SkipIntroModule() { instance = this; }

        /// <summary>
        /// Every link is null-checked, so this reads false rather than throwing before the module
        /// is constructed or its options are bound.
        /// </summary>
        internal static bool SkipLogosNow => instance != null && instance.Enabled != null && instance.Enabled.Value && Logos != null && Logos.Value;

        protected override void BindOptions()
        {
            Logos = Options.Bind(Name, "SkipLogos", true, "Skip the startup logo sequence");
            NewCharIntro = Options.Bind(Name, "SkipNewCharacterIntro", false, "Skip the intro text/cinematic and Valkyrie ride on a character's first spawn");
        }

        [HarmonyPatch]
        static class Patches
        {
            // Logo sequence: the menu animator plays it while FirstStartup is set; clear it to skip the logos.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(FejdStartup), "Start")]
            static void NoLogos(FejdStartup __instance)
            {
                // Reads only the option, not the module's enabled state.
                if (Logos.Value && __instance.m_menuAnimator != null)
                    __instance.m_menuAnimator.SetBool("FirstStartup", false);
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Game), "Start")]
            static void NoIntro(Game __instance)
            {
                // SkipIntro is called only when InIntro(true) reports an intro; otherwise the game
                // starts normally.
                if (NewCharIntro.Value && __instance.InIntro(true))
                    __instance.SkipIntro();
            }
        }
    }
}
