/*
 * Adds custom tabs to the hammer's build menu and fills them by matching each piece's prefab name
 * against registered tags, kept sorted by Order. Harmony patches on ByUsagePieceList append a
 * tag's id to the private tab list once an available piece matches it. They also supply the tab's
 * label and contents, and drop Misc when every Misc piece has moved to a custom tab. The other
 * patched calls read those ids back through private field refs. TagOf gives each piece at most one
 * tag, the first match, so a piece never appears in two custom tabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Core
{
    // Custom build tabs that actually populate. The hammer builds its tabs out of the game's
    // fixed categories; we add our own ids to ByUsagePieceList and fill them ourselves by the
    // pieces' PREFAB NAMES. Prefabs and saves are untouched; with no tags registered every
    // patch is a no-op.
    public static class PieceTags
    {
        // Set once the game has built a tab list with our tabs in it.
        internal static bool Live;

        /// <summary>
        /// Match gets the prefab name; Fill, when set, replaces name matching when the tab's
        /// contents are built.
        /// </summary>
        private class Tag { public int Id; public int Order; public string Label; public Func<string, bool> Match;
            public Action<PieceTable, IList<Piece>> Fill; }   // null = name-matching (the default)

        private static readonly List<Tag> tags = new List<Tag>();

        public static void Add(int id, string label, Func<string, bool> prefabMatch, int order = 0,
                               Action<PieceTable, IList<Piece>> fill = null)
        {
            // A repeated id is ignored, so the first registration's label, matcher and order stay.
            foreach (var t in tags) if (t.Id == id) return;
            var tag = new Tag { Id = id, Order = order, Label = label, Match = prefabMatch, Fill = fill };
            // Steps back only past strictly greater orders, so equal orders keep registration
            // order: with orders [0,5,5], a new 5 goes to index 3 and a new 1 to index 1.
            int i = tags.Count;
            while (i > 0 && tags[i - 1].Order > order) i--;          // stable insert by order
            tags.Insert(i, tag);
        }

        private static Tag ById(int id)
        {
            // Null means the id is a vanilla tab, which every patch below passes through to the
            // game.
            for (int i = 0; i < tags.Count; i++) if (tags[i].Id == id) return tags[i];
            return null;
        }

        /// <summary>
        /// The hammer's visible tab ids in display order; a tab index from the game indexes this
        /// list.
        /// </summary>
        private static readonly AccessTools.FieldRef<ByUsagePieceList, List<int>> avail =
            AccessTools.FieldRefAccess<ByUsagePieceList, List<int>>("m_availableTags");
        /// <summary>
        /// Maps a vanilla tab id to its usage flag, which is how the Misc tab's id is found.
        /// </summary>
        private static readonly AccessTools.FieldRef<ByUsagePieceList, Piece.UsageTagFlags[]> usageTags =
            AccessTools.FieldRefAccess<ByUsagePieceList, Piece.UsageTagFlags[]>("m_usageTags");

        private static bool AnyTagged(HashSet<Piece> l, Tag t)
        {
            // Goes through TagOf, so a piece counts only for the first tag in order that matches
            // it.
            foreach (var piece in l) if (TagOf(piece) == t) return true;
            return false;
        }

        // Misc stays visible only while it still holds plain pieces that none of our tabs took.
        private static bool AnyUntaggedMisc(HashSet<Piece> l)
        {
            foreach (var piece in l)
                if (piece != null && (piece.m_usage & Piece.UsageTagFlags.Misc) != 0 && TagOf(piece) == null) return true;
            return false;
        }

        public static void AddKnown(Player p, Piece piece)
        {
            // Does nothing when AddKnownPiece couldn't be found, rather than failing.
            if (p != null && piece != null && addKnown != null) addKnown(p, piece);
        }

        private static Tag TagOf(Piece p)
        {
            if (p == null) return null;
            string name = p.gameObject.name;
            // Overlapping matchers resolve by Order: the earliest tag in the sorted list wins.
            foreach (var t in tags) if (t.Match(name)) return t;
            return null;
        }

        // A piece with no usage tag shows in no tab at all: give it Misc.
        public static void EnsureUsage(GameObject go)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            // Only a zero usage is replaced; existing flags are left as they are.
            if (piece != null && piece.m_usage == 0) piece.m_usage = Piece.UsageTagFlags.Misc;
        }

        private static readonly Action<Player, Piece> addKnown = MakeAddKnown();

        private static Action<Player, Piece> MakeAddKnown()
        {
            MethodInfo m = AccessTools.Method(typeof(Player), nameof(Player.AddKnownPiece), new[] { typeof(Piece) });
            if (m == null) return null;
            // A fast bound delegate is preferred; if binding throws, each call goes through
            // MethodInfo.Invoke instead.
            try { return AccessTools.MethodDelegate<Action<Player, Piece>>(m); }
            catch { return (p, x) => m.Invoke(p, new object[] { x }); }
        }

        // Hammer-page debug log. Logs what each tab holds, whether our tabs are active, and
        // every HF_ piece without a usage tag.
        public static void LogHammer(string why)
        {
            // The null-conditional chain makes this return quietly before ObjectDB or the hammer
            // exists.
            PieceTable hammer = ObjectDB.instance?.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()
                ?.m_itemData.m_shared.m_buildPieces;
            if (hammer == null) return;
            var ours = hammer.m_pieces.Where(g => g != null && g.name.StartsWith("HF_")).ToList();
            // Groups by tag label, else the raw usage flags, else "?", listing at most four names
            // per group.
            var rows = ours.GroupBy(g => TagOf(g.GetComponent<Piece>())?.Label
                                         ?? g.GetComponent<Piece>()?.m_usage.ToString() ?? "?")
                           .Select(g => $"{g.Key}: {g.Count()} ({string.Join(", ", g.Take(4).Select(x => x.name))}{(g.Count() > 4 ? ", …" : "")})");
            // -1 marks that no local player exists, so availability can't be counted.
            int visible = Player.m_localPlayer != null ? hammer.m_availablePieces.Count(p => p != null && p.name.StartsWith("HF_")) : -1;
            Plugin.Log.LogInfo($"[Tabs] {why}: custom tabs {(Live ? "active" : "NOT active (fallback: Misc)")}: {string.Join(", ", tags.Select(t0 => t0.Label))}. " +
                $"Hammer HF pieces {ours.Count} (available to you now: {visible}) → " + string.Join(" | ", rows));
            int blank = ours.Count(g => { var pc = g.GetComponent<Piece>(); return pc?.m_usage == 0 && TagOf(pc) == null; });
            if (blank > 0) Plugin.Log.LogWarning($"[Tabs] {blank} HF hammer piece(s) have no usage tag and won't show in any tab: "
                + string.Join(", ", ours.Where(g => g.GetComponent<Piece>()?.m_usage == 0 && TagOf(g.GetComponent<Piece>()) == null).Take(8).Select(g => g.name)));
        }

        [HarmonyPatch]
        internal static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.UpdateAvailableTags))]
            static void AddTags(ByUsagePieceList __instance, PieceTable pieceTable)
            {
                // Set before the null check: the tab list has been built with this patch in place,
                // even without a table.
                PieceTags.Live = true;
                if (pieceTable == null) return;
                var list = avail(__instance);
                foreach (var t in tags)
                {
                    // The Contains check keeps repeated rebuilds from adding an id twice; tabs are
                    // appended in Order.
                    if (!list.Contains(t.Id) && AnyTagged(pieceTable.m_availablePieces, t)) list.Add(t.Id);
                }
                // Misc's tab id is its index in the usage array; -1 if the array has no Misc
                // entry.
                int misc = Array.IndexOf(usageTags(__instance), Piece.UsageTagFlags.Misc);
                if (misc >= 0 && list.Contains(misc) && !AnyUntaggedMisc(pieceTable.m_availablePieces))
                    list.Remove(misc);
                // Logged once per process, since loggedOrder is static and never reset.
                if (!loggedOrder) { loggedOrder = true;
                    Plugin.Log.LogInfo("[Tabs] order: " + string.Join(",", list)); }
            }

            [HarmonyPrefix, HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.GetTagDisplayName))]
            static bool Name(ByUsagePieceList __instance, int index, ref string __result)
            {
                var list = avail(__instance);
                // Out-of-range indexes and vanilla tabs return true so the original method names
                // them.
                if (index < 0 || index >= list.Count) return true;
                Tag t = ById(list[index]);
                if (t == null) return true;
                __result = t.Label;
                // False skips the original, leaving the custom label in __result.
                return false;
            }

            [HarmonyPrefix, HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.GetAvailablePiecesWithTag))]
            static bool Pieces(ByUsagePieceList __instance, int tagId, PieceTable pieceTable, IList<Piece> resultOut)
            {
                Tag t = ById(tagId);
                if (t != null)
                {
                    // A custom Fill gets the whole table and the output list; otherwise only
                    // pieces whose first matching tag is this one are added.
                    if (t.Fill != null) t.Fill(pieceTable, resultOut);
                    else foreach (var piece in pieceTable.m_availablePieces)
                        if (TagOf(piece) == t) resultOut.Add(piece);
                    // The original never runs for a custom id.
                    return false;
                }
                return true;
            }

            [HarmonyPostfix, HarmonyPatch(typeof(ByUsagePieceList), nameof(ByUsagePieceList.GetAvailablePiecesWithTag))]
            static void NotInMisc(ByUsagePieceList __instance, int tagId, IList<Piece> resultOut)
            {
                // Pieces shown in one of our tabs must not show in the vanilla Misc tab too.
                if (tagId < 0 || ById(tagId) != null) return;
                var usage = usageTags(__instance);
                // Bounds-checked before indexing; only the vanilla Misc tab is filtered.
                if (tagId >= usage.Length || usage[tagId] != Piece.UsageTagFlags.Misc) return;
                // Walks backwards so RemoveAt doesn't shift entries not yet checked.
                for (int i = resultOut.Count - 1; i >= 0; i--)
                    if (TagOf(resultOut[i]) != null) resultOut.RemoveAt(i);
            }

            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            [HarmonyPatch(typeof(Player), "OnSpawned")]
            static void Spawned()
            {
                // Any exception is logged as a warning and not rethrown, so spawning carries on.
                try { LogHammer("after spawn"); }
                catch (Exception ex) { Plugin.Log.LogWarning("[Tabs] log: " + ex.Message); }
            }
        }
        private static bool loggedOrder;
    }
}
