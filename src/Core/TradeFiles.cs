using System;
using System.IO;

namespace Ixrilio.Core;

/// <summary>The ledger's file safety: atomic writes, a load that never throws and parks an
/// unreadable file as .broken, one-time migration, and an append-only audit log.</summary>
public static class TradeFiles
{
    /// <summary>Fresh: nothing on disk and nothing beside it (a missing file with a .bak or a
    /// .broken is not a first run). Loaded: the parser accepted it. Broken: everything else; only
    /// Fresh and Loaded hand back a value, and an unreadable original is parked for an
    /// admin.</summary>
    public enum LoadState { Fresh, Loaded, Broken }

    /// <summary>One load, one answer RECORD: the state, the fresh-or-parsed value (null when
    /// Broken), a note naming the problem, and where a broken original was parked.</summary>
    public class LoadResult<T> where T : class
    {
        public LoadState State;
        public T Value;
        public string Note = "";
        public string BrokenCopy = "";
    }

    /// <summary>The strict parser contract: the file's complete content in, and a value or the
    /// reason it was rejected out.</summary>
    public delegate bool Parser<T>(string text, out T value, out string error);

    /// <summary>Tmp + flush + Replace with .bak, so a crash or full disk can only lose this save,
    /// never the previous one. Returns false with the error text.</summary>
    public static bool Write(string path, string text, out string error)
    {
        error = null;
        try
        {
            // A path with no directory part yields "", which makes CreateDirectory throw; that is
            // reported as false.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            {
                // UTF-8 without a byte-order mark. FileMode.Create overwrites any leftover .tmp.
                var bytes = new System.Text.UTF8Encoding(false).GetBytes(text);
                fs.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the rename makes them the live file.
                fs.Flush(true);
            }
            // The first save has no file to back up, so a plain move is used.
            if (File.Exists(path))
                File.Replace(tmp, path, path + ".bak");
            else
                File.Move(tmp, path);
            return true;
        }
        catch (Exception e) { error = e.Message; return false; }
    }

    /// <summary>The whole load decision, file primitives only. A missing file is only a first run
    /// when neither a '.broken' copy nor a '.bak' lies beside it. A file that fails to load or
    /// parse is moved aside (.broken, or a timestamped name if that exists) and the parked path
    /// is recorded.</summary>
    public static LoadResult<T> Load<T>(string path, Parser<T> parse, Func<T> fresh) where T : class
    {
        var r = new LoadResult<T>();
        try
        {
            if (!File.Exists(path))
            {
                string dir = Path.GetDirectoryName(path), name = Path.GetFileName(path);
                // The wildcard also matches timestamped .broken copies. This check runs before the
                // .bak check, so its note wins.
                if (Directory.Exists(dir) && Directory.GetFiles(dir, name + ".broken*").Length > 0)
                {
                    r.State = LoadState.Broken;
                    r.Note = name + " is missing and a .broken copy exists " +
                        "(an admin has not dealt with it yet; remove or rename the .broken file once the ledger is fixed)";
                    return r;
                }
                if (File.Exists(path + ".bak"))
                {
                    r.State = LoadState.Broken;
                    r.Note = Path.GetFileName(path) + " is missing but " + Path.GetFileName(path) + ".bak exists " +
                        "(someone removed or lost the file)";
                    return r;
                }
                r.State = LoadState.Fresh;
                // fresh() is called only on a genuine first run.
                r.Value = fresh();
                return r;
            }
            // A read error falls to the catch below and ends Broken, with parking still attempted.
            string text = File.ReadAllText(path, System.Text.Encoding.UTF8);
            if (parse(text, out var parsed, out var err))
            {
                r.State = LoadState.Loaded;
                r.Value = parsed;
                return r;
            }
            r.State = LoadState.Broken;
            r.Note = "unreadable: " + err;
        }
        catch (Exception e) { r.State = LoadState.Broken; r.Note = "load failed: " + e.Message; }

        // Park the unreadable original.
        try
        {
            // Reached only on Broken; the value stays null.
            if (File.Exists(path))
            {
                string dst = path + ".broken";
                // The timestamp has one-second resolution. A further clash makes Move throw, which
                // is noted rather than thrown.
                if (File.Exists(dst)) dst = path + ".broken-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                File.Move(path, dst);
                r.BrokenCopy = dst;
            }
        }
        catch (Exception e) { r.Note += " (could not rename to .broken: " + e.Message + ")"; }
        return r;
    }

    /// <summary>Move a legacy file to its new home once, copy-then-rename so either path is
    /// always intact, and leave the old one as '.migrated'. On failure the old file is untouched
    /// and the caller can read it from its path.</summary>
    public static bool Migrate(string oldPath, string newPath, out string note)
    {
        note = "";
        try
        {
            // An existing new file is never overwritten. Nothing to migrate counts as success.
            if (File.Exists(newPath) || !File.Exists(oldPath)) return true;
            Directory.CreateDirectory(Path.GetDirectoryName(newPath));
            string tmp = newPath + ".tmp";
            File.Copy(oldPath, tmp, true);
            // Only the length is compared, not the content.
            if (new FileInfo(tmp).Length != new FileInfo(oldPath).Length)
            {
                note = "copy size mismatch";
                return false;
            }
            File.Move(tmp, newPath);
            // If this rename fails, the new file already exists, so the next call returns true
            // early and the old file stays in place.
            File.Move(oldPath, oldPath + ".migrated");
            note = "moved " + oldPath + " -> " + newPath;
            return true;
        }
        catch (Exception e) { note = "migration failed: " + e.Message; return false; }
    }

    /// <summary>Append one audit line. An I/O error here is swallowed. Rotates to .1 past 5MiB so
    /// the trail cannot grow without bound; UTC throughout.</summary>
    public static void Audit(string path, string line)
    {
        try
        {
            if (path == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var fi = new FileInfo(path);
            // Rotation happens before the append, so the live file can pass 5 MiB by one line.
            // Only one older generation is kept.
            if (fi.Exists && fi.Length > 5L * 1024 * 1024)
            {
                string old = path + ".1";
                if (File.Exists(old)) File.Delete(old);
                File.Move(path, old);
            }
            // Newlines are flattened so each call adds exactly one line.
            File.AppendAllText(path,
                DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z' ") +
                    (line ?? "").Replace('\n', ' ').Replace('\r', ' ') + "\n",
                System.Text.Encoding.UTF8);
        } catch (Exception e) { Diag.Quiet("TradeFiles:88", e); }
    }
}
