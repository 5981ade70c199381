using System.Linq;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixrilio.Core;

/// <summary>
/// Text styling for a sign, written as rich-text tags that open before the text and close after it.
/// </summary>
public class SignStyle
{
    public string Font = "", Align = "", Color = "", Gradient = "", Mark = "";
    public int Size = 100, LineHeight;
    /// <summary>The spaces are in hundredths of an em, so a one-em letter space is 100.</summary>
    public int CSpace, VOffset, Rotate;
    public bool Bold, Italic, Underline, Strike, Upper, Small;
    public bool IsEmpty => Open().Length == 0 && Gradient.Length == 0;
    public SignStyle Clone() => (SignStyle)MemberwiseClone();
    private List<(string T, string V)> Tags()
    {
        var r = new List<(string, string)>();
        if (Font.Length > 0) r.Add(("font", "\"" + Font + "\""));
        // 100 is the default and non-positive sizes are ignored, so neither writes a tag.
        if (Size != 100 && Size > 0) r.Add(("size", Size.ToString(C) + "%"));
        if (LineHeight > 0) r.Add(("line-height", LineHeight.ToString(C) + "%"));
        if (Align.Length > 0) r.Add(("align", Align));
        // With a gradient, Color is its start colour, painted letter by letter instead.
        if (Color.Length > 0 && Gradient.Length == 0) r.Add(("color", Color));
        if (Mark.Length > 0) r.Add(("mark", Mark));
        // Hundredths become em: 150 is "1.5em", 5 is "0.05em".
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
    public string Open() => string.Concat(Tags().Select(t => t.V == null ? "<" + t.T + ">" : "<" + t.T + "=" + t.V + ">"));
    /// <summary>
    /// Closes run in reverse so every tag nests inside the one opened before it.
    /// </summary>
    public string Close() => string.Concat(Tags().AsEnumerable().Reverse().Select(t => "</" + t.T + ">"));
    /// <summary>
    /// One colour tag per letter, stepping evenly between two hex colours. Tags and whitespace are kept as they are.
    /// </summary>
    public static string ApplyGradient(string body, string from, string to)
    {
        if (!TryHex(from, out var a) || !TryHex(to, out var b)) return body;
        var parts = Split(body);
        int n = parts.Count(p => !p.IsTag && !char.IsWhiteSpace(p.Ch));
        if (n == 0) return body;
        var sb = new StringBuilder();
        int i = 0;
        foreach (var p in parts)
        {
            if (p.IsTag || char.IsWhiteSpace(p.Ch)) { sb.Append(p.Text); continue; }
            // t runs from 0 to 1 inclusive, and a single letter gets the start colour. Three
            // letters from #000000 to #FF0000 give red values 0, 128 and 255.
            float t = n == 1 ? 0 : i / (float)(n - 1);
            i++;
            int r = (int)Math.Round(a.R + (b.R - a.R) * t), g = (int)Math.Round(a.G + (b.G - a.G) * t), bl = (int)Math.Round(a.B + (b.B - a.B) * t);
            sb.Append($"<color=#{r:X2}{g:X2}{bl:X2}>").Append(p.Text).Append("</color>");
        }
        return sb.ToString();
    }
    /// <summary>Tags and characters, a surrogate pair one character so a cut never lands between its halves.</summary>
    private static List<(bool IsTag, char Ch, string Text)> Split(string s)
    {
        var r = new List<(bool, char, string)>();
        for (int i = 0; i < s.Length;)
        {
            // A match is tried only at '<' and must begin there; a '<' that opens no full tag
            // counts as a letter.
            var m = s[i] == '<' ? tagRx.Match(s, i) : null;
            if (m != null && m.Success && m.Index == i) { r.Add((true, '\0', m.Value)); i += m.Length; continue; }
            // A high surrogate at the very end has no partner and stays one character.
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length) { r.Add((false, s[i], s.Substring(i, 2))); i += 2; continue; }
            r.Add((false, s[i], s[i].ToString())); i++;
        }
        return r;
    }
    public static bool TryHex(string s, out (int R, int G, int B) c)
    {
        c = (0, 0, 0);
        // Takes #RRGGBB or #RRGGBBAA. Only the colour pairs are read, and bad hex digits throw
        // into the catch.
        if (string.IsNullOrEmpty(s) || s[0] != '#' || (s.Length != 7 && s.Length != 9)) return false;
        try { c = (Convert.ToInt32(s.Substring(1, 2), 16), Convert.ToInt32(s.Substring(3, 2), 16), Convert.ToInt32(s.Substring(5, 2), 16)); return true; }
        catch (Exception ex) { Diag.Quiet("SignStyle:88", ex); return false; }
    }

