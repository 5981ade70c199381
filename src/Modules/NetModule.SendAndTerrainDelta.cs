/*
 * Extends the network module with four server- and client-side features: held-back snow writes,
 * spreading world-update sends over several peers per frame, GZip-wrapped world-update packages,
 * and live relay of terrain strokes with hand-over of unsaved strokes when zone ownership moves.
 * Config binding methods create the options, and the `...On` properties gate each feature on those
 * options, on reflected game members being found and on no other mod patching the same code.
 * Several static collections hold per-peer or per-object state between calls: pending snow values,
 * last send times, peer scans, preview strokes and token buckets. The reset methods clear that
 * state on a world or connection change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Ixrilio.Core;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Modules
{
    public partial class NetModule : Module
    {
        // Snow writes: while Quieting, a write that NetRules.SnowWrite does not
        // admit is not written; the (field value, wanted value) pair is kept
        // pending per ZDO instead and answered by SnowGet.
        public static void SnowSet(ZDO z, int hash, float value)
        {
            // A null ZDO is ignored, so callers need not check it.
            if (z == null) return;
            // Outside Quieting every write goes straight through, and any held entry for this ZDO
            // is dropped so that SnowGet cannot later return a stale wanted value.
            if (!Quieting) { snowPending.Remove(z); z.Set(hash, value); return; }
            float current = z.GetFloat(hash, 0f);
            // An admitted write goes through at once and clears any earlier held value for this
            // ZDO.
            if (NetRules.SnowWrite(current, value, QuietSnowStep.Value))
            { snowPending.Remove(z); z.Set(hash, value); tot.QuietWrite++; return; }
            // Hard cap: the bookkeeping is running away, start over.
            if (snowPending.Count > 50000)
                snowPending.Clear();
            // The key records the field value at the time of holding, which SnowGet uses to tell
            // whether anyone has written the field since; the value is what the caller wanted
            // written.
            snowPending[z] = new KeyValuePair<float, float>(current, value);
            tot.QuietSkip++;
        }

        // The owner reads its own pending value while the field still holds
        // what it held when the write was held back; anything else drops it.
        public static float SnowGet(ZDO z, int hash, float def)
        {
            if (z == null) return def;
            float current = z.GetFloat(hash, def);
            // The Count check skips the lookup in the common case where nothing is held.
            if (snowPending.Count == 0 || !snowPending.TryGetValue(z, out var pending)) return current;
            // For example, if the held pair is (0.40, 0.42) and the field still reads 0.40 on the
            // owner, 0.42 is returned. If another peer has since written 0.50, the entry is
            // dropped and 0.50 is returned.
            if (pending.Key == current && z.IsOwner()) return pending.Value;
            snowPending.Remove(z);
            return current;
        }

        /// <summary>
        /// Binds the two multi-peer send options and the two compression options under the given
        /// config section. The numeric pairs are the lower and upper bounds handed to Options.Bind.
        /// </summary>
        static void SendBind(string section)
        {
            MultiSend = Options.Bind(section, "MultiPeerSend", false, "Several players per frame: the server sends world " +
                "updates to up to MultiPeerPerFrame players in the same frame instead of one player per frame, each player " +
                "still at most 20 times a second and with the game's own queue check (the packages are the game's own). " +
                "Smoother updates with many players. Server side. Off by default (not tested with several players yet)",
                true, null, null);
            MultiPerFrame = Options.Bind(section, "MultiPeerPerFrame", 4, "Several players per frame: most players sent " +
                "to in one frame", true, 1f, 32f);
            Compress = Options.Bind(section, "NetCompression", false, "Compression: world update packages to players with " +
                "Ixrilio b25+ are GZip-packed (about a third to a half of the size for typical updates), so more of the " +
                "world fits through the same connection; everyone else gets normal packages, and crossplay (PlayFab) " +
                "connections, which the game already packs, are left alone. Both sides. Off by default (not tested with " +
                "several players yet)", true, null, null);
            CompressMin = Options.Bind(section, "NetCompressMinBytes", 512, "Compression: packages smaller than this " +
                "(bytes) are sent as they are", true, 128f, 8192f);
        }

        /// <summary>
        /// Any mod found from the SendMods list makes both send features stand down.
        /// </summary>
        static bool SendModFound => Foreign.Find(SendMods) != null;

        /// <summary>
        /// Multi-peer sending also needs the reflected peer list and send method, and it runs only
        /// on the server.
        /// </summary>
        static bool MultiOn => on && MultiSend != null && MultiSend.Value && multiReady && !multiBroken
            && !SendModFound && IsServerNow;

        /// <summary>
        /// compPatched is checked here, so the option alone does not turn compression on.
        /// </summary>
        static bool CompOn => on && Compress != null && Compress.Value && compPatched && !SendModFound;
        /// <summary>
        /// The send method must take exactly two parameters, because MultiRound invokes it with a
        /// reused two-slot argument array (peer, false).
        /// </summary>
        static bool multiReady => fZmPeers != null && mSendZdos != null && mSendZdos.GetParameters().Length == 2;

        // A different world or a changed connection set: restart the round
        // rotation and lag map.
        static void SendReset()
        {
            // Forgetting the last send times makes every peer count as never sent, so the next
            // round starts again from index 0.
            lastSend.Clear();
            multiStart = 0;
        }

        // A client with the capability takes wrapped world updates, anyone else
        // the normal package. Only ZDOData is wrapped; PlayFab connections are
        // left alone.
        public static void ZSend(ZRpc rpc, string method, object[] args)
        {
            try {
                // Only a single-package ZDOData call to a peer that has reported format 1 is a
                // candidate for packing. Every other call falls through to the plain Invoke at the
                // end.
                if (CompOn && rpc != null && method == "ZDOData" && args != null && args.Length == 1
                    && args[0] is ZPackage pkgs && zCaps.TryGetValue(rpc, out var cap)
                    && NetSendRules.PeerFormat(cap) == 1
                    && !(rpc.GetSocket() is ZPlayFabSocket)) {
                    int size = pkgs.Size();
                    // Packages under the configured minimum, or over 1 MiB, are not packed. A
                    // 300-byte package with the default minimum of 512 is sent plain and counted
                    // in CompPlain.
                    if (size >= CompressMin.Value && size <= 1048576) {
                        sendSw.Restart();
                        byte[] z = NetSendRules.Pack(pkgs.GetArray());
                        CompMs += sendSw.Elapsed.TotalMilliseconds;
                        // SendPacked decides from the raw and packed sizes whether the packed form
                        // is sent. When it says no, the packing time is still counted but the
                        // plain package goes out.
                        if (NetSendRules.SendPacked(zCaps, rpc, false, size, CompressMin.Value, z.Length)) {
                            ZPackage p = new ZPackage();
                            // The layout written here (format int, original size, packed bytes) is
                            // the exact order in which ZRecv reads it back.
                            p.Write(1); // wrapped world update, receiver unwraps
                            p.Write(size); // original size for the receiver's checks
                            p.Write(z);
                            rpc.Invoke(RpcZData, new object[] { p });
                            CompSends++;
                            CompRaw += size;
                            CompPacked += z.Length;
                            return;
                        }
                    }
                    // Reached when a candidate package was too small, too large or not worth
                    // packing.
                    CompPlain++;
                }
            } catch (Exception ex) {
                // A failure anywhere in the packing path is only logged, and control falls through
                // to the plain send.
                Plugin.Log.LogWarning("[Net] compression fell back to a normal package: " + ex.Message);
            }
            // The fallback for every path that did not return above, including after an exception.
            rpc.Invoke(method, args);
        }

        // A wrapped world update is unwrapped and handed to the game's own
        // handler.
        static void ZRecv(ZRpc rpc, ZPackage q)
        {
            // A format other than 1 is counted and dropped rather than passed to the game.
            if (q.ReadInt() != 1) { CompRefused++; return; }
            int original = q.ReadInt();
            // Unpack is given the sender's original size, and a null result means the size or data
            // did not check out.
            byte[] z = NetSendRules.Unpack(q.ReadByteArray(), original);
            if (z == null) {
                CompRefused++;
                if (CompRefused <= 5) Plugin.Log.LogWarning("[Net] compressed world update refused (bad size or data)");
                return;
            }
            if (ZDOMan.instance == null || zdoData == null) return;
            CompRecv++;
            // The unpacked bytes are wrapped in a new package and handed to the game's own ZDOData
            // handler through reflection, so the rest of the game sees a normal update.
            zdoData.Invoke(ZDOMan.instance, rpc, new ZPackage(z));
        }

        // A round: up to MultiPerFrame due peers (never sent or oldest send first),
        // each sent with the game's own method. Past the frame's time budget the
        // round stops and the next frame starts where it stopped.
        static void MultiRound(ZDOMan zm)
        {
            // The peer list is read by reflection from the ZDOMan field; nothing is done without
            // peers.
            IList peers = fZmPeers.GetValue(zm) as IList;
            if (peers == null || peers.Count == 0) return;
            float now = Time.unscaledTime;
            // Every 10 seconds, last-send entries for peers no longer in the list are removed,
            // which keeps lastSend from growing with disconnected peers.
            if (now >= multiPrune) {
                multiPrune = now + 10f;
                var alive = new HashSet<object>(peers.Cast<object>());
                foreach (var k in lastSend.Keys.Where(k => !alive.Contains(k)).ToList())
                    lastSend.Remove(k);
            }
            // Due fills dueIdx with the indexes of due peers, starting at multiStart and taking at
            // most MultiPerFrame, and returns the next start index. A peer with no recorded send
            // reads as -999, so it counts as long overdue.
            multiStart = NetSendRules.Due(peers.Count, multiStart, now,
                i => lastSend.TryGetValue(peers[i], out var t) ? t : -999f, MultiPerFrame.Value, dueIdx);
            MultiFrames++;
            if (dueIdx.Count > MultiMaxPeers) MultiMaxPeers = dueIdx.Count;
            sendSw.Restart();
            var args = new object[2];
            for (int i = 0; i < dueIdx.Count; i++) {
                object peer = peers[dueIdx[i]];
                // The send time is recorded before the call, so a peer is marked sent even if the
                // round stops right after it.
                lastSend[peer] = now;
                args[0] = peer; args[1] = false;
                mSendZdos.Invoke(zm, args);
                MultiRounds++;
                // After 4 ms the round stops and the next frame resumes at the first peer not
                // sent. For example, with 6 due peers and the budget passed after the third,
                // multiStart becomes dueIdx[3].
                if (sendSw.Elapsed.TotalMilliseconds > 4.0 && i + 1 < dueIdx.Count) { multiStart = dueIdx[i + 1]; break; }
            }
        }

        internal static string SendLine()
        {
            // The checks run in the same order as in MultiOn, so the status shows the first reason
            // the feature is not running.
            string m = MultiSend == null || !MultiSend.Value ? "off"
                : SendModFound ? "stood down (" + Foreign.Find(SendMods) + ")"
                : !multiReady || multiBroken ? "off: game code changed"
                : !IsServerNow ? "on (server only)" : "on";
            string c = Compress == null || !Compress.Value ? "off"
                : SendModFound ? "stood down (" + Foreign.Find(SendMods) + ")"
                : !compPatched ? "off: game code changed" : "on";
            // The ratio is packed size over raw size: 300 KB raw packed to 120 KB shows 40%. With
            // nothing packed yet it shows 0.
            double pct = CompRaw > 0 ? 100.0 * CompPacked / CompRaw : 0.0;
            return $"several players per frame ({m}): {MultiRounds} rounds in {MultiFrames} frames, most {MultiMaxPeers} in one frame · compression ({c}): {zCaps.Values.Count(v => NetSendRules.PeerFormat(v) == 1)} connection(s) can read it, " +
                $"{CompSends} packed sends ({CompRaw / 1024} KB -> {CompPacked / 1024} KB, {pct:0}%), {CompPlain} sent plain, {CompRecv} received packed, {CompRefused} refused, {CompMs:0} ms packing";
        }

        internal static void SettledBind(string section)
        {
            // The Settled Builds options are bound here; false marks them as not synced from the
            // server.
            SetMerge = Options.Bind(section, "SettledMerge", true, "Settled Builds: built pieces and world-generated ruins " +
                "nobody is touching are drawn as a few merged meshes per 16 m area instead of one draw per piece " +
                "part. Every piece stays a normal piece (hit, repair, remove and support are vanilla); the area goes " +
                "back to normal drawing the moment a piece in it is hovered with the hammer, damaged, changes look, " +
                "is removed or a piece is added, and merges again once it has settled. Look only, your PC only", false, null, null);
            SetLocations = Options.Bind(section, "SettledLocations", true, "Settled Builds: also merge the static parts of " +
                "world-generated locations (ruins, villages, dungeon rooms). Needs SettledMerge", false, null, null);
            SetSettle = Options.Bind(section, "SettledSettleSeconds", LostWindow, "Settled Builds: an area merges after nothing in " +
                "it changed for this long (s)", false, 5f, 300f);
            SetMin = Options.Bind(section, "SettledMinParts", 8, "Settled Builds: an area merges only with at least this " +
                "many piece parts", false, 2f, 200f);
            SetBudget = Options.Bind(section, "SettledBudgetMs", 2f, "Settled Builds: most time per frame spent merging " +
                "(ms); an area is never left half done", false, 0.5f, 10f);
            SetWakeBuild = Options.Bind(section, "SettledWakeBuildRange", 24f, "Settled Builds: while you hold a build tool, " +
                "areas within this range (m) draw normally and skipped pieces are created", false, 8f, 64f);
            SetSkip = Options.Bind(section, "SettledSkip", false, "Settled Builds, phase B (RISKY, off by default): on a " +
                "server, settled pieces owned by another player are not created as objects at all until something " +
                "needs them (you come close, hit, hover or build, an enemy or raid comes, support needs them, " +
                "ownership moves to you or the piece changes). Saves CPU and memory in big bases. Never on a server or host", false, null, null);
            SetWakeNear = Options.Bind(section, "SettledSkipNearRange", 12f, "Settled Builds phase B: pieces within this " +
                "range (m) of you are always created", false, 4f, 48f);
            SetWakeHostile = Options.Bind(section, "SettledSkipHostileRange", LostWindow, "Settled Builds phase B: pieces within " +
                "this range (m) of an enemy, or inside a raid, are always created", false, 10f, 80f);
            // Turning merging, location merging or skipping on or off makes SettledBuilds
            // re-evaluate at once instead of waiting for the next change.
            SetMerge.Changed += _ => SettledBuilds.Reconsider();
            SetLocations.Changed += _ => SettledBuilds.Reconsider();
            SetSkip.Changed += _ => SettledBuilds.Reconsider();
        }

        static void SettledTick() => SettledBuilds.Tick();
        static void SettledLate() => SettledBuilds.Late();

        static void SettledReset() => SettledBuilds.ClearAll("world change");
        static void SettledOff() => SettledBuilds.ClearAll("Netcode turned off");

        // A piece changed around center: the settled areas there are redone.
        internal static void SettledInvalidate(Vector3 center, float radius)
        {
            // An exception while invalidating is logged and not passed on to the piece-change code
            // that called it.
            try { SettledBuilds.Invalidate(center, radius); }
            catch (Exception ex) { Plugin.Log.LogWarning("[Net] settled builds reset: " + ex.Message); }
        }

        internal static string SettledLine() => SettledBuilds.Line();

        /// <summary>
        /// Every reflected member the fast send check uses must have been found; one null member
        /// keeps the feature off.
        /// </summary>
        static bool FastReady => peerInfo != null && fPeerPeer != null && fPeerZdos != null
            && fSector != null && fDistant != null && mSort != null && mForce != null && zdoPeerT != null
            && outsideZones != null && fZdoPeers != null;

        /// <summary>
        /// Besides the option, the check needs all five change hooks present, no mod from ScanMods,
        /// and server role.
        /// </summary>
        static bool FastOn => on && FastSync != null && FastSync.Value && !fastBroken && FastReady
            && Hooked() && Foreign.Find(ScanMods) == null && IsServerNow;

        // Checked once: every change hook must carry a FastSyncHooks postfix.
        // Missing hook (game update): the game's own check runs for everyone.
        static bool Hooked()
        {
            // The result is cached after the first call, so later hook changes are not seen.
            if (fastHooked != null) return fastHooked.Value;
            bool ok = true;
            foreach (var m in new[] { AccessTools.Method(typeof(ZDO), "IncreaseDataRevision"), AccessTools.Method(typeof(ZDO), "IncreaseOwnerRevision"),
                AccessTools.Method(typeof(ZDO), "SetOwnerInternal"), AccessTools.Method(typeof(ZDOMan), "AddToSector"), AccessTools.Method(typeof(ZDOMan), "ZDOSectorInvalidated") }) {
                var pi = m == null ? null : Harmony.GetPatchInfo(m);
                // Each of the five methods must carry a postfix declared in FastSyncHooks. A
                // method not found, or lacking that postfix, fails the whole check.
                if (pi == null || !pi.Postfixes.Any(p => p.PatchMethod.DeclaringType == typeof(FastSyncHooks))) { ok = false; break; }
            }
            if (!ok) Plugin.Log.LogWarning("[Net] fast send check: a change hook is missing (game update?): vanilla send check kept");
            fastHooked = ok;
            return ok;
        }

        static void FastReset()
        {
            // Clears all peer scans and the needed, near and distant scratch sets.
            scans.Clear();
            fsNeeded.Clear();
            fsNear.Clear();
            fsDistant.Clear();
        }

        // A ZDO changed: every peer scan marks it.
        static void MarkAll(ZDO z)
        {
            // The Count check makes this a no-op while no peer is being scanned.
            if (scans.Count == 0 || z == null) return;
            // Each peer scan's tracker gets the mark, so every connected peer's scan sees the
            // change.
            foreach (var s in scans.Values) s.Tracker.Mark(z);
        }

        // Which of the peer's lists a ZDO falls in: 1 = near, 2 = distant,
        // 0 = neither. Portals count by their sector and are never distant.
        static int Kind(PeerScan s, ZDO z)
        {
            // A ZDO that is invalid or no longer the one registered under its ID is treated as in
            // neither list.
            if (z == null || !z.IsValid() || ZDOMan.instance.GetZDO(z.m_uid) != z) return 0;
            var vg = Game.instance;
            bool portal = vg != null && vg.PortalPrefabHash.Contains(z.GetPrefab());
            // Non-portal ZDOs for which outsideZones returns true are put in sector 0. Portals
            // always use their own position's sector.
            uint sec = portal ? ZoneSystem.GetSectorIndex(z.GetPosition()).Sector
                : outsideZones.Invoke(z) ? 0u : ZoneSystem.GetSectorIndex(z.GetPosition()).Sector;
            if (s.Near.Contains(sec)) return 1;
            // The near set is checked first, so a ZDO in both sets counts as near; distant needs
            // the ZDO's own Distant flag as well.
            if (!portal && z.Distant && s.Distant.Contains(sec)) return 2;
            return 0;
        }

        static bool Should(object known, ZDO z)
        {
            // Looks up what this peer is known to have for the ZDO: the data revision and owner
            // value it last got.
            bool have = peerInfo.Get(known, z.m_uid, out uint rev, out ushort own);
            // NetOwnRules.ShouldSend compares those with the ZDO's current revisions; have is
            // false when the peer has no record.
            return NetOwnRules.ShouldSend(have, z.DataRevision, rev, z.OwnerRevision, own);
        }

        // The peer's near and distant sector sets, once per area change of one peer.
        static void Area(PeerScan s, Vector2s zone, SimulationDistance sim)
        {
            var zs = ZoneSystem.instance;
            // The three lambdas let NetOwnRules ask whether a zone lies within a radius (with a
            // ghost flag) and turn sector coordinates into an index, filling s.Near and s.Distant.
            NetOwnRules.Sectors(zone.x, zone.y, sim.NearSimulationDistance, sim.TotalSimulationDistance, sim.IsClassic,
                (x, y, r, ghost) => zs.ZonesWithinRadius(zone, new Vector2s(x, y), r, ghost),
                (x, y) => ZoneSystem.SectorToIndex(new Vector2s(x, y)).Sector, s.Near, s.Distant);
            // Storing the zone and simulation settings lets callers tell whether the area changed
            // before computing it again.
            s.Zone = zone; s.Sim = sim; s.HasArea = true;
        }

        // Disable the fast send check until restart; the game's own check
        // sends from now on.
        static void Broken(string why)
        {
            // fastBroken is never cleared in this code, so the fallback lasts until restart.
            fastBroken = true;
            fastBrokenWhy = why;
            FastReset();
            Plugin.Log.LogWarning("[Net] fast send check off until restart: " + why + " (vanilla send check from now on)");
        }

        // Drop the scans of connections that left.
        static void PruneScans(ZDOMan man)
        {
            // Peers are read from the ZDOMan field; if it cannot be read, all scans are dropped.
            var peers = fZdoPeers.GetValue(man) as IList;
            if (peers == null) { scans.Clear(); return; }
            var alive = new HashSet<object>();
            foreach (var p in peers) alive.Add(p);
            // ToList takes a copy of the dead keys, so removing them does not change the
            // collection being enumerated.
            foreach (var dead in scans.Keys.Where(k => !alive.Contains(k)).ToList()) scans.Remove(dead);
        }

        static bool TerrainReady => tcNv != null && tcOps != null && tcHmap != null && tcSave != null && tcOp != null;

        /// <summary>
        /// Reports whether the terrain object's ZDO holds data in either of the two voxel fields,
        /// as bytes or as a non-empty string.
        /// </summary>
        static bool VoxData(ZNetView nv)
        {
            try {
                var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                // The VoxField key is checked both as a byte array and as a string.
                return z != null && (z.GetByteArray(VoxField, null) != null || z.GetByteArray(VoxChunk, null) != null
                    || !string.IsNullOrEmpty(z.GetString(VoxField, "")));
            } catch (Exception ex) { Diag.Quiet("NetTerrain:55", ex); return true; }
        }

        /// <summary>
        /// Terrain delta needs the option, all five TerrainComp members and no other plugin on the
        /// terrain save path.
        /// </summary>
        static bool TdOn => on && TerrainDelta != null && TerrainDelta.Value && TerrainReady && TdForeign == null;

        static string TdForeign
        {
            get {
                // The answer is worked out once and cached until TerrainReset clears
                // tdForeignDone.
                if (tdForeignDone) return tdForeign;
                tdForeignDone = true;
                try {
                    // A plugin registered under VoxheimGuid makes terrain delta stand down at
                    // once.
                    if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(VoxheimGuid)) {
                        tdForeign = VoxheimGuid;
                        Plugin.Log.LogInfo("[Net] terrain delta: Voxheim is loaded; terrain delta stands down (vanilla saves)");
                        return tdForeign;
                    }
                    // Save, DoOperation and Load are checked in that order. A method that is
                    // missing or has no patches is skipped.
                    foreach (var name in new[] { "Save", "DoOperation", "Load" }) {
                        var m = AccessTools.Method(typeof(TerrainComp), name);
                        if (m == null) continue;
                        var pi = Harmony.GetPatchInfo(m);
                        if (pi == null) continue;
                        // Ixrilio's own patches are skipped, matched case-insensitively; the
                        // first other owner found makes terrain delta stand down.
                        string who = pi.Owners.FirstOrDefault(o =>
                            !o.StartsWith("obvovik.ixrilio", StringComparison.OrdinalIgnoreCase));
                        // The first foreign owner found is recorded as the reason, and the search
                        // stops.
                        if (who != null) {
                            tdForeign = who;
                            Plugin.Log.LogWarning("[Net] terrain delta: " + who + " also patches TerrainComp." + name
                                + "; terrain delta stands down (vanilla saves)");
                            break;
                        }
                    }
                } catch (Exception ex) { Diag.Quiet("NetTerrain:80", ex); }
                // Null means no conflict; an exception while checking also leaves it null.
                return tdForeign;
            }
        }

        static void TerrainReset()
        {
            // All per-terrain, per-peer and per-sender terrain state is dropped, since it belongs
            // to the old world or session.
            tdPend.Clear();
            tdPrev.Clear();
            tdFull.Clear();
            tdAdopted.Clear();
            tdReapply.Clear();
            hfPeers.Clear();
            tcPrevOwner.Clear();
            tdBucket.Clear();
            tdCtx = null;
            // Clearing the cached conflict result makes TdForeign check the plugins and patches
            // again.
            tdForeignDone = false;
            tdForeign = null;
            // The missing-member warning is logged at most once per run, guarded by tdWarned.
            if (!TerrainReady && !tdWarned) {
                tdWarned = true;
                Plugin.Log.LogWarning("[Net] terrain delta: a TerrainComp member is missing (game update?): vanilla terrain saves kept");
            }
        }

        // In a live session: a client, or a server with at least one peer.
        static bool Online()
        {
            var zn = ZNet.instance;
            // A server with no peers is not online, so a host playing alone relays nothing.
            return zn != null && (!zn.IsServer() || zn.GetPeers().Count > 0);
        }

        /// <summary>
        /// Real time is used for the relay token bucket, so it keeps counting while game time is
        /// paused or scaled.
        /// </summary>
        static float Now => Time.realtimeSinceStartup;

        static void TerrainRegister(ZRoutedRpc rpc)
        {
            // Each handler catches and logs its own exceptions, so a bad package from one peer
            // does not break the routed RPC dispatch.
            rpc.Register<ZPackage>(RpcTDelta, (s, p) => { try { ServerRelay(s, p); } catch (Exception ex) { Plugin.Log.LogWarning("[Net] terrain delta relay: " + ex.Message); } });
            rpc.Register<ZPackage>(RpcTDeltaC, (s, p) => {
                try { // server-gated
                    // Preview strokes are applied only when the call came from the server and
                    // terrain delta is on here.
                    if (ConfigSync.FromServer(s) && TdOn) { var id = p.ReadZDOID(); int a = p.ReadInt(); ApplyPreview(id, a, p.ReadByteArray()); }
                } catch (Exception ex) { Plugin.Log.LogWarning("[Net] terrain delta apply: " + ex.Message); }
            });
            rpc.Register<ZPackage>(RpcTLost, (s, p) => { try { ServerLost(s, p); } catch (Exception ex) { Plugin.Log.LogWarning("[Net] terrain hand-over: " + ex.Message); } });
            rpc.Register<ZPackage>(RpcTReplay, (s, p) => {
                try {
                    // Replays are accepted only from the server, and, unlike previews, they do not
                    // also check TdOn.
                    if (ConfigSync.FromServer(s)) ApplyReplay(p);
                } catch (Exception ex) { Plugin.Log.LogWarning("[Net] terrain hand-over apply: " + ex.Message); }
            });
            // A peer that says hello to the server is recorded as able to take relayed strokes and
            // replays; calls from unknown senders are ignored.
            rpc.Register<int>(RpcHello, (s, v) => { var zn = ZNet.instance; if (zn != null && zn.IsServer() && zn.GetPeer(s) != null) hfPeers.Add(s); });
        }

        /// <summary>
        /// Single-stroke layout: ZDO ID, the operation count the stroke follows, then the stroke
        /// bytes. ServerRelay and the client handler read it in the same order.
        /// </summary>
        static ZPackage Pack(ZDOID id, int after, byte[] b)
        {
            var p = new ZPackage();
            p.Write(id);
            p.Write(after);
            p.Write(b);
            return p;
        }

        /// <summary>
        /// Multi-stroke layout: ZDO ID, count, then an (after, bytes) pair for each stroke, read
        /// back by ReadOps.
        /// </summary>
        static ZPackage PackOps(ZDOID id, List<TOp> ops)
        {
            var p = new ZPackage();
            p.Write(id);
            p.Write(ops.Count);
            foreach (var o in ops) { p.Write(o.After); p.Write(o.Bytes); }
            return p;
        }

        static List<TOp> ReadOps(ZPackage p, out ZDOID id)
        {
            id = p.ReadZDOID();
            int n = p.ReadInt();
            // A negative count or one over MaxPending rejects the whole package before any list is
            // made.
            if (n < 0 || n > MaxPending) return null;
            var list = new List<TOp>(n);
            for (int i = 0; i < n; i++) {
                int after = p.ReadInt();
                byte[] b = p.ReadByteArray();
                // A single null or oversized stroke rejects the whole list rather than just
                // dropping that stroke.
                if (b == null || b.Length > MaxOpBytes) return null;
                list.Add(new TOp { After = after, Bytes = b });
            }
            return list;
        }

        static void Relay(ZNetView nv, int after, byte[] bytes)
        {
            var zn = ZNet.instance;
            var rpc = ZRoutedRpc.instance;
            // Strokes larger than MaxOpBytes and strokes made while not online are not relayed.
            if (zn == null || rpc == null || bytes.Length > MaxOpBytes || !Online()) return;
            var id = nv.GetZDO().m_uid;
            tot.TdSent++;
            // The server or host relays its own strokes directly under its own session ID, with no
            // routed call; the package is rewound, as writing left its position at the end.
            if (zn.IsServer()) { ZPackage own = Pack(id, after, bytes); own.SetPos(0); ServerRelay(ZDOMan.GetSessionID(), own); }
            else rpc.InvokeRoutedRPC(RpcTDelta, new object[] { Pack(id, after, bytes) });
        }

        // Server or host: rebroadcast to capable peers nearby, apply on the host.
        static void ServerRelay(long sender, ZPackage p)
        {
            var zn = ZNet.instance;
            var rpc = ZRoutedRpc.instance;
            // Only the server relays, and only while terrain delta is on there.
            if (!TdOn || zn == null || rpc == null || !zn.IsServer()) return;
            var id = p.ReadZDOID();
            int after = p.ReadInt();
            byte[] bytes = p.ReadByteArray();
            if (bytes == null || bytes.Length > MaxOpBytes) return;
            var z = ZDOMan.instance?.GetZDO(id);
            if (z == null || z.GetOwner() != sender) return; // only the owner's strokes
            // A sender with no bucket yet starts from the tuple's default values. Take updates
            // both parts in place and says whether this stroke may pass within LostWindow.
            tdBucket.TryGetValue(sender, out var tok);
            bool ok = TerrainDeltaRules.Take(ref tok.Item1, ref tok.Item2, Now, LostWindow);
            tdBucket[sender] = tok;
            // Once a sender's bucket runs out, its further strokes are dropped until it refills.
            if (!ok) return;
            var pos = z.GetPosition();
            long host = ZDOMan.GetSessionID();
            foreach (var peer in zn.GetPeers()) {
                // The sender gets no echo, and peers that never said hello are skipped.
                if (peer.m_uid == sender || !hfPeers.Contains(peer.m_uid)) continue;
                var d = peer.m_refPos - pos;
                d.y = 0f;
                // 65536 is 256 squared, so strokes go only to peers within 256 m horizontally of
                // the terrain object; height is ignored.
                if (d.sqrMagnitude > 65536f) continue;
                rpc.InvokeRoutedRPC(peer.m_uid, RpcTDeltaC, new object[] { Pack(id, after, bytes) });
                tot.TdRelayed++;
            }
            // A listen-server host previews other players' strokes itself. A stroke that came from
            // the host is skipped, since the host already made it.
            if (!zn.IsDedicated() && sender != host) ApplyPreview(id, after, bytes);
        }

        static void ApplyPreview(ZDOID id, int after, byte[] bytes)
        {
            if (bytes == null || bytes.Length > MaxOpBytes) return;
            var z = ZDOMan.instance?.GetZDO(id);
            if (z == null || ZNetScene.instance == null) return;
            var nv = ZNetScene.instance.FindInstance(z);
            var tc = nv != null ? nv.GetComponent<TerrainComp>() : null;
            // The owner is skipped, since it made the stroke and holds the true state.
            if (tc == null || !nv.IsValid() || nv.IsOwner()) return;
            int n = tcOps(tc);
            // Preview compares the local operation count with the count the stroke follows: Have
            // means it is already applied, Gap means strokes in between are missing, and both skip
            // it.
            switch (TerrainDeltaRules.Preview(n, after)) {
                case TerrainDeltaRules.PreviewAct.Have: return;
                case TerrainDeltaRules.PreviewAct.Gap: tot.TdGap++; return;
            }
            // Only the count from before the first preview on this terrain is kept.
            if (!tdFull.ContainsKey(tc)) tdFull[tc] = n;
            if (!ApplyStroke(tc, bytes, poke: true)) return;
            if (!tdPrev.TryGetValue(tc, out var ops)) tdPrev[tc] = ops = new List<TOp>();
            ops.Add(new TOp { After = after, Bytes = bytes });
            // The preview list is capped at MaxPending by dropping the oldest stroke.
            if (ops.Count > MaxPending) ops.RemoveAt(0);
            tot.TdPreview++;
        }

        static bool ApplyStroke(TerrainComp tc, byte[] bytes, bool poke)
        {
            // Stroke layout: position, a flag with an optional rotation, then the terrain-op
            // prefab hash resolved through ObjectDB.
            var p = new ZPackage(bytes);
            var pos = p.ReadVector3();
            var rot = Vector3.zero;
            if (p.ReadBool()) rot = p.ReadVector3();
            int hash = p.ReadInt();
            TerrainOp op;
            if (ObjectDB.instance == null || !ObjectDB.instance.TryGetTerrainOp(hash, out op) || op == null || op.m_settings == null) return false;
            var s = op.m_settings;
            int before = tcOps(tc);
            tcOp(tc, pos, rot, s);
            // Counting operations before and after is how the result is known, since the reflected
            // call returns nothing used here.
            if (tcOps(tc) != before + 1) return false; // the game refused the operation
            if (poke) {
                // An operation that only paints clearing, with no level, raise or smooth, is
                // passed to Poke as clear-only.
                bool clearOnly = s.m_paintCleared && !s.m_level && !s.m_raise && !s.m_smooth;
                tcHmap(tc)?.Poke(1, clearOnly);
                // Grass around the stroke is reset across the operation's radius so clutter
                // matches the new ground.
                if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(pos, s.GetRadius());
            }
            return true;
        }

        // Server or host: unsaved strokes of the zone's recent owner go to its
        // current owner.
        static void ServerLost(long sender, ZPackage p)
        {
            var zn = ZNet.instance;
            var rpc = ZRoutedRpc.instance;
            if (zn == null || rpc == null || !zn.IsServer()) return;
            var ops = ReadOps(p, out var id);
            if (ops == null || ops.Count == 0) return;
            var z = ZDOMan.instance?.GetZDO(id);
            if (z == null) return;
            long cur = z.GetOwner();
            tcPrevOwner.TryGetValue(id, out var rec);
            // LostAccepted checks the sender against the zone's recorded previous owner and how
            // long ago it lost the zone, within LostWindow; a zone with no record reads as default
            // values.
            if (!TerrainDeltaRules.LostAccepted(sender, cur, rec.Item1, Time.time - rec.Item2, LostWindow)) {
                Plugin.Log.LogInfo("[Net] terrain hand-over refused from " + OwnerName(sender) + " (not the zone's recent owner)");
                return;
            }
            long host = ZDOMan.GetSessionID();
            if (cur == sender) {
                // The sender still owns the zone.
                Plugin.Log.LogInfo("[Net] terrain hand-over: " + OwnerName(sender) + " still owns the zone, " + ops.Count + " stroke(s) dropped");
                tot.TdLost += ops.Count;
                return;
            }
            // With no current owner nobody can save the strokes, so they are counted as lost.
            if (cur == 0) { Plugin.Log.LogInfo("[Net] terrain hand-over: zone has no owner, " + ops.Count + " unsaved stroke(s) lost"); tot.TdLost += ops.Count; return; }
            // The host replays locally from a rewound package; a capable peer gets one replay
            // call; any other owner gets each stroke as the game's own apply-operation call routed
            // to that ZDO.
            if (cur == host) { ZPackage own = PackOps(id, ops); own.SetPos(0); ApplyReplay(own); }
            else if (hfPeers.Contains(cur))
                rpc.InvokeRoutedRPC(cur, RpcTReplay, new object[] { PackOps(id, ops) });
            else
                foreach (var o in ops) rpc.InvokeRoutedRPC(cur, id, "RPC_ApplyOperation", new object[] { new ZPackage(o.Bytes) });
            // The replay count covers all three delivery paths.
            tot.TdReplayed += ops.Count;
            Plugin.Log.LogInfo("[Net] terrain hand-over: " + ops.Count + " unsaved stroke(s) from " + OwnerName(sender) + " given to " + OwnerName(cur));
        }
    }
}
