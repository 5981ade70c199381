/*
 * Around each ship's CustomFixedUpdate step, the ship's m_backwardForce is raised by a clamped
 * multiplier and then restored. When the tailwind option is on, the ship is the one being stepped
 * is recorded in a static field if this instance owns it and a player controls it. While that
 * field is set, the GetWindDir postfix swaps the returned wind direction for that ship's
 * horizontal forward vector. The Postfix and Finalizer put the saved force back and clear the
 * field after every step.
 */
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    public class SailingModule : Module
    {
        /// <summary>
        /// Bound with a 1 to 1.5 range, and clamped again where it is used.
        /// </summary>
        private static ModOption<float> RowMult;
        private static ModOption<bool> Tailwind;
        // when non-null the ship whose steering should push the wind (set per ship physics step)
        private static Ship windShip;
        private static System.Func<Ship, bool> haveCtl;

        public override string Name { get { return "Sailing"; } }
        public override string DisplayName { get { return "Seafarer"; } }
        public override string Description { get { return "Slightly faster rowing and an optional personal tailwind for the ship you steer (server-synced)"; } }

        protected override void BindOptions()
        {
            RowMult = Options.Bind(Name, "RowSpeedMultiplier", 1.25f, "Rowing (slow/back) force multiplier. 1 = vanilla, 1.25 = a tad faster", true, 1f, 1.5f);
            Tailwind = Options.Bind(Name, "PersonalTailwind", false, "While you steer, the wind blows from behind YOUR ship only (direction only; real strength kept, so storms are not slowed). Never changes the world's wind", true);
        }

        protected override void OnDisable()
        {
            windShip = null;
        }

        // HaveControllingPlayer is looked up reflectively once and cached; if it is missing no ship counts as controlled
        private static bool Controlled(Ship s)
        {
            if (haveCtl == null)
            {
                var m = AccessTools.Method(typeof(Ship), "HaveControllingPlayer");
                // If the method is not found, a stub that always returns false is cached, so the
                // tailwind never turns on.
                haveCtl = m != null ? AccessTools.MethodDelegate<System.Func<Ship, bool>>(m) : (Ship _) => false;
            }
            return haveCtl(s);
        }

        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        private static class StepPatch
        {
            private static void Prefix(Ship __instance, out float __state)
            {
                // The unscaled force is kept in __state for Postfix to restore. Without that
                // restore, the scaling would compound every step: 100, then 125, then 156.
                __state = __instance.m_backwardForce;
                try
                {
                    // An out-of-range config value is limited here, so 2 becomes 1.5.
                    __instance.m_backwardForce = __state * Mathf.Clamp(RowMult.Value, 1f, 1.5f);
                    // Any GetWindDir call made during this ship's step sees this field.
                    windShip = Tailwind.Value && __instance.IsOwner() && Controlled(__instance) ? __instance : null;
                }
                catch (System.Exception e) { Diag.Quiet("SailingModule:44", e); windShip = null; }
            }
            private static void Postfix(Ship __instance, float __state)
            {
                __instance.m_backwardForce = __state;
                windShip = null;
            }
            private static System.Exception Finalizer(Ship __instance, float __state, System.Exception __exception)
            {
                // The field is cleared here too, so wind calls after a step that threw are not
                // redirected. Returning __exception passes the original error on unchanged.
                if (__state > 0f) { __instance.m_backwardForce = __state; }
                windShip = null;
                return __exception;
            }
        }

        // direction only; the wind's strength is left as it is
        [HarmonyPatch(typeof(EnvMan), "GetWindDir")]
        private static class WindPatch
        {
            private static void Postfix(ref Vector3 __result)
            {
                var s = windShip;
                if (s == null) { return; }
                var f = s.transform.forward;
                // Flattening to the horizontal plane keeps pitch and roll out of the wind
                // direction.
                f.y = 0f;
                // When the ship points nearly straight up or down, the flattened vector is close
                // to zero, so the game's own direction is kept.
                if (f.sqrMagnitude < 1e-4f) { return; }
                __result = f.normalized;
            }
        }
    }
}
