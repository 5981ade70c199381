using System;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Stagger as a resource rather than a vanishing act.
    ///
    /// Takes the combat difficulty's damage factor back out of stagger buildup (only ever slowing it),
    /// shares a creature's stagger fill with every player, and adds a stagger bar under stamina in the
    /// Ixrilio frame.
    /// </summary>
    public class StaggerModule : Module
    {
        public override string Name => "Stagger";
        public override string DisplayName => "Stagger";
        public override string Description =>
            "Stagger that doesn't punish a harder combat difficulty twice, and a stagger bar under your "
            + "stamina";

        /// <summary>
        /// Each option lives in a static field so the patches and the frame code can read it
        /// without a module instance.
        /// </summary>
        internal static ModOption<float> Compensation;
        internal static ModOption<float> Scale;
        internal static ModOption<float> EnemyCompensation;
        internal static ModOption<float> RedAt;
        internal static ModOption<float> FadeSeconds;
        internal static ModOption<bool> ShowBar;
        internal static ModOption<bool> HideVanillaBar;
        internal static ModOption<bool> EnemyBars;
        internal static ModOption<bool> ShareEnemyStagger;

        // The ZDO keys a creature's stagger fill and the time it was set are saved under, so every
        // player's target frame can prorate it at their own rate.
        internal const string ZStg = "HF_stg", ZStgT = "HF_stgT";

        protected override void BindOptions()
        {
            Compensation = Options.Bind(
                Name, "StaggerCompensation", 1.0f,
                "How much of the combat difficulty's enemy-damage factor is taken back out of the "
                + "stagger you take (1 = same hits to stagger as Normal on Hard and Very Hard, 0 = "
                + "vanilla). It only ever slows stagger buildup: Easy and Very Easy stay vanilla. Damage "
                + "is unchanged",
                true, 0f, 1f);
            DefaultMigration.Apply(Compensation, 0.5f, "stagger restore 2026-11-01", "Bal20261101Stagger");
            Scale = Options.Bind(
                Name, "StaggerScale", 1.0f,
                "Multiplier on stagger you take from creatures, after compensation (1 = vanilla Normal)",
                true, 0.5f, 2f);
            EnemyCompensation = Options.Bind(
                Name, "EnemyStaggerCompensation", 0.0f,
                "The same for creatures: how much of the difficulty's player-damage factor is taken back "
                + "out of the stagger they take (0 = vanilla; only ever slows their stagger buildup)",
                true, 0f, 1f);

            ShowBar = Options.Bind(
                Name, "ShowStaggerBar", true,
                "Show your stagger bar under stamina in the Ixrilio player frame",
                false);
            RedAt = Options.Bind(
                Name, "StaggerBarRedAt", 0.75f,
                "Bar fill at which it turns fully red (gold → orange → red)",
                false, 0.1f, 1f);
            FadeSeconds = Options.Bind(
                Name, "StaggerBarFadeSeconds", 1.0f,
                "Seconds the bar takes to fade out once stagger is gone",
                false, 0f, 5f);
            HideVanillaBar = Options.Bind(
                Name, "HideVanillaStaggerBar", true,
                "Hide the game's own stagger bar while the Ixrilio one is showing",
                false);
            EnemyBars = Options.Bind(
                Name, "EnemyStaggerBars", false,
                "Show a stagger bar in the target frame",
                false);
            ShareEnemyStagger = Options.Bind(
                Name, "ShareEnemyStagger", true,
                "The game running a creature saves its stagger fill on it at each stagger hit (two small "
                + "values), so every player's enemy stagger bar shows it, not only that game's. Look only",
                true);
        }

        private static bool on;
        protected override void OnEnable() { on = true; }
        protected override void OnDisable() { on = false; }

        /// <summary>
        /// Stays false until the options are bound and ShowBar exists.
        /// </summary>
        internal static bool BarOn => on && ShowBar != null && ShowBar.Value;
        // Flash at a stagger hit, for a moment.
        private static float flashAt = -100f;
        /// <summary>
        /// Runs from 0.35 at the flash down to 0 over 0.35 seconds. flashAt starts at -100, so
        /// there is no flash at startup. Example: 0.1 s after a flash this gives 0.25.
        /// </summary>
        internal static float FlashLeft => Mathf.Max(0f, 0.35f - (Time.time - flashAt));

        // The frame the Ixrilio bar was last drawn in.
        internal static int BarDrawnFrame = -10;

        // The time the bar last had stagger in it, which the fade is measured from.
        private static float emptySince;

        private static Ctx cur;

        internal static void BarState(Character c, out float pct, out Color col, out float alpha)
        {
            pct = c != null ? c.GetStaggerPercentage() : 0f;
            // The fade is timed from the last frame with a fill above 0.0001, so the bar stays
            // fully shown while any stagger remains.
            if (pct > 0.0001f) emptySince = Time.time;
            alpha = Ixrilio.Core.AuditRules.StaggerAlpha(pct, Time.time - emptySince, FadeSeconds.Value);
            var (r, g, b) = Ixrilio.Core.AuditRules.StaggerColour(pct, RedAt.Value);
            col = new Color(r, g, b);
            float flash = FlashLeft;
            // Maps the flash left to a 0..1 blend towards white. Example: 0.25 left gives 0.25 /
            // 0.35 ≈ 0.71 of the way to white.
            if (flash > 0f) col = Color.Lerp(col, Color.white, flash / 0.35f);
        }

        // A creature's stagger fill for the frame that targets it: its own value on the owner,
        // otherwise the fill its owner saved at the last stagger hit, prorated to now.
        internal static float EnemyStagger(Character c)
        {
            if (c == null) return 0f;
            // The owner holds the live value; every other game reads what the owner saved on the
            // ZDO.
            if (c.IsOwner()) return c.GetStaggerPercentage();
            try
            {
                var nv = c.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || ZNet.instance == null) return 0f;
                ZDO z = nv.GetZDO();
                float fill = z.GetFloat(ZStg, 0f);
                // With no saved value, or a zero one, this returns 0 without prorating.
                if (fill <= 0f) return 0f;
                // The time is saved as whole milliseconds, so dividing by 1000.0 gives seconds on
                // the same network clock that GetTimeSeconds reads.
                return Ixrilio.Core.AuditRules.StaggerNow(fill, z.GetLong(ZStgT, 0L) / 1000.0,
                    ZNet.instance.GetTimeSeconds());
            }
            catch (Exception e) { Ixrilio.Core.Diag.Quiet("StaggerModule.EnemyStagger", e); return 0f; }
        }

        // The factor on stagger buildup for a hit on target by attacker: players hit by creatures use
        // the compensation and scale, creatures use the enemy compensation.
        internal static float FactorFor(Character target, Character attacker)
        {
            if (!on || target == null) return 1f;
            if (target.IsPlayer())
            {
                // Hits from other players, and hits with no known attacker, keep vanilla buildup.
                if (attacker == null || attacker.IsPlayer()) return 1f;
                return Ixrilio.Core.AuditRules.StaggerFactor(Game.m_enemyDamageRate, Compensation.Value, Scale.Value);
            }
            // Written as a negated comparison so that a NaN value also falls back to 1.
            if (!(EnemyCompensation.Value > 0f)) return 1f;
            return Ixrilio.Core.AuditRules.EnemyStaggerFactor(Game.m_playerDamageRate, EnemyCompensation.Value);
        }

        private struct Ctx
        {
            public Character target;
            public float factor;
        }

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            private static void DamagePre(Character __instance, HitData hit, out Ctx __state)
            {
                // The previous context goes into __state first, so a nested RPC_Damage gets back
                // the outer hit's context when it ends.
                __state = cur;
                // If the factor can't be worked out, the context still names this target with
                // factor 1, so the hit is left unscaled rather than using a stale factor.
                try
                {
                    var attacker = hit != null ? hit.GetAttacker() : null;
                    cur = new Ctx
                    {
                        target = __instance,
                        factor = FactorFor(__instance, attacker),
                    };
                }
                catch (Exception e) { Diag.Quiet("Stagger.DamagePre", e); cur = new Ctx { target = __instance, factor = 1f }; }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            private static void DamageEnd(Ctx __state) { cur = __state; }

            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            private static Exception DamageFail(Exception __exception, Ctx __state)
            {
                // The finalizer also runs when RPC_Damage throws, and the postfix then doesn't.
                // Returning the exception passes it on unchanged.
                if (__exception != null) cur = __state;
                return __exception;
            }

            // Scales the stagger buildup of the hit being handled, for its target only.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
            private static void AddPre(Character __instance, ref float damage)
            {
                // Only the character whose RPC_Damage is running is scaled. Stagger added to
                // anyone else meanwhile is left alone, as are factor 1 and non-positive damage.
                if (cur.target != null && cur.target == __instance
                    && cur.factor != 1f && damage > 0f)
                    damage *= cur.factor;
            }

            // Shared enemy stagger: the game running the creature saves its fill and the time at each
            // stagger hit, so every player's target frame can show it.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
            private static void AddPost(Character __instance)
            {
                try
                {
                    if (ShareEnemyStagger == null || !ShareEnemyStagger.Value
                        || __instance == null || __instance.IsPlayer() || ZNet.instance == null) return;
                    var nv = __instance.GetComponent<ZNetView>();
                    // Only the owner writes the values, so each creature has a single writer.
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                    ZDO z = nv.GetZDO();
                    // Rounded to two decimals, for example 0.4567 becomes 0.46.
                    float fill = Mathf.Round(__instance.GetStaggerPercentage() * 100f) / 100f;
                    z.Set(ZStg, fill);
                    // Seconds are stored as whole milliseconds in a long, for example 1234.5678 s
                    // becomes 1234567.
                    z.Set(ZStgT, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
                }
                catch (Exception e) { Diag.Quiet("StaggerModule.AddPost", e); }
            }

            // The game's own flash on a stagger hit also flashes the Ixrilio bar.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(global::Hud), "StaggerBarFlash")]
            private static void Flash() { flashAt = Time.time; }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(global::Hud), "UpdateStagger")]
            private static void HideVanilla(global::Hud __instance)
            {
                // The vanilla bar is hidden only if the Ixrilio bar was drawn within the last
                // 3 frames. Once it stops being drawn, the game's own bar comes back.
                if (!BarOn || !HideVanillaBar.Value
                    || Time.frameCount - BarDrawnFrame > 3
                    || __instance == null || __instance.m_staggerAnimator == null) return;
                // Only while the Ixrilio bar was drawn in the last few frames.
                __instance.m_staggerAnimator.SetBool("Visible", false);
            }
        }
    }
}
