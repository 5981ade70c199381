using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Ixrilio.Core;

namespace Ixrilio.Modules {
    public partial class NetModule : Core.Module {
        internal static partial class SettledBuilds {
            // the settled building pass: arm, gather a settled area, then build it merged and poll it for change stepwise
            internal static void Tick() {
                // A different ZNet instance means another world or a disconnect, so everything
                // tied to the old one is cleared; the very first connect with no cells clears
                // nothing.
                if (ZNet.instance != seenNet) {
                    if (seenNet != null || cells.Count > 0) ClearAll("world change");
                    seenNet = ZNet.instance;
                }
                // Without a network the remembered flags are reset, so the next session takes the
                // setting-change branch again and registers the pieces already present.
                if (ZNet.instance == null) { wasMerge = wasSkip = false; return; }
                bool on = MergeOn, skip = SkipOn;
                // Flipping either toggle throws away all work built under the old settings before
                // the existing pieces are registered again under the new ones.
                if (on != wasMerge || skip != wasSkip) {
                    if (wasMerge || wasSkip) ClearAll("setting changed");
                    wasMerge = on; wasSkip = skip;
                    if (on || skip) RegisterExisting();
                    string foreignNow = ForeignMerge;
                    if (foreignNow != null && !standDownLogged) { standDownLogged = true; Plugin.Log.LogInfo("[Net] settled builds: " + foreignNow + " also merges meshes; Ixrilio's merging stays off (yours keeps working)"); }
                    // Logs why SkipOn stays false although its setting is on: the host or server,
                    // an unpatched support lookup, or a missing game function.
                    if (SetSkip != null && SetSkip.Value && !skip && Client && foreignNow == null) Plugin.Log.LogInfo("[Net] settled builds: SettledSkip is on but stays idle here (" + (ZNet.instance.IsServer() ? "you are the host or server; skipping only runs on a client" : supportPatched <= 0 ? "the support lookup could not be patched in this game version" : "a game function was not found") + ")");
                    if (skip) Plugin.Log.LogInfo("[Net] settled builds: phase B (SettledSkip) on, risky, off by default");
                }
                if (!on && !skip) return;
                float now = Time.unscaledTime;
                sw.Restart();
                // The scan runs at most every half second; everything after it runs each tick.
                if (now >= nextScan) {
                    nextScan = now + 0.5f;
                    // Each cell takes one branch: merged cells can be woken, cells with a running
                    // job can be abandoned, and idle cells are queued once SettledRules.Ready
                    // agrees.
                    foreach (var c in cells.Values) {
                        if (c.St.Merged) {
                            // A live merged area with building near is split back into pieces, and
                            // LastChange is stamped so Ready waits out the settle time again.
                            if (c.LiveMerged && BuildNear(Centre(c), 11.36f)) { Split(c, SettledRules.Change.Woken); c.St.LastChange = now; } // a wake is a change too, that flag is what decides "still settled"
                        } else if (c.Job != null) {
                            // Building near an unfinished job cancels it; its pieces leave
                            // mergedLook so they are not treated as merged.
                            if (BuildNear(Centre(c), 11.36f)) { Abandon(c.Job); foreach (var w in c.Pieces) mergedLook.Remove(w); }
                        } else if (!queued.Contains(c) && SettledRules.Ready(c.St, now, SetSettle.Value, PartsGuess(c), SetMin.Value, BuildNear(Centre(c), 11.36f))) { ready.Enqueue(c); queued.Add(c); }
                    }
                }
                // With spread merging on, the budget is paced by frame time and running jobs are
                // stepped first; that counts as work, so the ready queue below then only runs
                // while time is left.
                double budget = SetBudget.Value; int work = 0;
                if (SmoothModule.SpreadMergeOn) {
                    budget = SmoothRules.PacedBudgetMs(SetBudget.Value, Time.smoothDeltaTime, Application.targetFrameRate);
                    if (jobs.Count > 0) { StepJobs(budget); work++; }
                } else if (jobs.Count > 0) {
                    // Without spread merging, unfinished jobs are dropped and their cells go back
                    // to the scan; the list is copied because Abandon changes jobs.
                    foreach (var j in new List<Job>(jobs)) { foreach (var w in j.C.Pieces) mergedLook.Remove(w); Abandon(j); } // the scan decides again
                }
                // With no work yet done this tick, one merge always runs even past the budget. For
                // example, with a 2 ms budget and a first merge taking 5 ms, the loop stops after
                // that one.
                while (ready.Count > 0 && (work == 0 || sw.Elapsed.TotalMilliseconds < budget)) {
                    var c = ready.Dequeue(); queued.Remove(c);
                    // Stale queue entries are dropped uncounted: the cell was removed, merged
                    // meanwhile, or already has a job.
                    if (cells.ContainsKey(c.Key) && !c.St.Merged && c.Job == null) {
                        try { Merge(c); } catch (Exception e) {
                            Plugin.Log.LogWarning("[Net] settled builds: merge failed, area left as normal: " + e.Message);
                            // A failed merge is split back with Reset and the cell is held for 300
                            // seconds, so it is not retried every scan.
                            try { Split(c, SettledRules.Change.Reset); } catch (Exception f) { Diag.Quiet("NetSettled:474", f); }
                            c.St.HoldUntil = now + 300f;
                        }
                        work++;
                    }
                }
                // The worst time is only taken from ticks that did work, so idle frames do not
                // count.
                if (work > 0) worstMs = Math.Max(worstMs, sw.Elapsed.TotalMilliseconds);
                Poll();
                if (skip) SkipTick(now);
                // A status line goes to the log every 600 seconds, but only once at least one
                // merge happened.
                if (now >= nextLog && Merges > 0) { nextLog = now + 600f; Plugin.Log.LogInfo("[Net] " + Line()); }
            }

