/*
 * Counts, on a server, the distinct zones whose byte-array records hold the voxel terrain field,
 * and compares that count with a per-world count file. The load postfix reads the live stores and
 * only warns. The save postfix reads the save stores and warns when the count fell; otherwise it
 * rewrites the file, so a lower count never replaces a recorded positive one. A warning logs the
 * details and parks a short text in pending, which the local player's spawn postfix shows once and
 * then clears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Ixrilio.UI;

namespace Ixrilio.Core
{
    /// <summary>
    /// Voxheim keeps dug terrain in zone records carrying a voxelterrain_field entry. This
    /// records how many zones carried one at each save and compares every load and save
    /// against that record; when the count drops, dug caves may have been lost and a world
    /// backup should be restored. Warning only: the count measures records, not coverage,
    /// so a legitimate shrink must not block saving.
    /// </summary>
    internal static class VoxheimSafety
    {
        /// <summary>
        /// Stable hashes: the first is matched against record keys, the second against ZDO prefab
        /// hashes.
        /// </summary>
        static readonly int VoxelField = StringExtensionMethods.GetStableHashCode("voxelterrain_field");
        static readonly int CarrierPrefab = StringExtensionMethods.GetStableHashCode("Voxheim_AuthorityCarrier");
        /// <summary>
        /// ZDOMan's private map of every ZDO, read by reflection only to count carriers.
        /// </summary>
        static readonly FieldInfo ObjectsById = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

        /// <summary>
        /// Caches field lookups by name. A missing field is cached as null, so it is not searched
        /// for again, and StoreOf then returns null.
        /// </summary>
        static readonly Dictionary<string, FieldInfo> stores = new Dictionary<string, FieldInfo>();

        // One of ZDOExtraData's byte-array stores, looked up by field name once.
        static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> StoreOf(string field)
        {
            FieldInfo fi;
            if (!stores.TryGetValue(field, out fi))
                stores[field] = fi = AccessTools.Field(typeof(ZDOExtraData), field);
            return fi != null ? fi.GetValue(null) as Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> : null;
        }

        /// <summary>
        /// Returns the number of distinct zones, not records, so two records in one zone count
        /// once. Carriers are counted only when a zone was found or hadRecords is true; otherwise
        /// both results are 0.
        /// </summary>
        static int CountZones(Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> store, bool hadRecords, out int carriers)
        {
            carriers = 0;
            HashSet<Vector2s> zones = new HashSet<Vector2s>();
            ZDOMan zdos = ZDOMan.instance;
            if (zdos == null) return 0;
            if (store != null)
                foreach (KeyValuePair<ZDOID, BinarySearchDictionary<int, byte[]>> pair in store)
                {
                    BinarySearchDictionary<int, byte[]> record = pair.Value;
                    if (record != null && record.ContainsKey(VoxelField))
                    {
                        ZDO zdo = zdos.GetZDO(pair.Key);
                        // A record whose ZDO is no longer in ZDOMan is skipped and adds no zone.
                        if (zdo != null) zones.Add(ZoneSystem.GetZone(zdo.GetPosition()));
                    }
                }

            // Voxheim's authority carriers are counted as well, so a world whose zone fields
            // all vanished still shows up.
            if (zones.Count == 0 && !hadRecords) return 0;

            // A missing field or a value of another type leaves carriers at 0 rather than
            // throwing.
            Dictionary<ZDOID, ZDO> all = ObjectsById?.GetValue(zdos) as Dictionary<ZDOID, ZDO>;
            if (all != null)
                foreach (ZDO zdo in all.Values)
                    if (zdo != null && zdo.GetPrefab() == CarrierPrefab) carriers++;
            return zones.Count;
        }

        static string FileFor(string world)
        {
            string n = world;
            // Each character invalid in a file name becomes an underscore, so a world named a/b is
            // stored as a_b.txt.
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            return Path.Combine(Paths.ConfigPath, "Ixrilio", "VoxheimSafety", n + ".txt");
        }

        // Local wall-clock time metadata only; the count is the part that protects.
        static int ReadLast(string world, out string when)
        {
            when = null;
            try
            {
                string p = FileFor(world);
                if (!File.Exists(p)) return -1;
                // The file holds count|ticks: the count in field 0 and UTC ticks in field 1, as
                // WriteLast writes it.
                string[] f = File.ReadAllText(p).Trim().Split('|');
                long ticks;
                if (f.Length >= 2 && long.TryParse(f[1], out ticks))
                    when = new DateTime(ticks, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                // A missing, unreadable or non-numeric file yields -1, which callers read as no
                // earlier save.
                return int.TryParse(f[0], out int n) ? n : -1;
            }
            catch (Exception e) { Diag.Quiet("VoxheimSafety:36", e); return -1; }
        }

        static void WriteLast(string world, int n)
        {
            try
            {
                string p = FileFor(world);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                string blocked;
                // A failed write is only logged: this marker is diagnostic, not vital.
                if (!TradeFiles.Write(p, n.ToString() + "|" + DateTime.UtcNow.Ticks, out blocked))
                    Plugin.Log.LogWarning("[VoxheimSafety] count not written: " + blocked);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[VoxheimSafety] count not written: " + e.Message); }
        }

        /// <summary>
        /// Logs a framed error with both counts and the last save time. It then replaces pending
        /// with a shorter in-game text, so only the latest warning survives until spawn.
        /// </summary>
        static void Warn(string world, string what, int now, int last, string when)
        {
            string row = "%userprofile%\\AppData\\LocalLow\\IronGate\\Valheim\\worlds_local";
            string msg = $"VOXHEIM TERRAIN WARNING ({world}): {what} has {now} dug-terrain zone record(s), the last save had {last}"
                + (when != null ? " (" + when + ")" : "") + $". Caves or terrain you dug with Voxheim may be missing. Stop playing this world (don't save), back up {row} and restore a {world}_backup_auto-*.db/.fwl from before the loss.";
            Plugin.Log.LogError("[VoxheimSafety] ==================================================================");
            Plugin.Log.LogError("[VoxheimSafety] " + msg);
            Plugin.Log.LogError("[VoxheimSafety] ==================================================================");
            pending = $"Voxheim terrain: {now} of {last} dug zone(s) found in {world}.\nDon't save: restore a backup from worlds_local (see LogOutput.log).";
        }

        static string pending;

        [HarmonyPatch]
        internal static class Patches
        {
            // Runs ahead of other postfixes once the world save has loaded.
            [HarmonyPostfix, HarmonyPriority(Priority.First)]
            [HarmonyPatch(typeof(ZNet), "OnWorldSaveLoaded")]
            static void Loaded()
            {
                try
                {
                    if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                    string world = ZNet.instance.GetWorldName();
                    if (string.IsNullOrEmpty(world)) return;

                    // The live store is read with hadRecords true, so carriers are always counted
                    // on load.
                    int count = CountZones(StoreOf("s_byteArrays"), true, out int carriers), last = ReadLast(world, out string when);
                    if (count == 0 && carriers == 0 && last <= 0) return;   // not a Voxheim world
                    // On load, the larger of zones and carriers is compared. With 0 zone records
                    // and 3 carriers against a last count of 12, f is 3 and the warning fires; 12
                    // carriers would pass.
                    int f = Math.Max(count, carriers);
                    Plugin.Log.LogInfo($"[VoxheimSafety] world {world} loaded: {count} zone record(s), {carriers} authority carrier(s); last save: " + (last < 0 ? "none yet" : $"{last}" + (when != null ? " (" + when + ")" : "")));
                    if (last > 0 && f < last) Warn(world, "the loaded world", f, last, when);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[VoxheimSafety] load check skipped: " + e.Message); }
            }

            /// <summary>
            /// Ordered last among PrepareSave postfixes, and it reads the save store rather than
            /// the live one.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            [HarmonyPatch(typeof(ZDOMan), "PrepareSave")]
            static void Saved()
            {
                try
                {
                    if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                    string world = ZNet.instance.GetWorldName();
                    if (string.IsNullOrEmpty(world)) return;

                    int last = ReadLast(world, out string when);
                    // Carriers are counted only when an earlier positive count exists or the
                    // terrain plugin is loaded. They are logged, but the save comparison uses the
                    // zone count alone.
                    int count = CountZones(StoreOf("s_saveByteArrays"), last > 0 || Chainloader.PluginInfos.ContainsKey("com.bogey.voxheim"), out int carriers);
                    if (count == 0 && carriers == 0 && last <= 0) return;   // not a Voxheim world
                    Plugin.Log.LogInfo($"[VoxheimSafety] world {world} saving: {count} zone record(s), {carriers} authority carrier(s); last save: " + (last < 0 ? "none yet" : $"{last}"));
                    // With last at 10 and count at 8, this warns and leaves the file at 10, so
                    // every later save keeps warning until the count reaches 10 again. A count of
                    // 10 or more, or one with no earlier positive count, is written.
                    if (last > 0 && count < last) Warn(world, "this save", count, last, when);
                    else WriteLast(world, count);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[VoxheimSafety] save check skipped: " + e.Message); }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "OnSpawned")]
            static void Spawned(Player __instance)
            {
                try
                {
                    // The message shows only for the local player and only once the HUD exists.
                    // Clearing pending afterwards keeps it from repeating on the next spawn.
                    if (pending != null && __instance == Player.m_localPlayer && MessageHud.instance != null)
                    {
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, pending);
                        pending = null;
                    }
                }
                catch (Exception e) { Diag.Quiet("VoxheimSafety:126", e); }
            }
        }
    }
}
