/*
 * Lets players right a capsized ship by holding Use on its hull. While the local player is heaving
 * and can pay stamina, the client sends a heave beat to the server every half second. The server
 * counts the sender as a helper for 1.2 seconds, but only if the ship is still capsized and the
 * player is within 16 units. Every quarter second the server advances each ship's progress from
 * its live helper count and reports the progress to the helpers. At full progress it asks the
 * ship's owner to right her and starts a six-second cooldown.
 */
using System.Collections.Generic;
using System.Linq;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules.Sail;

internal static class ShipRighting
{
    private class Effort
    {
        public float Progress;
        public float NextSend, CoolUntil;
        /// <summary>
        /// The value is the unscaled time at which that peer's last beat lapses. The number of
        /// entries is the helper count passed to the progress step.
        /// </summary>
        public readonly Dictionary<long, float> Helpers = new();   // peer → expiry
    }
    private static readonly Dictionary<ZDOID, Effort> efforts = new();

    // ---------------- client ----------------

    internal static void ClientTick()
    {
        if (!SeafaringModule.Feature(SeafaringModule.Righting)) return;
        var p = Player.m_localPlayer;
        if (p == null || p.IsDead() || p.IsAttached() || p.InPlaceMode()) { heaving = ZDOID.None; return; }

        var s = Hovered(p);
        if (s == null) { heaving = ZDOID.None; return; }

        bool use = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
        if (!use)
        {
            heaving = ZDOID.None;
            if (Time.time >= nextHint) { nextHint = Time.time + 6; p.Message(MessageHud.MessageType.Center, "Hold <color=yellow>$KEY_Use</color> on the hull to right her"); }
            return;
        }
        // Costs stamina while heaving.
        float cost = SeafaringModule.RightStamina.Value * Time.deltaTime;
        // The player must have 0.5 stamina beyond this frame's cost, so heaving stops with a
        // little stamina left.
        if (!p.HaveStamina(cost + 0.5f))
        {
            if (Time.time >= nextHint) { nextHint = Time.time + 3; p.Message(MessageHud.MessageType.Center, "Too winded to heave"); }
            heaving = ZDOID.None; return;
        }
        p.UseStamina(cost);
        heaving = s.Z.m_uid;
        // A beat every half second stays well inside the server's 1.2-second helper expiry, so a
        // steady hold keeps this player counted.
        if (Time.time >= nextBeat) { nextBeat = Time.time + 0.5f; ZRoutedRpc.instance?.InvokeRoutedRPC("HF_SF_Heave", heaving); }
        if (Time.time > progressUntil && Time.time >= nextHint)
        { nextHint = Time.time + 2; p.Message(MessageHud.MessageType.Center, "Heave!"); }
    }

    private static SeaShip Hovered(Player p)
    {
        var hover = p.GetHoverObject();
        var s = hover ? hover.GetComponentInParent<SeaShip>() : null;
        if (s == null || s.Z == null) return null;
        if (!SailRules.Capsized(s.transform.up.y)) return null;
        if (Vector3.Distance(p.transform.position, s.transform.position) > 14f) return null;
        return s;
    }
    private static float nextBeat, nextHint, progressUntil;
    private static ZDOID heaving = ZDOID.None;

    internal static void CliState(long sender, ZDOID id, float progress)
    {
        if (!ConfigSync.FromServer(sender)) return;
        var p = Player.m_localPlayer;
        if (p == null) return;
        // Server state has just arrived, so the plain "Heave!" hint in ClientTick is held back for
        // 1.2 seconds and the rune bar is not overwritten.
        progressUntil = Time.time + 1.2f;
        // Only notice big jumps so the message line isn't spammed.
        if (Mathf.Abs(progress - shownProgress) < 0.04f && progress < 1f) return;
        shownProgress = progress;
        // For example, progress 0.37 gives 4 bright runes and 6 dim ones.
        int n = Mathf.Clamp(Mathf.RoundToInt(progress * 10), 0, 10);
        p.Message(MessageHud.MessageType.Center, progress >= 1f ? "She rolls! Stand clear"
            : "Heave!  <color=#FFE6A8>" + new string('ᛟ', n) + "</color><color=#555048>" + new string('ᛟ', 10 - n) + "</color>");
    }
    private static float shownProgress = -1f;

    internal static void Reset() => efforts.Clear();

    // ---------------- server ----------------

    internal static void SrvHeave(long sender, ZDOID id)
    {
        if (!SeaNet.IsServer || !SeafaringModule.Feature(SeafaringModule.Righting)) return;
        var z = ZDOMan.instance?.GetZDO(id);
        var who = SeaNet.WhoIs(sender);
        if (z == null || who == null) return;
        var pref = ZNetScene.instance?.GetPrefab(z.GetPrefab());
        if (pref == null || pref.GetComponent<Ship>() == null) return;
        if (!CapsizedZ(z, out var pos)) return;
        if (Vector3.Distance(who.Pos, pos) > 16f) return;

        if (!efforts.TryGetValue(id, out var e)) efforts[id] = e = new Effort();
        // Beats during the cooldown are dropped, so a ship that was just righted builds no new
        // progress.
        if (Time.unscaledTime < e.CoolUntil) return;
        e.Helpers[sender] = Time.unscaledTime + 1.2f;
    }

    private static bool CapsizedZ(ZDO z, out Vector3 pos)
    {
        pos = z.GetPosition();
        return SailRules.Capsized((z.GetRotation() * Vector3.up).y);
    }

    private static float nextTick;

    internal static void ServerTick()
    {
        if (Time.unscaledTime < nextTick) return;
        // Progress steps by a fixed 0.25 seconds, because ticks are throttled to that interval.
        float dtR = 0.25f; nextTick = Time.unscaledTime + dtR;
        if (!SeafaringModule.Feature(SeafaringModule.Righting)) { efforts.Clear(); return; }

        foreach (var id in efforts.Keys.ToList())
        {
            var e = efforts[id];
            var z = ZDOMan.instance?.GetZDO(id);
            // An effort ends as soon as the ship's ZDO is gone or the ship is no longer capsized.
            if (z == null || !CapsizedZ(z, out _)) { efforts.Remove(id); continue; }
            float now = Time.unscaledTime;
            foreach (var k in e.Helpers.Where(kv => kv.Value < now).Select(kv => kv.Key).ToList())
                e.Helpers.Remove(k);
            if (now < e.CoolUntil) continue;

            e.Progress = SailRules.HeaveStep(e.Progress, e.Helpers.Count, dtR,
                SeafaringModule.RightSolo.Value, 0.08f);
            // An effort with no helpers and no progress left is removed rather than kept idle.
            if (e.Helpers.Count == 0 && e.Progress <= 0f) { efforts.Remove(id); continue; }

            bool done = e.Progress >= 1f;
            // Progress goes out every half second, and also at once on completion so helpers see
            // the final message.
            if (now >= e.NextSend || done)
            {
                e.NextSend = now + 0.5f;
                foreach (long peer in e.Helpers.Keys)
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer, "HF_SF_State", id, e.Progress);
            }
            if (done)
            {
                SeaNet.ToOwner(z, 0, "right", null, 4f);   // upright nudge force
                Plugin.Log.LogInfo($"[Seafaring] ship {id} righted by {e.Helpers.Count} helper(s)");
                // Progress and helpers are cleared before the cooldown, so the next righting
                // starts from zero.
                e.Progress = 0f; e.Helpers.Clear(); e.CoolUntil = now + 6f;
            }
        }
    }
}
