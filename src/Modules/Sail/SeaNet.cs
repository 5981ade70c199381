using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Ixrilio.Core;
using SR = Ixrilio.Core.SeaIndexRules;

namespace Ixrilio.Modules.Sail {
  /// <summary>
  /// Network plumbing for Seafaring: server RPCs with flood limits, a pay/do round trip, and owner-acknowledged
  /// writes to a ship's own data. <para/>
  /// Writes: ZDO *owner* sync can lag, so <see cref="ToOwner"/> resends a small package to the ship's current
  /// owner until the ship's data shows the change, or gives up and tells the requester after a deadline.
  /// </summary>
  internal static class SeaNet {
    internal const string RpcReq = "HF_SF_Req";         // client → server: orders for a ship
    internal const string RpcPay = "HF_SF_Pay";         // server → client: pay-or-die for an action
    internal const string RpcPaid = "HF_SF_Paid";       // client → server: paid (or declined)
    internal const string RpcMsg = "HF_SF_Msg";         // server → client: say this
    internal const string RpcRefund = "HF_SF_Refund";   // server → client: a pay that didn't go through
    internal const string RpcApply = "HF_SF_Apply";     // server → owner: apply a package
    internal const string RpcRow = "HF_SF_Row";         // client → server: take / leave an oar
    internal const string RpcHeave = "HF_SF_Heave";     // client → server: drag the ship back onto her keel
    internal const string RpcPower = "HF_SF_Power";
    internal const string RpcGift = "HF_SF_Gift";       // server → client
    internal const string RpcState = "HF_SF_State";     // server → client

    internal static readonly SR.Limiter limReq = new SR.Limiter(12f, 4f);
    internal static readonly SR.Limiter limPaid = new SR.Limiter(12f, 4f);
    internal static readonly SR.Limiter limRow = new SR.Limiter(4f, 1f);
    internal static readonly SR.Limiter limHeave = new SR.Limiter(6f, 4f);
    /// <summary>Incoming Seafaring messages amounting to a flood from one player; they are ignored and counted here.</summary>
    internal static int Limited;
    private static readonly SenderRules.RateLog limLog = new SenderRules.RateLog();
    private static readonly FieldInfo zdosById = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

    internal class Who {
      public long Peer, Player;
      public string Name = "?";
      public Vector3 Pos;
      public bool Admin;
      public ZDOID Char;
    }

    /// <summary>An order a player can give for a ship. Check returns an error (or null) and the cost they must pay
    /// for it; no cost means it is applied at once. Apply runs on the server with validation done.</summary>
    internal class Action {
      public string Id;
      public Func<Who, ZDO, string, (string error, string cost, string label)> Check;
      public Action<Who, ZDO, string> Apply;
    }
    internal static readonly Dictionary<string, Action> Actions = new Dictionary<string, Action>();

    private class Pending { public long Peer; public float Until; public ZDOID Ship; public string Act, Arg, Cost; }
    private static readonly Dictionary<long, Pending> pending = new Dictionary<long, Pending>();
    private class Busy { public ZDOID Ship; public float Until, Since; }
    private static readonly Dictionary<string, Busy> busy = new Dictionary<string, Busy>();
    private static readonly Dictionary<long, Pending> late = new Dictionary<long, Pending>();
    private class Expect {
      public ZDOID Ship;
      public string Op;
      public ZPackage Args;
      public Func<ZDO, bool> Done;
      public float Next, Until, Made;
      public long Peer;
    }
    private static readonly List<Expect> expects = new List<Expect>();
    private static ZRoutedRpc regFor;
    private static long nonce;

    internal static void Register() {
      var rpc = ZRoutedRpc.instance;
      // Handlers are registered again only when the ZRoutedRpc instance changes, which avoids
      // double registration on the same session.
      if (rpc == null || rpc == regFor) return;
      regFor = rpc;
      rpc.Register<ZDOID, string, string>(RpcReq, (s, id, act, arg) => { if (Let(limReq, s, "request")) SrvReq(s, id, act, arg); });
      rpc.Register<long, string, string>(RpcPay, CliPay);
      rpc.Register<long, bool>(RpcPaid, (s, n, ok) => { if (Let(limPaid, s, "paid")) SrvPaid(s, n, ok); });
      // Only messages from the server are shown.
      rpc.Register<string>(RpcMsg, (s, m) => { if (!ConfigSync.FromServer(s)) return; Util.Msg(m); Ledger.Refresh(); });
      rpc.Register<string>(RpcRefund, CliRefund);
      rpc.Register<ZDOID, int>(RpcRow, (s, id, seat) => { if (Let(limRow, s, "row")) CrewOars.SrvRow(s, id, seat); });
      rpc.Register<ZDOID>(RpcHeave, (s, id) => { if (Let(limHeave, s, "heave")) ShipRighting.SrvHeave(s, id); });
      rpc.Register<string, float>(RpcGift, Stand.CliGift);
      rpc.Register<ZDOID, float>(RpcState, ShipRighting.CliState);
    }

