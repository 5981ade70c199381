/*
 * Harmony patches for two jobs. The first builds each peer's sync list from a per-peer tracker
 * instead of the game's full scan. Pre chooses the path: fast rounds build the list here and skip
 * ZDOMan.CreateSyncList, while full or verify rounds let it run. Post then compares the game's
 * result against the tracker, reseeds it and counts misses. The second job queues batchable
 * terrain operations: Begin captures the payload, SavePre queues it and skips the save, End relays
 * it when exactly one operation was added. Queued saves are written on unload, world save,
 * shutdown and logout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    public partial class NetModule : Ixrilio.Core.Module
    {
        [HarmonyPatch]
        private static class FastSyncPatches
        {
            /// <summary>
            /// Runs last among prefixes. Returning false means this method has already filled
            /// toSync and the game's scan is skipped.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZDOMan), "CreateSyncList")]
            [HarmonyPriority(Priority.Last)]
            private static bool Pre(ZDOMan __instance, object peer,
                List<ZDO> toSync)
            {
                // Turning fast sync off drops all per-peer scans, so turning it back on starts
                // each peer with a full round.
                if (!FastOn)
                {
                    if (scans.Count > 0)
                    {
                        FastReset();
                    }
                    return true;
                }

                if (peer == null || toSync == null) return true;
                try
                {
                    ZNetPeer znp = fPeerPeer.GetValue(peer) as ZNetPeer;
                    if (znp == null) return true;

                    PeerScan ps;
                    if (!scans.TryGetValue(peer, out ps))
                    {
                        // Pruning starts once the scan count reaches the known peer count plus
                        // four. For example, with 3 peers it prunes when a new peer arrives and 7
                        // scans exist.
                        if (scans.Count > 0 &&
                            scans.Count >= ((fZdoPeers.GetValue(__instance) as IList)?.Count ?? 0) + 4)
                        {
                            PruneScans(__instance);
                        }
                        ps = new PeerScan();
                        scans[peer] = ps;
                    }

                    Vector2s zone = ZoneSystem.GetZone(znp.GetRefPos());
                    SimulationDistance sd = znp.m_simulationDistance;
                    float now = Time.time;

                    // A change of zone or simulation distance makes the area stale, so it is
                    // rebuilt and the next round is forced to be full.
                    if (!ps.HasArea || !ps.Zone.Equals(zone) || !ps.Sim.Equals(sd))
                    {
                        Area(ps, zone, sd);
                        ps.Tracker.NeedFull = true;
                    }
                    bool verify = FastSyncVerify != null && FastSyncVerify.Value;
                    // A round is full when the tracker is flagged, its timer has run out, or
                    // verify is on. A verify round is a full round that was not forced, so the
                    // tracker's own answer can be checked against the game's.
                    ps.FullRound = ps.Tracker.NeedFull || now >= ps.Tracker.NextFull || verify;
                    ps.VerifyRound = verify && !ps.Tracker.NeedFull;

                    object known = fPeerZdos.GetValue(peer);
                    // In a verify round the tracker collects first into VNear and VDistant. Post
                    // later compares them with what the game produced.
                    if (ps.VerifyRound)
                    {
                        ps.VNear.Clear();
                        ps.VDistant.Clear();
                        ps.Known = known;
                        tot.Scanned += ps.Tracker.Collect(
                            ps.KindFn, ps.ShouldFn, ps.VNear, ps.VDistant);
                    }
                    // Full rounds let the game build the list; Post picks up the result.
                    if (ps.FullRound)
                    {
                        return true;
                    }

                    fsNear.Clear(); fsDistant.Clear();
                    ps.Known = known;
                    tot.Scanned += ps.Tracker.Collect(
                        ps.KindFn, ps.ShouldFn, fsNear, fsDistant);
                    // Known holds the peer's map only while Collect runs on the fast path.
                    ps.Known = null;

                    (fSector.GetValue(__instance) as List<ZDO>)?.Clear();
                    (fDistant.GetValue(__instance) as List<ZDO>)?.Clear();

                    // Near objects go through the game's own sort. The reused argument arrays are
                    // cleared afterwards so they keep no list or peer.
                    toSync.AddRange(fsNear);
                    s_sortArgs[0] = toSync;
                    s_sortArgs[1] = znp.GetRefPos();
                    s_sortArgs[2] = peer;
                    mSort.Invoke(__instance, s_sortArgs);
                    s_sortArgs[0] = s_sortArgs[2] = null;
                    // Distant objects are added only when fewer than 10 near ones were queued. For
                    // example, 7 near objects means distant ones follow, while 12 means they do
                    // not.
                    if (toSync.Count < 10) toSync.AddRange(fsDistant);
                    s_forceArgs[0] = peer; s_forceArgs[1] = toSync;
                    mForce.Invoke(__instance, s_forceArgs);
                    s_forceArgs[0] = s_forceArgs[1] = null;
                    tot.FastRounds++;
                    // Returning false skips the game's scan for this fast round.
                    return false;
                }
                catch (Exception ex)
                {
                    // On failure, fast sync is reported broken and toSync is emptied so the game
                    // rebuilds it from nothing.
                    Broken("error " + ex.GetType().Name + ": " + ex.Message);
                    toSync.Clear();
                    return true;
                }
            }

            /// <summary>
            /// Runs first among postfixes, and only after the game actually ran a round that Pre
            /// marked as full. The flag is cleared at once, so one full round is processed only
            /// once.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZDOMan), "CreateSyncList")]
            [HarmonyPriority(Priority.First)]
            private static void Post(ZDOMan __instance, object peer,
                List<ZDO> toSync, bool __runOriginal)
            {
                if (!__runOriginal || peer == null || !FastOn) return;
                PeerScan ps;
                if (!scans.TryGetValue(peer, out ps) || !ps.FullRound) return;
                ps.FullRound = false;
                try
                {
                    object known = fPeerZdos.GetValue(peer);
                    List<ZDO> sector = fSector.GetValue(__instance) as List<ZDO>;
                    List<ZDO> distant = fDistant.GetValue(__instance) as List<ZDO>;
                    if (sector == null || distant == null)
                    {
                        Broken("vanilla scan lists missing");
                        return;
                    }
                    // The needed set is the game's sector list, then its distant list, both
                    // filtered by Should. Adding to the set removes duplicates.
                    fsNeeded.Clear();
                    var vMine = s_vNear;
                    vMine.Clear();
                    foreach (var z in sector) if (Should(known, z)
                        && fsNeeded.Add(z)) vMine.Add(z);
                    foreach (var z in distant) if (Should(known, z)) fsNeeded.Add(z);

                    // Regrading happens only on rounds that were not forced, such as a
                    // timer-driven full round. Only then does the tracker have a valid set to
                    // compare against.
                    bool regrade = !ps.Tracker.NeedFull;
                    fsMissed.Clear();
                    if (ps.VerifyRound)
                    {
                        fsVerifyRounds++;
                        var vSeen = new HashSet<ZDO>(ps.VNear);
                        vSeen.UnionWith(ps.VDistant);
                        // A miss is an object the game needed but the tracker never collected. An
                        // extra is one the tracker collected that was not needed.
                        int miss = 0, extra = 0;
                        foreach (var i in fsNeeded)
                            if (!vSeen.Contains(i)) { miss++; fsMissed.Add(i); }
                        foreach (var i in vSeen) if (!fsNeeded.Contains(i)) extra++;
                        int order = 0;
                        // Order is checked only when both sets match and there are at least two
                        // near objects. The expected copy is sorted, then compared position by
                        // position with the near objects found in toSync.
                        if (miss == 0 && extra == 0 && ps.VNear.Count > 1)
                        {
                            var expect = new List<ZDO>(ps.VNear);
                            mSort.Invoke(__instance, new object[]
                            {
                                expect,
                                (fPeerPeer.GetValue(peer) as ZNetPeer).GetRefPos(),
                                peer
                            });
                            HashSet<ZDO> orderSeen = new HashSet<ZDO>(ps.VNear);
                            int index = 0;
                            foreach (ZDO zdo in toSync)
                            {
                                if (!orderSeen.Contains(zdo)) continue;
                                // A position counts as out of order only when both the object and
                                // its sort value differ, so ties do not count.
                                if (index < expect.Count &&
                                    (!ReferenceEquals(expect[index], zdo) &&
                                     expect[index].m_tempSortValue
                                        != zdo.m_tempSortValue))
                                    order++;
                                index++;
                            }
                        }
                        fsSetDiff += miss + extra; fsOrderDiff += order;
                        tot.FastMiss += miss;
                        // No more than 20 warnings are logged in total, shared with the non-verify
                        // path.
                        if ((miss > 0 || extra > 0 || order > 0)
                            && fsLogged++ < 20)
                          Plugin.Log.LogWarning("[Net] fast send check verify: " + miss
                            + " missed, " + extra + " extra, " + order
                            + " out of order (of " + fsNeeded.Count + ")" + Examples());
                        // After a verify round the tracker is reseeded from the game's set without
                        // regrading, and this round's misses are added by hand.
                        ps.Tracker.Reset(fsNeeded, false, null);
                        ps.Tracker.Misses += miss;
                        ps.Tracker.Checks++;
                    }
                    else
                    {
                        // Reset seeds the tracker from the game's set. When regrading, it returns
                        // how many needed objects the tracker had not marked and records them in
                        // fsMissed.
                        int miss = ps.Tracker.Reset(fsNeeded, regrade, fsMissed);
                        tot.FastFull++;
                        if (regrade) tot.FastChecks++;
                        if (miss > 0)
                        {
                            tot.FastMiss += miss;
                            if (fsLogged++ < 20)
                              Plugin.Log.LogWarning("[Net] fast send check: " + miss
                                + " object(s) were not marked and went out up to "
                                + FastSyncFullSecs.Value.ToString("0") + " s late" + Examples());
                        }
                    }
                    // The next full round is due FastSyncFullSecs from now, or 5 seconds when that
                    // setting is missing.
                    ps.Tracker.NextFull = Time.time + (FastSyncFullSecs != null
                        ? FastSyncFullSecs.Value : 5f);
                    // Once total misses reach MissLimit, fast sync is reported broken, except when
                    // verify is on.
                    if (tot.FastMiss >= MissLimit && (FastSyncVerify == null
                        || !FastSyncVerify.Value))
                        Broken(tot.FastMiss + " missed updates");
                }
                catch (Exception ex)
                {
                    Broken("error " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            /// <summary>
            /// Adds up to five prefab names with their ids to a warning, or nothing when no misses
            /// were recorded.
            /// </summary>
            private static string Examples()
            {
                if (fsMissed.Count == 0) return "";
                return ": " + string.Join(", ", fsMissed.Take(5).Select(
                    z => PrefabName(z.GetPrefab()) + " " + z.m_uid.ToString()));
            }
        }

        /// <summary>
        /// One terrain operation: the operation count right after it was applied, and its raw
        /// payload bytes.
        /// </summary>
        private sealed class TOp
        {
            public int After;
            public byte[] Bytes;
        }
        /// <summary>
        /// Operations queued for one terrain while its saves are skipped. PaintOnly stays true only
        /// while every skipped save was paint-only, because it is combined with &amp;=.
        /// </summary>
        private sealed class Pend
        {
            public float Due;
            public readonly List<TOp> Ops = new List<TOp>();
            public bool PaintOnly = true;
        }
        /// <summary>
        /// Carries the state of a single apply-operation call from Begin through SavePre to End, in
        /// the shared tdCtx.
        /// </summary>
        private sealed class Ctx
        {
            public TerrainComp Tc;
            public byte[] Bytes;
            public bool Batch;
            public int Before;
        }

        [HarmonyPatch]
        private static class TerrainDeltaPatches
        {
            /// <summary>
            /// Records a context only when this client owns the terrain. It copies the unread bytes
            /// of the package, which are the operation payload, capped at MaxOpBytes. It parses the
            /// copy, so pkg's read position is left as it was.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(TerrainComp), "RPC_ApplyOperation")]
            private static void Begin(TerrainComp __instance, ZPackage pkg)
            {
                tdCtx = null;
                if (!TdOn || pkg == null) return;
                try
                {
                    ZNetView nv = tcNv(__instance);
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                    int pos = pkg.GetPos();
                    byte[] arr = pkg.GetArray();
                    int len = arr.Length - pos;
                    if (len <= 0 || len > MaxOpBytes) return;
                    var b = new byte[len];
                    Buffer.BlockCopy(arr, pos, b, 0, len);
                    ZPackage re = new ZPackage(b);
                    // Layout read here: a position, a flag with an optional second vector, then
                    // the operation hash used to find its settings.
                    re.ReadVector3();
                    if (re.ReadBool()) re.ReadVector3();
                    int hash = re.ReadInt();
                    bool batch = false;
                    TerrainOp op;
                    if (ObjectDB.instance != null &&
                        ObjectDB.instance.TryGetTerrainOp(hash, out op) && op != null && op.m_settings != null)
                    {
                        var s = op.m_settings;
                        batch = TerrainDeltaRules.Batchable(Online(), s.m_raise, s.m_raiseDelta,
                            op.m_spawnOnPlaced != null, s.m_level, s.m_levelOffset);
                    }
                    // Before is the operation count prior to applying. End uses it to detect that
                    // exactly one operation was added.
                    tdCtx = new Ctx { Tc = __instance, Bytes = b, Batch = batch, Before = tcOps(__instance) };
                }
                catch (Exception ex) { Diag.Quiet("NetTerrain:293", ex); tdCtx = null; }
            }

            /// <summary>
            /// Always clears tdCtx. It relays only when the count rose by exactly one (for example,
            /// Before 14 and after 15) and no exception occurred. It returns the original exception
            /// unchanged.
            /// </summary>
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(TerrainComp), "RPC_ApplyOperation")]
            private static Exception End(TerrainComp __instance, Exception __exception)
            {
                Ctx c = tdCtx; tdCtx = null;
                if (c != null && c.Tc == __instance && __exception == null)
                {
                    try
                    {
                        int after = tcOps(__instance);
                        if (after == c.Before + 1 && TerrainDelta.Value)
                            Relay(tcNv(__instance), after, c.Bytes);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("[Net] terrain delta send: " + ex.Message);
                    }
                }
                return __exception;
            }

            /// <summary>
            /// For a batchable operation on terrain without voxel data, the save is skipped and the
            /// operation is queued. The save is allowed through, with the combined paintOnly, once
            /// MaxPending operations are queued.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(TerrainComp), "Save")]
            private static bool SavePre(TerrainComp __instance, ref bool paintOnly)
            {
                try
                {
                    Ctx c = tdCtx;
                    if (c != null && c.Tc == __instance && c.Batch && TdOn
                        && !VoxData(tcNv(__instance)))
                    {
                        Pend p;
                        if (!tdPend.TryGetValue(__instance, out p))
                            tdPend[__instance] = p = new Pend { Due = Now + TerrainFullSecs.Value };
                        p.Ops.Add(new TOp { After = tcOps(__instance), Bytes = c.Bytes });
                        p.PaintOnly &= paintOnly;
                        tot.TdBatched++;
                        if (p.Ops.Count < MaxPending) return false;
                        paintOnly = p.PaintOnly;
                        return true;
                    }
                    Pend q;
                    // For a save that is not batched, any queued non-paint operation forces a full
                    // save so that operation is written too.
                    if (tdPend.TryGetValue(__instance, out q) && !q.PaintOnly) paintOnly = false;
                }
                catch (Exception ex) { Diag.Quiet("NetTerrain:329", ex); }
                return true;
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(TerrainComp), "Save")]
            private static void SavePost(TerrainComp __instance, bool __runOriginal)
            {
                // The queue is dropped only when Save really ran, since that save wrote everything
                // in it.
                if (!__runOriginal) return;
                tdPend.Remove(__instance);
                if (on && TerrainDelta != null && TerrainDelta.Value) tot.TdSaves++;
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(TerrainComp), "Load")]
            private static void Loaded(TerrainComp __instance, bool __result)
            {
                // Stores the operation count at load. The map is cleared when it grows past 5000
                // to keep it small.
                if (!__result || !on || TerrainDelta == null || !TerrainDelta.Value || tcOps == null) return;
                try
                {
                    if (tdFull.Count > 5000) tdFull.Clear();
                    tdFull[__instance] = tcOps(__instance);
                    List<TOp> prev;
                    // Terrain with a saved history of relayed strokes is marked for replay after
                    // CheckLoad.
                    if (tdPrev.TryGetValue(__instance, out prev) && prev.Count > 0) tdReapply.Add(__instance);
                }
                catch (Exception ex) { Diag.Quiet("NetTerrain:351", ex); }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(TerrainComp), "CheckLoad")]
            private static void Reloaded(TerrainComp __instance)
            {
                // Replay happens only for terrain marked by Loaded, and only once per mark,
                // because the mark is removed here.
                if (tdReapply.Count == 0 || !tdReapply.Remove(__instance)) return;
                try
                {
                    List<TOp> done;
                    if (!tdPrev.TryGetValue(__instance, out done)) return;
                    ZNetView nv = tcNv(__instance);
                    // Owners and invalid views drop their history instead of replaying it.
                    if (nv == null || !nv.IsValid() || nv.IsOwner())
                    {
                        tdPrev.Remove(__instance);
                        return;
                    }
                    List<int> keep = done.Select(o => o.After).ToList();
                    // Reapply is given the After counts and the current operation count. Whatever
                    // keep then holds is replayed in order.
                    TerrainDeltaRules.Reapply(keep, tcOps(__instance));
                    List<TOp> replay = new List<TOp>();
                    foreach (int after in keep)
                    {
                        // When two entries share an After value, the first is used.
                        TOp o = done.First(x => x.After == after);
                        // Replay stops at the first stroke that fails. Only strokes applied so far
                        // become the new history.
                        if (!ApplyStroke(__instance, o.Bytes, true)) break;
                        replay.Add(o);
                    }
                    tdPrev[__instance] = replay;
                    tot.TdReapplied += replay.Count;
                }
                catch (Exception ex)
                {
                    tdPrev.Remove(__instance);
                    Plugin.Log.LogWarning("[Net] terrain delta re-apply: " + ex.Message);
                }
            }

            /// <summary>
            /// Runs before the game resets the ZDO. An owner writes its queued operations now, so
            /// none are lost, and then every per-terrain record for this component is removed.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZNetView), "ResetZDO")]
            private static void Unload(ZNetView __instance)
            {
                // Returns early when nothing is queued and no load counts are recorded.
                if (tdPend.Count == 0 && tdFull.Count == 0) return;
                try
                {
                    TerrainComp tc = __instance.GetComponent<TerrainComp>();
                    if (tc == null) return;
                    Pend p;
                    if (tdPend.TryGetValue(tc, out p))
                    {
                        if (__instance.IsValid() && __instance.IsOwner()) tcSave(tc, p.PaintOnly);
                        tdPend.Remove(tc);
                    }
                    tdFull.Remove(tc);
                    tdPrev.Remove(tc);
                    tdReapply.Remove(tc);
                    tdAdopted.Remove(tc);
                }
                catch (Exception ex) { Diag.Quiet("NetTerrain:383", ex); }
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZNet), "Save")]
            private static void WorldSave()
            {
                // Queued saves are flushed before the world is written.
                try { FlushAll("world save"); }
                catch (Exception ex) { Diag.Quiet("NetTerrain:386", ex); }
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZNet), "Shutdown")]
            private static void Shutdown()
            {
                // Queued saves are flushed before the network shuts down.
                try { FlushAll("shutdown"); }
                catch (Exception ex) { Diag.Quiet("NetTerrain:387", ex); }
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Game), "Logout")]
            private static void Logout()
            {
                // Queued saves are flushed before the game logs out.
                try { FlushAll("logout"); }
                catch (Exception ex) { Diag.Quiet("NetTerrain:388", ex); }
            }

            /// <summary>
            /// Runs on the server only. When a terrain ZDO passes from one real owner to another,
            /// it records the previous owner and the time.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZDO), "SetOwnerInternal")]
            private static void TerrainOwner(ZDO __instance, long uid)
            {
                if (!on || TerrainDelta == null || !TerrainDelta.Value) return;
                try
                {
                    ZNet zn = ZNet.instance;
                    if (zn == null || !zn.IsServer()) return;
                    int prefab = __instance.GetPrefab();
                    bool isTerrain;
                    // Whether a prefab is terrain is cached by prefab hash. Prefabs that cannot be
                    // resolved are skipped and not cached.
                    if (!tcPrefab.TryGetValue(prefab, out isTerrain))
                    {
                        GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                        if (p == null) return;
                        tcPrefab[prefab] = isTerrain = p.GetComponent<TerrainComp>() != null;
                    }
                    if (!isTerrain) return;
                    long before = __instance.GetOwner();
                    // A change to the same owner, or from no owner, is not recorded.
                    if (before == uid || before == 0L) return;
                    // The history is cleared once it passes 20000 entries.
                    if (tcPrevOwner.Count > 20000) tcPrevOwner.Clear();
                    tcPrevOwner[__instance.m_uid] = (before, Time.time);
                }
                catch (Exception ex) { Diag.Quiet("NetTerrain:410", ex); }
            }

            /// <summary>
            /// When the local player spawns on a client, it sends RpcHello with the argument 1.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "OnSpawned")]
            private static void Hello(Player __instance)
            {
                try
                {
                    ZNet zn = ZNet.instance;
                    if (!on || __instance != Player.m_localPlayer || zn == null || zn.IsServer() || ZRoutedRpc.instance == null) return;
                    ZRoutedRpc.instance.InvokeRoutedRPC(RpcHello, 1);
                }
                catch (Exception ex) { Diag.Quiet("NetTerrain:422", ex); }
            }
        }
        /// <summary>
        /// Looks up an id in the given dictionary and returns its data and owner values through out
        /// parameters.
        /// </summary>
        internal interface IPeerInfo
        {
            bool Get(object dict, ZDOID id, out uint data, out ushort owner);
        }

        /// <summary>
        /// A previous owner id and the time it was recorded.
        /// </summary>
        private struct OwnerHist
        {
            public long Prev;
            public float At;
        }
        /// <summary>
        /// Ownership counters: claims, releases and hand-offs, split into three groups, plus kept
        /// and pass totals.
        /// </summary>
        private struct OwnCounts
        {
            public long ArrClaim;
            public long ArrRelease;
            public long ArrHand;
            public long WalkClaim;
            public long WalkRelease;
            public long WalkHand;
            public long OtherClaim;
            public long OtherRelease;
            public long OtherHand;
            public long StickyKept;
            public long SlackKept;
            public long Passes;
            public long ArrPasses;
        }
        /// <summary>
        /// A transform together with a stored local position and rotation.
        /// </summary>
        private struct Applied
        {
            public Transform Vis;
            public Vector3 LocalP;
            public Quaternion LocalR;
        }
        /// <summary>
        /// Stages of a cleanup: idle, scanning, deleting.
        /// </summary>
        private enum CleanPhase
        {
            Idle,
            Scan,
            Delete,
        }
    }
}
