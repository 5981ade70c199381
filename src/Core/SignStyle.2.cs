using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixrilio.Core
{
    // A per-sign text style held in plain fields and rendered as rich-text tag runs.
    public class SignStyle
    {
        public string Font = "";   // TMP font asset name; "" = sign default
        public int Size = 100;     // percent; 100 = identity
        public string Align = "";  // rich-text horizontal align name; "" = default
        public string Color = "";  // "#RRGGBB"
        public string Gradient = ""; // "" = flat colour
        public string Mark = "";   // highlighter "#RRGGBBAA"
        public int LineHeight;     // percent; 0 = identity
        public int CSpace;         // character spacing, hundredths of an em
        public int VOffset;        // vertical shift, hundredths of an em
        public int Rotate;         // degrees; 0 = identity
        public bool Bold;          // binary faces
        public bool Italic;
        public bool Underline;
        public bool Strike;
        public bool Upper;
        public bool Small;

        /// <summary>
        /// A gradient with no other tag still counts as styling, because baking it changes the
        /// text.
        /// </summary>
        public bool IsEmpty => Open().Length == 0 && Gradient.Length == 0;

        public SignStyle Clone() => (SignStyle)MemberwiseClone();

        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        List<(string Tag, string Arg)> Tags()
        {
            var r = new List<(string, string)>();
            if (Font.Length > 0) r.Add(("font", "\"" + Font + "\""));
            // Sizes of 0 or less are never emitted, the same as 100%.
            if (Size != 100 && Size > 0) r.Add(("size", Size.ToString(C) + "%"));
            if (LineHeight > 0) r.Add(("line-height", LineHeight.ToString(C) + "%"));
            if (Align.Length > 0) r.Add(("align", Align));
            if (Color.Length > 0 && Gradient.Length == 0) r.Add(("color", Color));
            if (Mark.Length > 0) r.Add(("mark", Mark));
            // Hundredths of an em are written as em with at most two decimals. For example, 150
            // becomes "1.5em".
            if (CSpace != 0) r.Add(("cspace", (CSpace / 100f).ToString("0.##", C) + "em"));
            if (VOffset != 0) r.Add(("voffset", (VOffset / 100f).ToString("0.##", C) + "em"));
            if (Rotate != 0) r.Add(("rotate", Rotate.ToString(C)));
            if (Upper) r.Add(("uppercase", null));
            if (Small) r.Add(("smallcaps", null));
            if (Bold) r.Add(("b", null));
            if (Italic) r.Add(("i", null));
            if (Underline) r.Add(("u", null));
            if (Strike) r.Add(("s", null));
            return r;
        }

        public string Open() =>
            string.Concat(Tags().Select(t => t.Arg == null ? "<" + t.Tag + ">" : "<" + t.Tag + "=" + t.Arg + ">"));

        public string Close() =>
            string.Concat(Tags().AsEnumerable().Reverse().Select(t => "</" + t.Tag + ">"));

        // ---------------------------------------------------------------
        // Gradient baking: per-character flat colour runs between the two
        // endpoints, scaled over the visible characters of the body.
        // ---------------------------------------------------------------

        static readonly Regex tagRx = new Regex("<[^<>]*>");
        // A baked gradient: <color=#RRGGBB>c</color> per character.
        static readonly Regex gradRx = new Regex(
            "<color=(#[0-9A-Fa-f]{6})>((?:[\\uD800-\\uDBFF][\\uDC00-\\uDFFF])|[^<])</color>");

        public static string ApplyGradient(string body, string from, string to)
        {
            if (!TryHex(from, out var a) || !TryHex(to, out var b)) return body;
            var parts = Split(body);
            int visible = parts.Count(p => !p.Tag && !char.IsWhiteSpace(p.Ch));
            if (visible == 0) return body;
            var sb = new StringBuilder();
            int seen = 0;
            foreach (var p in parts)
            {
                // Tags and whitespace pass through uncoloured and don't advance the gradient
                // position.
                if (p.Tag || char.IsWhiteSpace(p.Ch)) { sb.Append(p.Text); continue; }
                // Spread colours evenly over the visible characters. With 3 visible, t is 0, 0.5
                // and 1, so from #000000 to #FF0000 the middle one gets R = round(127.5) = 128,
                // which is 80 in hex.
                float t = visible == 1 ? 0f : (float)seen / (visible - 1);
                seen++;
                int r = (int)Math.Round(a.R + (b.R - a.R) * t);
                int g = (int)Math.Round(a.G + (b.G - a.G) * t);
                int bl = (int)Math.Round(a.B + (b.B - a.B) * t);
                sb.Append($"<color=#{r:X2}{g:X2}{bl:X2}>").Append(p.Text).Append("</color>");
            }
            return sb.ToString();
        }

        static List<(bool Tag, char Ch, string Text)> Split(string s)
        {
            var r = new List<(bool, char, string)>();
            for (int i = 0; i < s.Length; i++)
            {
                // A '<' that doesn't start a complete tag is treated as an ordinary character.
                var m = s[i] == '<' ? tagRx.Match(s, i) : null;
                if (m != null && m.Success && m.Index == i)
                {
                    r.Add((true, '\0', m.Value));
                    i += m.Length - 1;
                }
                else if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length)
                {
                    // A surrogate pair is kept as one element, so it gets one colour run and
                    // counts as one visible character.
                    r.Add((false, s[i], s.Substring(i, 2)));
                    i++;
                }
                else
                    r.Add((false, s[i], s[i].ToString()));
            }
            return r;
        }

        public static bool TryHex(string s, out (int R, int G, int B) c)
        {
            c = (0, 0, 0);
            // Both #RRGGBB and #RRGGBBAA are accepted, but only the RGB bytes are read and any
            // alpha is ignored.
            if (string.IsNullOrEmpty(s) || s[0] != '#' || (s.Length != 7 && s.Length != 9)) return false;
            try
            {
                c = (Convert.ToInt32(s.Substring(1, 2), 16),
                     Convert.ToInt32(s.Substring(3, 2), 16),
                     Convert.ToInt32(s.Substring(5, 2), 16));
                return true;
            }
            catch { return false; }
        }

        // ---------------------------------------------------------------
        // Compose: open tags + body (gradient-baked) + close tags; shrink
        // the body until the whole result fits the cap, then retry without
        // the gradient. An empty style only cuts the body to the cap.
        // ---------------------------------------------------------------

        public static string Compose(SignStyle st, string body, int cap)
        {
            string Build(string g, bool grad)
            {
                string core = st.Gradient.Length > 0 && st.Color.Length > 0 && grad
                    ? ApplyGradient(g, st.Color, st.Gradient) : g;
                return st.Open() + core + st.Close();
            }
            body = body ?? "";
            // A cap of zero or less means no limit.
            if (cap <= 0) cap = int.MaxValue;
            if (st == null || st.IsEmpty)
            {
                return body.Length <= cap ? body : body.Substring(0, cap);
            }
            for (int pass = 0; pass < 2; pass++)
            {
                // The second pass drops gradient baking, which costs about 23 extra characters per
                // visible character. It only runs when a gradient could have been the reason the
                // first pass failed.
                if (pass == 1 && st.Gradient.Length == 0) break;
                for (int len = body.Length; len >= 0; len--)
                {
                    var r = Build(SafeCut(body, len), pass == 0);
                    if (r.Length <= cap) return r;
                    // If the tags plus the gradient-free cost of an empty body already exceed the
                    // cap, shrinking further can't help. Stop this pass early instead of trying
                    // every length.
                    if (len > 0 && Build("", pass == 0).Length > cap) break;
                }
            }
            // When even an empty body can't fit with the tags, fall back to the raw body cut to
            // the cap, losing the style.
            return body.Length <= cap ? body : body.Substring(0, cap);
        }

        // Cut the body to a length that never splits a surrogate
        // pair or an open rich-text tag.
        static string SafeCut(string s, int len)
        {
            if (len >= s.Length) return s;
            // Don't end on a lone high surrogate. Step back so the pair stays whole.
            if (len > 0 && char.IsHighSurrogate(s[len - 1])) len--;
            int lt = s.LastIndexOf('<', Math.Max(0, len - 1));
            // If the cut lands inside a tag (its '>' is at or past len), cut before that tag's
            // '<'.
            if (lt >= 0 && s.IndexOf('>', lt) >= len) len = lt;
            return s.Substring(0, Math.Max(0, len));
        }

        // ---------------------------------------------------------------
        // Allowlist parser: leading run of supported opening tags, canonical
        // order, matched by an exact reversed closing run at the end.
        // ---------------------------------------------------------------

        static readonly string[] Order = { "font", "size", "line-height", "align", "color", "mark",
            "cspace", "voffset", "rotate", "uppercase", "smallcaps",
            "b", "i", "u", "s" };

        static readonly Regex openRx = new Regex(
            "^<(font|size|line-height|align|color|mark|cspace|voffset|rotate|uppercase|smallcaps|b|i|u|s)(?:=([^<>]*))?>");

        // Parse a stored body; out-body holds the payload with tags removed,
        // and the returned style is the extracted decoration (an empty style
        // means the text was not recognized).
        public static SignStyle Parse(string text, out string body)
        {
            body = text ?? "";
            var st = new SignStyle();
            if (body.Length == 0) return st;

            var opened = new List<string>();
            string rest = body;
            var seen = new HashSet<string>();
            while (true)
            {
                var m = openRx.Match(rest);
                if (!m.Success) break;
                // A repeated tag ends the opening run; whatever follows stays in the remainder,
                // which then has to end in the closing run.
                if (!seen.Add(m.Groups[1].Value)) break; // duplicate
                int ord = Array.IndexOf(Order, m.Groups[1].Value);
                // Tags must come in strictly increasing Order position, the same order Tags()
                // emits, so only text this class could have produced gets parsed.
                if (opened.Count > 0 && ord <= Array.IndexOf(Order, opened[opened.Count - 1])) break;
                // A colour tag round one letter is a gradient's first letter, not the style's colour.
                if (m.Groups[1].Value == "color" && gradRx.Match(rest) is { Success: true, Index: 0 }) break;
                if (!Set(st, m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : null)) break;
                opened.Add(m.Groups[1].Value);
                rest = rest.Substring(m.Length);
            }
            // When no tag is recognized and no letter is coloured alone, the input is returned
            // unchanged as the body, with an empty style. A gradient alone opens no tag.
            if (opened.Count == 0 && !gradRx.IsMatch(rest)) return new SignStyle();

            string closed = string.Concat(opened.AsEnumerable().Reverse().Select(t => "</" + t + ">"));
            // The closing run has to match the recognized opening run exactly, in reverse order.
            // If it doesn't, the text is treated as unstyled and body keeps the full original
            // text.
            if (!rest.EndsWith(closed, StringComparison.Ordinal)) return new SignStyle();
            string inner = rest.Substring(0, rest.Length - closed.Length);

            // Gradient detection: every visible char individually coloured,
            // first = leading colour, last = trailing.
            if (!opened.Contains("color"))
            {
                var grad = gradRx.Matches(inner);
                if (grad.Count > 0 && grad[0].Index == 0)
                {
                    string joined = gradRx.Replace(inner, "$2");
                    // Every visible non-whitespace character has to be its own colored run. A
                    // partly colored body is kept as plain text rather than taken as a gradient.
                    if (Split(joined).Count(p => !p.Tag && !char.IsWhiteSpace(p.Ch)) == grad.Count)
                    {
                        st.Color = grad[0].Groups[1].Value.ToUpperInvariant();
                        st.Gradient = grad[grad.Count - 1].Groups[1].Value.ToUpperInvariant();
                        // A single colored character bakes only the start colour (t = 0), so the
                        // end colour can't be recovered. Both ends are set to it.
                        if (grad.Count == 1) st.Gradient = st.Color;
                        inner = joined;
                    }
                }
            }
            body = inner;
            return st;
        }

        static bool Set(SignStyle st, string tag, string v)
        {
            int Pct(string s) => int.Parse(s.TrimEnd('%'), C);
            // This is the inverse of the em formatting in Tags(). "1.5em" gives 150.
            int Em(string s) => (int)Math.Round(float.Parse(s.Replace("em", ""), C) * 100f);
            try
            {
                switch (tag)
                {
                    case "font": st.Font = (v ?? "").Trim('"'); return st.Font.Length > 0;
                    case "size": if (v == null || !v.EndsWith("%")) return false; st.Size = Pct(v); return true;
                    case "line-height": if (v == null || !v.EndsWith("%")) return false; st.LineHeight = Pct(v); return true;
                    case "align": st.Align = v ?? ""; return st.Align.Length > 0;
                    case "color": if (!TryHex(v, out _)) return false; st.Color = v.ToUpperInvariant(); return true;
                    case "mark": if (!TryHex(v, out _)) return false; st.Mark = v.ToUpperInvariant(); return true;
                    case "cspace": if (v == null || !v.EndsWith("em")) return false; st.CSpace = Em(v); return true;
                    case "voffset": if (v == null || !v.EndsWith("em")) return false; st.VOffset = Em(v); return true;
                    case "rotate": st.Rotate = int.Parse(v, C); return true;
                    // Face tags are only valid with no argument. Something like "<b=1>" is
                    // rejected and ends the opening run.
                    case "uppercase": st.Upper = v == null; return v == null;
                    case "smallcaps": st.Small = v == null; return v == null;
                    case "b": st.Bold = v == null; return v == null;
                    case "i": st.Italic = v == null; return v == null;
                    case "u": st.Underline = v == null; return v == null;
                    case "s": st.Strike = v == null; return v == null;
                }
            }
            catch { }
            return false;
        }

        // Compact serialization: open tags, colour, gradient and close tags.
        public string Serialize()
        {
            // The '|' separator assumes none of the fields contain '|'. If one does, the split in
            // FromSerialized gives the wrong count and returns null.
            return Open() + "|" + Color + "|" + Gradient + "|" + Close();
        }

        public static SignStyle FromSerialized(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var parts = s.Split('|');
            if (parts.Length != 4) return null;
            // Reassemble around a marker and reuse the parser.
            var st = Parse(parts[0] + "x" + parts[3], out var chk);
            // An empty open half means an empty style, which Parse reads as plain text. That case
            // is allowed even though chk is just the marker.
            if (chk != "x" && parts[0].Length > 0) return null; // tags didn't match payload marker
            // Colour and gradient are restored separately, because a style with a gradient
            // serializes no color tag.
            if (TryHex(parts[1], out _)) st.Color = parts[1];
            if (TryHex(parts[2], out _)) st.Gradient = parts[2];
            return st;
        }
    }
}
