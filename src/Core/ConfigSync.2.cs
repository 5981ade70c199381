using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Ixrilio.UI;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Core;

/// <summary>
/// Server-synced options: while connected, a client holds the server's values and gets its own
/// back on disconnect.
///
/// Every sync leg (receive/push/snapshot) is gated by <see cref="IsServer"/> separately. Edits from
/// a client are applied by the server only when the sender is an admin, and the winning values are
/// re-broadcast to everybody.
/// </summary>
public static class ConfigSync
{
    private const string RpcPush = "Ixrilio_Push";
    private const string RpcSet = "Ixrilio_Set";
    private const string RpcHello = "Ixrilio_Hello";

    public static ModOption<bool> ServerLocked;

    public static ModOption<bool> SyncOtherMods;
    public static ModOption<bool> VersionCheck;

    private const string RpcPushExt = "Ixrilio_PushExt";
    private const string RpcMods = "Ixrilio_Mods";

    public static bool ReceivedFromServer { get; private set; }

    public static void BindOptions()
    {
        ServerLocked = Options.Bind("Server", "LockConfig", true,
            "Internal: kept so saved configs load. Since 1.1.159 only server admins (adminlist.txt) can " +
            "see or change server settings (F7 > Admin)");
        SyncOtherMods = Options.Bind("Server", "SyncOtherMods", true,
            "Send the server's values of other mods' gameplay server settings that those mods don't sync " +
            "themselves (e.g. Voxheim's balance and Hoe server settings) to players. Players get their " +
            "own values back when they leave.");
        VersionCheck = Options.Bind("Server", "VersionCheck", true,
            "On joining a server, compare your mod versions with the server's and warn about mismatches (log and a message)");
    }

    /// <summary>Online as a game instance (server or client), not "a private Unity object exists".</summary>
    private static bool Online =>
        ZNet.instance != null && ZRoutedRpc.instance != null &&
        ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected;

    public static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();
    public static bool IsRemoteClient => ZNet.instance != null && !ZNet.instance.IsServer();

    /// <summary>
    /// HF's own server options are gated by the server's admin role set; other mods' server excludes
    /// (ForeignOption) decide for themselves.
    /// </summary>
    public static bool CanEdit(IOption o)
    {
        if (o is ForeignOption f) return f.CanEdit();
        if (!o.ServerSynced || ZNet.instance == null || IsServer) return true;
        return Staff.LocalIsAdmin();
    }

    private static bool applyingRemote;

    private static readonly Dictionary<IOption, float> editedAt = new();

