/*
 * Adds Harmony patches that extend tamed creatures in five areas: per-creature command modes, drop
 * and breeding rules, rider-driven mount control, summoning, and mount animation bookkeeping. A
 * mode lives in the creature's ZDO; it is changed through an RPC that only the owner applies, and
 * the AI postfix reads it to clear targets on passive creatures. For riding, Controls (on
 * Sadle.ApplyControlls) and Pad (on Player.SetControls) turn rider input into an intent and into
 * jump and attack requests, each stamped with Time.time. Drive, on Sadle.UpdateRiding, uses them
 * within 0.3 seconds on the instance that owns the mount. Static fields such as intent, jumpReq,
 * attackReq, dismounting, ridden, swingUntil and animSaved carry this state between patches and
 * frames.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Ixrilio.Core;

namespace Ixrilio.Modules
{
    public partial class TamerModule : Core.Module
    {
        private static partial class Patches
        {
            /// <summary>
            /// Caches each MonsterAI's TamerState, including null results, so GetComponent runs
            /// once per AI; the whole map is dropped once it passes 2048 entries, so entries for
            /// destroyed AIs do not pile up.
            /// </summary>
            private static readonly Dictionary<MonsterAI, TamerState> stateOf = new Dictionary<MonsterAI, TamerState>();

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Tameable), "Awake")]
            private static void Attach(Tameable __instance)
            {
                // Runs before and outside the try block, so the mode setup below is reached only
                // when this call returns normally.
                TamePatches.Awake(__instance);
                try
                {
                    ZNetView nv = __instance.GetComponent<ZNetView>();
                    // Creatures without a network view or ZDO get neither the state component nor
                    // the RPC.
                    if (nv == null || nv.GetZDO() == null) return;
                    // Added only when missing, so a second Awake on the same object does not stack
                    // components.
                    if (__instance.GetComponent<TamerState>() == null) __instance.gameObject.AddComponent<TamerState>();

                    // Only the owner writes the ZDO, and only values 0, 1 and 2 are accepted; for
                    // example, a request of 3 or -1 is dropped silently.
                    nv.Register<int>(RpcMode, (long sender, int m) =>
                    {
                        if (!nv.IsValid() || !nv.IsOwner() || m < 0 || m > 2) return;
                        // The sender must also have ward access at the creature's current
                        // position, so a client outside the ward cannot change the mode.
                        if (!Util.SenderHasWardAccess(sender, nv.transform.position)) return;
                        nv.GetZDO().Set(ZMode, m);
                    });
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[Tamer] setup failed: " + ex.Message); }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
            private static void Hover(Tameable __instance, ref string __result)
            {
                try
                {
                    // With modes turned off, the hover text stays exactly as the game produced it.
                    if (!ModesOn.Value) return;
                    Character ch = __instance.GetComponent<Character>();
                    if (ch == null || !ch.IsTamed()) return;
                    ZNetView nv = __instance.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) return;
                    // Appends the configured key and the mode read from the ZDO, for example a
                    // line showing the key in yellow followed by "Mode: Passive".
                    __result += $"\n[<color=yellow><b>{ModeKey.Value}</b></color>] Mode: {GetMode(nv)}";
                }
                catch (Exception ex) { Diag.Quiet("TamerModule:218", ex); }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "Update")]
            private static void Key(Player __instance)
            {
                try
                {
                    // Only the local player's Update reacts, and never while a text field has
                    // focus.
                    if (!ModesOn.Value || __instance != Player.m_localPlayer || ModeKey.Value == KeyCode.None || Util.Typing()) return;
                    if (!UI.Widgets.KeyDown(ModeKey.Value)) return;
                    GameObject go = __instance.GetHoverObject();
                    if (go == null) return;
                    // The hovered object can be a child collider, so the Tameable is looked up
                    // through the parents.
                    Tameable tm = go.GetComponentInParent<Tameable>();
                    Character ch = tm != null ? tm.GetComponent<Character>() : null;
                    if (ch != null && ch.IsTamed()) CycleMode(tm, __instance);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[Tamer] mode key: " + ex.Message); }
            }

            /// <summary>
            /// Runs as a postfix, so vanilla UpdateAI has already picked its targets; clearing them
            /// here undoes that choice for the current frame.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
            private static void AI(MonsterAI __instance)
            {
                try
                {
                    // Neutralize the target AFTER stock ran.
                    if (!stateOf.TryGetValue(__instance, out TamerState st))
                    {
                        st = __instance.GetComponent<TamerState>();
                        // Resets the cache before adding, so it never grows past 2049 entries.
                        if (stateOf.Count > 2048) stateOf.Clear();
                        stateOf[__instance] = st;
                    }
                    if (st == null || !IsTamedChar(st.ch)) return;
                    // The passive flag applies even when modes are turned off; the Passive mode
                    // counts only while ModesOn is set.
                    if ((ModesOn.Value && GetMode(st.nv) == Mode.Passive) || IsPassiveFlag(st.nv))
                    {
                        targetCreature(__instance) = null;
                        targetStatic(__instance) = null;
                        if (__instance.IsAlerted())
                        {
                            // The compiled delegate is used when it exists; otherwise the
                            // reflected method is invoked, and nothing happens when neither
                            // exists.
                            if (setAlertedD != null) setAlertedD((BaseAI)__instance, false);
                            else setAlerted?.Invoke(__instance, new object[] { false });
                        }
                    }
                    // Separation runs for every tamed creature, passive or not.
                    if (Separate.Value) st.Separate();
                }
                catch (Exception ex) { Diag.Quiet("TamerModule:252", ex); }
            }

            /// <summary>
            /// Has default priority, so it runs before the low-priority Drive prefix on the same
            /// method and is not skipped when Drive replaces vanilla riding.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
            private static void Ride(Sadle __instance) { try { MountRide(__instance); } catch (Exception ex) { Diag.Quiet("TamerModule:257", ex); } }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Procreation), "Procreate")]
            private static void BreedPre(Procreation __instance, out int __state)
            {
                // The original cap is saved before the try, so the finalizer can always restore
                // it.
                __state = __instance.m_maxCreatures;
                // A MaxNearby of zero or less keeps the creature's own cap.
                try { if (MaxNearby.Value > 0) __instance.m_maxCreatures = MaxNearby.Value; } catch (Exception ex) { Diag.Quiet("TamerModule:264", ex); }
            }
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Procreation), "Procreate")]
            private static Exception BreedPost(Procreation __instance, int __state, Exception __exception)
            {
                // Finalizers run even when Procreate throws, so the override never stays on the
                // component; the exception is returned unchanged and still propagates.
                __instance.m_maxCreatures = __state;
                return __exception;
            }

            private static HashSet<string> blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Holds one entry per creature name and item pair, so each removal is logged once and
            /// the set only grows.
            /// </summary>
            private static readonly HashSet<string> dropLog = new HashSet<string>();
            /// <summary>
            /// Rebuilds the set only when the config string differs from the last one parsed; a
            /// null setting counts as empty text. For example, "Wood; Stone" splits on the comma,
            /// semicolon and space into {Wood, Stone}, matched without regard to case.
            /// </summary>
            private static HashSet<string> Blocked()
            {
                string raw = NoDrops.Value ?? "";
                if (raw != lastList)
                {
                    lastList = raw;
                    blocked = new HashSet<string>(raw.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
                }
                return blocked;
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
            private static void Drops(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                try
                {
                    // Edits the list in place; an empty result is left alone.
                    if (__result == null || __result.Count == 0) return;
                    Character ch = __instance.GetComponent<Character>();
                    if (ch == null || ch.IsPlayer()) return;
                    bool tamed = ch.IsTamed();
                    HashSet<string> bl = Blocked();
                    // Blocked items are removed from tamed creatures always, and from wild ones
                    // only while NoDropsAll is on; matching uses the exact prefab name.
                    if (bl.Count > 0 && (tamed || NoDropsAll.Value))
                    {
                        foreach (KeyValuePair<GameObject, int> kv in __result)
                            if (kv.Key != null && bl.Contains(kv.Key.name) && dropLog.Add(ch.m_name + "/" + kv.Key.name))
                                Plugin.Log.LogInfo("[Beastmaster] DisabledDrops removed " + kv.Key.name + " from " + Util.Loc(ch.m_name) + " (" + (tamed ? "tamed" : "wild, DisabledDropsAllAnimals on") + ")");
                        __result.RemoveAll(kv => kv.Key != null && bl.Contains(kv.Key.name));
                    }
                    // Wild creatures and multipliers up to 1.001 stop here, so a value below 1
                    // never shrinks drops.
                    if (!tamed || LootMult.Value <= 1.001f) return;
                    for (int i = 0; i < __result.Count; i++)
                    {
                        KeyValuePair<GameObject, int> kv = __result[i];
                        // Items whose names start with "Trophy" keep their vanilla counts.
                        if (kv.Key == null || kv.Key.name.StartsWith("Trophy")) continue;
                        // The multiplier is capped at 2 and the result clamped to 1..100; for
                        // example, 3 items with LootMult 3 become 6, and 80 items with LootMult 2
                        // become 100.
                        __result[i] = new KeyValuePair<GameObject, int>(kv.Key, Mathf.Min(100, Mathf.Max(1, Mathf.RoundToInt(kv.Value * Mathf.Min(2f, LootMult.Value)))));
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[Tamer] drops: " + ex.Message); }
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
            private static bool Pen(HitData hit)
            {
                // Returning false skips vanilla damage only when PenSafe is on and the attacker is
                // a tamed character; a null hit or an exception lets the damage through.
                try { return !PenSafe.Value || hit == null || !IsTamedChar(hit.GetAttacker()); } catch (Exception ex) { Diag.Quiet("TamerModule:313", ex); return true; }
            }
        }

        [HarmonyPatch]
        private static class MountCapPatch
        {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Character), "ApplyGroundForce")]
            private static void Ground(Character __instance, ref Vector3 vel)
            {
                // Each cap patch leaves at once when no mount is being ridden, so ordinary
                // characters pay only a count check.
                if (ridden.Count == 0) return;
                // Ground force is capped only out of water; swimming is handled by the pushback
                // patch below, with the swim flag set.
                try { if (!__instance.IsSwimming()) CapTarget(__instance, ref vel, false); } catch (Exception ex) { Diag.Quiet("TamerMount:CapGround", ex); }
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Character), "AddPushbackForce")]
            private static void Swim(Character __instance, ref Vector3 velocity)
            {
                if (ridden.Count == 0) return;
                try { if (__instance.IsSwimming()) CapTarget(__instance, ref velocity, true); } catch (Exception ex) { Diag.Quiet("TamerMount:CapSwim", ex); }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Character), "UpdateMotion")]
            private static void Postfix(Character __instance)
            {
                if (ridden.Count == 0) return;
                // Runs after UpdateMotion, so it sees the velocity the game just computed.
                try { CapVelocity(__instance); } catch (Exception ex) { Diag.Quiet("TamerMount:Cap", ex); }
            }
        }

        [HarmonyPatch]
        private static class MountSteer
        {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Sadle), nameof(Sadle.ApplyControlls))]
            private static void Controls(Sadle __instance, ref Vector3 moveDir, ref bool run, ref bool block)
            {
                // Rewrites the input before vanilla ApplyControlls uses it; with hold mode off,
                // the vanilla input passes through unchanged.
                try
                {
                    if (!HoldOn) return;
                    Character ch = __instance.GetCharacter();
                    if (ch == null || !ch.IsTamed()) return;
                    float strafeAxis = 0f;
                    if (MountStrafe.Value)
                    {
                        // Holding both strafe keys cancels out to 0; the axis stays 0 while
                        // MountStrafe is off.
                        if (HeldKey(StrafeRightKey)) strafeAxis += 1f;
                        if (HeldKey(StrafeLeftKey)) strafeAxis -= 1f;
                    }
                    MountInput.Cmd c = MountInput.DecideScaled(moveDir.z, moveDir.x, strafeAxis,
                        HeldKey(WalkKey), __instance.GetStamina() > 0f,
                        MountReverse.Value, MountReverseSpeed.Value,
                        MountStrafe.Value, MountStrafeSpeed.Value);
                    // Stores the command with its sadle and a timestamp; Drive trusts it only for
                    // that same sadle and within 0.3 seconds.
                    intent = c;
                    intentSadle = __instance;
                    intentTime = Time.time;
                    run = c.Run;
                    block = false;
                    // Vanilla sees only a plain forward or back push: none while running, +1 when
                    // Forward is positive, otherwise -1; block is forced off.
                    moveDir = new Vector3(0f, 0f, c.Run ? 0f : (c.Forward > 0f ? 1f : -1f));
                }
                catch (Exception ex) { Diag.Quiet("TamerMount:112", ex); }
            }

            [HarmonyPrefix]
            [HarmonyPriority(Priority.Low)]
            [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
            private static bool Drive(Sadle __instance, float dt, ref bool __result)
            {
                try
                {
                    // Each guard returns true and lets vanilla UpdateRiding run; the custom drive
                    // takes over only for the local rider on the instance that owns the mount.
                    if (!HoldOn || !__instance.isActiveAndEnabled) return true;
                    Character ch = __instance.GetCharacter();
                    if (ch == null || !ch.IsTamed() || !__instance.HaveValidUser()) return true;
                    Player local = Player.m_localPlayer;
                    if (local == null || local.GetDoodadController() != (IDoodadController)__instance) return true;
                    ZNetView nv = ch.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) return true;   // the mount's own instance writes its ZDO
                    MonsterAI ai = ch.GetComponent<MonsterAI>();
                    if (ai == null) return true;
                    TamerState st = ch.GetComponent<TamerState>();
                    // A missing or stale intent becomes the default command, so the mount stops
                    // and stops turning when input stops arriving.
                    MountInput.Cmd c = (intentSadle == __instance && Time.time - intentTime < 0.3f)
                        ? intent : default;
                    Vector3 heading = ch.transform.forward;
                    heading.y = 0f;
                    // A heading that is almost vertical falls back to world forward, so Normalize
                    // never works on a zero vector.
                    if (heading.sqrMagnitude < 0.0001f) heading = Vector3.forward;
                    heading.Normalize();
                    // Up crossed with the heading gives its right-hand side; for example, a
                    // heading of (0,0,1) gives a right of (1,0,0).
                    Vector3 right = Vector3.Cross(Vector3.up, heading);
                    if (jumpReq && Time.time - jumpReqTime < 0.3f)
                    {
                        // The request is used up even when the jump is refused, so a refused press
                        // never fires later.
                        jumpReq = false;
                        // A jump needs MountJump on, 0.7 seconds since the last one, ground
                        // contact, no swimming, at least 10 stamina and MountJumpOk; it costs 10
                        // stamina.
                        if (MountJump.Value && Time.time - lastJump > 0.7f && ch.IsOnGround() && !ch.IsSwimming()
                            && __instance.GetStamina() >= 10f && MountJumpOk(ch))
                        {
                            lastJump = Time.time;
                            UseSadleStamina(__instance, 10f);
                            MountJumpBegin(ch);
                        }
                    }

                    if (attackReq != 0)
                    {
                        int slot = attackReq;
                        // Cleared before the age check, so a request older than 0.3 seconds is
                        // dropped rather than kept; slot 2 means the secondary attack.
                        attackReq = 0;
                        if (Time.time - attackReqTime < 0.3f) MountAttackNow(__instance, ch, ai, slot == 2);
                    }
                    float td = Mathf.Clamp(c.Turn, -1f, 1f);
                    // Turn input rotates the look target up to 90 degrees about the vertical axis;
                    // a Turn of 0.5 aims 45 degrees to the right of the heading.
                    ai.LookTowards(Mathf.Abs(td) > 0.01f ? Quaternion.AngleAxis(td * 90f, Vector3.up) * heading : heading);
                    if (c.Moving)
                    {
                        ch.SetMoveDir(heading * c.Forward + right * c.Side);
                        ch.SetRun(c.Run);
                        ch.SetWalk(c.Walk);
                        // Rider skill 0 keeps the full drain and skill 1 halves it; swimming drain
                        // wins over running drain, and walking on land costs nothing.
                        float skillMod = Mathf.Lerp(1f, 0.5f, __instance.GetRiderSkill());
                        if (ch.IsSwimming()) UseSadleStamina(__instance, __instance.m_swimStaminaDrain * skillMod * dt);
                        else if (c.Run) UseSadleStamina(__instance, __instance.m_runStaminaDrain * skillMod * dt);
                    }
                    else
                    {
                        ai.StopMoving();
                        // While standing still, run is on only when a turn is in progress.
                        ch.SetRun(Mathf.Abs(td) > 0.01f);
                        ch.SetWalk(false);
                    }
                    if (st != null) { st.walkForced = c.Moving && c.Walk; st.speedBoosted = true; }
                    ai.ResetRandomMovement();
                    // With __result set and false returned, vanilla UpdateRiding is skipped for
                    // this frame.
                    __result = true;
                    return false;
                }
                catch (Exception ex)
                {
                    // Failures are logged at most once every 30 seconds, and vanilla riding runs
                    // for that frame.
                    if (Time.time > nextDriveLog)
                    {
                        nextDriveLog = Time.time + 30f;
                        Plugin.Log.LogWarning("[Tamer] mount controls: " + ex.Message);
                    }
                    return true;
                }
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Player), "SetControls")]
            private static void Pad(Player __instance, ref bool jump, ref bool attack, ref bool attackHold,
                                    ref bool secondaryAttack, ref bool secondaryAttackHold,
                                    ref bool block, ref bool blockHold)
            {
                try
                {
                    // Acts only for the local player, only while riding a Sadle, and only with the
                    // module instance present and enabled.
                    if (__instance != Player.m_localPlayer || !(__instance.GetDoodadController() is Sadle sadle)
                        || Instance == null || !Instance.Enabled.Value) return;
                    bool hold = HoldOn;
                    if (hold && DismountKey.Value != KeyCode.None && !Util.Typing()
                        && UI.Widgets.KeyDown(DismountKey.Value))
                    {
                        // The flag lets KeepSeat pass this call; the finally clears it even if
                        // StopDoodadControl throws, and the early return skips all other input for
                        // this frame.
                        dismounting = true;   // DismountKey bypasses the seat guard
                        try { __instance.StopDoodadControl(); }
                        finally { dismounting = false; }
                        return;
                    }
                    if (hold && jump)
                    {
                        // In hold mode jump becomes a timed request for Drive, and vanilla never
                        // sees the jump.
                        jumpReq = true;
                        jumpReqTime = Time.time;
                        jump = false;
                    }

                    if (MountAttack.Value && AttackCapable(sadle.GetCharacter()))
                    {
                        bool vanillaHeld = attack || attackHold;
                        bool block2 = secondaryAttack || (hold && block);
                        // Primary wins when both are pressed; block counts as secondary only in
                        // hold mode.
                        int req = vanillaHeld ? 1 : block2 ? 2 : 0;
                        // Vanilla attack flags are cleared even when nothing is requested, so the
                        // rider never swings while on a mount that can attack.
                        attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                        if (hold) block = blockHold = false;
                        if (req != 0)
                        {
                            // Hold mode queues the attack for Drive; otherwise the attack fires
                            // right away, and only on the client that owns the mount.
                            if (hold) { attackReq = req; attackReqTime = Time.time; }
                            else
                            {
                                Character pch = sadle.GetCharacter();
                                ZNetView pnv = pch != null ? pch.GetComponent<ZNetView>() : null;
                                MonsterAI pai = pch != null ? pch.GetComponent<MonsterAI>() : null;
                                if (pnv != null && pnv.IsValid() && pnv.IsOwner() && pai != null)
                                    MountAttackNow(sadle, pch, pai, req == 2);
                            }
                        }
                    }
                }
                catch (Exception ex) { Diag.Quiet("TamerMount:171", ex); }
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Player), "StopDoodadControl")]
            private static bool KeepSeat(Player __instance)
            {
                // Hold-E timer ends outside our dismount paths
                try
                {
                    if (dismounting || !HoldOn || !MountStrafe.Value || __instance != Player.m_localPlayer
                        || !(__instance.GetDoodadController() is Sadle)) return true;
                    // Blocks the stop only in the frame where the keyboard Use button went down;
                    // gamepad use and every other stop path go through.
                    if (!ZInput.IsGamepadActive() && ZInput.GetButtonDown("Use")) return false;
                }
                catch (Exception ex) { Diag.Quiet("TamerMount:183", ex); }
                return true;
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Player), "Interact", new[] { typeof(GameObject), typeof(bool), typeof(bool) })]
            private static bool NoPokeWhileRiding(Player __instance)
            {
                try
                {
                    // In keyboard hold-and-strafe riding, every call to this Interact overload is
                    // skipped, so interactions do not fire while mounted.
                    if (HoldOn && MountStrafe.Value && __instance == Player.m_localPlayer
                        && __instance.GetDoodadController() is Sadle && !ZInput.IsGamepadActive())
                        return false;
                }
                catch (Exception ex) { Diag.Quiet("TamerMount:190", ex); }
                return true;
            }
        }

        [HarmonyPatch]
        private static class MountedSwingPatches
        {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
            private static bool NoBaseDamage(WearNTear __instance, HitData hit)
            {
                try
                {
                    // Outside the swing window, or when swingUntil is negative, damage goes
                    // through untouched.
                    if (hit == null || swingUntil < 0f || Time.time > swingUntil) return true;
                    Piece piece = __instance != null ? __instance.GetComponent<Piece>() : null;
                    // A missing Piece counts as not placed by a player; returning false skips the
                    // damage when MountedSwingHitsPiece reports a hit.
                    return !MountedSwingHitsPiece(hit.m_attacker, piece != null && piece.IsPlacedByPlayer(), Time.time);
                }
                catch (Exception ex) { Diag.Quiet("Tamer.NoBaseDamage", ex); return true; }
            }
        }

        /// <summary>
        /// Starts far in the past, so no check right after loading sees a recent hit.
        /// </summary>
        private static float lastHurt = -999f;
        // hurt this many seconds ago or less counts as in combat
        private const float CombatSeconds = 15f;

        [HarmonyPatch]
        private static class SummonPatches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "Update")]
            private static void Key(Player __instance)
            {
                try
                {
                    // SummonKey is checked for null before its value is read.
                    if (__instance != Player.m_localPlayer || SummonKey == null || SummonKey.Value == KeyCode.None || Util.Typing()) return;
                    if (UI.Widgets.KeyDown(SummonKey.Value)) TrySummon(__instance);
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[Tamer] summon key: " + ex.Message); }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "StartDoodadControl")]
            private static void Rode(Player __instance, IDoodadController shipControl)
            {
                try
                {
                    // Only the local player's mounting of a Sadle starts the stable auto-ride
                    // logic.
                    if (__instance == Player.m_localPlayer && shipControl is Sadle sadle) StableAutoRide(__instance, sadle);
                }
                catch (Exception ex) { Diag.Quiet("TamerMount:338", ex); }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Character), "ApplyDamage")]
            private static void Hurt(Character __instance)
            {
                // Records a hit time only for the local player; every other character is ignored.
                if (__instance != null && __instance == Player.m_localPlayer) lastHurt = Time.time;
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Tameable), "Awake")]
            private static void Setup(Tameable __instance)
            {
                try
                {
                    ZNetView nv = __instance.GetComponent<ZNetView>();
                    // This is a second Tameable.Awake postfix next to Attach; it also needs a
                    // Character component.
                    if (nv == null || nv.GetZDO() == null || __instance.GetComponent<Character>() == null) return;
                    StableRegisterRpcs(__instance, nv);
                    // JumpPoser is added only for creatures whose KindOf is not the default, and
                    // only once.
                    if (KindOf(__instance.gameObject) != default && __instance.GetComponent<JumpPoser>() == null)
                        __instance.gameObject.AddComponent<JumpPoser>();

                    nv.Register<Vector3>(RpcSummon, (long sender, Vector3 pos) => OwnerSummon(__instance, nv, sender, pos));
                    // The reply shows the owner's text in the center of the screen; text ending in
                    // "call" also plays the tamed effect one unit above the creature.
                    nv.Register<string>(RpcSummonReply, (long sender, string text) =>
                    {
                        Player local = Player.m_localPlayer;
                        if (local == null) return;
                        local.Message(MessageHud.MessageType.Center, text, 0, null, false);
                        if (ZNetScene.instance != null && text.EndsWith("call"))
                        {
                            GameObject fx = ZNetScene.instance.GetPrefab("fx_creature_tamed");
                            if (fx != null) UnityEngine.Object.Instantiate(fx, __instance.transform.position + Vector3.up, Quaternion.identity);
                        }
                    });
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[Tamer] summon setup: " + ex.Message); }
            }
        }

        /// <summary>
        /// Animator parameter hashes are computed once and shared by every patch that reads or
        /// writes these floats.
        /// </summary>
        private static readonly int Hash_forward = Animator.StringToHash("forward_speed"), Hash_side = Animator.StringToHash("sideway_speed"),
            Hash_turn = Animator.StringToHash("turn_speed"), Hash_onGround = Animator.StringToHash("onGround"), Hash_jump = Animator.StringToHash("jump");

        /// <summary>
        /// Takes a one-time snapshot of an animator's parameters and clips at construction; later
        /// changes to the controller are not reflected.
        /// </summary>
        internal sealed class AnimData
        {
            // Which params the controller has (no one hashes names EACH play)
            public bool HasF, HasS, HasT, HasGround;
            public bool TurnClip;   // any clip in the controller has "turn" in its name
            public string[] Params = new string[0], Clips = new string[0];
            private readonly System.Collections.Generic.HashSet<int> hashes = new System.Collections.Generic.HashSet<int>();
            public bool Has(int h) => hashes.Contains(h);

            public AnimData(Animator an)
            {
                AnimatorControllerParameter[] ps = an.parameters;
                Params = new string[ps.Length];
                // Each entry is "name:type", and the hash set answers Has without comparing
                // strings.
                for (int i = 0; i < ps.Length; i++) { Params[i] = ps[i].name + ":" + ps[i].type; hashes.Add(ps[i].nameHash); }
                HasF = Has(Hash_forward); HasS = Has(Hash_side); HasT = Has(Hash_turn); HasGround = Has(Hash_onGround);
                RuntimeAnimatorController ctrl = an.runtimeAnimatorController;
                // With no controller, Clips stays empty and TurnClip stays false.
                AnimationClip[] clips = ctrl != null ? ctrl.animationClips : null;
                if (clips != null)
                {
                    Clips = new string[clips.Length];
                    for (int i = 0; i < clips.Length; i++)
                    {
                        // For example, a clip named Walk, 1.2 seconds long at 2 m/s, gives "Walk
                        // 1.20s 2.0m/s"; speeds of 0.01 or less leave out the speed part.
                        Clips[i] = clips[i].name + " " + clips[i].length.ToString("0.00") + "s"
                            + (clips[i].apparentSpeed > 0.01f ? " " + clips[i].apparentSpeed.ToString("0.0") + "m/s" : "");
                        if (clips[i].name.IndexOf("turn", StringComparison.OrdinalIgnoreCase) >= 0) TurnClip = true;
                    }
                }
            }
        }

        /// <summary>
        /// Holds an animator's forward and sideways values to be written back later; Had marks
        /// whether they should be restored.
        /// </summary>
        internal sealed class Saved { public Animator An; public float F, S; public bool Had; }

        /// <summary>
        /// Keyed by the ZSyncAnimation instance ID used in Restore; each entry is removed when it
        /// is used.
        /// </summary>
        private static readonly Dictionary<int, Saved> animSaved = new Dictionary<int, Saved>();

        [HarmonyPatch]
        private static partial class MountAnimPatches
        {
            // Save/restore inside CustomFixedUpdate (ZSyncAnimation's last frame) so lies never sync.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZSyncAnimation), nameof(ZSyncAnimation.CustomFixedUpdate))]
            private static void Restore(ZSyncAnimation __instance)
            {
                // An empty map skips the instance ID lookup on every sync tick.
                if (animSaved.Count == 0) return;
                try
                {
                    int k = __instance.GetInstanceID();
                    if (!animSaved.TryGetValue(k, out Saved s)) return;
                    // Removed before the write, so each saved pair is restored at most once, even
                    // when its animator has been destroyed.
                    animSaved.Remove(k);
                    // Values are written back before ZSyncAnimation syncs the frame, so the
                    // temporary values are not sent over the network.
                    if (s.An != null && s.Had) { s.An.SetFloat(Hash_forward, s.F); s.An.SetFloat(Hash_side, s.S); }
                }
                catch (Exception ex) { Diag.Quiet("TamerMountAnim:62", ex); }
            }
        }
    }
}
