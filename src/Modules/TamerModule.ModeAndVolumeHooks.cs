/*
 * Harmony hooks that decide which effects and sounds belong to a tamed creature and hand them to
 * Quieten or Apply. A static `speaking` character is set for the span of Attack.OnAttackTrigger
 * and Tameable.Tame. Each prefix stores the previous value in __state, and the matching finalizer
 * restores it, so nested calls unwind correctly and an exception never leaves it set. While
 * `speaking` is non-null, every object EffectList.Create returns is passed to Quieten. Sound
 * starts and footstep effects are instead checked directly against a tame.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    public partial class TamerModule : Module
    {
        public enum Mode { Follow, Passive, Aggressive }

        [HarmonyPatch]
        private static partial class VolumePatches
        {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
            private static void AttackHit(Attack __instance, out Character __state)
            {
                // The attack's character comes from attackChar and goes to Mark, which fills
                // __state for AttackHitEnd.
                Mark((Character) attackChar.Invoke(__instance), out __state);
            }

            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
            private static System.Exception AttackHitEnd(System.Exception __exception, Character __state)
            {
                // Finalizers run even when the original throws, so `speaking` is always restored;
                // returning __exception unchanged lets it propagate.
                speaking = __state;
                return __exception;
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Tameable), "Tame")]
            private static void BecameTame(Tameable __instance, out Character __state)
            {
                Character beasty = __instance.GetComponent<Character>();
                __state = speaking;
                // Only a non-player creature is marked, and only while Scaling is on; otherwise
                // null means effects from this Tame call are left alone.
                speaking = Scaling && beasty != null && !beasty.IsPlayer() ? beasty : null;
            }

            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Tameable), "Tame")]
            private static System.Exception BecameTameEnd(System.Exception __exception, Character __state)
            {
                speaking = __state;
                return __exception;
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(EffectList), "Create")]
            private static void Created(GameObject[] __result)
            {
                // Outside a marked attack or tame, created effects pass through untouched.
                if (speaking == null || __result == null) return;
                try
                {
                    foreach (GameObject created in __result) Quieten(created);
                }
                catch (System.Exception ex) { Diag.Quiet("TamerVolume:131", ex); }
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZSFX), "Start")]
            private static void SfxStart(ZSFX __instance)
            {
                if (!Scaling || __instance == null) return;
                // Runs before ZSFX.Start, so the volume from Apply is in place when the sound
                // starts.
                try { if (BelongsToTame(__instance)) Apply(__instance, Vol); }
                catch (System.Exception ex) { Diag.Quiet("TamerVolume:139", ex); }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Tameable), "Tame")]
            private static void TamedNow(Tameable __instance)
            {
                // After Tame has finished, the creature's own object is passed to Quieten as well
                // as any effects it spawned.
                if (Scaling && __instance != null) Quieten(__instance.gameObject);
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(FootStep), "SetEffectCreator")]
            private static void Step(FootStep __instance, GameObject go)
            {
                if (!Scaling) return;
                try
                {
                    // The footstep effect is quietened only when Tamed returns non-null for the
                    // footstep's character.
                    if (Tamed(footChar.Invoke(__instance)) != null) Quieten(go);
                }
                catch (System.Exception ex) { Diag.Quiet("TamerVolume:148", ex); }
            }
        }
    }
}
