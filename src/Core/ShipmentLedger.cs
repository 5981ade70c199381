using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ixrilio.Core
{
    // Server-side record of every blueprint that has been packed into a floating body.
    // A shipment is created BEFORE anything is removed, hardens when the block has been
    // written to the persisted world, and is cancelled if the remove batch is refused.
    //
    // Everything here is plain data and pure functions. Persistence, player notices and
    // the piece remover live in the plugin; this class only decides transitions, which
    // is what makes the crash-recovery rules testable.
    public class ShipmentLedger
    {
        public enum State { Packing, Stored, Delivered, RolledBack }

        public class Item
        {
            public string Prefab = "";
            public int Stack;
            public int Quality = 1;
            public int Variant;
            public Dictionary<string, string> Custom = new Dictionary<string, string>();
            public int WorldLevel;
            public long CrafterId;
            public string CrafterName = "";
            public float Durability;
        }

        public class Shipment
        {
            public string Id = "";
            public string Owner = "";
            public long OwnerPlayer;
            public string OwnerName = "";
            public string Blueprint = "";
            public State State;
            public bool Provisional = true; // soft until a world save covers it
            public long Created;            // ticks
            public long Changed;
            public List<string> Packed = new List<string>();
            public List<string> Crates = new List<string>();
            public List<Item> Items = new List<Item>();
            public float OriginX, OriginZ; // pack-time centre
            /// <summary>
            /// Recomputed from Items on every read.
            /// </summary>
            public int Total { get { return Items.Sum(i => i.Stack); } }
        }

        public readonly Dictionary<string, Shipment> All = new Dictionary<string, Shipment>();
        public readonly List<string> Log = new List<string>();   // recovery and admin actions
        private void Note(string s)
        {
            Log.Add(s);
        }

        public Shipment BeginPack(string id, string owner, long ownerPlayer, string ownerName,
                                  string blueprint, IEnumerable<string> packed, IEnumerable<Item> items, long now)
        {
            // A duplicate id throws instead of replacing a shipment that may already own removed
            // pieces.
            if (All.ContainsKey(id)) throw new InvalidOperationException("duplicate shipment id " + id);
            var s = new Shipment
            {
                Id = id, Owner = owner, OwnerPlayer = ownerPlayer, OwnerName = ownerName ?? "", Blueprint = blueprint ?? "",
                State = State.Packing, Created = now, Changed = now,
                Packed = packed.ToList(), Items = items.ToList()
            };
            All[id] = s;
            Note($"{id} packing ({s.Packed.Count} pieces, {s.Total} items) for {owner}");
            return s;
        }

        public bool CommitPack(string id, long now)
        {
            Shipment s;
            // Only Packing moves on. A repeated commit returns false and changes nothing.
            if (!All.TryGetValue(id, out s) || s.State != State.Packing) return false;
            s.State = State.Stored; s.Provisional = true; s.Changed = now; Note(id + " stored");
            return true;
        }

        public bool Abort(string id, string why, long now)
        {
            Shipment s;
            // Only a Packing shipment can be aborted. Stored or delivered ones need Unclaim or
            // AdminRestore.
            if (!All.TryGetValue(id, out s) || s.State != State.Packing) return false;
            s.State = State.RolledBack; s.Changed = now; Note(id + " rolled back: " + why);
            return true;
        }

        // Claim is the only path to Delivered. Only the recorded owner may claim a stored
        // shipment - a stranger never can
        public bool TryClaim(string id, string requester, out Shipment s, out string why)
        {
            why = null;
            if (!All.TryGetValue(id, out s)) { why = "no such shipment"; return false; }
            // Ownership is checked before state, so a non-owner is told only that the shipment is
            // not theirs.
            if (s.Owner != requester) { why = "not your shipment"; return false; }
            if (s.State != State.Stored) { why = "shipment is " + s.State.ToString().ToLowerInvariant(); return false; }
            // Changed always moves forward by at least one tick, so a save stamp equal to the
            // previous value does not cover the claim.
            s.State = State.Delivered; s.Provisional = true; s.Changed = Math.Max(s.Changed + 1, DateTime.UtcNow.Ticks);
            why = null; Note(id + " claimed by " + requester);
            return true;
        }

        public void SetCrates(string id, IEnumerable<string> crates, long now)
        {
            Shipment s;
            if (All.TryGetValue(id, out s)) { s.Crates = crates.ToList(); s.Changed = now; }
        }

        // Puts a delivered shipment back to stored and forgets its crates
        public void Unclaim(string id, string why, long now)
        {
            Shipment s;
            // Only a Delivered shipment changes. Any other state is left alone without a log
            // entry.
            if (All.TryGetValue(id, out s) && s.State == State.Delivered) { s.State = State.Stored; s.Crates.Clear(); s.Changed = now; Note(id + " unclaimed: " + why); }
        }

        // Called once the current world is durably on disk, the only point where a soft
        // shipment stops being undoable by deleting the world file
        public void WorldSaved()
        {
            foreach (Shipment s in All.Values) s.Provisional = false;
        }

        // A shipment stamped at or before the last save came out of a write that is on disk
        public void WorldSaved(long upTo)
        {
            // The comparison is inclusive: a stamp equal to upTo counts as saved.
            foreach (Shipment s in All.Values) if (s.Changed <= upTo) s.Provisional = false;
        }

        // Run once at start, before requests are served.
        //   packing, pieces exist   -> rolled back
        //   packing, pieces missing -> stored
        // A provisional stored shipment whose pieces still exist is cancelled, and a provisional
        // delivered one is hardened.
        // Returns a human-readable list of what was done, for the server log.
        public List<string> Recover(Func<string, bool> exists, long now)
        {
            var log = new List<string>();
            foreach (Shipment s in All.Values)
            {
                switch (s.State)
                {
                    case State.Packing:
                        // One surviving piece is enough to treat the pack as not having happened.
                        if (s.Packed.Any(exists))
                        {
                            s.State = State.RolledBack;
                            log.Add($"{s.Id}: crash while packing, base still there: rolled back");
                        }
                        else
                        {
                            s.State = State.Stored; s.Provisional = false;
                            log.Add($"{s.Id}: crash after packing, base gone: stored");
                        }
                        break;
                    case State.Stored:
                        // A hardened Stored shipment is left as is.
                        if (s.Provisional)
                        {
                            if (s.Packed.Any(exists))
                            {
                                s.State = State.RolledBack;
                                log.Add($"{s.Id}: world rolled back to before the pack: shipment cancelled");
                            }
                            else s.Provisional = false;
                        }
                        break;
                    case State.Delivered:
                        if (s.Provisional)
                        {
                            // Hardened whether or not a crate is found. The check only decides the
                            // log line.
                            s.Provisional = false;
                            // Not reopened; an admin can check against the blueprint with hf_shipments audit.
                            if (!s.Crates.Any(exists))
                                log.Add($"{s.Id}: delivered; its crates couldn't be confirmed by id (normal after a restart). Not reopened; use 'hf_shipments audit {s.Id}' if in doubt");
                        }
                        break;
                }
                // Every shipment is restamped, including RolledBack ones and those left unchanged.
                s.Changed = now;
            }
            Log.AddRange(log);
            return log;
        }

        // When at least half of a shipment's recorded pieces are already standing, the world
        // cannot be the one the pack was recorded in. The ledger is corrected and nothing in
        // the world is touched.
        public List<string> MarkStale(Func<string, bool> exists, long worldTicks, long now)
        {
            var log = new List<string>();
            foreach (Shipment s in All.Values)
            {
                // An empty Packed list is skipped, because 0 * 2 >= 0 would otherwise mark it
                // stale.
                if (s.State == State.RolledBack || s.Packed.Count == 0) continue;
                int present = s.Packed.Count(exists);
                // At least half standing counts as stale. With 10 pieces, 5 standing is stale and
                // 4 is not.
                bool likely = present * 2 >= s.Packed.Count;
                // worldTicks of 0 or less means the world age is unknown. The age only changes the
                // log text and never decides staleness.
                bool olderWorld = worldTicks > 0 && worldTicks < s.Created;
                if (!likely)
                {
                    if (olderWorld) log.Add($"{s.Id}: world file is older than this shipment but its pieces aren't here; left as {s.State}. Check with 'hf_shipments audit {s.Id}'");
                    continue;
                }
                log.Add($"{s.Id}: STALE for this world: {present}/{s.Packed.Count} packed pieces are standing{(olderWorld ? " and the world file predates the pack" : "")} (restored backup?). Was {s.State}; now cancelled in the ledger only. Nothing in the world was changed");
                s.State = State.RolledBack; s.Crates.Clear(); s.Provisional = false; s.Changed = now;
            }
            Log.AddRange(log);
            return log;
        }

        // Admin action: a Delivered or RolledBack shipment is put back to Stored.
        public bool AdminRestore(string id, string admin, long now)
        {
            Shipment s;
            if (!All.TryGetValue(id, out s) || s.State == State.Stored || s.State == State.Packing) return false;
            // Logged before the state is overwritten, so "was" shows the previous state.
            Note($"{id} restored by admin {admin} (was {s.State})");
            s.State = State.Stored; s.Crates.Clear(); s.Provisional = false; s.Changed = now;
            return true;
        }

        // Shipments of this owner that are still stored or packing
        public int ActiveFor(string owner)
        {
            return All.Values.Count(s => s.Owner == owner && (s.State == State.Stored || s.State == State.Packing));
        }

        public string Serialize()
        {
            var sb = new StringBuilder("HFSHIP 1\n");
            // Sorted by Created so the same ledger always writes the same text.
            foreach (Shipment s in All.Values.OrderBy(x => x.Created))
                sb.Append(string.Join("\t", new[] {
                    "S", Esc(s.Id), Esc(s.Owner), s.OwnerPlayer.ToString(C), Esc(s.OwnerName),
                    Esc(s.Blueprint), s.State.ToString(), s.Provisional ? "1" : "0",
                    s.Created.ToString(C), s.Changed.ToString(C), string.Join("|", s.Packed.Select(Esc)),
                    string.Join("|", s.Crates.Select(Esc)), string.Join("|", s.Items.Select(ItemStr)),
                    s.OriginX.ToString("R", C), s.OriginZ.ToString("R", C) }) + "\n");
            return sb.ToString();
        }
        /// <summary>
        /// Null or empty text gives an empty ledger. A wrong header throws. Bad numbers or enum
        /// names throw from Parse.
        /// </summary>
        public static ShipmentLedger Parse(string text)
        {
            var l = new ShipmentLedger();
            if (string.IsNullOrEmpty(text)) return l;
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            if (lines[0].Trim() != "HFSHIP 1") throw new FormatException("not a shipment ledger");
            foreach (string line in lines.Skip(1))
            {
                if (line.Length == 0) continue;
                string[] f = line.Split('\t');
                // Lines that are not "S" or that have fewer than 13 fields are skipped. A later
                // line with the same id replaces an earlier one.
                if (f[0] != "S" || f.Length < 13) continue;
                var s = new Shipment {
                    Id = U(f[1]), Owner = U(f[2]), OwnerPlayer = long.Parse(f[3], C), OwnerName = U(f[4]),
                    Blueprint = U(f[5]), State = (State)Enum.Parse(typeof(State), f[6]),
                    Provisional = f[7] == "1", Created = long.Parse(f[8], C), Changed = long.Parse(f[9], C) };
                if (f[10].Length > 0) s.Packed = f[10].Split('|').Select(U).ToList();
                if (f[11].Length > 0) s.Crates = f[11].Split('|').Select(U).ToList();
                if (f[12].Length > 0) foreach (string raw in f[12].Split('|'))
                {
                    string[] p = raw.Split(',');
                    var it = new Item { Prefab = U(p[0]), Stack = int.Parse(p[1], C), Quality = int.Parse(p[2], C),
                                        Variant = int.Parse(p[3], C), WorldLevel = int.Parse(p[4], C),
                                        CrafterId = long.Parse(p[5], C), CrafterName = U(p[6]) };
                    // Custom is escaped twice, once per key and value and once as a whole, so it
                    // is unescaped whole first and then again per part. Entries without '=' or
                    // with an empty key are dropped.
                    string cus = U(p[7]);
                    if (cus.Length > 0) foreach (string kv in cus.Split(';')) { int e = kv.IndexOf('='); if (e > 0) it.Custom[U(kv.Substring(0, e))] = U(kv.Substring(e + 1)); }
                    // Durability is read only when a ninth item field is present.
                    if (p.Length > 8) it.Durability = float.Parse(p[8], C);
                    s.Items.Add(it);
                }
                // The origin is read only when both origin fields are present, and otherwise stays
                // 0.
                if (f.Length > 14) { s.OriginX = float.Parse(f[13], C); s.OriginZ = float.Parse(f[14], C); }
                l.All[s.Id] = s;
            }
            return l;
        }

        // Reconcile for a landed body: the summed stack of every prefab matches the expected
        // count, and no prefab is present that was not expected.
        public static bool Reconcile(IEnumerable<Item> items, Dictionary<string, int> expected, out string diff)
        {
            // Several items of one prefab are summed before comparing.
            var got = items.GroupBy(i => i.Prefab).ToDictionary(g => g.Key, g => g.Sum(x => x.Stack));
            // A prefab missing on either side counts as 0. Example: expected {Wood: 10} with items
            // Wood 4, Wood 6 and Stone 1 fails only on "Stone expected 0 got 1".
            var bad = expected.Keys.Union(got.Keys).Where(k => { int e, g; return (!expected.TryGetValue(k, out e) ? 0 : e) != (!got.TryGetValue(k, out g) ? 0 : g); }).ToList();
            diff = string.Join(", ", bad.Select(k => { int e, g; return $"{k} expected {(!expected.TryGetValue(k, out e) ? 0 : e)} got {(!got.TryGetValue(k, out g) ? 0 : g)}"; }));
            return bad.Count == 0;
        }

        // circle overlap test
        public static bool Overlaps(float ax, float az, float ar, float bx, float bz, float br)
        {
            // The comparison is strict, so circles that just touch do not overlap. Squared
            // distances avoid a square root.
            float dx = ax - bx, dz = az - bz; return dx * dx + dz * dz < (ar + br) * (ar + br);
        }

        /// <summary>
        /// Invariant culture keeps numbers readable across machine locales. "R" round-trips floats
        /// exactly.
        /// </summary>
        private static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;
        private static string Esc(string s)
        {
            return Blueprint.Esc(s ?? "");
        }
        private static string U(string s)
        {
            return Blueprint.Unesc(s);
        }
        private static string ItemStr(Item i)
        {
            return string.Join(",", new[] { Esc(i.Prefab), i.Stack.ToString(C), i.Quality.ToString(C), i.Variant.ToString(C),
                i.WorldLevel.ToString(C), i.CrafterId.ToString(C), Esc(i.CrafterName),
                Esc(string.Join(";", i.Custom.Select(kv => Esc(kv.Key) + "=" + Esc(kv.Value)))),
                i.Durability.ToString("R", C) });
        }
    }
}
