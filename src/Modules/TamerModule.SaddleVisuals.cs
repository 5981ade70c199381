/*
 * Three features of tamed, rideable creatures are patched in here: mount animation, portal travel
 * with pets, and saddle looks. After each fixed update, a ridden non-player creature's forward and
 * side animator floats and its playback speed are rewritten from a MountAnim plan. A portal
 * teleport is flagged so that TeleportTo can gather pets, and Player.Update places them about a
 * second after arrival. When a saddleable Tameable wakes, it gets a colour RPC, a SaddleLook that
 * paints the saddle from the synced or previewed dye code, and a visual (EnsureVisual);
 * SaddleVisual hides the stock saddle renderers behind a fitted mesh. The static spawnDye is set
 * before SpawnSaddle and cleared after it, so the saddle item dropped in between carries the
 * colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;
using core = Ixrilio.Core;

namespace Ixrilio.Modules
{
    public partial class TamerModule : Module
    {
        /// <summary>
        /// Holds controller instance IDs that have already been logged, shared by all creatures;
        /// HashSet.Add returns false for a repeat, so each controller's parameter dump is written
        /// once.
        /// </summary>
        static readonly HashSet<int> animLogged = new HashSet<int>();
        /// <summary>
        /// Direct accessor to Character's private m_animator, so it can be read every fixed frame
        /// without reflection lookups.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, Animator> chAnim = AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        static partial class MountAnimPatches
        {
            // Runs AFTER Character.CustomFixedUpdate so our values are what the
            // animator actually uses this frame.
            [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate)), HarmonyPostfix]
            static void Apply(Character __instance)
            {
                // Cheap config gate, checked before any work or the try block.
                if (!AnimOn) return;
                try
                {
                    // Only ridden creatures that are not players are touched; players and
                    // riderless creatures keep the game's animation.
                    if (__instance.IsPlayer() || !__instance.HaveRider()) return;
                    Animator anim = chAnim(__instance);
                    // With no animator or no controller there are no parameters to read or write.
                    if (anim == null || anim.runtimeAnimatorController == null) return;
                    // Can be null; the base speeds then fall back to the live run and walk speeds.
                    TamerState st = __instance.GetComponent<TamerState>();
                    // While attacking, dodging, emoting, doing a minor action or unable to move,
                    // the game's own animation is left as it is.
                    if (__instance.InAttack() || __instance.InDodge() || __instance.InMinorAction()
                        || __instance.InEmote() || !__instance.CanMove()) return;

                    // Reports which forward, side, turn and ground parameters the animator has,
                    // plus its parameter names, clip names and turn clip; these decide what is
                    // read and written below.
                    AnimData dMap = AnimInfo(anim);

                    // Without a forward float there is nothing to drive.
                    if (!dMap.HasF) return;

                    // Keyed by controller rather than by creature, so many creatures sharing one
                    // controller produce one log line.
                    int cid = anim.runtimeAnimatorController.GetInstanceID();
                    if (animLogged.Add(cid))
                    {
                        // Lists what this animator exposes, once per controller.
                        Plugin.Log.LogInfo($"[Tamer] anim {Util.PrefabName(__instance.gameObject)}: parameters [{string.Join(" ", dMap.Params)}] clips [{string.Join(", ", dMap.Clips)}] turn clip {dMap.TurnClip}");
                    }

                    // These are the values the game wrote this frame; a missing side or turn
                    // parameter counts as 0.
                    float f = anim.GetFloat(Hash_forward);
                    float s = dMap.HasS ? anim.GetFloat(Hash_side) : 0f;
                    float t = dMap.HasT ? anim.GetFloat(Hash_turn) : 0f;
                    // An animator without an onGround bool counts as grounded; the physics check
                    // must agree too. If the animator says grounded while the character is
                    // airborne, the result is false.
                    bool rideGround = !dMap.HasGround || anim.GetBool(Hash_onGround);
                    rideGround = rideGround && __instance.IsOnGround();

                    // Off the ground: hand the animator back at normal speed.
                    if (!rideGround)
                    {
                        // The 0.01 tolerance avoids rewriting the speed every frame once it is
                        // already about 1.
                        if (Mathf.Abs(anim.speed - 1f) > 0.01f) anim.speed = 1f;
                        return;
                    }

                    // Prefer the creature's stored base speeds over the live ones.
                    float runSp = st != null && st.baseRun > 0.5f ? st.baseRun : __instance.m_runSpeed;
                    float walkSp = st != null && st.baseWalk > 0.5f ? st.baseWalk : __instance.m_walkSpeed;
                    // The plan supplies the new forward and side values, a playback rate, and
                    // whether anything differs; when nothing differs no value is written and
                    // anim.speed keeps its current value.
                    MountAnim.Plan p = MountAnim.For(f, s, runSp, rideGround,
                        MountAnimScale.Value, t, dMap.TurnClip, walkSp);
                    if (!p.Changed) return;

                    // Saved values are keyed by the ZSyncAnimation's instance ID; a creature
                    // without that component gets no override at all.
                    int id = __instance.GetComponent<ZSyncAnimation>()?.GetInstanceID() ?? 0;
                    if (id == 0) return;
                    // Keeps the animator and the forward and side values read before they are
                    // overwritten below.
                    animSaved[id] = new Saved { An = anim, F = f, S = s, Had = true };

                    anim.SetFloat(Hash_forward, p.Fwd);
                    if (dMap.HasS) anim.SetFloat(Hash_side, p.Side);
                    // Playback rate in steps of 0.05, never slower than 0.2 either way.
                    float rate = Mathf.Round(p.Rate * 20f) / 20f;
                    if (Mathf.Abs(rate) < 0.2f) rate = p.Rate < 0f ? -0.2f : 0.2f;
                    anim.speed = rate;
                }
                catch (Exception e)
                {
                    // One bad frame must not become a per-frame exception storm.
                    if (Time.time > nextAnimLog)
                    {
                        // nextAnimLog is static, so at most one warning is written every 30
                        // seconds across all creatures.
                        nextAnimLog = Time.time + 30f;
                        Plugin.Log.LogWarning($"[Tamer] mount animation: {e.Message}");
                    }
                }
            }
        }

        // PORTALS. Gathers tame animals before a portal teleport and places them
        // after arrival.
        [HarmonyPatch]
        static class PortalPatches
        {
            /// <summary>
            /// inPortal marks the span of a portal teleport so the TeleportTo postfix can tell
            /// portal trips from other teleports; portalAllowAll records whether this portal lets
            /// all items through.
            /// </summary>
            [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport)), HarmonyPrefix]
            static void PortalPre(TeleportWorld __instance) { inPortal = true; portalAllowAll = __instance != null && __instance.m_allowAllItems; }
            /// <summary>
            /// A finalizer runs even when Teleport throws, so inPortal cannot stay true and later
            /// non-portal teleports are not mistaken for portal trips.
            /// </summary>
            [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport)), HarmonyFinalizer]
            static void PortalPost() { inPortal = false; }

            /// <summary>
            /// Acts only when TeleportTo runs inside TeleportWorld.Teleport, since inPortal is true
            /// only then.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo)), HarmonyPostfix]
            static void Started(Player __instance, Vector3 pos, bool __result)
            {
                try
                {
                    // The teleport must have been accepted, come from a portal, have the option
                    // on, and belong to the local player.
                    if (!__result || !inPortal || !PortalPets.Value || __instance != Player.m_localPlayer) return;
                    // Pets are gathered before the player moves away; toPos keeps the destination
                    // for the arrival check in Tick.
                    Gather(__instance); toPos = pos;
                }
                catch (Exception e) { travelling.Clear(); Plugin.Log.LogWarning($"[Beastmaster] portal pets: {e.Message}"); }
            }

            [HarmonyPatch(typeof(Player), nameof(Player.Update)), HarmonyPostfix]
            static void Tick(Player __instance)
            {
                // A null traveller means no trip is pending, and other players' updates are
                // ignored.
                if (traveller == null || __instance != traveller) return;
                try
                {
                    // Nothing is judged until the teleport has finished.
                    if (__instance.IsTeleporting()) return;

                    // A negative arrivedAt means arrival has not been confirmed yet; Arrived
                    // compares the current position with the start and destination.
                    if (arrivedAt < 0 && !Arrived(__instance.transform.position, fromPos, toPos))
                    {
                        // Not at the destination: give up on this trip.
                        travelling.Clear(); traveller = null; return;
                    }
                    // On the first settled frame at the destination only the time is stamped.
                    if (arrivedAt < 0) { arrivedAt = Time.time; return; }
                    // Example: if arrival is stamped at 100.0, pets are placed on the first frame
                    // where Time.time reaches 101.0.
                    if (Time.time - arrivedAt < 1f) return;

                    Place(__instance);
                }
                catch (Exception e) { travelling.Clear(); traveller = null; Plugin.Log.LogWarning($"[Beastmaster] portal pets: {e.Message}"); }
            }
        }

        /// <summary>Fitted saddle mesh drawn in place of the creature's stock saddle renderers.</summary>
        internal sealed class SaddleVisual : MonoBehaviour
        {
            Tameable t;
            Sadle s;
            Mount kind;
            MeshFilter mf;
            MeshRenderer mr;
            /// <summary>
            /// Key of the fit currently built into the mesh; an equal key skips the rebuild.
            /// </summary>
            string fitKey;
            /// <summary>
            /// Measurements of the built fit; new measurements are compared with them as ratios.
            /// </summary>
            SaddleGeo.Fit lastFit;
            /// <summary>
            /// Time of the next refit check, read by LateUpdate.
            /// </summary>
            float next;
            /// <summary>
            /// Set once the LOD registration has been tried, so it is not repeated.
            /// </summary>
            bool lodDone;
            /// <summary>
            /// True while our mesh is shown and the stock renderers are hidden.
            /// </summary>
            bool ready;
            bool logged;
            /// <summary>
            /// Height and forward offset from FitCfg, applied in the saddle's rotation frame by
            /// Pose.
            /// </summary>
            Vector3 offs;
            Transform root;
            /// <summary>
            /// Stock saddle renderers that this component hides and later restores.
            /// </summary>
            readonly List<Renderer> vanilla = new List<Renderer>();

            /// <summary>
            /// Must be called after AddComponent. OnEnable skips refitting while t is still null,
            /// so Init does the first forced refit itself if the component is already active.
            /// </summary>
            public void Init(Tameable tame, Sadle sad, Mount k)
            {
                t = tame;
                s = sad;
                kind = k;
                mf = GetComponent<MeshFilter>();
                mr = GetComponent<MeshRenderer>();
                root = t.transform;
                if (isActiveAndEnabled) Refit(true);
            }

            /// <summary>
            /// Re-enabling forces a full refit, because Restore undid the previous one.
            /// </summary>
            void OnEnable() { if (t != null) Refit(true); }
            void OnDisable() { Restore(); }
            void OnDestroy() { Restore(); }

            // Gives the stock saddle its renderers back and hides ours.
            void Restore()
            {
                // Clearing ready makes LateUpdate fall back to quick retries, and clearing the
                // list makes the next Refit collect the stock renderers again.
                ready = false;
                foreach (Renderer r in vanilla)
                {
                    if (r == null) continue;
                    r.forceRenderingOff = false;
                    r.enabled = true;
                }
                vanilla.Clear();
                if (mr != null) mr.enabled = false;
            }

            void Refit(bool force)
            {
                // A missing Tameable, saddle or MeshFilter leaves the component inactive.
                if (t == null || s == null || mf == null) return;
                // Without the material nothing is shown; LateUpdate has already scheduled the next
                // attempt.
                Material mat = HfSaddleMaterial();
                if (mat == null) return;

                // detail is used only for the one-time log line.
                SaddleGeo.Fit fit = MeasureFit(t, s, kind, out string detail);
                // cfg[0] becomes the vertical offset and cfg[1] the forward offset.
                float[] cfg = FitCfg(kind);
                offs = new Vector3(0f, cfg[0], cfg[1]);

                // Collected only while the list is empty. Our own renderer and anything under this
                // object are skipped so our mesh is never hidden, and effect renderers are left
                // alone.
                if (vanilla.Count == 0)
                {
                    foreach (Renderer r in s.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r == mr || r.transform.IsChildOf(transform)) continue;
                        if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                        vanilla.Add(r);
                    }
                }
                // Logs once per component, on the first measurement.
                if (!logged)
                {
                    logged = true;
                    LogFit(t, s, kind, fit, detail, vanilla);
                }

                string key = fit.Key;
                // Skip rebuilding while the measurements stay within 4% of the last fit.
                if (!force && ready)
                {
                    if (key == fitKey
                        || (Mathf.Abs(fit.A / lastFit.A - 1f) < 0.04f
                            && Mathf.Abs(fit.L / lastFit.L - 1f) < 0.04f
                            && Mathf.Abs(fit.D / lastFit.D - 1f) < 0.04f
                            && fit.Slots == lastFit.Slots))
                        return;
                }

                // If no mesh can be built, next = 0 makes LateUpdate try again on the following
                // frame.
                Mesh mesh = MeshFor(fit);
                if (mesh == null) { next = 0f; return; }
                mf.sharedMesh = mesh;
                mr.sharedMaterial = mat;
                fitKey = key;
                lastFit = fit;
                ready = true;
                mr.enabled = true;
                // Stock renderers are both disabled and forced off, so re-enabling only one of the
                // two still keeps them hidden.
                foreach (Renderer r in vanilla)
                {
                    if (r == null) continue;
                    r.forceRenderingOff = true;
                    r.enabled = false;
                }
                // LOD registration happens after the first successful build, when mr holds a real
                // mesh.
                if (!lodDone) AddToLods();

                // Clearing the colour state makes SaddleLook repaint, which picks up the renderers
                // of the new mesh.
                SaddleLook look = t.GetComponent<SaddleLook>();
                if (look != null) look.Reset();
                // Positioning right away keeps the new mesh from showing for a frame at its old
                // transform.
                Pose();
            }

            // Puts our renderer into every LOD level of the creature.
            void AddToLods()
            {
                // Set before the attempt, so a creature without a usable LODGroup is not searched
                // again on every refit.
                lodDone = true;
                try
                {
                    // Children are searched first, including inactive ones, then parents.
                    LODGroup group = t.GetComponentInChildren<LODGroup>(true) ?? t.GetComponentInParent<LODGroup>();
                    if (group == null) return;
                    LOD[] lods = group.GetLODs();
                    if (lods == null || lods.Length == 0) return;
                    for (int i = 0; i < lods.Length; i++)
                    {
                        // mr is added to each level at most once, so a repeated call leaves the
                        // lists unchanged.
                        List<Renderer> list = lods[i].renderers != null ? lods[i].renderers.ToList() : new List<Renderer>();
                        if (!list.Contains(mr)) list.Add(mr);
                        lods[i].renderers = list.ToArray();
                    }
                    // GetLODs returns copies, so the edited array must be written back, and the
                    // bounds recomputed to cover the added renderer.
                    group.SetLODs(lods);
                    group.RecalculateBounds();
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[Tamer] saddle LOD: {e.Message}"); }
            }

            void Pose()
            {
                // The transform is left where it is until the attach point and the body exist.
                if (s == null || s.m_attachPoint == null || root == null) return;
                Transform attach = s.m_attachPoint;
                Transform parent = transform.parent;
                Quaternion rot = root.rotation;
                // Both forwards are flattened onto the ground plane; a squared length under 0.01
                // (length under 0.1) means nearly vertical, and the yaw angle would mean nothing.
                Vector3 attachFwd = Vector3.ProjectOnPlane(attach.forward, Vector3.up);
                Vector3 rootFwd = Vector3.ProjectOnPlane(root.forward, Vector3.up);
                // Follow the attach point only while it roughly agrees with the body.
                if (attachFwd.sqrMagnitude > 0.01f && rootFwd.sqrMagnitude > 0.01f
                    && Vector3.Angle(attachFwd, rootFwd) < 25f && Vector3.Angle(attach.up, root.up) < 35f)
                    rot = attach.rotation;

                // The seat is placed SeatBelowAttach below the attach point along the chosen up
                // axis, then moved by offs in the same frame; offs (0, 0.1, 0.2) moves it 0.1 up
                // and 0.2 forward.
                Vector3 up = rot * Vector3.up;
                transform.SetPositionAndRotation(attach.position - up * SeatBelowAttach + rot * offs, rot);
                // Cancel the parent's scale so the mesh keeps its measured size.
                Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
                // The 0.05 floor avoids division by zero. A parent scale of 2 gives a local scale
                // of 0.5, a net of 1; a parent scale of 0 gives 20.
                transform.localScale = new Vector3(
                    1f / Mathf.Max(0.05f, Mathf.Abs(ps.x)),
                    1f / Mathf.Max(0.05f, Mathf.Abs(ps.y)),
                    1f / Mathf.Max(0.05f, Mathf.Abs(ps.z)));
            }

            /// <summary>
            /// Runs after animation has moved the bones, so the seat follows the attach point of
            /// the current frame.
            /// </summary>
            void LateUpdate()
            {
                // Until a fit succeeds, another attempt is made every 0.05 seconds.
                if (!ready)
                {
                    if (Time.time >= next)
                    {
                        next = Time.time + 0.05f;
                        Refit(false);
                    }
                    return;
                }
                Pose();
                if (Time.time < next) return;
                // Refits are spread over 3 to 4 seconds with a random part, so many creatures do
                // not all refit on the same frame.
                next = Time.time + 3f + UnityEngine.Random.value;
                Refit(false);
                // Hides any stock renderer that has been turned back on since the last check.
                foreach (Renderer r in vanilla)
                {
                    if (r == null) continue;
                    if (r.enabled || !r.forceRenderingOff)
                    {
                        r.forceRenderingOff = true;
                        r.enabled = false;
                    }
                }
            }
        }

        /// <summary>Applies the synced saddle colour to the saddle's materials.</summary>
        internal sealed class SaddleLook : MonoBehaviour
        {
            /// <summary>
            /// Property IDs cached once for SetTexture, GetTexture and SetColor.
            /// </summary>
            static readonly int MainTex = Shader.PropertyToID("_MainTex");
            static readonly int ColorId = Shader.PropertyToID("_Color");
            /// <summary>
            /// Static, so the colour-change log is throttled across all saddles together.
            /// </summary>
            static float lastLog;

            /// <summary>
            /// Per renderer, Base holds its original shared materials, Inst the instances this
            /// component owns, and Want the texture set on each index, so Intact can detect outside
            /// changes.
            /// </summary>
            sealed class Slot
            {
                public Renderer R;
                public Material[] Base;
                public Material[] Inst;
                public Texture[] Want;
            }

            Tameable t;
            ZNetView nv;
            /// <summary>
            /// The code, saddle instance ID and texture size of the last paint; Update repaints
            /// only when one of them changes or Intact fails.
            /// </summary>
            string applied;
            int appliedFor;
            int appliedSize;
            float next;
            /// <summary>
            /// A previewed colour, shown until localUntil even before the network agrees.
            /// </summary>
            string local;
            float localUntil;
            /// <summary>
            /// Until this time the zdo is polled every 0.1 seconds instead of every second.
            /// </summary>
            float fastUntil;
            float lastSend;
            /// <summary>
            /// The latest edited code waiting to be sent; each Edit overwrites it, so only the
            /// newest one goes out.
            /// </summary>
            string pendingSend;
            /// <summary>
            /// Textures created by Recolor, released on the next paint or on destroy.
            /// </summary>
            readonly List<Texture> made = new List<Texture>();
            readonly List<Slot> slots = new List<Slot>();

            public void Init(Tameable tame)
            {
                t = tame;
                nv = tameNv(tame);
                // A random first delay of up to a second spreads the first polls of many
                // creatures.
                next = Time.time + UnityEngine.Random.value;
            }

            internal void Reset()
            {
                // A null applied forces a repaint and also keeps that repaint out of the change
                // log.
                applied = null;
                next = 0f;
            }

            internal Tameable Tame => t;

            // Local preview of a colour being edited; sent to the zdo shortly after.
            internal void Edit(string code)
            {
                // A null code is previewed as an empty string. The preview lasts 6 seconds, fast
                // polling lasts 2, and next = 0 repaints on the next Update.
                local = code ?? "";
                localUntil = Time.time + 6f;
                fastUntil = Time.time + 2f;
                next = 0f;
                pendingSend = local;
                DyeRegions.PreviewUntil = Time.unscaledTime + 0.45f;
            }

            void Update()
            {
                // Sends at most once per 0.25 seconds of unscaled time. Example: after a send at
                // 10.0, edits at 10.1 and 10.2 go out together at 10.25 as the 10.2 code.
                if (pendingSend != null && Time.unscaledTime - lastSend >= 0.25f) SendNow();
                if (Time.time < next) return;
                next = Time.time + (Time.time < fastUntil ? 0.1f : 1f);
                if (t == null || t.m_saddle == null || nv == null || !nv.IsValid()) return;

                GameObject saddle = t.m_saddle.gameObject;
                if (!saddle.activeInHierarchy) return;

                // An invalid stored code is treated as no dye.
                string synced = nv.GetZDO().GetString("HF_SaddleDye", "");
                if (!core.SaddleRules.ValidDye(synced)) synced = "";
                // previewing is fixed before local is dropped; local ends once the zdo matches it
                // or its time runs out.
                bool previewing = local != null && Time.time < localUntil;
                if (local != null && (synced == local || Time.time >= localUntil)) local = null;

                string code = previewing && local != null ? local : synced;
                // The texture size depends on whether a preview is being shown.
                int size = DyeRegions.SizeFor(previewing && local != null);
                int id = saddle.GetInstanceID();
                // Nothing is done when the code, saddle and size are unchanged and our materials
                // are still in place.
                if (code == applied && id == appliedFor && size == appliedSize && Intact()) return;

                string before = applied;
                try { Paint(saddle, code, size); }
                catch (Exception e) { Plugin.Log.LogWarning($"[Tamer] saddle colour: {e.Message}"); }

                // Logs only real changes after the first paint, at most once per 0.2 seconds
                // across all saddles.
                if (before != code && Time.unscaledTime - lastLog > 0.2f && before != null)
                {
                    lastLog = Time.unscaledTime;
                    Plugin.Log.LogInfo($"[Tamer] saddle colour changed on {Util.PrefabName(t.gameObject)}: {(string.IsNullOrEmpty(before) ? "none" : before)} -> {(string.IsNullOrEmpty(code) ? "none" : code)} (texture size {size}, {slots.Count} renderers)");
                }
                // Recorded even when Paint threw, so the same code is repainted only if Intact
                // fails or an input changes.
                applied = code;
                appliedFor = id;
                appliedSize = size;
            }

            void SendNow()
            {
                // Cleared before the RPC, so an RPC that throws is not retried; invalid codes are
                // sent as an empty string.
                string code = pendingSend;
                pendingSend = null;
                lastSend = Time.unscaledTime;
                try
                {
                    if (nv != null && nv.IsValid())
                        nv.InvokeRPC("HF_SaddleDye", core.SaddleRules.ValidDye(code) ? code : "");
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[Tamer] saddle colour send: {e.Message}"); }
            }

            // False once something else has replaced our material instances or their textures.
            bool Intact()
            {
                // A destroyed renderer, a swapped material or a replaced main texture counts as
                // not intact; indexes are compared up to the shorter array.
                foreach (Slot slot in slots)
                {
                    if (slot.R == null) return false;
                    Material[] mats = slot.R.sharedMaterials;
                    for (int i = 0; i < slot.Inst.Length && i < mats.Length; i++)
                    {
                        if (slot.Inst[i] == null) continue;
                        if (mats[i] != slot.Inst[i]) return false;
                        if (slot.Want[i] != null && slot.Inst[i].GetTexture(MainTex) != slot.Want[i]) return false;
                    }
                }
                return true;
            }

            void Paint(GameObject go, string code, int size)
            {
                // Old textures stay alive until the new ones are set and are released at the end,
                // so no material is left pointing at a freed texture.
                List<Texture> old = made.ToList();
                made.Clear();
                DyeModule.Dye dye = DyeModule.Decode(code);
                // If the saddle has a child named HF_SaddleVisual, only its renderers are painted;
                // otherwise the whole saddle is.
                Transform visual = go.transform.Find("HF_SaddleVisual");
                GameObject target = visual != null ? visual.gameObject : go;

                foreach (Renderer r in target.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;

                    // Renderers are matched to existing slots by reference.
                    Slot slot = slots.Find(x => x.R == r);
                    // The renderer's materials were swapped under us: drop our copies.
                    if (slot != null && !SameMats(r, slot))
                    {
                        foreach (Material m in slot.Inst)
                            if (m != null) Destroy(m);
                        slots.Remove(slot);
                        slot = null;
                    }
                    if (slot == null)
                    {
                        // Without a dye, a renderer with no slot keeps its shared materials and no
                        // instances are created.
                        if (!dye.Any) continue;
                        Material[] shared = r.sharedMaterials;
                        // Reading materials creates per-renderer instances; this component owns
                        // them and destroys them on a swap or on destroy.
                        Material[] inst = r.materials;
                        slot = new Slot { R = r, Base = shared, Inst = inst, Want = new Texture[inst.Length] };
                        slots.Add(slot);
                    }

                    for (int i = 0; i < slot.Inst.Length; i++)
                    {
                        Material src = slot.Base[i];
                        Material mat = slot.Inst[i];
                        // Materials without a main texture are skipped.
                        if (src == null || mat == null || !src.HasProperty("_MainTex")) continue;

                        Texture tex = DyeRegions.Original(src.GetTexture("_MainTex"));
                        Texture metal = src.HasProperty("_MetallicGlossMap") ? src.GetTexture("_MetallicGlossMap") : null;
                        // The atlas has no metal map on its material, so the one kept in hfMetal
                        // is used.
                        if (metal == null && tex == hfAtlas) metal = hfMetal;

                        // The texture is analysed only when a dye is set; it is recoloured only
                        // when the analysis says the dye affects it.
                        DyeRegions.Analysis info = dye.Any && tex != null ? DyeRegions.Analyse(tex, metal) : null;
                        Texture2D recoloured = dye.Any && DyeRegions.Affects(info, dye) ? DyeRegions.Recolor(tex, metal, dye, size) : null;
                        // Without a recolour the source texture is shown, which also undoes an
                        // earlier dye.
                        Texture shown = recoloured != null ? recoloured : tex;
                        mat.SetTexture(MainTex, shown);
                        slot.Want[i] = shown;
                        if (recoloured != null) made.Add(recoloured);

                        // Example: a base colour of (0.8, 0.6, 0.4, 1) with a tint of (0.5, 1, 1)
                        // becomes (0.4, 0.6, 0.4, 1), keeping alpha. Otherwise the base colour is
                        // restored, clearing any earlier tint.
                        if (src.HasProperty("_Color"))
                        {
                            Color baseColour = src.GetColor("_Color");
                            if (dye.Any && recoloured == null)
                            {
                                // No texture to recolour: tint the material colour instead.
                                Color tint = DyeRegions.FallbackTint(dye, info);
                                mat.SetColor(ColorId, new Color(baseColour.r * tint.r, baseColour.g * tint.g, baseColour.b * tint.b, baseColour.a));
                            }
                            else
                            {
                                mat.SetColor(ColorId, baseColour);
                            }
                        }
                    }
                }

                // Released only after every material shows its new texture.
                foreach (Texture tex in old) DyeRegions.Release(tex);
            }

            /// <summary>
            /// True only when the renderer still shows exactly our instances, in the same order.
            /// </summary>
            static bool SameMats(Renderer r, Slot s)
            {
                Material[] mats = r.sharedMaterials;
                if (mats.Length != s.Inst.Length) return false;
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] != s.Inst[i]) return false;
                return true;
            }

            /// <summary>
            /// Releases the textures and destroys the material instances this component created.
            /// </summary>
            void OnDestroy()
            {
                foreach (Texture tex in made) DyeRegions.Release(tex);
                made.Clear();
                foreach (Slot slot in slots)
                    foreach (Material m in slot.Inst)
                        if (m != null) Destroy(m);
                slots.Clear();
            }
        }

        [HarmonyPatch]
        static partial class SaddlePatches
        {
            /// <summary>
            /// Runs on both Awake and CopyOtherDB, so the saddle rename applies whichever path
            /// fills the database.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake)), HarmonyPostfix]
            static void DbAwake(ObjectDB __instance) { RenameSaddle(__instance); }

            [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB)), HarmonyPostfix]
            static void DbCopy(ObjectDB __instance) { RenameSaddle(__instance); }

            /// <summary>
            /// The prefix runs before the game's Awake sets the creature up.
            /// </summary>
            [HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake)), HarmonyPrefix]
            static void Uni(Tameable __instance) { UseUniversal(__instance); }

            // Registers the synced colour RPC on a saddleable creature and adds the
            // colour and visual components.
            [HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake)), HarmonyPostfix]
            static void Wire(Tameable __instance)
            {
                try
                {
                    // Only creatures with a saddle get the RPC and components.
                    if (__instance.m_saddle == null) return;
                    ZNetView nv = tameNv(__instance);
                    if (nv == null || !nv.IsValid()) return;

                    var t = __instance;
                    // The lambda captures this creature, so each view routes the dye RPC to its
                    // own Tameable.
                    nv.Register<string>("HF_SaddleDye", (long sender, string code) => RpcSaddleDye(t, sender, code));
                    // Added once; a second Awake does not stack components.
                    if (t.GetComponent<SaddleLook>() == null) t.gameObject.AddComponent<SaddleLook>().Init(t);
                    EnsureVisual(t);
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[Tamer] saddle wire: {e.Message}"); }
            }

            // With universal saddles on, any saddle item can be put on a tame
            // creature: it is seated, one item is taken from the inventory and the
            // colour stored on the item is passed on.
            [HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem)), HarmonyPrefix]
            static bool UseAny(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                try
                {
                    // Returning true lets the game's own UseItem run unchanged.
                    if (!UniOn || item == null || item.m_shared == null || __instance.m_saddle == null || user == null) return true;
                    if (!core.SaddleRules.IsSaddleName(item.m_shared.m_name)) return true;

                    ZNetView nv = tameNv(__instance);
                    if (nv == null || !nv.IsValid()) return true;
                    Character ch = __instance.GetComponent<Character>();
                    if (ch == null || !ch.IsTamed()) return true;

                    // Reports the use as handled and skips the original, so a second saddle is not
                    // consumed.
                    if (Saddled(__instance))
                    {
                        user.Message(MessageHud.MessageType.Center, __instance.GetHoverName() + " $hud_saddle_already");
                        __result = true;
                        return false;
                    }

                    // The colour the item remembers, sent after the saddle is seated.
                    string dye = item.m_customData != null && item.m_customData.TryGetValue("HF_Dye", out string d) ? d : "";
                    // AddSaddle goes out first, then one item is taken from the stack, and the dye
                    // RPC follows; an invalid code is sent as no dye.
                    nv.InvokeRPC("AddSaddle");
                    user.GetInventory().RemoveOneItem(item);
                    nv.InvokeRPC("HF_SaddleDye", (core.SaddleRules.ValidDye(dye) ? dye : ""));

                    user.Message(MessageHud.MessageType.Center, __instance.GetHoverName() + " $hud_saddle_ready");
                    // Handled here; returning false skips the game's UseItem.
                    __result = true;
                    return false;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[Tamer] use saddle: {e.Message}");
                    // On any error the game's own UseItem runs instead.
                    return true;
                }
            }

            // Remembers the saddle's colour while SpawnSaddle runs, so the dropped
            // item can carry it.
            [HarmonyPatch(typeof(Tameable), nameof(Tameable.SpawnSaddle)), HarmonyPrefix]
            static void SpawnPre(Tameable __instance)
            {
                try {
                    ZNetView nv = tameNv(__instance);
                    // Null when the view is unusable or the stored code is invalid, so no colour
                    // is copied.
                    spawnDye = nv != null && nv.IsValid() ? nv.GetZDO().GetString("HF_SaddleDye", "") : null;
                    if (!core.SaddleRules.ValidDye(spawnDye)) spawnDye = null;
                } catch (Exception e) { core.Diag.Quiet("TamerSaddle:593", e); spawnDye = null; }
            }
            /// <summary>
            /// A finalizer clears the colour even when SpawnSaddle throws, so it cannot attach to
            /// an unrelated later drop.
            /// </summary>
            [HarmonyPatch(typeof(Tameable), nameof(Tameable.SpawnSaddle)), HarmonyFinalizer]
            static void SpawnEnd() { spawnDye = null; }

            [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake)), HarmonyPostfix]
            static void DroppedSaddle(ItemDrop __instance)
            {
                try {
                    // Acts only during a SpawnSaddle call that has a valid colour.
                    if (string.IsNullOrEmpty(spawnDye)) return;
                    // Only saddle items take the colour; other items waking at the same time are
                    // skipped.
                    if (__instance.m_itemData?.m_shared == null || !core.SaddleRules.IsSaddleName(__instance.m_itemData.m_shared.m_name)) return;
                    if (__instance.m_itemData.m_customData == null) __instance.m_itemData.m_customData = new Dictionary<string, string>();
                    __instance.m_itemData.m_customData["HF_Dye"] = spawnDye;
                    // Cleared after the first saddle, so only one dropped item carries the colour.
                    spawnDye = null;
                } catch (Exception e) { core.Diag.Quiet("TamerSaddle:608", e); }
            }
        }
    }
}
