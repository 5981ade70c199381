using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using System.Collections.Generic;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// "Well Fed": with three foods active, a share of whatever movement speed penalty
    /// the worn gear causes is cancelled.
    ///
    /// Both GetEquipmentModifier and GetEquipmentModifierPlusSE are patched, so the
    /// eased value shows up in the movement speed and in the tooltip alike.
    ///
    /// Only penalties are touched, so items that raise movement speed are never made worse.
    /// </summary>
    public class WellFedModule : Module
    {
        internal static ModOption<float>? Percent;
        private static bool on;
        private static SE_Stats? se;
        private const string SeName = "HF_WellFed";
        private static float next;

        public override string Name => "WellFed";
        public override string DisplayName => "Well Fed";
        public override string Description => "With 3 active foods, part of your gear's movement speed penalty is cancelled";
        private static int Hash => SeName.GetStableHashCode();
        // vanilla Player.m_foods is private, so it is read through a cached FieldRef
        static readonly AccessTools.FieldRef<Player, List<Player.Food>> foods =
            AccessTools.FieldRefAccess<Player, List<Player.Food>>("m_foods");

        [HarmonyPatch]
        static class Patches
        {
            // --- the buff: three foods up means the effect is applied ---
            private static float tipPct = -1f; // the last applied tooltip value; rewrite the SE only on change
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "Update")]
            static void Tick(Player __instance)
            {
                // Only the local player is checked, and at most once per 0.2 s. The shared next
                // timer would be consumed by any other Player instance.
                if (!on || __instance != Player.m_localPlayer || Time.time < next) return;
                next = Time.time + 0.2f; // five checks a second is plenty for a third-slot food
                var sem = __instance.GetSEMan();
                if (sem == null) return;
                // set the icon once the item table is up
                if (se!.m_icon == null)
                {
                    // The icon is looked up lazily because the item table is not ready when the
                    // options are bound. If both prefabs are missing the icon stays null and the
                    // lookup is retried on the next tick.
                    var food = ObjectDB.instance?.GetItemPrefab("SerpentStew")?.GetComponent<ItemDrop>()?.m_itemData.GetIcon()
                               ?? ObjectDB.instance?.GetItemPrefab("CookedMeat")?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
                    se.m_icon = food;
                }
                // keep the tooltip in step with the configured percent
                if (tipPct != Percent!.Value)
                {
                    tipPct = Percent.Value;
                    se.m_tooltip = $"All three food slots are filled.\nYour gear's movement speed penalty is reduced by {Percent.Value:0}%.";
                }
                // Adding and removing happen only on a state change, so the effect is not re-added
                // every tick and the log shows one line per transition.
                bool fed = Fed(__instance), has = sem.HaveStatusEffect(Hash);
                if (fed && !has)
                {
                    // The effect is keyed by the stable hash of SeName. It must match the name
                    // given to the SE_Stats in BindOptions, or the lookup will find nothing.
                    sem.AddStatusEffect(Hash, false, 0, 0f, -1);
                    Plugin.Log.LogInfo("[WellFed] on (3 foods)");
                }
                else if (!fed && has)
                {
                    sem.RemoveStatusEffect(Hash, true);
                    Plugin.Log.LogInfo("[WellFed] off (a food ran out)");
                }
            }

            // --- the effect: ease a negative movement modifier while on ---
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "GetEquipmentModifier")]
            static void Move(Player __instance, int index, ref float __result)
            {
                // Only index 0 is eased. This postfix and the one on GetEquipmentModifierPlusSE
                // must use the same rule, or the movement speed and the tooltip will disagree.
                if (index == 0 && Active(__instance)) __result = Ease(__result, WellFedModule.Percent!.Value);
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "GetEquipmentModifierPlusSE")]
            static void MoveTip(Player __instance, int index, ref float __result)
            {
                if (index == 0 && Active(__instance)) __result = Ease(__result, WellFedModule.Percent!.Value);
            }
        }

        protected override void BindOptions()
        {
            Percent = Options.Bind(Name, "PenaltyReduction", 50f,
                "Percent of the gear movement-speed penalty cancelled while Well Fed", true, 0f, 100f);
            // The effect is created and registered when options are bound, before Tick runs. Tick
            // relies on se being non-null.
            se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = SeName;
            se.m_name = "Well Fed";
            se.m_tooltip = "All three food slots filled.\nGear movement penalty reduced.";
            se.m_ttl = 0f; // permanent; removed the moment a food runs out
            PieceKit.AddEffect(se);
        }

        protected override void OnEnable() => on = true;
        protected override void OnDisable()
        {
            on = false;
            Player p = Player.m_localPlayer;
            // The effect is stripped on disable because Tick no longer runs to remove it, and
            // Active also returns false while on is off.
            if (p != null) p.GetSEMan()?.RemoveStatusEffect(Hash, true);
        }

        // Eased value for one axis: a negative (penalty) value moves toward zero by
        // pct percent. Positive values (move-speed bonuses) are returned untouched.
        public static float Ease(float modifier, float pct)
        {
            // Zero and bonuses return unchanged, so a worn speed bonus is never reduced.
            if (modifier >= 0f) return modifier;
            // Clamping means a config value outside 0..100 can neither flip the sign of the
            // penalty nor make it larger.
            pct = Mathf.Clamp(pct, 0f, 100f);
            // A penalty of -0.2 with pct 50 becomes -0.1, and with pct 100 it becomes 0. The Min
            // keeps the result from ever crossing into a bonus.
            return Mathf.Min(0f, modifier * (1f - pct / 100f));
        }

        // Three active foods.
        internal static bool Fed(Player? p)
        {
            if (p == null) return false;
            var l = foods(p);
            // Fewer than three entries, or a missing list, counts as not fed.
            return l != null && l.Count >= 3;
        }

        /// <summary>
        /// Easing depends on the status effect being present, not on Fed, so the buff and the speed
        /// change always appear and disappear together.
        /// </summary>
        private static bool Active(Player p) =>
            on && p != null && p.GetSEMan() is { } sem && sem.HaveStatusEffect(Hash);
    }
}
