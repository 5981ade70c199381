using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Ixrilio.Core
{
    // The shipment book. A shipment is either sitting in crates on your own
    // base, or empty, waiting until you ask for it back. Once it has been
    // delivered again the record is spent, kept only as history.
    //
    // Three promises this makes, and they are the whole point of the file:
    //
    //   nothing lost a fall away: the inventories and the base leave together
    //     or not at all (BeginPack/CommitPack/Abort), and what came back is
    //     checked against what went out (Reconcile).
    //
    //   nothing doubled in a crash: the ledger writes its intent before anything
    //     has moved and its result afterwards, so a server that dies in the
    //     middle leaves a record the next start can decide from (Recover).
    //
    //   nothing lost by going backwards: restoring a backup takes the whole
    //     server back, ledger included. So the record remembers whether it has
    //     been confirmed by a real save of the world (Provisional), knows where
    //     the base stood (OriginX/OriginZ), and notices when the world's own save
    //     file is older than the thing it is about to claim (MarkStale).
    public class ShipmentLedger
    {
        public enum State { Packing, Stored, Delivered, RolledBack }

        // what an item carries when it is stamped back in: the stack, quality,
        // variant, the world level (default 1 for quality)
        public class Item
        {
            public string Prefab = "";
            public int Stack;
            public int Quality = 1;
            public int Variant;
            public int WorldLevel;
            public float Durability;
            public long CrafterId;
            public string CrafterName = "";
            public Dictionary<string, string> Custom = new Dictionary<string, string>();

            /* custom keeps anything beyond the plain fields. The format is
             * HFSHIP 1; adding a key is how it grows. */
        }

        public class Shipment
        {
            public string Id = "";
            public string Owner = "";
            public long OwnerPlayer;
            public string OwnerName = "";
            public string Blueprint = "";
            public State State = State.Packing;
            public bool Provisional = true;
            public long Created;
            public long Changed;
            public List<string> Packed = new List<string>();   // one token per piece torn down
            public List<string> Crates = new List<string>();   // piece tokens made of the crates
            public List<Item> Items = new List<Item>();
            public float OriginX;
            public float OriginZ;

            /// <summary>
            /// Total is the sum of every item's stack, whatever its prefab.
            /// </summary>
            public int Total => Items.Sum(i => i.Stack);
        }

        public readonly Dictionary<string, Shipment> All = new Dictionary<string, Shipment>();
        public readonly List<string> Log = new List<string>();

        void Note(string s) => Log.Add(s);

        // ---- live transitions ----------------------------------------------

        public Shipment BeginPack(string id, string owner, long ownerPlayer, string ownerName,
                                  string blueprint, IEnumerable<string> packed,
                                  IEnumerable<Item> items, long now)
        {
            // Ids must be unique across every state. A cancelled or delivered record still blocks
            // its id.
            if (All.ContainsKey(id)) throw new InvalidOperationException("duplicate shipment id " + id);
            var s = new Shipment
            {
                Id = id, Owner = owner, OwnerPlayer = ownerPlayer, OwnerName = ownerName ?? "",
                Blueprint = blueprint ?? "", State = State.Packing, Created = now, Changed = now,
                Packed = packed.ToList(), Items = items.ToList(),
            };
            All[id] = s;
            // The log line is added after the record is in All, so a duplicate id that throws
            // never writes a log line.
            Note(id + " packing (" + s.Packed.Count + " pieces, " + s.Total + " items) for " + owner);
            return s;
        }

        public bool CommitPack(string id, long now)
        {
            // Only a shipment still Packing can be committed. A second commit, or a commit after
            // Abort, returns false.
            if (!All.TryGetValue(id, out var s) || s.State != State.Packing) return false;
            s.State = State.Stored;          // stored, still provisional until the next world save confirms it
            s.Provisional = true;
            s.Changed = now;
            Note(id + " stored");
            return true;
        }

        public bool Abort(string id, string why, long now)
        {
            // Abort applies only while Packing. Once stored, a shipment leaves that state only
            // through a claim or the startup checks.
            if (!All.TryGetValue(id, out var s) || s.State != State.Packing) return false;
            s.State = State.RolledBack;
            s.Changed = now;
            Note(id + " rolled back: " + why);
            return true;
        }

        // claiming: the first asker wins. Returns why when it cannot.
        public bool TryClaim(string id, string requester, out Shipment s, out string why)
        {
            why = null;
            if (!All.TryGetValue(id, out s)) { why = "no such shipment"; return false; }
            // Ownership is checked before state. A stranger learns only "not your shipment", never
            // the shipment's state.
            if (s.Owner != requester) { why = "not your shipment"; return false; }
            if (s.State != State.Stored) { why = "shipment is " + s.State.ToString().ToLowerInvariant(); return false; }
            s.State = State.Delivered;
            // A claim is provisional until a world save covers it. Recover then decides what to do
            // with it after a crash.
            s.Provisional = true;
            // Changed always moves forward, even if the clock reads earlier than the last stamp.
            // With Changed at 100 and a clock reading of 90, it becomes 101. This keeps a claim
            // later than a WorldSaved(upTo) cut taken before it, so the claim stays provisional.
            // This uses the wall clock, not the caller's now.
            s.Changed = Math.Max(s.Changed + 1, DateTime.UtcNow.Ticks);
            why = null;
            Note(id + " claimed by " + requester);
            return true;
        }

        public void SetCrates(string id, IEnumerable<string> crates, long now)
        {
            // An unknown id is ignored without a note.
            if (!All.TryGetValue(id, out var s)) return;
            s.Crates = crates.ToList();
            s.Changed = now;
        }

        // a delivery that did not go through puts the shipment back in store
        public void Unclaim(string id, string why, long now)
        {
            // Only a Delivered shipment can go back. The crate tokens are dropped because those
            // crates no longer stand for it.
            if (!All.TryGetValue(id, out var s) || s.State != State.Delivered) return;
            s.State = State.Stored;
            s.Crates.Clear();
            s.Changed = now;
            Note(id + " unclaimed: " + why);
        }

        // a real world save happened: everything decided before it is now part
        // of the world file, and a rollback would not take it back
        public void WorldSaved()
        {
            // This confirms every record, whatever its state or stamp.
            foreach (var s in All.Values) s.Provisional = false;
        }

        /* Confirms only the shipments changed no later than upTo, the moment the
         * save started; anything decided while it ran stays provisional. */
        public void WorldSaved(long upTo)
        {
            // The comparison is inclusive. A shipment changed exactly at upTo is confirmed.
            foreach (var s in All.Values)
                if (s.Changed <= upTo) s.Provisional = false;
        }

        // ---- startup -------------------------------------------------------

        /* exists() asks whether a piece token is back in the world.
         *
         * Decides what a server that went down in the middle of something
         * leaves behind. The lines returned say what was decided, so the
         * caller can log them. */
        public List<string> Recover(Func<string, bool> exists, long now)
        {
            var said = new List<string>();
            foreach (var s in All.Values)
            {
                if (s.State == State.Packing)
                {
                    // died while packing: nothing was confirmed, so a base that is
                    // still standing here means the whole thing rolls back
                    if (s.Packed.Any(exists)) { s.State = State.RolledBack; said.Add(s.Id + ": crash while packing, base still there: rolled back"); }
                    else { s.State = State.Stored; s.Provisional = false;
                        said.Add(s.Id + ": crash after packing, base gone: stored"); }
                }
                else if (s.State == State.Stored && s.Provisional)
                {
                    // a stored shipment whose pieces are back means the pack
                    // itself never made it into the world: the base is still here
                    if (s.Packed.Any(exists)) { s.State = State.RolledBack; said.Add(s.Id + ": world rolled back to before the pack: shipment cancelled"); }
                    else s.Provisional = false;
                }
                else if (s.State == State.Delivered && s.Provisional)
                {
                    // crates missing after a restart are normal; the record is
                    // left alone and only noted
                    s.Provisional = false;
                    // Only a note is added here. The record stays Delivered, and it is confirmed
                    // even when none of its crates are found.
                    if (!s.Crates.Any(exists)) said.Add(s.Id + ": delivered; its crates couldn't be confirmed by id (normal after a restart). Not reopened; use 'hf_shipments audit " + s.Id + "' if in doubt");
                }
                // Every record's Changed is reset to now, including ones no branch touched.
                s.Changed = now;
            }
            Log.AddRange(said);
            return said;
        }

        /* Runs against the loaded world. If at least half of a shipment's packed
         * pieces are standing in the world anyway, the world that was loaded is
         * not the one the ledger is talking about, and the record is cancelled in
         * the ledger only.
         *
         * A world file older than the shipment whose pieces are not here is only
         * reported.
         */
        public List<string> MarkStale(Func<string, bool> exists, long worldTicks, long now)
        {
            var said = new List<string>();
            foreach (var s in All.Values)
            {
                if (s.State == State.RolledBack) continue;
                // A shipment with no packed pieces is skipped. Otherwise 0 * 2 >= 0 would hold and
                // every such record would be cancelled as stale.
                if (s.Packed.Count == 0) continue;

                var alive = s.Packed.Count(exists);
                // At least half of the packed pieces must be standing. For 6 pieces, 3 alive gives
                // 6 >= 6 and the record is stale. For 5 pieces, 2 alive gives 4 < 5 and it is left
                // alone.
                var inTheWorld = alive * 2 >= s.Packed.Count;
                // A worldTicks of 0 or less counts as unknown, never as older than the shipment.
                var olderThanTheWorld = worldTicks > 0 && worldTicks < s.Created;

                if (!inTheWorld)
                {
                    if (olderThanTheWorld)
                        said.Add(s.Id + ": world file is older than this shipment but its pieces aren't here; left as " + s.State + ". Check with 'hf_shipments audit " + s.Id + "'");
                    continue;
                }

                said.Add(s.Id + ": STALE for this world: " + alive + "/" + s.Packed.Count +
                    " packed pieces are standing" + (olderThanTheWorld ? " and the world file predates the pack" : "") +
                    " (restored backup?). Was " + s.State + "; now cancelled in the ledger only. " +
                    "Nothing in the world was changed");
                s.State = State.RolledBack;
                s.Crates.Clear();
                s.Provisional = false;
                s.Changed = now;
            }
            Log.AddRange(said);
            return said;
        }

        // an admin puts a delivered or cancelled shipment back in store
        public bool AdminRestore(string id, string admin, long now)
        {
            // Only Delivered or RolledBack shipments get through. An unknown id returns false
            // without a log note.
            if (!All.TryGetValue(id, out var s) || s.State == State.Stored || s.State == State.Packing) return false;
            Note(id + " restored by admin " + admin + " (was " + s.State + ")");
            s.State = State.Stored;
            s.Crates.Clear();
            s.Provisional = false;
            s.Changed = now;
            return true;
        }

        /// <summary>
        /// A shipment still being packed counts as active alongside stored ones.
        /// </summary>
        public int ActiveFor(string owner) => All.Values.Count(s =>
            s.Owner == owner && (s.State == State.Stored || s.State == State.Packing));

        // ---- serialization: HFSHIP 1 ----------------------------------------

        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        static string E(string s) => Blueprint.Esc(s ?? "");
        static string U(string s) => Blueprint.Unesc(s);

        static string ItemStr(Item i) => string.Join(",",
            E(i.Prefab), i.Stack.ToString(C), i.Quality.ToString(C), i.Variant.ToString(C), i.WorldLevel.ToString(C),
            i.CrafterId.ToString(C), E(i.CrafterName), E(string.Join(";", i.Custom.Select(kv => E(kv.Key) + "=" + E(kv.Value)))),
            i.Durability.ToString("R", C));   // 9 fields; Parse takes it when present

        public string Serialize()
        {
            var sb = new StringBuilder("HFSHIP 1\n");
            // Records are written in order of Created, so the same ledger always serializes the
            // same way.
            foreach (var s in All.Values.OrderBy(x => x.Created))
            {
                sb.Append(string.Join("\t",
                    "S", E(s.Id), E(s.Owner), s.OwnerPlayer.ToString(C), E(s.OwnerName), E(s.Blueprint),
                    s.State.ToString(), s.Provisional ? "1" : "0", s.Created.ToString(C), s.Changed.ToString(C),
                    string.Join("|", s.Packed.Select(E)), string.Join("|", s.Crates.Select(E)),
                    string.Join("|", s.Items.Select(ItemStr)),
                    s.OriginX.ToString("R", C), s.OriginZ.ToString("R", C))).Append('\n');
            }
            return sb.ToString();
        }

        /* Read back in. A record with an unknown State throws. A line that is
         * not a shipment record, or has too few fields, is skipped. */
        public static ShipmentLedger Parse(string text)
        {
            var led = new ShipmentLedger();
            if (string.IsNullOrEmpty(text)) return led;
            var lines = text.Replace("\r\n", "\n").Split('\n');
            // The header must be the first line. Empty or null text returns an empty ledger
            // instead of throwing.
            if (lines[0].Trim() != "HFSHIP 1") throw new FormatException("not a shipment ledger");
            foreach (var line in lines.Skip(1))
            {
                if (line.Length == 0) continue;
                var f = line.Split('\t');
                // Only lines starting with "S" and carrying at least the 13 core fields are read.
                // Anything else is passed over silently.
                if (f[0] != "S" || f.Length < 13) continue;
                var s = new Shipment
                {
                    Id = U(f[1]), Owner = U(f[2]), OwnerPlayer = long.Parse(f[3], C), OwnerName = U(f[4]),
                    Blueprint = U(f[5]), State = (State)Enum.Parse(typeof(State), f[6]), Provisional = f[7] == "1",
                    Created = long.Parse(f[8], C), Changed = long.Parse(f[9], C),
                };
                // An empty field means an empty list, not a list holding one empty token.
                if (f[10].Length > 0) s.Packed = f[10].Split('|').Select(U).ToList();
                if (f[11].Length > 0) s.Crates = f[11].Split('|').Select(U).ToList();
                if (f[12].Length > 0)
                    foreach (var item in f[12].Split('|'))
                    {
                        var p = item.Split(',');
                        var it = new Item { Prefab = U(p[0]), Stack = int.Parse(p[1], C), Quality = int.Parse(p[2], C),
                            Variant = int.Parse(p[3], C), WorldLevel = int.Parse(p[4], C), CrafterId = long.Parse(p[5], C), CrafterName = U(p[6]) };
                        string cust = U(p[7]);
                        if (cust.Length > 0)
                            foreach (var kv in cust.Split(';')) { int q = kv.IndexOf('='); if (q > 0) it.Custom[U(kv.Substring(0, q))] = U(kv.Substring(q + 1)); }
                        // Durability is the ninth item field. An item with only eight fields keeps
                        // Durability at 0.
                        if (p.Length > 8) it.Durability = float.Parse(p[8], C);
                        s.Items.Add(it);
                    }
                // Origin is read only when both fields are present, 15 in all. A 13-field line
                // leaves both at 0. A 14-field line is also left at 0.
                if (f.Length > 14) { s.OriginX = float.Parse(f[13], C); s.OriginZ = float.Parse(f[14], C); }
                // A repeated Id overwrites the earlier record. The last line wins.
                led.All[s.Id] = s;
            }
            return led;
        }

        /* ---- reconciliation (pure: decided by prefab and stack alone) --------
         *   expected: prefab -> stack the ledger recorded
         *   items   : the items found
         *   returns true when every prefab's total matches, in either direction
         */
        public static bool Reconcile(IEnumerable<Item> items, Dictionary<string, int> expected, out string diff)
        {
            // Stacks are summed per prefab, so splitting or merging stacks does not count as a
            // difference. Quality, variant and the other fields are ignored.
            var got = items.GroupBy(i => i.Prefab).ToDictionary(g => g.Key, g => g.Sum(x => x.Stack));
            // The key set is the union of both sides, and a prefab missing on one side counts as
            // 0. If {Wood: 10} is expected and {Wood: 10, Stone: 5} is found, Stone shows up as a
            // difference.
            var keys = expected.Keys.Union(got.Keys).Where(k => (expected.TryGetValue(k, out var a) ? a : 0) != (got.TryGetValue(k, out var b) ? b : 0)).ToList();
            diff = string.Join(", ", keys.Select(k => k + " expected " + (expected.TryGetValue(k, out var a) ? a : 0) + " got " + (got.TryGetValue(k, out var b) ? b : 0)));
            return keys.Count == 0;
        }

        // footprint overlap, a sum-of-radii test. Circles that only touch do not overlap
        public static bool Overlaps(float ax, float az, float ar, float bx, float bz, float br)
        {
            float dx = ax - bx, dz = az - bz;
            // The test is strict. Circles at (0,0) and (2,0), each with radius 1, give 4 < 4,
            // which is false: touching does not count as overlap.
            return dx * dx + dz * dz < (ar + br) * (ar + br);
        }
    }
}
