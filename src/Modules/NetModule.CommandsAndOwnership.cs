using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using Ixrilio.Core;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Modules
{
    // Every object in the world has one owner; the owner simulates it and re-sends it to
    // whoever is near. Each hand-over is a full re-send to every player who has the object.
    // Two things on the server side keep that down: settled static pieces are not released
    // (sticky ownership), and an owner keeps the objects of a zone it just left until it is
    // far enough past the zone edge. Both are counted so the meter can show the effect.

    public partial class NetModule
    {
        // Older copies of fields that stand in NetModule.cs/.State.cs/.MeterAndOwnerPatches.cs; kept out of the build.
#if NETMODULE7_OLD_COPY
        static bool holdPatched;
#endif

        protected override void OnDisable()
        {
            // Flushing is guarded so that a failure there does not stop the rest of the teardown.
            try { FlushAll("Netcode turned off"); }
            catch (Exception e) { Diag.Quiet("NetModule:72", e); }
            BlocksOff();
            CleanReset();
            InterpOff();
            OwnTrackReset();
            on = false;
            Quieted.Clear();
            OwnerReset();
            BestReset();
            SendReset();
            FastReset();
            TerrainReset();
            FarOff();
            SettledOff();
            if (runner != null) { UnityEngine.Object.Destroy(runner); runner = null; }
            Log_Stop("Netcode turned off");
        }

        static void RegisterRpcs()
        {
            var rpc = ZRoutedRpc.instance;
            // Handlers are registered once per routed RPC instance; a new instance registers them
            // again.
            if (rpc == null || rpc == registeredOn) return;
            registeredOn = rpc;
            rpc.Register<string, string>(RpcReq, (sender, cmd, arg) =>
            {
                try { ServerRequest(sender, cmd, arg); }
                catch (Exception e) { Plugin.Log.LogWarning("[Net] request: " + e.Message); }
            });
            TerrainRegister(rpc);
            FarRegister(rpc);
            BestRegister(rpc);
            BlocksRegister(rpc);
            CleanRegister(rpc);
            rpc.Register<string>(RpcRes, (sender, text) =>
            {
                // Results are shown only when they come from the server.
                if (!ConfigSync.FromServer(sender)) return;
                foreach (var line in (text ?? "").Split('\n')) Out("srv " + line);
            });
        }

        static void ServerRequest(long sender, string cmd, string arg)
        {
            var zn = ZNet.instance;
            if (zn == null || !zn.IsServer()) return;
            // The meter-off reply is sent to anyone, before the admin check.
            if (!on || !Meter.Value) { Reply(sender, "the server's lag meter is off (F7 > Netcode > NetMeter)"); return; }
            if (!Util.SenderIsAdmin(sender))
            {
                Reply(sender, "server numbers are for admins only");
                Plugin.Log.LogInfo($"[Net] refused hf_net {cmd} from non-admin {sender}");
                return;
            }
            var now = Time.realtimeSinceStartup;
            // One request per sender per second. Extra requests are dropped without a reply.
            if (lastReq.TryGetValue(sender, out var last) && now - last < 1f) return;
            lastReq[sender] = now;
            var text = ServerCommand(cmd, arg, sender);
            foreach (var line in text.Split('\n')) Plugin.Log.LogInfo("[Net] " + line);
            Reply(sender, text);
        }

        static void Reply(long peer, string text)
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            // A request from the host itself is written straight to its console without a round
            // trip.
            if (peer == ZDOMan.GetSessionID())
            {
                foreach (var line in text.Split('\n')) Out(line);
                return;
            }
            var b = new StringBuilder();
            foreach (var line in text.Split('\n'))
            {
                // Lines are never split. The batch is sent before a line that would take it past
                // 3500 characters, so each routed message stays near that size.
                if (b.Length + line.Length > 3500)
                {
                    rpc.InvokeRoutedRPC(peer, RpcRes, b.ToString().TrimEnd('\n'));
                    b.Clear();
                }
                b.Append(line).Append('\n');
            }
            if (b.Length > 0) rpc.InvokeRoutedRPC(peer, RpcRes, b.ToString().TrimEnd('\n'));
        }

        static void Out(string line)
        {
            try { if (global::Console.instance != null) global::Console.instance.AddString(line); }
            catch (Exception e) { Diag.Quiet("NetModule:183", e); }
            Plugin.Log.LogInfo("[Net] " + line);
        }

        static void Command(string[] args)
        {
            // args[0] is the command word itself. No subcommand falls through to the default
            // report.
            var sub = args != null && args.Length > 1 ? args[1].ToLowerInvariant() : "";
            var rest = args != null && args.Length > 2 ? string.Join(" ", args.Skip(2)) : "";
            if (!on) { Out("Netcode is turned off (F7 > Netcode)"); return; }
            var zn = ZNet.instance;
            bool server = zn != null && zn.IsServer();
            switch (sub)
            {
                case "census":
                    foreach (var line in Census(rest).Split('\n')) Out(line);
                    return;
                case "reset":
                    MeterReset();
                    // A client resets its own counters and asks the server to reset too.
                    if (!server && zn != null) Ask("reset", "");
                    Out("meter counters reset");
                    return;
                case "log":
                    {
                        var parts = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        int secs = 60;
                        // A missing or non-numeric length keeps 60 s; anything else is clamped to
                        // 5..3600 s.
                        if (parts.Length != 0 && int.TryParse(parts[0], out var n)) secs = Mathf.Clamp(n, 5, 3600);
                        if (!Meter.Value) { Out("the lag meter is off (F7 > Netcode > NetMeter)"); return; }
                        Out(Log_Start(secs, server ? "host" : "client"));
                        // A client starts the server log only when "server" is one of the words.
                        if (!server && parts.Any(p => p == "server")) Ask("log", secs.ToString());
                        return;
                    }
                case "server":
                case "owners":
                    // On a client these are forwarded to the server; the reply arrives through
                    // RpcRes.
                    if (!server) { Ask(sub, rest); return; }
                    foreach (var line in ServerCommand(sub, rest, ZDOMan.GetSessionID()).Split('\n')) Out(line);
                    return;
                default:
                    if (!Meter.Value) { Out("the lag meter is off (F7 > Netcode > NetMeter)"); return; }
                    foreach (var line in LocalReport().Split('\n')) Out(line);
                    if (server)
                    {
                        foreach (var line in ServerCommand("server", "", ZDOMan.GetSessionID()).Split('\n')) Out(line);
                        return;
                    }
                    Out("(server numbers: hf_net server, admins only)");
                    return;
            }
        }

        static void Ask(string cmd, string arg)
        {
            if (ZRoutedRpc.instance == null) { Out("not connected"); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcReq, cmd, arg ?? "");
            Out("asked the server for '" + cmd + "' (admins only)…");
        }

        static string ServerCommand(string cmd, string arg, long sender)
        {
            switch (cmd)
            {
                case "owners":
                    return OwnerReport();
                case "reset":
                    MeterReset();
                    return "server meter counters reset";
                case "log":
                    // An unparsed or non-positive value becomes 60 s before the same 5..3600 s
                    // clamp.
                    int.TryParse(arg, out var secs);
                    return "server " + Log_Start(Mathf.Clamp(secs > 0 ? secs : 60, 5, 3600), "server");
                default:
                    return ServerReport();
            }
        }

        static bool IsServerNow
        {
            get { var zn = ZNet.instance; return zn != null && zn.IsServer(); }
        }
        static bool StickyOn =>
            on && Sticky != null && Sticky.Value && holdPatched && Foreign.Find(OwnMods) == null && IsServerNow && ZNet.instance.GetPeers().Count > 0;
        static bool RetargetOn =>
            on && RpcRetarget != null && RpcRetarget.Value && Foreign.Find(OwnMods) == null && IsServerNow;

        // A static piece: a building piece with no physics body, nothing to interact with and
        // no component of the live list anywhere in it.
        internal static bool StaticPrefab(int hash)
        {
            if (staticPrefab.TryGetValue(hash, out var stat)) return stat;
            var scene = ZNetScene.instance;
            // With no scene the answer is false but is not cached, so the prefab is classified
            // again once the scene exists.
            if (scene == null) return false;
            stat = false;
            try
            {
                var go = scene.GetPrefab(hash);
                if (go != null) stat = ClassifyStatic(go);
            }
            catch (Exception e) { Diag.Quiet("NetOwner:55", e); stat = false; }
            // A hard cap: the whole cache is dropped instead of evicting entries one by one, and
            // later lookups classify again.
            if (staticPrefab.Count > 20000) staticPrefab.Clear();
            staticPrefab[hash] = stat;
            return stat;
        }

        static bool ClassifyStatic(GameObject go)
        {
            if (go.GetComponent<Piece>() == null || go.GetComponent<WearNTear>() == null) return false;
            if (go.GetComponentInChildren<Rigidbody>(true) != null) return false;
            // The set is built from Live on first use and kept after that.
            if (liveSet == null) liveSet = new HashSet<string>(Live);
            foreach (var c in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (c == null) continue;
                if (c is Interactable) return false;
                // Walks up the base types, so a subclass of a component in the live list also
                // makes the piece non-static.
                for (var t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    if (liveSet.Contains(t.Name)) return false;
            }
            return true;
        }

        // A persistent static piece whose data has not been written for SettleSecs.
        internal static bool Settled(ZDO z)
        {
            if (z == null || !z.Persistent || !StaticPrefab(z.GetPrefab())) return false;
            // Settled when no recent write is recorded for it, or the last one is at least
            // SettleSecs old.
            return !recentData.TryGetValue(z.m_uid, out var at) || !(Time.time - at < SettleSecs);
        }

        static void PruneOwner()
        {
            var now = Time.time;
            // Pruning runs at most once per LostWindow.
            if (now < nextPrune) return;
            nextPrune = now + LostWindow;
            if (recentData.Count > 0)
                foreach (var id in recentData.Where(kv => now - kv.Value >= SettleSecs).Select(kv => kv.Key).ToList()) recentData.Remove(id);
            // Owner history is kept for the longer of SettleSecs and the lazy window, plus 300 s.
            // For example, 60 s and 120 s keep entries for 420 s.
            var keep = Math.Max(SettleSecs, StickyLazySecs != null ? StickyLazySecs.Value : LostWindow) + 300f;
            if (ownerHist.Count > 0)
                foreach (var id in ownerHist.Where(kv => now - kv.Value.At > keep).Select(kv => kv.Key).ToList()) ownerHist.Remove(id);
            // A cap in case pruning cannot keep up: the whole table is dropped.
            if (recentData.Count > 300000) recentData.Clear();
            if (ownerHist.Count > 300000) ownerHist.Clear();
        }

        static void OwnerReset()
        {
            recentData.Clear();
            ownerHist.Clear();
            staticPrefab.Clear();
        }

        // The one place an owner change is made: a release (uid 0) of a settled piece, or of
        // an object just past the zone edge, is kept.
        internal static void ReleaseOwner(ZDO z, long uid)
        {
            try
            {
                // Only releases (uid 0) are ever held back; claims and hand-overs always go
                // through. Sticky is checked before edge slack, so a kept settled piece is counted
                // once, as sticky.
                if (uid == 0L && StickyOn && NetOwnRules.HoldRelease(true, Settled(z)))
                {
                    tot.Held++;
                    OwnStickyKept(z);
                    return;
                }
                if (uid == 0L && EdgeSlackKeep(z)) return;
            }
            catch (Exception e) { Diag.Quiet("NetOwner:96", e); }
            z.SetOwner(uid);
        }

        // Older copies of fields that stand in NetModule.cs/.State.cs/.MeterAndOwnerPatches.cs; kept out of the build.
#if NETMODULE7_OLD_COPY
        static HashSet<int> ownerRpcs;
#endif
        static bool OwnerRpc(int hash)
        {
            if (ownerRpcs == null)
            {
                ownerRpcs = new HashSet<int>();
                foreach (var n in ownerRpcNames) ownerRpcs.Add(n.GetStableHashCode());
            }
            return ownerRpcs.Contains(hash);
        }

        static long RetargetFor(long target, ZDOID zid, int hash, long sender)
        {
            // Broadcasts (target 0), calls without an object and RPCs outside the owner list pass
            // through unchanged.
            if (target == 0L || zid.IsNone() || !OwnerRpc(hash) || ZDOMan.instance == null) return target;
            var z = ZDOMan.instance.GetZDO(zid);
            if (z == null) return target;
            var owner = z.GetOwner();
            var realTarget = NetOwnRules.Retarget(target, owner, true, true);
            if (realTarget == target) return target;
            // never send the command to anyone we are not connected to
            if (realTarget != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(realTarget) == null) return target;
            tot.Retargets++;
            var now = Time.realtimeSinceStartup;
            // At most 10 retarget log lines per SettleSecs window. The counter above still counts
            // every retarget.
            if (now > retargetLogReset) { retargetLogReset = now + SettleSecs; retargetLogged = 0; }
            if (retargetLogged++ < 10) Plugin.Log.LogInfo("[Net] retarget " + NameOf(hash) + " on " + PrefabName(z.GetPrefab()) +
                " from " + OwnerName(target) + " to owner " + OwnerName(owner) + " (sent by " + OwnerName(sender) + ")");
            return realTarget;
        }

        // Owner change counters for the meter, split by what caused the change.
        // Older copies of fields that stand in NetModule.cs/.State.cs/.MeterAndOwnerPatches.cs; kept out of the build.
#if NETMODULE7_OLD_COPY
        static OwnCounts own = new OwnCounts();
        static float ownSince = -1f;
        static Dictionary<int, long> ownWalkPrefab = new Dictionary<int, long>();
        static Dictionary<string, long> ownCallers = new Dictionary<string, long>();
#endif
        const int OwnCallerCap = 300;
        const string OwnCapTag = "(not traced: too many)";
#if NETMODULE7_OLD_COPY
        static float callerTokens = 50f, callerAt;
        static readonly HashSet<ZDOID> ownStickyIds = new HashSet<ZDOID>(), ownSlackIds = new HashSet<ZDOID>();
#endif
        const int OwnIdCap = 200000;
#if NETMODULE7_OLD_COPY
        static readonly Dictionary<long, OwnTrack> ownTrack = new Dictionary<long, OwnTrack>();
        class OwnTrack
        {
            public Vector2i Prev, Cur;
            public float Seen;
            public bool Others;
            public bool HavePrev;
            public long LastReleaser;
        }
        static float ownNextPrune, ownNextLog;

        static int rangeDepth;
        static bool rangeArrival;
        static OwnTrack rangeTrack;
#endif

        static string Caller()
        {
            try
            {
                // Skipping two frames drops Caller and CountOwnChange, so frame 0 is whatever
                // asked for the owner change.
                var st = new System.Diagnostics.StackTrace(2, false);
                for (int i = 0; i < st.FrameCount && i < 12; i++)
                {
                    var m = st.GetFrame(i)?.GetMethod();
                    var t = m?.DeclaringType;
                    if (m == null) continue;
                    var name = t != null ? t.Name : m.Name;
                    // Frames from ZDO, ZNetView, this module, names containing DMD and types whose
                    // names start with "<" are passed over, so the report names the first outside
                    // method.
                    if (t == typeof(ZDO) || t == typeof(ZNetView) || t == typeof(NetModule) || name.Contains("DMD") || m.Name.Contains("DMD") || name.StartsWith("<")) continue;
                    return (t != null && t.Namespace != null && t.Namespace.StartsWith("Ixrilio") ? "HF " : "") + name + "." + m.Name;
                }
            }
            catch (Exception e) { Diag.Quiet("NetOwnStats:caller", e); }
            return "(unknown)";
        }

        static void OwnStatsBind(string name) =>
            EdgeSlack = Options.Bind(name, "OwnerEdgeSlack", 16f,
                "Zone-edge owner slack: a player keeps owning the objects of the zone they just walked out " +
                "of until they are this many metres past its edge (vanilla drops and re-claims whole zone " +
                "strips when you walk along a zone line; each drop is a full re-send to every other player). " +
                "Anyone else in range still takes them at once. 0 = vanilla. Server side",
                true, 0f, 32f);
        // Older copies of fields that stand in NetModule.cs/.State.cs/.MeterAndOwnerPatches.cs; kept out of the build.
#if NETMODULE7_OLD_COPY
        static ConfigEntry<float> EdgeSlack;
#endif
        static bool EdgeSlackOn =>
            on && EdgeSlack != null && EdgeSlack.Value > 0f && holdPatched && Foreign.Find(OwnMods) == null && IsServerNow;

        static void OwnStatsReset()
        {
            own = new OwnCounts();
            ownSince = Time.realtimeSinceStartup;
            ownWalkPrefab.Clear(); ownCallers.Clear(); ownStickyIds.Clear(); ownSlackIds.Clear();
        }
        /// <summary>
        /// Clearing the range depth too means a reset during a pass cannot leave slack switched on.
        /// </summary>
        static void OwnTrackReset() { ownTrack.Clear(); rangeDepth = 0; rangeTrack = null; }

        static void OwnStickyKept(ZDO z)
        {
            own.StickyKept++;
            // The set of different pieces stops growing at OwnIdCap, while the StickyKept count
            // keeps rising.
            if (ownStickyIds.Count < OwnIdCap) ownStickyIds.Add(z.m_uid);
        }

        static bool EdgeSlackKeep(ZDO z)
        {
            // Slack applies only inside a range pass whose track has a previous zone; every other
            // release goes through at once.
            if (rangeDepth <= 0 || rangeTrack == null || !rangeTrack.HavePrev || !EdgeSlackOn) return false;
            var zs = ZoneSystem.instance;
            if (zs == null) return false;
            var t = rangeTrack;
            var prevPos = ZoneSystem.GetZonePos(t.Prev);
            // How far the range reference point is past the edge of the zone it was in before.
            float past = NetChurnRules.PastZoneEdge(rangeRef.x, rangeRef.z, prevPos.x, prevPos.z, zs.m_zoneSize);
            bool inPrev = ZNetScene.InActiveArea(z.GetPosition(), t.Prev);
            if (!NetChurnRules.KeepOnEdge(EdgeSlack.Value, true, t.Prev.x, t.Prev.y, t.Cur.x, t.Cur.y, past, inPrev)) return false;
            own.SlackKept++;
            if (ownSlackIds.Count < OwnIdCap) ownSlackIds.Add(z.m_uid);
            return true;
        }

        // Claims, releases and hand-overs, counted by whether they happen on arrival, in a
        // range pass while walking, or from other game or mod code (with its caller).
        static void CountOwnChange(ZDO z, long uid)
        {
            var ch = NetChurnRules.Classify(z.GetOwner(), uid);
            if (ch == NetChurnRules.Change.None) return;
            // Without a reset, the report period starts at the first counted change.
            if (ownSince < 0f) ownSince = Time.realtimeSinceStartup;
            if (rangeDepth > 0)
            {
                if (rangeArrival)
                {
                    if (ch == NetChurnRules.Change.Claim) own.ArrClaim++;
                    else if (ch == NetChurnRules.Change.Release) own.ArrRelease++;
                    else own.ArrHand++;
                    return;
                }
                if (ch == NetChurnRules.Change.Claim) own.WalkClaim++;
                else if (ch == NetChurnRules.Change.Release) own.WalkRelease++;
                else own.WalkHand++;
                int ph = z.GetPrefab();
                // At most 5000 different prefabs. Once full, only prefabs already listed keep
                // counting.
                if (ownWalkPrefab.Count < 5000 || ownWalkPrefab.ContainsKey(ph)) { ownWalkPrefab.TryGetValue(ph, out var pn); ownWalkPrefab[ph] = pn + 1; }
                return;
            }
            if (ch == NetChurnRules.Change.Claim) own.OtherClaim++;
            else if (ch == NetChurnRules.Change.Release) own.OtherRelease++;
            else own.OtherHand++;
            // Stack traces are rate limited by a token bucket.
            var now = Time.realtimeSinceStartup; callerTokens = Math.Min(50f, callerTokens + (now - callerAt) * 20f); callerAt = now;
            string caller = callerTokens >= 1f ? (callerTokens -= 1f, Caller()).Item2 : OwnCapTag;
            // At most 300 different callers. New callers after that are not counted here.
            if (ownCallers.Count < OwnCallerCap || ownCallers.ContainsKey(caller)) { ownCallers.TryGetValue(caller, out var cn); ownCallers[caller] = cn + 1; }
        }

        // A dedicated server with the meter on logs the owner report every 10 minutes.
        static void OwnLogTick()
        {
            var now = Time.realtimeSinceStartup;
            if (now >= ownNextPrune)
            {
                ownNextPrune = now + LostWindow;
                // Tracks not seen for LostWindow are dropped, at most once per LostWindow.
                foreach (var id in ownTrack.Where(kv => now - kv.Value.At > LostWindow).Select(kv => kv.Key).ToList()) ownTrack.Remove(id);
            }
            var zn = ZNet.instance;
            if (zn == null || !zn.IsDedicated() || Meter == null || !Meter.Value) return;
            // The first call only schedules the first log 10 minutes out.
            if (ownNextLog <= 0f) { ownNextLog = now + 10 * 60f; return; }
            if (now < ownNextLog) return;
            ownNextLog = now + 10 * 60f;
            foreach (var line in OwnReport().Split('\n')) Plugin.Log.LogInfo("[Net] " + line);
        }

        static string OwnPrefab(int h)
        {
            var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(h) : null;
            return go != null ? go.name : "#" + h;
        }
        internal static string OwnReport()
        {
            // The period is at least 1 s once counting has started, so the rates below never
            // divide by zero.
            var period = ownSince < 0f ? 0f : Math.Max(1f, Time.realtimeSinceStartup - ownSince);
            var min = period / SettleSecs;
            string pm(long n) => min > 0f ? (n / min).ToString("0") : "0";
            long arrive = own.ArrClaim + own.ArrRelease + own.ArrHand, walk = own.WalkClaim + own.WalkRelease + own.WalkHand, other = own.OtherClaim + own.OtherRelease + own.OtherHand;
            var b = new StringBuilder();
            b.Append($"owner meter, {period:0} s: {arrive + walk + other} owner changes ({pm(arrive + walk + other)}/min); without arrivals {pm(walk + other)}/min");
            b.Append($"\n  arrivals (world load, join, portal, respawn: one-time first claims): {own.ArrClaim} claimed, {own.ArrRelease} released, {own.ArrHand} handed over in {own.ArrPasses} passes");
            b.Append($"\n  walking (zone lines crossed): {own.WalkClaim} claimed, {own.WalkRelease} released, {own.WalkHand} handed over between players ({own.Passes} range passes)");
            b.Append($"\n  game/mod code (containers, carts, ships, pickups, tames...): {own.OtherClaim} claimed, {own.OtherRelease} released, {own.OtherHand} handed over");
            b.Append($"\n  kept: sticky ownership {own.StickyKept} times ({ownStickyIds.Count} different pieces; the same piece is counted on every 2 s pass) · zone-edge slack ({(EdgeSlackOn ? EdgeSlack.Value.ToString("0") + " m" : "off")}) {own.SlackKept} times ({ownSlackIds.Count} different objects)");
            if (ownWalkPrefab.Count > 0)
                b.Append("\n  most walking changes: " + string.Join(", ", ownWalkPrefab.OrderByDescending(kv => kv.Value).Take(8).Select(kv => OwnPrefab(kv.Key) + " " + kv.Value)));
            if (ownCallers.Count > 0)
                b.Append("\n  game/mod code callers: " + string.Join(", ", ownCallers.OrderByDescending(kv => kv.Value).Take(8).Select(kv => kv.Key + " " + kv.Value)));
            b.Append("\n  (with nobody else in range an owner change costs nothing on the network; each one is a full re-send to every OTHER player who has the object)");
            return b.ToString();
        }

        // ---- quiet fire and smelter writes ----

        static bool Quieting => on && Quiet != null && Quiet.Value;

        static TD Del<TD>(Type t, string m) where TD : Delegate =>
            Try<TD>(() =>
            {
                var mi = AccessTools.Method(t, m);
                return mi != null ? AccessTools.MethodDelegate<TD>(mi, null, true) : default(TD);
            }, t.Name + "." + m);

        static AccessTools.FieldRef<TO, TF> Ref<TO, TF>(string f) =>
            Try<AccessTools.FieldRef<TO, TF>>(() => AccessTools.FieldRefAccess<TO, TF>(f), typeof(TO).Name + "." + f);

        static bool FireReady => fireNv != null && fireState != null;

        // One owner interval of a fire: the ledger decides what is written back.
        static void FireTick(Fireplace f, ZNetView nv, bool force)
        {
            var z = nv.GetZDO();
            var zn = ZNet.instance;
            if (z == null || zn == null) return;
            long now = zn.GetTime().Ticks;
            // A missing last time defaults to now, so the first tick sees no elapsed time.
            long last = z.GetLong(ZDOVars.s_lastTime, now);
            float fuel = z.GetFloat(ZDOVars.s_fuel, 0f);
            // A missing state counts as lit.
            bool lit = z.GetInt(ZDOVars.s_state, 1) == 1;
            bool burning = f.IsBurning() && !f.m_infiniteFuel && lit;
            bool idle = !burning && fuel > 0f && lit && !f.m_infiniteFuel;
            int id = f.GetInstanceID();
            fireMem.TryGetValue(id, out var mem);
            var step = NetRules.Fire(fuel, last, now, burning, idle, f.m_secPerFuel, f.m_halfThreshold, ref mem, QuietFireSecs.Value, QuietIdleSecs.Value, force);
            // Cap on remembered fires: the whole table is dropped and those fires start fresh.
            if (fireMem.Count > 20000) fireMem.Clear();
            fireMem[id] = mem;
            if (step.WriteFuel) z.Set(ZDOVars.s_fuel, step.Fuel);
            // Only a time write counts as a write; a tick that writes fuel alone is counted as
            // skipped.
            if (step.WriteTime)
            {
                z.Set(ZDOVars.s_lastTime, step.LastTime);
                tot.QuietWrite++;
                return;
            }
            tot.QuietSkip++;
        }

        static bool FireOwned(Fireplace f, out ZNetView nv)
        {
            nv = FireReady ? fireNv(f) : null;
            if (nv == null || !nv.IsValid() || f.m_secPerFuel <= 0f) return false;
            if (!nv.IsOwner())
            {
                // Losing ownership drops the interval memory, so the next time this peer owns the
                // fire it starts fresh.
                fireMem.Remove(f.GetInstanceID());
                return false;
            }
            return true;
        }

        /// <summary>
        /// The longest quiet interval plus 10 s. For example, 30 s and 60 s give 70 s; with
        /// quieting off it is 10 s.
        /// </summary>
        internal static double FireClockSlackSeconds =>
            Quieting ? Math.Max(QuietFireSecs.Value, QuietIdleSecs.Value) + 10d : 10d;

        // Older copies of fields that stand in NetModule.cs/.State.cs/.MeterAndOwnerPatches.cs; kept out of the build.
#if NETMODULE7_OLD_COPY
        static Smelter smSkipping;
        static AccessTools.FieldRef<Smelter, ZNetView> smNv;
        static AccessTools.FieldRef<Smelter, ZNetView> smRoof;
        static AccessTools.FieldRef<Smelter, ParticleSystem> smSmoke;
        static AccessTools.FieldRef<Smelter, string> smState;
        static Action<Smelter> smUpdateRoof, smUpdateSmoke;
        static MethodInfo smUpdate;
        static AccessTools.FieldRef<Smelter, float> smFuel;
        static AccessTools.FieldRef<Smelter, Queue<Smelter.ItemConversion>> smQueue;
        static AccessTools.FieldRef<Smelter, int> smBake;
#endif

        static bool SmeltReady =>
            smNv != null && smRoof != null && smSmoke != null && smState != null && smUpdateRoof != null && smUpdateSmoke != null &&
            smUpdate != null && smFuel != null && smQueue != null && smBake != null;

        internal static bool SmelterSkipping(Smelter s) => s != null && smSkipping == s;

        // Whole seconds of smelting progress not yet written, capped at 120.
        internal static float SmelterPending(Smelter s)
        {
            // Windmill smelters are never treated as pending.
            if (!Quieting || !SmeltReady || s == null || s.m_windmill != null) return 0f;
            var nv = smNv(s);
            // A smelter that uses fuel and has none left has nothing pending.
            if (nv == null || !nv.IsValid() || ZNet.instance == null || s.m_maxFuel > 0 && smFuel(s) <= 0f) return 0f;
            long start = nv.GetZDO().GetLong(ZDOVars.s_startTime, 0L);
            // No start time means nothing is smelting yet.
            if (start == 0L) return 0f;
            // Ticks are 100 ns, so dividing by 1e7 gives seconds. For example, a start 5 s ago
            // plus 2.5 s already accumulated is 7.5, which floors to 7.
            double secs = (ZNet.instance.GetTime().Ticks - start) / 1e7 + nv.GetZDO().GetFloat(ZDOVars.s_accTime, 0f);
            return (float)Math.Max(0d, Math.Min(120d, Math.Floor(secs)));
        }

        static bool SmeltOwned(Smelter s, out ZNetView nv)
        {
            nv = SmeltReady ? smNv(s) : null;
            return nv != null && nv.IsValid() && nv.IsOwner() && s.m_windmill == null;
        }
    }
}