    // Server only: refuse a flood, quietly. One misbehaving client must not delay the answers to everyone else.
    private static bool Let(SR.Limiter l, long sender, string what) {
      // Only the server applies the limits. On any other peer every message passes.
      if (!IsServer || l.Allow(sender, Time.realtimeSinceStartup)) return true;
      Limited++;
      if (limLog.ShouldLog(sender, Time.realtimeSinceStartup, out int skipped))
        Plugin.Log.LogWarning($"[Seafaring] too many {what} messages from {sender}; ignoring the extra ones"
          + (skipped > 0 ? $" ({skipped} more since the last note)" : ""));
      return false;
    }

    internal static void Reset() {
      // The nonce restarts, so payment numbers from before a reset cannot match new ones.
      pending.Clear(); expects.Clear(); busy.Clear(); late.Clear(); nonce = 0;
      limReq.Clear(); limPaid.Clear(); limRow.Clear(); limHeave.Clear();
    }

    internal static bool IsServer => ConfigSync.IsServer;

    internal static void Tell(long peer, string m) {
      if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcMsg, m);
    }

    internal static Who WhoIs(long sender) {
      var net = ZNet.instance;
      if (net == null) return null;
      // The sender is the host's own session, so it is described from the local player and always
      // counted as admin.
      if (sender == ZDOMan.GetSessionID() || sender == ZNet.GetUID()) {
        var lp = Player.m_localPlayer;
        if (lp == null) return null;
        return new Who { Peer = sender, Player = lp.GetPlayerID(), Name = lp.GetPlayerName(), Pos = lp.transform.position, Admin = true, Char = lp.GetZDOID() };
      }
      var peer = net.GetPeer(sender);
      if (peer == null) return null;
      var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
      if (zdo == null) return null;
      var w = new Who { Peer = sender, Player = zdo.GetLong(ZDOVars.s_playerID), Name = zdo.GetString(ZDOVars.s_playerName, ""), Pos = zdo.GetPosition(), Char = peer.m_characterID };
      // If the admin lookup throws, Admin stays false.
      try { w.Admin = net.PlayerIsAdmin(new Splatform.PlatformUserID(peer.m_socket.GetHostName())); }
      catch (Exception ex) { Diag.Quiet("SeaNet:admin", ex); }
      return w;
    }

    // ---- placing things on a moving ship ---------------------------------------------------------

    /// <summary>World point expressed in the ship's own frame.</summary>
    internal static Vector3 Local(ZDO ship, Vector3 world) {
      Vector3 p = ship.GetPosition(); Quaternion r = ship.GetRotation();
      SailRules.ToLocal(world.x, world.y, world.z, p.x, p.y, p.z, r.x, r.y, r.z, r.w, out float x, out float y, out float z);
      return new Vector3(x, y, z);
    }

    internal static bool Aboard(ZDO ship, Vector3 world) {
      Vector3 l = Local(ship, world);
      return SailRules.AboardKnarr(l.x, l.y, l.z);
    }

    internal static IEnumerable<ZDO> AllZdos() {
      // The field is private and read by reflection. If it is absent, the result is empty rather
      // than an error.
      var all = zdosById?.GetValue(ZDOMan.instance) as IDictionary<ZDOID, ZDO>;
      return all != null ? all.Values : Enumerable.Empty<ZDO>();
    }

