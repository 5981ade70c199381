using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Ixrilio.Core;

/// <summary>
/// A base as a list of pieces around its centre: what the placement ghost shows, what an admin
/// area copy sends to the client and what the shipment ledger keeps for a packed base.
/// </summary>
public class Blueprint
{
    public string Name = "";
    public string Created = "";
    public List<BlueprintEntry> Entries = new List<BlueprintEntry>();

    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    // "HFBP 1", then N (name), C (created) and one P line per piece: prefab, offset, rotation.
    public string Serialize()
    {
        var sb = new StringBuilder("HFBP 1\n");
        sb.Append("N\t").Append(Esc(Name)).Append('\n');
        sb.Append("C\t").Append(Esc(Created)).Append('\n');
        foreach (BlueprintEntry e in Entries)
            sb.Append(string.Join("\t", new[] { "P", Esc(e.Prefab),
                e.Pos.x.ToString("R", C), e.Pos.y.ToString("R", C), e.Pos.z.ToString("R", C),
                e.Rot.x.ToString("R", C), e.Rot.y.ToString("R", C), e.Rot.z.ToString("R", C), e.Rot.w.ToString("R", C) })).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Null or empty text gives an empty blueprint. A wrong header throws. Lines that can't be
    /// read are skipped and counted in bad.
    /// </summary>
    public static Blueprint Parse(string text, out int bad)
    {
        bad = 0;
        var bp = new Blueprint();
        if (string.IsNullOrEmpty(text)) return bp;
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        if (lines[0].Trim() != "HFBP 1") throw new FormatException("not a blueprint");
        for (int i = 1; i < lines.Length; i++)
        {
            if (lines[i].Length == 0) continue;
            string[] f = lines[i].Split('\t');
            if (f[0] == "N" && f.Length > 1) bp.Name = Unesc(f[1]);
            else if (f[0] == "C" && f.Length > 1) bp.Created = Unesc(f[1]);
            else if (f[0] == "P" && f.Length >= 9 && float.TryParse(f[2], NumberStyles.Float, C, out float px)
                && float.TryParse(f[3], NumberStyles.Float, C, out float py) && float.TryParse(f[4], NumberStyles.Float, C, out float pz)
                && float.TryParse(f[5], NumberStyles.Float, C, out float rx) && float.TryParse(f[6], NumberStyles.Float, C, out float ry)
                && float.TryParse(f[7], NumberStyles.Float, C, out float rz) && float.TryParse(f[8], NumberStyles.Float, C, out float rw))
                bp.Entries.Add(new BlueprintEntry { Prefab = Unesc(f[1]), Pos = new Vector3(px, py, pz), Rot = new Quaternion(rx, ry, rz, rw) });
            else bad++;
        }
        return bp;
    }

    // The separators of the blueprint and the ledger (tab, new line, | , ; =) and % itself are
    // written as %XX, so any text fits in one field.
    const string Special = "%\t\n\r|,;=";

    public static string Esc(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
            if (Special.IndexOf(c) >= 0) sb.Append('%').Append(((int)c).ToString("X2"));
            else sb.Append(c);
        return sb.ToString();
    }

    // A % not followed by two hex digits is kept as it is.
    public static string Unesc(string s)
    {
        if (string.IsNullOrEmpty(s) || s.IndexOf('%') < 0) return s ?? "";
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '%' && i + 2 < s.Length
                && int.TryParse(s.Substring(i + 1, 2), NumberStyles.HexNumber, C, out int v))
            { sb.Append((char)v); i += 2; }
            else sb.Append(s[i]);
        }
        return sb.ToString();
    }
}

/// <summary>One piece of a blueprint: its prefab name, its offset from the centre and its rotation.</summary>
public class BlueprintEntry
{
    public string Prefab = "";
    public Vector3 Pos;
    public Quaternion Rot = Quaternion.identity;
}

public static class HomesteadLogic
{
    /// <summary>
    /// Puts up to amount of item into inv, a stack at a time, each stack cut down to what still
    /// fits. Returns how many went in; the rest is the caller's to drop or to put elsewhere.
    /// </summary>
    public static int AddInto(Inventory inv, ItemDrop.ItemData item, int amount)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize), done = 0;
        while (done < amount)
        {
            ItemDrop.ItemData part = item.Clone();
            int n = Math.Min(max, amount - done);
            while (n > 0 && !inv.CanAddItem(part, n)) n--;
            if (n == 0) break;
            part.m_stack = n;
            if (!inv.AddItem(part)) break;
            done += n;
        }
        return done;
    }
}
