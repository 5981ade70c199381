/*
 * On the server, counts the zones whose objects carry the voxel terrain byte-array field, once
 * after the world save loads and again as each save is prepared. It compares that count with the
 * one recorded per world in a text file under the config path. The load check uses the larger of
 * the zone count and the authority-carrier count; the save check uses the zone count alone and
 * records it only when it has not dropped. A drop logs an error and leaves a message in the shared
 * `pending`, which the next local player spawn shows once and then clears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Splatform;
using BepInEx;
using BepInEx.Configuration;
using Ixrilio.Core;
using Ixrilio.Modules.Hud;
using Ixrilio.UI;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using TMPro;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;
using GUIFramework;
using System.Security.Cryptography;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
namespace Ixrilio.Core;

// Counts the zones holding dug terrain when a world loads and when it saves, and warns when the count drops below
// the one recorded at the last save.
static class VoxheimSafety
{
    /// <summary>
    /// Hashed key of the byte-array field that marks an object with dug terrain; each store entry
    /// is checked for it.
    /// </summary>
    private static readonly int VoxelField = "voxelterrain_field".GetStableHashCode();
    /// <summary>
    /// Hashed prefab compared against every known object's prefab when counting carriers.
    /// </summary>
    private static readonly int CarrierPrefab = "Voxheim_AuthorityCarrier".GetStableHashCode();
    /// <summary>
    /// Message waiting to be shown in-game; null means nothing is waiting, and a newer warning
    /// overwrites one not yet shown.
    /// </summary>
    private static string pending;

    /// <summary>
    /// Each character that is invalid in a file name becomes '_', so "a:b" maps to "a_b.txt"; names
    /// that differ only in such characters share one file.
    /// </summary>
    private static string FileFor(string world)
    {
        var safe = world;
        foreach (var c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
        return Path.Combine(Paths.ConfigPath, "Ixrilio", "VoxheimSafety", safe + ".txt");
    }

    /// <summary>
    /// The file holds "count|utcTicks". Returns -1 if the file is missing, the count does not
    /// parse, or anything throws; `when` stays null unless the ticks part parses.
    /// </summary>
    private static int ReadLast(string world, out string when)
    {
        when = null;
        try
        {
            var f = FileFor(world);
            if (!File.Exists(f)) return -1;
            var bits = File.ReadAllText(f).Trim().Split('|');
            if (bits.Length >= 2 && long.TryParse(bits[1], out var ticks))
            {
                var stamp = new DateTime(ticks, DateTimeKind.Utc);
                stamp = stamp.ToLocalTime();
                when = stamp.ToString("yyyy-MM-dd HH:mm");
            }
            // The count is read even without a ticks part, so a file holding "12" returns 12 with
            // `when` null.
            return int.TryParse(bits[0], out var n) ? n : -1;
        }
        catch { return -1; }
    }

    private static void WriteLast(string world, int n)
    {
        try
        {
            var f = FileFor(world);
            // Creates the folder before the first write; a failed write is only logged, so the
            // earlier record stays in place.
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, n + "|" + DateTime.UtcNow.Ticks);
        }
        catch (Exception e) { Plugin.Log.LogWarning("[VoxheimSafety] count not written: " + e.Message); }
    }

    // Zones with dug terrain in a store, plus the authority carriers among all known objects.
    private static int CountZones(Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> store, out int carriers)
    {
        carriers = 0;
        // A set, so several marked objects in one zone count once.
        var zones = new HashSet<Vector2s>();
        var man = ZDOMan.instance;
        if (man == null) return 0;
        if (store != null)
            foreach (var kv in store)
            {
                if (kv.Value == null || !kv.Value.ContainsKey(VoxelField)) continue;
                // Entries whose object ZDOMan no longer knows are skipped, so the result can be
                // lower than the number of marked entries.
                var z = man.GetZDO(kv.Key);
                if (z != null) zones.Add(ZoneSystem.GetZone(z.GetPosition()));
            }
        // Reads a private dictionary by reflection; if that field is absent or of another type,
        // carriers stays 0.
        if (AccessTools.Field(typeof(ZDOMan), "m_objectsByID")?.GetValue(man) is Dictionary<ZDOID, ZDO> all)
            foreach (var z in all.Values)
                if (z != null && z.GetPrefab() == CarrierPrefab) carriers++;
        return zones.Count;
    }

    /// <summary>
    /// Returns null for a missing or differently typed static field, which CountZones treats as no
    /// zones.
    /// </summary>
    private static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> Store(string field)
        => AccessTools.Field(typeof(ZDOExtraData), field)?.GetValue(null) as Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>;

    private static void Warn(string world, string what, int now, int last, string when)
    {
        var worlds = "%userprofile%\\AppData\\LocalLow\\IronGate\\Valheim\\worlds_local";
        var msg = "VOXHEIM TERRAIN WARNING (" + world + "): " + what + " has " + now + " dug-terrain zone record(s), the last save had " + last
            + (when != null ? " (" + when + ")" : "") + ". Caves or terrain you dug with Voxheim may be missing. Stop playing "
            + "this world (don't save), back up " + worlds + " and restore a " + world + "_backup_auto-*.db/.fwl from before the loss.";
        Plugin.Log.LogError("[VoxheimSafety] ==================================================================");
        Plugin.Log.LogError("[VoxheimSafety] " + msg);
        Plugin.Log.LogError("[VoxheimSafety] ==================================================================");
        // Shown on the next local player spawn, in-game.
        pending = "Voxheim terrain: " + now + " of " + last + " dug zone(s) found in " + world + ".\n"
            + "Don't save: restore a backup from worlds_local (see LogOutput.log).";
    }

    [HarmonyPatch]
    internal static class Patches
    {
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnWorldSaveLoaded)), HarmonyPostfix, HarmonyPriority(Priority.First)]
        static void Loaded()
        {
            try
            {
                // Only the server or host checks; clients return here.
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                var w = ZNet.instance.GetWorldName();
                if (string.IsNullOrEmpty(w)) return;
                var n = CountZones(Store("s_byteArrays"), out var c);
                var last = ReadLast(w, out var when);
                // Stays silent when nothing was dug and there is no positive record to compare
                // with.
                if (n == 0 && c == 0 && last <= 0) return;
                // Carriers can make up for lost zone records: with n 3, c 5 and last 5, no warning
                // is raised.
                var have = Math.Max(n, c);
                Plugin.Log.LogInfo("[VoxheimSafety] world " + w + " loaded: " + n + " zone record(s), "
                    + c + " authority carrier(s); last save: " + (last < 0 ? "none yet" : last + (when != null ? " (" + when + ")" : "")));
                // A record of 0 or none (-1) never triggers a warning.
                if (last > 0 && have < last) Warn(w, "the loaded world", have, last, when);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[VoxheimSafety] load check skipped: " + e.Message); }
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave)), HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void Saved()
        {
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                var w = ZNet.instance.GetWorldName();
                if (string.IsNullOrEmpty(w)) return;
                var n = CountZones(Store("s_saveByteArrays"), out var c);
                var last = ReadLast(w, out var when);
                if (n == 0 && c == 0 && last <= 0) return;
                Plugin.Log.LogInfo("[VoxheimSafety] world " + w + " saving: " + n + " zone record(s), "
                    + c + " authority carrier(s); last save: " + (last < 0 ? "none yet" : last.ToString()));
                // On a drop the old count is kept, so later saves keep comparing with it: if last
                // is 10 and n is 8, it warns and the file still holds 10, and a later save with n
                // 10 writes 10 again.
                if (last > 0 && n < last) Warn(w, "this save", n, last, when); else WriteLast(w, n);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[VoxheimSafety] save check skipped: " + e.Message); }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned)), HarmonyPostfix]
        static void Spawned(Player __instance)
        {
            try
            {
                // Any other player's spawn, or a missing HUD, leaves the message waiting for a
                // later spawn.
                if (pending == null || __instance != Player.m_localPlayer || MessageHud.instance == null) return;
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, pending);
                // Cleared so the message shows once.
                pending = null;
            }
            catch { }
        }
    }
}