            /// <summary>
            /// Feeds every existing piece through Added and, when merging and the locations setting
            /// are on, every location proxy through LocAdded; one failure ends the whole pass with
            /// a warning.
            /// </summary>
            private static void RegisterExisting() {
                try {
                    foreach (var w in WearNTear.GetAllInstances()) Added(w);
                    if (MergeOn && SetLocations.Value) foreach (var l in Object.FindObjectsByType<LocationProxy>(FindObjectsSortMode.None)) LocAdded(l);
                } catch (Exception e) { Plugin.Log.LogWarning("[Net] settled builds: " + e.Message); }
            }

            /// <summary>
            /// Round-robin over live merged areas, with pollIdx kept between ticks. The 600 budget
            /// is only checked before each area, so one area can overshoot it: areas of 250 sources
            /// go 600, 350, 100, then the third is still checked in full (-150), and the next tick
            /// resumes at the fourth.
            /// </summary>
            private static void Poll() { // a merged area costs one transform compare per live source, no scene search
                mergedList.Clear();
                foreach (var c in cells.Values) if (c.LiveMerged) mergedList.Add(c);
                if (mergedList.Count == 0) return;
                int budget = 600;
                for (int n = 0; n < mergedList.Count && budget > 0; n++) {
                    if (pollIdx >= mergedList.Count) pollIdx = 0;
                    var c = mergedList[pollIdx++];
                    foreach (var s in c.Live) {
                        budget--;
                        // A source counts as moved when its renderer is gone, enabled again,
                        // inactive, or its matrix differs from the one stored at merge time; the
                        // first such source is enough for the area.
                        if (s.R == null || s.R.enabled || !s.R.gameObject.activeInHierarchy || s.R.localToWorldMatrix != s.M) {
                            Changed(c, SettledRules.Change.Moved); break;
                        }
                    }
                }
            }

            /// <summary>
            /// The early return needs both no skipped pieces and no pending dirty mark, so a wake
            /// that emptied the last cell still gets its redraw.
            /// </summary>
            internal static void Late() { // the stand-ins, after the game has placed the pieces this frame
                if (skipped.Count == 0 && !anyDirty) return;
                // The flag is cleared before the SkipOn check, so dirty marks made while skipping
                // is off and nothing is remote are dropped.
                anyDirty = false;
                if (!SkipOn && remote.Count == 0) return;
                foreach (var c in cells.Values) if (c.SkipDirty) {
                    c.SkipDirty = false;
                    // Cells that have a merged Root are passed over, and their dirty mark is still
                    // cleared.
                    if (c.Root != null) continue;
                    if (c.Skips.Count == 0) continue;
                    try { Build(c, new List<Src>(), SkipSources(c)); } catch (Exception e) {
                        Plugin.Log.LogWarning("[Net] settled builds: could not draw skipped pieces, creating them: " + e.Message);
                        foreach (var r in new List<SkipRec>(c.Skips)) Wake(r, SettledRules.Wake.Off);
                    }
                }
            }

