/*
 * Gives admins a world cleanup that first scans every stored network object and then, only on
 * request, deletes the leftovers it found. A command comes from the console or a routed RPC, and
 * the server checks it in CleanRequest. It then runs as a scan or delete phase that CleanTick
 * advances across frames in slices of about 3 ms. Both phases share static state: a snapshot or
 * delete list, a cursor index, per-category ID lists and the scan code. A delete needs a finished,
 * unexpired scan and uses up its code, so the order is always scan, then delete, then a fresh
 * scan.
 */
using System.Collections.Generic;
using System.Text;
using Ixrilio.Core;
using UnityEngine;
namespace Ixrilio.Modules;

public partial class NetModule : Module
{
    // Scan, then delete. Scanning only counts what is wrong. Deleting always
    // includes a two-step confirmation (the scan code plus which kinds), the world is saved and copied
    // first with the sizes read back, and everything near a player is kept.

    // ---------------- command entry (server decides from the INVOKER's
    // view, never trusts the request by itself) ------------------------

    private static void CleanRequest(long sender, string cmd, string arg)
    {
        // Only the server acts on a request; on a client this returns silently, because the client
        // side just forwards requests over RPC.
        var server = ZNet.instance;
        if (!server || !server.IsServer()) return;
        cmd = (cmd ?? "").Trim().ToLowerInvariant();

        // The gates run in this order so the reply names the first reason for refusal, and a
        // non-admin attempt is also logged with the sender's name.
        if (!on) { Reply(sender, "world cleanup: Netcode is off on this server"); return; }
        if (CleanOn == null || !CleanOn.Value) { Reply(sender, "world cleanup: the tool is off on this server (F7 > Admin > Net > WorldCleanup)"); return; }
        if (!Util.SenderIsAdmin(sender)) { Reply(sender, "world cleanup: admins only"); Plugin.Log.LogInfo($"[Net] world cleanup: refused '{cmd}' from non-admin {OwnerName(sender)}"); return; }
        // Both the scan and the delete depend on reading the game's object dictionary, so an
        // unreadable member refuses every subcommand up front, including status.
        if (CleanObjs() == null) { Reply(sender, "world cleanup: the game's object list could not be read in this game version; nothing done"); return; }

        switch (cmd)
        {
            case "scan":
                // Only one phase may run at a time, because a scan and a delete share the cursor
                // and the collections.
                if (clPhase != CleanPhase.Idle)
                {
                    Reply(sender, "world cleanup: busy (" + clPhase.ToString().ToLowerInvariant() + " running, " + CleanProgress() + ")");
                    return;
                }
                CleanStartScan(sender);
                return;
            case "status":
                // Age is measured with unscaled time, so pausing or time scaling does not stretch
                // the code's lifetime; clScanDone below zero means no finished scan.
                Reply(sender, "world cleanup: " + (clPhase == CleanPhase.Idle
                    ? clScanDone >= 0f ? $"idle; last scan {UnityEngine.Time.unscaledTime - clScanDone:0} s ago, code {clCode}" : "idle; no scan yet"
                    : clPhase.ToString().ToLowerInvariant() + " running, " + CleanProgress())
                    + (CleanDelete.Value ? "; deleting allowed" : "; report only (WorldCleanupAllowDelete off)"));
                return;
            case "delete":
                {
                    // Everything but the last word is the kind list and the last word is the code.
                    // For example "unknown broken AB12" gives typed "AB12" and kinds
                    // "unknown,broken". A single word is parsed as kinds only and leaves typed
                    // null, which MayDelete then has to refuse.
                    var f = (arg ?? "").Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                    var typed = f.Length >= 2 ? f[^1] : null;
                    CleanupRules.ParseCats(f.Length >= 2 ? string.Join(",", System.Linq.Enumerable.Take(f, f.Length - 1)) : arg, out var asked, out var catErr);
                    // IsAdmin is passed as true because the admin check has already returned
                    // above. ScanAge is float.MaxValue when no scan has finished, so any age limit
                    // fails.
                    var refusal = CleanupRules.MayDelete(new CleanupRules.DelIn
                    {
                        ToolOn = CleanOn.Value, DeleteOn = CleanDelete.Value, IsAdmin = true,
                        HaveScan = clScanDone >= 0f && clCode != null, Busy = clPhase != CleanPhase.Idle,
                        LocalFiles = ZNet.World != null && ZNet.World.m_fileSource == FileHelpers.FileSource.Local,
                        ScanAge = clScanDone < 0f ? float.MaxValue : UnityEngine.Time.unscaledTime - clScanDone,
                        Code = clCode, Typed = typed, Asked = asked
                    });
                    // A kind-parsing error takes priority over any refusal from MayDelete, so the
                    // admin sees what was wrong with the kinds they typed.
                    if (catErr != null) refusal = catErr;
                    if (refusal != null) { Reply(sender, "world cleanup: nothing deleted: " + refusal); return; }
                    CleanStartDelete(sender, asked);
                    return;
                }
            default:
                Reply(sender, "hf_cleanup scan | hf_cleanup status | hf_cleanup delete unknown,broken,items CODE");
                return;
        }
    }

