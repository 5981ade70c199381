/*
 * Lays out the static state for several networking features and implements best-PC creature
 * ownership plus the server side of the build-block hello. A client smooths its frame rate every
 * frame and, every 2 s, sends that rate, its upload backlog and its opt-out flag to the server
 * over a routed RPC. The server keeps one stats record per sender, measures ping and jitter
 * itself, and every 2 s rebalances creatures in areas that two or more fresh players share, within
 * a per-round move budget and a per-creature hold time. BestTick drives both halves, and
 * BestRegister must run on the routed RPC instance before reports arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Ixrilio.Core;
using Splatform;
using UnityEngine;

namespace Ixrilio.Modules {
    public partial class NetModule : Ixrilio.Core.Module {
        // ---------------------------------------------------------------------
        // Best-PC ownership
        // ---------------------------------------------------------------------
        internal static ModOption<bool> BestOwn, BestOptOut;
        internal static ModOption<float> BestMargin, BestHold, BestMoves;
        private const string RpcBestStats = "HF_NetBestStats";
        /// <summary>
        /// Frame rate smoothed by BestPcRules.Smooth with factor 0.05; the client report sends it,
        /// and on a hosting player the server round also reads it for the host's own stats.
        /// </summary>
        private static float bFps;
        /// <summary>
        /// Unscaled-time deadline for the next client report; it moves 2 s ahead on each report, or
        /// 30 s after a failed report.
        /// </summary>
        private static float bNextReport;
        private static int bReports;
        /// <summary>
        /// Unscaled-time deadlines: rounds run every 2 s (10 s after a failed round) and pruning
        /// runs every 30 s.
        /// </summary>
        private static float bNextRound, bNextPrune;
        /// <summary>
        /// Lifetime counters shown only by BestServerLine; BRejected counts reports from unknown
        /// senders and reports refused by AcceptReport.
        /// </summary>
        private static long BMoves, BRounds, BRejected, BAlertKept;
        /// <summary>
        /// Number of creatures that had two or more candidate players in the latest round; it is
        /// recounted from zero each round.
        /// </summary>
        private static int bShared;

        // ---------------------------------------------------------------------
        // Build blocks
        // ---------------------------------------------------------------------
        internal static ModOption<bool> BlocksOpt, BlocksAccept;
        internal static ModOption<float> BlocksSettle, BlocksNear, BlocksHostile;
        /// <summary>
        /// Routed RPC names for the build-block exchange; both ends must use the same strings.
        /// </summary>
        private const string RpcBbHello = "HF_BBHello", RpcBb = "HF_BB", RpcBbWake = "HF_BBWake", RpcBbNo = "HF_BBNo";
        private static bool blocksPatched;
        /// <summary>
        /// Unscaled-time deadlines for block-area mapping and pruning; setting bbNextMap to 0
        /// forces a remap on the next check.
        /// </summary>
        private static float bbNextMap, bbNextPrune;
        private static int bbRr;
        /// <summary>
        /// Lifetime build-block counters for status output; the shown code does not update them.
        /// </summary>
        private static long BbBlocksSent, BbBytesSent, BbPiecesSent, BbWithheldSkips, BbWakes, BbWakesRefused, BbRefusedPrefabs, BbScans, BbTooBig;
        private static ZNet bbHelloNet;
        private static float bbNextClient, bbNextWakeSend, bbHelloAt;
        internal static long BbRecv, BbRecvBytes, BbRecvBad, BbWakesSent;

        // ---------------------------------------------------------------------
        // Cleanup
        // ---------------------------------------------------------------------
        internal static ModOption<bool> CleanOn, CleanDelete;
        private const string RpcClean = "HF_Clean_Req";
        private static FieldInfo cleanObjsF;
        private static bool cleanObjsLooked;
        private static CleanPhase clPhase;
        private static List<ZDO> clSnap;
        private static int clIdx;
        private static long clBy;
        private static float clStarted;
        private static int clTotal, clNonPersistent;
        private static long clScanId;
        private static string clCode;
        private static List<ZDOID> clDel;
        private static CleanupRules.Cat clDelCats;
        private static int clDeleted, clGone, clChanged, clNearPlayer;
        private static StringBuilder clDelLog;
        private static string clDelLogPath;
        private static float clNextPlayers;
        private static string clDelCode;

        // ---------------------------------------------------------------------
        // Far edits
        // ---------------------------------------------------------------------
        internal static ModOption<bool> FarEdits, FarEditsShare, FarPaint;
        internal static ModOption<int> FarEditsMax;
        private const string RpcFarReq = "HF_FarReq", RpcFarAns = "HF_FarAns";
        /// <summary>
        /// Fixed limits for far edits: a radius, the replies per answer, the parses per request and
        /// a cap on known entries.
        /// </summary>
        private const float FarRadius = 2100f;
        private const int FarPerReply = 48;
        private const int FarParsePerReq = 6;
        private const int FarKnownMax = 6000;
        internal static int FeLodPainted, FePaintPts;
        private static bool fpWarned, feWarned, feWasOn;
        private static float feNextRegen, feNextReq;
        private static int feMisses;
        private static bool feWaiting;
        internal static int FeLodBuilds, FeLodVerts, FeLodRefresh, FeReqSent, FeAnsZones, FeAnsRemoved, FeSrvReq, FeSrvParsed, FeSrvSent;
        private static List<string> tcPrefabNames;
        private static List<ZDO> srvScan;
        private static int srvScanIdx, srvScanPrefab;
        private static float srvNextScan;
        private static bool srvWanted;
        private static HashSet<int> tcHashes;

        // ---------------------------------------------------------------------
        // Smooth remote motion
        // ---------------------------------------------------------------------
        internal static ModOption<bool> SmoothRemote;
        internal static ModOption<float> ExtrapCap, SmoothRange;
        private static bool interpCapPatched;
        private static int iStamp;
        private static bool iLoopInstalled, iBroken;
        private static long IFrames, IDrawn, ISkippedTeleport;
        private static bool interpCmdMade;

        // ---------------------------------------------------------------------
        // Traffic meter
        // ---------------------------------------------------------------------
        private static HashSet<int> fxHashes;
        private static float detailUntil, since;
        private static bool inRound;
        private static PeerNet roundPeer;
        private static double roundZdoBytes;
        private static int roundSentBefore;
        private static StreamWriter logW;
        private static float logUntil, logNext;
        private static Totals logPrev;
        private static string logPath;
        internal static ModOption<bool> Meter, Quiet, LocalFx;
        internal static ModOption<float> QuietFireSecs, QuietIdleSecs, QuietSmeltSecs, QuietSnowStep, FxRange, FxTextRange;
        private static bool on;
        private static Runner runner;

        /// <summary>
        /// Routed RPC names for the traffic meter request and reply.
        /// </summary>
        private const string RpcReq = "HF_Net_Req", RpcRes = "HF_Net_Res";
        private static ZRoutedRpc registeredOn;
        private static bool cmdMade;

        internal static ModOption<bool> Sticky, RpcRetarget; internal static ModOption<float> StickyLazySecs;
        private static bool holdPatched;
        private static float nextPrune;
        /// <summary>
        /// Default settle time (s) for build blocks, and also the low end of its range in
        /// BlocksBind.
        /// </summary>
        private const float SettleSecs = 60f;
        private static HashSet<string> liveSet;
        private static HashSet<int> ownerRpcs;
        private static int retargetLogged;
        private static float retargetLogReset;

        internal static ModOption<float> EdgeSlack;
        private static OwnCounts own;
        private static int rangeDepth;
        private static long rangeUid;
        private static bool rangeArrival;
        private static OwnTrack rangeTrack;
        private static Vector3 rangeRef;
        private static float callerAt;
        private static float ownNextLog, ownNextPrune;
        private static bool ownCmdMade;
        private static Smelter smForce, smFreeze, smSkipping;

        // ---------------------------------------------------------------------
        // Bundled send work and compression
        // ---------------------------------------------------------------------
        internal static ModOption<bool> MultiSend, Compress;
        internal static ModOption<int> MultiPerFrame, CompressMin;
        private const string RpcZData = "HF_ZDODataZ", RpcZCaps = "HF_ZCaps";
        private static bool compPatched;
        private static int multiStart;
        private static float multiPrune;
        private static long MultiFrames, MultiRounds, MultiMaxPeers;
        private static long CompSends, CompRaw, CompPacked, CompPlain, CompRecv, CompRefused;
        private static double CompMs;
        private static bool multiBroken;

        // ---------------------------------------------------------------------
        // Settled Builds
        // ---------------------------------------------------------------------
        internal static ModOption<bool> SetMerge, SetLocations, SetSkip, FastSync, FastSyncVerify;
        internal static ModOption<float> SetSettle, SetBudget, SetWakeBuild, SetWakeHostile, SetWakeNear, FastSyncFullSecs;
        internal static ModOption<int> SetMin;
        private static bool fastBroken;
        private static string fastBrokenWhy;
        private static bool? fastHooked;
        private const int MissLimit = 50;
        private static int fsLogged;
        private static long fsVerifyRounds, fsSetDiff, fsOrderDiff;

        // ---------------------------------------------------------------------
        // Delta terrain
        // ---------------------------------------------------------------------
        internal static ModOption<bool> TerrainDelta;
        internal static ModOption<float> TerrainFullSecs;
        private const string RpcTDelta = "HF_TDelta", RpcTDeltaC = "HF_TDeltaC";
        private const string RpcTLost = "HF_TLost", RpcTReplay = "HF_TReplay";
        private const string RpcHello = "HF_NetHello";
        private const float TdRange = 256f;
        private const float LostWindow = 30f;
        private const int MaxOpBytes = 256;
        private const int MaxPending = 64;
        internal const string VoxheimGuid = "com.example.voxheim";
        private static Ctx tdCtx;
        private static float tdNextSlow;
        private static bool tdWarned;
        private static string tdForeign;
        private static bool tdForeignDone;

        /// <summary>
        /// Registers the best-PC options under the given section; the float options carry their
        /// allowed ranges, e.g. margin 0.1–0.9 and hold time 10–300 s.
        /// </summary>
        private static void BestBind(string name) {
            BestOwn = Options.Bind(name, "BestPcOwnership", false,
                "Best-PC ownership (off by default): when several players with Ixrilio are in " +
                "the same area, the server gives the creatures there to the player whose PC and " +
                "connection are doing best (fps, ping, jitter, upload backlog, how much that PC " +
                "already simulates), with hysteresis so they don't bounce. Server side; players " +
                "can opt out (BestPcOptOut)", true);
            BestMargin = Options.Bind(name, "BestPcMargin", 0.3f,
                "Best-PC ownership: a creature moves only to a player at least this much better (0.3 = 30% lower cost)", true, 0.1f, 0.9f);
            BestHold = Options.Bind(name, "BestPcHoldSeconds", 30f,
                "Best-PC ownership: after any owner change a creature stays with its owner at least this long (s)", true, 10f, 300f);
            BestMoves = Options.Bind(name, "BestPcMovesPerSecond", 10f,
                "Best-PC ownership: most creatures moved per second on the whole server", true, 1f, 50f);
            BestOptOut = Options.Bind(name, "BestPcOptOut", false,
                "Best-PC ownership: never give my PC creatures from other players (what I own goes " +
                "to someone else when possible). Your PC only");
        }
        /// <summary>
        /// Feature gate used by both halves: the module is on, the option exists and is set, and
        /// Foreign.Find(OwnMods) finds nothing; BestLine shows the last case as "stood down".
        /// </summary>
        private static bool BestOn { get { return on && BestOwn != null && BestOwn.Value && Foreign.Find(OwnMods) == null; } }

        // Client side: keep a smoothed fps and report it with the upload backlog every 2 s.
        private static void BestClientFrame() {
            // Unscaled delta, so game time scaling does not change the measured frame rate.
            float dt = Time.unscaledDeltaTime;
            // Skips a zero delta, which would divide by zero; with dt = 0.02 the sample is 1/0.02
            // = 50 fps before smoothing.
            if (dt > 0f) {
                // bFpsFirst marks the first sample, so Smooth can start from it instead of from
                // the initial 0.
                bFps = BestPcRules.Smooth(bFps, 1f / dt, 0.05f, bFpsFirst);
                bFpsFirst = false;
            }
            ZNet net = ZNet.instance;
            // Only a client connected to a server reports; a hosting player fills its own record
            // inside ServerBestTick instead.
            if ((UnityEngine.Object)net == (UnityEngine.Object)null || net.IsServer() || ZRoutedRpc.instance == null || !BestOn)
                return;
            float now = Time.unscaledTime;
            // Throttle: at most one report every 2 s.
            if (now < bNextReport) return;
            bNextReport = now + 2f;
            ZNetPeer server = net.GetServerPeer();
            if (server == null || server.m_socket == null) return;
            float backlog = 0f;
            try {
                // Dividing the socket's send queue size by 1024 gives the KB figure that
                // BestServerLine prints; a failing socket leaves the backlog at 0.
                backlog = server.m_socket.GetSendQueueSize() / 1024f;
            } catch (Exception e) { Diag.Quiet("NetBest:45", e); }
            ZPackage pkg = new ZPackage();
            // Leading format version; ServerBestStats drops packets below 1. Fps, backlog and
            // opt-out must stay in this order to match the reads.
            pkg.Write(1);
            pkg.Write(bFps);
            pkg.Write(backlog);
            pkg.Write(BestOptOut.Value);
            // Routed straight to the server peer's uid, where BestRegister's handler receives it.
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcBestStats, pkg);
            bReports++;
        }

        /// <summary>
        /// Drops every per-player, per-creature and per-prefab record and the move history; it runs
        /// when the feature is found off while state still exists.
        /// </summary>
        private static void BestReset() {
            bStats.Clear(); bRecs.Clear(); bPrefab.Clear(); bMoveTimes.Clear();
            bShared = 0;
        }

        private static void ServerBestStats(long sender, ZPackage p) {
            ZNet net = ZNet.instance;
            if ((UnityEngine.Object)net == (UnityEngine.Object)null || !net.IsServer() || !BestOn || p == null) return;
            // The sender must be a currently connected peer, otherwise the report is counted as
            // refused and not stored.
            if (net.GetPeer(sender) == null) { BRejected++; return; }
            // Version check comes first; a packet with a version below 1 is ignored without being
            // counted as refused.
            if (p.ReadInt() < 1) return;
            float fps = p.ReadSingle();
            float backlog = p.ReadSingle();
            bool optOut = p.ReadBool();
            BStat st;
            // A record is created on a sender's first report; LastReport then starts at 0, so the
            // first interval equals the current time.
            if (!bStats.TryGetValue(sender, out st)) bStats[sender] = st = new BStat();
            float now = Time.unscaledTime;
            // AcceptReport receives the seconds since the last accepted report; a refused report
            // leaves LastReport unchanged, so the interval keeps growing until one passes.
            if (!BestPcRules.AcceptReport(now - st.LastReport)) { BRejected++; return; }
            st.LastReport = now;
            st.At = now;
            // Keeps reported values in fixed ranges (fps 1–300, backlog 0–65536 KB) before they
            // feed Cost.
            st.Fps = BestPcRules.Clamp(fps, 1f, 300f);
            st.Backlog = BestPcRules.Clamp(backlog, 0f, 65536f);
            // At marks freshness: after 10 s without a report the player leaves bPeers and shows
            // as stale.
            st.OptOut = optOut;
        }

        // Creatures that may change hands: AI characters that are no player, no boss, have no saddle
        // and are no ship or cart.
        private static bool BestEligible(int hash) {
            // The answer is cached per prefab hash, including false results and failed lookups.
            bool ok;
            if (bPrefab.TryGetValue(hash, out ok)) return ok;
            ok = false;
            try {
                GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
                if (p != null) {
                    Character c = p.GetComponent<Character>();
                    ok = c != null && p.GetComponent<BaseAI>() != null && !(c is Player) && !c.m_boss
                        && p.GetComponentInChildren<Sadle>(true) == null && p.GetComponent<Ship>() == null && p.GetComponent<Vagon>() == null;
                }
            } catch (Exception e) { Diag.Quiet("NetBest:91", e); ok = false; }
            // The cache is cleared wholesale past 20000 entries instead of evicting single
            // entries.
            if (bPrefab.Count > 20000) bPrefab.Clear();
            bPrefab[hash] = ok;
            return ok;
        }

        private static void ServerBestTick() {
            ZNet net = ZNet.instance;
            if ((UnityEngine.Object)net == (UnityEngine.Object)null || !net.IsServer() || ZDOMan.instance == null) return;
            // When the feature is off, accumulated state is cleared once and the server then
            // idles.
            if (!BestOn) {
                if (bRecs.Count > 0 || bStats.Count > 0) BestReset();
                return;
            }
            float now = Time.unscaledTime;
            if (now < bNextRound) return;
            bNextRound = now + 2f;
            BRounds++;
            // The server's own session id; on a hosting player its stats live under this key, and
            // pruning never removes it.
            long self = ZDOMan.GetSessionID();

            // a hosting player reports for itself
            if (!net.IsDedicated()) {
                BStat mine;
                if (!bStats.TryGetValue(self, out mine)) bStats[self] = mine = new BStat();
                // The host's backlog is the largest send queue across all its peers, because it
                // uploads to every one of them.
                float backlog = 0f;
                try {
                    foreach (ZNetPeer peer in net.GetPeers())
                        if (peer != null && peer.m_socket != null)
                            backlog = Math.Max(backlog, peer.m_socket.GetSendQueueSize() / 1024f);
                } catch (Exception e) { Diag.Quiet("NetBest:106", e); }
                mine.Fps = BestPcRules.Clamp(bFps, 1f, 300f);
                mine.Backlog = backlog;
                // The host talks to itself locally, so its ping and jitter are taken as 0.
                mine.Ping = 0f;
                mine.Jitter = 0f;
                mine.OptOut = BestOptOut.Value;
                mine.At = now;
            }

            // bPeers is rebuilt each round as (uid, reference position) pairs; only players with a
            // stats record are added.
            bPeers.Clear();
            if (!net.IsDedicated()) bPeers.Add((self, net.GetReferencePosition()));
            foreach (ZNetPeer peer in net.GetPeers()) {
                BStat st;
                // Only ready peers that have reported at least once take part.
                if (peer == null || !peer.IsReady() || !bStats.TryGetValue(peer.m_uid, out st)) continue;
                try {
                    float localQuality, remoteQuality, outRate, inRate;
                    int ping;
                    // The server measures ping itself instead of trusting the client; a negative
                    // ping is skipped so it cannot distort the smoothing.
                    peer.m_socket.GetConnectionQuality(out localQuality, out remoteQuality, out ping, out outRate, out inRate);
                    if (ping >= 0) {
                        float ms = ping;
                        // Jitter is worked out against the previous smoothed ping, so it must run
                        // before Ping is updated; the first sample sets Ping directly.
                        st.Jitter = BestPcRules.Jitter(st.Jitter, st.Ping, ms, st.PingFirst);
                        st.Ping = st.PingFirst ? ms : BestPcRules.Smooth(st.Ping, ms, 0.25f, false);
                        st.PingFirst = false;
                    }
                } catch (Exception e) { Diag.Quiet("NetBest:120", e); }
                // Only players with a report newer than 10 s become candidates; older records stay
                // for display but are ignored.
                if (now - st.At <= 10f) bPeers.Add((peer.m_uid, peer.m_refPos));
            }

            // Every 30 s: stats of disconnected peers are removed, creature records unseen for 60
            // s are removed, and past 100000 records the table is cleared.
            if (now >= bNextPrune) {
                bNextPrune = now + 30f;
                List<long> goneStats = new List<long>();
                foreach (KeyValuePair<long, BStat> pair in bStats)
                    if (pair.Key != self && net.GetPeer(pair.Key) == null) goneStats.Add(pair.Key);
                foreach (long uid in goneStats) bStats.Remove(uid);
                List<ZDOID> oldRecs = new List<ZDOID>();
                foreach (KeyValuePair<ZDOID, BRec> pair in bRecs)
                    if (now - pair.Value.Seen > 60f) oldRecs.Add(pair.Key);
                foreach (ZDOID id in oldRecs) bRecs.Remove(id);
                if (bRecs.Count > 100000) bRecs.Clear();
            }

            // Sim, the number of creatures a player owns in the scanned areas, is recounted from
            // zero each round.
            foreach (BStat st in bStats.Values) st.Sim = 0;
            bShared = 0;
            // With fewer than two players there is nothing to share; bShared stays 0 and nothing
            // moves.
            if (bPeers.Count < 2) return;

            // collect the eligible, owned creatures in the near area of every reporting player
            SimulationDistance synced = net.GetSyncedSimulationDistance();
            // Keeps the synced near distance with a far distance of 0, so only the near simulation
            // sectors around each player are scanned.
            SimulationDistance nearOnly = new SimulationDistance(synced.NearSimulationDistance, 0, synced.IsClassic);
            bSeen.Clear();
            bWork.Clear();
            foreach (var peer in bPeers) {
                bTmp.Clear();
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(peer.Item2), nearOnly, bTmp, null);
                foreach (ZDO zdo in bTmp) {
                    // bSeen removes duplicates, since a creature in overlapping areas of two
                    // players is found twice; non-persistent or ineligible objects are skipped.
                    if (zdo == null || !bSeen.Add(zdo) || !zdo.Persistent || !BestEligible(zdo.GetPrefab())) continue;
                    long owner = zdo.GetOwner();
                    // Unowned creatures are neither counted nor considered.
                    if (owner == 0L) continue;
                    BStat st;
                    // A creature adds to its owner's Sim only if the owner has a stats record; it
                    // is still queued for rebalancing either way.
                    if (bStats.TryGetValue(owner, out st)) st.Sim++;
                    bWork.Add(zdo);
                }
            }

            // Costs are computed only after all Sim counts are final, since Sim is an input.
            foreach (KeyValuePair<long, BStat> pair in bStats) {
                BStat st = pair.Value;
                st.Cost = BestPcRules.Cost(st.Fps, st.Ping, st.Jitter, st.Backlog, st.Sim);
            }
            while (bMoveTimes.Count > 0 && now - bMoveTimes.Peek() > 1f) bMoveTimes.Dequeue();
            // The per-round budget is moves per second times the 2 s round, at least 1; e.g. 10/s
            // gives 20 moves per round and 0.2/s rounds to 0 and is raised to 1.
            int budget = Mathf.Max(1, Mathf.RoundToInt(BestMoves.Value * 2f));
            int moved = 0;
            float margin = BestMargin.Value;
            float hold = BestHold.Value;

            foreach (ZDO zdo in bWork) {
                Vector3 pos = zdo.GetPosition();
                long owner = zdo.GetOwner();
                BRec rec;
                // Each creature's record holds its last known owner, when that owner began, the
                // last time it was seen and who was in range.
                if (!bRecs.TryGetValue(zdo.m_uid, out rec)) {
                    rec = new BRec { Owner = owner, Since = now };
                    bRecs[zdo.m_uid] = rec;
                }
                // An owner change made elsewhere also restarts the hold time.
                if (rec.Owner != owner) { rec.Owner = owner; rec.Since = now; }
                rec.Seen = now;

                bCands.Clear();
                List<long> inRange = new List<long>(4);
                foreach (var peer in bPeers) {
                    // A player is a candidate only if the creature lies within that player's
                    // active area.
                    if (!ZNetScene.InActiveArea(pos, peer.Item2)) continue;
                    // Indexing is safe because bPeers only holds uids that have a bStats entry.
                    BStat st = bStats[peer.Item1];
                    inRange.Add(peer.Item1);
                    bCands.Add(new BestPcRules.Cand {
                        Id = peer.Item1, Cost = st.Cost, OptOut = st.OptOut,
                        Fresh = now - st.At <= 10f, Steady = Array.IndexOf(rec.In, peer.Item1) >= 0
                    });
                }
                // Stores this round's in-range set, which the next round uses for Steady.
                rec.In = inRange.ToArray();

                // A creature with one candidate is not in a shared area and is left alone.
                if (bCands.Count < 2) continue;
                bShared++;
                // Alerted creatures keep their owner, and are counted in BAlertKept.
                if (zdo.GetBool(ZDOVars.s_alert, false)) { BAlertKept++; continue; }
                // continue rather than break, so bShared still counts the remaining shared
                // creatures after the budget is spent.
                if (moved >= budget) continue;
                // Pick gets the current owner, the candidates, the margin and how long the owner
                // has held the creature, and returns the current owner when no change is due.
                long pick = BestPcRules.Pick(owner, bCands, margin, now - rec.Since, hold);
                if (pick == owner) continue;
                zdo.SetOwner(pick);
                moved++;
                BMoves++;
                bMoveTimes.Enqueue(now);
                rec.Owner = pick;
                rec.Since = now;
                // Costs of the old and new owner are updated at once, so later creatures in the
                // same round see the shifted load and do not all go to the same player.
                BStat from, to;
                if (bStats.TryGetValue(owner, out from)) {
                    from.Sim--;
                    from.Cost = BestPcRules.Cost(from.Fps, from.Ping, from.Jitter, from.Backlog, from.Sim);
                }
                if (bStats.TryGetValue(pick, out to)) {
                    to.Sim++;
                    to.Cost = BestPcRules.Cost(to.Fps, to.Ping, to.Jitter, to.Backlog, to.Sim);
                }
            }
        }

        private static void BestRegister(ZRoutedRpc rpc) {
            // Exceptions from a report are logged and dropped so they never reach the RPC layer.
            rpc.Register<ZPackage>(RpcBestStats, (s, p) => {
                try { ServerBestStats(s, p); }
                catch (Exception e) { Plugin.Log.LogWarning("[Net] best-PC stats: " + e.Message); }
            });
        }

        /// <summary>
        /// Each half runs in its own try: a failing report is retried after 30 s and a failing
        /// round after 10 s, without stopping the other half.
        /// </summary>
        private static void BestTick() {
            try {
                BestClientFrame();
            } catch (Exception e) {
                Plugin.Log.LogWarning("[Net] best-PC report: " + e.Message);
                bNextReport = Time.unscaledTime + 30f;
            }
            try {
                ServerBestTick();
            } catch (Exception e) {
                Plugin.Log.LogWarning("[Net] best-PC round skipped: " + e.Message);
                bNextRound = Time.unscaledTime + 10f;
            }
        }

        internal static string BestLine() {
            // "off" when the option is off, "stood down" with the name Foreign.Find returns,
            // otherwise "on".
            string ban = BestOwn == null || !BestOwn.Value ? "off" : Foreign.Find(OwnMods) != null ? "stood down (" + Foreign.Find(OwnMods) + ")" : "on";
            return string.Format("best-PC ownership ({0}{1}): your fps {2:0}, reports sent {3}",
                ban, BestOptOut != null && BestOptOut.Value ? ", you opted out" : "", bFps, bReports);
        }
        internal static string BestServerLine() {
            StringBuilder s = new StringBuilder();
            // bMoveTimes.Count reads as moves per second because only the last second's moves are
            // kept.
            s.Append(string.Format("best-PC ownership (server, {0}): {1} creatures moved ({2}/s now), {3} in shared areas, {4} kept because alerted, {5} rounds, {6} reports refused",
                BestOn ? "on" : "off", BMoves, bMoveTimes.Count, bShared, BAlertKept, BRounds, BRejected));
            foreach (KeyValuePair<long, BStat> pair in bStats) {
                BStat b = pair.Value;
                // One line per stats record, including the host's own and stale records not yet
                // pruned.
                s.Append(string.Format("\n  {0}: fps {1:0}, ping {2:0} ms, jitter {3:0} ms, backlog {4:0} KB, creatures {5}, cost {6:0.0}{7}{8}",
                    OwnerName(pair.Key), b.Fps, b.Ping, b.Jitter, b.Backlog, b.Sim, b.Cost,
                    b.OptOut ? ", opted out" : "", Time.unscaledTime - b.At > 10f ? ", stale" : ""));
            }
            return s.ToString();
        }

        private static void BlocksBind(string name) {
            // Same pattern as BestBind; only BuildBlocksAccept is bound without the trailing true
            // and without a range.
            BlocksOpt = Options.Bind(name, "BuildBlocks", false,
                "Build Blocks (RISKY, off by default): the server sends players with Ixrilio one packed record per 16 m area for settled pieces another player simulates, instead of every " +
                "piece as its own network object; their game draws them as Settled Builds stand-ins and asks for the real pieces when needed (close by, build tool, hit, enemy or raid near). Much less " +
                "data when coming to a big base. World file untouched; players without Ixrilio get the normal stream. Server side", true);
            BlocksSettle = Opt(name, "BuildBlocksSettleSeconds", SettleSecs, "Build Blocks: a piece goes into a block only after it has not changed for this long (s)", 10f, 600f);
            BlocksNear = Opt(name, "BuildBlocksNearRange", 32f, "Build Blocks: areas within this range (m) of a player are always sent as real pieces", 12f, 96f);
            BlocksHostile = Opt(name, "BuildBlocksHostileRange", 40f, "Build Blocks: areas within this range (m) of an enemy, or inside a raid, are always sent as real pieces", 16f, 100f);
            BlocksAccept = Options.Bind(name, "BuildBlocksAccept", true,
                "Build Blocks: accept blocks from a server that has BuildBlocks on (off = you always get the real pieces). Your PC only");
        }

        /// <summary>
        /// Shorthand for a ranged float option that passes true like the server-side options.
        /// </summary>
        private static ModOption<float> Opt(string name, string key, float def, string desc, float lo, float hi) {
            return Options.Bind(name, key, def, desc, true, lo, hi);
        }

        /// <summary>
        /// All four peer fields must be found before blocks can run; any one missing keeps the
        /// feature off.
        /// </summary>
        private static bool BlocksReady { get { return peerInfo != null && fPeerPeer != null && fPeerZdos != null && fZdoPeers != null; } }
        private static string BlocksForeign { get { return Foreign.Find(SendMods) ?? Foreign.Find(ScanMods); } }
        /// <summary>
        /// Server blocks need the option on, the peer fields found, the patch applied, no
        /// conflicting mod from either list, and this instance acting as server.
        /// </summary>
        private static bool BlocksServerOn { get { return on && BlocksOpt != null && BlocksOpt.Value && BlocksReady && blocksPatched && BlocksForeign == null && IsServerNow; } }

        /// <summary>
        /// Forgets every block peer and its lookups, both prefab caches and the round-robin index.
        /// </summary>
        private static void BlocksReset() {
            bbPeers.Clear(); bbByZPeer.Clear(); bbRev.Clear();
            bbPrefab.Clear(); bbPrefabHp.Clear(); bbRr = 0;
        }

        // Kinds: 0 = other, 1 = settled build piece, 2 = hostile creature.
        private static int BbKind(int hash) {
            int k;
            if (bbPrefab.TryGetValue(hash, out k)) return k;
            k = 0;
            try {
                GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
                if (p != null) {
                    WearNTear wnt = p.GetComponent<WearNTear>();
                    // A settled piece needs WearNTear, a Piece and scripts accepted by
                    // SettledBuilds.PrefabScriptsOk; its prefab health is stored alongside for
                    // later use.
                    if (wnt != null && p.GetComponent<Piece>() != null && NetModule.SettledBuilds.PrefabScriptsOk(p)) {
                        k = 1; bbPrefabHp[hash] = wnt.m_health;
                    } else {
                        Character c = p.GetComponent<Character>();
                        if (c != null && !(c is Player) && p.GetComponent<BaseAI>() != null) {
                            Character.Faction f = c.m_faction;
                            // Non-player AI characters count as hostile unless their faction is
                            // Players, AnimalsVeg, PlayerSpawned or TrainingDummy.
                            if (f != Character.Faction.Players && f != Character.Faction.AnimalsVeg
                                && f != Character.Faction.PlayerSpawned && f != Character.Faction.TrainingDummy) k = 2;
                        }
                    }
                }
            } catch (Exception e) { Diag.Quiet("NetBlocks:102", e); k = 0; }
            // Same wholesale clear past 20000 entries as the best-PC prefab cache.
            if (bbPrefab.Count > 20000) bbPrefab.Clear();
            bbPrefab[hash] = k;
            return k;
        }

        /// <summary>
        /// Returns the block peer for a sender only on the server and only while the sender is
        /// connected; with make set a missing peer is created.
        /// </summary>
        private static bool BbFromPeer(long sender, out BbPeer b, bool make) {
            b = null;
            ZNet net = ZNet.instance;
            if ((UnityEngine.Object)net == (UnityEngine.Object)null || !net.IsServer()) return false;
            ZNetPeer np = net.GetPeer(sender);
            if (np == null) return false;
            // A new peer resets bbNextMap to 0 so block areas are mapped again at the next check.
            if (!bbPeers.TryGetValue(sender, out b) && make) { b = new BbPeer { Uid = sender, Np = np }; bbPeers[sender] = b; bbNextMap = 0f; }
            return b != null;
        }

        // mode: 0 = off (drop the peer and answer with plain pieces from now on), 1 = on, 2 = start/restart
        private static void ServerBbHello(long sender, int mode) {
            if (!BlocksServerOn) return;
            // Mode 0 or below drops an existing peer; for an unknown sender nothing happens.
            if (mode <= 0) {
                BbPeer gone;
                if (bbPeers.TryGetValue(sender, out gone)) {
                    DropPeer(gone);
                    Plugin.Log.LogInfo("[Net] build blocks: " + OwnerName(sender) + " turned them off (real pieces from now)");
                }
                return;
            }
            BbPeer b;
            // Hello in mode 1 or 2 creates the peer if needed, so a client's first hello registers
            // it.
            if (!BbFromPeer(sender, out b, true)) return;
            // Restart forgets what was sent, starts a fresh withheld set and flags a resend, so
            // the client gets its state again from scratch.
            if (mode >= 2) { b.Sent.Clear(); b.Withheld = new HashSet<ZDOID>(); b.Resend = true; }
            // Setting NextScan to 0 makes this peer's next scan due straight away.
            b.NextScan = 0f;
        }
    }
}
