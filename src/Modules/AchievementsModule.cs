/*
 * Lets Steam achievements count in a modded game through a Harmony postfix on
 * Achievements.IsCheatedAtAll. A false result is left alone, and a true result in a modded game is
 * worked out again from the cheat signals only, so the modded flag by itself no longer blocks.
 */
using HarmonyLib;
using Ixrilio.Core;

namespace Ixrilio.Modules
{
    public class AchievementsModule : Module
    {
        public override string Name { get { return "Achievements"; } }
        public override string DisplayName { get { return "Saga Keeper"; } }
        public override string Description { get { return "Allow Steam achievements in a modded game (cheats still block them)"; } }

        protected override void BindOptions() { }

        // Valheim refuses Steam achievements whenever Game.isModded. Only lift that one
        // condition - real cheat flags and the game's use-cheats checkbox still block.
        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(Achievements), nameof(Achievements.IsCheatedAtAll))]
            private static void IgnoreModded(ref bool __result)
            {
                if (!__result || !Game.isModded) return;

                // The null checks let this run before a game or local player exists; a missing one
                // counts as not cheated.
                bool usedCheats = Game.instance != null && Game.instance.GetPlayerProfile().m_usedCheats;
                bool cheatedItem = Player.m_localPlayer != null && Player.m_localPlayer.GetInventory().AnyCheatedItem();
                __result = usedCheats || cheatedItem || Achievements.IsWorldCheated();
            }
        }
    }
}
