using Ixrilio.Core;
using Ixrilio.UI;
using HarmonyLib;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Death: two server-synced toggles —
    /// 1. NoSkillLossOnDeath — Skills.OnDeath is skipped, so no skill is
    ///    lowered and no message about it is shown.
    /// 2. KeepItemsOnDeath — Player.CreateTombStone is skipped: no tombstone,
    ///    the player keeps everything carried (equipment and inventory).
    /// </summary>
    public class DeathPenaltyModule : Module
    {
        public override string Name => "DeathPenalty";
        public override string DisplayName => "Death";
        public override string Description =>
            "Death settings: keep your skills, gear and inventory when you die";

        private static ModOption<bool> NoSkillLoss;
        private static ModOption<bool> KeepItems;

        protected override void BindOptions()
        {
            // The trailing true passes the same flag as DayNight's options, unlike Comforts'
            // client-only options that pass false.
            KeepItems = Options.Bind(Name, "KeepItemsOnDeath", false,
                "No tombstone: you respawn with all equipment and inventory (the Wanderer's Pack always keeps its contents)",
                true);
            // The default moved to true: the migration applies it once;
            // after that the configured value wins.
            DefaultMigration.Apply(KeepItems, true, "b28a audit");

            NoSkillLoss = Options.Bind(Name, "NoSkillLossOnDeath", false,
                "Skills lose exactly 0 on death and the 'skills lowered' message is not shown",
                true);
            DefaultMigration.Apply(NoSkillLoss, true, "b28a audit");
        }

        [HarmonyPatch]
        private static class Patches
        {
            /// <summary>
            /// Returning false skips Skills.OnDeath entirely, so skills stay as they were and its
            /// message never appears.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(Skills), "OnDeath")]
            static bool OnDeath()
            {
                return !NoSkillLoss.Value;
            }

            /// <summary>Skips the tombstone, so the items stay with the player.</summary>
            [HarmonyPrefix, HarmonyPatch(typeof(Player), "CreateTombStone")]
            static bool NoGrave()
            {
                return !KeepItems.Value;
            }
        }
    }
}