    /// <summary>
    /// Shows "index/total" for the list the current phase walks, or an empty string when that list
    /// is gone.
    /// </summary>
    private static string CleanProgress() => clPhase == CleanPhase.Scan && clSnap != null ? $"{clIdx}/{clSnap.Count}"
        : clPhase == CleanPhase.Delete && clDel != null ? $"{clIdx}/{clDel.Count}" : "";

    // ---------------- scan ------------------

    private static void CleanStartScan(long sender)
    {
        // The values are copied into a list so the scan can run over many frames while the live
        // dictionary keeps changing; entries that are not ZDOs are dropped.
        var o = CleanObjs().GetValue(ZDOMan.instance) as System.Collections.IDictionary;
        if (o == null) { Reply(sender, "world cleanup: the object list could not be read; nothing done"); return; }
        clSnap = new List<ZDO>(o.Count);
        foreach (var e in o.Values) if (e is ZDO z) clSnap.Add(z);
        clIdx = 0;
        clBy = sender;
        clStarted = UnityEngine.Time.unscaledTime;
        clScanId = System.DateTime.UtcNow.Ticks;
        // Every result from the previous scan is cleared, and clCode and clScanDone are reset, so
        // a delete cannot use a code from an older scan while this one runs.
        clByPrefab.Clear(); clByZone.Clear(); clPieceCells.Clear();
        clItemCand.Clear(); clFound.Clear(); clUnknown.Clear(); clKind.Clear();
        clTotal = 0; clNonPersistent = 0; clCode = null; clScanDone = -1f;
        clPhase = CleanPhase.Scan;
        Plugin.Log.LogInfo($"[Net] world cleanup: scan of {clSnap.Count} objects started by {OwnerName(sender)} (report only)");
        Reply(sender, $"world cleanup: scanning {clSnap.Count} objects (a few seconds; the game keeps running). Nothing is changed.");
    }

    /// <summary>
    /// Runs once per update. If the server or ZDOMan goes away mid-phase the state is reset, and
    /// the stopwatch restarts so each call gets its own time budget.
    /// </summary>
    private static void CleanTick()
    {
        if (clPhase == CleanPhase.Idle) return;
        var z = ZNet.instance;
        if (!z || !z.IsServer() || ZDOMan.instance == null) { CleanReset(); return; }
        clSw.Restart();
        try
        {
            if (clPhase == CleanPhase.Scan) CleanScanStep();
            else CleanDeleteStep();
        }
        catch (System.Exception ex)
        {
            // An exception ends the phase. A delete still reports and writes its log with the
            // counts so far, while a scan only tells the invoker. The phase is then forced back to
            // Idle.
            Plugin.Log.LogWarning($"[Net] world cleanup stopped: {ex.Message}");
            if (clPhase == CleanPhase.Delete) CleanFinishDelete("stopped by an error: " + ex.Message);
            else Reply(clBy, "world cleanup: scan stopped by an error: " + ex.Message);
            clPhase = CleanPhase.Idle;
        }
    }

