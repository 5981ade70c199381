using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ixrilio.Core
{
    // Where a trade is, on the host.
    //
    // Preparing does not survive a restart: it is rolled to Aborted.
    // Committed does, so goods that were already taken out are still owed.
    public enum LState
    {
        Preparing, // taken out, maybe not everywhere
        Committed, // every piece taken out has been confirmed: take it as done
        Complete,  // both sides put theirs in
        Aborted,
    }

    public class LRec
    {
        public string Id = "";
        public LState State;
        public long Created;
        public long Changed;
        public readonly long[] PlayerId = new long[2]; // who gets this record when they log in
        public readonly string[] Name = { "", "" };
        public readonly string[] Offer = { "0#", "0#" }; // TradeCodec text
        public readonly string[] Host = { "", "" };
        public readonly bool[] Delivered = new bool[2];
        public string Why = "";

        public int SideOf(long playerId)
        {
            if (PlayerId[0] == playerId) return 0;
            if (PlayerId[1] == playerId) return 1;
            return -1;
        }

        // Refusing a record whose bound host does not match stops somebody
        // claiming another player's pending trade by giving their PlayerId.
        public int SideFor(long playerId, string host)
        {
            int side = SideOf(playerId);
            if (side < 0) return -1;
            // An empty recorded Host matches any host, as in records read from HFTRADE1 files,
            // which have no host columns.
            if (host != null && Host[side].Length > 0
                && !string.Equals(Host[side], host, StringComparison.Ordinal)) return -1;
            return side;
        }
    }

    public class TradeLedger
    {
        public readonly Dictionary<string, LRec> All = new Dictionary<string, LRec>();
        public readonly List<string> Log = new List<string>();

        private void Note(string s) { Log.Add(s); }

        public LRec Begin(TradeSession s, long now)
        {
            // An existing record is never overwritten.
            if (All.ContainsKey(s.Id)) throw new InvalidOperationException("duplicate trade id");
            var r = new LRec
            {
                Id = s.Id, State = LState.Preparing, Created = now, Changed = now
            };
            for (int i = 0; i < 2; i++)
            {
                r.PlayerId[i] = s.PlayerId[i];
                r.Name[i] = s.Name[i];
                r.Offer[i] = s.OfferText[i];
                // A null host is stored as "", which SideFor treats as unbound.
                r.Host[i] = s.Host[i] ?? "";
            }
            All[s.Id] = r;
            Note(s.Id + " preparing " + s.Name[0] + " <-> " + s.Name[1] + " (" + s.Hash[0] + " / " + s.Hash[1] + ")");
            return r;
        }

        public bool Commit(string id, long now)
        {
            // Only Preparing can commit, so a repeated commit returns false.
            if (!All.TryGetValue(id, out var r) || r.State != LState.Preparing) return false;
            r.State = LState.Committed;
            r.Changed = now;
            Note(id + " COMMITTED");
            return true;
        }

        public bool Abort(string id, string why, long now)
        {
            // Committed and Complete records cannot be aborted here, just as in
            // TradeSession.Abort.
            if (!All.TryGetValue(id, out var r) || r.State != LState.Preparing) return false;
            r.State = LState.Aborted;
            r.Why = why ?? "";
            r.Changed = now;
            Note(id + " aborted: " + why);
            return true;
        }

        // Host is the one the delivering package came from. Null where there
        // is none: then the record's own Host binding is not asked about and
        // only the PlayerId is checked.
        public bool MarkDelivered(string id, long playerId, long now, string host = null)
        {
            if (!All.TryGetValue(id, out var r)) return false;
            // Complete is accepted so that a late repeat is still recorded, but it returns false.
            if (r.State != LState.Committed && r.State != LState.Complete) return false;
            int side = r.SideFor(playerId, host);
            if (side < 0) return false;
            r.Delivered[side] = true;
            r.Changed = now;
            // Returns true only once, on the call that makes the record Complete.
            if (r.Delivered[0] && r.Delivered[1] && r.State == LState.Committed)
            {
                r.State = LState.Complete;
                Note(id + " complete");
                return true;
            }
            return false;
        }

        // Complete counts as Committed: for the asker the trade went through.
        public string Outcome(string id)
        {
            if (!All.TryGetValue(id, out var r)) return "Unknown";
            if (r.State == LState.Preparing) return "Preparing";
            return r.State == LState.Aborted ? "Aborted" : "Committed";
        }

        // Every committed trade in which this player is still owed goods.
        public IEnumerable<(LRec, int)> PendingFor(long playerId, string host = null)
        {
            foreach (var r in All.Values)
                if (r.State == LState.Committed)
                {
                    int side = r.SideFor(playerId, host);
                    if (side >= 0 && !r.Delivered[side]) yield return (r, side);
                }
        }

        // Preparing dies, Committed does not.
        // Returns how many it rolled back.
        public int RecoverOnStart(long now)
        {
            int n = 0;
            // The list is copied first, so the rolled-back records are all picked before any state
            // changes.
            foreach (var r in All.Values.Where(x => x.State == LState.Preparing).ToList())
            {
                r.State = LState.Aborted;
                r.Why = "server restarted";
                r.Changed = now;
                n++;
                Note(r.Id + " aborted at start-up");
            }
            return n;
        }

        // Drops finished records older than maxAgeTicks. Committed ones stay.
        public int Prune(long now, long maxAgeTicks)
        {
            var drop = All.Values
                .Where(r => (r.State == LState.Complete || r.State == LState.Aborted) && now - r.Changed > maxAgeTicks)
                .Select(r => r.Id).ToList();
            foreach (var id in drop) All.Remove(id);
            return drop.Count;
        }

        public string Serialize()
        {
            var b = new StringBuilder("HFTRADE2\n");
            // Ordering by Created keeps the file order stable between saves.
            foreach (var r in All.Values.OrderBy(x => x.Created))
            {
                // Fifteen tab-separated columns. Esc escapes tab and newline, so a name cannot
                // split a record. The state is written by name for Enum.TryParse to read back.
                b.Append(string.Join("\t", new object[]
                {
                    r.Id, r.State, r.Created, r.Changed,
                    r.PlayerId[0], r.PlayerId[1],
                    TradeCodec.Esc(r.Name[0]), TradeCodec.Esc(r.Name[1]),
                    TradeCodec.Esc(r.Offer[0]), TradeCodec.Esc(r.Offer[1]),
                    r.Delivered[0] ? 1 : 0, r.Delivered[1] ? 1 : 0,
                    TradeCodec.Esc(r.Why),
                    TradeCodec.Esc(r.Host[0]), TradeCodec.Esc(r.Host[1])
                }));
                b.Append('\n');
            }
            return b.ToString();
        }

        public static TradeLedger Parse(string text)
        {
            // Without strict, the ledger keeps every good line, and it may be empty.
            TryParse(text, false, out var ledger, out _);
            return ledger;
        }

        // Missing file, empty file, or a line that is not ours: an empty
        // ledger rather than an exception, because a truncated file from a
        // host that was killed mid-write is a thing that will happen.
        // HFTRADE1 had no host columns. With strict=true an empty file or a
        // bad line returns false with a reason; without strict it always
        // returns true.
        public static bool TryParse(string text, bool strict, out TradeLedger ledger, out string error)
        {
            ledger = new TradeLedger();
            error = null;
            if (string.IsNullOrEmpty(text)) { if (strict) { error = "empty file"; return false; } return true; }
            var lines = text.Replace("\r", "").Split('\n');
            int header = lines[0] == "HFTRADE2" ? 2 : (lines[0] == "HFTRADE1" ? 1 : 0);
            if (strict && header == 0) { error = "missing HFTRADE header"; return false; }
            // HFTRADE1 lines have 13 columns and leave Host empty. With no header, 15 columns are
            // expected.
            int cols = header == 1 ? 13 : 15;
            for (int li = header == 0 ? 0 : 1; li < lines.Length; li++)
            {
                var line = lines[li];
                if (line.Length == 0) continue;
                var c = line.Split('\t');
                if (c.Length != cols || !Enum.TryParse<LState>(c[1], out var st))
                {
                    if (strict) { error = "line " + (li + 1) + " is not a trade record"; return false; }
                    continue;
                }
                var r = new LRec { Id = c[0], State = st };
                if (!long.TryParse(c[2], out r.Created) || !long.TryParse(c[3], out r.Changed)
                    || !long.TryParse(c[4], out r.PlayerId[0]) || !long.TryParse(c[5], out r.PlayerId[1]))
                {
                    if (strict) { error = "line " + (li + 1) + " has a bad number"; return false; }
                    continue;
                }
                r.Name[0] = TradeCodec.Unesc(c[6]);
                r.Name[1] = TradeCodec.Unesc(c[7]);
                r.Offer[0] = TradeCodec.Unesc(c[8]);
                r.Offer[1] = TradeCodec.Unesc(c[9]);
                // Any value other than "1" reads as not delivered.
                r.Delivered[0] = c[10] == "1";
                r.Delivered[1] = c[11] == "1";
                r.Why = TradeCodec.Unesc(c[12]);
                if (header == 2) { r.Host[0] = TradeCodec.Unesc(c[13]); r.Host[1] = TradeCodec.Unesc(c[14]); }
                // If an id repeats, the later line wins.
                ledger.All[r.Id] = r;
            }
            return true;
        }
    }
}