            /// <summary>
            /// Builds the one-line status used by the periodic log; a foreign mesh merger or both
            /// settings off give a short line instead of counts.
            /// </summary>
            internal static string Line() {
                if (SetMerge == null) return "settled builds: -";
                string foreign = ForeignMerge;
                if (foreign != null) return "settled builds: stood down (" + foreign + ")";
                if (!MergeOn && !SkipOn) return "settled builds: off";
                int pieces = 0, areas = 0;
                foreach (var c in cells.Values) if (c.Root != null) { areas++; pieces += c.Live.Count; }
                string refused = "";
                int k = 0;
                // Only the first three rejected entries, in the dictionary's enumeration order,
                // appear as key×count.
                foreach (var kv in rejected) { if (k++ >= 3) break; refused += (refused.Length > 0 ? ", " : "") + kv.Key + "×" + kv.Value; }
                return "settled builds: " + areas + " merged area(s), " + pieces + " parts drawn merged, " + Merges + " merges, " + Splits + " splits, worst " + worstMs.ToString("0.0") + " ms" +
                    "; kept per piece: " + NotReadable + " unreadable, " + Mirrored + " mirrored, " + Blocked + " foreign material data, " + Highlighted + " highlighted" +
                    (refused.Length > 0 ? "; not merged (scripts): " + refused : "") +
                    (SkipOn ? "; skip: " + skipped.Count + " piece(s) not created, wakes " + WakeText() + ", hits handed on " + HitsForwarded + ", support lookups resolved " + SupportResolved : (SetSkip != null && SetSkip.Value ? "; skip: idle" : ""));
            }

            /// <summary>
            /// Lists nonzero wake counts as the lowercased enum name and its count, pairing wakes
            /// by index with the enum's declared order; index 0 is never listed, and with no wakes
            /// it yields "0".
            /// </summary>
            private static string WakeText() {
                string s = "";
                string[] names = Enum.GetNames(typeof(SettledRules.Wake));
                for (int i = 1; i < wakes.Length; i++) if (wakes[i] > 0) s += (s.Length > 0 ? " " : "") + names[i].ToLowerInvariant() + " " + wakes[i];
                return s.Length > 0 ? s : "0";
            }

            // prefab info, once per prefab: the three visuals and the colliders in the piece's own space, or a reason to refuse the prefab for good
            private static PrefabInfo Prefab(int hash) {
                // The entry is cached before any check, so a prefab that throws or is refused
                // keeps its reason and is never inspected again.
                if (skipPrefab.TryGetValue(hash, out var p)) return p;
                p = new PrefabInfo(); skipPrefab[hash] = p;
                try {
                    var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
                    var w = prefab != null ? prefab.GetComponent<WearNTear>() : null;
                    if (w == null) { p.Why = "not a piece"; return p; }
                    if (!TypesOk(prefab, SettledRules.PieceScripts, null, true)) { p.Why = "scripts"; return p; }
                    p.W = w; p.Health = w.m_health;
                    // The inverse of the prefab root's position and rotation only, with unit
                    // scale, turns child world matrices into the piece's own space.
                    var inv = Matrix4x4.TRS(prefab.transform.position, prefab.transform.rotation, Vector3.one).inverse;
                    // All three health states must yield a list; one null refuses the prefab,
                    // while an empty list is accepted.
                    for (int st = 0; st < 3; st++) { p.Vis[st] = PrefabVis(prefab, w, st, inv); if (p.Vis[st] == null) { p.Why = "parts"; return p; } }
                    p.Cols = new List<(Collider, Matrix4x4, int)>();
                    foreach (var c in prefab.GetComponentsInChildren<Collider>(true)) {
                        // Colliders are taken as they are active in the new state (0) only.
                        if (c == null || !c.enabled || !Active(c.transform, prefab.transform, w, 0)) continue;
                        if (!(c is BoxCollider) && !(c is SphereCollider) && !(c is CapsuleCollider) && !(c is MeshCollider)) { p.Why = "collider " + c.GetType().Name; return p; }
                        if (c is MeshCollider mc && mc.sharedMesh == null) continue; // no shape, nothing to copy
                        p.Cols.Add((c, inv * c.transform.localToWorldMatrix, c.gameObject.layer));
                    }
                    if (p.Cols.Count == 0) { p.Why = "no collider"; return p; }
                    p.Ok = true;
                } catch (Exception e) { p.Ok = false; p.Why = e.Message; }
                return p;
            }

