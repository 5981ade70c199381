/*
 * Keeps distant terrain meshes showing dug, raised, levelled and painted ground, and smooths how
 * remote characters are drawn. Each frame FarTick runs the server's incremental index of
 * terrain-edit objects, ticks the local edit memory, and queues the distant heightmaps that
 * overlap changed zones. FarRequest asks the server for nearby summaries, ServerAnswer builds them
 * from its index and a per-object parse cache, and FarApply stores them and queues the affected
 * meshes. The tracking collections lodSeen, lodDirty and lodLast are shared by all of these, and
 * queued meshes are regenerated one per second at most. For smoothing, InterpInstall adds three
 * player-loop systems, and Unapply puts back every local pose that iApplied recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace Ixrilio.Modules;

public partial class NetModule : Module
{

    // ---- distant terrain edits -----------------------------------------------------------------------
    // Ground you dig, raise or level keeps its shape in the game's DISTANT terrain. A summary of each
    // edited zone is kept in memory and the distant meshes that overlap it are rebuilt. Edits nobody
    // here has ever loaded show too, because a Ixrilio install asks the server for the edits near
    // it and the server returns them from the saved terrain. That needs Ixrilio on the server too;
    // without that, only what this PC has seen is drawn.
    internal static void FarBind(string name)
    {
        // The Changed handlers below only queue the seen meshes. FarTick rebuilds them over the
        // following ticks, not at once.
        FarEdits = Ixrilio.Core.Options.Bind(name, "DistantTerrainEdits", true,
            "Distant Terrain Edits: ground you or others dug, raised or levelled keeps its shape in "
            + "the game's distant terrain instead of looking like the original landscape. Look only; "
            + "your PC remembers a small summary per edited zone (capped by DistantEditsMaxZones). The "
            + "game's draw distance and level-of-detail settings are not changed", false);
        FarEditsMax = Ixrilio.Core.Options.Bind(name, "DistantEditsMaxZones", 4000,
            "Distant Terrain Edits: most edited zones remembered on this PC (about 0.6 KB each; 4000 = "
            + "about 2.5 MB). The farthest are dropped first", false, min: 500f, max: 20000f);
        FarEditsShare = Ixrilio.Core.Options.Bind(name, "DistantEditsFromServer", true,
            "Distant Terrain Edits: the server sends Ixrilio players a summary of the edited zones "
            + "near them (read from the saved terrain, paced), so edits you have never loaded yourself "
            + "show far away too. Server side", true);
        FarPaint = Ixrilio.Core.Options.Bind(name, "DistantTerrainPaint", true,
            "Distant Terrain Edits: dirt, cultivated ground and paved ground also keep their colour in "
            + "the distant terrain (a 9 x 9 colour summary per painted zone, about 0.3 KB more each, "
            + "same cap). Look only. Needs DistantTerrainEdits", false);
        FarEdits.Changed += _ => MarkAllLod();
        FarPaint.Changed += _ => { FarTerraMemory.PaintOn = FarPaint.Value; MarkAllLod(); };
        // Changed fires only on later edits, so the paint flag is copied once here to match the
        // loaded value.
        FarTerraMemory.PaintOn = FarPaint.Value;
    }

    /// <summary>
    /// Clears client and server state for a new session. feAskVer goes back to 2 so the first
    /// request uses the newer form with paint, and the miss counter restarts. The warning flags are
    /// not reset, so each warning is logged at most once per run.
    /// </summary>
    internal static void FarReset()
    {
        // A failure while clearing the memory is logged quietly so the rest of the reset still
        // runs.
        try { FarTerraMemory.Clear(); } catch (Exception e) { Ixrilio.Core.Diag.Quiet("NetFarEdits:56", e); }
        lodDirty.Clear();
        lodLast.Clear();
        feChanged.Clear();
        feWaiting = false;
        feAskVer = 2;
        feMisses = 0;
        feNextReq = 0f;
        srvIdx.Clear();
        srvCache.Clear();
        srvScan = null;
        srvNextScan = 0f;
        srvLastReq.Clear();
        tcPrefabNames = null;
        // Heights work (FarReady) but paint data could not be found, while the paint option is on.
        if (FarReady && !PaintOn && FarPaint != null && FarPaint.Value && !fpWarned)
        {
            fpWarned = true;
            Plugin.Log.LogWarning("[Net] distant terrain paint: Heightmap.m_paintMask or TerrainComp paint data missing (game update?): distant terrain keeps heights only, colours stay vanilla");
        }
        if (!FarReady && !feWarned)
        {
            feWarned = true;
            Plugin.Log.LogWarning("[Net] distant terrain edits: a Heightmap/TerrainComp member is missing (game update?): distant terrain stays vanilla");
        }
    }

    private static void FarOff()
    {
        // Saves first, then redraws every mesh without edits as the feature turns off.
        FarSaveNow();
        // Rebuild every distant mesh this install has seen that is still in place, then stop.
        foreach (KeyValuePair<Heightmap, Vector3> kv in lodSeen)
        {
            Heightmap h = kv.Key;
            // A squared distance under 0.01 means the heightmap is still within 0.1 m of where it
            // was recorded. A heightmap object that has since moved to another spot is left alone.
            try { if (h != null && (h.transform.position - kv.Value).sqrMagnitude < 0.01f) h.Regenerate(); } catch (Exception e) { Ixrilio.Core.Diag.Quiet("NetFarEdits:67", e); }
        }
        lodDirty.Clear();
        feWasOn = false;
    }

    /// <summary>
    /// Only queues; nothing is regenerated here.
    /// </summary>
    private static void MarkAllLod()
    {
        foreach (Heightmap h in lodSeen.Keys)
            if (h != null) lodDirty.Add(h);
    }

    private static void FarTick()
    {
        // The server part runs first and does its own checks, so a host also indexes edits even
        // while its own display is off.
        ServerFarTick();
        bool on = FeOn;
        // On every on/off switch all seen meshes are queued, so they are rebuilt with or without
        // edits.
        if (on != feWasOn)
        {
            feWasOn = on;
            MarkAllLod();
        }
        if (on)
        {
            Player pl = Player.m_localPlayer;
            Camera cam = Utils.GetMainCamera();
            // The centre is the local player, else the main camera, else the world origin.
            Vector3 p = pl != null ? pl.transform.position : cam != null ? cam.transform.position : Vector3.zero;
            // The list is reused across ticks and must be empty before Tick fills it with the
            // centres of changed zones.
            feChanged.Clear();
            FarTerraMemory.Tick(p, FarEditsMax.Value, feChanged);
            if (feChanged.Count > 0) MarkChanged(feChanged);
            // FarRequest paces itself, so calling it every tick is expected.
            FarRequest(p);
        }
        // The distant meshes are rebuilt one at a time.
        if (lodDirty.Count > 0 && Time.unscaledTime >= feNextRegen)
        {
            // Picks the first queued mesh that was not regenerated in the last 15 s. Destroyed
            // meshes (Unity compares them equal to null) and moved ones go into dead. Because of
            // the break, entries after the pick are checked on a later pass. A mesh refreshed less
            // than 15 s ago simply stays queued.
            Heightmap pick = null;
            List<Heightmap> dead = new List<Heightmap>();
            foreach (Heightmap h in lodDirty)
            {
                if (h == null)
                {
                    dead.Add(h);
                    continue;
                }
                if (!lodSeen.TryGetValue(h, out Vector3 at) || (h.transform.position - at).sqrMagnitude > 0.01f)
                {
                    dead.Add(h);
                    continue;
                }
                if (!lodLast.TryGetValue(h, out float last) || Time.unscaledTime - last >= 15f)
                {
                    pick = h;
                    break;
                }
            }
            foreach (Heightmap h in dead)
            {
                lodDirty.Remove(h);
                // Only destroyed meshes leave lodSeen and lodLast. Moved ones leave the queue but
                // stay tracked at their old position.
                if (h == null) { lodSeen.Remove(h); lodLast.Remove(h); }
            }
            if (pick != null)
            {
                lodDirty.Remove(pick);
                // At most one regenerate per second. For example, 10 queued meshes take at least
                // 10 s to clear.
                feNextRegen = Time.unscaledTime + 1f;
                lodLast[pick] = Time.unscaledTime;
                // The refresh counter counts only regenerates that did not throw.
                try { pick.Regenerate(); FeLodRefresh++; } catch (Exception e) { Plugin.Log.LogWarning("[Net] distant terrain refresh: " + e.Message); }
            }
        }
        // The scan for destroyed keys runs only when more than 32 meshes are tracked.
        if (lodSeen.Count > 32)
        {
            List<Heightmap> gone = new List<Heightmap>();
            foreach (Heightmap h in lodSeen.Keys)
                if (h == null) gone.Add(h);
            foreach (Heightmap h in gone)
            {
                lodSeen.Remove(h);
                lodLast.Remove(h);
            }
        }
    }

    /// <summary>
    /// Queues each tracked mesh that overlaps any listed zone centre. The mesh is treated as a
    /// square of half-width m_width * m_scale / 2 around its recorded position. For example, a
    /// width of 64 and a scale of 2 give 64. The inner break stops at the first zone that overlaps.
    /// </summary>
    private static void MarkChanged(List<Vector2> zones)
    {
        foreach (KeyValuePair<Heightmap, Vector3> kv in lodSeen)
        {
            Heightmap h = kv.Key;
            if (h == null) continue;
            float half = h.m_width * h.m_scale * 0.5f;
            foreach (Vector2 z in zones)
            {
                if (Ixrilio.Core.FarEditRules.Overlaps(kv.Value.x, kv.Value.z, half, z.x, z.y, 32f))
                {
                    lodDirty.Add(h);
                    break;
                }
            }
        }
    }

    private static void FarRequest(Vector3 p)
    {
        ZNet zn = ZNet.instance;
        // Requests are sent only when connected, routed RPC is up and sharing is enabled.
        if (zn == null || ZRoutedRpc.instance == null || FarEditsShare == null || !FarEditsShare.Value) return;
        if (Time.unscaledTime < feNextReq || Player.m_localPlayer == null) return;
        // A request that is still unanswered when the next one is due counts as a miss.
        if (feWaiting)
        {
            feMisses++;
            feWaiting = false;
        }
        // From 3 misses on, requests go out only every 120 s. Any answer resets the count in
        // FarApply.
        feNextReq = Time.unscaledTime + (feMisses >= 3 ? 120f : LostWindow);
        // These are the zones remembered within 1800 of the player, each with its stamp. The
        // server leaves out zones whose stamp already matches.
        Dictionary<long, uint> known = FarTerraMemory.Known(p.x, p.z, 1800f);
        // A host answers itself directly, without an RPC.
        if (zn.IsServer())
        {
            ZPackage own = ServerAnswer(known, p.x, p.z, 2);
            if (own != null)
            {
                // Rewinds the package the server side just wrote, so FarApply reads it from the
                // start as a receiver would.
                own.SetPos(0);
                FarApply(own);
            }
            return;
        }
        // Once lowered, the version stays 1 until FarReset.
        if (feMisses >= 2) feAskVer = 1; // a server without the stamp version only understands the old form
        ZPackage w = new ZPackage();
        w.Write(feAskVer);
        // Only the first FarKnownMax entries are listed. The server rejects a larger count
        // outright.
        int n = Math.Min(known.Count, FarKnownMax);
        w.Write(n);
        int i = 0;
        foreach (KeyValuePair<long, uint> kv in known)
        {
            if (i++ >= n) break;
            w.Write(kv.Key);
            // The stamp travels as an int. The receiver casts it back to uint, so all 32 bits
            // survive.
            w.Write((int)kv.Value);
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(RpcFarReq, w);
        feWaiting = true;
        FeReqSent++;
    }

    private static void FarApply(ZPackage p)
    {
        // Any answer, even one that is rejected below, clears the waiting state and the miss
        // count.
        feWaiting = false;
        feMisses = 0;
        int ver = p.ReadInt();
        // The reply reads the version, the more-to-come flag, the zone count, the zone entries,
        // then the removal count and keys. This order must match what ServerAnswer writes.
        if (ver != 1 && ver != 2) return; // from a version this one does not know
        bool more = p.ReadBool();
        int n = p.ReadInt();
        // A zone count outside 0..96 drops the whole reply.
        if (n < 0 || n > 96) return;
        List<Vector2> changed = new List<Vector2>();
        for (int i = 0; i < n; i++)
        {
            long k = p.ReadLong();
            float x = p.ReadSingle();
            float z = p.ReadSingle();
            float sc = p.ReadSingle();
            uint stamp = (uint)p.ReadInt();
            short[] q = new short[289];
            // Each height value is clamped to -80..80.
            for (int v = 0; v < q.Length; v++) q[v] = (short)Mathf.Clamp(p.ReadShort(), -80, 80);
            byte[] m = null;
            // Paint is present only in version 2 and must be exactly 324 bytes (the 9 x 9 colour
            // summary), else it is ignored.
            if (ver == 2 && p.ReadBool())
            {
                m = p.ReadByteArray();
                if (m == null || m.Length != 324) m = null;
            }
            // An entry is skipped if its key does not match its position or its scale is outside
            // 16..TdRange. Its bytes were already read, so the stream stays aligned for the next
            // entry.
            if (k != FarEditRules.KeyOf(x, z) || sc < 16f || sc > TdRange) continue;
            if (FarTerraMemory.FromServerZone(k, x, z, sc, stamp, q, m)) changed.Add(new Vector2(x, z));
            FeAnsZones++;
        }
        int rn = p.ReadInt();
        // A bad removal count is treated as zero. Zones already stored from this reply stay.
        if (rn < 0 || rn > FarKnownMax) rn = 0;
        for (int i = 0; i < rn; i++)
        {
            long k = p.ReadLong();
            FarEditRules.CenterOf(k, out float x, out float z);
            // A removal is stored as the zone with stamp 0 and no data.
            if (FarTerraMemory.FromServerZone(k, x, z, 64f, 0u, null, null))
            {
                changed.Add(new Vector2(x, z));
                FeAnsRemoved++;
            }
        }
        if (changed.Count > 0) MarkChanged(changed);
        // If the server has more, the next request is brought forward to within 1.5 s.
        if (more) feNextReq = Mathf.Min(feNextReq, Time.unscaledTime + 1.5f);
    }

    private static void ServerFarTick()
    {
        ZNet zn = ZNet.instance;
        // Server only, with sharing on.
        if (zn == null || !zn.IsServer() || ZDOMan.instance == null || FarEditsShare == null || !FarEditsShare.Value)
            return;
        // srvWanted is set by the first ServerAnswer and is not cleared by the code shown.
        if (!srvWanted) return; // nobody asked; no scanning for nothing
        // The prefab list is built once per reset. It holds every registered prefab with a
        // TerrainComp, and its stable name hashes later filter the indexed objects.
        if (tcPrefabNames == null)
        {
            tcPrefabNames = new List<string>();
            tcHashes = new HashSet<int>();
            try
            {
                if (ZNetScene.instance != null)
                    foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                        if (prefab != null && prefab.GetComponent<TerrainComp>() != null)
                        {
                            tcPrefabNames.Add(prefab.name);
                            tcHashes.Add(prefab.name.GetStableHashCode());
                        }
            }
            catch (Exception e) { Ixrilio.Core.Diag.Quiet("NetFarEdits:175", e); }
            if (tcPrefabNames.Count == 0) Plugin.Log.LogWarning("[Net] distant terrain edits: no terrain-edit prefab found; the server sends nothing");
        }
        // With no such prefab nothing is ever scanned. Answers then carry only removals that Plan
        // decides.
        if (tcPrefabNames.Count == 0) return;
        if (srvScan == null)
        {
            if (Time.unscaledTime < srvNextScan) return;
            srvScan = new List<ZDO>();
            srvScanIdx = 0;
            srvScanPrefab = 0;
        }
        // The scan runs across many ticks. Each call appends a batch to srvScan and advances
        // srvScanIdx, and returns true once the current prefab is finished.
        if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(tcPrefabNames[srvScanPrefab], srvScan, ref srvScanIdx))
        {
            srvScanPrefab++;
            srvScanIdx = 0;
            if (srvScanPrefab >= tcPrefabNames.Count)
            {
                // The index is replaced only after all prefabs are done, so answers use the last
                // full index while a new scan runs. If two objects share a zone key, the last one
                // scanned wins.
                srvIdx.Clear();
                foreach (ZDO z in srvScan)
                {
                    if (z == null) continue;
                    Vector3 pos = z.GetPosition();
                    srvIdx[FarEditRules.KeyOf(pos.x, pos.z)] = z;
                }
                srvScan = null;
                srvNextScan = Time.unscaledTime + SettleSecs;
                // The parse cache is dropped wholesale once it passes 30000 entries.
                if (srvCache.Count > 30000) srvCache.Clear();
            }
        }
    }

    // The key keeps the spot in the cache and the stamp, built from the data revision, tells a new
    // edit there.
    private static uint Stamp(ZDO z) => unchecked((uint)(z.m_uid.GetHashCode() * unchecked((int)2654435761)) ^ z.DataRevision) | 1u;

    private static void ServerFarReq(long sender, ZPackage p)
    {
        ZNet zn = ZNet.instance;
        // The reply is centred on the peer's reference position on the server, not on any position
        // the client sends.
        if (zn == null || !zn.IsServer() || FarEditsShare == null || !FarEditsShare.Value || !on) return;
        ZNetPeer peer = zn.GetPeer(sender);
        if (peer == null) return; // gone since the request went out
        // A second request from the same sender within 1 s gets no answer. The client counts that
        // as a miss at its next request.
        if (srvLastReq.TryGetValue(sender, out float last) && Time.unscaledTime - last < 1f) return;
        srvLastReq[sender] = Time.unscaledTime;
        int ver = p.ReadInt();
        if (ver != 1 && ver != 2) return;
        int n = p.ReadInt();
        if (n < 0 || n > FarKnownMax) return;
        // If a key is repeated, the later stamp wins.
        Dictionary<long, uint> known = new Dictionary<long, uint>(n);
        for (int i = 0; i < n; i++)
        {
            long k = p.ReadLong();
            known[k] = (uint)p.ReadInt();
        }
        FeSrvReq++;
        ZPackage r = ServerAnswer(known, peer.m_refPos.x, peer.m_refPos.z, ver);
        if (r != null)
        {
            ZPackage w = new ZPackage();
            w.WriteCompressed(r);
            // The answer is compressed. The client side reads it with ReadCompressedPackage.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcFarAns, w);
        }
    }

    private static ZPackage ServerAnswer(Dictionary<long, uint> known, float px, float pz, int ver)
    {
        // Setting this starts the index scan in ServerFarTick.
        srvWanted = true;
        // The branch covers a scan in progress or a prefab list not built yet, with no index so
        // far. The empty reply says more is coming. Pulling feNextReq forward affects this
        // machine's own requests, which matters when the host answers itself.
        if (srvIdx.Count == 0 && (srvScan != null || tcPrefabNames == null))
        {
            // The edit index is still being built: send nothing yet and ask again.
            feNextReq = Mathf.Min(feNextReq, Time.unscaledTime + 3f);
            return EmptyMore(ver);
        }
        List<ValueTuple<long, float, float, uint>> live = new List<ValueTuple<long, float, float, uint>>(srvIdx.Count);
        foreach (KeyValuePair<long, ZDO> kv in srvIdx)
        {
            ZDO z = kv.Value;
            // An object is kept only if its prefab is still a terrain-edit prefab and its position
            // still maps to the key it was indexed under.
            if (z == null || tcHashes == null || !tcHashes.Contains(z.GetPrefab())) continue;
            Vector3 pos = z.GetPosition();
            if (FarEditRules.KeyOf(pos.x, pos.z) != kv.Key) continue; // a zone that wandered since the index was built
            live.Add(new ValueTuple<long, float, float, uint>(kv.Key, pos.x, pos.z, Stamp(z)));
        }
        List<long> send = new List<long>();
        List<long> remove = new List<long>();
        // Plan fills send and remove for the zones within FarRadius, at most FarPerReply of them,
        // and reports whether more remain.
        FarEditRules.Plan(known, live, px, pz, FarRadius, FarPerReply, send, remove, out bool more);
        List<ValueTuple<long, Vector3, uint, short[], byte[]>> parsed = new List<ValueTuple<long, Vector3, uint, short[], byte[]>>();
        int work = 0;
        foreach (long k in send)
        {
            ZDO z = srvIdx[k];
            uint stamp = Stamp(z);
            // The cache is keyed by object id. An entry is parsed again only when its stamp
            // changes.
            if (!srvCache.TryGetValue(z.m_uid, out ValueTuple<uint, short[], byte[]> cached) || cached.Item1 != stamp)
            {
                // At most FarParsePerReq fresh parses happen per reply. Cached entries after the
                // cut are also left for the next request.
                if (work >= FarParsePerReq) { more = true; break; } // the rest next time; the requester tries again
                work++;
                FeSrvParsed++;
                short[] q = null;
                byte[] m = null;
                try
                {
                    byte[] gz = z.GetByteArray(ZDOVars.s_TCData, null);
                    if (gz != null && FarEditRules.ParseTcFull(Utils.Decompress(gz), out bool[] isHills, out float[] hlevel, out float[] hrad, out int tcWidth, out bool[] pp, out float[] pm))
                    {
                        short[] g = new short[289];
                        // The heights are sampled from the decompressed terrain-edit data. Paint
                        // is sampled only when that data includes it.
                        bool heights = FarEditRules.Sample(isHills, hlevel, hrad, tcWidth, g);
                        if (pp != null)
                        {
                            byte[] pm8 = new byte[324];
                            if (FarEditRules.SamplePaint(pp, pm, tcWidth, pm8)) m = pm8;
                        }
                        // q stays null when neither the heights nor the paint differ, and the zone
                        // is then handled as not edited.
                        if (heights || m != null) q = g;
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Net] distant terrain edits: could not read a terrain edit at " + z.GetPosition() + ": " + e.Message); }
                // A failed or empty parse is cached too, so it is not retried until the stamp
                // changes.
                cached = new ValueTuple<uint, short[], byte[]>(stamp, q, m);
                srvCache[z.m_uid] = cached;
            }
            // A removal is sent only to a requester that reported a non-zero stamp for the zone.
            if (cached.Item2 == null)
            {
                // Edits that level back to the original shape everywhere: gone, as if never edited.
                if (known.TryGetValue(k, out uint mine) && mine != 0) remove.Add(k);
            }
            else if (ver < 2 && !FarEditRules.Differs(cached.Item2, new short[cached.Item2.Length]) && cached.Item3 != null)
            {
                // One that moved no ground but painted a zone would, to an old Ixrilio, read as gone.
                if (known.TryGetValue(k, out uint mine) && mine != 0) remove.Add(k);
            }
            else parsed.Add(new ValueTuple<long, Vector3, uint, short[], byte[]>(k, z.GetPosition(), stamp, cached.Item2, ver >= 2 ? cached.Item3 : null));
        }
        ZPackage o = new ZPackage();
        // The version written matches what the requester can read. Paint is omitted for version 1.
        o.Write(ver >= 2 ? 2 : 1);
        o.Write(more);
        o.Write(parsed.Count);
        foreach (ValueTuple<long, Vector3, uint, short[], byte[]> e in parsed)
        {
            o.Write(e.Item1);
            o.Write(e.Item2.x);
            o.Write(e.Item2.z);
            // The zone size is always 64, which falls inside the 16..TdRange window FarApply
            // accepts.
            o.Write(64f);
            o.Write((int)e.Item3);
            foreach (short q in e.Item4) o.Write(q);
            if (ver >= 2)
            {
                o.Write(e.Item5 != null);
                if (e.Item5 != null) o.Write(e.Item5);
            }
        }
        // The removals include Plan's and those added in the loop above.
        o.Write(remove.Count);
        foreach (long k in remove) o.Write(k);
        FeSrvSent += parsed.Count;
        return o;
    }

    /// <summary>
    /// A reply with no zones, no removals and more set, so the client asks again within 1.5 s.
    /// </summary>
    private static ZPackage EmptyMore(int ver)
    {
        ZPackage o = new ZPackage();
        o.Write(ver >= 2 ? 2 : 1);
        o.Write(true);
        o.Write(0);
        o.Write(0);
        return o;
    }

    private static void FarRegister(ZRoutedRpc rpc)
    {
        // Every peer registers the request handler, but ServerFarReq returns at once unless this
        // is the server.
        rpc.Register<ZPackage>(RpcFarReq, (long s, ZPackage p) =>
        {
            try { ServerFarReq(s, p); } catch (Exception e) { Plugin.Log.LogWarning("[Net] distant terrain request: " + e.Message); }
        });
        rpc.Register<ZPackage>(RpcFarAns, (long s, ZPackage p) =>
        {
            // Answers are used only from the server and only while the display is on. Errors are
            // logged so a bad package does not leave the handler.
            try { if (ConfigSync.FromServer(s) && FeOn) FarApply(p.ReadCompressedPackage()); }
            catch (Exception e) { Plugin.Log.LogWarning("[Net] distant terrain answer: " + e.Message); }
        });
    }

    internal static string FarLine()
    {
        // Paint reports as not working when the option is on but PaintOn is false.
        string state = FarEdits == null || !FarEdits.Value ? "off"
            : !FarReady ? "off: game code changed"
            : feGenPatched == 0 ? "off: game code changed (Heightmap.Generate)"
            : "on";
        return $"distant terrain edits ({state}): {FarTerraMemory.Count} edited zone(s) remembered ({FarTerraMemory.Bytes / 1024} KB, cap {FarEditsMax?.Value} zones), {FarTerraMemory.Scanned} summarised here, {FarTerraMemory.FromServer} from the server, {FarTerraMemory.Forgotten} forgotten (reset), {FarTerraMemory.Evicted} dropped for the cap · distant meshes: {FeLodBuilds} built with edits ({FeLodVerts} points moved), {FeLodRefresh} refreshed · paint ({(PaintOn ? "on" : FarPaint != null && FarPaint.Value ? "off: game code changed" : "off")}): {FarTerraMemory.Painted} painted zone(s), {FeLodPainted} distant meshes coloured ({FePaintPts} points) · asked the server {FeReqSent}x" + (feMisses >= 3 ? " (no answer: server without b22?)" : "");
    }

    /// <summary>
    /// One status line for the server side, built from the counters and the index size.
    /// </summary>
    internal static string FarServerLine()
        => $"distant terrain edits (server, {(FarEditsShare != null && FarEditsShare.Value ? "sharing" : "off")}): {srvIdx.Count} edited zone(s) indexed, {FeSrvReq} requests, {FeSrvParsed} zones read, {FeSrvSent} summaries sent";

    // Walk-away save: a zone edited here and left before the idle save would come back on its own.
    private static void FarSaveNow()
    {
        try { FarTerraMemory.Save(true); } catch (Exception e) { Ixrilio.Core.Diag.Quiet("NetFarEdits:276", e); }
    }

    /// <summary>
    /// The paint texture must be (w + 1) x (w + 1), one pixel per mesh point. For w = 64 that is 65
    /// x 65 = 4225 pixels, so the buffer needs 16900 floats.
    /// </summary>
    private static void Paint(Heightmap h,
        int w, float sc, float ox, float oz, List<ValueTuple<float, float, float, byte[]>> pz)
    {
        Texture2D tex = hmPaint.Invoke(h);
        if (tex == null || tex.width != w + 1 || tex.height != w + 1) return;
        Color[] cols = tex.GetPixels();
        if (cols == null || cols.Length != (w + 1) * (w + 1)) return;
        // The float buffer only grows and is reused between calls.
        if (fpBuf.Length < cols.Length * 4) fpBuf = new float[cols.Length * 4];
        for (int i = 0; i < cols.Length; i++)
        {
            Color c = cols[i];
            fpBuf[i * 4] = c.r;
            fpBuf[i * 4 + 1] = c.g;
            fpBuf[i * 4 + 2] = c.b;
            fpBuf[i * 4 + 3] = c.a;
        }
        int changed = FarEditRules.ApplyPaint(fpBuf, w, sc, ox, oz, pz);
        if (changed == 0) return;
        // Only red, green and blue are copied back. Alpha keeps its original value.
        for (int i = 0; i < cols.Length; i++) cols[i] = new Color(fpBuf[i * 4], fpBuf[i * 4 + 1], fpBuf[i * 4 + 2], cols[i].a);
        tex.SetPixels(cols);
        // The texture is uploaded only when at least one point changed.
        tex.Apply();
        FeLodPainted++;
        FePaintPts += changed;
    }

    // ---- remote motion smoothing ---------------------------------------------------------------------
    private static void InterpBind(string name)
    {
        // The range option is in metres from the camera. The seconds option becomes the
        // late-update guess ceiling that ExtrapCapNow returns.
        SmoothRemote = Ixrilio.Core.Options.Bind(name, "SmoothRemote", true,
            "Smooth remote movement: other players, their mounts and creatures someone else simulates "
            + "are drawn smoothly between network/physics steps instead of stepping 50 times a second "
            + "(cosmetic, your PC only; hits and physics use the real positions)", false);
        SmoothRange = Ixrilio.Core.Options.Bind(name, "SmoothRemoteRange", 100f,
            "Smooth remote movement: only characters within this range of the camera (m)",
            false, min: 20f, max: 300f);
        ExtrapCap = Ixrilio.Core.Options.Bind(name, "RemoteExtrapolateSeconds", 0.5f,
            "When updates for a remote player or creature are late, the game guesses where it went "
            + "from its last speed for at most this long (vanilla 2 s, which overshoots and snaps "
            + "back). Cosmetic, your PC only", false, min: 0.1f, max: 2f);
    }

    // Other mods do their own smoothing and would fight over the same visuals.
    private static bool InterpForeign => Foreign.Find(InterpMods) != null;

    // The ceiling the game's own dead-reckoning reads (2 s vanilla).
    public static float ExtrapCapNow()
        => on && ExtrapCap != null && !InterpForeign ? NetChurnRules.ExtrapolateCap(ExtrapCap.Value) : 2f;

    /// <summary>
    /// Smoothing needs the module on, the option on, no earlier failure, both reflected accessors
    /// found and no other smoothing mod.
    /// </summary>
    private static bool InterpOn =>
        on && SmoothRemote != null && SmoothRemote.Value && !iBroken
        && fVisual != null && fCharView != null && !InterpForeign;

    private static void InterpOff()
    {
        // Puts every moved visual back before the per-character state is dropped.
        try { Unapply(); } catch (Exception e) { Ixrilio.Core.Diag.Quiet("NetInterp:off", e); }
        iStates.Clear();
    }

    // Three phases: put the pose back early in the frame and at the start of each fixed step, sample
    // the physics poses right after the physics step, and push the blended pose at the start of
    // PostLateUpdate.
    internal static void InterpInstall()
    {
        // Runs once. A hot reload that kept our systems is detected by the Apply marker type.
        if (iLoopInstalled) return;
        try
        {
            PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
            if (root.subSystemList == null) return;
            if (Has(root, typeof(HfInterpApply))) // our systems survived a reinstall on a hot reload
            {
                iLoopInstalled = true;
                return;
            }
            // PlayerLoopSystem is a struct, so the arrays are copied, edited and written back.
            // SetPlayerLoop then makes the change take effect.
            PlayerLoopSystem[] subs = root.subSystemList.ToArray();
            int found = 0;
            for (int i = 0; i < subs.Length; i++)
            {
                Type t = subs[i].type;
                List<PlayerLoopSystem> lst = (subs[i].subSystemList ?? Array.Empty<PlayerLoopSystem>()).ToList();
                if (t == typeof(EarlyUpdate))
                {
                    lst.Insert(0, Sys(typeof(HfInterpUnapply), Guarded(Unapply)));
                    found++;
                }
                else if (t == typeof(FixedUpdate))
                {
                    lst.Insert(0, Sys(typeof(HfInterpUnapply), Guarded(Unapply)));
                    int at = lst.FindIndex(s => s.type == typeof(FixedUpdate.PhysicsFixedUpdate));
                    // Sample goes right after the physics step, or at the end of the fixed update
                    // if that step is not found.
                    if (at < 0) lst.Insert(lst.Count, Sys(typeof(HfInterpSample), Guarded(Sample)));
                    else lst.Insert(at + 1, Sys(typeof(HfInterpSample), Guarded(Sample)));
                    found++;
                }
                else if (t == typeof(PostLateUpdate))
                {
                    lst.Insert(0, Sys(typeof(HfInterpApply), Guarded(Apply)));
                    found++;
                }
                else continue;
                // The edited list has to be stored back into the array element, since it is a
                // struct.
                subs[i].subSystemList = lst.ToArray();
            }
            if (found != 3)
            {
                Plugin.Log.LogWarning($"[Net] smooth remote movement: the game's frame loop looks different ({found} of 3 phases found): stays vanilla");
                iBroken = true;
                return;
            }
            // The player loop is changed only when all three phases were found, so a partial
            // install never takes effect.
            root.subSystemList = subs;
            PlayerLoop.SetPlayerLoop(root);
            iLoopInstalled = true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Net] smooth remote movement not installed: " + e.Message);
            iBroken = true;
        }
    }

    /// <summary>
    /// A depth-first search of the whole loop tree for a system of the given type.
    /// </summary>
    private static bool Has(PlayerLoopSystem s, Type t)
    {
        if (s.type == t) return true;
        if (s.subSystemList != null)
            foreach (PlayerLoopSystem c in s.subSystemList)
                if (Has(c, t)) return true;
        return false;
    }

    private static PlayerLoopSystem Sys(Type t, PlayerLoopSystem.UpdateFunction f) => new PlayerLoopSystem { type = t, updateDelegate = f };

    // Marker types that name our three player-loop systems, so Has can find them again.
    private struct HfInterpApply { }
    private struct HfInterpUnapply { }
    private struct HfInterpSample { }

    // A smoothing bug must cost the smoothing, never a frame of gameplay.
    private static PlayerLoopSystem.UpdateFunction Guarded(System.Action a) => () =>
    {
        // After a failure iBroken turns InterpOn off and the poses are restored. The systems
        // themselves stay in the player loop.
        try { a(); }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Net] smooth remote movement turned off after an error: " + e.Message);
            iBroken = true;
            try { Unapply(); } catch (Exception e2) { Ixrilio.Core.Diag.Quiet("NetInterp:guard", e2); }
        }
    };

    /// <summary>
    /// Restores each recorded visual's local position and rotation, skipping destroyed ones. The
    /// list is then cleared, so a second call in the same frame does nothing. It runs at the start
    /// of both the frame and each fixed step, so gameplay and physics work on the real poses.
    /// </summary>
    private static void Unapply()
    {
        if (iApplied.Count == 0) return;
        for (int i = 0; i < iApplied.Count; i++)
        {
            Applied a = iApplied[i];
            if (a.Vis != null)
            {
                a.Vis.localPosition = a.LocalP;
                a.Vis.localRotation = a.LocalR;
            }
        }
        iApplied.Clear();
    }

    private static bool Eligible(Character c, Vector3 cam, float range2, out ZNetView nv)
    {
        nv = null;
        // The local player is never smoothed.
        if (c == null || c == Player.m_localPlayer) return false;
        nv = fCharView.Invoke(c);
        // Characters this machine simulates (owner) are left alone.
        if (nv == null || !nv.IsValid() || nv.IsOwner()) return false;
        if (fVisual.Invoke(c) == null || c.IsDead()) return false;
        // The squared distance is compared with range2. For example, a range of 100 m means range2
        // is 10000.
        return (c.transform.position - cam).sqrMagnitude <= range2;
    }

    private static bool CamPos(out Vector3 cam)
    {
        cam = Vector3.zero;
        GameCamera g = GameCamera.instance;
        // Returns false when there is no game camera, and the out value is then the origin.
        if (g == null) return false;
        cam = g.transform.position;
        return true;
    }
}