    /// <summary>
    /// Called by Options when *this player's own menu edit* changes a config. Uploads a
    /// server-synced value up the wire so the server validates it and re-broadcasts the winner
    /// (including rejecting non-admins).
    /// </summary>
    internal static void OnLocalChange(IOption o)
    {
        // applyingRemote is set while a packet or a restore is writing values, so those writes are
        // not sent back up the wire. Offline edits only change the local config.
        if (applyingRemote || !Online) return;
        // Apply reads this timestamp to ignore a differing server echo for 1.5 seconds after the
        // edit.
        editedAt[o] = Time.realtimeSinceStartup;
        // The host broadcasts directly to everyone (target 0). A client sends RpcSet so the server
        // can authorise the change and re-broadcast it.
        if (IsServer)
            ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcPush, Pack(new[] { o }));
        else
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcSet, Pack(new[] { o }));
    }

    // Bounded counts/lengths so a bad packet cannot desync or crash; SetSerializedValue is
    // wrapped because it throws on unparseable strings.
    private const int MaxEntries = 4096;
    private const int MaxLen = 8192;

    private static ZPackage Pack(IEnumerable<IOption> opts)
    {
        // Materialised once so the count written matches the entries written.
        var list = opts.ToList();
        var pkg = new ZPackage();
        // Wire layout is the count, then module, key and serialized value for each entry. Apply
        // reads them in this exact order.
        pkg.Write(list.Count);
        foreach (var o in list)
        {
            pkg.Write(o.Module);
            pkg.Write(o.Key);
            pkg.Write(o.Entry.GetSerializedValue());
        }
        return pkg;
    }

    /// <summary>Kept across pushes because a client that has joined server A may connect to server B
    /// before the disconnect handler restored local values; the snapshot must be that client's real
    /// local values, never another server's.</summary>
    private static Dictionary<IOption, string> localSnapshot;

    private static void Snapshot()
    {
        // Only RestoreLocal sets this back to null, so later pushes from the same server keep the
        // first snapshot.
        if (localSnapshot != null) return;  // already sitting on A's values, your local ones
        localSnapshot = new Dictionary<IOption, string>();
        foreach (var o in Synced) localSnapshot[o] = o.Entry.GetSerializedValue();
    }

    private static void RestoreLocal()
    {
        if (localSnapshot == null) return;
        applyingRemote = true;
        // applyingRemote stops OnLocalChange from uploading the restored values. The finally drops
        // the snapshot even if a restore throws partway through.
        try { foreach (var kv in localSnapshot) kv.Key.Entry.SetSerializedValue(kv.Value); }
        finally { applyingRemote = false; localSnapshot = null; ReceivedFromServer = false; }
    }

    /// <summary>Atomic: nothing is touched unless the packet parses cleanly end to end.</summary>
    private static List<IOption> Apply(ZPackage p)
    {
        var applied = new List<IOption>();
        var incoming = new List<(IOption, string)>();
        try
        {
            int count = p.ReadInt();
            // Counts outside 0..4096 are rejected before anything is read or allocated.
            if (count < 0 || count > MaxEntries) { Reject($"entry count {count}"); return applied; }
            for (int i = 0; i < count; i++)
            {
                string module = p.ReadString(), key = p.ReadString(), value = p.ReadString();
                if (module == null || key == null || value == null ||
                    module.Length > MaxLen || key.Length > MaxLen || value.Length > MaxLen)
                { Reject("oversized entry"); return applied; }
                // Unknown keys and options that are not server-synced are skipped without
                // rejecting the packet.
                var o = Options.Find(module, key);
                if (o != null && o.ServerSynced)
                {
                    // The echo of a value we just sent can carry an older serialization than what
                    // we typed (the cfg writer rounds floats, and we type values the round trip
                    // doesn't reproduce exactly, ~0.42->0.41999...). A differing value right after
                    // our own edit is ignored; one arriving later wins.
                    if (!IsServer && editedAt.TryGetValue(o, out float t) &&
                        Time.realtimeSinceStartup - t < 1.5f &&
                        value != o.Entry.GetSerializedValue())
                    {
                        Plugin.Log.LogInfo($"[Sync] kept your new {o.Key} (server echo of an older value ignored)");
                        continue;
                    }
                    // Values are only collected here, so a truncated packet found later leaves
                    // every option untouched.
                    incoming.Add((o, value));
                }
            }
        }
        catch (Exception e) { Reject($"truncated packet ({e.GetType().Name})"); return applied; }

        applyingRemote = true;
        try
        {
            foreach (var (o, value) in incoming)
            {
                // Only the parse phase is all-or-nothing. A single unparseable value is logged and
                // skipped, and the others still apply. Only the values actually set are returned,
                // which is what the server re-broadcasts.
                try { o.Entry.SetSerializedValue(value); applied.Add(o); }
                catch (Exception e) { Plugin.Log.LogWarning($"[Sync] bad value for {o.Entry.Definition}: {e.Message}"); }
            }
        }
        finally { applyingRemote = false; }
        return applied;
    }

    private static float lastReject;

    private static void Reject(string why)
    {
        // Logs at most once per 10 seconds. lastReject starts at 0, so a rejection during the
        // first 10 seconds after startup is not logged.
        if (Time.realtimeSinceStartup - lastReject < 10f) return;
        lastReject = Time.realtimeSinceStartup;
        Plugin.Log.LogWarning($"[Sync] settings packet rejected, nothing changed: {why}");
    }

    /// <summary>A routed sync RPC is only meaningful when it came from the server.</summary>
    internal static bool FromServer(long sender)
        => ZNet.instance is ZNet net
           && (net.IsServer() ? sender == ZDOMan.GetSessionID() :
               net.GetServerPeer() is { } peer && peer.m_uid == sender);

    private static IEnumerable<ForeignOption> ExtSynced =>
        ForeignMods.All.SelectMany(m => m.Options).Where(o => o.HfSynced);

    // Transport framing only.
    private static ZPackage PackExt()
    {
        // With SyncOtherMods off, a packet with count 0 is still sent. ApplyExt treats that as
        // "nothing sent".
        var list = SyncOtherMods.Value ? ExtSynced.ToList() : new List<ForeignOption>();
        var pkg = new ZPackage();
        pkg.Write(list.Count);
        foreach (var o in list)
        {
            // The receiver rebuilds the guid, section and key joined by newlines to find the
            // matching option.
            pkg.Write(o.Mod.Guid);
            pkg.Write(o.Section);
            pkg.Write(o.Key);
            pkg.Write(o.Entry.GetSerializedValue());
        }
        return pkg;
    }

    private static Dictionary<ConfigEntryBase, string> extSnapshot;
    private static bool extHooked;

    private static void ApplyExt(ZPackage p)
    {
        int count = p.ReadInt();
        int applied = 0;
        // Returning before extSnapshot is created keeps RestoreExt a no-op for servers that send
        // nothing.
        if (count == 0) return;   // nothing sent; never touch anything

        // Two foreign options with the same guid, section and key make ToDictionary throw. The
        // RpcPushExt handler then logs an apply failure.
        var index = ExtSynced.ToDictionary(o =>
            o.Mod.Guid + "\n" + o.Section + "\n" + o.Key, o => o);
        // The snapshot survives consecutive pushes and is cleared only by RestoreExt.
        extSnapshot ??= new Dictionary<ConfigEntryBase, string>();
        for (int i = 0; i < count; i++)
        {
            string guid = p.ReadString(), section = p.ReadString(), key = p.ReadString(), value = p.ReadString();
            if (index.TryGetValue(guid + "\n" + section + "\n" + key, out var o))
            {
                try
                {
                    // The remembered value must be what was local when this server *handed
                    // over*, not whatever the previous server left behind. Keyed per entry,
                    // so reconnecting to A after touching B keeps both.
                    if (!extSnapshot.ContainsKey(o.Entry)) extSnapshot[o.Entry] = o.Entry.GetSerializedValue();
                    // Equal values are not rewritten, so "changed" counts only real differences.
                    if (o.Entry.GetSerializedValue() != value) { o.Entry.SetSerializedValue(value); applied++; }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[OtherMods] could not apply server value {o.Mod.Name} {section}/{key}: {e.Message}");
                }
            }
        }
        Plugin.Log.LogInfo($"[OtherMods] server settings received for other mods: {count} sent, {applied} changed");
    }

    /// <summary>Only touches the entries the server sent. Reverting a whole mod config here would
    /// erase foreign settings the server said nothing about in the first place.</summary>
    private static void RestoreExt()
    {
        if (extSnapshot == null) return;
        // Each entry is restored on its own, and one that fails is skipped so the rest still
        // revert.
        foreach (var kv in extSnapshot)
            try { kv.Key.SetSerializedValue(kv.Value); } catch { }
        extSnapshot = null;
    }

    private static void HookExtChanges()
    {
        // Register runs on every ZNet.Awake. This flag adds the Changed handler only once per
        // process.
        if (extHooked) return;
        extHooked = true;
        // The server re-broadcasts other mods' values whenever they change.
        ForeignMods.Changed += () =>
        {
            // Rechecked when the event fires, because the handler outlives the session that added
            // it.
            if (IsServer && Online && SyncOtherMods.Value)
                ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcPushExt, PackExt());
        };
    }

    private static ZPackage PackMods()
    {
        var pkg = new ZPackage();
        var names = new List<KeyValuePair<string, string>>();
        try
        {
            // Chainloader.PluginInfos is only populated after loading finishes; null-safe.
            foreach (var kv in Chainloader.PluginInfos)
                if (kv.Value?.Metadata != null)
                    names.Add(new(kv.Value.Metadata.GUID + "|" + kv.Value.Metadata.Name,
                                  kv.Value.Metadata.Version?.ToString() ?? ""));
        }
        catch { }
        // Layout is the count, then "guid|name" and version for each mod. CompareMods reads its
        // own package back through this layout.
        pkg.Write(names.Count);
        foreach (var kv in names) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        return pkg;
    }

    // Only mods that take part in gameplay syncing. A client tool the server is indifferent to
    // cannot cause a desync.
    private static readonly string[] Tracked = { "armoire", "gizmo", "dustbegone", "feint", "fisher", "conditionalconfigsync", "longship", "shipbuild", "buildonship", "jotunn", "voxheim", "ixrilio" };

    internal static bool IsTracked(string k)
    {
        string l = k.ToLowerInvariant();
        // Case-insensitive substring match on "guid|name", so a match in either the guid or the
        // name makes the mod tracked.
        return Tracked.Any(t => l.Contains(t));
    }

    private static void CompareMods(ZPackage p)
    {
        // Drops everything up to the first '|', so "a.b|Foo" becomes "Foo". Without a '|', IndexOf
        // gives -1 and the whole string is kept.
        static string Nm(string a) => a.Substring(a.IndexOf('|') + 1);
        var server = new Dictionary<string, string>();
        {
            int n = p.ReadInt();
            for (int i = 0; i < n; i++) { var k = p.ReadString(); server[k] = p.ReadString(); }
        }
        var local = new Dictionary<string, string>();
        var own = PackMods();
        // Writing advanced the read position, so it is rewound before reading the package back.
        own.SetPos(0);
        {
            int n = own.ReadInt();
            for (int i = 0; i < n; i++) { var k = own.ReadString(); local[k] = own.ReadString(); }
        }
        var diffs = new List<string>();
        // Untracked mods never produce a warning, whatever their versions.
        foreach (var kv in server.Where(x => IsTracked(x.Key)))
        {
            if (!local.TryGetValue(kv.Key, out var lv)) diffs.Add($"{Nm(kv.Key)} {kv.Value} on the server, missing here");
            else if (lv != kv.Value) diffs.Add($"{Nm(kv.Key)}: server {kv.Value}, you {lv}");
        }
        foreach (var kv in local.Where(x => IsTracked(x.Key) && !server.ContainsKey(x.Key)))
            diffs.Add($"{Nm(kv.Key)} {kv.Value} here, not on the server");
        if (diffs.Count == 0)
        {
            Plugin.Log.LogInfo("[Versions] mod versions match the server");
            return;
        }
        Plugin.Log.LogWarning($"[Versions] mismatch with the server: {string.Join("; ", diffs)}");
        try
        { MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, $"Ixrilio: mod versions differ from the server ({diffs.Count}), see the log"); }
        catch { }
    }

    private static IEnumerable<IOption> Synced => Options.All.Where(o => o.ServerSynced);

    [HarmonyPatch]
    internal static class Hooks
    {
        [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Awake")]
        static void Register()
        {
            // Every new ZNet starts unsynced, whether it is a host or a client session.
            ReceivedFromServer = false;   // fresh session until the server pushes
            var rpc = ZRoutedRpc.instance;
            // Without the routed RPC instance, nothing is registered for this session.
            if (rpc == null) return;

            // Server -> client: adopt. Snapshot FIRST (the snapshot must hold the real local value,
            // not the server's, or revert does nothing).
            rpc.Register<ZPackage>(RpcPush, (sender, pkg) =>
            {
                // The host's values are authoritative. Adopting them would snapshot them as if
                // they were local.
                if (IsServer) return;            // host: never integrate
                if (!FromServer(sender)) return; // anyone but the server sent this
                Snapshot();
                Apply(pkg);
                // Set even when Apply rejected the packet.
                ReceivedFromServer = true;
            });

            // Client -> server: authorise, apply, then re-broadcast the winner to everybody.
            rpc.Register<ZPackage>(RpcSet, (sender, pkg) =>
            {
                if (!IsServer) return;
                // The peer is looked up first so that a rejection can be answered to that peer
                // alone.
                var peer = ZNet.instance.GetPeer(sender);
                if (!Util.SenderIsAdmin(sender))
                {
                    // The sender may already show its rejected value locally. Answer only the
                    // sender with the server's current set, with no broadcast, which would
                    // revert everyone else's local changes.
                    if (peer != null) rpc.InvokeRoutedRPC(peer.m_uid, RpcPush, Pack(Synced));
                    return;
                }
                var applied = Apply(pkg);
                // The broadcast carries only the entries that were set, and nothing is sent if
                // none were.
                if (applied.Count > 0)
                    rpc.InvokeRoutedRPC(0, RpcPush, Pack(applied));
            });

            // New client -> current settings.
            rpc.Register<int>(RpcHello, (sender, _) =>
            {
                if (!IsServer) return;
                // A joiner gets the complete synced set, not just recent changes.
                rpc.InvokeRoutedRPC(sender, RpcPush, Pack(Synced));
                // Other mods' values otherwise go out only when they change, so a new joiner
                // gets them here.
                try { rpc.InvokeRoutedRPC(sender, RpcPushExt, PackExt()); }
                catch (Exception e) { Plugin.Log.LogWarning($"[OtherMods] push failed: {e.Message}"); }
                try { rpc.InvokeRoutedRPC(sender, RpcMods, PackMods()); }
                catch { }
            });

            rpc.Register<ZPackage>(RpcPushExt, (sender, pkg) =>
            {
                // With SyncOtherMods off on the client, server values for other mods are ignored
                // entirely.
                if (IsServer || !SyncOtherMods.Value || !FromServer(sender)) return;
                try { ApplyExt(pkg); } catch (Exception e) { Plugin.Log.LogWarning($"[OtherMods] apply failed: {e.Message}"); }
            });
            rpc.Register<ZPackage>(RpcMods, (sender, pkg) =>
            {
                if (IsServer || !VersionCheck.Value || !FromServer(sender)) return;
                try { CompareMods(pkg); } catch (Exception e) { Plugin.Log.LogWarning($"[Versions] check failed: {e.Message}"); }
            });
            HookExtChanges();
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ZNet), "OnDestroy")]
        static void Disconnected() { RestoreLocal(); RestoreExt(); }

        /// <summary>Ask for the server's settings as soon as the player shows up in the world.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
        static void RequestSync(Player __instance)
        {
            // Only the local player on a remote client asks. The host already has its values, and
            // the int payload is ignored.
            if (__instance == Player.m_localPlayer && IsRemoteClient && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcHello, 0);
        }
    }
}