            /// <summary>
            /// Walks from t up to root. An object that is one of the new, worn or broken visuals
            /// counts as active only for its own state, whatever activeSelf says; any other object
            /// must be activeSelf. If t is not under root, the walk goes to the top of its
            /// hierarchy.
            /// </summary>
            private static bool Active(Transform t, Transform root, WearNTear w, int st) {
                while (t != null) {
                    var g = t.gameObject;
                    bool newGo = g == w.m_new, wornGo = g == w.m_worn, broken = g == w.m_broken;
                    if ((newGo || wornGo || broken) && (w.m_new != null || w.m_worn != null || w.m_broken != null)) {
                        if (!(st == 0 && newGo) && !(st == 1 && wornGo) && !(st == 2 && broken)) return false;
                    } else if (!g.activeSelf) return false;
                    if (t == root) break;
                    t = t.parent;
                }
                return true;
            }

            /// <summary>
            /// Gathers the mesh renderers for one health state in piece space; null refuses the
            /// prefab, while meshless or materialless renderers are just left out.
            /// </summary>
            private static List<Src> PrefabVis(GameObject go, WearNTear w, int st, Matrix4x4 inv) {
                var list = new List<Src>();
                foreach (var r in go.GetComponentsInChildren<Renderer>(true)) {
                    if (r == null || !r.enabled || !Active(r.transform, go.transform, w, st)) continue;
                    if (!(r is MeshRenderer)) return null; // a particle effect, a trail, a billboard: never merged, a refused prefab draws as ever
                    var mf = r.GetComponent<MeshFilter>();
                    var mesh = mf != null ? mf.sharedMesh : null;
                    if (mesh == null) continue;
                    var m = inv * r.localToWorldMatrix;
                    // An unreadable mesh, or a matrix with determinant at or below 1e-6 (mirrored
                    // or near-flat), cannot be merged, so the prefab is refused.
                    if (!mesh.isReadable || m.determinant <= 1e-6f) return null;
                    var mats = r.sharedMaterials;
                    if (mats == null || mats.Length == 0) continue;
                    foreach (var mm in mats) if (mm == null) return null;
                    var src = new Src { R = null, Mesh = mesh, Mats = mats, M = m, Shadow = r.shadowCastingMode, Recv = r.receiveShadows,
                        Layer = r.gameObject.layer, LP = r.lightProbeUsage, RP = r.reflectionProbeUsage, RLayer = r.renderingLayerMask, MV = r.motionVectorGenerationMode };
                    // LOD data is taken only from a group at or inside the prefab root, never from
                    // one above it.
                    var lg = r.GetComponentInParent<LODGroup>(true);
                    if (lg != null && (lg.transform == go.transform || lg.transform.IsChildOf(go.transform))) LodOf(src, r, lg, inv);
                    list.Add(src);
                }
                return list;
            }

            // 0 new, 1 worn, 2 broken
            private static int StateOf(ZDO z, PrefabInfo pi) {
                // Reads the piece's health from its ZDO, falling back to the prefab health, and
                // maps it to a state, with world level scaling applied by SettledRules.
                return SettledRules.HealthState(SettledRules.HealthPct(z.GetFloat(ZDOVars.s_health, pi.Health), pi.Health, Game.m_worldLevel, Game.instance != null ? Game.instance.m_worldLevelPieceHPMultiplier : 0f));
            }

