using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Ixrilio.UI;

namespace Ixrilio.Core
{
    /// <summary>Server-authoritative config: the server's values are applied to all connected players. On a connected client only admins may change server-synced options.</summary>
    public static class ConfigSync
    {
        private const string RpcPush    = "Ixrilio_Push";     // server → clients
        private const string RpcSet     = "Ixrilio_Set";      // client (admin) → server
        private const string RpcHello   = "Ixrilio_Hello";    // client → server, ask for values
        private const string RpcPushExt = "Ixrilio_PushExt";  // server → clients, other mods' settings
        private const string RpcMods    = "Ixrilio_Mods";     // server → client, mod version list

        // Internal, not user-facing. Legacy config key Server.LockConfig, kept so existing configs load.
        // This value is never applied.
        public static ModOption<bool> ServerLocked;

        // Default ON. The server sends its values of other mods' settings that are marked for syncing.
        // OFF: no such settings are sent or applied. Players get their own values back when they leave.
        public static ModOption<bool> SyncOtherMods;
        public static ModOption<bool> VersionCheck;

        /// <summary>True once this client has received the server's config this session.</summary>
        public static bool ReceivedFromServer { get; private set; }

        public static void BindOptions()
        {
            ServerLocked = Options.Bind<bool>("Server", "LockConfig", true,
                "Internal: kept so saved configs load. Since 1.1.159 only server admins (adminlist.txt) can see or change server settings (F7 > Admin)", true);
            SyncOtherMods = Options.Bind<bool>("Server", "SyncOtherMods", true,
                "Send the server's values of other mods' gameplay server settings that those mods don't sync themselves (e.g. Voxheim's balance and Hoe server settings) to players. Players get their own values back when they leave.", true);
            VersionCheck = Options.Bind<bool>("Server", "VersionCheck", true,
                "On joining a server, compare your mod versions with the server's and warn about mismatches (log and a message)", true);
        }

        private static bool Online => ZNet.instance != null && ZRoutedRpc.instance != null &&
            ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected;

        public static bool IsServer       => ZNet.instance != null && ZNet.instance.IsServer();
        /// <summary>
        /// This is also true before the connection completes, as long as this side is not the
        /// server.
        /// </summary>
        public static bool IsRemoteClient => ZNet.instance != null && !ZNet.instance.IsServer();

        // --- gating ---
        /// <summary>Whether the UI should let the local player change this option: server-synced options are admin-only on a connected client, all other options are free for everyone.</summary>
        public static bool CanEdit(IOption o)
        {
            if (o is ForeignOption fo) return fo.CanEdit();
            // With no ZNet (offline) every option is editable.
            if (!o.ServerSynced || ZNet.instance == null) return true;       // Offline: always
            if (IsServer) return true;                              // Server: always
            return Staff.LocalIsAdmin();        // Client/connected: admins only
        }

        // --- player → server (admin only) ---

