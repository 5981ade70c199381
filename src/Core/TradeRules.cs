using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrilio.Core
{
    // What the host knows about one prefab that is on offer.
    public class TradeItemInfo
    {
        public bool Known;       // the host's own ObjectDB has it
        public bool Quest;       // a quest item
        public int MaxStack = 1;
        public int MaxQuality = 1;
        public float MaxDurability = 100;
    }

    public class TradeLimits
    {
        public int MaxSlots = 6;              // how many stacks one side can put in
        public int MaxCoins = 1000000;        // 0 = no limit
        public bool AllowCoins = true;
        public HashSet<string> Blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    // The host's half of the rules. It says what is allowed and nothing
    // about how items are taken out of the world, so all of it can be
    // checked without a running game.
    public static class TradeRules
    {
        /// <summary>
        /// Returns null when the offer is allowed, otherwise the first reason found, which is meant
        /// for the player. A null from info counts as an unknown item.
        /// </summary>
        public static string Validate(TradeOffer o, Func<string, TradeItemInfo> info, TradeLimits lim)
        {
            if (o == null) return "bad offer";
            if (o.Coins < 0) return "negative coins";
            if (o.Coins > 0 && !lim.AllowCoins) return "coins are not allowed in trades here";
            if (lim.MaxCoins > 0 && o.Coins > lim.MaxCoins)
                return "more than the coin limit (" + lim.MaxCoins + ")";
            if (o.Items.Count > lim.MaxSlots) return "too many item slots";
            if (o.Text.Length > TradeCodec.MaxText) return "offer too large";
            foreach (var it in o.Items)
            {
                // Coins travel in the Coins field, never as an item stack.
                if (string.IsNullOrEmpty(it.Prefab) || it.Prefab == "Coins")
                    return "item not tradable as a stack (" + it.Prefab + ")";
                // Blocked ignores case and is checked before the prefab lookup.
                if (lim.Blocked.Contains(it.Prefab)) return it.Prefab + " can not be traded";
                var ii = info(it.Prefab);
                if (ii == null || !ii.Known) return "unknown item " + it.Prefab;
                if (ii.Quest) return it.Prefab + " is a quest item";
                // Math.Max keeps a stack of 1 legal even when MaxStack is 0 or less.
                if (it.Stack < 1 || it.Stack > Math.Max(1, ii.MaxStack))
                    return "bad stack size for " + it.Prefab;
                if (it.Quality < 1 || it.Quality > Math.Max(1, ii.MaxQuality))
                    return "bad quality for " + it.Prefab;
                if (it.Variant < 0 || it.Variant > 64 || it.WorldLevel < 0 || it.WorldLevel > 100)
                    return "bad item data for " + it.Prefab;
                // The 0.01 allows for float rounding: with MaxDurability 100, 100.005 passes and
                // 100.02 fails.
                if (it.Durability < 0 || it.Durability > ii.MaxDurability + 0.01f)
                    return "bad durability for " + it.Prefab;
                if (it.CrafterName != null && it.CrafterName.Length > TradeCodec.MaxName)
                    return "bad crafter name";
                if (it.Data.Count > TradeCodec.MaxDataEntries
                    || it.Data.Any(kv => kv.Key.Length == 0 || kv.Key.Length > TradeCodec.MaxKey
                                         || (kv.Value ?? "").Length > TradeCodec.MaxValue))
                    return "bad custom data on " + it.Prefab;
            }
            return null;
        }

        // Drops control characters and clips to max.
        public static string Sanitize(string s, int max)
        {
            if (s == null) return "";
            // Only chars below space and DEL are dropped; every other char stays.
            s = new string(s.Where(c => c >= ' ' && c != 127).ToArray());
            // For example, a 70-char name with max 64 keeps its first 64 chars.
            return s.Length <= max ? s : s.Substring(0, max);
        }

        /// <summary>
        /// Aborting is possible only up to Preparing. From Committed on, a trade only moves
        /// forward.
        /// </summary>
        public enum Phase
        {
            Invited,   // B has not answered yet
            Open,      // both building offers
            Preparing, // both accepted, both taking their half out
            Committed, // both taken out, both must put theirs in
            Done,
            Aborted,
        }
    }

    public class TradeSession
    {
        public string Id = TradeCodec.NewId();
        public TradeRules.Phase Phase;
        /// <summary>
        /// Every per-side array is indexed by the side from SideOfPeer, 0 or 1.
        /// </summary>
        public readonly long[] Peer = new long[2];
        public readonly long[] PlayerId = new long[2];
        public readonly string[] Name = { "", "" };
        public readonly string[] Host = { "", "" };
        public readonly string[] OfferText = { "0#", "0#" };
        /// <summary>
        /// These match the default "0#" texts, so Combined is defined before anyone makes an offer.
        /// </summary>
        public readonly string[] Hash = { TradeCodec.Hash("0#"), TradeCodec.Hash("0#") };
        public readonly bool[] Locked = new bool[2];
        public readonly bool[] Accepted = new bool[2];
        public readonly bool[] Prepared = new bool[2];  // took their half out
        public readonly bool[] Delivered = new bool[2]; // put their half in
        public int Version;                             // bumps on every change the other side can see
        public double Created, Changed;
        public string AbortWhy = "";

        /// <summary>
        /// Recomputed on each read, so any offer change makes an Accept built on an older view
        /// fail.
        /// </summary>
        public string Combined { get { return TradeCodec.Combined(Id, Hash[0], Hash[1]); } }

        /// <summary>
        /// Committed is not live because it can no longer be aborted.
        /// </summary>
        public bool Live
        {
            get { return Phase == TradeRules.Phase.Invited || Phase == TradeRules.Phase.Open || Phase == TradeRules.Phase.Preparing; }
        }

        public int SideOfPeer(long peer)
        {
            if (Peer[0] == peer) return 0;
            if (Peer[1] == peer) return 1;
            // -1 means the peer is not in this trade, and callers must check for it before
            // indexing.
            return -1;
        }

        // Any change to an offer is a renegotiation, so the locks and
        // acceptances go
        private void ResetFlags()
        {
            Locked[0] = Locked[1] = Accepted[0] = Accepted[1] = false;
            Version++;
        }

        public string Respond(bool yes)
        {
            if (Phase != TradeRules.Phase.Invited) return "no invite pending";
            if (!yes) { Abort("declined"); return null; }
            Phase = TradeRules.Phase.Open;
            return null;
        }

        /// <summary>
        /// The text and hash are stored as given; Validate is not called here.
        /// </summary>
        public string SetOffer(int side, string text, string hash)
        {
            if (Phase != TradeRules.Phase.Open) return "trade is not open";
            if (Locked[side]) return "unlock to change your offer";
            OfferText[side] = text;
            Hash[side] = hash;
            ResetFlags();
            return null;
        }

        public string Lock(int side)
        {
            if (Phase != TradeRules.Phase.Open) return "trade is not open";
            Locked[side] = true;
            // Locking again withdraws this side's own acceptance.
            Accepted[side] = false;
            return null;
        }

        public string Unlock(int side)
        {
            if (Phase != TradeRules.Phase.Open) return "trade is not open";
            // Either side unlocking takes both locks off, because a trade that one
            // of them has stepped away from is not one the other can finish.
            ResetFlags();
            return null;
        }

        // "both" is true the moment the second side agrees, and nowhere else.
        public string Accept(int side, string combined, out bool both)
        {
            both = false;
            if (Phase != TradeRules.Phase.Open) return "trade is not open";
            if (!Locked[0] || !Locked[1]) return "both sides must lock in first";
            // Accepting means accepting exactly these two offers under this id.
            if (!string.Equals(combined, Combined, StringComparison.Ordinal))
                return "the offers changed, look again";
            Accepted[side] = true;
            if (Accepted[0] && Accepted[1]) { both = true; Phase = TradeRules.Phase.Preparing; }
            return null;
        }

        public bool MarkPrepared(int side)
        {
            if (Phase != TradeRules.Phase.Preparing) return false;
            Prepared[side] = true;
            // A call outside Preparing records nothing and returns false.
            return Prepared[0] && Prepared[1];
        }

        public void Commit()
        {
            // Does nothing unless both halves are out.
            if (Phase == TradeRules.Phase.Preparing && Prepared[0] && Prepared[1])
                Phase = TradeRules.Phase.Committed;
        }

        // Returns true once the second side's half is in, i.e. the trade is over.
        public bool MarkDelivered(int side)
        {
            // Done is allowed so that a repeated delivery report still returns true.
            if (Phase != TradeRules.Phase.Committed && Phase != TradeRules.Phase.Done) return false;
            Delivered[side] = true;
            if (Delivered[0] && Delivered[1]) Phase = TradeRules.Phase.Done;
            return Phase == TradeRules.Phase.Done;
        }

        public bool Abort(string why)
        {
            if (Phase == TradeRules.Phase.Committed || Phase == TradeRules.Phase.Done
                || Phase == TradeRules.Phase.Aborted) return false; // too late, goods may already be moving
            Phase = TradeRules.Phase.Aborted;
            AbortWhy = why ?? "";
            return true;
        }
    }
}
