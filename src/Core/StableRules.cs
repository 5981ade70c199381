/*
 * Keeps a player's list of registered tames as plain data, together with the rules for what may
 * happen to them, and uses no game types. The list travels as one string: Encode joins rows with
 * ';' and fields with '|', and Decode reads them back. Names pass through Sanitize in both
 * directions, so a separator typed into a name cannot split a row. Add, Remove, SetStabled, Cycle
 * and ResolveActive edit the list or pick the active tame, always by Id. CanRecall and CanUnpark
 * return enum verdicts, and RecallText and StampText turn those verdicts into player messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Ixrilio.Core
{
    // Pure rules for the Pen, kept out of Unity and Valheim so they can be checked in a console run.
    public static class StableRules
    {
        public const int MaxName = 24;
        /// <summary>
        /// Upper bound for any list. Cap clamps the configured limit to it, and Decode stops
        /// reading once this many entries are kept.
        /// </summary>
        public const int HardCap = 12;

        /// <summary>
        /// Centre of the parking zone. IsParked compares only X and Z against it, using ParkRadius
        /// as a square half-width rather than a circle.
        /// </summary>
        public const float ParkX = 15500f;
        public const float ParkZ = 15500f;
        public const float ParkY = 40f;
        public const float ParkRadius = 400f;
        /// <summary>
        /// Only the time left on these cooldowns reaches CanRecall and CanUnpark, as their
        /// cooldownLeft argument.
        /// </summary>
        public const float RecallCooldown = 4f;
        public const float UnparkCooldown = 3f;

        /// <summary>
        /// Returns "" for null or empty input. Drops separator, angle-bracket and control
        /// characters, trims, collapses runs of spaces, then cuts to MaxName and trims again so a
        /// cut leaves no trailing space. Example: " a|b   c " becomes "ab c".
        /// </summary>
        public static string Sanitize(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var sb = new StringBuilder();
            foreach (char c in name)
            {
                // '|' and ';' separate our saved fields; angle brackets and control characters are dropped too.
                if (c == '|' || c == ';' || c == '<' || c == '>' || char.IsControl(c)) continue;
                sb.Append(c);
            }

            string s = sb.ToString().Trim();
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            return s.Length <= MaxName ? s : s.Substring(0, MaxName).Trim();
        }

        // Server:counter.
        public static bool ValidId(string id)
        {
            // Allows at most 40 characters with a colon that is neither first nor last. The text
            // before the first colon must parse as a long and the rest as a uint. "123:7" passes;
            // ":7", "123:", "123:-1" and "1:2:3" fail.
            if (string.IsNullOrEmpty(id) || id.Length > 40) return false;
            int c = id.IndexOf(':');
            return c > 0 && c < id.Length - 1
                && long.TryParse(id.Substring(0, c), NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                && uint.TryParse(id.Substring(c + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
        }

        /// <summary>
        /// Clamps a configured limit to 1..HardCap: 0 or a negative value gives 1, and 50 gives 12.
        /// </summary>
        public static int Cap(int option) => Math.Max(1, Math.Min(HardCap, option));

        private static string F(float v)
        {
            // NaN and infinities are written as 0, so every coordinate field Decode reads is a
            // plain number. Otherwise at most one decimal is kept in invariant culture: 12.34
            // gives "12.3" and 5 gives "5".
            if (float.IsNaN(v) || float.IsInfinity(v)) v = 0f;
            return v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        public static string Encode(List<Entry> list)
        {
            // Entries with an invalid Id are skipped without a trace. Each remaining row has
            // fields Id, Name, Species, Stars, Saddled as 1 or 0, X, Y, Z and Seen. Name and
            // Species are sanitized here so they cannot carry '|' or ';'.
            var sb = new StringBuilder();
            foreach (Entry e in list)
            {
                if (!ValidId(e.Id)) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(e.Id).Append('|').Append(Sanitize(e.Name)).Append('|').Append(Sanitize(e.Species))
                  .Append('|').Append(e.Stars).Append('|').Append(e.Saddled ? 1 : 0).Append('|')
                  .Append(F(e.X)).Append('|').Append(F(e.Y)).Append('|').Append(F(e.Z)).Append('|').Append(e.Seen);
                // The tenth field only exists for the tames that are stabled: most of the list costs no
                // extra bytes and the Decode below still reads the old nine.
                if (e.Stabled) sb.Append('|').Append('1');
            }

            return sb.ToString();
        }

        public static List<Entry> Decode(string s)
        {
            var list = new List<Entry>();
            // Returns an empty list for null, empty, or any string over 4000 characters.
            if (string.IsNullOrEmpty(s) || s.Length > 4000) return list;
            foreach (string row in s.Split(';'))
            {
                string[] f = row.Split('|');
                // Rows with any other field count are skipped whole, not partly read.
                if (f.Length != 9 && f.Length != 10) continue;
                if (!ValidId(f[0])) continue;
                var e = new Entry { Id = f[0], Name = Sanitize(f[1]), Species = Sanitize(f[2]) };
                // A field that fails to parse leaves its value at 0, since TryParse sets its out
                // argument to the default on failure.
                int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Stars);
                // Out-of-range stars are clamped, so "5" reads as 3 and "-2" as 0.
                e.Stars = Math.Max(0, Math.Min(3, e.Stars));
                e.Saddled = f[4] == "1";
                float.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out e.X);
                float.TryParse(f[6], NumberStyles.Float, CultureInfo.InvariantCulture, out e.Y);
                float.TryParse(f[7], NumberStyles.Float, CultureInfo.InvariantCulture, out e.Z);
                long.TryParse(f[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Seen);
                e.Stabled = f.Length == 10 && f[9] == "1";
                // The first row for an Id wins. Reading stops at HardCap kept entries, so any
                // later rows are dropped.
                if (!list.Exists(o => o.Id == e.Id)) list.Add(e);
                if (list.Count >= HardCap) break;
            }

            return list;
        }

        public static int IndexOf(List<Entry> list, string id)
        {
            // Returns -1 for a null list or an empty id. Otherwise it gives the first exact,
            // case-sensitive match.
            if (list == null || string.IsNullOrEmpty(id)) return -1;
            return list.FindIndex(e => e.Id == id);
        }

        public static AddResult Add(List<Entry> list, Entry e, int cap)
        {
            // An existing Id is replaced in place whatever the cap, so a full list still takes
            // updates. Only a new Id is refused with Full, once Cap(cap) entries are held. The
            // caller's entry object is the one stored, and its Name may be overwritten.
            if (list == null || e == null || !ValidId(e.Id)) return AddResult.Invalid;
            int i = IndexOf(list, e.Id);
            if (i >= 0)
            {
                // An update without a name keeps the one we have.
                Entry old = list[i];
                // A name that sanitizes to empty, such as "<>", also counts as missing.
                if (string.IsNullOrEmpty(Sanitize(e.Name))) e.Name = old.Name;
                list[i] = e;
                return AddResult.Updated;
            }

            if (list.Count >= Cap(cap)) return AddResult.Full;
            list.Add(e);
            return AddResult.Added;
        }

        public static bool Remove(List<Entry> list, string id, ref string active)
        {
            // A null list or an unknown id returns false and leaves active untouched.
            int i = IndexOf(list, id);
            if (i < 0) return false;
            list.RemoveAt(i);
            // Clearing the caller's active id here keeps it from pointing at a removed entry.
            if (active == id) active = "";
            return true;
        }

        public static string Cycle(List<Entry> list, string active, int dir)
        {
            // Moves forward for dir >= 0 and back otherwise, wrapping at both ends. With 3
            // entries, active at 0 and dir -1: ((0-1)%3+3)%3 = 2, the last entry.
            if (list == null || list.Count == 0) return "";
            int i = IndexOf(list, active);
            // With no listed active id, the cycle starts at the first entry going forward or the
            // last going back.
            if (i < 0) return dir >= 0 ? list[0].Id : list[list.Count - 1].Id;
            int n = ((i + (dir >= 0 ? 1 : -1)) % list.Count + list.Count) % list.Count;
            return list[n].Id;
        }

        public static string ResolveActive(List<Entry> list, string active, bool autoSet)
        {
            // A still-listed active id is kept. Otherwise the first entry's Id is returned when
            // autoSet is on and the list is not empty, and "" in every other case.
            if (list != null && IndexOf(list, active) >= 0) return active;
            if (!autoSet || list == null || list.Count <= 0) return "";
            return list[0].Id;
        }

        public static string Describe(Entry e)
        {
            if (e == null) return "";
            // Falls back to the species when there is no name, giving for example "Bob (Wolf, 2
            // star)" or "Lox (Lox, no star)".
            string name = string.IsNullOrEmpty(e.Name) ? e.Species : e.Name;
            string stars = e.Stars <= 0 ? "no star" : e.Stars + " star";
            return name + " (" + e.Species + ", " + stars + ")";
        }

        public static string Ago(long seen, long now)
        {
            // A seen of 0 or less means never seen. A now earlier than seen counts as age 0.
            if (seen <= 0) return "never seen";
            long d = Math.Max(0, now - seen);
            // Values are treated as seconds. Under 90 is just now, under 5400 whole minutes, under
            // 172800 whole hours, else whole days. So 4000 gives "66 min ago", 7200 "2 h ago" and
            // 200000 "2 days ago".
            if (d < 90) return "just now";
            if (d < 90 * 60) return (d / 60) + " min ago";
            if (d < 48 * 3600) return (d / 3600) + " h ago";
            return (d / 86400) + " days ago";
        }

        // True when the tame sits within our parking zone.
        public static bool IsParked(float x, float z) =>
            Math.Abs(x - ParkX) < ParkRadius && Math.Abs(z - ParkZ) < ParkRadius;

        // Whose stamp a tame carries, seen from the local player.
        public static Stamp StampOf(long stamp, long playerId)
        {
            // A player id of 0 is checked first, so an unready player gives NoPlayer even when the
            // stamp is also 0.
            if (playerId == 0) return Stamp.NoPlayer;
            if (stamp == 0) return Stamp.None;
            return stamp == playerId ? Stamp.Mine : Stamp.Other;
        }

        // A tame in our list that has lost its stamp needs a new one.
        public static bool NeedsRestamp(bool inMyList, Stamp s) => inMyList && s == Stamp.None;

        // A loaded, unstabled tame that is not stamped as ours gets a more specific answer than NotYours.
        public static Recall CanRecall(bool stabled, bool loaded, Stamp stamp, bool tame, bool riddenByOther,
            bool inCombat, float cooldownLeft, bool persistent)
        {
            // NotStamped and OtherPlayer are given only for a loaded, unstabled tame. In every
            // other case the bool overload runs, where any stamp other than Mine reaches NotYours
            // after the stabled and loaded checks.
            if (!stabled && loaded)
            {
                if (stamp == Stamp.None) return Recall.NotStamped;
                if (stamp == Stamp.Other || stamp == Stamp.NoPlayer) return Recall.OtherPlayer;
            }

            return CanRecall(stabled, loaded, stamp == Stamp.Mine, tame, riddenByOther, inCombat, cooldownLeft, persistent);
        }

        // Why a stamp keeps a tame from being recalled.
        public static string StampText(Stamp s, string name)
        {
            switch (s)
            {
                case Stamp.None: return name + " has lost its Stable registration: stand next to it and try again (it is re-registered for you)";
                case Stamp.Other: return name + " is registered in another player's Stable";
                case Stamp.NoPlayer: return "Your character is not ready yet: try again in a moment";
                // Mine has no message.
                default: return "";
            }
        }

        // The first check that fails decides the answer.
        public static Recall CanRecall(bool stabled, bool loaded, bool stampMine, bool tame, bool riddenByOther,
            bool inCombat, float cooldownLeft, bool persistent)
        {
            // Order decides ties: a stabled tame reports AlreadyStabled even when unloaded, and a
            // tame both in combat and on cooldown reports Combat. NotSafe appears only when every
            // other check passes.
            if (stabled) return Recall.AlreadyStabled;
            if (!loaded) return Recall.NotLoaded;
            if (!stampMine) return Recall.NotYours;
            if (!tame) return Recall.NotTame;
            if (riddenByOther) return Recall.Ridden;
            if (inCombat) return Recall.Combat;
            if (cooldownLeft > 0f) return Recall.Cooldown;
            if (!persistent) return Recall.NotSafe;
            return Recall.Ok;
        }

        public static string RecallText(Recall r, string name)
        {
            switch (r)
            {
                case Recall.Ok: return name + " returns to the stable";
                case Recall.AlreadyStabled: return name + " is already in the stable";
                case Recall.NotLoaded: return name + " is not near enough to be recalled (it must be loaded in the world around you)";
                case Recall.Ridden: return name + " is being ridden";
                case Recall.Combat: return "Not while " + name + " or you are in combat";
                case Recall.Cooldown: return "Not so fast: wait a moment before recalling again";
                case Recall.NotYours: return name + " is not registered to you";
                // Both stamp verdicts reuse StampText, so the recall path and the stamp path show
                // the same wording.
                case Recall.NotStamped: return StampText(Stamp.None, name);
                case Recall.OtherPlayer: return StampText(Stamp.Other, name);
                case Recall.NotTame: return name + " is not tame any more";
                case Recall.NotSafe: return name + " cannot be stabled safely (it would not be saved): leave it where it is";
                default: return "";
            }
        }

        // Whether a stabled tame may be brought out to a spot no more than 12 m away.
        public static Unpark CanUnpark(bool found, bool flagStabled, bool stampMine, bool tame,
            float spotDistance, float cooldownLeft)
        {
            if (!found) return Unpark.Missing;
            if (!flagStabled) return Unpark.NotStabled;
            if (!stampMine) return Unpark.NotYours;
            if (!tame) return Unpark.NotTame;
            // Written as !(>= 0) so that NaN, which fails every comparison, is refused along with
            // negative distances and anything over 12.
            if (!(spotDistance >= 0f) || spotDistance > 12f) return Unpark.TooFarSpot;
            if (cooldownLeft > 0f) return Unpark.Cooldown;
            return Unpark.Ok;
        }

        // Change whether a tame is in the barn without touching its name or spot. Returns false only
        // when the tame is not in the list.
        public static bool SetStabled(List<Entry> list, string id, bool stabled)
        {
            int i = IndexOf(list, id);
            if (i < 0) return false;
            // Asking for the value the entry already has returns true with no change.
            if (list[i].Stabled == stabled) return true;
            Entry o = list[i];
            // A new Entry object replaces the old one, so anything still holding the earlier
            // object keeps its old flag.
            list[i] = new Entry { Id = o.Id, Name = o.Name, Species = o.Species, Stars = o.Stars,
                Saddled = o.Saddled, X = o.X, Y = o.Y, Z = o.Z, Seen = o.Seen, Stabled = stabled };
            return true;
        }

        // A stabled tame cannot be released.
        public static bool CanRelease(Entry e) => e != null && !e.Stabled;

        /// <summary>
        /// One tame as stored in the list. Id is the only key lookups use. Encode writes X, Y and Z
        /// with one decimal, and Ago reads Seen as a time in seconds.
        /// </summary>
        public sealed class Entry
        {
            public string Id = "";
            public string Name = "";
            public string Species = "";
            public int Stars;
            public bool Saddled;
            public float X;
            public float Y;
            public float Z;
            public long Seen;
            public bool Stabled;
        }

        /// <summary>
        /// Updated means the Id was already present. Full means a new Id would pass the cap.
        /// </summary>
        public enum AddResult { Invalid, Added, Updated, Full }
        public enum Recall { Ok, AlreadyStabled, NotLoaded, Ridden, Combat, Cooldown, NotYours, NotSafe, NotTame,
            NotStamped, OtherPlayer }
        /// <summary>
        /// NoPlayer means the local player id was 0.
        /// </summary>
        public enum Stamp { Mine, None, Other, NoPlayer }
        public enum Unpark { Ok, NotStabled, NotYours, NotTame, TooFarSpot, Cooldown, Missing }
    }
}
