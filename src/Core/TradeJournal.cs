/*
 * Records both offer texts of a trade as Prepared before goods move and marks the outcome
 * afterwards, so a crash between the two leaves an open entry to find. Begin and Finish act on one
 * entry by id, Open lists the unfinished ones, Prune trims old finished ones, and Serialize and
 * Parse carry the list through tab-separated lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ixrilio.Core
{
    public enum JState { Prepared, Done, Aborted, Orphaned }

    public class JEnt
    {
        public string Id = "";
        public JState State;
        public long Changed;
        public string Out = "0#", In = "0#"; // TradeCodec text each way
        public bool Committed;               // went down after the point of no return
    }

    public class TradeJournal
    {
        public readonly List<JEnt> Entries = new List<JEnt>();
        public const int KeepDone = 20;

        public JEnt Find(string id) { return Entries.FirstOrDefault(e => e.Id == id); }

        // Written BEFORE anything moves, closed right after it does. A trade
        // that crashes in between is what this file is for.
        public JEnt Begin(string id, string outText, string inText, long now)
        {
            var e = Find(id);
            // An existing id returns that entry as it is, keeping its first texts and state.
            if (e != null) return e; // a retry is not a second trade
            e = new JEnt { Id = id, State = JState.Prepared, Out = outText, In = inText, Changed = now };
            Entries.Add(e);
            return e;
        }

        public void Finish(string id, JState st, bool committed, long now)
        {
            var e = Find(id);
            // An unknown id is ignored, so Finish never creates an entry.
            if (e == null) return;
            e.State = st;
            e.Committed = committed;
            e.Changed = now;
        }

        public IEnumerable<JEnt> Open() { return Entries.Where(e => e.State == JState.Prepared).ToList(); }
        public IEnumerable<JEnt> Recent() { return Entries.Where(e => e.State != JState.Prepared).OrderByDescending(e => e.Changed).Take(KeepDone).ToList(); }

        // Keeps the newest KeepDone finished ones and every open one.
        // Returns the ids that went.
        public List<string> Prune()
        {
            // With 25 finished entries, for example, the 20 with the latest Changed stay and the
            // other 5 ids are removed and returned; Prepared entries are never counted.
            var done = Entries.Where(e => e.State != JState.Prepared).OrderByDescending(e => e.Changed)
                .Skip(KeepDone).Select(e => e.Id).ToList();
            Entries.RemoveAll(e => done.Contains(e.Id));
            return done;
        }

        public string Serialize()
        {
            var b = new StringBuilder("HFJOURNAL1\n");
            foreach (var e in Entries)
                b.Append(string.Join("\t", new object[]
                {
                    e.Id, e.State, e.Changed, e.Committed ? 1 : 0,
                    TradeCodec.Esc(e.Out), TradeCodec.Esc(e.In)
                })).Append('\n');
            return b.ToString();
        }

        public static TradeJournal Parse(string text)
        {
            var j = new TradeJournal();
            if (string.IsNullOrEmpty(text)) return j;
            // The header and any line without six tab columns, a known state and a numeric time
            // are skipped, so a damaged file loses only those lines.
            foreach (var line in text.Split('\n'))
            {
                var c = line.Split('\t');
                if (c.Length != 6 || !Enum.TryParse<JState>(c[1], out var st)
                    || !long.TryParse(c[2], out var ch)) continue;
                j.Entries.Add(new JEnt { Id = c[0], State = st, Changed = ch,
                    Committed = c[3] == "1", Out = TradeCodec.Unesc(c[4]), In = TradeCodec.Unesc(c[5]) });
            }
            return j;
        }
    }
}
