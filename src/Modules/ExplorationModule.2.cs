/*
 * Enlarges the minimap reveal radius with separate multipliers for the local player on a ship and
 * on foot. Harmony patches mark the span of Minimap.UpdateExplore, and a prefix on
 * Explore(Vector3, float) scales the radius only within that span, so other Explore calls keep
 * their radius.
 */
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    public class ExplorationModule : Module
    {
        public override string Name => "Exploration";
        public override string DisplayName => "Wayfinder";
        public override string Description => "Bigger map reveal radius at sea";

        private static ModOption<float> ShipMult;
        private static ModOption<float> FootMult;

        protected override void BindOptions()
        {
            ShipMult = Options.Bind<float>(Name, "ShipRevealMult", 1.5f, "Map reveal radius multiplier while on a ship", clientAllowed: true, min: 1f, max: 3f);
            FootMult = Options.Bind<float>(Name, "FootRevealMult", 1.0f, "Map reveal radius multiplier on foot", clientAllowed: true, min: 1f, max: 2f);
        }

        [HarmonyPatch]
        private static class Patches
        {
            /// <summary>
            /// Set by the UpdateExplore prefix and cleared by its finalizer, which runs even if the
            /// method throws.
            /// </summary>
            private static bool inUpdate;

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
            private static void Enter()
            {
                inUpdate = true;
            }

            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Minimap), "UpdateExplore")]
            private static void Exit()
            {
                inUpdate = false;
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Minimap), "Explore", new System.Type[] { typeof(Vector3), typeof(float) })]
            private static void Radius(ref float radius)
            {
                Player player = Player.m_localPlayer;
                // Calls from outside UpdateExplore, or with no local player, keep their radius.
                if (!inUpdate || player == null)
                {
                    return;
                }

                // With the defaults, a radius of 100 becomes 150 on a ship and stays 100 on foot.
                radius *= Ship.GetLocalShip() != null ? ShipMult.Value : FootMult.Value;
            }
        }
    }
}
