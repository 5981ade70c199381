/*
 * Keeps a ship's anchor state as one synced bool in its ZDO. Any client asks through `Request`,
 * and the ship's owner checks that the sender is aboard, writes the flag, forces a full stop on a
 * drop and broadcasts an effect RPC. On every peer, `Update` polls the flag, swaps the anchor and
 * chain models under the attach points and fires `Changed` when the state flips. `RPC_Fx` keeps
 * retrying the sound, visual and message until the synced value agrees with the announcement.
 * `HoldStill` damps drift using a frame delta from its caller.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;
#pragma warning disable CS8625

namespace Ixrilio.Modules.Knarr
{
    public class KnarrAnchor : MonoBehaviour
    {
        /// <summary>
        /// Harmony field refs read and write Ship's private `m_speed` directly; `SetSpeed` and
        /// `GetSpeed` are thin wrappers over this one.
        /// </summary>
        private static readonly AccessTools.FieldRef<Ship, Ship.Speed> s_speed = AccessTools.FieldRefAccess<Ship, Ship.Speed>("m_speed");
        // m_players is Ship's passenger list.
        private static readonly AccessTools.FieldRef<Ship, List<Player>> s_players = AccessTools.FieldRefAccess<Ship, List<Player>>("m_players");
        /// <summary>
        /// A stable hash gives every peer the same integer ZDO key for the anchor flag.
        /// </summary>
        public static readonly int s_anchorKey = StringExtensionMethods.GetStableHashCode("hf_knarr_anchor");
        private const string RpcSet = "HF_KnarrSetAnchor";
        private const string RpcFx = "HF_KnarrAnchorFx";
        private ZNetView nview;
        private Ship ship;
        private UnityEngine.Rigidbody body;
        private Transform attachAnchor, attachChain;
        /// <summary>
        /// `lastShown` and `shownInit` remember the last state applied to the models, so `Update`
        /// only acts when it changes.
        /// </summary>
        private bool lastShown;
        private bool shownInit;
        /// <summary>
        /// Deadline in `Time.time` for retrying the effect; 0 means no effect is pending.
        /// </summary>
        private float fxUntil;
        /// <summary>
        /// The last anchor state the effect was played for, so the same state is never announced
        /// twice.
        /// </summary>
        private bool fxState, fxInit;
        public static event Action<Ship, bool> Changed;
        /// <summary>
        /// Last value passed to `Changed`, shared by `Update` and `TryFx` so a flip seen by both
        /// fires once.
        /// </summary>
        private bool lastRaised, raisedInit;

        internal static void SetSpeed(Ship s, Ship.Speed v) => s_speed(s) = v;
        internal static Ship.Speed GetSpeed(Ship s) => s_speed(s);

        /// <summary>
        /// Returns false for a null ship, a missing view or an invalid ZDO, so an unknown state
        /// reads as raised.
        /// </summary>
        public static bool IsDropped(Ship s)
        {
            if (s == null) return false;
            var nv = s.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() && nv.GetZDO().GetBool(s_anchorKey);
        }

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            ship = GetComponent<Ship>();
            body = GetComponent<Rigidbody>();
            attachAnchor = transform.Find("attach_anchor");
            attachChain = transform.Find("attach_anchor_chain");
            // Without a ZDO no RPCs are registered; `Request` also refuses to send while the view
            // is invalid.
            if (nview == null || nview.GetZDO() == null) return;
            nview.Register<bool>(RpcSet, RPC_SetAnchor);
            nview.Register<bool>(RpcFx, RPC_Fx);
        }

        // Asks the ship's owner to drop or raise the anchor; the owner decides.
        public void Request(bool drop)
        {
            // The RPC is sent to the view's owner, and `RPC_SetAnchor` ignores it on any other
            // peer.
            if (nview != null && nview.IsValid()) nview.InvokeRPC(RpcSet, drop);
        }

        private bool SenderAboard(long sender)
        {
            // Matches the RPC sender id against each passenger's owner id; a ship with no
            // passenger list rejects everyone.
            var list = ship != null ? s_players(ship) : null;
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i];
                if (p != null && p.GetOwner() == sender) return true;
            }
            return false;
        }

        // Owner-only writer; everyone else asks through the RPC.
        private void RPC_SetAnchor(long sender, bool drop)
        {
            if (!nview.IsOwner()) return;
            // Only someone aboard may move this ship's anchor.
            if (!SenderAboard(sender))
            {
                K.Log.LogDebug($"[Knarr] anchor request from {sender} ignored: not aboard");
                return;
            }
            // A request for the state already set ends here without a broadcast, so no effect
            // replays.
            if (nview.GetZDO().GetBool(s_anchorKey) == drop) return;
            nview.GetZDO().Set(s_anchorKey, drop);
            if (drop)
            {
                // Full stop: engine to Stop and forward input cleared.
                SetSpeed(ship, Ship.Speed.Stop);
                // The synced forward input is also zeroed so the ship keeps no leftover thrust.
                nview.GetZDO().Set(ZDOVars.s_forward, 0);
            }
            // Broadcast to every peer, the owner included, after the ZDO write so receivers can
            // confirm against it.
            nview.InvokeRPC(ZNetView.Everybody, RpcFx, drop);
        }

        private void RPC_Fx(long sender, bool a)
        {
            // Only the owner's announcement counts. The effect is tried now and
            // retried for a few seconds until the synced state matches.
            if (nview == null || !nview.IsValid() || sender != nview.GetZDO().GetOwner()) return;
            // Three seconds is how long a peer waits for the ZDO to catch up before giving up on
            // the effect.
            fxUntil = Time.time + 3f;
            TryFx();
        }

        private void TryFx()
        {
            // Exits when nothing is pending; once the window lapses the pending effect is dropped.
            if (fxUntil <= 0f) return;
            if (Time.time > fxUntil) { fxUntil = 0f; return; }
            bool a = nview.GetZDO().GetBool(s_anchorKey);
            // Example: a drop is announced while this peer's ZDO still reads false and fxState is
            // false; it returns here and `Update` retries until true arrives or three seconds
            // pass.
            if (fxInit && a == fxState) return;
            fxInit = true;
            fxState = a;
            fxUntil = 0f;
            // Effect position falls back from the chain point to the anchor point to the ship
            // itself.
            Vector3 p = attachChain ? attachChain.position : attachAnchor ? attachAnchor.position : transform.position;
            if (ship != null && ship.m_changeSailPosEffect != null)
                ship.m_changeSailPosEffect.Create(p, Quaternion.identity);
            var me = Player.m_localPlayer;
            // Only a local player within 40 units of the ship sees the message.
            if (me != null && Vector3.Distance(me.transform.position, transform.position) < 40f)
                me.Message(MessageHud.MessageType.TopLeft, a ? "$hf_knarr_msg_dropped" : "$hf_knarr_msg_raised");
            Raise(a);
        }

        private void Update()
        {
            if (nview == null || !nview.IsValid()) return;
            bool a = nview.GetZDO().GetBool(s_anchorKey);
            // The first poll seeds fxState with the loaded value, so a ship that spawns already
            // anchored plays no effect.
            if (!fxInit) { fxInit = true; fxState = a; }
            if (fxUntil > 0f) TryFx();
            // The first pass sets the models without raising an event; later passes act only on a
            // change.
            if (shownInit && a == lastShown) return;
            bool edge = shownInit;   // only an actual flip is raised
            shownInit = true;
            lastShown = a;
            if (edge) Raise(a);
            if (attachAnchor)
            {
                Show(attachAnchor, "stowed", !a);
                Show(attachAnchor, "dropped", a);
            }
            if (attachChain) Show(attachChain, "chain", a);
        }

        // Fires Changed once per state flip.
        private void Raise(bool d)
        {
            // Repeats are dropped, so `TryFx` and `Update` reporting the same flip fire `Changed`
            // once.
            if (raisedInit && lastRaised == d) return;
            raisedInit = true;
            lastRaised = d;
            // Subscriber exceptions are logged as warnings so they cannot break `Update` or the
            // RPC handler.
            try { Changed?.Invoke(ship, d); }
            catch (Exception e) { K.Log.LogWarning("[Knarr] anchor UI: " + e.Message); }
        }

        private static void Show(Transform parent, string child, bool on)
        {
            var t = parent.Find(child);
            if (t) t.gameObject.SetActive(on);
        }

        // Damps horizontal drift and yaw, leaving the hull free to pitch, roll
        // and settle on its own.
        internal void HoldStill(float dt)
        {
            // With no Rigidbody there is nothing to damp.
            if (body == null) return;
            // k = 1 − e^(−grip·dt) makes the damping independent of frame rate; with grip 2 and dt
            // 0.02, k ≈ 0.039, and after one second about e^−2 ≈ 13.5% of the horizontal and yaw
            // speed remains.
            float k = 1f - Mathf.Exp(-K.AnchorGrip.Value * dt);
            var v = body.linearVelocity; v.x -= v.x * k; v.z -= v.z * k;
            body.linearVelocity = v;
            var av = body.angularVelocity; av.y -= av.y * k;
            body.angularVelocity = av;
        }
    }
}