    /// <summary>
    /// A style and a body made into the text a sign is saved with: the style's open tags, the body, and the
    /// style closed again, the whole no longer than <paramref name="cap"/> characters. The body is shortened
    /// first; a gradient is dropped only when its tags alone are over the cap, and when even the plain style
    /// does not fit, the body is returned without tags.
    /// </summary>
    public static string Compose(SignStyle st, string body, int cap)
    {
        body = body ?? "";
        // A zero or negative cap means no limit.
        if (cap <= 0) cap = int.MaxValue; // no cap
        if (st == null || st.IsEmpty) return body.Length <= cap ? body : body.Substring(0, cap);
        foreach (bool grad in new[] { true, false })
        {
            // Without a gradient the second pass would build the same text again.
            if (!grad && st.Gradient.Length == 0) break;
            for (int k = body.Length; k >= 0; k--)
            {
                string text = Build(SafeCut(body, k), grad);
                if (text.Length <= cap) return text;
                // The tags are over the cap with any body, so shortening further cannot help.
                if (k > 0 && Build("", grad).Length > cap) break; // tags alone are over: drop to the next step down
            }
        }
        return body.Length <= cap ? body : body.Substring(0, cap); // the style's own tags are over the cap: plain
        // With a gradient set, the plain style writes no colour tag, so dropping the gradient
        // leaves the text uncoloured.
        string Build(string g, bool grad) => st.Open() + (grad && st.Gradient.Length > 0 && st.Color.Length > 0
            ? ApplyGradient(g, st.Color, st.Gradient) : g) + st.Close();
    }
    private static string SafeCut(string s, int len)
    {
        if (len >= s.Length) return s;
        // Backs off one so a surrogate pair is never halved.
        if (len > 0 && char.IsHighSurrogate(s[len - 1])) len--;
        // A '<' whose '>' falls at or past the cut is a tag being split, so the cut moves back to
        // before it. For "ab<b>cd" cut at 4, the '<' is at 2 and its '>' at 4, giving "ab". A '<'
        // with no '>' at all is kept as text, as Split does.
        int e = s.LastIndexOf('<', Math.Max(0, len - 1)); // never cut inside a tag
        if (e >= 0 && s.IndexOf('>', e) >= len) len = e;
        return s.Substring(0, Math.Max(0, len));
    }