            // the held-back pieces as the stand-in draws them
            private static List<Src> SkipSources(Cell c) {
                // Each record adds its prefab's visuals for its stored state, moved from piece
                // space into the world by its position and rotation; the LOD reference point is
                // moved the same way. Records of refused prefabs add nothing.
                var list = new List<Src>();
                foreach (var r in c.Skips) {
                    var pi = Prefab(r.Prefab);
                    if (!pi.Ok) continue;
                    var mat = Matrix4x4.TRS(r.Pos, r.Rot, Vector3.one);
                    foreach (var s in pi.Vis[r.State]) list.Add(new Src { Mesh = s.Mesh, Mats = s.Mats, M = mat * s.M,
                        Shadow = s.Shadow, Recv = s.Recv, Layer = s.Layer, LP = s.LP, RP = s.RP, RLayer = s.RLayer, MV = s.MV,
                        LodSig = s.LodSig, Levels = s.Levels, LodT = s.LodT, LodW = s.LodW, LodSize = s.LodSize, Fade = s.Fade, Anim = s.Anim,
                        LodRef = mat.MultiplyPoint3x4(s.LodRef) });
                }
                return list;
            }

            /// <summary>
            /// Collects positions of untamed non-player characters outside the player, animal,
            /// player-spawned and dummy factions, capped at MaxOpBytes entries; the next refresh is
            /// due 0.25 s later.
            /// </summary>
            private static void Hostiles() { // one lookup a fraction of a second, the distance checks read it for the whole batch
                nextHost = Time.unscaledTime + 0.25f; hostiles.Clear();
                try {
                    foreach (var ch in Character.GetAllCharacters()) {
                        if (ch == null || ch.IsPlayer() || ch.IsTamed()) continue;
                        var fc = ch.GetFaction();
                        if (fc == Character.Faction.Players || fc == Character.Faction.AnimalsVeg || fc == Character.Faction.PlayerSpawned || fc == Character.Faction.TrainingDummy) continue;
                        hostiles.Add(ch.transform.position); if (hostiles.Count >= MaxOpBytes) break;
                    }
                } catch (Exception e) { Diag.Quiet("NetSettled:660", e); }
            }

            /// <summary>
            /// Compares squared distances and takes one square root at the end; with no hostiles
            /// the result is float.MaxValue, so no range check passes.
            /// </summary>
            private static float HostileDist(Vector3 p) { float best = float.MaxValue; foreach (var h in hostiles) { float s = (h - p).sqrMagnitude; if (s < best) best = s; } return best != float.MaxValue ? Mathf.Sqrt(best) : best; }

            /// <summary>
            /// True when the active random event's XZ distance is inside its range plus the hostile
            /// wake distance; a failing lookup counts as near.
            /// </summary>
            private static bool RaidAt(Vector3 p) {
                try { var re = RandEventSystem.instance != null ? RandEventSystem.instance.GetActiveEvent() : null; return re != null && Utils.DistanceXZ(p, re.m_pos) < re.m_eventRange + SetWakeHostile.Value; }
                catch (Exception e) { Diag.Quiet("NetSettled:666", e); return true; }
            }

            /// <summary>
            /// Both give float.MaxValue without a local player, and BuildDist also outside
            /// placement mode, so those distance checks never match.
            /// </summary>
            private static float PlayerDist(Vector3 p) { var pl = Player.m_localPlayer; return pl != null ? Vector3.Distance(pl.transform.position, p) : float.MaxValue; }
            private static float BuildDist(Vector3 p) { var pl = Player.m_localPlayer; return pl != null && pl.InPlaceMode() ? Vector3.Distance(pl.transform.position, p) : float.MaxValue; }

            /// <summary>
            /// pi is filled once the prefab is looked up, so callers get it even when the answer is
            /// false. Pieces with any stored scale are never skipped.
            /// </summary>
            private static bool MaySkip(ZDO z, out PrefabInfo pi) {
                pi = null;
                if (!wasSkip || z == null || creating) return false;
                pi = Prefab(z.GetPrefab());
                var pos = z.GetPosition();
                if (!pi.Ok) return false;
                if (z.GetVec3(ZDOVars.s_scaleHash, Vector3.zero) != Vector3.zero || z.GetFloat(ZDOVars.s_scaleScalarHash, 0f) != 0f) return false;
                var w = WorldGenerator.instance;
                return SettledRules.ShouldSkip(new SettledRules.SkipIn { Enabled = true, IsServer = ZNet.instance.IsServer(), Dedicated = ZNet.instance.IsDedicated(), HasOwner = z.HasOwner(),
                    IsOwner = z.IsOwner(), PrefabOk = true,
                    Ashlands = w == null || w.GetBiome(pos) == Heightmap.Biome.AshLands, Snow = z.GetFloat(ZDOVars.s_snow, 0f) > 0f,
                    BuildNear = BuildDist(pos) <= SetWakeBuild.Value || PlayerDist(pos) <= SetWakeNear.Value, HostileNear = HostileDist(pos) <= SetWakeHostile.Value, RaidNear = RaidAt(pos),
                    WokenThisVisit = wokenVisit.Contains(z.m_uid), SupportReady = supportPatched > 0 });
            }

