using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Party and network performance. Everything here is local or between two players.
    /// </summary>
    public partial class NetModule : Core.Module
    {
        sealed class BStat
        {
            public float Fps;
            public float Backlog;
            public float Ping;
            public float Jitter;
            public bool OptOut;
            public int Sim;
            public float Cost;
            public float At = -999f;
            public float LastReport = -999f;
            public bool PingFirst = true;
        }

        sealed class BRec
        {
            public long Owner;
            public float Since;
            public float Seen;
            public long[] In = Array.Empty<long>();
        }

        sealed class BbSent
        {
            public ulong Sig;
            public List<ZDOID> Ids = new List<ZDOID>();
        }

        sealed class BbPeer
        {
            public long Uid;
            public object ZPeer;
            public ZNetPeer Np;
            public float NextScan;
            public float WakeWin;
            public int WakeN;
            public bool Resend;
            public HashSet<ZDOID> Withheld = new HashSet<ZDOID>();
            public readonly Dictionary<long, BbSent> Sent = new Dictionary<long, BbSent>();
            public readonly HashSet<long> Woken = new HashSet<long>();
            public readonly HashSet<int> Bad = new HashSet<int>();
            public readonly List<ZDO> Scan = new List<ZDO>();
            public int ScanIdx = -1;
            public readonly HashSet<long> Owned = new HashSet<long>();
            public readonly List<Vector3> Hostile = new List<Vector3>();
            public readonly List<ZDO> Cand = new List<ZDO>();
        }

        [HarmonyPatch]
        static class BlockPatches
        {
            /// <summary>
            /// Harmony calls this before patching; the flag records that the send filter is in
            /// place, and returning true lets it go ahead.
            /// </summary>
            static bool Prepare()
            {
                blocksPatched = true;
                return true;
            }

            /// <summary>
            /// Last priority makes this postfix run after the others on CreateSyncList, so it
            /// filters the final list.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZDOMan), "CreateSyncList")]
            [HarmonyPriority(Priority.Last)]
            static void Filter(object peer, List<ZDO> toSync)
            {
                if (bbByZPeer.Count == 0 || peer == null || toSync == null || toSync.Count == 0) return;
                try
                {
                    // TryGetValue because a player can join between one rule run and the next.
                    if (!bbByZPeer.TryGetValue(peer, out BbPeer b) || b.Withheld.Count == 0 || !BlocksServerOn) return;
                    HashSet<ZDOID> wh = b.Withheld; // hoisted so the predicate is one closure, not one per removed piece
                    // RemoveAll returns the number removed, which is added to the running skip
                    // count.
                    BbWithheldSkips += toSync.RemoveAll(z => z != null && wh.Contains(z.m_uid));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Net] build blocks: send filter failed, everyone gets the real pieces: " + e.Message);
                    // With the flag cleared, the warning's promise holds: the host falls back to
                    // sending every piece.
                    blocksPatched = false;
                }
            }
        }

        /// <summary>
        /// Settled builds on a client: cells of build pieces that have stayed the same are merged, and pieces the
        /// host withholds are drawn here as stand-ins. Only on a client that is not hosting; the host still answers
        /// every question itself.
        /// </summary>
        internal static partial class SettledBuilds
        {
            // The telemetry Status reports (see SettledBuilds).
            internal static int RemoteSupport;
            internal static int RemoteArrived;
            internal static int RemoteGone;
            internal static int RemoteTimedOut;
            internal static int RemoteFar;
            internal static int RemoteBadPrefab;
            internal static int RemoteFailed;
            static bool remoteResend = false;
            static GameObject host;
            static ZNet seenNet;
            static float nextScan;
            static float nextLog;
            static int pollIdx;
            static bool standDownLogged;
            static bool wasMerge;
            static bool wasSkip;
            static MaterialPropertyBlock mpb;
            internal static int Merges;
            internal static int Splits;
            internal static int Parts;
            internal static int Groups;
            internal static int NotReadable;
            internal static int Mirrored;
            internal static int Blocked;
            internal static int Highlighted;
            static double worstMs;
            internal static int SpreadDone;
            internal static int SpreadAbandoned;
            static bool anyDirty;
            internal static int HitsForwarded;
            internal static int HitsLost;
            internal static int SupportResolved;
            static bool creating;
            static float nextSkip;
            static float nextVisit;
            static float nextHost;

            /// <summary>
            /// True on a client that is not hosting, with no other merger present: only then are the host's block
            /// pieces drawn here.
            /// </summary>
            internal static bool RemoteOk =>
                on && ZNet.instance != null && Client && ForeignMerge == null
                && !ZNet.instance.IsServer() && ZNetScene.instance != null;
            /* ---------------- settled blocks, drawn on a client ------------------ */

            /// <summary>True once after the stand-ins were cleared: the host is to be asked to send again.</summary>
            internal static bool TakeResend()
            {
                // Reads and clears the flag, so each clear leads to only one resend request.
                bool a = remoteResend;
                remoteResend = false;
                return a;
            }

            internal static bool PrefabScriptsOk(GameObject go) =>
                TypesOk(go, SettledRules.PieceScripts, null, true);

            /// <summary>
            /// Apply one server verdict for a cell: a piece the host no longer sends is drawn as a stand-in, and one we
            /// have already drawn is redrawn if its state changed. Returns the prefabs we could not draw, so the caller
            /// does not offer them again; empty unless there were some.
            /// </summary>
            internal static List<int> RemoteApply(BlockRules.Block b)
            {
                // Stays empty unless a prefab could not be drawn.
                List<int> bad = new List<int>();
                if (!RemoteOk)
                {
                    // Here nothing can be drawn, so any cell with entries is woken and the host
                    // goes back to sending its real pieces.
                    if (b.Entries.Count > 0) QueueWake(b.Cell);
                    return bad;
                }
                ZDOMan man = ZDOMan.instance;
                float now = Time.unscaledTime;
                var live = new HashSet<ZDOID>();
                var vanished = new HashSet<ZDOID>();
                // The pieces listed as gone were removed, not just left out; they are taken down
                // at once below.
                foreach ((long u, uint i) in b.Gone) vanished.Add(new ZDOID(u, i));
                if (!remoteCells.TryGetValue(b.Cell, out HashSet<SkipRec> own))
                {
                    own = new HashSet<SkipRec>();
                    remoteCells[b.Cell] = own;
                }
                bool any = false;
                foreach (BlockRules.Entry e in b.Entries)
                {
                    var id = new ZDOID(e.User, e.Id);
                    live.Add(id);
                    if (remote.TryGetValue(id, out SkipRec have))
                    {
                        have.ReleaseAt = 0f; // back in the send set: stop the clock
                        if (have.State == e.State) continue;
                        RemoteForget(have); // the state changed: draw it anew
                    }
                    if (man != null && man.GetZDO(id) != null) continue; // the real piece is here
                    PrefabInfo pre = Prefab(e.Prefab);
                    // The prefab goes back to the caller so it is not offered again, and the cell
                    // is woken.
                    if (!pre.Ok) { bad.Add(e.Prefab); RemoteBadPrefab++; any = true; continue; }
                    var p = new Vector3(e.X, e.Y, e.Z);
                    if (BlockRules.CellOf(p.x, p.z) != b.Cell) { RemoteFailed++; any = true; continue; } // a share at another cell is not ours to draw
                    Cell c = CellAt(p, true);
                    var r = new SkipRec { Z = null, Id = id, Prefab = e.Prefab, Pos = p,
                        Rot = new Quaternion(e.Qx, e.Qy, e.Qz, e.Qw), State = Mathf.Clamp(e.State, 0, 2), C = c, Remote = true };
                    try { r.StandIn = StandIn(r, pre); }
                    catch (Exception ex)
                    {
                        RemoteFailed++; any = true;
                        // Only the first three failures are logged.
                        if (RemoteFailed <= 3) Plugin.Log.LogWarning("[Net] build blocks: stand-in failed, asking for the real pieces: " + ex.Message);
                        continue;
                    }
                    // The cell's contents change, so any merge it holds is split first, as Changed
                    // does for other changes.
                    if (c.Root != null) Split(c, SettledRules.Change.Woken);
                    c.Skips.Add(r);
                    c.SkipDirty = true; anyDirty = true;
                    remote[id] = r;
                    own.Add(r);
                }
                // Pieces we drew from an earlier verdict that this one does not send: hold for a grace window so
                // walking past one does not strobe it. A broken or removed one is taken down at once.
                foreach (SkipRec r in own.ToList())
                {
                    if (live.Contains(r.Id)) continue;
                    var drop = BlockRules.Missing(false, vanished.Contains(r.Id));
                    // The deadline is set only once, so repeated verdicts that leave the piece out
                    // do not push it back. Example: first left out at 100 s, it is taken down at
                    // 120 s unless a later verdict sends it again, which clears ReleaseAt.
                    if (drop == BlockRules.Drop.Release) { if (r.ReleaseAt <= 0f) r.ReleaseAt = now + 20f; continue; }
                    if (drop != BlockRules.Drop.Gone) continue;
                    RemoteForget(r);
                    RemoteGone++;
                }
                if (own.Count == 0) remoteCells.Remove(b.Cell);
                // Any piece that could not be drawn wakes the cell, so the host sends the real
                // ones.
                if (any) QueueWake(b.Cell);
                return bad;
            }

            /// <summary>Take one stand-in down and make everything go back to what the host is sending.</summary>
            static void RemoteForget(SkipRec r)
            {
                // Done makes a second call a no-op, since RemoteTick, RemoteClearAll and
                // RemoteApply can all reach the same record.
                if (r == null || r.Done) return;
                r.Done = true;
                // A newer record for the same id may already be in the map; it is removed only
                // while the map still points at this one.
                if (remote.TryGetValue(r.Id, out SkipRec cur) && ReferenceEquals(cur, r)) remote.Remove(r.Id);
                // A record sits in at most one cell set, so the walk stops at the first hit.
                foreach (KeyValuePair<long, HashSet<SkipRec>> kv in remoteCells)
                    if (kv.Value.Remove(r)) break;
                r.C.Skips.Remove(r);
                r.C.SkipDirty = true;
                anyDirty = true;
                if (r.C.Root != null) Split(r.C, SettledRules.Change.Woken);
                // Hidden at once, because Destroy only takes effect at the end of the frame.
                if (r.StandIn != null) { r.StandIn.SetActive(false); UnityEngine.Object.Destroy(r.StandIn); }
                // The cell is forgotten here if this was the last thing it held.
                Drop(r.C);
            }

            /// <summary>Ask the host to wake this piece's cell.</summary>
            static void RemoteWakeRec(SkipRec r, SettledRules.Wake why)
            {
                RemoteWakeCell(SettledRules.CellOf(r.Pos.x, r.Pos.z), why);
            }

            static void RemoteWakeCell(long cell, SettledRules.Wake why)
            {
                float now = Time.unscaledTime;
                // Each cell is asked at most once every 3 s. Example: asked at 10.0 s, a request
                // at 12.5 s is dropped, and one at 13.0 s goes through.
                if (wakeAsked.TryGetValue(cell, out float t) && now - t < 3f) return;
                wakeAsked[cell] = now;
                // The counts are indexed by the Wake value; RemoteLine reads them back in that
                // order.
                remoteWakes[(int)why]++;
                QueueWake(cell);
            }

            /// <summary>
            /// Drops stand-ins whose real piece has arrived or whose grace window ran out, lets far areas go, and asks
            /// the host to wake areas near the player, the build tool, hostiles or a raid.
            /// </summary>
            internal static void RemoteTick(float now)
            {
                // With nothing drawn there is nothing to wake, so the throttle map is emptied too.
                if (remote.Count == 0) { if (wakeAsked.Count > 0) wakeAsked.Clear(); return; }
                // A stand-in whose real piece is here yields to it; one whose deadline passed is taken down.
                ZDOMan man = ZDOMan.instance;
                // Copied first, because RemoteForget removes entries from remote.
                foreach (SkipRec r in remote.Values.ToList())
                {
                    if (man != null && man.GetZDO(r.Id) != null) { RemoteForget(r); RemoteArrived++; continue; }
                    if (r.ReleaseAt > 0f && now >= r.ReleaseAt) { RemoteForget(r); RemoteTimedOut++; }
                }
                // The hostile list is refreshed only when nextHost has passed, not on every tick.
                if (now >= nextHost) Hostiles();
                Player me = Player.m_localPlayer;
                // With no local player there is nothing to measure distances from; only the expiry
                // work above runs.
                if (me == null) return;
                Vector3 mp = me.transform.position;
                bool inPlace = me.InPlaceMode();
                RandomEvent ev = null;
                // A failed event lookup is logged quietly and treated as no event.
                try { ev = RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null; } catch (Exception e) { Diag.Quiet("NetBlocksClient:107", e); }
                foreach (KeyValuePair<long, HashSet<SkipRec>> kv in remoteCells.ToList())
                {
                    long k = kv.Key;
                    float d = BlockRules.CellDist(k, mp.x, mp.z);
                    if (d > 400f) // nobody is going near it: let it go, the host settles it again
                    {
                        foreach (SkipRec r in kv.Value.ToList()) RemoteForget(r);
                        RemoteFar++;
                        remoteCells.Remove(k);
                        continue;
                    }
                    SettledRules.Wake w = SettledRules.Wake.None;
                    // The first match wins: near, then the build tool, then a hostile, then a
                    // raid. Each cell counts one reason per pass.
                    if (d <= SetWakeNear.Value) w = SettledRules.Wake.Hover;
                    else if (inPlace && d <= SetWakeBuild.Value) w = SettledRules.Wake.BuildTool;
                    else
                    {
                        foreach (Vector3 hp in hostiles)
                            if (BlockRules.CellDist(k, hp.x, hp.z) <= SetWakeHostile.Value) { w = SettledRules.Wake.Hostile; break; }
                        // A raid wakes cells within the event's own range plus the hostile wake
                        // distance.
                        if (w == SettledRules.Wake.None && ev != null && BlockRules.CellDist(k, ev.m_pos.x, ev.m_pos.z) <= ev.m_eventRange + SetWakeHostile.Value)
                            w = SettledRules.Wake.Raid;
                    }
                    if (w != SettledRules.Wake.None) RemoteWakeCell(k, w);
                }
                // This only caps the size of the throttle map. After clearing, some cells can be
                // asked again sooner than 3 s.
                if (wakeAsked.Count > 2048) wakeAsked.Clear();
            }

            /// <summary>Every stand-in is taken down and the host is asked to send again.</summary>
            static void RemoteClearAll()
            {
                int had = remote.Count;
                foreach (SkipRec r in remote.Values.ToList()) RemoteForget(r);
                // RemoteForget has already emptied remote; these clears also drop anything left
                // and reset the wake throttle.
                remote.Clear();
                remoteCells.Clear();
                wakeAsked.Clear();
                // The host is asked to resend only if something had been drawn.
                if (had > 0) { remoteResend = true; Plugin.Log.LogInfo($"[Net] build blocks: {had} block piece(s) cleared; the server is asked to send again"); }
            }

            /// <summary>One plain line for the status report.</summary>
            internal static string RemoteLine()
            {
                string wk = "";
                string[] nm = Enum.GetNames(typeof(SettledRules.Wake));
                // Index 0 is left out of the line. GetNames returns the names in value order,
                // which matches the counts.
                for (int i = 1; i < remoteWakes.Length; i++)
                    if (remoteWakes[i] > 0) wk += (wk.Length > 0 ? " " : "") + nm[i].ToLowerInvariant() + " " + remoteWakes[i];
                return $"{remote.Count} piece(s) drawn from blocks in {remoteCells.Count} area(s)"
                    + $", wakes {(wk.Length > 0 ? wk : "0")}, {RemoteArrived} replaced by the real piece, {RemoteGone} gone, {RemoteTimedOut} timed out, {RemoteFar} far areas dropped, {RemoteBadPrefab} undrawable, {RemoteFailed} failed, {RemoteSupport} support lookups on a block piece";
            }

            /// <summary>
            /// This is also true on a listening host; RemoteOk and SkipOn add the not-hosting
            /// check.
            /// </summary>
            static bool Client => ZNet.instance != null && !ZNet.instance.IsDedicated();

            /// <summary>The other merger, if one is present.</summary>
            static string ForeignMerge => Foreign.Find(MergeMods);

            internal static bool MergeOn => on && SetMerge != null && SetMerge.Value && Client && ForeignMerge == null;

            //-----------------------------------------------------------------------------------
            //                                                    Skipping settled builds
            //-----------------------------------------------------------------------------------

            /// <summary>
            /// On only where it can be trusted: a client, not hosting, with the support patches installed and the
            /// object creation hook found.
            /// </summary>
            internal static bool SkipOn => on && SetSkip != null && SetSkip.Value && Client && ForeignMerge == null
                                           && !ZNet.instance.IsServer() && supportPatched > 0 && createObj != null;
            static bool Any => MergeOn || SkipOn;

            /// <summary>Makes the next scan run at once.</summary>
            internal static void Reconsider() { nextScan = 0f; }

            static Transform Host()
            {
                if (host == null)
                {
                    host = new GameObject("HF_SettledBuilds");
                    // Made once on demand and kept across scene loads.
                    UnityEngine.Object.DontDestroyOnLoad(host);
                }
                return host.transform;
            }

            static Cell CellAt(Vector3 p, bool make)
            {
                long k = SettledRules.CellOf(p.x, p.z);
                // With make false this returns null for a cell not yet known.
                if (!cells.TryGetValue(k, out Cell c) && make) { c = new Cell { Key = k }; cells[k] = c; }
                return c;
            }

            /// <summary>
            /// True for a piece that is attached to a ship or a deck: it moves, so it is never merged.
            /// </summary>
            internal static bool OnShip(ZDO z) => z != null &&
                (z.GetString(BosParentHash, "").Length != 0 || z.GetString(KnarrDeckKeys.Piece, "").Length != 0);

            internal static void Added(WearNTear w)
            {
                if (!wasMerge && !wasSkip) return; // the only two things this pass does with a piece
                if (w == null || pieceCell.ContainsKey(w)) return;
                ZNetView nv = w.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || w.transform.parent != null) return; // never attach anything into a piece
                // Ship and deck pieces are never tracked, so they are never merged or skipped.
                if (OnShip(nv.GetZDO())) return;
                Cell c = CellAt(w.transform.position, true);
                // pieceCell records the cell key that Removed and LookChanged look the piece up
                // by.
                pieceCell[w] = c.Key; c.Pieces.Add(w);
                Changed(c, SettledRules.Change.Added);
            }

            internal static void Removed(WearNTear w)
            {
                if (w == null || !pieceCell.TryGetValue(w, out long k)) return;
                pieceCell.Remove(w); mergedLook.Remove(w);
                if (cells.TryGetValue(k, out Cell c))
                {
                    Changed(c, SettledRules.Change.Removed);
                    c.Pieces.Remove(w); Drop(c);
                }
            }

            /// <summary>A location was announced: take it into its cell.</summary>
            internal static void LocAdded(LocationProxy lp)
            {
                if (!wasMerge || SetLocations == null || !SetLocations.Value || lp == null || lpInst == null) return;
                {
                    Cell c = CellAt(lp.transform.position, true);
                    // HashSet.Add is false for a location already held, so a repeat announcement
                    // changes nothing.
                    if (c.Locs.Add(lp)) Changed(c, SettledRules.Change.Added);
                }
            }
            internal static void LocRemoved(LocationProxy lp)
            {
                if (lp == null) return;
                Cell c = CellAt(lp.transform.position, false);
                if (c == null || !c.Locs.Remove(lp)) return;
                Changed(c, SettledRules.Change.Gone);
                Drop(c);
            }

            /// <summary>
            /// A cell's last piece has gone and nothing stands on it: abandon its pending work and forget it,
            /// so only cells that are real are kept.
            /// </summary>
            static void Drop(Cell c)
            {
                if (c.Pieces.Count == 0 && c.Locs.Count == 0 && c.Skips.Count == 0 && c.Root == null)
                {
                    // Pending work is abandoned before the cell is forgotten.
                    if (c.Job != null) Abandon(c);
                    cells.Remove(c.Key);
                }
            }

            /// <summary>
            /// The single place a cell changes. Whatever the settled level
            /// decides, none of it may stand once the cell has changed: the
            /// merged pieces would hide the change for the whole quiet window.
            /// </summary>
            internal static void Changed(Cell c, SettledRules.Change why)
            {
                bool p = SettledRules.OnChange(c.St, Time.unscaledTime, why);
                // Any change other than waking takes the cell off the settled list.
                if (why != SettledRules.Change.Woken) settledCells.Remove(c.Key);
                // A split happens when the rules ask for one or when the cell holds any merge or
                // pending job.
                if (p || c.LiveMerged || c.Root != null || c.Job != null) Split(c, why);
            }

            /// <summary>
            /// A merged piece's look (new, worn, broken, wet, snow) changed: its cell is marked as changed.
            /// </summary>
            internal static void LookChanged(WearNTear w)
            {
                if (mergedLook.Count == 0 || w == null || !mergedLook.TryGetValue(w, out int was)) return;
                // Compared against the look recorded when the piece was merged; an unchanged look
                // does nothing.
                if (Look(w) == was) return;
                if (pieceCell.TryGetValue(w, out long key) && cells.TryGetValue(key, out Cell c))
                    Changed(c, SettledRules.Change.Look);
            }

            /// <summary>
            /// A piece's property block was recalculated (a highlight or
            /// emission write). The merged piece shows highlight by showing
            /// the piece itself, so the cell has to be put back together.
            /// </summary>
            internal static void BlockChanged(object container)
            {
                if (mergedR.Count == 0 || container == null || pcRenderers == null) return;
                // The renderer list is read by reflection; anything that is not a list is ignored.
                if (!(pcRenderers.GetValue(container) is List<Renderer> rs)) return;
                for (int i = 0; i < rs.Count; i++)
                {
                    Renderer r = rs[i];
                    // One merged renderer is enough, since the whole cell is put back together.
                    if (r != null && mergedR.TryGetValue(r, out Cell c)) { Highlighted++; Changed(c, SettledRules.Change.Material); return; }
                }
            }

            /// <summary>
            /// An outside change the pieces cannot announce: every cell near it is reset and drawn normally until it
            /// settles again.
            /// </summary>
            internal static void Invalidate(Vector3 p, float r)
            {
                // Matching cells are collected first, so the walk over cells ends before any cell
                // is changed.
                var hit = new List<Cell>();
                foreach (Cell c in cells.Values)
                    if (Near(c, p, r)) hit.Add(c);
                foreach (Cell c in hit) Changed(c, SettledRules.Change.Reset);
                if (hit.Count > 0) Plugin.Log.LogInfo($"[Net] settled builds: area reset, {hit.Count} cell(s) back to normal drawing until they settle");
            }

            internal static int Look(WearNTear w) => SettledRules.LookMask(
                w.m_new != null && w.m_new.activeSelf, w.m_worn != null && w.m_worn.activeSelf,
                w.m_broken != null && w.m_broken.activeSelf, w.m_wet != null && w.m_wet.activeSelf,
                w.m_snow != null && w.m_snow.gameObject.activeSelf,
                w.m_snowWorn != null && w.m_snowWorn.gameObject.activeSelf,
                w.m_snowBroken != null && w.m_snowBroken.gameObject.activeSelf);

            /// <summary>
            /// True when every component on this object (down its children, or
            /// up its parents to stopAt) is one the given scripts allow. The
            /// first offender is counted in rejected.
            /// </summary>
            static bool TypesOk(GameObject go, HashSet<string> scripts, Transform stopAt, bool down)
            {
                // Shared buffers: this method must not be re-entered while it runs.
                typeBuf.Clear(); compBuf.Clear();
                if (down) go.GetComponentsInChildren<Component>(true, compBuf);
                else for (Transform p = go.transform; p != null && p != stopAt; p = p.parent) compBuf.AddRange(p.GetComponents<Component>());
                foreach (Component co in compBuf)
                    typeBuf.Add(co == null ? ("missing script", true) : (co.GetType().Name, co is MonoBehaviour));
                if (SettledRules.TypesOk(typeBuf, scripts, out string offender)) return true;
                // A missing key leaves n at 0, so the first rejection counts 1.
                rejected.TryGetValue(offender, out int n);
                rejected[offender] = n + 1;
                return false;
            }

            static bool PieceOk(WearNTear w)
            {
                ZNetView v = w.GetComponent<ZNetView>();
                ZDO zdo = v != null ? v.GetZDO() : null;
                // A piece about to be removed has already lost its ZDO: treat it as normal until it is gone.
                if (zdo == null) return false;
                int hash = zdo.GetPrefab();
                // Cached per prefab hash: the first instance checked decides for every piece of
                // that prefab.
                if (!prefabOk.TryGetValue(hash, out bool ok))
                {
                    ok = TypesOk(w.gameObject, SettledRules.PieceScripts, null, true);
                    prefabOk[hash] = ok;
                }
                return ok;
            }

            /// <summary>
            /// A renderer with a property block can only be merged when the
            /// block holds nothing but snow and ash, which are copied here.
            /// A highlight colour or emission blocks it, and so does a block
            /// whose property count does not match what the material manager
            /// holds for the piece: a block does not copy what it does not know.
            /// </summary>
            static bool BlockOk(Renderer r, GameObject owner, Src s)
            {
                // With no property block there is nothing to copy.
                if (!r.HasPropertyBlock()) return true;
                if (mpb == null) mpb = new MaterialPropertyBlock();
                r.GetPropertyBlock(mpb);
                // A highlight or emission write cannot be carried into a merge.
                if (mpb.HasProperty(idColor) || mpb.HasProperty(idEmission)) { Highlighted++; return false; }
                int n = 0;
                if (mpb.HasProperty(idSnow)) { s.HasSnow = true; s.Snow = mpb.GetFloat(idSnow); n++; }
                if (mpb.HasProperty(idAsh)) { s.HasAsh = true; s.Ash = mpb.GetFloat(idAsh); n++; }
                // A block with neither snow nor ash holds something this code cannot copy.
                if (n == 0) { Blocked++; return false; }
                int src = ContainerCount(owner);
                // -1 means the manager's count could not be read, so the block is rejected. A
                // mismatch means the block holds properties besides snow and ash. Example: snow
                // only gives n = 1; if the manager lists 2 properties, the renderer is not merged.
                if (src < 0 || src != n) { Blocked++; return false; }
                return true;
            }

            static int ContainerCount(GameObject go)
            {
                try
                {
                    if (go == null || mmBlocks == null || pcProps == null || MaterialMan.instance == null) return -1;
                    var dict = mmBlocks.GetValue(MaterialMan.instance) as System.Collections.IDictionary;
                    if (dict == null) return -1;
                    int id = go.GetInstanceID();
                    // No entry gives 0, which never equals n (at least 1 here), so the renderer is
                    // rejected.
                    if (!dict.Contains(id)) return 0;
                    return pcProps.GetValue(dict[id]) is System.Collections.ICollection c ? c.Count : -1;
                }
                catch (Exception e) { Diag.Quiet("NetSettled:237", e); return -1; }
            }

            /// <summary>
            /// Records which LOD levels of the group this renderer belongs to,
            /// with the group's screen sizes, fade widths, size and reference
            /// point, so the merged piece keeps the thresholds its source
            /// renderer ran at.
            /// </summary>
            static void LodOf(Src s, Renderer r, LODGroup lg, Matrix4x4 refSpace)
            {
                if (lg == null || !lg.enabled) return;
                LOD[] defs = lg.GetLODs();
                int bits = 0;
                // Capped at 30 levels so 1 << i stays inside a positive int.
                for (int i = 0; i < defs.Length && i < 30; i++)
                {
                    Renderer[] rs = defs[i].renderers;
                    if (rs != null) foreach (Renderer q in rs) if (q == r) { bits |= 1 << i; break; }
                }
                if (bits == 0) return;
                float[] t = new float[defs.Length], w = new float[defs.Length];
                for (int i = 0; i < defs.Length; i++) { t[i] = defs[i].screenRelativeTransitionHeight; w[i] = defs[i].fadeTransitionWidth; }
                Vector3 sc = lg.transform.lossyScale;
                // Scaled by the largest absolute axis of the lossy scale. Example: size 2 at scale
                // (1, -3, 2) gives 6.
                float size = lg.size * Mathf.Max(Mathf.Abs(sc.x), Mathf.Max(Mathf.Abs(sc.y), Mathf.Abs(sc.z)));
                s.Levels = bits; s.LodT = t; s.LodW = w; s.LodSize = size;
                s.Fade = lg.fadeMode; s.Anim = lg.animateCrossFading;
                // The reference point is stored in refSpace, the space the merged piece is built
                // in.
                s.LodRef = refSpace.MultiplyPoint3x4(lg.transform.TransformPoint(lg.localReferencePoint));
                int h = SettledRules.LodSig(defs.Length, t, (int)lg.fadeMode, lg.animateCrossFading, size)
                      ^ SettledRules.LodSig(w.Length, w, 0, false, 0f);
                // 0 is left for sources that return before this point without LOD data, so a real
                // signature is never 0.
                s.LodSig = h == 0 ? 1 : h;
            }
        }
    }
}