    /// <summary>
    /// Reads the leading style tags into a style and returns what is left to show, or an empty style and the
    /// whole text when the tags are not there.
    /// </summary>
    public static SignStyle Parse(string text, out string body)
    {
        body = text ?? "";
        var st = new SignStyle();
        if (body.Length == 0) return st;
        // The open tags must come in the order Compose writes them, each once, and all of them must close in
        // reverse order at the very end of the text.
        var opens = new List<string>();
        string rest = body;
        var seen = new HashSet<string>();
        while (true)
        {
            var m = openRx.Match(rest);
            if (!m.Success || !seen.Add(m.Groups[1].Value)) break;
            int at = Array.IndexOf(Order, m.Groups[1].Value);
            // A tag earlier in Order than the last one read ends the run, as Compose never writes
            // that.
            if (opens.Count > 0 && at <= Array.IndexOf(Order, opens[opens.Count - 1])) break;
            // A colour tag round one letter is a gradient's first letter, not the style's colour.
            if (m.Groups[1].Value == "color" && gradRx.Match(rest) is { Success: true, Index: 0 }) break;
            // An unreadable value ends the run. That tag and everything after it stays in the
            // body.
            if (!Set(st, m.Groups[1].Value, m.Groups[2].Success ? m.Groups[2].Value : null)) break;
            opens.Add(m.Groups[1].Value);
            rest = rest.Substring(m.Length);
        }
        // No open tag and no letter coloured alone: plain text. A gradient alone writes no open tag.
        if (opens.Count == 0 && !gradRx.IsMatch(rest)) return new SignStyle();
        string close = string.Concat(opens.AsEnumerable().Reverse().Select(t => "</" + t + ">"));
        // Unless the closes end the text exactly, nothing is taken as style and the body stays the
        // whole text.
        if (!rest.EndsWith(close, StringComparison.Ordinal)) return new SignStyle();
        string inner = rest.Substring(0, rest.Length - close.Length);
        // A gradient is peeled back into its first and last colour when the body is one colour tag per letter
        // from its very start.
        if (!opens.Contains("color"))
        {
            var gs = gradRx.Matches(inner);
            if (gs.Count > 0 && gs[0].Index == 0)
            {
                string stripped = gradRx.Replace(inner, "$2");
                // Every visible letter must have had its own colour tag; otherwise the text is
                // left as written.
                if (Split(stripped).Count(p => !p.IsTag && !char.IsWhiteSpace(p.Ch)) == gs.Count)
                {
                    st.Color = gs[0].Groups[1].Value.ToUpperInvariant();
                    st.Gradient = gs[^1].Groups[1].Value.ToUpperInvariant();
                    if (gs.Count == 1) st.Gradient = st.Color;
                    inner = stripped;
                }
            }
        }
        body = inner;
        return st;
    }
    /// <summary>Applies one open tag and its value to a style.</summary>
    private static bool Set(SignStyle st, string tag, string v)
    {
        // "150%" is 150; a fraction like "1.5%" throws and the tag is refused.
        int Pct(string s) => int.Parse(s.TrimEnd('%'), C);
        // "0.05em" reads back as 5.
        int Em(string s) => (int)System.Math.Round(float.Parse(s.Replace("em", ""), C) * 100);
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
                // A flag tag must carry no value to count.
                case "uppercase": st.Upper = v == null; return v == null;
                case "smallcaps": st.Small = v == null; return v == null;
                case "b": st.Bold = v == null; return v == null;
                case "i": st.Italic = v == null; return v == null;
                case "u": st.Underline = v == null; return v == null;
                case "s": st.Strike = v == null; return v == null;
            }
        }
        catch (Exception ex) { Diag.Quiet("SignStyle:181", ex); }
        return false;
    }
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;
    // One colour tag per letter, closed on the letter itself; a surrogate pair counts as one letter.
    private static readonly System.Text.RegularExpressions.Regex gradRx = new(@"<color=(#[0-9A-Fa-f]{6})>((?:[\uD800-\uDBFF][\uDC00-\uDFFF])|[^<])</color>");
    private static readonly Regex tagRx = new("<[^<>]*>");
    /// <summary>
    /// Must list tags in the same order Tags adds them, as Parse rejects any other order.
    /// </summary>
    private static readonly string[] Order = { "font", "size", "line-height", "align", "color", "mark", "cspace", "voffset", "rotate", "uppercase", "smallcaps", "b", "i", "u", "s" };
    private static readonly Regex openRx = new Regex(@"^<(font|size|line-height|align|color|mark|cspace|voffset|rotate|uppercase|smallcaps|b|i|u|s)(?:=([^<>]*))?>");
    /// <summary>
    /// The open tags, the colour, the gradient and the close tags in one record separated by '|'.
    /// </summary>
    public string Serialize() => Open() + "|" + Color + "|" + Gradient + "|" + Close();
    public static SignStyle FromSerialized(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        // A '|' inside any value, such as a font name, changes the field count and the record is
        // rejected.
        var f = s.Split('|');
        if (f.Length != 4) return null;
        // The "x" stands in for a body so Parse can pair the open field with the close field;
        // getting exactly "x" back shows both fields held a matching, well-formed tag set.
        var st = Parse(f[0] + "x" + f[3], out string body);
        if (body != "x" && f[0].Length > 0) return null;
        // These fields carry what the tags cannot: while Gradient is set, Open writes no colour
        // tag. Only a valid hex value overwrites.
        if (TryHex(f[1], out _)) st.Color = f[1];
        if (TryHex(f[2], out _)) st.Gradient = f[2];
        return st;
    }
}

