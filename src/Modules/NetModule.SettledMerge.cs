/*
 * Merges the renderers of a quiet area (a cell) into combined meshes, one per material and
 * renderer settings, and hides the originals while the merged copy draws. Merge gathers sources
 * through Collect and then takes one of two paths. It either bakes at once (Prepare, a Step loop,
 * Finish, then Commit), or it queues a Job that StepJobs advances one combine per turn and adopts
 * only if the sources are unchanged. Split reverses a merge by re-enabling the hidden renderers
 * and destroying the merged root and meshes. Shared state (mergedR, mergedLook, jobs, cells) ties
 * these together, and Commit must always follow Finish.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using HarmonyLib;
using Ixrilio.Core;
using System.Runtime.CompilerServices;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Ixrilio.Modules;

public partial class NetModule : Module
{
    // Settled builds: the pieces of a quiet area are combined per material
    // into a few merged meshes, and the originals are hidden while merged.
    internal static partial class SettledBuilds
    {
        // -----------------------------------------------------------------------
        // collection
        // -----------------------------------------------------------------------

        /// <summary>
        /// Every enabled mesh renderer under root that can be baked: readable
        /// mesh, no mirroring, all materials present, and no property block
        /// that would be lost. LOD data is read when the renderer's LODGroup
        /// lies within scope.
        /// </summary>
        private static void Collect(GameObject root, GameObject blockOwner, Transform scope, bool location, List<SettledBuilds.Src> into)
        {
            // mrBuf is a shared buffer, cleared and refilled on each call; passing false leaves
            // out renderers on inactive objects.
            mrBuf.Clear();
            root.GetComponentsInChildren(false, mrBuf);
            foreach (var r in mrBuf)
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                // A renderer already in mergedR belongs to a committed merge, and taking it again
                // would bake it twice.
                if (mergedR.ContainsKey(r)) continue;
                // Location sources must also pass TypesOk against LocationScripts within scope.
                if (location && !TypesOk(r.gameObject, SettledRules.LocationScripts,
                    scope, false)) continue;
                var c = r.GetComponent<MeshFilter>();
                var m = c != null ? c.sharedMesh : null;
                if (m == null) continue;
                // An unreadable mesh cannot be combined on the CPU, so it is counted in
                // NotReadable and left drawing normally.
                if (!m.isReadable) { NotReadable++; continue; }
                var w = r.localToWorldMatrix;
                // A determinant at or below 1e-6 rejects both mirrored and collapsed transforms;
                // for example, scale (-1,1,1) gives -1 and is counted as Mirrored.
                if (w.determinant <= 1e-6f) { Mirrored++; continue; }
                var mats = r.sharedMaterials;
                if (mats == null || mats.Length == 0) continue;
                // One null material drops the whole renderer, because Prepare keys each group by
                // the material's instance id.
                foreach (var mat in mats)
                    if (mat == null) { mats = null; break; }
                if (mats == null) continue;
                var s = new SettledBuilds.Src
                {
                    R = r, Mesh = m, Mats = mats, M = w,
                    Shadow = r.shadowCastingMode, Recv = r.receiveShadows,
                    Layer = r.gameObject.layer, LP = r.lightProbeUsage,
                    RP = r.reflectionProbeUsage, RLayer = r.renderingLayerMask,
                    MV = r.motionVectorGenerationMode
                };
                // For locations any property block rejects the renderer and is counted in Blocked;
                // for pieces BlockOk decides, given the owner and the Src, and no count is kept.
                if (location ? r.HasPropertyBlock() : !BlockOk(r, blockOwner, s))
                {
                    if (location) Blocked++;
                    continue;
                }
                // LOD data is read only when the LODGroup is scope itself or lies beneath it, so a
                // group on some outer object is ignored.
                var lod = r.GetComponentInParent<LODGroup>();
                if (lod != null && (lod.transform == scope ||
                    lod.transform.IsChildOf(scope)))
                    LodOf(s, r, lod, Matrix4x4.identity);
                into.Add(s);
            }
        }

        // -----------------------------------------------------------------------
        // one cell: collect, bake into one mesh per material, hand over
        // -----------------------------------------------------------------------

        private static void Merge(SettledBuilds.Cell c)
        {
            // An existing merge is torn down first, so a cell never holds two roots; Split also
            // abandons any pending job.
            if (c.Root != null) Split(c, SettledRules.Change.Look);
            if (SkipOn) SleepPieces(c);

            var live = new List<SettledBuilds.Src>();
            if (MergeOn)
            {
                foreach (var piece in c.Pieces)
                {
                    // Only top-level pieces that pass PieceOk are collected, and each piece is its
                    // own block owner and LOD scope.
                    if (piece == null || piece.transform.parent != null) continue;
                    if (!PieceOk(piece)) continue;
                    int before = live.Count;
                    Collect(piece.gameObject, piece.gameObject, piece.transform, false, live);
                    // The look this merge came from, for the later change checks.
                    if (live.Count > before) mergedLook[piece] = Look(piece);
                }
                // Locations are merged only when SetLocations is on and lpInst is set; lpInst
                // gives the object to collect under, and the location's own transform bounds the
                // LOD scope.
                if (NetModule.SetLocations.Value && lpInst != null)
                {
                    foreach (var lp in c.Locs)
                    {
                        var loc = lp != null ? lpInst(lp) : null;
                        if (loc == null) continue;
                        int before = live.Count;
                        Collect(loc, null, lp.transform, true, live);
                        // A location past the limit is left out entirely.
                        if (live.Count - before > 2000)
                        {
                            // Only this location's additions are dropped. For example, with before
                            // = 300 and 2100 added, RemoveRange(300, 2100) keeps the earlier 300
                            // sources.
                            live.RemoveRange(before, live.Count - before);
                            // TryGetValue leaves rl at 0 when the key is absent, so the first
                            // rejection stores 1.
                            rejected.TryGetValue("location over 2000 parts", out int rl);
                            rejected["location over 2000 parts"] = rl + 1;
                        }
                    }
                }
            }

            var skip = SkipSources(c);
            if (live.Count < NetModule.SetMin.Value && skip.Count == 0)
            {
                // Too few to be worth merging: look again later.
                foreach (var p in c.Pieces) mergedLook.Remove(p);
                // HoldUntil uses unscaled time, so the SetSettle delay still runs out while the
                // game is paused or slowed.
                c.St.HoldUntil = UnityEngine.Time.unscaledTime + NetModule.SetSettle.Value;
                return;
            }
            // Too few merged, but skipped sources remain: bake only those.
            if (live.Count < NetModule.SetMin.Value) { foreach (var p in c.Pieces) mergedLook.Remove(p); live.Clear(); }
            // Only live-only merges are spread out, and any skip sources force an immediate Build.
            // This path returns without Commit, because StepJobs commits later once the sources
            // are checked again.
            if (skip.Count == 0 && live.Count > 0 && SmoothModule.SpreadMergeOn) { StartJob(c, live); return; }
            // Build rethrows after cleaning up on failure, so Commit runs only after a finished
            // bake.
            Build(c, live, skip);
            Commit(c, live, skip.Count);
        }

        private static void Commit(SettledBuilds.Cell c, List<SettledBuilds.Src> live, int skipCount)
        {
            // Each source renderer is hidden, marked Off so Split knows this code disabled it, and
            // recorded in mergedR as owned by this cell.
            foreach (var s in live)
            {
                s.R.enabled = false;
                s.Off = true;
                mergedR[s.R] = c;
            }
            c.Live.Clear();
            c.Live.AddRange(live);
            // LiveMerged stays false when only skip sources were baked.
            c.LiveMerged = live.Count > 0;
            c.St.Merged = true;
            c.SkipDirty = false;
            settledCells.Add(c.Key);
            Merges++;
            Parts += live.Count + skipCount;
        }

        private static void StartJob(SettledBuilds.Cell c, List<SettledBuilds.Src> live)
        {
            // A spread job is prepared with an empty skip list, since skip sources never take this
            // path.
            var j = Prepare(c, live, []);
            // The back-references let StepJobs check that the job is still the cell's current one.
            j.C = c; j.Live = live;
            c.Job = j;
            jobs.Add(j);
        }

        private static void Abandon(SettledBuilds.Cell c)
        {
            if (c.Job != null) Abandon(c.Job);
        }

        private static void Abandon(SettledBuilds.Job j)
        {
            // The cell's Job is cleared only if it still points at this job, so dropping a stale
            // job never detaches a newer one.
            if (j.C != null && ReferenceEquals(j.C.Job, j)) j.C.Job = null;
            jobs.Remove(j);
            SpreadAbandoned++;
            // Nothing needs re-enabling here: Commit has not run, so the sources were never
            // hidden.
            foreach (var m in j.Made) if (m != null) Object.Destroy(m);
            if (j.Root != null) Object.Destroy(j.Root);
        }

        // -----------------------------------------------------------------------
        // spread work: one combine step per job turn, within a time budget
        // -----------------------------------------------------------------------

        private static bool SourcesSame(List<SettledBuilds.Src> live)
        {
            // Compares against what Collect captured: a destroyed, disabled, inactive or moved
            // renderer, or a lost mesh, means the baked copy no longer matches.
            foreach (var s in live)
            {
                if (s.R == null || !s.R.enabled || !s.R.gameObject.activeInHierarchy
                    || s.R.localToWorldMatrix != s.M || s.Mesh == null) return false;
            }
            return true;
        }

        private static void StepJobs(double budgetMs)
        {
            bool first = true;
            // Only the head of the queue is worked, and one iteration always runs even when sw
            // already exceeds the budget. Because each iteration does a whole combine step or
            // adoption, it can overrun the budget.
            while (jobs.Count > 0 && (first || sw.Elapsed.TotalMilliseconds < budgetMs))
            {
                first = false;
                var j = jobs[0];
                var c = j.C;
                try
                {
                    // A job is stale if its cell left cells, was replaced by another Cell object,
                    // or now points at a different job.
                    if (!cells.TryGetValue(c.Key, out var cur) || !ReferenceEquals(cur, c) || !ReferenceEquals(c.Job, j))
                    {
                        Abandon(j);
                        continue;
                    }
                    if (!j.Combined)
                    {
                        // Each iteration does one Step; adoption waits for a later iteration after
                        // Combined is set.
                        if (Step(j)) j.Combined = true;
                        continue;
                    }
                    // -------------------------------------------------------
                    // adoption: only if the source is still exactly what was
                    // merged from and the area still wants merging
                    // -------------------------------------------------------
                    if (c.Root != null || c.Skips.Count > 0 || !MergeOn)
                    {
                        // The area gained a root, has skips, or merging is off, so the work is
                        // dropped and the cell tried again after two seconds.
                        Abandon(j);
                        foreach (var p in c.Pieces) mergedLook.Remove(p);
                        c.St.HoldUntil = UnityEngine.Time.unscaledTime + 2.0f;
                        continue;
                    }
                    if (!SourcesSame(j.Live))
                    {
                        // The reference check below keeps Abandon from running a second time if
                        // Changed has already detached this job.
                        Changed(c, SettledRules.Change.Moved);
                        if (ReferenceEquals(c.Job, j)) Abandon(j);
                        continue;
                    }
                    // The job leaves the queue before Finish. If Finish throws, the catch still
                    // destroys the made meshes and the root through Abandon, and Split resets the
                    // cell.
                    c.Job = null;
                    jobs.Remove(j);
                    // Finish activates the root and sets c.Root before Commit hides the sources,
                    // so the area is never left undrawn.
                    Finish(c, j);
                    Commit(c, j.Live, 0);
                    SpreadDone++;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(
                        $"[Net] settled builds: spread merge failed, area left as normal: {e.Message}");
                    Abandon(j);
                    try { Split(c, SettledRules.Change.Reset); }
                    catch (Exception e2) { Diag.Quiet("NetSettled:spread", e2); }
                    // After a failure the area draws normally and is not tried again for 300
                    // seconds.
                    c.St.HoldUntil = UnityEngine.Time.unscaledTime + 300f;
                }
            }
        }

        // -----------------------------------------------------------------------
        // baking
        // -----------------------------------------------------------------------

        /// <summary>
        /// LOD signature plus the LOD cell of the source's reference point.
        /// </summary>
        private static string LodKey(SettledBuilds.Src s) => s.LodSig + "|" + SettledRules.LodCellOf(s.LodRef.x, s.LodRef.z);

        /// <summary>
        /// The synchronous path steps until done. On an exception it destroys what was made and
        /// rethrows, and the cell is untouched because Finish never set c.Root.
        /// </summary>
        private static void Build(SettledBuilds.Cell c, List<SettledBuilds.Src> live, List<SettledBuilds.Src> skip)
        {
            var j = Prepare(c, live, skip);
            try { while (!Step(j)) { } }
            catch
            {
                foreach (var m in j.Made) if (m != null) Object.Destroy(m);
                if (j.Root != null) Object.Destroy(j.Root);
                throw;
            }
            Finish(c, j);
        }

        /// <summary>
        /// Creates the area's root and groups every source sub-mesh by
        /// material and renderer settings, ready for combining.
        /// </summary>
        private static SettledBuilds.Job Prepare(SettledBuilds.Cell c, List<SettledBuilds.Src> live, List<SettledBuilds.Src> skip)
        {
            // The root sits 8 units in from the cell minimum on x and z, at the mean world y (m13)
            // of all sources; for example, sources at y 10 and 14 give 12, and with no sources y
            // is 0.
            SettledRules.CellMin(c.Key, out float x0, out float z0);
            float sy = 0;
            int syn = 0;
            foreach (var s in live) { sy += s.M.m13; syn++; }
            foreach (var s in skip) { sy += s.M.m13; syn++; }

            var root = new GameObject("HF_Settled_" + c.Key.ToString("x")) { layer = 0 };
            // Inactive until Finish.
            root.SetActive(false);
            // Passing false for worldPositionStays keeps the root's local values, and the position
            // is set afterwards.
            root.transform.SetParent(Host(), false);
            root.transform.position = new Vector3(x0 + 8, syn > 0 ? sy / syn : 0, z0 + 8);
            // iw * s.M turns each source's world transform into root-local space, so the combined
            // vertices are relative to the root.
            var iw = root.transform.worldToLocalMatrix;

            var groups = new Dictionary<string, SettledBuilds.Group>();
            var glist = new List<SettledBuilds.Group>();
            // All sources are kept, live first and skip after, because Finish averages LOD
            // reference points over both.
            var all = new List<SettledBuilds.Src>(live);
            all.AddRange(skip);
            foreach (var s in all)
            {
                int n = s.Mesh.subMeshCount;
                if (n == 0) continue;
                // Sources without LOD use "-", so they never share a group with LOD sources.
                string lod = s.LodSig != 0 ? LodKey(s) : "-";
                var wc = s.M.MultiplyPoint3x4(s.Mesh.bounds.center);
                // The key also carries the world cell of the mesh bounds centre, so sources
                // falling in different cells stay in separate groups.
                long bc = SettledRules.CellOf(wc.x, wc.z);
                for (int i = 0; i < s.Mats.Length; i++)
                {
                    // Extra materials reuse the last sub-mesh; for example, three materials on two
                    // sub-meshes give indices 0, 1, 1.
                    int si = Mathf.Min(i, n - 1);
                    var mat = s.Mats[i];

                    // One group per material instance and renderer settings.
                    string key = mat.GetInstanceID().ToString() + "|"
                        + ((int)s.Shadow) + "|" + (s.Recv ? 1 : 0) + "|" + s.Layer + "|"
                        + ((int)s.LP) + "|" + ((int)s.RP) + "|" + s.RLayer + "|"
                        + ((int)s.MV) + "|" + lod + "|" + bc + "|"
                        + s.Levels + "|"
                        + (s.HasSnow ? s.Snow.ToString("0.####") : "-") + "|"
                        + (s.HasAsh ? s.Ash.ToString("0.####") : "-");
                    // The first source seen for a key becomes Proto, whose renderer settings
                    // Finish applies to every mesh of the group. Snow and ash are formatted to
                    // four decimals, so close values share a group.
                    if (!groups.TryGetValue(key, out var g))
                    {
                        g = new SettledBuilds.Group { Mat = mat, Proto = s };
                        groups[key] = g;
                        glist.Add(g);
                    }
                    g.Parts.Add(new CombineInstance { mesh = s.Mesh, subMeshIndex = si, transform = iw * s.M });
                }
            }
            return new SettledBuilds.Job { Root = root, Groups = glist, All = all };
        }

        /// <summary>
        /// One step of a merge: combines one chunk of the current group,
        /// returning true when everything is combined.
        /// </summary>
        private static bool Step(SettledBuilds.Job j)
        {
            // Gi, Ci and At track the current group, chunk and part offset between calls, so a job
            // can resume where it stopped.
            for (;;)
            {
                // The current group still has chunks, so the next n parts from offset At are
                // combined into one mesh.
                if (j.Chunks != null && j.Ci < j.Chunks.Count)
                {
                    var g = j.Groups[j.Gi];
                    int n = j.Chunks[j.Ci++];
                    chunk.Clear();
                    for (int i = 0; i < n; i++) chunk.Add(g.Parts[j.At + i]);
                    j.At += n;
                    var m = Combine(chunk);
                    g.Out.Add(m);
                    j.Made.Add(m);
                    chunk.Clear();
                    // Returns true right after the last chunk of the last group, so no extra call
                    // is needed.
                    return j.Ci >= j.Chunks.Count && j.Gi + 1 >= j.Groups.Count;
                }
                if (j.Gi + 1 >= j.Groups.Count) return true;
                j.Gi++;
                j.Ci = 0;
                j.At = 0;
                var nextg = j.Groups[j.Gi];
                // The next group is split by its part vertex counts with a cap of 65000, and the
                // loop combines its first chunk in the same call; an empty chunk list moves on to
                // the following group.
                var counts = new List<int>(nextg.Parts.Count);
                foreach (var p in nextg.Parts) counts.Add(p.mesh.vertexCount);
                j.Chunks = [.. SettledRules.Chunks(counts, 65000)];
            }
        }

        /// <summary>
        /// After the last combine: one mesh renderer per combined mesh on the
        /// area's root, the LOD structure, then the root handed over.
        /// </summary>
        private static void Finish(SettledBuilds.Cell c, SettledBuilds.Job j)
        {
            // Builds one child "m" per combined mesh. Meshes that share a LodKey go under one
            // "lod" host, and the root is activated last.
            var root = j.Root;
            var all = j.All;

            var lodBuild = new Dictionary<string, (GameObject Root, List<Renderer>[] Parts, SettledBuilds.Src Proto)>();
            foreach (var g in j.Groups)
            {
                // Every output is added to c.Meshes, so Split can destroy them later.
                c.Meshes.AddRange(g.Out);
                var s = g.Proto;
                var parent = root.transform;
                List<Renderer>[] parts = null;
                if (s.LodSig != 0)
                {
                    string key = LodKey(s);
                    if (!lodBuild.TryGetValue(key, out var b))
                    {
                        var host = new GameObject("lod") { layer = 0 };
                        host.transform.SetParent(root.transform, false);
                        // The level lists are sized by the first source's LodT length for this
                        // key.
                        var pl = new List<Renderer>[s.LodT.Length];
                        for (int i = 0; i < pl.Length; i++) pl[i] = [];
                        lodBuild[key] = b = (host, pl, s);
                    }
                    parent = b.Root.transform;
                    parts = b.Parts;
                }
                foreach (var m in g.Out)
                {
                var mo = new GameObject("m") { layer = s.Layer };
                mo.transform.SetParent(parent, false);
                mo.AddComponent<MeshFilter>().sharedMesh = m;
                var mr = mo.AddComponent<MeshRenderer>();
                mr.sharedMaterial = g.Mat;
                mr.shadowCastingMode = s.Shadow;
                mr.receiveShadows = s.Recv;
                mr.lightProbeUsage = s.LP;
                mr.reflectionProbeUsage = s.RP;
                mr.renderingLayerMask = s.RLayer;
                mr.motionVectorGenerationMode = s.MV;
                // Snow and ash were part of the group key, so one property block carries them for
                // every mesh in the group.
                if (s.HasSnow || s.HasAsh)
                {
                    var pb = new MaterialPropertyBlock();
                    if (s.HasSnow) pb.SetFloat(idSnow, s.Snow);
                    if (s.HasAsh) pb.SetFloat(idAsh, s.Ash);
                    mr.SetPropertyBlock(pb);
                }
                if (parts != null)
                    for (int i = 0; i < parts.Length && i < 30; i++)
                        if ((s.Levels & (1 << i)) != 0) parts[i].Add(mr);
                // Groups counts the merged renderers created, not the groups.
                Groups++;
                }
            }

            foreach (var b in lodBuild)
            {
                var g = b.Value.Root;
                var parts = b.Value.Parts;
                var s = b.Value.Proto;
                // the reference point is the mean of the sources' own ones
                var sum = Vector3.zero;
                int cnt = 0;
                foreach (var a in all)
                {
                    // Matches by key over all sources, live and skip alike.
                    if (a.LodSig != 0 && LodKey(a) == b.Key)
                    {
                        sum += a.LodRef;
                        cnt++;
                    }
                }
                var lod = g.AddComponent<LODGroup>();
                var lods = new LOD[parts.Length];
                for (int i = 0; i < lods.Length; i++)
                    lods[i] = new LOD(s.LodT[i], parts[i].ToArray())
                    { fadeTransitionWidth = s.LodW[i] };
                lod.fadeMode = s.Fade;
                lod.animateCrossFading = s.Anim;
                // The host sits at the root's origin, so with no matching sources the point falls
                // back to the host's own position.
                lod.localReferencePoint = g.transform.InverseTransformPoint(cnt > 0 ? sum / cnt : g.transform.position);
                lod.size = s.LodSize;
                lod.SetLODs(lods);
            }

            // Activation comes last, so the merged copy never draws half-built.
            root.SetActive(true);
            c.Root = root;
        }

        // -----------------------------------------------------------------------
        // combining
        // -----------------------------------------------------------------------

        private static Mesh Combine(List<CombineInstance> parts)
        {
            var m = new Mesh { name = "HF_Settled" };
            int vertexes = 0;
            foreach (var p in parts) vertexes += p.mesh.vertexCount;
            // A total above 65535 vertices needs 32-bit indices; for example, 40000 + 30000 =
            // 70000 switches to UInt32.
            if (vertexes > 65535)
                m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // This merges everything into one sub-mesh, applies each part's transform, and carries
            // no lightmap data.
            m.CombineMeshes(parts.ToArray(), true, true, false);
            m.RecalculateBounds();
            // Uploading with true frees the CPU copy, so the merged mesh becomes unreadable and
            // Collect will reject it.
            m.UploadMeshData(true);
            return m;
        }

        // -----------------------------------------------------------------------
        // breaking up
        // -----------------------------------------------------------------------

        /// <summary>
        /// Shows the originals again and destroys the area's merged root and
        /// meshes. Skipped pieces are marked for the next pass.
        /// </summary>
        private static void Split(SettledBuilds.Cell c, SettledRules.Change why)
        {
            // had records whether a merged root existed, so Splits counts only real teardowns.
            bool had = c.Root != null;
            if (c.Job != null) Abandon(c);
            foreach (var s in c.Live)
            {
                if (s.R != null)
                {
                    // Only renderers that this code turned off and that are still disabled are
                    // enabled again.
                    if (s.Off && !s.R.enabled) s.R.enabled = true;
                    mergedR.Remove(s.R);
                }
            }
            foreach (var p in c.Pieces) mergedLook.Remove(p);
            c.Live.Clear();
            c.LiveMerged = false;
            if (c.Root != null)
            {
                // Deactivating first hides the root at once, because Object.Destroy takes effect
                // only at the end of the frame.
                c.Root.SetActive(false);
                Object.Destroy(c.Root);
                c.Root = null;
            }
            foreach (var m in c.Meshes)
                if (m != null) Object.Destroy(m);
            c.Meshes.Clear();
            c.St.Merged = false;
            if (had) Splits++;
            // When skips are present, the cell and the global anyDirty flag are marked so the next
            // pass rebuilds them.
            if (c.Skips.Count > 0)
            {
                c.SkipDirty = true;
                anyDirty = true;
            }
        }

        /// <summary>
        /// Put every merged area back to normal drawing and drop all state.
        /// </summary>
        internal static void ClearAll(string why)
        {
            int n = 0;
            // Works over a snapshot of the values, and n counts only cells that had a merged root.
            foreach (var c in new List<SettledBuilds.Cell>(cells.Values))
            {
                if (c.Root != null) n++;
                Split(c, SettledRules.Change.Reset);
            }
            SkipClearAll();
            RemoteClearAll();
            // Works over a copy, because Abandon removes each job from jobs.
            foreach (var j in new List<SettledBuilds.Job>(jobs)) Abandon(j);
            jobs.Clear();
            cells.Clear();
            pieceCell.Clear();
            mergedLook.Clear();
            mergedR.Clear();
            ready.Clear();
            queued.Clear();
            prefabOk.Clear();
            skipPrefab.Clear();
            settledCells.Clear();
            wokenVisit.Clear();
            wasMerge = wasSkip = false;
            if (n > 0) Plugin.Log.LogInfo($"[Net] settled builds: {n} merged area(s) back to normal drawing ({why})");
        }

        // -----------------------------------------------------------------------
        // helpers
        // -----------------------------------------------------------------------

        // Building near here right now.
        private static bool BuildNear(Vector3 p, float extra)
        {
            var p0 = Player.m_localPlayer;
            // Applies only while the local player is in place mode; the distance is full 3D,
            // checked against SetWakeBuild plus extra using squared values.
            if (p0 == null || !p0.InPlaceMode()) return false;
            float r = NetModule.SetWakeBuild.Value + extra;
            return (p0.transform.position - p).sqrMagnitude <= r * r;
        }

        private static Vector3 Centre(SettledBuilds.Cell c)
        {
            SettledRules.CellMin(c.Key, out float x0, out float z0);
            var p = Player.m_localPlayer;
            // The centre takes the player's height, or 0 with no player, so it has no height of
            // its own.
            return new Vector3(x0 + 8, p != null ? p.transform.position.y : 0, z0 + 8);
        }

        /// <summary>
        /// Whether a settled cell's centre lies within r plus a fixed reach
        /// of p, measured in XZ.
        /// </summary>
        private static bool Near(SettledBuilds.Cell c, Vector3 p, float r)
        {
            var m = Centre(c);
            // Setting y equal to p's height makes the comparison XZ only, with the fixed reach
            // added to r.
            m.y = p.y;
            float reach = r + 11.36f;
            return (m - p).sqrMagnitude <= reach * reach;
        }

        /// <summary>
        /// A rough weighting: 2 per piece and per skip, 1000 per location.
        /// </summary>
        private static int PartsGuess(SettledBuilds.Cell c)
            => c.Pieces.Count * 2 + c.Locs.Count * 1000 + c.Skips.Count * 2;
    }
}
