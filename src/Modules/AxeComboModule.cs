/*
 * Lets player axe combos go on through tree hits and rescales the combo finisher against trees and
 * logs. A postfix on Attack.Start clears the tree bit from the reset-on-hit mask of axe attacks
 * that players start successfully. Prefixes on TreeBase.Damage and TreeLog.Damage pass each hit to
 * Adjust, which changes damage only on the last level of the attacker's current chain.
 */
using HarmonyLib;
using UnityEngine;
using Ixrilio.Core;

namespace Ixrilio.Modules
{
    public class AxeComboModule : Module
    {
        public override string Name => "AxeCombo";
        public override string DisplayName => "Woodcleaver";
        public override string Description => "Keep the axe combo going when chopping trees";

        static ModOption<float> FinisherMult;
        static readonly AccessTools.FieldRef<Humanoid, Attack> currentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        static readonly AccessTools.FieldRef<Attack, int> chainLevel =
            AccessTools.FieldRefAccess<Attack, int>("m_currentAttackCainLevel");
        static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> weapon =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

        protected override void BindOptions()
        {
            FinisherMult = Options.Bind(Name, "TreeFinisherDamageMult", 1.0f,
                "Combo-finisher damage multiplier against trees (vanilla finisher on creatures is 2x)", true,
                (float?)1f, (float?)2f);
        }

        [HarmonyPatch]
        static class Patches
        {
            // Hits on trees no longer reset the chain of an axe attack.
            [HarmonyPostfix, HarmonyPatch(typeof(Attack), "Start")]
            static void AllowTreeChain(Attack __instance, Humanoid character, bool __result)
            {
                if (!__result || !character.IsPlayer()) return;
                var w = weapon(__instance);
                if (w == null || w.m_shared.m_skillType != Skills.SkillType.Axes) return;
                // Only the Tree flag is removed, so hits on other destructible types still reset
                // the chain.
                __instance.m_resetChainIfHit &= ~DestructibleType.Tree;
            }

            // The finisher hit of an axe chain against trees and logs deals the
            // configured multiplier instead of the chain's damage multiplier.
            [HarmonyPrefix, HarmonyPatch(typeof(TreeBase), "Damage")]
            static void TreeBaseFinisher(HitData hit) { Adjust(hit); }

            [HarmonyPrefix, HarmonyPatch(typeof(TreeLog), "Damage")]
            static void TreeLogFinisher(HitData hit) { Adjust(hit); }

            static void Adjust(HitData hit)
            {
                if (hit == null || hit.m_skill != Skills.SkillType.Axes) return;
                var attacker = hit.GetAttacker() as Humanoid;
                Attack a = attacker ? currentAttack(attacker) : null;
                // The finisher is the last chain level, at index levels minus 1; a single-level
                // attack has no finisher.
                if (a == null || a.m_attackChainLevels <= 1 || chainLevel(a) != a.m_attackChainLevels - 1) return;
                float m = a.m_lastChainDamageMultiplier;
                // Scaling by FinisherMult / m swaps the chain multiplier m for the configured one.
                // With m = 2 and the default of 1 this is Modify(0.5), while a setting of 2 gives
                // Modify(1); an m of 1 or less leaves the hit unchanged.
                if (m > 1f) hit.m_damage.Modify(FinisherMult.Value / m);
            }
        }
    }
}