/// <summary>
/// Pure decisions for the smoothing module, kept free of Unity so each rule can be checked on its own.
/// </summary>
public static class SmoothRules
{
    public enum Step { Created, Null, NotReady, Gone }
    public enum Unload { Original, Defer }
    /// <summary>
    /// How many of <paramref name="need"/> outstanding items this frame may start, spreading them over the
    /// frames of length <paramref name="dt"/> left before <paramref name="timer"/> reaches
    /// <paramref name="interval"/>. A spent interval starts all of them at once.
    /// </summary>
    public static int FrameShare(int need, float timer, float interval, float dt)
    {
        if (need <= 0) return 0;
        // Also catches NaN, as every comparison with NaN is false.
        if (!(dt > 1e-5f)) dt = 1e-5f;
        float remaining = interval - timer;
        // With timer 0.25, interval 1 and dt 0.25, 3 frames are left, so 10 needed gives 4 this
        // frame.
        int frames = remaining <= 0f ? 1 : (int)System.Math.Ceiling(remaining / dt);
        if (frames < 1) frames = 1;
        // At most 1000 frames, so at least a thousandth of the work starts each frame.
        if (frames > 1000) frames = 1000;
        // Rounding up makes sure all are started by the last frame.
        return (need + frames - 1) / frames;
    }
    /// <summary>
    /// A lifetime raised by <paramref name="factor"/> when allowed, capped well below the integer limit.
    /// </summary>
    public static int Lifetime(int vanilla, float factor, bool allowed)
    {
        // A factor of 1 or less, or NaN, leaves the lifetime as it is. 3000 with 1.5 gives 4500.
        if (!allowed || !(factor > 1f) || vanilla <= 0) return vanilla;
        double q = (double)vanilla * factor;
        return q >= 1073741823 ? 1073741823 : (int)System.Math.Round(q);
    }
    /// <summary>
    /// Whether a logged error is to be treated as foreign. Only an owner that starts with this plugin's GUID
    /// and a declaring type of its own known to log through it count as ours.
    /// </summary>
    public static bool PatchForeign(string owner, string declaringType, string guid)
    {
        if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(guid) || !owner.StartsWith(guid, System.StringComparison.Ordinal)) return true; // not ours
        if (string.IsNullOrEmpty(declaringType)) return true;
        if (declaringType == "Ixrilio.Core.KnarrGuard") return false;
        if (declaringType == "Ixrilio.Modules.NetModule+MeterClient") return false;
        // Nested types count only through '+', so a type name that merely starts with the module's
        // name stays foreign.
        return declaringType != SmoothType && !declaringType.StartsWith(SmoothType + "+", System.StringComparison.Ordinal);
    }
    /// <summary>The smoothing module's type name, nested types included by its '+' prefix.</summary>
    public const string SmoothType = "Ixrilio.Modules.SmoothModule";
    /// <summary>Share of a frame the paced budget may take.</summary>
    public const float FrameFraction = 0.10f;
    /// <summary>Pending seconds before the unload valve may open.</summary>
    public const double ValveSeconds = 3600;
    /// <summary>Share of system RAM above which the unload valve opens.</summary>
    public const double ValveRamShare = 0.75;
    public const float QuietHold = 0.30f;
    /// <summary>
    /// The per-frame budget in milliseconds: the option's value, at most a tenth of the target frame time,
    /// and kept between 0.25 and 8 ms.
    /// </summary>
    public static float PacedBudgetMs(float optionMs, float smoothDt, int targetFps)
    {
        float ms = float.IsNaN(optionMs) ? 1.5f : optionMs;
        // A target frame rate wins, then a measured delta under one second, else 60 fps. At 144
        // fps a tenth of the frame is about 0.69 ms.
        double frame = targetFps > 0 ? 1.0 / targetFps : !float.IsNaN(smoothDt) && smoothDt > 0f && smoothDt < 1f ? smoothDt : 1.0 / 60;
        double budget = System.Math.Min(ms, FrameFraction * frame * 1000);
        return (float)System.Math.Max(0.25, System.Math.Min(8, budget));
    }
    /// <summary>Whether memory use is below its limits; a non-positive video memory limit is not checked.</summary>
    public static bool MemOk(long ramUsed, double ramLimit, long vramUsed, double vramLimit)
    {
        // An unknown use (zero or less) or a NaN limit counts as over.
        if (ramUsed <= 0 || double.IsNaN(ramLimit) || ramUsed >= ramLimit) return false;
        // A NaN limit, like one of zero or less, is not checked.
        if (vramLimit > 0 && vramUsed >= vramLimit) return false;
        return true;
    }
    /// <summary>Only an object that is not persistent and is held by its owner is destroyed now.</summary>
    public static bool DestroyNow(bool persistent, bool owner) => !persistent && owner;
    /// <summary>Whether the frame is one of normal play, past the grace time after loading.</summary>
    public static bool InPlayFrame(bool havePlayer, bool teleporting, bool connected, bool timeSkipping, float sinceLoading, float grace = 0.5f)
        => havePlayer && !teleporting && connected && !timeSkipping && sinceLoading >= grace;
    /// <summary>Whether a teleport has run for two seconds with its area loaded.</summary>
    public static bool TripBoostAllowed(bool teleporting, float teleportTimer, bool activeAreaLoaded)
        => teleporting && teleportTimer >= 2f && activeAreaLoaded;
    /// <summary>
    /// Whether a raised lifetime still holds an object the original lifetime would already have ended.
    /// </summary>
    public static bool HeldByResidency(int lifeLeft, int vanillaLife, int ourLife)
        => ourLife > vanillaLife && vanillaLife > 0 && lifeLeft <= ourLife - vanillaLife;
    /// <summary>An enabled, due unload is deferred unless things are quiet.</summary>
    public static Unload UnloadDecision(bool enabled, bool due, bool quiet)
        => enabled && due && !quiet ? Unload.Defer : Unload.Original;
    /// <summary>
    /// Whether a long-pending unload must run because the process uses more than its share of system RAM.
    /// </summary>
    public static bool UnloadValve(double pendingSec, long ramUsed, long sysMb)
        => pendingSec >= ValveSeconds && ramUsed > 0 && sysMb > 0
        && ramUsed > ValveRamShare * sysMb * 1048576.0;
    /// <summary>
    /// A pass over a near and a far list: near entries until <see cref="Num"/> are created, then far ones
    /// until more than <see cref="Max"/> are created in all.
    /// </summary>
    public sealed class Plan<T>
    {
        public readonly List<T> Near = new(), Far = new();
        public int Num, Max, Created;
        public bool Active { get; private set; }
        /// <summary>Starts a pass with the number to create from the near list and the overall cap.</summary>
        public void Begin(bool nearAllowed, int num, int max)
        { ni = fi = 0; Created = 0; Num = num; Max = max; nearDone = !nearAllowed; farStarted = farDone = false; Active = true; if (nearDone) StartFar(); }
        /// <summary>Empties both lists and ends the pass.</summary>
        public void Clear() { Near.Clear(); Far.Clear(); Active = false; ni = fi = 0; }
        /// <summary>
        /// Near creation can already have gone past Max, which ends the pass without walking far
        /// entries.
        /// </summary>
        private void StartFar() { farStarted = true; if (Created > Max) { farDone = true; Active = false; } }
        private int ni, fi;
        private bool nearDone, farStarted, farDone;
        /// <summary>
        /// Advances one entry through <paramref name="act"/>; only a created entry counts toward the limits.
        /// Returns whether the pass goes on.
        /// </summary>
        public bool Next(System.Func<T, int, bool, Step> act)
        {
            if (!Active) return false;
            if (!nearDone)
            {
                // The near list ran out before Num were created.
                if (ni >= Near.Count) { nearDone = true; StartFar(); return Active; }
                int b = ni++;
                if (act(Near[b], b, true) == Step.Created)
                { Created++; if (Created >= Num) { nearDone = true; StartFar(); } }
                return Active;
            }
            if (!farStarted) StartFar();
            if (farDone || fi >= Far.Count) { farDone = true; Active = false; return false; }
            int i = fi++;
            if (act(Far[i], i, false) == Step.Created)
            { Created++; if (Created > Max) { farDone = true; Active = false; } }
            // The pass ends on the call that walks the last far entry, so Next returns false then.
            if (fi >= Far.Count) { farDone = true; Active = false; }
            return Active;
        }
        /// <summary>How many entries this pass may still create.</summary>
        public int Need()
        {
            if (!Active) return 0;
            int a = nearDone ? 0 : System.Math.Max(0, System.Math.Min(Num - Created, Near.Count - ni));
            // Max + 1 because the far phase stops only once Created goes past Max. With Num 3, Max
            // 5, Created 1 and near entries left: a is 2 and left is 3.
            int left = Max + 1 - (Created + a);
            int f = farDone ? 0 : System.Math.Max(0, System.Math.Min(Far.Count - fi, left));
            return a + f;
        }
        /// <summary>How many entries this pass still has to walk.</summary>
        public int Left => Active ? Near.Count - ni + (Far.Count - fi) : 0;
    }
}
