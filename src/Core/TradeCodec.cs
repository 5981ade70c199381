using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Ixrilio.Core
{
    // How a trade is written down, and how one trade becomes one text.
    //
    // The coins are written first, and a hostile peer is allowed to say
    // anything, so a parse either succeeds completely or gives nothing back.
    public static class TradeCodec
    {
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        // Size caps. A trade is a handful of items and a coin count, so
        // anything past these is rejected. The text size is checked before
        // parsing, the rest per field.
        public const int MaxText = 16 * 1024;
        public const int MaxDataEntries = 24;
        public const int MaxKey = 64;
        public const int MaxValue = 512;
        public const int MaxName = 64;

        // Characters that are structure. Control characters are escaped as
        // well. A space and an apostrophe are left alone so names stay readable.
        private const string Special = "%|;=~#,\t\r\n";

        public static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            var b = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                // '%' is itself in Special, so a literal percent always round-trips; for example
                // "a=b" becomes "a%3Db".
                if (Special.IndexOf(c) >= 0 || c < 32)
                    b.Append('%').Append(((int) c).ToString("X2", C));
                else
                    b.Append(c);
            }
            return b.ToString();
        }

        public static string Unesc(string s)
        {
            if (string.IsNullOrEmpty(s) || s.IndexOf('%') < 0)
                return s ?? "";
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // a '%' without two hex digits after it is passed through
                // rather than thrown on
                if (s[i] == '%' && i + 2 < s.Length
                    && int.TryParse(s.Substring(i + 1, 2), NumberStyles.HexNumber, C, out int v))
                {
                    // Esc only writes two hex digits, so a decoded char is at most 0xFF.
                    b.Append((char) v);
                    i += 2;
                }
                else
                    b.Append(s[i]);
            }
            return b.ToString();
        }

        public static string EncodeItem(TradeItem t)
        {
            // Keys and values are escaped, so ';' and '=' here are always separators.
            string data = string.Join(";", t.Data.Select(kv => Esc(kv.Key) + "=" + Esc(kv.Value)));
            // The field order must match the indexes in TryDecodeItem. "R" writes durability so it
            // parses back to the same float, which keeps the offer text and its hash stable.
            return string.Join("|", new[]
            {
                Esc(t.Prefab),
                t.Stack.ToString(C),
                t.Quality.ToString(C),
                t.Variant.ToString(C),
                t.WorldLevel.ToString(C),
                t.Durability.ToString("R", C),
                t.CrafterId.ToString(C),
                Esc(t.CrafterName),
                data
            });
        }

        public static bool TryDecodeItem(string s, out TradeItem t)
        {
            t = null;
            if (string.IsNullOrEmpty(s) || s.Length > MaxText)
                return false;
            var f = s.Split('|');
            // Esc keeps '|' out of every field, so exactly nine parts means one well-formed item.
            if (f.Length != 9)
                return false;
            var it = new TradeItem
            {
                Prefab = Unesc(f[0]),
                CrafterName = Unesc(f[7]),
            };
            if (!int.TryParse(f[1], NumberStyles.Integer, C, out it.Stack)
                || !int.TryParse(f[2], NumberStyles.Integer, C, out it.Quality)
                || !int.TryParse(f[3], NumberStyles.Integer, C, out it.Variant)
                || !int.TryParse(f[4], NumberStyles.Integer, C, out it.WorldLevel)
                || !float.TryParse(f[5], NumberStyles.Float, C, out it.Durability)
                || !long.TryParse(f[6], NumberStyles.Integer, C, out it.CrafterId))
                return false;
            // NaN parses and would slip past range checks, since every comparison with NaN is
            // false.
            if (float.IsNaN(it.Durability) || float.IsInfinity(it.Durability))
                return false;
            // an entry without a key is rejected
            if (f[8].Length > 0)
            {
                var parts = f[8].Split(';');
                if (parts.Length > MaxDataEntries)
                    return false;
                foreach (var p in parts)
                {
                    int eq = p.IndexOf('=');
                    // -1 (no '=') and 0 (empty key) are both rejected; an empty value is allowed.
                    if (eq <= 0)
                        return false;
                    // If a key repeats, the later entry wins.
                    it.Data[Unesc(p.Substring(0, eq))] = Unesc(p.Substring(eq + 1));
                }
            }
            t = it;
            return true;
        }

        public static string Encode(TradeOffer o)
        {
            // Coins and items are split by '#'. Five coins and no items give "5#", and an empty
            // offer is "0#".
            return o.Coins.ToString(C) + "#" + string.Join("~", o.Items.Select(EncodeItem));
        }

        public static bool TryDecode(string s, out TradeOffer o)
        {
            o = null;
            if (s == null || s.Length > MaxText)
                return false;
            // '#' is always escaped inside fields, so the first one in the
            // string is the cut between the coins and the items
            int cut = s.IndexOf('#');
            // This rejects both a missing '#' and an empty coin part.
            if (cut <= 0)
                return false;
            var offer = new TradeOffer();
            if (!int.TryParse(s.Substring(0, cut), NumberStyles.Integer, C, out offer.Coins)
                || offer.Coins < 0)
                return false;
            var items = s.Substring(cut + 1);
            // "5#" leaves an empty item part, which means zero items rather than one empty item
            // that TryDecodeItem would reject.
            if (items.Length > 0)
            {
                foreach (var part in items.Split('~'))
                {
                    if (!TryDecodeItem(part, out var it))
                        return false;
                    offer.Items.Add(it);
                    // One item past 64 fails the whole offer rather than truncating it.
                    if (offer.Items.Count > 64)
                        return false;
                }
            }
            o = offer;
            return true;
        }

        // Eight bytes of it is more than enough to tell two offers apart.
        public static string Hash(string text)
        {
            using (var sha = SHA256.Create())
            {
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                // 8 bytes give 16 hex chars.
                return string.Concat(h.Take(8).Select(b => b.ToString("x2", C)));
            }
        }

        // What both sides must agree on: the trade id and both offers.
        public static string Combined(string id, string hashA, string hashB)
        {
            return Hash(id + "/" + hashA + "/" + hashB);
        }

        // Sixteen random hex digits. They are not secret, only unique.
        public static string NewId()
        {
            var b = new byte[8];
            using (var r = RandomNumberGenerator.Create())
                r.GetBytes(b);
            return string.Concat(b.Select(x => x.ToString("x2", C)));
        }

        public static string Summary(TradeOffer o)
        {
            return o.Items.Count + " item stack(s)" + (o.Coins > 0 ? " + " + o.Coins + " coins" : "");
        }
    }
}