            internal static bool TrySkip(ZDO z) {
                // Already skipped, disabled, or called during Wake's own creation: the piece is
                // created as usual.
                if (!wasSkip || creating || z == null || skipped.ContainsKey(z.m_uid)) return false;
                if (OnShip(z)) return false;
                // Only pieces inside a cell already known as settled are considered.
                if (!settledCells.Contains(SettledRules.CellOf(z.GetPosition().x, z.GetPosition().z))) return false;
                // The hostile list is refreshed here when stale, since MaySkip reads it.
                if (Time.unscaledTime >= nextHost) Hostiles();
                if (!MaySkip(z, out var pi)) return false;
                return AddSkip(z, pi);
            }

            private static bool AddSkip(ZDO z, PrefabInfo pi) {
                var c = CellAt(z.GetPosition(), true);
                var rec = new SkipRec { Z = z, Id = z.m_uid, Prefab = z.GetPrefab(), Pos = z.GetPosition(), Rot = z.GetRotation(),
                    Rev = z.DataRevision, C = c, State = StateOf(z, pi) };
                try { rec.StandIn = StandIn(rec, pi); } catch (Exception e) {
                    Plugin.Log.LogWarning("[Net] settled builds: stand-in failed, piece created normally: " + e.Message);
                    return false; // nothing changed on this piece yet, the caller creates it as ever
                }
                z.Created = true;
                skipped[rec.Id] = rec;
                if (c.Root != null) Split(c, SettledRules.Change.Woken);
                c.Skips.Add(rec);
                c.SkipDirty = true; anyDirty = true; // the stand-ins are drawn in Late
                return true;
            }

            private static GameObject StandIn(SkipRec rec, PrefabInfo pi) {
                var go = new GameObject("HF_StandIn");
                go.transform.SetParent(Host(), false); go.transform.SetPositionAndRotation(rec.Pos, rec.Rot);
                go.AddComponent<HFStandIn>().Rec = rec;
                foreach (var (col, inv, ly) in pi.Cols) { // the prefab's own local space
                    var ch = new GameObject("c"); ch.layer = ly;
                    ch.transform.SetParent(go.transform, false);
                    // The stored piece-space matrix is split into translation (column 3), rotation
                    // and scale for the child.
                    ch.transform.localPosition = inv.GetColumn(3); ch.transform.localRotation = inv.rotation; ch.transform.localScale = inv.lossyScale;
                    if (col is BoxCollider bc) { var c = ch.AddComponent<BoxCollider>(); c.center = bc.center; c.size = bc.size; c.isTrigger = bc.isTrigger; c.sharedMaterial = bc.sharedMaterial; }
                    else if (col is SphereCollider sc) { var c = ch.AddComponent<SphereCollider>(); c.center = sc.center; c.radius = sc.radius; c.isTrigger = sc.isTrigger; c.sharedMaterial = sc.sharedMaterial; }
                    else if (col is CapsuleCollider cc) { var c = ch.AddComponent<CapsuleCollider>(); c.center = cc.center; c.radius = cc.radius; c.height = cc.height; c.direction = cc.direction; c.isTrigger = cc.isTrigger; c.sharedMaterial = cc.sharedMaterial; }
                    else if (col is MeshCollider mc) { var c = ch.AddComponent<MeshCollider>(); c.sharedMesh = mc.sharedMesh; c.convex = mc.convex; c.isTrigger = mc.isTrigger; c.sharedMaterial = mc.sharedMaterial; }
                }
                return go;
            }