        /// <summary>Called after the local player changes an option. The server broadcasts; clients ask the server.</summary>
        internal static void OnLocalChange(IOption o)
        {
            // Changes made while applying remote values, or while offline, are not sent. This
            // prevents echo loops.
            if (applyingRemote || !Online) return;
            // A player edit on a connected server wins over a bit of the last server push that has already been
            // sent or that arrives late: remember when, and Apply() skips the server's echo of the old value.
            editedAt[o] = Time.realtimeSinceStartup;
            if (IsServer)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcPush, Pack(new[] { o })); // ServerSynced ⇒ everyone
            else
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcSet, Pack(new[] { o }));   // let the server broadcast
        }

        // --- encoding ---

        private static ZPackage Pack(IEnumerable<IOption> opts)
        {
            var list = opts.ToList();
            var pkg = new ZPackage();
            // Layout: count, then module, key and value per entry. Apply reads the same order.
            pkg.Write(list.Count);
            foreach (var o in list)
            {
                pkg.Write(o.Module);
                pkg.Write(o.Key);
                pkg.Write(o.Entry.GetSerializedValue());
            }
            return pkg;
        }

        /// <summary>The server's values received this session, for the crash-recovery record.</summary>
        private static readonly Dictionary<IOption, string> remoteVals = new Dictionary<IOption, string>();

        // Mods whose versions are compared with the server's.
        private static readonly string[] Tracked = { "armoire", "gizmo", "dustbegone", "feint", "fisher",
            "conditionalconfigsync", "longship", "shipbuild", "buildonship", "jotunn", "voxheim", "ixrilio" };

        internal static bool IsTrackedMod(string k) => IsTracked(k);

        // ---- other-mod settings ----

        // ---- core sync ----
        /// <summary>True if the packet's sender is the server: on the server its own session, on a client the server peer.</summary>
        internal static bool FromServer(long sender)
        {
            var zn = ZNet.instance;
            if (zn == null) return false;
            // On the server only its own session ID counts as the server.
            if (zn.IsServer()) return sender == ZDOMan.GetSessionID();
            var sp = zn.GetServerPeer();
            return sp != null && sp.m_uid == sender;
        }

        private static IEnumerable<ForeignOption> ExtSynced =>
            ForeignMods.All.SelectMany((m) => m.Options).Where((o) => o.HfSynced);

        private static ZPackage PackExt()
        {
            // With SyncOtherMods off an empty list is sent, which clients treat as nothing to do.
            var list = SyncOtherMods.Value ? ExtSynced.ToList() : new List<ForeignOption>();
            var p = new ZPackage();
            p.Write(list.Count);
            foreach (var o in list) {
                // Field order must match ApplyExt: guid, section, key, value.
                p.Write(o.Mod.Guid); p.Write(o.Section); p.Write(o.Key);
                p.Write(o.Entry.GetSerializedValue());
            }
            return p;
        }

        internal const int MaxExt = 2048, MaxExtLen = 8192;
        private static Dictionary<ConfigEntryBase, string> extSnapshot;
        private static readonly Dictionary<ConfigEntryBase, string> extVals = new Dictionary<ConfigEntryBase, string>();

        private static void ApplyExt(ZPackage p)
        {
            int n = p.ReadInt();
            int applied = 0;
            // This returns before the snapshot dictionary is created. A server with SyncOtherMods
            // off sends exactly this empty list.
            if (n == 0) return;                  // empty sync: nothing to do, no log line
            // A negative or oversized count rejects the whole packet before any entry is read.
            if (n < 0 || n > MaxExt) { Plugin.Log.LogWarning("[OtherMods] server list of " + n + " entries ignored (most " + MaxExt + ")"); return; }
            // Index what we may sync before decoding.
            var synced = ExtSynced.ToDictionary((o) => o.Mod.Guid + "\n" + o.Section + "\n" + o.Key, o => o);
            if (extSnapshot == null) extSnapshot = new Dictionary<ConfigEntryBase, string>();
            var st = new List<(ForeignOption o, string ser)>();
            for (int i = 0; i < n; i++) {
                // All four strings are read before any filtering, so a skipped entry still moves
                // the reader to the next one.
                string guid = p.ReadString(), section = p.ReadString(), key = p.ReadString(), ser = p.ReadString();
                if (!AuditRules.ExtEntryOk(guid, section, key, ser, MaxExtLen)) continue;
                if (!synced.TryGetValue(guid + "\n" + section + "\n" + key, out var o)) continue;
                st.Add((o, ser));
            }
            foreach (var (o, ser) in st) {
                // snapshot BEFORE the value moves: RestoreExt puts it back when the connection ends
                try {
                    // Only the first snapshot per entry is kept. A second push in the same session
                    // must not overwrite your own value with the previous server value.
                    if (!extSnapshot.ContainsKey(o.Entry)) extSnapshot[o.Entry] = o.Entry.GetSerializedValue();
                    // Recorded in this first loop, not after the set. An entry whose set throws is
                    // still listed, so SaveRestore and RestoreExt still cover it.
                    extVals[o.Entry] = ser;               // record BEFORE the set: even a set that throws must be restored later
                } catch (Exception ex) { Plugin.Log.LogWarning("[OtherMods] could not read " + o.Mod.Name + " " + o.Section + "/" + o.Key + ": " + ex.Message); }
            }
            // The record must be on disk before the loop below sets anything. If the game crashes
            // or a set throws partway through, the next start can still put back every entry that
            // had moved.
            SaveRestore();                                // record before the set can throw, a throwing set must still be restored
            foreach (var (o, ser) in st) {
                // Comparing first means an unchanged value is not set again and does not count as
                // changed.
                try { if (o.Entry.GetSerializedValue() != ser) { o.Entry.SetSerializedValue(ser); applied++; } }
                catch (Exception ex) { Plugin.Log.LogWarning("[OtherMods] could not apply server value " + o.Mod.Name + " " + o.Section + "/" + o.Key + ": " + ex.Message); }
            }
            Plugin.Log.LogInfo("[OtherMods] server settings received for other mods: " + n + " sent, " + applied + " changed");
        }

        private static void RestoreExt()
        {
            if (extSnapshot == null) return;
            foreach (var kv in extSnapshot) {
                // Every snapshotted entry is written back, including those whose server value
                // failed to apply.
                try { kv.Key.SetSerializedValue(kv.Value); }
                catch (Exception ex) { Plugin.Log.LogWarning("[OtherMods] could not restore your " + kv.Key.Definition + ": " + ex.Message); }
            }
            // Cleared so the next session takes a fresh snapshot of your values.
            extSnapshot = null;
            extVals.Clear();
        }

        private static bool extHooked;
        private const float HelloEvery = 10f;
        private static bool helloSent;                    // one ask per client session (RPC_PeerInfo, with a Player.OnSpawned fallback)

        /// <summary>Sends the other-mod settings to everyone again when a mod registers late.</summary>
        private static void HookExtChanges()
        {
            if (extHooked) return;
            extHooked = true;
            // A mod registering late makes the server resend the whole other-mod list to everyone.
            ForeignMods.Changed += () => {                // a mod appeared late (mods load after our Awake): forward once
                if (!IsServer || !Online || !SyncOtherMods.Value) return;
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcPushExt, PackExt());
            };
        }

        // When each peer last asked, so repeated asks are rate limited; pruned against the live peers.
        private static readonly Dictionary<ZNetPeer, float> helloAt = new Dictionary<ZNetPeer, float>();

        private static void PruneHello()
        {
            var zn = ZNet.instance;
            if (zn == null) { helloAt.Clear(); return; }
            var live = zn.GetPeers();
            s_gone.Clear();
            // Gone peers are gathered first, because the dictionary cannot change while its keys
            // are being enumerated.
            foreach (var k in helloAt.Keys)
                if (k == null || !live.Contains(k)) s_gone.Add(k);
            foreach (var k in s_gone) helloAt.Remove(k);
            s_gone.Clear();
        }

        private static readonly List<ZNetPeer> s_gone = new List<ZNetPeer>();

        /// <summary>The mods in this copy, with <paramref name="trackedOnly"/> only the tracked ones.</summary>
        private static ZPackage PackMods(bool trackedOnly = false)
        {
            var p = new ZPackage();
            var list = new List<KeyValuePair<string, string>>();
            try {
                foreach (var kv in BepInEx.Bootstrap.Chainloader.PluginInfos) {
                    var m = kv.Value?.Metadata;
                    if (m == null) continue;
                    // Tracking is a lowercase substring match on "GUID|Name". For example,
                    // "X.Longship|Longship" contains "longship".
                    if (trackedOnly && !IsTracked(m.GUID + "|" + m.Name)) continue;
                    // A missing version is sent as an empty string.
                    list.Add(new KeyValuePair<string, string>(m.GUID + "|" + m.Name, m.Version?.ToString() ?? ""));
                }
            } catch (Exception ex) { Diag.Quiet("ConfigSync:252", ex); }
            p.Write(list.Count);
            foreach (var kv in list) { p.Write(kv.Key); p.Write(kv.Value); }
            return p;
        }

        private static bool IsTracked(string k)
        {
            string l = k.ToLowerInvariant();
            return Tracked.Any((t) => l.Contains(t));
        }
        private static void CompareMods(ZPackage p)
        {
            // "guid|Name" gives "Name"; a key without '|' is shown whole.
            string Nm(string a) { int i = a.IndexOf('|'); return i < 0 ? a : a.Substring(i + 1); }
            // Only tracked mods are compared, in both directions.
            var server = new Dictionary<string, string>();
            int sc = p.ReadInt();
            // For a duplicate key the later value wins.
            for (int i = 0; i < sc; i++) { string k = p.ReadString(); server[k] = p.ReadString(); }

            var local = new Dictionary<string, string>();
            // The local list holds every mod; both directions are filtered to tracked mods below.
            var mine = PackMods();
            mine.SetPos(0);
            // Writing left the position at the end, so it is reset before reading back.
            int lc = mine.ReadInt();
            for (int i = 0; i < lc; i++) { string k = mine.ReadString(); local[k] = mine.ReadString(); }

            var mismatches = new List<string>();
            foreach (var kv in server.Where((x) => IsTracked(x.Key))) {
                if (!local.TryGetValue(kv.Key, out var mv)) mismatches.Add(Nm(kv.Key) + " " + kv.Value + " on the server, missing here");
                else if (mv != kv.Value) mismatches.Add(Nm(kv.Key) + ": server " + kv.Value + ", you " + mv);
            }
            foreach (var kv in local.Where((x) => IsTracked(x.Key) && !server.ContainsKey(x.Key)))
                mismatches.Add(Nm(kv.Key) + " " + kv.Value + " here, not on the server");
            if (mismatches.Count == 0) { Plugin.Log.LogInfo("[Versions] mod versions match the server"); return; }
            Plugin.Log.LogWarning("[Versions] mismatch with the server: " + string.Join("; ", mismatches));
            try { MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    "Ixrilio: mod versions differ from the server (" + mismatches.Count + "), see the log", 0, null); }
            catch (Exception ex) { Diag.Quiet("ConfigSync:274", ex); }
        }

        // ---- protocol limits ----
        // Caps on the entry count and the string lengths of a settings packet.
        private const int  MaxEntries = 4096;
        private const int  MaxLen     = 8192;
        private static float lastReject;

        /// <summary>Server-synced options, in Options.All order.</summary>
        private static IEnumerable<IOption> Synced =>
            Options.All.Where((o) => o.ServerSynced);

        /// <summary>Your own values of the synced options, taken on the first server push and put back when leaving.</summary>
        private static Dictionary<IOption, string> localSnapshot;

        private static bool applyingRemote;

        // set once the early crash-recovery pass has handled Ixrilio's own settings
        private static bool ownHandled;
        /// <summary>
        /// Time of each local edit, read by Apply's echo check.
        /// </summary>
        private static readonly Dictionary<IOption, float> editedAt = new Dictionary<IOption, float>();

        private static void Snapshot()
        {
            // Taken once per session, on the first push, before any server value is applied.
            // RestoreLocal resets it to null.
            if (localSnapshot != null) return;
            localSnapshot = new Dictionary<IOption, string>();
            foreach (var o in Synced) localSnapshot[o] = o.Entry.GetSerializedValue();
        }

        private static void RestoreLocal()
        {
            if (localSnapshot == null) return;
            // Restoring is not a local edit. OnLocalChange returns early, so nothing is sent.
            applyingRemote = true;
            try { foreach (var kv in localSnapshot) kv.Key.Entry.SetSerializedValue(kv.Value); }
            finally { applyingRemote = false; localSnapshot = null; ReceivedFromServer = false; remoteVals.Clear(); }
        }

        // ---- crash recovery of own values ------------------------------------------------------------
        // A crash while connected leaves the server's values on disk as your own. The record below holds
        // both values per entry; at the next start SyncRestore decides which entries are put back.
        private static string RestorePath => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Ixrilio", "sync-restore.txt");

        /// <summary>Records, per entry, your value and the server's. Rewritten on every apply.</summary>
        private static void SaveRestore()
        {
            try {
                var list = new List<SyncRestore.Entry>();
                if (localSnapshot != null) foreach (var kv in localSnapshot) {
                    // Only entries where the server value differs from yours are recorded; equal
                    // values need no recovery.
                    if (remoteVals.TryGetValue(kv.Key, out var ser) && ser != kv.Value)
                        list.Add(new SyncRestore.Entry { Kind = "H", A = kv.Key.Module, B = kv.Key.Key, Local = kv.Value, Server = ser });
                }
                if (extSnapshot != null) foreach (var kv in extSnapshot) {
                    // Entries without a config file are left out, since the record locates foreign
                    // entries by file path.
                    if (extVals.TryGetValue(kv.Key, out var ser) && ser != kv.Value && kv.Key.ConfigFile != null)
                        list.Add(new SyncRestore.Entry { Kind = "X", A = kv.Key.ConfigFile.ConfigFilePath, B = kv.Key.Definition.Section + "\n" + kv.Key.Definition.Key, Local = kv.Value, Server = ser });
                }
                // With nothing differing, no file is written and an existing record stays as it
                // is.
                if (list.Count == 0) return;
                if (!TradeFiles.Write(RestorePath, SyncRestore.Format(list), out var err))
                    Plugin.Log.LogWarning("[Sync] could not save your own values for crash recovery: " + err);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Sync] crash-recovery record failed: " + ex.Message); }
        }

        private static void ClearRestore()
        {
            try { if (System.IO.File.Exists(RestorePath)) System.IO.File.Delete(RestorePath); }
            catch (Exception ex) { Plugin.Log.LogWarning("[Sync] could not clear " + RestorePath + ": " + ex.Message); }
        }

        /// <summary>Crash recovery limited to Ixrilio's own settings, for the early pass before the default migrations.</summary>
        internal static void RestoreOwnAfterCrash() { RestoreAfterCrash(true); }

        private static void RestoreAfterCrash() { RestoreAfterCrash(false); }

        /// <summary>Restores your own side after a crash while connected. ownOnly keeps to Ixrilio's OWN settings and leaves every foreign file for the later full pass, which then skips the own settings already handled.</summary>
        private static void RestoreAfterCrash(bool ownOnly)
        {
            string path = RestorePath;
            // The early pass sets ownHandled in the finally even when it fails, so the full pass
            // then skips own entries either way.
            try {
                // nothing to do without a record, or while still connected
                if (!System.IO.File.Exists(path)) return;
                // A record found while still connected is left for later, because the server
                // values are meant to be in force.
                if (ZNet.instance != null && ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected) return;
                var entries = SyncRestore.Parse(System.IO.File.ReadAllText(path));
                var cfgs = new List<ConfigFile>();
                foreach (BepInEx.PluginInfo pi in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                { var c = pi?.Instance?.Config; if (c != null && !cfgs.Contains(c)) cfgs.Add(c); }
                int restored = 0, kept = 0; var missing = new List<string>();
                applyingRemote = true;          // restoring is not a local edit: nothing is sent
                try { foreach (var e in entries) {
                    ConfigEntryBase target = null;
                    // The early pass handles own ("H") entries only.
                    if (ownOnly && e.Kind != "H") continue;     // nothing of foreign mods in the Awake window
                    // In the full pass, own entries are skipped once the early pass has dealt with
                    // them, so they are not restored twice.
                    if (!ownOnly && ownHandled && e.Kind == "H") continue;   // own settings were already handled by the early pass
                    if (e.Kind == "H") {
                        target = Options.Find(e.A, e.B)?.Entry;
                    } else {
                        // Foreign entries store "section\nkey" in B. Without a newline the entry
                        // is skipped and not reported as missing.
                        int sp = e.B.IndexOf('\n'); if (sp < 0) continue;
                        var def = new ConfigDefinition(e.B.Substring(0, sp), e.B.Substring(sp + 1));
                        // Foreign entries are located by config file path, compared ignoring case,
                        // then by section and key.
                        var cf = cfgs.FirstOrDefault((c) => string.Equals(c.ConfigFilePath, e.A, StringComparison.OrdinalIgnoreCase));
                        if (cf != null && cf.ContainsKey(def)) target = cf[def];
                    }
                    if (target == null) { missing.Add(e.A + " " + e.B.Replace('\n', '/') + " = " + e.Local); continue; }
                    var cur = target.GetSerializedValue();
                    // The current value is passed in, so an entry changed since the crash can be
                    // kept instead of overwritten; kept entries are counted.
                    if (SyncRestore.ShouldRestore(cur, e)) {
                        target.SetSerializedValue(e.Local); restored++;
                        Plugin.Log.LogInfo("[Sync] restored your " + target.Definition + ": " + cur + " -> " + e.Local + " (a server value was left after the game closed while connected)");
                    } else kept++;
                } } finally { applyingRemote = false; }
                if (ownOnly) { ownHandled = true;
                    foreach (string s in missing) Plugin.Log.LogWarning("[Sync] could not find this setting to restore, set it back by hand if needed: " + s);
                    if (restored > 0) Plugin.Log.LogInfo("[Sync] crash recovery (Ixrilio settings, before the default migrations): " + restored + " restored");
                    // The early pass never deletes the record, because foreign entries in it still
                    // wait for the full pass at the main menu.
                    return; }   // Awake pass only - the record still covers foreign files for the later pass
                foreach (string s in missing) Plugin.Log.LogWarning("[Sync] could not find this setting to restore, set it back by hand if needed: " + s);
                Plugin.Log.LogInfo("[Sync] crash recovery: " + restored + " of your settings restored, " + kept + " already changed since (kept), " + missing.Count + " not found");
                // The record is deleted only after a full pass. An exception before this line
                // leaves it for the next start.
                System.IO.File.Delete(path);        // only after a successful pass - a failure here keeps the record for the next try
            } catch (Exception ex) { Plugin.Log.LogWarning("[Sync] crash recovery skipped (" + path + " kept): " + ex.Message); }
            finally { if (ownOnly) ownHandled = true; }
        }

        /// <summary>Reads a sync package. Two passes: unpack and validate EVERY entry first, nothing is committed until the whole packet is clean (no partial apply on corruption). Unknown entries are skipped, the others still go through.</summary>
        private static List<IOption> Apply(ZPackage p, Action<List<(IOption o, string ser)>> beforeCommit = null)
        {
            var results = new List<IOption>();
            var staged = new List<(IOption o, string ser)>();
            try {
                int count = p.ReadInt();
                // Any reject returns an empty list before staging is complete, so nothing in the
                // packet is set.
                if (count < 0 || count > MaxEntries) { Reject("entry count " + count); return results; }
                for (int i = 0; i < count; i++) {
                    string module = p.ReadString(), key = p.ReadString(), ser = p.ReadString();
                    // A null or overlong string rejects the whole packet, not just that entry.
                    if (module == null || key == null || ser == null || module.Length > MaxLen || key.Length > MaxLen || ser.Length > MaxLen)
                        { Reject("oversized entry"); return results; }
                    // Entries that are unknown or not server-synced are read and dropped; the rest
                    // still apply.
                    var o = Options.Find(module, key);   // unknown/foreign entries are skipped
                    if (o != null && o.ServerSynced) {
                        // A player edit sent a moment ago wins over the server's echo of the older value.
                        if (!IsServer && editedAt.TryGetValue(o, out var editT) && Time.realtimeSinceStartup - editT < 1.5f
                            && ser != o.Entry.GetSerializedValue()) { Plugin.Log.LogInfo("[Sync] kept your new " + o.Key + " (server echo of an older value ignored)"); continue; }
                        staged.Add((o, ser));
                    }
                }
            } catch (Exception ex) { Reject("truncated packet (" + ex.GetType().Name + ")"); return results; } // garbage in, nothing changes
            // lets the caller record the server values before anything is committed
            beforeCommit?.Invoke(staged);
            // Set during commit so OnLocalChange does not send these values out again.
            applyingRemote = true;
            try {
              foreach (var (o, ser) in staged) {
                // A value that fails to set is left out of results, so the server never broadcasts
                // it.
                try { o.Entry.SetSerializedValue(ser); results.Add(o); }
                catch (Exception ex) { Plugin.Log.LogWarning("[Sync] bad value for " + o.Entry.Definition + ": " + ex.Message); }
            } } finally { applyingRemote = false; }
            return results;
        }

        /// <summary>Logs a rejected packet, at most one line every 10 seconds.</summary>
        private static void Reject(string why)
        {
            // At most one warning per 10 s: rejects at t=12 and t=15 after one at t=5 are both
            // silent.
            if (Time.realtimeSinceStartup - lastReject < 10f) return;
            lastReject = Time.realtimeSinceStartup;
            Plugin.Log.LogWarning("[Sync] settings packet rejected, nothing changed: " + why);
        }

        // ---- hooks ----
        [HarmonyPatch]
        internal static class Hooks
        {
            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Awake")]
            private static void Register()
            {
                // Reset on every new ZNet, so each session asks and receives afresh.
                ReceivedFromServer = false;
                helloAt.Clear();
                helloSent = false;
                var z = ZRoutedRpc.instance;
                if (z == null) return;

                // server → clients: new values; a remote push never triggers another broadcast
                z.Register<ZPackage>(RpcPush, (long sender, ZPackage pkg) => {
                    // A push reaching the server is ignored, since it already holds these values.
                    if (IsServer) return;                                 // host is already the authority
                    if (!FromServer(sender)) return;                      // trusted config comes from the server only
                    Snapshot();
                    Apply(pkg, (st) => { foreach (var (o, ser) in st) remoteVals[o] = ser;
                                         // written immediately, so a crash right after is covered
                                         SaveRestore(); });
                    ReceivedFromServer = true;
                });

                // client → server (admin): apply here, then broadcast the applied values to everyone
                z.Register<ZPackage>(RpcSet, (long sender, ZPackage pkg) => {
                    if (!IsServer) return;                                // clients ignore
                    var zn = ZNet.instance;
                    var peer = zn.GetPeer(sender);
                    // admins only
                    if (!Util.SenderIsAdmin(sender)) {       // reject silently; force the sender back in sync
                        // A non-admin is sent the full synced set, which undoes the change they
                        // made locally.
                        if (peer != null) z.InvokeRoutedRPC(peer.m_uid, RpcPush, Pack(Synced));
                        return;
                    }
                    var applied = Apply(pkg);
                    // Only values that actually applied are broadcast; if none did, nothing is
                    // sent.
                    if (applied.Count > 0) z.InvokeRoutedRPC(0L, RpcPush, Pack(applied));   // 0 = everyone
                });
                // pull on join: a client asks for the current values; answered to that peer alone,
                // rate limited per peer
                z.Register<int>(RpcHello, (long sender, int _) => {
                    if (!IsServer) return;                                // clients ignore
                    var zn = ZNet.instance;
                    var peer = zn.GetPeer(sender);
                    float now = Time.realtimeSinceStartup;
                    // Unknown peers are ignored. AuditRules.HelloAllowed decides from the peer's
                    // last ask, or none, and the 10 s interval.
                    if (peer == null || !AuditRules.HelloAllowed(helloAt.TryGetValue(peer, out var last) ? (float?)last : null, now, HelloEvery)) return;
                    // Pruning happens only after an ask is accepted, so departed peers do not
                    // build up in helloAt.
                    PruneHello();                         // drop peers that have left
                    helloAt[peer] = now;
                    z.InvokeRoutedRPC(sender, RpcPush, Pack(Synced));
                    // The other-mod and version sends are wrapped separately, so one failing does
                    // not stop the other.
                    try { z.InvokeRoutedRPC(sender, RpcPushExt, PackExt()); }
                    catch (Exception ex) { Plugin.Log.LogWarning("[OtherMods] push failed: " + ex.Message); }
                    try { z.InvokeRoutedRPC(sender, RpcMods, PackMods(true)); }
                    catch (Exception ex) { Plugin.Log.LogWarning("[Versions] send failed: " + ex.Message); }
                });

                // pass-throughs of other mods' server settings: only a legitimate server's packet
                // is applied, and only on a client (the host owns the server's own config)
                z.Register<ZPackage>(RpcPushExt, (long sender, ZPackage pkg) => {
                    // A client with SyncOtherMods off ignores the server's other-mod values and
                    // keeps its own.
                    if (IsServer || !SyncOtherMods.Value || !FromServer(sender)) return;
                    try { ApplyExt(pkg); } catch (Exception ex) { Plugin.Log.LogWarning("[OtherMods] apply failed: " + ex.Message); }
                });
                z.Register<ZPackage>(RpcMods, (long sender, ZPackage pkg) => {
                    if (IsServer || !VersionCheck.Value || !FromServer(sender)) return;
                    try { CompareMods(pkg); } catch (Exception ex) { Plugin.Log.LogWarning("[Versions] check failed: " + ex.Message); }
                });
                HookExtChanges();
            }

            [HarmonyPrefix, HarmonyPatch(typeof(ZNet), "OnDestroy")]
            private static void Disconnected()
            {
                // First your own values are restored, then other mods' values, and only then is
                // the record deleted.
                RestoreLocal();
                RestoreExt();
                ClearRestore();             // left the game cleanly: nothing left to recover on the next start
            }

            [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "Awake")]
            private static void MainMenu() { RestoreAfterCrash(); }

            // Earliest moment: ask for the values right after the peer handshake.
            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
            private static void RequestSyncEarly(ZNet __instance)
            {
                try {
                    // Only one ask per session goes out from the handshake.
                    if (!helloSent && IsRemoteClient && ZRoutedRpc.instance != null && __instance.GetServerPeer() != null) {
                        ZRoutedRpc.instance.InvokeRoutedRPC(RpcHello, 0);
                        helloSent = true;
                    }
                } catch (Exception ex) { Diag.Quiet("ConfigSync.RequestSyncEarly", ex); }
            }

            // Fallback when the local player spawns: ask if no ask went out yet or no values have arrived.
            [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
            private static void RequestSync(Player __instance)
            {
                // The ask is repeated here if no values have arrived yet, even when the early ask
                // went out.
                if (__instance == Player.m_localPlayer && IsRemoteClient && ZRoutedRpc.instance != null
                    && (!helloSent || !ReceivedFromServer)) { ZRoutedRpc.instance.InvokeRoutedRPC(RpcHello, 0); helloSent = true; }
            }
        }
    }
}