    // The tier on offer near a point: the station is level 1 plus the distinct extensions of it actually
    // standing beside it, which is the same arithmetic the game uses for its own upgrade menus. Returns 0 if
    // no such station stands there.
    internal static int StationLevelNear(Vector3 at, string station, float range, out string name) {
      name = station; int best = 0;
      var zs = ZNetScene.instance; if (zs == null) return 0;
      var exts = SeaIndex.All(SR.Kind.Extension);
      string found = null;
      SeaIndex.Each(SR.Kind.Station, z => {
        if (Vector3.Distance(z.GetPosition(), at) > range) return;
        var go = zs.GetPrefab(z.GetPrefab()); var cs = go != null ? go.GetComponent<CraftingStation>() : null;
        if (cs == null || (!string.Equals(cs.m_name, station, StringComparison.OrdinalIgnoreCase) && !string.Equals(go.name, station, StringComparison.OrdinalIgnoreCase))) { /* not the station asked for */ return; }
        found = cs.m_name;
        var have = new HashSet<int>();
        foreach (var e in exts) {
          // The 25 m test is a cheap first cut. The extension's own m_maxStationDistance decides
          // in the end.
          if (Vector3.Distance(e.GetPosition(), z.GetPosition()) > 25f) continue;
          var eg = zs.GetPrefab(e.GetPrefab()); var st = eg != null ? eg.GetComponent<StationExtension>() : null;
          if (st == null || st.m_craftingStation == null || st.m_craftingStation.m_name != cs.m_name) continue;
          if (Vector3.Distance(e.GetPosition(), z.GetPosition()) > st.m_maxStationDistance) continue;
          // The set holds prefab hashes, so duplicates of one extension count once. For example,
          // two of one kind plus one of another give level 3.
          have.Add(e.GetPrefab());
        }
        // With several matching stations in range, the highest level wins.
        best = Math.Max(best, 1 + have.Count);
      });
      if (found != null) name = found;
      return best;
    }

    internal static void Add(Action a) { Actions[a.Id] = a; }

    // ---- the ship's busyness, so no two things are placed on her at once ---------------------------

    internal static string BusyKey(ZDOID ship, string act, string arg) => $"{ship.UserID}:{ship.ID}|{act}|{arg}";

    // ---- client → server: a request to do something to a ship --------------------------------------

    internal static void Request(ZDOID ship, string act, string arg) {
      Register();
      ZRoutedRpc.instance?.InvokeRoutedRPC(RpcReq, ship, act, arg ?? "");
    }