    /// <summary>
    /// Walks the snapshot from clIdx and returns when the budget runs out, so the next tick resumes
    /// at the same index.
    /// </summary>
    private static void CleanScanStep()
    {
        while (clIdx < clSnap.Count)
        {
            // The clock is read only once every 1024 objects (when the low 10 bits of the index
            // are zero), which keeps timing cost low. A slice can therefore run past 3 ms by up to
            // 1023 objects.
            if ((clIdx & 0x3FF) == 0 && clSw.Elapsed.TotalMilliseconds > 3) return;
            var z = clSnap[clIdx];
            if (z != null)
            {
                clTotal++;
                // Objects that are not persistent are counted only in the total, and are left out
                // of every category and statistic.
                if (!z.Persistent) { clNonPersistent++; clIdx++; continue; }
                var prefab = z.GetPrefab();
                var p = z.GetPosition();
                clByPrefab.TryGetValue(prefab, out var c);
                clByPrefab[prefab] = c + 1;
                if (!float.IsNaN(p.x) && !float.IsNaN(p.z))
                {
                    // Packs a 64 m cell index into one long: X index in the high 32 bits, Z index
                    // in the low 32 bits. Cells are centred on multiples of 64. For example x=100
                    // gives floor(132/64)=2, and z=-40 gives floor(-8/64)=-1, stored as
                    // 0xFFFFFFFF. The report decodes this back to (128,-64).
                    var zk = (long)UnityEngine.Mathf.FloorToInt((p.x + 32f) / 64f) << 32 | (uint)UnityEngine.Mathf.FloorToInt((p.z + 32f) / 64f);
                    clByZone.TryGetValue(zk, out var zc);
                    clByZone[zk] = zc + 1;
                }
                (bool Known, bool IsItem, bool IsPiece) kind = prefab == 0 ? (false, false, false) : CleanKind(prefab);
                // Records the cells that contain building pieces below height 1000, and later
                // tests item nearness against them.
                if (kind.IsPiece && p.y < 1000f) clPieceCells.Add(CleanupRules.Cell(p.x, p.z));
                // Nearness to buildings is not known until every piece has been seen. So items are
                // not judged here: candidates are collected below and tested against the piece
                // cells after the loop.
                var cls = CleanupRules.Classify(new CleanupRules.ZIn
                {
                    Prefab = prefab, Known = kind.Known, IsItem = kind.IsItem, IsPiece = kind.IsPiece,
                    X = p.x, Y = p.y, Z = p.z, NearBuild = true, AgeSec = 0
                });
                if (cls == CleanupRules.Cat.Unknown)
                {
                    clUnknown.TryGetValue(prefab, out var e);
                    // Keeps a per-kind count of unknown objects, with the position of the first
                    // one seen as an example for the report.
                    clUnknown[prefab] = (e.Count + 1, e.Count == 0 ? p : e.Where);
                }
                if (cls != CleanupRules.Cat.None) Found(cls, z.m_uid);
                else if (kind.IsItem && !kind.IsPiece && p.y < 1000f && !z.GetBool(HashPlaced, false)
                    && ItemAge(z) >= 3600) clItemCand.Add((z.m_uid, p, prefab));   // age is the one scan-time fact that cannot be re-read at delete time
            }
            clIdx++;
        }
        // Runs once, after the whole snapshot, when clPieceCells is complete; only candidates away
        // from any building become Items.
        foreach (var cand in clItemCand)
            if (!CleanupRules.NearBuild(clPieceCells, cand.Pos.x, cand.Pos.z)) Found(CleanupRules.Cat.Items, cand.Id);
        // Dropping the snapshot frees the object references. Setting clScanDone is what makes a
        // delete possible from now on.
        clSnap = null;
        clPhase = CleanPhase.Idle;
        clScanDone = UnityEngine.Time.unscaledTime;
        var un = Count(CleanupRules.Cat.Unknown);
        var br = Count(CleanupRules.Cat.Broken);
        var it = Count(CleanupRules.Cat.Items);
        // The confirm code is derived from this scan's ID and its counts, so a code typed for
        // another scan should not match.
        clCode = CleanupRules.Code(clScanId, un, br, it, clTotal);
        var report = CleanReport(un, br, it);
        string file = null;
        try
        {
            System.IO.Directory.CreateDirectory(CleanDir());
            file = System.IO.Path.Combine(CleanDir(), Safe(ZNet.World?.m_name) + "-scan-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            System.IO.File.WriteAllText(file, report);
        }
        catch (System.Exception ex) { file = null; Plugin.Log.LogWarning("[Net] world cleanup: report file not written: " + ex.Message); }
        foreach (var line in report.Split('\n')) Plugin.Log.LogInfo("[Net] " + line);
        Reply(clBy, report + (file != null ? "\nreport saved on the server: " + file : ""));
    }

    private static void Found(CleanupRules.Cat c, ZDOID id)
    {
        if (!clFound.TryGetValue(c, out var l)) clFound[c] = l = new List<ZDOID>();
        l.Add(id);
    }

    private static int Count(CleanupRules.Cat c) => clFound.TryGetValue(c, out var l) ? l.Count : 0;

    /// <summary>
    /// Resolves a prefab hash to its prefab name through the scene, or falls back to "unknown#"
    /// plus the hash when the scene or the prefab is missing.
    /// </summary>
    private static string KindName(int hash)
    {
        try
        {
            var go = ZNetScene.instance ? ZNetScene.instance.GetPrefab(hash) : null;
            if (go) return go.name;
        }
        catch (System.Exception ex) { Diag.Quiet("NetCleanup:215", ex); }
        return "unknown#" + hash;
    }

    private static string CleanReport(int un, int br, int it)
    {
        var s = new StringBuilder();
        s.AppendLine($"world cleanup scan ({ZNet.World?.m_name}): {clTotal} objects ({clTotal - clNonPersistent} saved), {clByPrefab.Count} kinds, {clByZone.Count} zones with objects, {UnityEngine.Time.unscaledTime - clStarted:0.0} s");
        s.AppendLine("most common kinds: " + string.Join(", ",
            System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(clByPrefab, x => x.Value), 15), x => $"{KindName(x.Key)} {x.Value}")));
        s.AppendLine("busiest zones (64 m): " + string.Join(", ",
            System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(clByZone, x => x.Value), 8),
                x => $"({(int)(x.Key >> 32) * 64},{(int)(uint)(x.Key & 0xFFFFFFFF) * 64}) {x.Value}")));
        s.AppendLine("LEFTOVERS (only these can ever be deleted, and only with hf_cleanup delete):");
        s.AppendLine($"  unknown: {un} object(s) of {clUnknown.Count} kind(s) that no longer exist (removed mods; vanilla deletes these itself when a player comes near)"
            + (clUnknown.Count > 0 ? ": " + string.Join(", ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(clUnknown, x => x.Value.Count), 10), x => $"#{x.Key} ×{x.Value.Count} e.g. at ({x.Value.Where.x:0},{x.Value.Where.z:0})")) : ""));
        s.AppendLine($"  broken: {br} object(s) with no kind or an impossible position");
        clFound.TryGetValue(CleanupRules.Cat.Items, out var itemsL);
        // Item counts per kind are rebuilt by taking the candidates whose ID ended up in the Items
        // list, because the found lists store only IDs and not prefabs.
        var itemsSet = new HashSet<ZDOID>(itemsL ?? new List<ZDOID>());
        var itemByKind = new Dictionary<int, int>();
        foreach (var c in clItemCand) if (itemsSet.Contains(c.Id)) { itemByKind.TryGetValue(c.Prefab, out var n2); itemByKind[c.Prefab] = n2 + 1; }
        s.AppendLine($"  items: {it} item(s) dropped over an hour ago lying more than 48 m from any building, outside dungeons (vanilla removes these itself once a player is near)"
            + (itemByKind.Count > 0 ? ": " + string.Join(", ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(itemByKind, x => x.Value), 10), x => $"{KindName(x.Key)} {x.Value}")) : ""));
        s.AppendLine($"  old ground items near buildings (kept, never deleted): {clItemCand.Count - it}");
        // The closing line depends on whether deleting is enabled. The full delete command with
        // the code is shown only when WorldCleanupAllowDelete is on.
        if (un + br + it == 0) s.Append("nothing to clean up.");
        else if (!CleanDelete.Value) s.Append("report only: deleting is off on this server (WorldCleanupAllowDelete). Confirm code of this scan: " + clCode);
        else s.Append("to delete (world is saved and backed up first, checked): hf_cleanup delete unknown,broken,items " + clCode + "   (name only the kinds you want; code valid 10 minutes, once)");
        return s.ToString();
    }

    // ---------------- delete ------------------

    private static void CleanStartDelete(long sender, CleanupRules.Cat cats)
    {
        var zn = ZNet.instance;
        var w = ZNet.World;
        var who = OwnerName(sender);
        // The cutoff is moved back 2 s so that a save landing in the same instant, or files with
        // coarse timestamps, still count as written by this save.
        System.DateTime since = System.DateTime.UtcNow.AddSeconds(-2);
        System.Collections.Generic.List<string> pathsBefore;
        // Save paths are read before saving, because the same paths are used both to check the
        // save and to copy the backup.
        try { pathsBefore = w.GetSavePaths(); }
        catch (System.Exception ex) { Reply(sender, "world cleanup: nothing deleted: save paths unknown (" + ex.Message + ")"); return; }
        try
        {
            // A save that is already running is not stacked. Any save error or refusal returns
            // before anything is deleted.
            if (zn.IsSaving()) { Reply(sender, "world cleanup: nothing deleted: a save is running; try again in a moment"); return; }
            zn.Save(true, false, false);
        }
        catch (System.Exception ex) { Reply(sender, "world cleanup: nothing deleted: the save failed (" + ex.Message + ")"); return; }
        // Deleting goes ahead only if the save really reached disk and the backup copied with
        // matching sizes, so a checked backup always exists before objects are removed.
        if (!CleanupRules.SavedSince(pathsBefore, since)) { Reply(sender, "world cleanup: nothing deleted: the world save did not write (saving is blocked or skipped here)"); return; }
        var stamp = System.DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var backup = System.IO.Path.Combine(CleanDir(), "backup-" + Safe(w.m_name) + "-" + stamp);
        if (!CleanupRules.Backup(pathsBefore, backup, out var bytes, out var bfiles, out var berr))
        { Reply(sender, "world cleanup: nothing deleted: " + berr); Plugin.Log.LogWarning("[Net] world cleanup: backup failed, nothing deleted: " + berr); return; }

        clDel = new List<ZDOID>();
        // Categories are bit flags, so one delete can take any mix. For example "unknown,items"
        // gathers both lists and skips Broken.
        foreach (var kv in clFound) if ((cats & kv.Key) != 0) clDel.AddRange(kv.Value);
        clDelCats = cats;
        clIdx = 0; clBy = sender; clDeleted = clGone = clChanged = clNearPlayer = 0;
        clDelByPrefab.Clear();
        clDelLogPath = System.IO.Path.Combine(CleanDir(), Safe(w.m_name) + "-delete-" + stamp + ".txt");
        clDelLog = new StringBuilder();
        clDelLog.AppendLine($"Ixrilio world cleanup delete, world {w.m_name}, by {who}, {System.DateTime.Now:yyyy-MM-dd HH:mm:ss} (server local time), kinds {cats}, scan code {clCode}");
        clDelLog.AppendLine($"backup: {backup} ({bfiles} files, {CleanupRules.Size(bytes)}, sizes checked). To undo: stop the server and copy the backup back over the world files.");
        clDelLog.AppendLine("deleted (zdo id, kind hash, position):");
        clPhase = CleanPhase.Delete;
        // Setting this to zero makes the first delete step read player positions straight away.
        clNextPlayers = 0f;
        Plugin.Log.LogInfo($"[Net] world cleanup: {who} deletes {clDel.Count} object(s) ({cats}); backup {backup} ({bfiles} files, {CleanupRules.Size(bytes)}) checked");
        Reply(sender, $"world cleanup: world saved and backed up to {backup} ({bfiles} files, {CleanupRules.Size(bytes)}, checked). Deleting up to {clDel.Count} object(s) ({cats}); each is checked again first and nothing within {200f:0} m of a player is touched.");
        clDelCode = clCode;
        // Clearing the code and scan time makes a code usable once; clDelCode keeps it for the
        // duration of this delete.
        clCode = null;       // a second delete needs a new scan
        clScanDone = -1f;
    }

    private static void CleanDeleteStep()
    {
        var zd = ZDOMan.instance;
        var zn = ZNet.instance;
        var now = UnityEngine.Time.unscaledTime;
        // player positions, refreshed every second
        if (now >= clNextPlayers)
        {
            clNextPlayers = now + 1f;
            clPlayers.Clear();
            foreach (var p in zn.GetPeers())
                if (p != null) clPlayers.Add(p.GetRefPos());
            if (Player.m_localPlayer) clPlayers.Add(Player.m_localPlayer.transform.position);
        }
        // The keep radius is compared squared on the ground plane (X and Z only), so height is
        // ignored: 200 m gives 40000.
        float keepR2 = 200f * 200f;
        int ops = 0;
        while (clIdx < clDel.Count)
        {
        // The time check comes every 128 objects here. ops is local, so each slice always handles
        // at least 127 objects before it can stop.
        if ((++ops & 0x7F) == 0 && clSw.Elapsed.TotalMilliseconds > 3) return;
        var id = clDel[clIdx];
        var z = zd.GetZDO(id);
        // An object removed since the scan, for example by the game itself, is counted as gone and
        // not as an error.
        if (z == null) { clGone++; clIdx++; continue; }
        var prefab = z.GetPrefab();
        var p = z.GetPosition();
        (bool Known, bool IsItem, bool IsPiece) kind = prefab == 0 ? (false, false, false) : CleanKind(prefab);
        bool near = false;
        foreach (var pp in clPlayers)
        {
            float dx = pp.x - p.x, dz = pp.z - p.z;
            if (dx * dx + dz * dz <= keepR2) { near = true; break; }
        }
        if (near) { clNearPlayer++; clIdx++; continue; }
        // Each object is classified again with current facts: real nearness to buildings from the
        // scan's piece cells, current item age and the placed flag. An object that changed since
        // the scan is not deleted on stale data.
        var cls = CleanupRules.Classify(new CleanupRules.ZIn
        {
            Prefab = prefab, Known = kind.Known, IsItem = kind.IsItem, IsPiece = kind.IsPiece,
            X = p.x, Y = p.y, Z = p.z,
            NearBuild = kind.IsItem && CleanupRules.NearBuild(clPieceCells, p.x, p.z),
            AgeSec = kind.IsItem ? ItemAge(z) : 0,
            Placed = kind.IsItem && z.GetBool(HashPlaced, false)
        });
        // Anything that no longer falls into one of the chosen kinds is kept and counted as
        // changed.
        if (cls == CleanupRules.Cat.None || (cls & clDelCats) == 0) { clChanged++; clIdx++; continue; }
        // The server's session takes ownership of the object before it destroys it.
        z.SetOwner(ZDOMan.GetSessionID());
        zd.DestroyZDO(z);
        clDeleted++;
        clDelByPrefab.TryGetValue(prefab, out var c);
        clDelByPrefab[prefab] = c + 1;
        // Each deletion is logged with its ID, kind hash, position and category, so the log can be
        // compared with the backup.
        clDelLog.AppendLine($"{id} {prefab} ({p.x:0.0},{p.y:0.0},{p.z:0.0}) {cls}");
        clIdx++;
        }
        CleanFinishDelete(null);
    }

    /// <summary>
    /// Ends a delete, whether complete or stopped. stopped holds the error text, or null when the
    /// list was finished. Idle is set first, so a failure while reporting cannot leave the phase
    /// running.
    /// </summary>
    private static void CleanFinishDelete(string stopped)
    {
        clPhase = CleanPhase.Idle;
        var report = $"world cleanup: deleted {clDeleted} object(s){(stopped != null ? " before it " + stopped : "")}; kept {clNearPlayer} near a player, {clChanged} no longer matching, {clGone} already gone. "
            + (clDelByPrefab.Count > 0 ? "Deleted: " + string.Join(", ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(clDelByPrefab, x => x.Value), 10), x => $"{KindName(x.Key)} {x.Value}")) + ". " : "")
            + "The world saves normally from here (vanilla save); the backup stays until you remove it.";
        try
        {
            clDelLog?.AppendLine(report);
            // A failed log write is turned into an exception, so the log path is added to the
            // reply only when the file was written.
            if (clDelLogPath != null && !TradeFiles.Write(clDelLogPath, clDelLog.ToString(), out var logErr))
                throw new System.IO.IOException(logErr);
            report += "\ndelete log: " + clDelLogPath;
        }
        catch (System.Exception ex) { Plugin.Log.LogWarning("[Net] world cleanup: delete log not written: " + ex.Message); }
        Plugin.Log.LogInfo("[Net] " + report.Replace('\n', ' '));
        Reply(clBy, report);
        // Releasing the list and the log frees memory; the counters stay until the next delete
        // resets them.
        clDel = null;
        clDelLog = null;
    }

    /// <summary>
    /// Console entry point. args[0] is the command name itself, args[1] the subcommand, and the
    /// rest is joined back with spaces as the argument.
    /// </summary>
    private static void CleanCommand(string[] args)
    {
        var z = ZNet.instance;
        if (!z || ZRoutedRpc.instance == null) { Out("hf_cleanup: join or host a world first"); return; }
        var sub = args.Length > 1 ? args[1] : "";
        var arg = args.Length > 2 ? string.Join(" ", System.Linq.Enumerable.Skip(args, 2)) : "";
        if (sub.Length == 0) { Out("hf_cleanup scan (report only) | hf_cleanup status | hf_cleanup delete unknown,broken,items CODE (admins; off unless WorldCleanupAllowDelete is on; saves and backs up first)"); return; }
        // On the server or host the request is handled directly under its own session ID, and it
        // still goes through the same admin and setting checks.
        if (z.IsServer()) { CleanRequest(ZDOMan.GetSessionID(), sub, arg); return; }
        var peer = z.GetServerPeer();
        if (peer == null) { Out("hf_cleanup: not connected"); return; }
        // Clients only forward the request; the server replies through Reply once it has decided.
        ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcClean, sub, arg);
        Out("hf_cleanup: sent to the server");
    }

    private static void CleanRegister(ZRoutedRpc rpc)
    {
        // The handler is wrapped so that an exception from one request is only logged and does not
        // leave the routed RPC call.
        rpc.Register<string, string>(RpcClean, (s, c, a) => { try { CleanRequest(s, c, a); } catch (System.Exception ex) { Plugin.Log.LogWarning("[Net] world cleanup request: " + ex.Message); } });
    }

    /// <summary>
    /// One-line status for display: off, report only, or deleting allowed, plus the running phase
    /// and its progress.
    /// </summary>
    internal static string CleanLine() => "world cleanup: "
        + (CleanOn == null || !CleanOn.Value ? "off" : (CleanDelete.Value ? "on, deleting allowed (admin + code + backup)" : "on, report only"))
        + (clPhase != CleanPhase.Idle ? ", " + clPhase.ToString().ToLowerInvariant() + " " + CleanProgress() : "");

    /// <summary>
    /// Painting needs the setting, the paint buffer and the memory module's paint support together.
    /// </summary>
    private static bool PaintOn => FarPaint != null && FarPaint.Value && hmPaint != null && FarTerraMemory.PaintAvailable;

    internal static bool FarReady => hmHeights != null && FarTerraMemory.Available;
    private static bool Dedicated => ZNet.instance != null && ZNet.instance.IsDedicated();
    /// <summary>
    /// Far edits need Netcode on, their own setting, ready height data, and a process that is not a
    /// dedicated server.
    /// </summary>
    private static bool FeOn => on && FarEdits != null && FarEdits.Value && FarReady && !Dedicated;
}