            /// <summary>
            /// Turns live pieces of a cell into skips. The first pass only collects, so c.Pieces is
            /// not changed while enumerated; pieces this client owns, or whose ZDO health state
            /// differs from the object's own, stay live.
            /// </summary>
            private static List<WearNTear> SleepPieces(Cell c) {
                var list = new List<WearNTear>();
                if (!SkipOn) return list;
                if (Time.unscaledTime >= nextHost) Hostiles();
                foreach (var w in c.Pieces) {
                    if (w == null) continue;
                    var zn = w.GetComponent<ZNetView>();
                    var z = zn != null ? zn.GetZDO() : null;
                    if (z == null || !MaySkip(z, out var pi)) continue;
                    if (z.IsOwner() || StateOf(z, pi) != SettledRules.HealthState(w.GetHealthPercentage())) continue;
                    list.Add(w);
                }
                foreach (var w in list) {
                    var z = w.GetComponent<ZNetView>().GetZDO();
                    var pi = Prefab(z.GetPrefab());
                    c.Pieces.Remove(w); pieceCell.Remove(w); mergedLook.Remove(w);
                    ZNetScene.instance.Destroy(w.gameObject);
                    if (!AddSkip(z, pi)) z.Created = false; // the stand-in would not build, the piece itself belongs in the scene again
                }
                return list;
            }

            // one piece woken: the stand-in away, its zdo catch back, ZNetScene creates it ordinarily
            internal static WearNTear Wake(SkipRec rec, SettledRules.Wake why) {
                // Remote records are handed to RemoteWakeRec and yield no local piece.
                if (rec == null) return null;
                if (rec.Remote) { RemoteWakeRec(rec, why); return null; }
                // Repeated wakes return the piece from the first one, or null if that creation
                // failed.
                if (rec.Done) return rec.Woken; // already woken
                rec.Done = true;
                // The record leaves skipped and its cell, and the cell is marked for redraw in
                // Late.
                skipped.Remove(rec.Id); rec.C.Skips.Remove(rec); rec.C.SkipDirty = true; anyDirty = true;
                if (rec.StandIn != null) Object.Destroy(rec.StandIn); // the stand-in, not the game's object
                wakes[(int)why]++; lastWakeFrame = Time.frameCount;
                if (rec.C.Root != null) { Split(rec.C, SettledRules.Change.Woken); rec.C.St.LastChange = Time.unscaledTime; }
                var z = rec.Z;
                // A ZDO reused for another id, or no scene, leaves creation to nothing further.
                if (z == null || z.m_uid != rec.Id || ZNetScene.instance == null) return null;
                z.Created = false;
                if (createObj == null) return null;
                GameObject go = null;
                // creating makes TrySkip and MaySkip refuse, so the piece made here is not skipped
                // straight back.
                creating = true;
                try { go = createObj.Invoke(ZNetScene.instance, z); } catch (Exception e) {
                    Plugin.Log.LogWarning("[Net] settled builds: creating a skipped piece failed, ZNetScene retries: " + e.Message);
                } finally { creating = false; }
                if (go == null) { z.Created = false; return null; } // ZNetScene retries on its own
                // Recorded so MaySkip sees it as woken this visit.
                wokenVisit.Add(rec.Id); // not back into the stand-ins of this visit
                try { Physics.SyncTransforms(); } catch (Exception e) { Diag.Quiet("NetSettled:778", e); } // the new object's collider has to be known to physics right away
                rec.Woken = go.GetComponent<WearNTear>();
                return rec.Woken;
            }

            /// <summary>
            /// Drops a record like Wake does but builds nothing; clearing Created lets ZNetScene
            /// create the piece later on its own.
            /// </summary>
            private static void Forget(SkipRec rec) {
                if (rec == null || rec.Done) return;
                rec.Done = true;
                skipped.Remove(rec.Id); rec.C.Skips.Remove(rec); rec.C.SkipDirty = true; anyDirty = true;
                if (rec.C.Root != null) Split(rec.C, SettledRules.Change.Woken); // the stand-in leaves the drawing either way
                // Deactivated first because Object.Destroy only takes effect at the end of the
                // frame, and its colliders must stop counting now.
                if (rec.StandIn != null) { rec.StandIn.SetActive(false); Object.Destroy(rec.StandIn); }
                if (rec.Z != null && rec.Z.m_uid == rec.Id) rec.Z.Created = false;
            }
        }
    }
}
