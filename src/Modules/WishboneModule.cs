using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// The Wishbone pings when it detects treasure. The ping is loud and goes off
    /// constantly while following it. This scales the treasure ping's audio down (or
    /// off) without touching the detection itself. A flag that is set only while
    /// SE_Finder.UpdateStatusEffect runs keeps the volume change in EffectList.Create
    /// to that ping alone.
    /// </summary>
    public class WishboneModule : Module
    {
        private static ModOption<float>? Volume;
        private static bool inFinder, active;
        public override string Name => "Wishbone";
        public override string DisplayName => "Quiet Wishbone";
        public override string Description => "Turn the Wishbone's treasure ping down or off (the visual pulse stays)";

        [HarmonyPatch]
        static class Patches
        {
            /// <summary>
            /// The prefix sets the flag and the finalizer clears it. A finalizer runs even if
            /// UpdateStatusEffect throws, so the flag cannot stay stuck on and mute unrelated
            /// effects.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(SE_Finder), "UpdateStatusEffect")]
            static void Pre() { inFinder = true; }
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(SE_Finder), "UpdateStatusEffect")]
            static void Post() { inFinder = false; }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(EffectList), "Create")]
            static void Quiet(GameObject[]? __result)
            {
                // EffectList.Create is used by every effect in the game. Outside
                // SE_Finder.UpdateStatusEffect the flag is false, so other sounds are left alone.
                if (!inFinder || !active || __result == null) return;
                float v = WishboneModule.Volume!.Value;
                foreach (GameObject o in __result)
                {
                    if (o == null) continue;
                    foreach (ZSFX z in o.GetComponentsInChildren<ZSFX>(true)) z.SetVolumeModifier(v);
                    // At volume 0 the AudioSources are also muted, as the modifier alone might not
                    // fully silence them. Only audio is touched, so the visual pulse and detection
                    // keep running.
                    if (v <= 0f) foreach (AudioSource a in o.GetComponentsInChildren<AudioSource>(true)) a.mute = true;
                }
            }
        }

        protected override void BindOptions()
        {
            Volume = Options.Bind(Name, "WishboneVolume", 0f,
                "Volume of the Wishbone's treasure ping (0 = silent, 1 = vanilla). The visual pulse and detection are unchanged",
                false, 0f, 1f);
        }
        protected override void OnEnable() => active = true;
        protected override void OnDisable() => active = false;
    }
}
