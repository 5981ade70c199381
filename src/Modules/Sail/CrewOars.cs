using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules.Sail;

/// <summary>
/// Crew rowing. A player seated on an oar bench of a Knarr with benches rows while the ship is at
/// Slow or Back, spending their own stamina, and tells the server so every 2 s. The server counts
/// the rowers whose own position is at their bench and hands the count to the ship's owner, whose
/// physics step scales the rowing force by the crew bonus. Seafarer's rowing bonus and the crew's
/// never stack: the larger counts, capped at x1.5.
/// </summary>
[HarmonyPatch]
internal static class CrewOars
{
    private const float Beat = 2f;        // a rower's ping, s
    private const float Lapse = 5f;       // the server forgets a rower after this long without one
    private const float Resume = 0.3f;    // a spent rower starts again at this share of stamina

    // ---------------- client ----------------

    private static ZDOID rowing = ZDOID.None;
    private static int rowSeat = -1;
    private static bool spent;
    private static float nextBeat;

    internal static void ClientTick()
    {
        var p = Player.m_localPlayer;
        SeaShip s = null; int seat = -1;
        if (p != null && !p.IsDead() && SeafaringModule.Feature(SeafaringModule.CrewRowing))
        {
            var at = SeaShip.AttachPoint(p);
            s = at != null ? at.GetComponentInParent<SeaShip>() : null;
            seat = s != null && s.knarr && s.Z != null ? s.SeatOf(p) : -1;
        }
        Ship.Speed speed = seat >= 0 ? s.ship.GetSpeedSetting() : Ship.Speed.Stop;
        bool stroke = seat >= 0 && (speed == Ship.Speed.Slow || speed == Ship.Speed.Back);
        if (stroke)
        {
            spent = !SailRules.CanRow(p.GetStamina(), p.GetMaxStamina(), spent, Resume);
            if (spent) stroke = false;
            else p.UseStamina(SeafaringModule.RowStamina.Value * Time.deltaTime);
        }
        if (stroke)
        {
            ZDOID id = s.Z.m_uid;
            // A new bench or ship is told at once, then every Beat.
            if (id != rowing || seat != rowSeat || Time.time >= nextBeat)
            {
                rowing = id; rowSeat = seat; nextBeat = Time.time + Beat;
                ZRoutedRpc.instance?.InvokeRoutedRPC(SeaNet.RpcRow, id, seat);
            }
            return;
        }
        // Leaving the oar is told once, so the count drops before the rower lapses.
        if (!rowing.IsNone())
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(SeaNet.RpcRow, rowing, -1);
            rowing = ZDOID.None; rowSeat = -1;
        }
    }

    // ---------------- server ----------------

    // ship -> rower peer -> (bench, time of the last ping)
    private static readonly Dictionary<ZDOID, Dictionary<long, (int seat, float at)>> crews = new();
    private static readonly Dictionary<ZDOID, int> sent = new();
    private static float nextTick;

    internal static void SrvRow(long sender, ZDOID id, int seat)
    {
        if (!SeaNet.IsServer) return;
        if (seat < 0) { if (crews.TryGetValue(id, out var c0)) c0.Remove(sender); return; }
        if (!SeafaringModule.Feature(SeafaringModule.CrewRowing)) return;
        var z = ZDOMan.instance?.GetZDO(id);
        var who = SeaNet.WhoIs(sender);
        if (z == null || who == null || !SeafaringModule.IsKnarr(z)) return;
        if (!SailRules.Has(z.GetInt(SeafaringModule.ZUpg), SailRules.Upg.Benches)) return;
        // The rower's own position, in the ship's frame, must be at that bench.
        Vector3 l = SeaNet.Local(z, who.Pos);
        if (!SailRules.AtSeat(seat, l.x, l.y, l.z, 1.2f)) return;
        if (!crews.TryGetValue(id, out var c)) crews[id] = c = new Dictionary<long, (int, float)>();
        // One rower per bench: a bench another peer pinged is not taken over.
        foreach (var kv in c) if (kv.Key != sender && kv.Value.seat == seat) return;
        c[sender] = (seat, Time.unscaledTime);
    }

    internal static void ServerTick()
    {
        if (Time.unscaledTime < nextTick) return;
        nextTick = Time.unscaledTime + Beat;
        float now = Time.unscaledTime;
        foreach (var id in crews.Keys.ToList())
        {
            var c = crews[id];
            foreach (long k in c.Where(kv => now - kv.Value.at > Lapse).Select(kv => kv.Key).ToList()) c.Remove(k);
            var z = ZDOMan.instance?.GetZDO(id);
            int n = c.Count;
            if (z == null) { crews.Remove(id); sent.Remove(id); continue; }
            // The owner's count lasts 7 s, so a steady crew is resent each tick; an empty one is
            // told once, then forgotten.
            if (n > 0 || (sent.TryGetValue(id, out int was) && was > 0)) SeaNet.ToOwner(z, 0, "rowers", null, n);
            sent[id] = n;
            if (n == 0) { crews.Remove(id); sent.Remove(id); }
        }
    }

    internal static void Reset()
    {
        crews.Clear(); sent.Clear();
        rowing = ZDOID.None; rowSeat = -1; spent = false;
    }

    // ---------------- owner ----------------

    // The owner's physics step rows harder with a crew. Runs after Seafarer's prefix and puts its
    // own change back before Seafarer's postfix, so each restores what it saw.
    [HarmonyPrefix, HarmonyPriority(Priority.Low)]
    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
    private static void Row(Ship __instance, out float __state)
    {
        __state = __instance.m_backwardForce;
        try
        {
            var s = __instance.GetComponent<SeaShip>();
            int n = s != null ? s.Rowers : 0;
            if (n <= 0) return;
            float crew = 1f + SailRules.CrewBonus(n, SeafaringModule.RowFirst.Value, SeafaringModule.RowRatio.Value, SeafaringModule.RowCap.Value);
            float seafarer = Seafarer();
            // The force seen here already carries Seafarer's multiplier.
            __instance.m_backwardForce = __state / seafarer * SailRules.RowMult(seafarer, crew);
        }
        catch (System.Exception e) { Diag.Quiet("Seafaring:row", e); }
    }

    [HarmonyPostfix, HarmonyPriority(Priority.High)]
    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
    private static void Rowed(Ship __instance, float __state) => __instance.m_backwardForce = __state;

    // Seafarer's rowing multiplier while that module is on, else 1.
    private static float Seafarer()
    {
        var on = Options.Find("Sailing", "Enabled");
        var mult = Options.Find("Sailing", "RowSpeedMultiplier");
        if (on == null || mult == null || !(on.Boxed is bool b && b) || !(mult.Boxed is float f)) return 1f;
        return Mathf.Clamp(f, 1f, 1.5f);
    }
}
