/*
 * Replaces settled build pieces near each player with compact per-cell blocks sent by routed RPC,
 * and lets clients ask for the real pieces back. On the server, BlocksServerTick links the peers
 * that sent a hello, then scans them round robin under a 2 ms stopwatch. StartScan gathers nearby
 * objects, ScanStep sorts them, and FinishScan asks BlockRules which pieces to withhold and sends
 * the cells that changed. ReleaseCell is the common path that keeps each peer's Sent and Withheld
 * in step. On the client, BlocksClientTick announces a hello mode and forwards wakes, and ClientBb
 * applies blocks. Helpers for the admin world-cleanup tool close the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    public partial class NetModule : Core.Module
    {
        /// <summary>
        /// Handles a client's request to get the real pieces back for some cells. The peer must
        /// already be known from a hello. Requests are rate limited through BlockRules.RateOk with
        /// a limit of 8, and a message with more than 32 cells is refused whole. Each cell must
        /// pass BlockRules.WakeOk against the peer's reference position with range 200. Accepted
        /// cells are remembered in Woken, so the next scan passes CellWoken for them, and are
        /// released at once.
        /// </summary>
        private static void ServerBbWake(long sender, ZPackage p)
        {
            if (!BlocksServerOn || p == null || !bbPeers.TryGetValue(sender, out BbPeer peer))
                return;
            float now = Time.unscaledTime;
            if (!BlockRules.RateOk(ref peer.WakeWin, ref peer.WakeN, now, 8))
            {
                BbWakesRefused++;
                return;
            }
            int count = p.ReadInt();
            if (count < 0 || count > 32)
            {
                BbWakesRefused++;
                return;
            }
            // Without a mapped ZNetPeer the range check runs against the world origin.
            Vector3 refPos = peer.Np != null ? peer.Np.GetRefPos() : Vector3.zero;
            for (int i = 0; i < count; i++)
            {
                long cell = p.ReadLong();
                if (!BlockRules.WakeOk(cell, refPos.x, refPos.z, 200f))
                {
                    BbWakesRefused++;
                }
                else
                {
                    // Woken is capped at 4096 entries. Past that, a cell is still released now but
                    // not remembered, so a later scan does not see it as woken.
                    if (peer.Woken.Count < 4096)
                        peer.Woken.Add(cell);
                    BbWakes++;
                    ReleaseCell(peer, cell);
                }
            }
        }

        /// <summary>
        /// Records prefab hashes the client could not show as blocks, so later WithholdIn inputs
        /// carry PeerRefusedPrefab for them. The count is bounded by MaxPending, the same limit the
        /// client uses per message. Duplicates are ignored, and the set stops growing at 1024.
        /// Zeroing NextScan lets the next server tick start a rescan of this peer without its 2
        /// second pause.
        /// </summary>
        private static void ServerBbNo(long sender, ZPackage p)
        {
            if (!BlocksServerOn || p == null || !bbPeers.TryGetValue(sender, out BbPeer peer))
                return;
            int count = p.ReadInt();
            if (count < 0 || count > MaxPending)
                return;
            for (int i = 0; i < count; i++)
            {
                int prefab = p.ReadInt();
                if (peer.Bad.Count < 1024 && peer.Bad.Add(prefab))
                    BbRefusedPrefabs++;
            }
            peer.NextScan = 0f;
        }

        /// <summary>
        /// Gives a cell back to the client. Its ids leave Withheld and the Sent entry is dropped
        /// before an empty block is sent for the cell. Because the empty block carries the old ids,
        /// SendBlock lists in Gone those whose ZDO no longer exists. A cell that was never sent
        /// does nothing.
        /// </summary>
        private static void ReleaseCell(BbPeer peer, long cell)
        {
            if (!peer.Sent.TryGetValue(cell, out BbSent sent))
                return;
            foreach (ZDOID id in sent.Ids)
                peer.Withheld.Remove(id);
            peer.Sent.Remove(cell);
            SendBlock(peer, new BlockRules.Block { Cell = cell }, sent.Ids);
        }

        /// <summary>
        /// Releases every cell sent to the peer and forgets it. Keys are copied with ToList because
        /// ReleaseCell removes from Sent during the loop.
        /// </summary>
        private static void DropPeer(BbPeer peer)
        {
            foreach (long cell in peer.Sent.Keys.ToList())
                ReleaseCell(peer, cell);
            peer.Withheld.Clear();
            bbPeers.Remove(peer.Uid);
            if (peer.ZPeer != null)
                bbByZPeer.Remove(peer.ZPeer);
        }

        /// <summary>
        /// Drops all peers when the feature is off on the server. Each drop is guarded on its own,
        /// so one failing peer does not stop the others. Both maps are cleared afterwards even if a
        /// drop threw before removing its peer.
        /// </summary>
        private static void BlocksReleaseAll(string why)
        {
            if (bbPeers.Count == 0)
                return;
            foreach (BbPeer peer in bbPeers.Values.ToList())
            {
                try
                {
                    DropPeer(peer);
                }
                catch (Exception ex)
                {
                    Diag.Quiet("NetBlocks:164", ex);
                }
            }
            bbPeers.Clear();
            bbByZPeer.Clear();
            Plugin.Log.LogInfo("[Net] build blocks: every player gets the real pieces again (" + why + ")");
        }

        /// <summary>
        /// Sends with no byte budget, for single releases outside a scan.
        /// </summary>
        private static bool SendBlock(BbPeer peer, BlockRules.Block blk, List<ZDOID> oldIds)
        {
            int budget = int.MaxValue;
            return SendBlock(peer, blk, oldIds, ref budget);
        }

        /// <summary>
        /// Encodes one cell block, sends it to the peer and subtracts its encoded size from budget.
        /// When the cell's previous ids are given, any of them missing from the new entries and no
        /// longer found by ZDOMan are listed in Gone (at most 16384), so the client drops them; ids
        /// that still exist but left the block are not listed. Returns false without sending when
        /// Encode returns null, which is counted as too big. The budget is charged after encoding,
        /// so one block can take it below zero.
        /// </summary>
        private static bool SendBlock(BbPeer peer, BlockRules.Block blk, List<ZDOID> oldIds, ref int budget)
        {
            ZDOMan zdoMan = ZDOMan.instance;
            if (oldIds != null && zdoMan != null)
            {
                HashSet<ZDOID> kept = new HashSet<ZDOID>();
                foreach (BlockRules.Entry entry in blk.Entries)
                    kept.Add(new ZDOID(entry.User, entry.Id));
                foreach (ZDOID id in oldIds)
                {
                    if (!kept.Contains(id) && zdoMan.GetZDO(id) == null && blk.Gone.Count < 16384)
                        blk.Gone.Add((id.UserID, id.ID));
                }
            }
            byte[] data = BlockRules.Encode(blk);
            if (data == null)
            {
                BbTooBig++;
                return false;
            }
            budget -= data.Length;
            ZPackage pkg = new ZPackage();
            // The payload is format number 1, then the raw length the decoder needs, then the
            // encoded bytes. ClientBb reads them in this order and rejects any other format
            // number.
            pkg.Write(1);
            pkg.Write(BlockRules.RawLength(data));
            pkg.Write(data);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.Uid, RpcBb, pkg);
            BbBlocksSent++;
            BbBytesSent += data.Length;
            BbPiecesSent += blk.Entries.Count;
            return true;
        }

        /// <summary>
        /// Runs each frame on the server. Every 2 seconds it rebuilds bbByZPeer from ZDOMan's peer
        /// list, read by reflection, and forgets peers ZNet no longer knows. Every SettleSecs it
        /// prunes the revision table. Then it scans peers round robin until 2 ms have passed.
        /// </summary>
        private static void BlocksServerTick()
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || ZDOMan.instance == null || ZRoutedRpc.instance == null)
                return;
            // When the feature is off, all withheld pieces are released once; afterwards bbPeers
            // is empty and this check costs nothing.
            if (!BlocksServerOn)
            {
                if (bbPeers.Count > 0)
                    BlocksReleaseAll(BlocksForeign != null ? "another network mod: " + BlocksForeign : "turned off");
                return;
            }

            float now = Time.unscaledTime;
            if (now >= bbNextMap)
            {
                bbNextMap = now + 2f;
                // Only peers that sent a hello are in bbPeers; this links each of them to its
                // ZDOMan peer object and its ZNetPeer.
                bbByZPeer.Clear();
                IList zdoPeers = fZdoPeers.GetValue(ZDOMan.instance) as IList;
                if (zdoPeers != null)
                {
                    foreach (object zdoPeer in zdoPeers)
                    {
                        ZNetPeer netPeer = fPeerPeer.GetValue(zdoPeer) as ZNetPeer;
                        if (netPeer != null && bbPeers.TryGetValue(netPeer.m_uid, out BbPeer known))
                        {
                            known.ZPeer = zdoPeer;
                            known.Np = netPeer;
                            bbByZPeer[zdoPeer] = known;
                        }
                    }
                }
                foreach (BbPeer known in bbPeers.Values.ToList())
                {
                    // Peers ZNet no longer has are removed; bbByZPeer was already rebuilt above
                    // without them.
                    if (net.GetPeer(known.Uid) == null)
                        bbPeers.Remove(known.Uid);
                }
            }

            if (now >= bbNextPrune)
            {
                bbNextPrune = now + SettleSecs;
                List<ZDOID> stale = new List<ZDOID>();
                // For each ZDO, bbRev holds its last seen data revision, when that revision was
                // first seen, and when it was last seen. Entries unseen for over 300 seconds are
                // removed. Past 500000 entries the table is emptied, which restarts the settle
                // wait for every piece.
                foreach (KeyValuePair<ZDOID, (uint, float, float)> rev in bbRev)
                {
                    if (now - rev.Value.Item3 > 300f)
                        stale.Add(rev.Key);
                }
                foreach (ZDOID id in stale)
                    bbRev.Remove(id);
                if (bbRev.Count > 500000)
                    bbRev.Clear();
            }

            if (bbPeers.Count == 0)
                return;

            bbSw.Restart();
            List<BbPeer> peers = bbPeers.Values.ToList();
            // bbRr survives between ticks, so each tick resumes with the peer after the last one
            // finished. A scan that runs out of time breaks without advancing bbRr or resetting
            // ScanIdx, and the next tick continues it at the same ZDO. Example: with 3 peers and
            // bbRr at 2, a finished scan sets bbRr to 3, which wraps to 0 on the next pass.
            for (int i = 0; i < peers.Count && bbSw.Elapsed.TotalMilliseconds < 2d; i++)
            {
                if (bbRr >= peers.Count)
                    bbRr = 0;
                BbPeer peer = peers[bbRr];
                if (peer.ZPeer == null || peer.Np == null)
                {
                    bbRr++;
                    continue;
                }
                // A ScanIdx below 0 means no scan is in progress. A new one starts only 2 seconds
                // after the previous one finished, or sooner after ServerBbNo zeroes NextScan.
                if (peer.ScanIdx < 0)
                {
                    if (now < peer.NextScan)
                    {
                        bbRr++;
                        continue;
                    }
                    StartScan(peer);
                }
                if (!ScanStep(peer, 2d))
                    break;
                FinishScan(peer, now);
                peer.ScanIdx = -1;
                peer.NextScan = now + 2f;
                BbScans++;
                bbRr++;
            }
        }

        /// <summary>
        /// Fills Scan with the objects in the near simulation area around the peer's zone. The far
        /// distance is set to 0, so only near sectors are collected.
        /// </summary>
        private static void StartScan(BbPeer peer)
        {
            peer.Scan.Clear();
            peer.Owned.Clear();
            peer.Hostile.Clear();
            peer.Cand.Clear();
            SimulationDistance dist = peer.Np.m_simulationDistance;
            SimulationDistance nearOnly = new SimulationDistance(dist.NearSimulationDistance, 0, dist.IsClassic);
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(peer.Np.GetRefPos()), nearOnly, peer.Scan, null);
            peer.ScanIdx = 0;
        }

        /// <summary>
        /// Walks Scan from ScanIdx, checking the shared stopwatch only every 256 items to keep the
        /// check cheap. It returns false when over budgetMs, leaving ScanIdx at the next unvisited
        /// item. Cells of ZDOs the peer owns go to Owned. Untamed ZDOs of kind 2 give Hostile
        /// positions (up to 512). Persistent kind 1 ZDOs that are not on a ship become candidates.
        /// </summary>
        private static bool ScanStep(BbPeer peer, double budgetMs)
        {
            int steps = 0;
            while (peer.ScanIdx < peer.Scan.Count)
            {
                if ((++steps & 255) == 0 && bbSw.Elapsed.TotalMilliseconds > budgetMs)
                    return false;
                ZDO zdo = peer.Scan[peer.ScanIdx];
                if (zdo != null && zdo.IsValid())
                {
                    Vector3 pos = zdo.GetPosition();
                    if (zdo.GetOwner() == peer.Uid)
                        peer.Owned.Add(BlockRules.CellOf(pos.x, pos.z));
                    int kind = BbKind(zdo.GetPrefab());
                    if (kind == 2)
                    {
                        if (!zdo.GetBool(ZDOVars.s_tamed, false) && peer.Hostile.Count < 512)
                            peer.Hostile.Add(pos);
                    }
                    else if (kind == 1 && zdo.Persistent && !SettledBuilds.OnShip(zdo))
                    {
                        peer.Cand.Add(zdo);
                    }
                }
                peer.ScanIdx++;
            }
            return true;
        }

        /// <summary>
        /// Decides which candidate pieces stay withheld from this peer and sends the blocks that
        /// changed. bbOwners holds connected peer ids, plus the host's own session id on a
        /// non-dedicated server. bbFull holds the peer's owned cells with their neighbours. Both
        /// are static and rebuilt for each peer.
        /// </summary>
        private static void FinishScan(BbPeer peer, float now)
        {
            ZNet net = ZNet.instance;
            bbOwners.Clear();
            foreach (ZNetPeer other in net.GetPeers())
            {
                if (other != null)
                    bbOwners.Add(other.m_uid);
            }
            if (!net.IsDedicated())
                bbOwners.Add(ZDOMan.GetSessionID());

            bbFull.Clear();
            foreach (long ownedCell in peer.Owned)
                BlockRules.AddWithNeighbours(ownedCell, bbFull);

            // The current random event and the forced one are read together. A failure here only
            // leaves the list short, and the scan goes on.
            List<RandomEvent> events = new List<RandomEvent>();
            try
            {
                RandEventSystem eventSystem = RandEventSystem.instance;
                if (eventSystem != null)
                {
                    RandomEvent current = eventSystem.GetCurrentRandomEvent();
                    if (current != null)
                        events.Add(current);
                    RandomEvent forced = forcedEvent?.Invoke(eventSystem);
                    if (forced != null)
                        events.Add(forced);
                }
            }
            catch (Exception ex)
            {
                Diag.Quiet("NetBlocks:264", ex);
            }

            Vector3 refPos = peer.Np.GetRefPos();
            object peerZdos = fPeerZdos.GetValue(peer.ZPeer);
            float settleSecs = BlocksSettle.Value;
            float nearRange = BlocksNear.Value;
            float hostileRange = BlocksHostile.Value;
            int worldLevel = Game.m_worldLevel;
            float pieceHpMultiplier = Game.instance != null ? Game.instance.m_worldLevelPieceHPMultiplier : 0f;
            Dictionary<long, bool> hotCells = new Dictionary<long, bool>();

            // bbCells is shared across peers and keeps its lists for reuse; clearing them empties
            // the previous peer's results.
            foreach (List<ZDO> cellZdos in bbCells.Values)
                cellZdos.Clear();

            foreach (ZDO zdo in peer.Cand)
            {
                if (!zdo.IsValid())
                    continue;
                Vector3 pos = zdo.GetPosition();
                long cell = BlockRules.CellOf(pos.x, pos.z);
                // A new or changed data revision restarts the settle clock; an unchanged one only
                // refreshes the last-seen time. Example: with a settle time of 30, a piece whose
                // revision last changed at 100 counts as settled from 130, and an edit at 120
                // pushes that to 150.
                uint revision = zdo.DataRevision;
                if (!bbRev.TryGetValue(zdo.m_uid, out (uint, float, float) seen) || seen.Item1 != revision)
                    seen = (revision, now, now);
                else
                    seen.Item3 = now;
                bbRev[zdo.m_uid] = seen;

                // Hot status is worked out once per cell and cached for this scan. A cell is hot
                // when a hostile is within the hostile range, or when an active event centre is
                // within the event's range plus the hostile range.
                if (!hotCells.TryGetValue(cell, out bool hot))
                {
                    hot = false;
                    foreach (Vector3 hostile in peer.Hostile)
                    {
                        if (BlockRules.CellDist(cell, hostile.x, hostile.z) <= hostileRange)
                        {
                            hot = true;
                            break;
                        }
                    }
                    if (!hot)
                    {
                        foreach (RandomEvent ev in events)
                        {
                            if (BlockRules.CellDist(cell, ev.m_pos.x, ev.m_pos.z) <= ev.m_eventRange + hostileRange)
                            {
                                hot = true;
                                break;
                            }
                        }
                    }
                    hotCells[cell] = hot;
                }

                long owner = zdo.GetOwner();
                // Collects every input BlockRules.Withhold needs. Enabled and PrefabOk are always
                // true here, and Ashlands also counts as true when no world generator exists.
                // PeerHasIt comes from the peer's own ZDO table, read through peerInfo.
                BlockRules.WithholdIn input = new BlockRules.WithholdIn
                {
                    Enabled = true,
                    Persistent = zdo.Persistent,
                    PrefabOk = true,
                    PeerRefusedPrefab = peer.Bad.Contains(zdo.GetPrefab()),
                    Scaled = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero) != Vector3.zero || zdo.GetFloat(ZDOVars.s_scaleScalarHash, 0f) != 0f,
                    Snow = zdo.GetFloat(ZDOVars.s_snow, 0f) > 0f,
                    Ashlands = WorldGenerator.instance == null || WorldGenerator.instance.GetBiome(pos) == Heightmap.Biome.AshLands,
                    PeerHasIt = peerInfo.Get(peerZdos, zdo.m_uid, out uint _, out ushort _),
                    Owner = owner,
                    Peer = peer.Uid,
                    OwnerConnected = bbOwners.Contains(owner),
                    CellFull = bbFull.Contains(cell),
                    CellWoken = peer.Woken.Contains(cell),
                    CellHot = hot,
                    CellNear = BlockRules.CellDist(cell, refPos.x, refPos.z) <= nearRange,
                    Settled = now - seen.Item2 >= settleSecs
                };
                // Withholding is decided per piece, but sending is per cell, so withheld pieces
                // are grouped by cell.
                if (BlockRules.Withhold(in input))
                {
                    if (!bbCells.TryGetValue(cell, out List<ZDO> cellList))
                        bbCells[cell] = cellList = new List<ZDO>();
                    cellList.Add(zdo);
                }
            }

            // withheld collects the ids actually kept from the peer this round and replaces
            // peer.Withheld at the end. Each round may send up to 65536 encoded bytes.
            HashSet<ZDOID> withheld = new HashSet<ZDOID>();
            int budget = 65536;
            foreach (KeyValuePair<long, List<ZDO>> kv in bbCells)
            {
                if (kv.Value.Count == 0)
                    continue;
                long cell = kv.Key;
                List<ZDOID> ids = kv.Value.Select(z => z.m_uid).ToList();
                ulong sig = BlockRules.Sig(ids.Select(i => (i.UserID, i.ID)));
                peer.Sent.TryGetValue(cell, out BbSent sent);
                // An unchanged set of ids (same signature) is not sent again unless the client
                // asked for a resend, and those ids stay withheld. The signature covers only ids,
                // so only adding or removing pieces makes a new block here.
                if (sent != null && sent.Sig == sig && !peer.Resend)
                {
                    foreach (ZDOID id in ids)
                        withheld.Add(id);
                    continue;
                }

                // Version is the time in tenths of a second; for example, now 123.45 gives 1234.
                BlockRules.Block block = new BlockRules.Block { Cell = cell, Version = (int)(now * 10f) };
                foreach (ZDO zdo in kv.Value)
                {
                    Vector3 pos = zdo.GetPosition();
                    Quaternion rot = zdo.GetRotation();
                    // An unknown prefab leaves maxHp at 0, and the health read defaults to that.
                    bbPrefabHp.TryGetValue(zdo.GetPrefab(), out float maxHp);
                    int state = SettledRules.HealthState(SettledRules.HealthPct(zdo.GetFloat(ZDOVars.s_health, maxHp), maxHp, worldLevel, pieceHpMultiplier));
                    block.Entries.Add(new BlockRules.Entry
                    {
                        User = zdo.m_uid.UserID,
                        Id = zdo.m_uid.ID,
                        Prefab = zdo.GetPrefab(),
                        X = pos.x,
                        Y = pos.y,
                        Z = pos.z,
                        Qx = rot.x,
                        Qy = rot.y,
                        Qz = rot.z,
                        Qw = rot.w,
                        State = (byte)state
                    });
                }

                // When the budget is used up or the block cannot be encoded, the cell is not
                // withheld this round, and a cell sent earlier is released so the client gets the
                // real pieces back. The check comes before each send, so the last block can
                // overshoot: with 1000 bytes left, a 5000 byte block still goes out and leaves
                // -4000.
                if (budget <= 0 || !SendBlock(peer, block, sent != null ? sent.Ids : null, ref budget))
                {
                    if (sent != null)
                        ReleaseCell(peer, cell);
                }
                else
                {
                    peer.Sent[cell] = new BbSent { Sig = sig, Ids = ids };
                    foreach (ZDOID id in ids)
                        withheld.Add(id);
                }
            }

            // Cells sent before that have no withheld pieces now get an empty block with their old
            // ids, so deleted pieces are listed as gone.
            foreach (long cell in peer.Sent.Keys.ToList())
            {
                if (!bbCells.TryGetValue(cell, out List<ZDO> cellZdos) || cellZdos.Count == 0)
                {
                    BbSent gone = peer.Sent[cell];
                    peer.Sent.Remove(cell);
                    SendBlock(peer, new BlockRules.Block { Cell = cell }, gone.Ids);
                }
            }

            peer.Withheld = withheld;
            peer.Resend = false;
            // Woken cells are kept until the peer is more than 250 away from them, beyond the 200
            // range at which a wake is accepted.
            peer.Woken.RemoveWhere(c => BlockRules.CellDist(c, refPos.x, refPos.z) > 250f);
            // Drops the reused lists once too many cells have built up, which bounds memory.
            if (bbCells.Count > 4096)
                bbCells.Clear();
            peer.Scan.Clear();
            peer.Cand.Clear();
        }

        /// <summary>
        /// True only when the module is on and the player has both enabled blocks and accepts them.
        /// </summary>
        private static bool BlocksWanted =>
            on && BlocksOpt != null && BlocksOpt.Value && BlocksAccept != null && BlocksAccept.Value;

        /// <summary>
        /// Applies a block from the server on a client. Packets from anyone but the server are
        /// ignored. A wrong format number or an unreadable block is counted. An unreadable block
        /// also sets bbHelloMode to -2, so the next client tick tells the server to send real
        /// pieces. Prefabs that RemoteApply refuses are reported once each.
        /// </summary>
        private static void ClientBb(long sender, ZPackage p)
        {
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer() || p == null || !ConfigSync.FromServer(sender))
                return;
            if (p.ReadInt() != 1)
            {
                BbRecvBad++;
                return;
            }
            int rawLength = p.ReadInt();
            byte[] data = p.ReadByteArray();
            BlockRules.Block block = BlockRules.Decode(data, rawLength);
            if (block == null)
            {
                BbRecvBad++;
                // Warns only for the first three failures.
                if (BbRecvBad <= 3L)
                    Plugin.Log.LogWarning("[Net] build blocks: a block could not be read; asking the server for real pieces");
                bbHelloMode = -2;
                return;
            }
            BbRecv++;
            BbRecvBytes += data.Length;
            List<int> refused = SettledBuilds.RemoteApply(block);
            if (refused.Count > 0)
            {
                // The filter adds to bbReported as it runs, and Take stops pulling after
                // MaxPending. Hashes beyond the limit are therefore not marked, and they are
                // reported in a later message.
                List<int> fresh = refused.Where(h => bbReported.Add(h)).Take(MaxPending).ToList();
                if (fresh.Count > 0)
                {
                    ZPackage pkg = new ZPackage();
                    pkg.Write(fresh.Count);
                    foreach (int prefab in fresh)
                        pkg.Write(prefab);
                    ZRoutedRpc.instance.InvokeRoutedRPC(net.GetServerPeer()?.m_uid ?? 0L, RpcBbNo, pkg);
                }
            }
        }

        /// <summary>
        /// Queues a cell for a wake request, skipping a cell that is already queued.
        /// </summary>
        internal static void QueueWake(long cell)
        {
            if (!bbWakeQ.Contains(cell))
                bbWakeQ.Add(cell);
        }

        /// <summary>
        /// Per-frame client work: keeps the server informed of the hello mode, runs
        /// SettledBuilds.RemoteTick every 0.2 seconds and sends queued wakes.
        /// </summary>
        private static void BlocksClientTick()
        {
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer() || ZRoutedRpc.instance == null)
            {
                bbHelloMode = -1;
                return;
            }
            ZNetPeer server = net.GetServerPeer();
            if (server == null || !server.IsReady() || Player.m_localPlayer == null)
                return;
            // A new ZNet instance means a new connection, so the hello state, reported hashes and
            // queued wakes start over.
            if (bbHelloNet != net)
            {
                bbHelloNet = net;
                bbHelloMode = -1;
                bbReported.Clear();
                bbWakeQ.Clear();
            }
            float now = Time.unscaledTime;
            // Modes: -1 means nothing sent yet, -2 a block failed to decode, -3 real pieces were
            // asked for after a failure and this holds until reconnect, 0 off, 1 on, and 2 on with
            // a one-off resend request.
            int mode = bbHelloMode == -2 ? 0 : BlocksWanted ? (SettledBuilds.TakeResend() ? 2 : 1) : 0;
            if (bbHelloMode == -2)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcBbHello, 0);
                bbHelloMode = -3;
            }
            else if (bbHelloMode != -3)
            {
                // Mode 2 is compared as 1, so after a resend hello the next plain 1 is not a
                // change. A hello is sent when the mode changes, and repeated every LostWindow
                // seconds while on. An initial off is not sent, because the server has nothing to
                // undo.
                if (mode != (bbHelloMode == 2 ? 1 : bbHelloMode) || (mode >= 1 && now >= bbHelloAt))
                {
                    if (bbHelloMode != -1 || mode != 0)
                        ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcBbHello, mode);
                    bbHelloMode = mode;
                    bbHelloAt = now + LostWindow;
                }
            }
            if (now >= bbNextClient)
            {
                bbNextClient = now + 0.2f;
                SettledBuilds.RemoteTick(now);
            }
            if (bbWakeQ.Count > 0 && now >= bbNextWakeSend)
            {
                bbNextWakeSend = now + 0.2f;
                // Sends at most 32 cells per message, the limit ServerBbWake accepts, and one
                // message per 0.2 seconds; the rest wait in the queue.
                int count = Math.Min(32, bbWakeQ.Count);
                ZPackage pkg = new ZPackage();
                pkg.Write(count);
                for (int i = 0; i < count; i++)
                    pkg.Write(bbWakeQ[i]);
                bbWakeQ.RemoveRange(0, count);
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcBbWake, pkg);
                BbWakesSent++;
            }
        }

        /// <summary>
        /// Turns the feature off on this machine. A client that announced mode 1 or 2 sends hello
        /// 0, a server releases all peers, and then local state is reset. Each step is guarded
        /// separately so one failure does not skip the other.
        /// </summary>
        private static void BlocksOff()
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net != null && !net.IsServer() && bbHelloMode >= 1 && ZRoutedRpc.instance != null && net.GetServerPeer() != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(net.GetServerPeer().m_uid, RpcBbHello, 0);
            }
            catch (Exception ex)
            {
                Diag.Quiet("NetBlocks:413", ex);
            }
            try
            {
                if (ZNet.instance != null && ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
                    BlocksReleaseAll("Netcode turned off");
            }
            catch (Exception ex)
            {
                Diag.Quiet("NetBlocks:414", ex);
            }
            bbHelloMode = -1;
            BlocksReset();
        }

        /// <summary>
        /// Registers the hello, wake, refusal and block RPCs. Each handler is wrapped, so an
        /// exception from a malformed package is logged instead of escaping. Failed wake and block
        /// handling are also counted as refused or unreadable.
        /// </summary>
        private static void BlocksRegister(ZRoutedRpc rpc)
        {
            rpc.Register<int>(RpcBbHello, (s, m) =>
            {
                try
                {
                    ServerBbHello(s, m);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[Net] build blocks hello: " + ex.Message);
                }
            });
            rpc.Register<ZPackage>(RpcBbWake, (s, p) =>
            {
                try
                {
                    ServerBbWake(s, p);
                }
                catch (Exception ex)
                {
                    BbWakesRefused++;
                    Plugin.Log.LogWarning("[Net] build blocks wake: " + ex.Message);
                }
            });
            rpc.Register<ZPackage>(RpcBbNo, (s, p) =>
            {
                try
                {
                    ServerBbNo(s, p);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[Net] build blocks refusal: " + ex.Message);
                }
            });
            rpc.Register<ZPackage>(RpcBb, (s, p) =>
            {
                try
                {
                    ClientBb(s, p);
                }
                catch (Exception ex)
                {
                    BbRecvBad++;
                    Plugin.Log.LogWarning("[Net] build blocks: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Runs server and client work each tick in separate guards. When a server round throws,
        /// every peer's scan is reset, so the next one starts fresh from StartScan instead of
        /// resuming on stale lists.
        /// </summary>
        private static void BlocksTick()
        {
            try
            {
                BlocksServerTick();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Net] build blocks round skipped: " + ex.Message);
                foreach (BbPeer peer in bbPeers.Values)
                    peer.ScanIdx = -1;
            }
            try
            {
                BlocksClientTick();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Net] build blocks (client): " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the one-line status. The state reads off, stood down for another network mod, off
        /// because the game hooks are not ready, or on. Client counters follow, and on a server the
        /// server counters are added.
        /// </summary>
        internal static string BlocksLine()
        {
            string status;
            if (BlocksOpt == null || !BlocksOpt.Value)
                status = "off";
            else if (BlocksForeign != null)
                status = "stood down (" + BlocksForeign + ")";
            else if (!BlocksReady || !blocksPatched)
                status = "off: game code changed";
            else
                status = "on";

            string line = "build blocks (" + status + (BlocksAccept != null && !BlocksAccept.Value ? ", you don't accept them" : "") + "): "
                + SettledBuilds.RemoteLine()
                + string.Format(", {0} blocks received ({1} KB), {2} unreadable, {3} wake requests", BbRecv, BbRecvBytes / 1024L, BbRecvBad, BbWakesSent);
            if (IsServerNow)
            {
                line += string.Format(" · server: {0} player(s), {1} blocks sent ({2} KB, {3} pieces), {4} pieces withheld now, {5} sends saved, {6} cells woken ({7} refused), {8} piece kinds refused by players, {9} cells too big, {10} scans",
                    bbPeers.Count, BbBlocksSent, BbBytesSent / 1024L, BbPiecesSent, bbPeers.Values.Sum(peer => peer.Withheld.Count),
                    BbWithheldSkips, BbWakes, BbWakesRefused, BbRefusedPrefabs, BbTooBig, BbScans);
            }
            return line;
        }

        /// <summary>
        /// Binds the two world-cleanup options under the given section name; deleting is off by
        /// default.
        /// </summary>
        private static void CleanBind(string name)
        {
            CleanOn = Options.Bind<bool>(name, "WorldCleanup", true, "Old-world cleanup tool for admins (console: hf_cleanup scan). A scan only reports what is in the world (counts, busiest zones, leftovers from removed mods, broken objects, items lying far from any building). Server side", true, null, null);
            CleanDelete = Options.Bind<bool>(name, "WorldCleanupAllowDelete", false, "Old-world cleanup: allow hf_cleanup delete (off = the tool only reports). Even when on, deleting needs an admin, a scan from the last 10 minutes and its confirm code, and the world is saved and backed up (checked) first. Server side", true, null, null);
        }

        /// <summary>
        /// Looks up ZDOMan.m_objectsByID by reflection once and caches the result, including a
        /// failed lookup, so the warning is logged only once.
        /// </summary>
        private static FieldInfo CleanObjs()
        {
            if (!cleanObjsLooked)
            {
                cleanObjsLooked = true;
                try
                {
                    cleanObjsF = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
                }
                catch (Exception ex)
                {
                    Diag.Quiet("NetCleanup:39", ex);
                    cleanObjsF = null;
                }
                if (cleanObjsF == null)
                    Plugin.Log.LogWarning("[Net] world cleanup: ZDOMan.m_objectsByID not found in this game version; the tool is unavailable (vanilla unchanged)");
            }
            return cleanObjsF;
        }

        /// <summary>
        /// Returns the age in seconds from the spawn time stored as DateTime ticks under HashSpawn.
        /// Without a positive stored value it returns double.MaxValue. If the ticks do not form a
        /// valid DateTime or the subtraction throws, it returns 0.
        /// </summary>
        private static double ItemAge(ZDO z)
        {
            long spawnTicks = z.GetLong(HashSpawn, 0L);
            if (spawnTicks <= 0L)
                return double.MaxValue;
            try
            {
                TimeSpan age = ZNet.instance.GetTime() - new DateTime(spawnTicks);
                return age.TotalSeconds;
            }
            catch (Exception ex)
            {
                Diag.Quiet("NetCleanup:52", ex);
                return 0d;
            }
        }

        /// <summary>
        /// Stops any cleanup in progress and clears its snapshot, pending deletes, findings, scan
        /// time, confirm code and prefab cache.
        /// </summary>
        private static void CleanReset()
        {
            if (clPhase != CleanPhase.Idle)
                Plugin.Log.LogInfo("[Net] world cleanup stopped (world change); nothing more deleted");
            clPhase = CleanPhase.Idle;
            clSnap = null;
            clDel = null;
            clFound.Clear();
            clScanDone = -1f;
            clCode = null;
            clKind.Clear();
        }

        /// <summary>
        /// Classifies a prefab hash as (exists, item that auto-destroys, building piece or
        /// WearNTear) and caches the result per hash. A hash with no prefab gives all false, and
        /// that answer is cached too until CleanReset.
        /// </summary>
        private static (bool, bool, bool) CleanKind(int hash)
        {
            if (clKind.TryGetValue(hash, out (bool, bool, bool) kind))
                return kind;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            kind = prefab == null
                ? (false, false, false)
                : (true, item != null && item.m_autoDestroy, prefab.GetComponent<Piece>() != null || prefab.GetComponent<WearNTear>() != null);
            clKind[hash] = kind;
            return kind;
        }

        /// <summary>
        /// Cleanup files go under the BepInEx config path, in Ixrilio/WorldCleanup.
        /// </summary>
        private static string CleanDir()
        {
            return Path.Combine(Paths.ConfigPath, "Ixrilio", "WorldCleanup");
        }

        /// <summary>
        /// Makes a name usable in a file name. Letters, digits, '-' and '_' stay, and anything else
        /// becomes '_'; for example, "My World!" gives "My_World_". Null gives "world".
        /// </summary>
        private static string Safe(string s)
        {
            StringBuilder sb = new StringBuilder();
            string text = s ?? "world";
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_');
            }
            return sb.ToString();
        }
    }
}
