/*
 * Turns some Black Forest results of the world generator's biome lookup into Meadows far from the
 * map centre, through a Harmony postfix on GetBiome. OnEnable and OnDisable only flip a static
 * flag that the postfix reads. The postfix also needs a private noise offset, read through a field
 * accessor that is built once when the class loads.
 */
using System;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    // Opt-in world gen module: Meadows can appear far from spawn. Changes terrain in
    // existing worlds; off by default, and turning it off restores nothing.
    public class MeadowsAnywhereModule : Module
    {
        /// <summary>
        /// on mirrors the module's enabled state; broken latches on the first exception and keeps
        /// the postfix idle for the rest of the session.
        /// </summary>
        private static bool on, broken;

        public override string Name => "MeadowsAnywhere";
        public override string DisplayName => "Meadows Anywhere";
        public override string Description => "World gen: Meadows can appear far from spawn (changes terrain in existing worlds)";
        public override bool DefaultEnabled => false;

        /// <summary>
        /// Returns null when the field lookup throws, so the postfix skips all work instead of
        /// failing on every biome query.
        /// </summary>
        static AccessTools.FieldRef<WorldGenerator, float> Off()
        {
            try { return AccessTools.FieldRefAccess<WorldGenerator, float>("m_offset2"); }
            catch { return null; }
        }
        private static readonly AccessTools.FieldRef<WorldGenerator, float> offset2 = Off();

        protected override void BindOptions() { }

        protected override void OnEnable() { on = true; }
        protected override void OnDisable() { on = false; }

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetBiome), new Type[] { typeof(float), typeof(float), typeof(float), typeof(bool) })]
            static void Post(WorldGenerator __instance, float wx, float wy, bool __runOriginal, ref Heightmap.Biome __result)
            {
                // __runOriginal is false when a prefix skipped the game's method, and then the
                // result is left as that prefix set it; only Black Forest results are ever
                // changed.
                if (!on || broken || !__runOriginal || __result != Heightmap.Biome.BlackForest || offset2 == null)
                    return;
                try
                {
                    var w = __instance.m_world;
                    // The main menu's background world keeps its vanilla biomes.
                    if (w == null || w.m_menu)
                        return;
                    float d = DUtils.Length(wx, wy);
                    float da = (float)(WorldGenerator.WorldAngle(wx, wy) * 100.0);
                    // Points inside the 5000 plus angle-term radius keep Black Forest.
                    if (d <= 5000f + da)
                        return;
                    float off = offset2(__instance);
                    // Beyond that radius a point stays Black Forest only where the offset noise
                    // exceeds 0.4 and it lies under 6000 from the centre. With an angle term of 0,
                    // a point at 5500 with noise 0.5 stays Black Forest, while a point at 7000
                    // becomes Meadows whatever the noise.
                    if (DUtils.PerlinNoise((off + wx) * 0.001f, (off + wy) * 0.001f) > 0.4f
                        && d > 600f + da && d < 6000f)
                        return;
                    __result = Heightmap.Biome.Meadows;
                }
                catch (Exception ex)
                {
                    // Disables the patch for the session so a failing lookup does not throw and
                    // log on every biome query.
                    broken = true;
                    Plugin.Log.LogWarning($"[MeadowsAnywhere] off after error: {ex.Message}");
                }
            }
        }
    }
}
