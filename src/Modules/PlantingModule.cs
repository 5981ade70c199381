/*
 * Lets crops grow outside their native biome and scales how long they take to grow. One postfix
 * runs Plant.UpdateHealth again with every biome bit set whenever it reports WrongBiome. Another
 * postfix multiplies GetGrowTime by the global multiplier, and also by the foreign multiplier for
 * plants outside their biome. A per-instance cache remembers whether each plant is outside its
 * biome.
 */
using System.Collections.Generic;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    // Bypass Plant.UpdateHealth's biome gate so crops grow anywhere.
    public class PlantingModule : Module
    {
        public override string Name { get { return "Planting"; } }
        public override string DisplayName { get { return "Greenhand"; } }
        public override string Description { get { return "Grow crops outside their native biome (slower)"; } }

        /// <summary>
        /// Reads the private m_status field that UpdateHealth sets, which the Biome postfix checks.
        /// </summary>
        private static readonly AccessTools.FieldRef<Plant, Plant.Status> status = AccessTools.FieldRefAccess<Plant, Plant.Status>("m_status");
        private static readonly Dictionary<int, bool> foreign = new Dictionary<int, bool>();

        private static ModOption<bool> AnyBiome;
        private static ModOption<float> ForeignGrowMult, GrowMult;

        protected override void BindOptions()
        {
            AnyBiome = Options.Bind(Name, "AllowAnyBiome", true, "Plants may grow outside their native biome", true);
            ForeignGrowMult = Options.Bind(Name, "ForeignBiomeGrowTimeMult", 2f, "Growth-time multiplier when outside the native biome", true, min: 1f, max: 5f);
            GrowMult = Options.Bind(Name, "GrowTimeMult", 1f, "Global growth-time multiplier", true, min: 0.5f, max: 3f);
        }

        private static bool Foreign(Plant p)
        {
            var key = p.GetInstanceID();
            if (foreign.TryGetValue(key, out var cached)) return cached;
            // The cache is emptied all at once past 50000 entries. Entries are keyed by Unity
            // instance ID and are never removed otherwise.
            if (foreign.Count > 50000) foreign.Clear();
            var biome = Heightmap.FindBiome(p.transform.position);
            // A position with no biome counts as foreign and is not cached, so it is looked up
            // again on the next call.
            if (biome == Heightmap.Biome.None) return true;
            // Foreign when the position's biome shares no bit with the plant's allowed biome
            // flags. For example, a Meadows-only plant standing in Swamp gives 0.
            return foreign[key] = (biome & p.m_biome) == 0;
        }

        [HarmonyPatch]
        private static class Patches
        {
            // When UpdateHealth flags the plant for the wrong biome, run it again with
            // every biome allowed, then restore the plant's native biome.
            [HarmonyPostfix, HarmonyPatch(typeof(Plant), nameof(Plant.UpdateHealth))]
            private static void Biome(Plant __instance, double timeSincePlanted)
            {
                if (!AnyBiome.Value || status(__instance) != Plant.Status.WrongBiome) return;
                var home = __instance.m_biome;
                // int.MaxValue sets every biome bit for the rerun. The finally block puts the
                // native mask back even if the rerun throws, and Foreign relies on that mask.
                __instance.m_biome = (Heightmap.Biome)int.MaxValue;
                try { __instance.UpdateHealth(timeSincePlanted); }
                finally { __instance.m_biome = home; }
            }

            [HarmonyPostfix, HarmonyPatch(typeof(Plant), nameof(Plant.GetGrowTime))]
            private static void Time(Plant __instance, ref float __result)
            {
                // Example: a base of 100 s with GrowTimeMult 1.5 gives 150 s in the native biome,
                // and 300 s outside it with ForeignBiomeGrowTimeMult 2.
                __result *= GrowMult.Value;
                if (AnyBiome.Value && Foreign(__instance)) __result *= ForeignGrowMult.Value;
            }
        }
    }
}
