/*
 * Keeps, per player id, the host it was first bound to and the last name given, and turns that map
 * into tab-separated text with a header line and back. Bind is where the two dictionaries are
 * filled together, and TryParse rebuilds them from the output of Serialize.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ixrilio.Core
{
    public class TradeIdentities
    {
        public readonly Dictionary<long, string> Host = new Dictionary<long, string>();
        public readonly Dictionary<long, string> Name = new Dictionary<long, string>();

        public enum Result { Bound, New, Mismatch }

        public Result Bind(long playerId, string host, string name)
        {
            // A zero id or an empty host is never stored and reports Mismatch.
            if (playerId == 0 || string.IsNullOrEmpty(host)) return Result.Mismatch;
            if (Host.TryGetValue(playerId, out var seen))
            {
                if (seen != host) return Result.Mismatch;
                // Same host under a new name overwrites the name and reports New, so a rename
                // reads like a fresh binding.
                if (Name.TryGetValue(playerId, out var n) && n != (name ?? ""))
                {
                    Name[playerId] = name ?? "";
                    return Result.New;
                }
                return Result.Bound;
            }
            Host[playerId] = host;
            Name[playerId] = name ?? "";
            return Result.New;
        }

        public string Serialize()
        {
            var b = new StringBuilder("HFTRADEID1\n");
            // Esc turns tabs and line breaks into %XX, so each record stays on one line with
            // exactly three columns, and sorting by id keeps the output stable.
            foreach (var kv in Host.OrderBy(k => k.Key))
                b.Append(kv.Key).Append('\t').Append(TradeCodec.Esc(kv.Value)).Append('\t')
                    .Append(TradeCodec.Esc(Name.TryGetValue(kv.Key, out var n) ? n : "")).Append('\n');
            return b.ToString();
        }

        public static bool TryParse(string text, out TradeIdentities ids, out string error)
        {
            ids = new TradeIdentities(); error = null;
            if (string.IsNullOrEmpty(text)) { error = "empty file"; return false; }
            var lines = text.Replace("\r", "").Split('\n');
            if (lines[0] != "HFTRADEID1") { error = "missing HFTRADEID header"; return false; }
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length == 0) continue;
                var c = lines[i].Split('\t');
                if (c.Length != 3 || !long.TryParse(c[0], out var id) || id == 0)
                { error = "line " + (i+1) + " is not an identity record"; return false; }
                ids.Host[id] = TradeCodec.Unesc(c[1]);
                ids.Name[id] = TradeCodec.Unesc(c[2]);
            }
            return true;
        }
    }
}
