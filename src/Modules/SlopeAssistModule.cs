/*
 * Lets the local player walk up, and optionally climb, slopes steeper than 38° by paying stamina,
 * via two postfixes on Character. The GetSlideAngle postfix raises the angle below which ground
 * does not count as a slide. The ApplySlide postfix measures the actual ground angle from the
 * private last ground normal. On steep ground it scales horizontal velocity down when climbing and
 * drains stamina each frame. Both patches act only while the module's on flag is set, and neither
 * acts when the player's stamina is at or below 0.5 or the player is encumbered.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    // Two server settings:
    //  - walkable angle: steeper ground (up to 65°) is walkable while you have stamina, with extra drain
    //  - climb: anything steeper can be climbed slowly, for stamina, past vanilla limits
    // Both are off by default.
    public class SlopeAssistModule : Module
    {
        /// <summary>
        /// Compiled accessor for a private field, read each frame without reflection lookups.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, Vector3> normalF =
            AccessTools.FieldRefAccess<Character, Vector3>("m_lastGroundNormal");

        static ModOption<float> Walkable;
        static ModOption<float> Stamina;
        static ModOption<float> ClimbStamina;
        static ModOption<float> ClimbSpeed;
        static ModOption<bool> Climb;
        static bool on;

        public override string Name => "SlopeAssist";
        public override string DisplayName => "Slope Assist";
        public override string Description => "Server setting: walk up steeper slopes than vanilla's 38° for extra stamina; optional slow climbing of cliffs";
        public override bool DefaultEnabled => false;

        protected override void BindOptions()
        {
            Walkable = Options.Bind(Name, "WalkableSlope", 48f, "Steepest ground (degrees) players can walk up without sliding while they have stamina (vanilla 38)", true, 38f, 65f);
            Stamina = Options.Bind(Name, "SlopeStaminaPerSecond", 4f, "Extra stamina per second while moving on ground steeper than 38°", true, 0f, 20f);
            Climb = Options.Bind(Name, "ClimbMode", false, "Allow slow climbing of anything steeper than WalkableSlope while you have stamina (beyond vanilla balance)", true);
            ClimbStamina = Options.Bind(Name, "ClimbStaminaPerSecond", 14f, "Stamina per second while climbing", true, 2f, 40f);
            ClimbSpeed = Options.Bind(Name, "ClimbSpeed", 0.35f, "Movement speed while climbing (fraction of normal)", true, 0.1f, 1f);
        }

        protected override void OnEnable() { on = true; }
        protected override void OnDisable() { on = false; }

        /// <summary>
        /// The normal's y is the cosine of the slope angle: y = 0.5 gives 60°, and a flat normal (y
        /// = 1) gives 0°. Clamp01 keeps Acos in its domain, so a downward-facing normal reads as
        /// 90°.
        /// </summary>
        static float Angle(Character c) => Mathf.Acos(Mathf.Clamp01(normalF(c).y)) * Mathf.Rad2Deg;

        /// <summary>
        /// Restricts all effects to the local player, which also makes the later cast to Player
        /// valid.
        /// </summary>
        static bool Mine(Character c) => on && c != null && c == Player.m_localPlayer;

        [HarmonyPatch]
        static class Patches
        {
            // Ground up to the configured angle (anything, in climb mode) is not a "slide" while you have stamina
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Character), "GetSlideAngle")]
            static void Slide(Character __instance, ref float __result)
            {
                if (!Mine(__instance)) return;
                var p = (Player)__instance;
                if (p.GetStamina() <= 0.5f || p.IsEncumbered()) return;
                // Climb mode reports 89.5° so near-vertical ground no longer slides. Otherwise Max
                // ensures the configured angle can only raise, never lower, the value the game
                // computed.
                __result = Climb.Value ? 89.5f : Mathf.Max(__result, Walkable.Value);
            }

            // Moving on ground steeper than vanilla's limit: slow down while climbing and drain stamina
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Character), "ApplySlide")]
            static void After(Character __instance, float dt, ref Vector3 currentVel)
            {
                if (!Mine(__instance)) return;
                float a = Angle(__instance);
                // 38° is the fixed threshold; gentler ground costs nothing.
                if (a <= 38f) return;
                var p = (Player)__instance;
                if (p.GetStamina() <= 0.5f || p.IsEncumbered()) return;
                // Standing still or barely drifting (under 0.3 horizontal speed) costs no stamina.
                if (new Vector2(currentVel.x, currentVel.z).magnitude < 0.3f) return;
                // Ground between 38° and WalkableSlope is normal walking with the lighter drain;
                // climbing needs ClimbMode and an angle above WalkableSlope.
                bool climbing = Climb.Value && a > Walkable.Value;
                if (climbing)
                {
                    // With ClimbSpeed 0.35, a horizontal velocity of (4, 0, 2) becomes (1.4, 0,
                    // 0.7); vertical velocity is left alone.
                    currentVel.x *= ClimbSpeed.Value;
                    currentVel.z *= ClimbSpeed.Value;
                }
                // Per-second rate times frame time: ClimbStaminaPerSecond 14 at dt 0.02 drains
                // 0.28 stamina this frame.
                float drain = (climbing ? ClimbStamina.Value : Stamina.Value) * dt;
                // SlopeStaminaPerSecond may be 0, in which case UseStamina is not called at all.
                if (drain > 0f) p.UseStamina(drain);
            }
        }
    }
}
