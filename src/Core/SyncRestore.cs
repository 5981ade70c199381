using System.Collections.Generic;
using System.Text;

namespace Ixrilio.Core;

/// <summary>A local record of your own values for settings a server overrode, so they can be
/// put back at the next start. The file carries its own header, and load refuses unknown lines
/// rather than guessing.</summary>
public static class SyncRestore
{
    /// <summary>Kind is 'H' or 'X'; A and B name the setting.</summary>
    public struct Entry
    {
        public string Kind;
        public string A;
        public string B;
        public string Local;
        public string Server;
    }

    public const string Header =
        "# Ixrilio sync-restore v1 (your own values for settings a server overrode; restored at next start)";

    /// <summary>
    /// Base64 keeps tabs and newlines out of the fields, so splitting on them stays exact. A null
    /// value is written as "" and reads back as "".
    /// </summary>
    static string E(string s) => System.Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
    /// <summary>
    /// Throws on malformed base64; Parse catches that and drops the line.
    /// </summary>
    static string D(string s) => Encoding.UTF8.GetString(System.Convert.FromBase64String(s));

    /// <summary>Tab-separated, base64'd fields: values can contain anything, the keys can't.</summary>
    public static string Format(IEnumerable<Entry> entries)
    {
        var sb = new StringBuilder(Header).Append('\n');
        // Kind is written unencoded. Anything other than "H" or "X" is still written but skipped
        // by Parse.
        foreach (var e in entries)
            sb.Append(e.Kind).Append('\t').Append(E(e.A)).Append('\t').Append(E(e.B))
              .Append('\t').Append(E(e.Local)).Append('\t').Append(E(e.Server)).Append('\n');
        return sb.ToString();
    }

    /// <summary>Unreadable or unknown lines are dropped, never applied: a file that cannot be read
    /// back exactly is not a contract for overwriting a setting.</summary>
    public static List<Entry> Parse(string text)
    {
        var list = new List<Entry>();
        if (string.IsNullOrEmpty(text)) return list;
        foreach (var raw in text.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            if (line.Length == 0 || line[0] == '#') continue;
            var p = line.Split('\t');
            // Exactly five fields; extra or missing tabs drop the line.
            if (p.Length != 5 || (p[0] != "H" && p[0] != "X")) continue;
            try
            {
                list.Add(new Entry { Kind = p[0], A = D(p[1]), B = D(p[2]), Local = D(p[3]), Server = D(p[4]) });
            }
            catch (System.Exception ex) { Diag.Quiet("SyncRestore:38", ex); }
        }
        return list;
    }

    /// <summary>Restore only if the setting still holds the server's value and that differs from
    /// your own.</summary>
    public static bool ShouldRestore(string current, Entry e) => current == e.Server && current != e.Local;
}