    private static void SrvReq(long sender, ZDOID id, string act, string arg) {
      if (!IsServer) return;
      if (!SeafaringModule.On) { Tell(sender, "Seafaring is off on this server"); return; }
      var who = WhoIs(sender); var zdo = ZDOMan.instance.GetZDO(id);
      if (who == null || zdo == null || !Actions.TryGetValue(act ?? "", out var a)) { Tell(sender, "That ship isn't loaded"); return; }
      // A player cannot stall the server by asking for hundreds of paid things; only a handful may be pending at a time.
      if (pending.Values.Where(p => p.Peer == sender).Count() > 4) { Tell(sender, "One thing at a time"); return; }
      var (err, cost, label) = a.Check(who, zdo, arg ?? "");
      if (err != null) { Tell(sender, err); return; }
      // An order with no cost is applied at once and sets no busy mark.
      if (string.IsNullOrEmpty(cost)) { a.Apply(who, zdo, arg ?? ""); Plugin.Log.LogInfo($"[Seafaring] {who.Name} ({who.Player}) {act} {arg} on {id}"); return; }
      var key = BusyKey(id, act, arg ?? "");
      // The key holds the action and its argument, so different orders on the same ship do not
      // block each other.
      if (busy.TryGetValue(key, out var b) && Time.unscaledTime < b.Until) { Tell(sender, "Someone is already doing that on this ship; wait a moment"); return; }
      // The busy mark lasts 25 seconds, longer than the 20-second payment window, so the mark
      // still covers a payment that arrives at the edge of that window.
      busy[key] = new Busy { Ship = id, Since = Time.unscaledTime, Until = Time.unscaledTime + 25f };
      long n = ++nonce;
      pending[n] = new Pending { Peer = sender, Until = Time.unscaledTime + 20f, Ship = id, Act = act, Arg = arg ?? "", Cost = cost };
      ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcPay, n, cost, label ?? act);
    }

    // Client: pay, or say you cannot. No-cost mode pays without taking anything.
    private static void CliPay(long sender, long n, string cost, string label) {
      if (!ConfigSync.FromServer(sender)) return;
      var lp = Player.m_localPlayer; var c = Util.ParseCost(cost);
      // In no-cost mode Pay is never called, so nothing is taken.
      bool ok = lp != null && (lp.NoCostCheat() || Util.Pay(lp, c));
      if (!ok) Util.Msg("You lack the materials for " + label + " (" + Util.CostText(c) + ")");
      ZRoutedRpc.instance.InvokeRoutedRPC(RpcPaid, n, ok);
    }

    // Server: they paid (or not). Apply and report; a check that fails after paying is refunded here.
    private static void SrvPaid(long sender, long n, bool ok) {
      if (!IsServer) return;
      // An unknown number, another sender's number or an expired entry lands here. Only an answer
      // of paid is refunded; a decline took nothing.
      if (!pending.TryGetValue(n, out var p) || p.Peer != sender || Time.unscaledTime > p.Until) {
        // They paid, but the answer came too late to use.
        if (ok && late.TryGetValue(n, out var l) && l.Peer == sender) { late.Remove(n); ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcRefund, l.Cost); Tell(sender, "Too slow; not done, your materials were returned"); }
        // Still pending, but the seconds ran out: drop it, and return what was taken if they paid.
        else if (pending.TryGetValue(n, out var o) && o.Peer == sender && Time.unscaledTime > o.Until) {
          pending.Remove(n); busy.Remove(BusyKey(o.Ship, o.Act, o.Arg));
          if (ok) { ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcRefund, o.Cost); Tell(sender, "Too slow; not done, your materials were returned"); }
        }
        return;
      }
      pending.Remove(n);
      var b = BusyKey(p.Ship, p.Act, p.Arg);
      // A decline releases the ship. Nothing was taken, so nothing is refunded.
      if (!ok) { busy.Remove(b); return; }
      var who = WhoIs(sender); var zdo = ZDOMan.instance.GetZDO(p.Ship);
      // Check runs again because the ship or the player may have changed during the round trip.
      // Any error after payment refunds the full cost.
      var why = who == null || zdo == null || !Actions.TryGetValue(p.Act, out var a) ? "the ship went away" : a.Check(who, zdo, p.Arg).error;
      if (why != null) {
        busy.Remove(b);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcRefund, p.Cost);
        Tell(sender, "Not done (" + why + "); your materials were returned");
        Plugin.Log.LogInfo($"[Seafaring] {who?.Name} {p.Act} refused after paying ({why}); refunded {p.Cost}");
        return;
      }
      // The writes below (owner-acknowledged until the ship's data shows them) can be resent by the
      // server for 60 seconds; a busy mark lasting that long covers the acknowledgement (cleared once the
      // data shows, see ServerTick).
      if (busy.TryGetValue(b, out var bb)) bb.Until = Time.unscaledTime + 60f;
      Actions[p.Act].Apply(who, zdo, p.Arg);
      Plugin.Log.LogInfo($"[Seafaring] {who.Name} ({who.Player}) paid {p.Cost} for {p.Act} {p.Arg} on {p.Ship}");
    }

    // Client: a paid operation did not go through; the items are returned (or dropped when they don't fit).
    private static void CliRefund(long sender, string cost) {
      if (!ConfigSync.FromServer(sender)) return;
      var lp = Player.m_localPlayer;
      // Players in no-cost mode paid nothing, so they receive nothing back.
      if (lp == null || lp.NoCostCheat()) return;
      foreach (var (name, n) in Util.ParseCost(cost)) {
        var prefab = Util.Item(name); if (prefab == null) continue;
        int left = n;
        while (left > 0) {
          // The Max(1, …) keeps the loop finite if a stack size of 0 is reported. For example, 120
          // items with a stack of 50 come back as 50, 50 and 20.
          int take = Math.Min(left, Math.Max(1, prefab.m_itemData.m_shared.m_maxStackSize));
          left -= take;
          var it = prefab.m_itemData.Clone();
          it.m_stack = take;
          it.m_dropPrefab = prefab.gameObject;
          if (lp.GetInventory().CanAddItem(it, take)) lp.GetInventory().AddItem(it);
          else ItemDrop.DropItem(it, take, lp.transform.position + Vector3.up, Quaternion.identity);
        }
      }
    }

    // ---- a write to a ship, carried to wherever the ship's own data lives now, and confirmed ------

    // See the class docs. op + typed args; the receiver re-does it under its own rules.
    internal static void ToOwner(ZDO z, long requester, string op, Func<ZDO, bool> done, params object[] args) {
      var pk = new ZPackage();
      pk.Write(op); pk.Write(args.Length);
      foreach (var a in args) {
        // The tag bytes must match ReadArgs. Any other type, or null, is sent as tag 0 with no
        // payload and arrives as null.
        switch (a) {
          case int i: pk.Write((byte)1); pk.Write(i); break;
          case long l: pk.Write((byte)2); pk.Write(l); break;
          case float f: pk.Write((byte)3); pk.Write(f); break;
          case string s: pk.Write((byte)4); pk.Write(s); break;
          case double d: pk.Write((byte)5); pk.Write(d); break;
          default: pk.Write((byte)0); break; // null or any other type
        }
      }
      Send(z, pk);
      if (done != null)
        expects.Add(new Expect { Ship = z.m_uid, Op = op, Args = pk, Done = done, Next = Time.unscaledTime + 3f, Until = Time.unscaledTime + 60f, Made = Time.unscaledTime, Peer = requester });
    }

    private static void Send(ZDO z, ZPackage pk) {
      long o = z.GetOwner();
      // An owner of 0 means nobody holds the ship, so nothing is sent. The expectation still
      // resends every 3 seconds until someone holds her or the 60 seconds run out.
      if (o == 0) return;
      // Each send wraps the stored bytes in a new package, so the same Args can be sent again on
      // every retry.
      ZRoutedRpc.instance.InvokeRoutedRPC(o, z.m_uid, RpcApply, new ZPackage(pk.GetArray()));
    }

    // Server: resend anything still waiting, give up (and tell them) past the deadline, expire old busy marks,
    // and move expired pendings to the late list (and drop old late ones).
    internal static void ServerTick() {
      float now = Time.unscaledTime;
      // A pending that times out is kept in the late list for another 60 seconds, so a payment
      // that arrives after the deadline can still be refunded. Its busy mark is left alone; it
      // expires on its own 25-second clock.
      foreach (var n in pending.Where(kv => now > kv.Value.Until).Select(kv => kv.Key).ToList()) {
        var v = pending[n]; v.Until = now + 60f; late[n] = v; pending.Remove(n);
      }
      foreach (var n in late.Where(kv => now > kv.Value.Until).Select(kv => kv.Key).ToList()) late.Remove(n);
      foreach (var k in busy.Where(kv => now > kv.Value.Until).Select(kv => kv.Key).ToList()) busy.Remove(k);
      // The loop runs backwards because entries are removed while it goes.
      for (int i = expects.Count - 1; i >= 0; i--) {
        var e = expects[i];
        var z = ZDOMan.instance?.GetZDO(e.Ship);
        if (z == null) { expects.RemoveAt(i); continue; }
        // The busy marks are cleared when the write shows in the ship's data or when its deadline
        // passes, and this happens before the entry is dropped. Without it, a failed write would
        // keep the action blocked until its busy mark expires.
        if (e.Done(z) || now > e.Until) Unbusy(e);
        if (e.Done(z)) { expects.RemoveAt(i); continue; }
        if (now > e.Until) {
          expects.RemoveAt(i);
          Plugin.Log.LogWarning($"[Seafaring] {e.Op} on {e.Ship} never showed in the ship's data (owner {z.GetOwner()}); requester {e.Peer} told");
          Tell(e.Peer, "The ship didn't take the change (nobody near it?). Try again near the ship");
        }
        else if (now >= e.Next) { e.Next = now + 3f; Send(z, e.Args); }
      }
    }

    // Clear the ship's busy marks made no later than this write.
    private static void Unbusy(Expect e) {
      // Only marks made at or before this write are cleared. A newer request on the same ship
      // keeps its own mark.
      foreach (var k in busy.Where(kv => kv.Value.Ship == e.Ship && kv.Value.Since <= e.Made).Select(kv => kv.Key).ToList()) busy.Remove(k);
    }

    // Unpack a package sent by ToOwner (field order per the op).
    internal static object[] ReadArgs(ZPackage pk, out string op) {
      op = pk.ReadString(); int n = pk.ReadInt();
      var a = new object[n];
      for (int i = 0; i < n; i++) {
        // An unknown tag reads no payload. If a tag is added in ToOwner without adding it here,
        // every field after it is misread.
        switch (pk.ReadByte()) {
          case 1: a[i] = pk.ReadInt(); break;
          case 2: a[i] = pk.ReadLong(); break;
          case 3: a[i] = pk.ReadSingle(); break;
          case 4: a[i] = pk.ReadString(); break;
          case 5: a[i] = pk.ReadDouble(); break;
          default: a[i] = null; break;
        }
      }
      return a;
    }

    /// <summary>
    /// Gives 0 when no network instance exists.
    /// </summary>
    internal static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
  }
}
