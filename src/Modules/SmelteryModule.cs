/*
 * Changes smelter behaviour in three independent ways, each behind an option and the module's on
 * flag. ApplyOres injects copies of other coal-burning smelters' ore conversions into the blast
 * furnace prefab, tracking them so they can be removed again. BoostFor turns surplus fuel into a
 * speed factor. That factor is shared by the hover timer text and by the owner-side prefix on
 * UpdateSmelter, which adds boosted time to the accumulated time stored in the ZDO and burns the
 * matching coal. The hover postfixes append remaining-time text through TimerText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    public class SmelteryModule : Module
    {
        // Private Smelter members, reached through reflection
        static readonly AccessTools.FieldRef<Smelter, ZNetView> nviewF =
            AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");
        /// <summary>
        /// Delegates bound once to private Smelter methods; the field above reads the station's
        /// network view the same way.
        /// </summary>
        static readonly Func<Smelter, int> queueSize =
            AccessTools.MethodDelegate<Func<Smelter, int>>(AccessTools.Method(typeof(Smelter), "GetQueueSize"));
        static readonly Func<Smelter, float> getFuel =
            AccessTools.MethodDelegate<Func<Smelter, float>>(AccessTools.Method(typeof(Smelter), "GetFuel"));
        static readonly Action<Smelter, float> setFuel =
            AccessTools.MethodDelegate<Action<Smelter, float>>(AccessTools.Method(typeof(Smelter), "SetFuel"));
        static readonly Func<Smelter, float> bakeTimer =
            AccessTools.MethodDelegate<Func<Smelter, float>>(AccessTools.Method(typeof(Smelter), "GetBakeTimer"));

        static ModOption<bool> AllOres;
        static ModOption<bool> Boost;
        static ModOption<bool> Timers;
        static ModOption<float> BoostMax;
        static bool on;
        /// <summary>
        /// Holds exactly the conversions this module injected, so they can be taken out again
        /// without touching the prefab's own entries.
        /// </summary>
        static readonly List<Smelter.ItemConversion> added = new List<Smelter.ItemConversion>();
        /// <summary>
        /// The prefab component that added belongs to; a different component (new scene) means the
        /// old list is discarded instead of removed from it.
        /// </summary>
        static Smelter furnace;

        public override string Name => "Smeltery";
        public override string DisplayName => "Smeltery";
        public override string Description => "Smelter timers on hover, blast furnace smelts all ores, optional coal boost";

        protected override void BindOptions()
        {
            KilnGuard.Bind();
            Timers = Options.Bind(Name, "HoverTimers", true, "Hovering a smelter, blast furnace or kiln shows time left for the current item and for the whole queue");
            AllOres = Options.Bind(Name, "BlastFurnaceAllOres", true, "The blast furnace also smelts every ore the smelter takes (copper, tin, iron, silver, scrap, ores from other mods). Same outputs; uses the blast furnace's own time per item", true);
            Boost = Options.Bind(Name, "CoalBoost", false, "Coal loaded beyond what the queued ore needs speeds smelting up (to CoalBoostMax). The extra speed burns extra coal", true);
            BoostMax = Options.Bind(Name, "CoalBoostMax", 2f, "Highest coal-boost speed (1 = no boost, 2 = twice as fast)", true, 1f, 2f);
            // Re-runs the copy whenever the option toggles, adding or stripping the ores at once.
            AllOres.Changed += _ => ApplyOres();
        }

        /// <summary>
        /// on is set before ApplyOres because ApplyOres reads it to decide whether to add or only
        /// remove.
        /// </summary>
        protected override void OnEnable() { on = true; ApplyOres(); }
        protected override void OnDisable() { on = false; ApplyOres(); }

        // ---- blast furnace all ores -----------------------------------------------------------
        // Copies the conversions of every other smelter that burns the same fuel (coal) into the blast furnace.
        // Idempotent; runs on scene load, on config change and on enable/disable.
        static void ApplyOres()
        {
            try
            {
                // Before the scene exists there is no prefab to edit; the ZNetScene.Awake postfix
                // calls again later.
                if (ZNetScene.instance == null) return;
                var furnaceGo = ZNetScene.instance.GetPrefab("blastfurnace");
                Smelter s = furnaceGo != null ? furnaceGo.GetComponent<Smelter>() : null;
                if (s == null) return;
                if (furnace != s)
                {
                    furnace = s;
                    added.Clear();
                }
                // Removing the previous additions first is what makes repeated calls idempotent
                // instead of duplicating entries.
                foreach (var c in added) s.m_conversion.Remove(c);
                added.Clear();
                // When disabled, the furnace is left with only its own conversions.
                if (!on || !AllOres.Value) return;
                // Falls back to the name "Coal" if the furnace prefab has no fuel item.
                string fuelName = s.m_fuelItem != null ? s.m_fuelItem.name : "Coal";
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    var other = prefab != null ? prefab.GetComponent<Smelter>() : null;
                    // Only other smelters whose fuel has the same name are sources, so stations
                    // burning something else contribute nothing.
                    if (other == null || other == s || other.m_fuelItem == null || other.m_fuelItem.name != fuelName) continue;
                    foreach (var c in other.m_conversion)
                    {
                        if (c?.m_from == null || c.m_to == null) continue;
                        // Matches by input name against the current list, which includes both the
                        // furnace's own inputs and ones copied earlier in this loop, so the first
                        // smelter in prefab order wins for a shared ore.
                        if (s.m_conversion.Any(x => x.m_from != null && x.m_from.name == c.m_from.name)) continue;
                        // A fresh conversion object, so removing it later cannot affect the source
                        // smelter's list.
                        var n = new Smelter.ItemConversion { m_from = c.m_from, m_to = c.m_to };
                        s.m_conversion.Add(n);
                        added.Add(n);
                    }
                }
                // If an exception stops the loop midway, added still holds what was inserted, so
                // the next call can remove it.
                Plugin.Log.LogInfo($"[Smeltery] blast furnace now also takes {added.Count} ore(s): {string.Join(", ", added.Select(a => a.m_from.name))}");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Smeltery] ore copy failed: {e.Message}"); }
        }

        // ---- coal boost -----------------------------------------------------------------------
        // Extra speed (factor > 1) if there is more fuel loaded than the queue needs.
        public static float BoostFor(float fuel, int queue, int fuelPerProduct, float max)
        {
            // An empty queue, a non-positive fuel cost or a cap of 1 or less all mean no boost.
            if (queue <= 0 || fuelPerProduct <= 0 || max <= 1.0f) return 1.0f;
            float need = queue * fuelPerProduct;
            float extra = fuel - need;
            // fuel 13, queue 5, 2 per item: need 10, extra 3, factor 1.3. With fuel 30 the extra
            // is 20, giving 3, which is capped to max.
            return extra <= 0 ? 1.0f : Mathf.Min(max, 1.0f + extra / need);
        }

        internal static float Speed(Smelter s)
        {
            // A windmill-driven station's speed is its power output; other stations start at 1.
            float baseF = s.m_windmill ? s.m_windmill.GetPowerOutput() : 1.0f;
            if (!on || !Boost.Value || s.m_maxFuel <= 0) return baseF;
            // Callers clamp the cap to 2 again even though the option's range already ends there.
            return baseF * BoostFor(getFuel(s), queueSize(s), s.m_fuelPerProduct, Mathf.Min(2f, BoostMax.Value));
        }

        // ---- hover text: timers ---------------------------------------------------------------
        static string Clock(float sec)
        {
            // Negative, infinite or NaN durations show as "--".
            if (sec < 0 || float.IsInfinity(sec) || float.IsNaN(sec)) return "--";
            // Rounds up so a sub-second remainder still reads as one second: 3725.2 becomes
            // 1:02:06, 75.3 becomes 1:16.
            var t = TimeSpan.FromSeconds((double)Mathf.Ceil(sec));
            return t.TotalHours >= 1d
                ? string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds)
                : string.Format("{0}:{1:00}", t.Minutes, t.Seconds);
        }

        static string TimerText(Smelter s)
        {
            // Casting to UnityEngine.Object uses Unity's equality, which also treats a destroyed
            // station as null.
            if (!on || !Timers.Value || (UnityEngine.Object)s == null) return "";
            ZNetView nview = nviewF(s);
            if (nview == null || !nview.IsValid()) return "";
            int queue = queueSize(s);
            if (queue <= 0 || s.m_secPerProduct <= 0) return "";
            float f = Speed(s);
            // A factor near zero, as from a windmill with no power output, would divide into huge
            // times, so a status is shown instead.
            if (f <= 0.01f) return "\n<color=#c0a070>Stopped (no wind)</color>";
            // secPerProduct 30, bake timer 12, factor 1.5: current (30 − 12) / 1.5 = 12 s; with 4
            // queued the total is 12 + 3 × 30 / 1.5 = 72 s.
            float cur = (s.m_secPerProduct - bakeTimer(s)) / f;
            float total = cur + (queue - 1) * s.m_secPerProduct / f;
            // The boost note is shown only for non-windmill stations, whose factor above 1 can
            // only come from coal.
            string boost = on && Boost.Value && f > 1.01f && !s.m_windmill ? $" <color=#F5CC73>(coal boost ×{f:0.0#})</color>" : "";
            string fuel = s.m_maxFuel > 0 && getFuel(s) <= 0 ? "  <color=#E8604F>needs fuel</color>" : "";
            return $"\n<color=#E8DCC0>Current: {Clock(cur)} · Queue ({queue}): {Clock(total)}</color>{boost}{fuel}";
        }

        [HarmonyPatch]
        static class Patches
        {
            /// <summary>
            /// Runs after the scene's prefabs are registered, so ApplyOres can find the blast
            /// furnace on every scene load.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            static void Scene() => ApplyOres();

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
            static void HoverOre(Smelter __instance, ref string __result)
            {
                // Any error is swallowed so the vanilla hover text is still returned.
                try { __result += TimerText(__instance); } catch { }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Smelter), "OnHoverAddFuel")]
            static void HoverFuel(Smelter __instance, ref string __result)
            {
                try { __result += TimerText(__instance); } catch { }
            }

            // ---- coal boost tick (owner side) -------------------------------------------------
            // Before the vanilla update: adds the extra boosted time since the last update to the
            // accumulated time (capped at an hour) and burns the matching extra coal. A tick an
            // earlier prefix skips (Net's quiet stations) leaves the start stamp, so it adds nothing.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
            static void BoostPre(Smelter __instance, bool __runOriginal)
            {
                try
                {
                    if (!on || !Boost.Value || !__runOriginal) return;
                    Smelter s = __instance;
                    ZNetView nview = nviewF(s);
                    // Only the ZDO owner advances the timer, so the extra time and coal are
                    // applied once, not once per client.
                    if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                    if (s.m_maxFuel <= 0) return;
                    if (s.m_windmill) return;
                    // A station that needs a roof and lacks one gets no boost.
                    if (s.m_requiresRoof && !Cover.IsUnderRoof(s.m_roofCheckPoint.position)) return;
                    int queue = queueSize(s);
                    float fuel = getFuel(s);
                    float f = BoostFor(fuel, queue, s.m_fuelPerProduct, Mathf.Min(2f, BoostMax.Value));
                    // Factors within 0.001 of 1 are treated as no boost, skipping the ZDO writes.
                    if (f <= 1.001f) return;
                    ZDO z = nview.GetZDO();
                    DateTime now = ZNet.instance.GetTime();
                    // With no start stamp stored, the default is now, giving dt 0 and an early
                    // return.
                    double dt = (now - new DateTime(z.GetLong(ZDOVars.s_startTime, now.Ticks))).TotalSeconds;
                    // Gaps over an hour are ignored.
                    if (dt <= 0 || dt > 3600d) return;
                    // dt 2 s at factor 1.5 adds 1 s of extra progress.
                    float extra = (float)dt * (f - 1f);
                    // Coal burned per second of smelting: 1 coal per 30 s item is about 0.033 per
                    // second, so that extra second costs about 0.033 coal.
                    float perSec = s.m_fuelPerProduct / s.m_secPerProduct;
                    // Fuel is clamped at zero rather than going negative.
                    setFuel(s, Mathf.Max(0f, fuel - extra * perSec));
                    z.Set(ZDOVars.s_accTime, Mathf.Min(3600f, z.GetFloat(ZDOVars.s_accTime, 0f) + extra));
                }
                catch { }
            }
        }
    }
}
