/*
 * Adds custom tabs to the hammer's build menu by patching ByUsagePieceList. Tabs registered
 * through Add or AddVirtual are kept sorted by order, and each tab claims pieces either by
 * matching prefab names or by filling itself from a callback. The UpdateAvailableTags postfix
 * appends tab ids to the menu's private list of available tabs, and drops Misc when no unclaimed
 * Misc piece remains. The other patches supply the label and the pieces for custom ids, and remove
 * claimed pieces from the stock Misc tab. Custom ids share one list with the stock tab indexes, so
 * ById treats any number that matches a custom id as custom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Core;

// Extra tabs on the hammer's build menu.
public static class PieceTags
{
    /// <summary>
    /// Set to true on the first UpdateAvailableTags call and only read for log text.
    /// </summary>
    internal static bool Live;
    /// <summary>
    /// Makes the tab order be logged once per process.
    /// </summary>
    static bool loggedOrder;

    /// <summary>
    /// Sorted by Order, and TagOf scans it front to back, so when several tags match one name the
    /// earliest tag wins.
    /// </summary>
    static readonly List<Tag> tags = new();

    /// <summary>
    /// Holds the ids of the tabs currently shown; custom ids are appended here.
    /// </summary>
    static readonly AccessTools.FieldRef<ByUsagePieceList, List<int>> avail =
        AccessTools.FieldRefAccess<ByUsagePieceList, List<int>>("m_availableTags");
    /// <summary>
    /// Maps a stock tab index to its usage flag, which is how the index of Misc is found.
    /// </summary>
    static readonly AccessTools.FieldRef<ByUsagePieceList, Piece.UsageTagFlags[]> usageTags =
        AccessTools.FieldRefAccess<ByUsagePieceList, Piece.UsageTagFlags[]>("m_usageTags");

    class Tag
    {
        public int Id;
        public int Order;
        public string Label;
        public Func<string, bool> Match;
        /// <summary>
        /// When set, Fill replaces name matching when the tab's pieces are listed, and it appends
        /// to the list it is given.
        /// </summary>
        public Action<PieceTable, IList<Piece>> Fill;
        public Func<PieceTable, bool> Show;
    }

    public static void Add(int id, string label, Func<string, bool> prefabMatch, int order = 0,
        Action<PieceTable, IList<Piece>> fill = null)
    {
        // A duplicate id is ignored, so the first registration keeps its label, match and order.
        for (int i = 0; i < tags.Count; i++) if (tags[i].Id == id) return;

        var t = new Tag { Id = id, Order = order, Label = label, Match = prefabMatch, Fill = fill };
        // Tabs appear after the stock tabs, lower order first; equal orders keep Add order.
        int at = tags.Count;
        while (at > 0 && tags[at - 1].Order > order) at--;
        // Example: with orders [0, 0, 5], adding order 0 moves at from 3 to 2, so the new tag
        // lands after both zeros and before the 5.
        tags.Insert(at, t);
    }

    // Tab filled from code rather than by prefab name match.
    // Show decides whether it is listed for a given piece table.
    public static void AddVirtual(int id, string label, Func<PieceTable, bool> show,
        Action<PieceTable, IList<Piece>> fill, int order = -100)
    {
        // The match always returns false, so TagOf never assigns any piece to a virtual tab and
        // its pieces come only from fill.
        Add(id, label, _ => false, order, fill);
        // If the id was already taken, this returns the earlier tag, and its Show is overwritten.
        Tag t = ById(id);
        if (t != null) t.Show = show;
    }

    // Tab title can change at runtime.
    public static void SetLabel(int id, string label)
    {
        Tag t = ById(id);
        // An unknown id is ignored; the new text appears the next time GetTagDisplayName runs.
        if (t != null) t.Label = label;
    }

    static Tag ById(int id)
    {
        for (int i = 0; i < tags.Count; i++) if (tags[i].Id == id) return tags[i];
        return null;
    }

    static bool AnyTagged(HashSet<Piece> l, Tag t)
    {
        // Calls TagOf for each piece, so the cost grows with pieces times tags.
        foreach (var p in l) if (TagOf(p) == t) return true;
        return false;
    }

    static bool AnyUntaggedMisc(HashSet<Piece> l)
    {
        foreach (var p in l)
            if (p != null && (p.m_usage & Piece.UsageTagFlags.misc) != 0 && TagOf(p) == null) return true;
        return false;
    }

    // AddKnownPiece is private.
    static readonly Action<Player, Piece> addKnown = MakeAddKnown();

    // Compiled accessor if it works; reflection invoke otherwise.
    static Action<Player, Piece> MakeAddKnown()
    {
        // When the method isn't found, addKnown stays null and AddKnown does nothing.
        MethodInfo m = AccessTools.Method(typeof(Player), "AddKnownPiece", new[] { typeof(Piece) });
        if (m == null) return null;
        try
        {
            return AccessTools.MethodDelegate<Action<Player, Piece>>(m);
        }
        catch (Exception e)
        {
            Diag.Quiet("PieceTags:41", e);
            // Fallback that builds a new argument array on each call.
            return (pl, pc) => m.Invoke(pl, new object[] { pc });
        }
    }

    public static void AddKnown(Player p, Piece piece)
    {
        if (p != null && piece != null && addKnown != null) addKnown(p, piece);
    }

    static Tag TagOf(Piece p)
    {
        if (p == null) return null;
        string name = p.gameObject.name;
        foreach (var t in tags)
            if (t.Match(name)) return t;
        return null;
    }

    // Pieces without any usage tag go to Misc.
    public static void EnsureUsage(GameObject go)
    {
        var p = go != null ? go.GetComponent<Piece>() : null;
        // Only a zero usage is replaced; existing flags are kept.
        if (p != null && p.m_usage == 0) p.m_usage = Piece.UsageTagFlags.misc;
    }


    // Logs the hammer's HF pieces grouped by tab.
    public static void LogHammer(string why)
    {
        // Each step is null-conditional, so the method returns early before ObjectDB exists or
        // when the hammer has no piece table.
        PieceTable pt = ObjectDB.instance?.GetItemPrefab("Hammer")
            ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
        if (pt == null) return;
        List<GameObject> all = pt.m_pieces.Where(g => g != null && g.name.StartsWith("HF_")).ToList();
        // Group key is the custom tab label, otherwise the stock usage flags as text, otherwise
        // "?".
        IEnumerable<string> lines = all.GroupBy(g => TagOf(g.GetComponent<Piece>())?.Label
                ?? g.GetComponent<Piece>()?.m_usage.ToString() ?? "?")
            .Select(g => string.Format("{0}: {1} ({2}{3})",
                g.Key, g.Count(), string.Join(", ", g.Take(4).Select(x => x.name)), g.Count() > 4 ? ", …" : ""));
        // -1 when there is no local player.
        int avail = Player.m_localPlayer != null
            ? pt.m_availablePieces.Count(p => p != null && p.name.StartsWith("HF_")) : -1;
        // avail picks the suffix: 12 gives "(12 available to you now)", 0 gives the hint to equip
        // the hammer, and -1 adds nothing.
        Plugin.Log.LogInfo($"[Tabs] {why}: custom tabs {(Live ? "active" : "set up when the hammer first opens")}: {string.Join(", ", tags.Select(t => t.Label))}. "
            + $"Hammer HF pieces {all.Count}{(avail > 0 ? $" ({avail} available to you now)" : avail == 0 ? " (your list fills when you equip the hammer)" : "")} → "
            + string.Join(" | ", lines));
        // These pieces have no usage flag and no custom tag, so neither the stock tabs nor the
        // custom tabs list them.
        int unT = all.Count(g => { var p = g.GetComponent<Piece>(); return p != null && p.m_usage == 0 && TagOf(p) == null; });
        if (unT > 0) Plugin.Log.LogWarning($"[Tabs] {unT} HF hammer piece(s) have no usage tag and won't show in any tab: "
            + string.Join(", ", all.Where(g => g.GetComponent<Piece>().m_usage == 0 && TagOf(g.GetComponent<Piece>()) == null).Take(8).Select(g => g.name)));
    }

    [HarmonyPatch]
    internal static class Patches
    {
        // Custom tabs after the stock ones, in their sorted order.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.UpdateAvailableTags))]
        static void AddTags(ByUsagePieceList __instance, PieceTable pieceTable)
        {
            // Set before the null check, so any call marks the tabs as active.
            Live = true;
            if (pieceTable == null) return;
            List<int> list = avail(__instance);
            foreach (var t in tags)
            {
                bool show;
                // A Show callback that throws hides its tab instead of breaking the menu.
                try { show = t.Show != null ? t.Show(pieceTable) : AnyTagged(pieceTable.m_availablePieces, t); }
                catch (Exception e) { Diag.Quiet("PieceTags.show", e); show = false; }
                // Name-matched tags are only added here; only tags with Show are removed when they
                // report false.
                if (show && !list.Contains(t.Id)) list.Add(t.Id);
                else if (!show && t.Show != null) list.Remove(t.Id);
            }
            // Drop Misc when every Misc piece already sits in a custom tab.
            int miscIdx = Array.IndexOf(usageTags(__instance), Piece.UsageTagFlags.misc);
            // Example: if Misc is index 7 and every available Misc piece matches a custom tag, 7
            // is removed from the shown tabs.
            if (miscIdx >= 0 && list.Contains(miscIdx) && !AnyUntaggedMisc(pieceTable.m_availablePieces))
                list.Remove(miscIdx);
            if (!loggedOrder) { loggedOrder = true; Plugin.Log.LogInfo("[Tabs] order: " + string.Join(",", list)); }
        }

        // Custom tab ids get their own label.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.GetTagDisplayName))]
        static bool Name(ByUsagePieceList __instance, int index, ref string __result)
        {
            List<int> list = avail(__instance);
            // An out-of-range index goes to the stock method.
            if (index < 0 || index >= list.Count) return true;
            Tag t = ById(list[index]);
            if (t == null) return true;
            __result = t.Label;
            return false;
        }

        // The stock path would return no pieces for a custom id.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.GetAvailablePiecesWithTag))]
        static bool Pieces(ByUsagePieceList __instance, int tagId, PieceTable pieceTable, IList<Piece> resultOut)
        {
            Tag t = ById(tagId);
            if (t != null)
            {
                if (t.Fill != null) t.Fill(pieceTable, resultOut);
                else foreach (var p in pieceTable.m_availablePieces) if (TagOf(p) == t) resultOut.Add(p);
                // Returning false skips the stock method, which would list nothing for this id.
                return false;
            }
            return true;
        }

        // Misc is by usage tag not by id: pieces in our tabs must not land in it too.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.GetAvailablePiecesWithTag))]
        static void NotInMisc(ByUsagePieceList __instance, int tagId, IList<Piece> resultOut)
        {
            // Skips custom ids so that lists from Fill or name matching stay untouched.
            if (tagId < 0 || ById(tagId) != null) return;
            Piece.UsageTagFlags[] ut = usageTags(__instance);
            if (tagId >= ut.Length || ut[tagId] != Piece.UsageTagFlags.misc) return;
            // Walks backward so that RemoveAt does not shift entries that have not been checked
            // yet.
            for (int i = resultOut.Count - 1; i >= 0; i--)
                if (TagOf(resultOut[i]) != null)
                    resultOut.RemoveAt(i);
        }

        /// <summary>
        /// Priority.Last runs this postfix after other OnSpawned postfixes, so the log sees the
        /// hammer as they left it.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static void Spawned()
        {
            // Diagnostic only.
            try { LogHammer("after spawn"); }
            catch (Exception e) { Plugin.Log.LogWarning("[Tabs] log: " + e.Message); }
        }
    }
}
