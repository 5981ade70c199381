/*
 * Hooks the game's Tameable and Character classes with Harmony to add a passive toggle for tamed
 * creatures, extra hover text and repeated mount-health syncing, and defines per-creature
 * components. The passive flag is stored in the ZDO under ZPassive: it is written by an RPC
 * handler registered at Tameable.Awake, requested by the Shift+E interact prefix, and read back by
 * the hover postfix. JumpPoser finds leg chains in the skeleton once, then, whenever a jump stamp
 * appears in the ZDO, bends leg and body bones on top of the animator's pose in LateUpdate and
 * restores them when the jump ends. TamerState polls once a second to apply lox scale, undo mount
 * speed changes and widen view range in aggressive mode; TameBase scales taming time from a
 * remembered original.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Ixrilio.Core;
using Ixrilio.UI;

namespace Ixrilio.Modules;

public partial class TamerModule : Module
{
    [HarmonyPatch]
    private static class CommandPatches
    {
        /// <summary>
        /// Runs after every Tameable.Awake: optionally makes the creature commandable, then
        /// registers the passive RPC handler on its ZNetView.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), "Awake")]
        private static void Setup(Tameable __instance)
        {
            try
            {
                if (AllCommandable.Value) __instance.m_commandable = true;
                var nv = __instance.GetComponent<ZNetView>();
                // The handler below writes to the ZDO, so nothing is registered when there is no
                // view or no ZDO.
                if (nv == null || nv.GetZDO() == null) return;
                nv.Register<bool>(RpcPassive, (long sender, bool v) =>
                {
                    // Only the owning copy stores the value, and only if the sender passes the
                    // ward-access check at the creature's position; every other copy ignores the
                    // call.
                    if (nv.IsValid() && nv.IsOwner() && Util.SenderHasWardAccess(sender, nv.transform.position))
                        nv.GetZDO().Set(ZPassive, v);
                });
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Tamer] command setup failed: " + e.Message); }
        }

        // Shift+E (or the alternate interact): passive toggle.
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Tameable), "Interact")]
        private static bool Toggle(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            // Returning true lets vanilla Interact run: for hold presses, when the option is
            // missing or off, or for a plain press without Shift. The alternate interact toggles
            // even without Shift.
            if (hold || TamerModule.PassiveToggle == null || !TamerModule.PassiveToggle.Value || (!alt && !ShiftHeld())) return true;
            var ch = __instance.GetComponent<Character>();
            var nv = __instance.GetComponent<ZNetView>();
            if (ch == null || !ch.IsTamed() || nv == null || !nv.IsValid()) return true;
            // The new value is the inverse of what this client currently sees in the ZDO. For
            // example, stored false sends true and shows "Passive on".
            bool next = !nv.GetZDO().GetBool(ZPassive, false);
            nv.InvokeRPC(RpcPassive, next);
            if (user != null) user.Message(MessageHud.MessageType.Center, __instance.GetHoverName() + ": Passive " + (next ? "on" : "off"));
            // Returning false with __result true skips vanilla Interact and reports the
            // interaction as handled; Priority.First places this prefix ahead of others.
            __result = true;
            return false;
        }

        /// <summary>
        /// Either Shift key counts; an input exception is treated as not held.
        /// </summary>
        private static bool ShiftHeld()
        {
            try { return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); }
            catch (Exception e) { Diag.Quiet("TamerCommands:71", e); return false; }
        }

        [HarmonyPriority(Priority.First)]
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        private static void Hover(Tameable __instance, ref string __result)
        {
            try
            {
                if (!PassiveToggle.Value) return;
                var ch = __instance.GetComponent<Character>();
                var nv = __instance.GetComponent<ZNetView>();
                if (ch == null || !ch.IsTamed() || nv == null || !nv.IsValid()) return;
                // The text first passes through StripVanillaRename, then the passive state and, if
                // configured, this module's rename key are appended.
                __result = StripVanillaRename(__result);
                __result += "\n[<color=yellow><b>Shift+E</b></color>] Passive: " + (nv.GetZDO().GetBool(ZPassive, false) ? "On" : "Off");
                // The rename line is added only when a key other than None is set; Theme.KeyName
                // supplies its label.
                if (RenameKey != null && RenameKey.Value != KeyCode.None)
                    __result += "\n[<color=yellow><b>" + Theme.KeyName(RenameKey.Value) + "</b></color>] Rename";
            }
            catch (Exception e) { Diag.Quiet("TamerCommands:86", e); }
        }
    }

    [HarmonyPatch]
    private static class MountHealthPatches
    {
        /// <summary>
        /// Non-player characters that carry a Tameable are synced here as well as in Tameable.Awake
        /// below, so MountHealthSync runs repeatedly for the same creature across these six hooks.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "Awake")]
        private static void CharAwake(Character __instance)
        {
            if (__instance != null && !__instance.IsPlayer())
            {
                var tameForChar = __instance.GetComponent<Tameable>();
                if (tameForChar != null) MountHealthSync(tameForChar);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), "Awake")]
        private static void TameAwake(Tameable __instance)
        {
            MountHealthSync(__instance);
        }

        /// <summary>
        /// TamingUpdate is a recurring tick, so this postfix keeps re-syncing for as long as that
        /// tick runs.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), "TamingUpdate")]
        private static void Poll(Tameable __instance)
        {
            MountHealthSync(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), "RPC_AddSaddle")]
        private static void SaddleOn(Tameable __instance)
        {
            MountHealthSync(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), "DropSaddle")]
        private static void SaddleOff(Tameable __instance)
        {
            MountHealthSync(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), "Tame")]
        private static void Tamed(Tameable __instance)
        {
            MountHealthSync(__instance);
        }
    }

    /// <summary>
    /// Prefab names whose jump-pose summary has already been logged; because the set is static,
    /// each prefab is logged once per session.
    /// </summary>
    private static readonly HashSet<string> jumpLogged = new HashSet<string>();

    /// <summary>
    /// Adds a procedural jump pose to a mount: the owner starts it with Begin, the start stamp and
    /// air time are shared through the ZDO, and every client plays the same pose from that stamp.
    /// </summary>
    internal sealed class JumpPoser : MonoBehaviour
    {
        private Character ch;
        private ZNetView nv;
        private Animator an;
        private Transform root, attach, body;
        private float bodyH = 1f;                    // body vertical extent; scales the sink
        /// <summary>
        /// built means Build has run and usable caches its result; active means a pose is playing;
        /// pendingImpulse means the owner still has to launch the jump after the crouch.
        /// </summary>
        private bool bodyOk, built, usable, ownClip, active, pendingImpulse;
        /// <summary>
        /// startSec is the jump start in seconds on the same clock as Now; lastAt is the last
        /// ZJumpAt stamp seen, in ticks, used to detect new jumps.
        /// </summary>
        private double startSec;
        private long lastAt;
        private string kind = "none";
        private readonly List<Leg> legs = new List<Leg>();
        /// <summary>
        /// Per bone, the rotation this component last wrote and the animator rotation it replaced.
        /// </summary>
        private Dictionary<Transform, Track> tracks = new Dictionary<Transform, Track>();
        /// <summary>
        /// Air time in seconds, computed in Begin or read from ZJumpAir.
        /// </summary>
        private float air = 0.6f;
        /// <summary>
        /// dipBase and dipSet play the same role for body positions that Track plays for rotations.
        /// </summary>
        private readonly Dictionary<Transform, Vector3> dipBase = new Dictionary<Transform, Vector3>();
        private readonly Dictionary<Transform, Vector3> dipSet = new Dictionary<Transform, Vector3>();

        private sealed class Leg
        {
            /// <summary>
            /// After Build reverses the chain, Bones[0] is the upper joint and the last entry is
            /// the leaf at the tip.
            /// </summary>
            public Transform[] Bones;
            public bool Front;
            /// <summary>
            /// Summed world distance between consecutive bones of the chain.
            /// </summary>
            public float Len;
        }

        private sealed class Track
        {
            public Quaternion Set;
            public Quaternion Base;
            public bool Has;
        }

        /// <summary>
        /// ZNet time is a DateTime, whose ticks are 100 ns each, so dividing by 1e7 gives seconds
        /// comparable to the stamps Begin writes; Unity time is the fallback.
        /// </summary>
        private static double Now()
        {
            try { return ZNet.instance != null ? ZNet.instance.GetTime().Ticks / 1e7 : Time.timeAsDouble; }
            catch (Exception e) { Diag.Quiet("TamerJumpPose:41", e); return Time.timeAsDouble; }
        }

        private void Awake()
        {
            ch = GetComponent<Character>();
            nv = GetComponent<ZNetView>();
            root = transform;
        }

        /// <summary>
        /// Runs once; later calls return the cached usable flag, including after a failure.
        /// </summary>
        private bool Build()
        {
            if (built) return usable;
            built = true;
            try
            {
                an = GetComponentInChildren<Animator>();
                if (an == null) { kind = "no animator"; return false; }
                var info = TamerModule.AnimInfo(an);
                string leap = null;
                // Picks the first clip whose name contains "jump" or "leap"; ownClip also needs
                // info.Has to report the hash of "jump".
                foreach (var c in info.Clips) if (c.IndexOf("jump", StringComparison.OrdinalIgnoreCase) >= 0
                                                  || c.IndexOf("leap", StringComparison.OrdinalIgnoreCase) >= 0) { leap = c; break; }
                ownClip = leap != null && info.Has(Animator.StringToHash("jump"));
                var tame = GetComponent<Tameable>();
                attach = tame != null && tame.m_saddle != null ? tame.m_saddle.m_attachPoint : null;

                var smr = GetComponentInChildren<SkinnedMeshRenderer>();
                var bones = new List<Transform>();
                var rig = smr != null ? smr.bones : null;
                var posable = new HashSet<Transform>();           // the skeleton the animator can see
                if (rig != null) foreach (var b in rig) if (b != null) posable.Add(b);
                foreach (var t in an.GetComponentsInChildren<Transform>(true))
                {
                    if (t == an.transform) continue;
                    // When the skinned mesh lists bones, only those count; otherwise every
                    // transform except those carrying a Renderer is taken as a bone.
                    if (posable.Count > 0 && !posable.Contains(t)) continue;
                    if (posable.Count == 0 && t.GetComponent<Renderer>() != null) continue;
                    bones.Add(t);
                }
                if (bones.Count < 6) { kind = "no skeleton"; return false; }

                // bodyH is the vertical spread of bones in root space, floored at 0.3. For
                // example, bones from y 0.1 to 1.6 give bodyH 1.5.
                float lo = float.MaxValue, hi = float.MinValue;
                foreach (var t in bones)
                {
                    float h = root.InverseTransformPoint(t.position).y;
                    if (h < lo) lo = h;
                    if (h > hi) hi = h;
                }
                bodyH = Mathf.Max(0.3f, hi - lo);

                var hashSet = new HashSet<Transform>(bones);
                // Counts children that are in the bone set and not excluded by IsNotLeg.
                int Kids(Transform bn)
                {
                    int n = 0;
                    foreach (Transform c in bn) if (hashSet.Contains(c) && !MountJumpPose.IsNotLeg(c.name)) n++;
                    return n;
                }

                // Each low leaf bone walks up its parents until the first branch or the 7-bone cap.
                var found = new List<Leg>();
                foreach (var t in bones)
                {
                    // A chain starts only at a leaf that is not excluded and lies in the lowest
                    // 30% of bodyH; with lo 0.1 and bodyH 1.5 that means y at most 0.55.
                    if (Kids(t) != 0 || MountJumpPose.IsNotLeg(t.name) || root.InverseTransformPoint(t.position).y > lo + 0.3f * bodyH) continue;
                    var chain = new List<Transform> { t };
                    var cur = t;
                    // The climb stops at 7 bones, at the root, or at a parent outside the set or
                    // excluded; a parent with more than one counted child is a branch point and is
                    // removed again so it is not posed as part of the leg.
                    while (chain.Count < 7 && cur.parent != null && hashSet.Contains(cur.parent) && !MountJumpPose.IsNotLeg(cur.parent.name))
                    {
                        var up = cur.parent;
                        chain.Add(up);
                        cur = up;
                        if (Kids(up) > 1) { chain.RemoveAt(chain.Count - 1); break; }
                    }
                    chain.Reverse();
                    // MountJumpPose.ChainOk decides which chain lengths are accepted.
                    if (!MountJumpPose.ChainOk(chain.Count)) continue;
                    float len = 0f;
                    for (int i = 1; i < chain.Count; i++) len += Vector3.Distance(chain[i - 1].position, chain[i].position);
                    found.Add(new Leg { Bones = chain.ToArray(), Len = len });
                }
                if (found.Count < 2) { kind = "no leg chains (" + found.Count + ")"; return false; }

                // Legs are split by tip z against the mean tip z, with ties counting as front.
                // Tips at 0.8, 0.8, -0.6 and -0.6 give a mean of 0.1, so two front and two hind.
                float midZ = 0f;
                foreach (var leg in found) midZ += root.InverseTransformPoint(leg.Bones[leg.Bones.Length - 1].position).z;
                midZ /= found.Count;
                foreach (var leg in found)
                {
                    leg.Front = root.InverseTransformPoint(leg.Bones[leg.Bones.Length - 1].position).z >= midZ;
                    legs.Add(leg);
                }

                // The body bone is the lowest common parent of every leg chain.
                Transform common = legs[0].Bones[0].parent;
                // Climbs from the first leg's parent until it contains every leg's top bone; it
                // ends null if there is no shared ancestor.
                foreach (var leg in legs)
                    while (common != null && !leg.Bones[0].IsChildOf(common)) common = common.parent;
                body = common;
                // The body is bent and dipped only when it is a real intermediate bone and the
                // saddle attach point sits under it, so the rider moves with the body.
                bodyOk = body != null && body != root && body != an.transform && attach != null && attach.IsChildOf(body);

                int front = 0;
                foreach (var leg in legs) if (leg.Front) front++;
                usable = true;
                kind = ownClip ? "animator jump clip '" + leap + "' + assist pose" : "procedural pose (animator has no jump clip)";
                string prefab = Util.PrefabName(gameObject);
                if (jumpLogged.Add(prefab))
                    Plugin.Log.LogInfo(string.Format("[Tamer] jump pose {0}: {1}; legs {2} ({3} front/{4} hind, chains {5} bones); body bone {6}; clips: {7}",
                        prefab, kind, legs.Count, front, legs.Count - front,
                        string.Join("/", legs.ConvertAll(x => x.Bones.Length.ToString())),
                        bodyOk ? body.name : "not used (seat is not on it)",
                        string.Join(", ", info.Clips)));
                return true;
            }
            catch (Exception ex)
            {
                kind = "error";
                Plugin.Log.LogWarning("[Tamer] jump pose build: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Owner-only start: fails when strength is not positive, the build fails, or this client
        /// is not the owner. Otherwise it writes the air time and start stamp to the ZDO for other
        /// clients, and sets lastAt so LateUpdate does not restart from its own stamp.
        /// </summary>
        public bool Begin(Character c)
        {
            if (MountJumpPose.Strength(MountJumpPoseStrength != null ? MountJumpPoseStrength.Value : 1f, ownClip) <= 0f || !Build() || nv == null || !nv.IsValid() || !nv.IsOwner()) return false;
            // Air time is derived from the launch speed for the configured height under the
            // current gravity.
            float vy = JumpSpeed(MountJumpHeight.Value, Physics.gravity.y);
            air = MountJumpPose.AirTime(vy, Mathf.Abs(Physics.gravity.y));
            // The fallback converts Unity seconds into ticks so the same /1e7 conversion reads
            // both.
            long now = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : (long)(Time.timeAsDouble * 1e7);
            nv.GetZDO().Set(ZJumpAir, air);
            nv.GetZDO().Set(ZJumpAt, now);
            lastAt = now;
            startSec = now / 1e7;
            active = true;
            pendingImpulse = true;
            return true;
        }

        /// <summary>
        /// Only acts on a pending impulse: after 0.12 s of crouch the owner launches the jump if
        /// the mount is grounded and MountJumpOk allows it; otherwise the pose is cancelled.
        /// </summary>
        private void Update()
        {
            if (!pendingImpulse) return;
            float e = (float)(Now() - startSec);
            // Drops the pending impulse if the character is gone or dead, or ownership was lost.
            if (ch == null || !nv.IsValid() || !nv.IsOwner() || ch.IsDead()) { pendingImpulse = false; return; }
            if (e < 0.12f) return;
            pendingImpulse = false;
            if (ch.IsOnGround() && TamerModule.MountJumpOk(ch)) { TamerModule.MountJumpNow(ch); return; }
            active = false;
        }

        // Legs and body at LateUpdate, after the animator has written its pose.
        private void LateUpdate()
        {
            if (!built && !active && (nv == null || !nv.IsValid())) return;
            if (nv == null || !nv.IsValid()) return;
            ZDO z = nv.GetZDO();
            long stamp = z.GetLong(ZJumpAt, 0L);
            // A new stamp, from this or another client, starts the pose only if it falls within
            // the age window of Total(0.12, 3, 0.28). Three seconds is the largest air time
            // allowed below, so older stamps, for example on late joiners, are not replayed.
            if (stamp != lastAt)
            {
                lastAt = stamp;
                if (stamp != 0L && MountJumpPose.Age(Now(), stamp / 1e7, MountJumpPose.Total(0.12f, 3f, 0.28f)).HasValue && Build())
                {
                    // The shared air time is clamped to 0.25 to 3 seconds.
                    air = Mathf.Clamp(z.GetFloat(ZJumpAir, 0.6f), 0.25f, 3f);
                    startSec = stamp / 1e7;
                    active = true;
                }
            }
            if (!active)
            {
                // Once the pose is inactive, any bones still holding written values are restored.
                if (tracks.Count > 0) Release();
                return;
            }

            float strength = MountJumpPose.Strength(MountJumpPoseStrength != null ? MountJumpPoseStrength.Value : 1f, ownClip);
            float elapsed = (float)(Now() - startSec);
            // The pose lasts 0.12 s plus the air time plus 0.28 s; an air time of 0.6 gives 1.0 s.
            float total = MountJumpPose.Total(0.12f, air, 0.28f);
            if (strength <= 0f || elapsed >= total || ch == null || ch.IsDead())
            {
                active = false;
                pendingImpulse = false;
                Release();
                return;
            }

            // Landed early: skip ahead to the landing phase.
            float land = 0.12f + air;
            // Only the owner, after the impulse, past 0.27 s and more than 0.05 s before the
            // expected landing, jumps ahead. With air 0.6, land is 0.72; touching down at 0.5
            // moves startSec back by 0.22 so elapsed becomes 0.72.
            if (nv.IsOwner() && !pendingImpulse && elapsed > 0.27f && elapsed < land - 0.05f && ch.IsOnGround())
            {
                startSec -= land - elapsed;
                elapsed = land;
            }

            MountJumpPose.Pose g = MountJumpPose.At(elapsed, 0.12f, air, 0.28f);
            Vector3 right = root.right;
            foreach (var leg in legs)
            {
                float up = leg.Front ? g.FrontUp : g.HindUp;
                float low = leg.Front ? g.FrontLow : g.HindLow;
                // Leg scale is 0.7 divided by the leg length, clamped to 0.7 through 1.4: a 0.5 m
                // leg gives 1.4 and a 1 m leg gives 0.7.
                float k = strength * Mathf.Clamp(0.7f / Mathf.Max(0.2f, leg.Len), 0.7f, 1.4f);
                float upDeg = (leg.Front ? 38f : 32f) * up * k;
                float lowDeg = (leg.Front ? 60f : 55f) * low * k;
                int n = leg.Bones.Length;
                for (int i = 0; i < n - 1; i++)
                {
                    // The top bone takes -upDeg, and lowDeg is split evenly over the n-2 middle
                    // joints; the tip is never rotated. For a front leg with n 4, low 1 and k 1,
                    // that is 30° each on bones 1 and 2.
                    float deg = i == 0 ? -upDeg : lowDeg / Mathf.Max(1, n - 2);
                    if (Mathf.Abs(deg) > 0.01f) Bend(leg.Bones[i], Quaternion.AngleAxis(deg, right));
                }
            }
            if (bodyOk)
            {
                // Pitch is 8° per unit of g.Pitch, and the dip is 7% of bodyH per unit: with bodyH
                // 1.5, Dip 1 and strength 1, that is 0.105 m.
                Bend(body, Quaternion.AngleAxis(-g.Pitch * 8f * strength, right));
                if (g.Dip > 0.001f) Dip(body, g.Dip * 0.07f * bodyH * strength);
            }
        }

        // Rotates from the animator's pose (or the stored base if our last write is still in place).
        private void Bend(Transform b, Quaternion delta)
        {
            Track st;
            if (!tracks.TryGetValue(b, out st))
            {
                st = new Track();
                tracks[b] = st;
            }
            // If the bone still holds this component's last write, meaning the animator did not
            // overwrite it this frame, the stored base is reused so bends do not pile up;
            // otherwise the animator's fresh rotation becomes the base.
            Quaternion baseRot = st.Has && Quaternion.Angle(b.localRotation, st.Set) < 0.01f ? st.Base : b.localRotation;
            b.localRotation = baseRot;
            // The delta is applied in world space about the root's right axis.
            b.rotation = delta * b.rotation;
            st.Base = baseRot;
            st.Set = b.localRotation;
            st.Has = true;
        }

        private void Dip(Transform b, float meters)
        {
            Vector3 set;
            // Same rule for position, with a squared tolerance of 1e-8, which is 0.1 mm.
            Vector3 basePos = dipSet.TryGetValue(b, out set) && (b.localPosition - set).sqrMagnitude < 1e-8f ? dipBase[b] : b.localPosition;
            b.localPosition = basePos;
            b.position += Vector3.down * meters;
            dipBase[b] = basePos;
            dipSet[b] = b.localPosition;
        }

        // Release only transforms whose current value is still ours.
        private void Release()
        {
            foreach (KeyValuePair<Transform, Track> p in tracks)
            {
                if (p.Key != null && p.Value.Has && Quaternion.Angle(p.Key.localRotation, p.Value.Set) < 0.01f)
                    p.Key.localRotation = p.Value.Base;
            }
            foreach (KeyValuePair<Transform, Vector3> p in dipSet)
            {
                if (p.Key != null && (p.Key.localPosition - p.Value).sqrMagnitude < 1e-8f)
                    p.Key.localPosition = dipBase[p.Key];
            }
            // Everything is forgotten afterwards, so the next bend starts from whatever the
            // animator wrote.
            tracks.Clear();
            dipBase.Clear();
            dipSet.Clear();
        }
    }

    /// <summary>
    /// Records scale, view range and movement speeds at Awake so later changes can be reverted
    /// exactly.
    /// </summary>
    internal class TamerState : MonoBehaviour
    {
        public ZNetView nv;
        public Character ch;
        public Tameable tame;
        public MonsterAI ai;
        private Vector3 baseScale;
        private bool lox;
        private float next, sepNext;
        private float baseView;
        public float baseWalk, baseRun, baseSwim, baseTurn, baseRunTurn, baseSwimTurn;
        public bool walkForced, speedBoosted, wApplied;
        public float wPre, wSet;

        private void Awake()
        {
            nv = GetComponent<ZNetView>();
            ch = GetComponent<Character>();
            tame = GetComponent<Tameable>();
            ai = GetComponent<MonsterAI>();
            baseScale = transform.localScale;
            lox = IsLox(gameObject);
            if (ai != null) baseView = ai.m_viewRange;
            if (ch != null)
            {
                baseWalk = ch.m_walkSpeed; baseRun = ch.m_runSpeed; baseSwim = ch.m_swimSpeed;
                baseTurn = ch.m_turnSpeed; baseRunTurn = ch.m_runTurnSpeed; baseSwimTurn = ch.m_swimTurnSpeed;
            }
        }

        private void Update()
        {
            // Throttled to once per second of game time.
            if (Time.time < next || nv == null || !nv.IsValid()) return;
            next = Time.time + 1f;
            try
            {
                bool on = Instance != null && Instance.Enabled.Value;
                bool tamed = ch != null && ch.IsTamed();
                if (lox)
                {
                    // The owner writes the wanted scale to the ZDO; every client then applies that
                    // value, clamped to 0.3 through 1, times the base scale. For example, LoxScale
                    // 0.7 gives 0.7 times base scale.
                    if (nv.IsOwner())
                    {
                        float want = on && tamed ? LoxScale.Value : 1f;
                        if (Mathf.Abs(nv.GetZDO().GetFloat(ZScale, 1f) - want) > 0.001f)
                            nv.GetZDO().Set(ZScale, want);
                    }
                    float s = Mathf.Clamp(nv.GetZDO().GetFloat(ZScale, 1f), 0.3f, 1f);
                    Vector3 want3 = baseScale * s;
                    if ((transform.localScale - want3).sqrMagnitude > 1e-6f) transform.localScale = want3;
                }
                // Boosted speeds are reverted as soon as there is no valid rider or the module is
                // disabled.
                if (speedBoosted)
                {
                    if (tame == null || tame.m_saddle == null || !tame.m_saddle.HaveValidUser() || !on)
                        RestoreMount();
                }
                if (wApplied)
                {
                    bool mounted = tame != null && tame.m_saddle != null && tame.m_saddle.HaveValidUser();
                    if (!on || !mounted)
                    {
                        // Run speed is reset only if it still equals the value this module set, so
                        // later changes by other code are kept.
                        if (ch != null && Mathf.Approximately(ch.m_runSpeed, wSet)) ch.m_runSpeed = wPre;
                        wApplied = false;
                    }
                }
                if (ai != null && baseView > 0f)
                {
                    // In aggressive mode the base view range is multiplied by AggroRange; in every
                    // other case it returns to the base.
                    float want = on && tamed && ModesOn.Value && GetMode(nv) == Mode.Aggressive ? baseView * AggroRange.Value : baseView;
                    if (ai.m_viewRange != want) ai.m_viewRange = want;
                }
            }
            catch (Exception e) { Diag.Quiet("TamerModule:98", e); }
        }

        /// <summary>
        /// Puts back the scale recorded at Awake so a resized lox does not stay resized.
        /// </summary>
        private void OnDestroy() { if (lox) transform.localScale = baseScale; }

        /// <summary>
        /// Restores all six speeds captured at Awake and releases a forced walk.
        /// </summary>
        public void RestoreMount()
        {
            if (ch == null) { speedBoosted = false; return; }
            ch.m_walkSpeed = baseWalk; ch.m_runSpeed = baseRun; ch.m_swimSpeed = baseSwim;
            ch.m_turnSpeed = baseTurn; ch.m_runTurnSpeed = baseRunTurn; ch.m_swimTurnSpeed = baseSwimTurn;
            if (walkForced) { ch.SetWalk(false); walkForced = false; }
            speedBoosted = false;
        }

        // Gentle horizontal velocity push away from nearby tamed animals (owner only, not ridden).
        public void Separate()
        {
            if (Time.time < sepNext) return;
            // The random 0 to 0.1 s added to the 0.5 s interval staggers nearby creatures.
            sepNext = Time.time + 0.5f + UnityEngine.Random.Range(0f, 0.1f);
            if (ch == null || !nv.IsOwner() || ch.IsAttached()) return;
            if (tame != null && tame.m_saddle != null && tame.m_saddle.HaveValidUser()) return;
            var rb = ch.GetComponent<Rigidbody>();
            if (rb == null) return;
            Vector3 me = transform.position, push = Vector3.zero;
            float myR = ch.GetRadius();
            foreach (var (oc, op, or) in TamedNow())
            {
                if (oc == ch || oc == null) continue;
                Vector3 away = me - op; away.y = 0f;
                // Each neighbour closer than both radii plus SepRadius pushes with weight 1 -
                // d/want: with want 3 and d 1 that is about 0.67. Coincident creatures get a
                // random horizontal direction.
                float want = myR + or + SepRadius.Value;
                float sq = away.sqrMagnitude;
                if (sq >= want * want) continue;
                float d = Mathf.Sqrt(sq);
                if (d < 0.01f) { away = UnityEngine.Random.insideUnitSphere; away.y = 0f; }
                push += away.normalized * (1f - d / want);
            }
            if (push.sqrMagnitude < 1e-4f) return;
            // The summed push is capped at length 1, scaled by SepStrength, and added to
            // horizontal velocity only.
            Vector3 d2 = Vector3.ClampMagnitude(push, 1f) * SepStrength.Value;
            rb.linearVelocity = new Vector3(rb.linearVelocity.x + d2.x, rb.linearVelocity.y, rb.linearVelocity.z + d2.z);
        }
    }

    /// <summary>
    /// orig starts at -1 as "unset" and is recorded once, so repeated Apply calls scale from the
    /// original rather than compounding. For example, 1800 with TameMult 0.5 gives 900, and
    /// disabling the module restores 1800.
    /// </summary>
    internal class TameBase : MonoBehaviour
    {
        private Tameable t;
        public float orig = -1f;

        public void Apply()
        {
            if (t == null) t = GetComponent<Tameable>();
            if (t == null) return;
            if (orig < 0f) orig = t.m_tamingTime;
            bool on = Instance != null && Instance.Enabled.Value;
            t.m_tamingTime = orig * (on ? Mathf.Clamp(TameMult.Value, 0.25f, 1f) : 1f);
        }
    }

    private static class TamePatches
    {
        /// <summary>
        /// Reuses an existing TameBase so its recorded original survives, then applies the
        /// multiplier; errors are logged quietly.
        /// </summary>
        internal static void Awake(Tameable __instance)
        {
            try
            {
                var ov = __instance.GetComponent<TameBase>()
                         ?? __instance.gameObject.AddComponent<TameBase>();
                ov.Apply();
            }
            catch (Exception e)
            {
                Diag.Quiet("TamerModule:161", e);
            }
        }
    }

    [HarmonyPatch]
    private static partial class Patches
    {
        private static string lastList;
    }
}
