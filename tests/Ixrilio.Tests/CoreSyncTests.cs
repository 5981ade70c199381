/*
 * Tests that server-synced options travel between host and clients over routed calls, and that a
 * server value left in the config by a crash is put back at the next start. CoreKit captures every
 * routed call that reaches a peer, filters the captured calls by method, and can run the host
 * example in a separate process. The tests play either side by delivering "Ixrilio_Hello",
 * "Ixrilio_Set" or "Ixrilio_Push" as if a peer sent them. They then check option values, the
 * payloads pushed back and the restore record on disk. Admin rights, peers, server mode and option
 * values are put back in finally blocks so no change outlasts its test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using Xunit;

namespace Ixrilio.Tests
{
    /// <summary>Small helpers shared by the Core*Tests files.</summary>
    static class CoreKit
    {
        /// <summary>The routed calls that reach a peer's far end, as (method hash, parameters).</summary>
        public static List<ZRoutedRpc.RoutedRPCData> Inbox(ZNetPeer peer)
        {
            var got = new List<ZRoutedRpc.RoutedRPCData>();
            // Registering on Remote, the far end of the peer's link, catches what is sent to that
            // peer; each package is deserialized as it arrives, so the returned list fills while
            // the test delivers calls.
            peer.m_rpc.Remote.Register<ZPackage>("RoutedRPC", (_, pkg) =>
            {
                var d = new ZRoutedRpc.RoutedRPCData();
                d.Deserialize(pkg);
                got.Add(d);
            });
            return got;
        }

        /// <summary>
        /// Matches on the stable hash of the method name, and SetPos(0) rewinds each payload so a
        /// package read by an earlier Calls can be read again from its first field.
        /// </summary>
        public static List<ZPackage> Calls(this List<ZRoutedRpc.RoutedRPCData> inbox, string method) =>
            inbox.Where(d => d.m_methodHash == method.GetStableHashCode()).Select(d => { d.m_parameters.SetPos(0); return d.m_parameters; }).ToList();

        public static void Leave(params ZNetPeer[] peers)
        {
            // Null peers are skipped, so a finally block can pass a peer whose connect never
            // returned.
            foreach (var p in peers) if (p != null) ZNet.instance.Disconnect(p);
        }

        /// <summary>A fresh start of the host example in its own process on <paramref name="root"/>; its output.</summary>
        public static string RunHost(string root)
        {
            // Stdin, stdout and stderr are all redirected, and redirection needs UseShellExecute
            // off.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            psi.ArgumentList.Add(root);
            using var p = Process.Start(psi);
            // Closing stdin at once means any read of input by the host ends immediately instead
            // of blocking.
            p.StandardInput.Close();
            // Stderr is drained asynchronously while stdout is read to the end; reading both
            // synchronously could stall if the unread pipe filled.
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            // Gives the host 120000 ms, two minutes, and fails the test if it is still running
            // after that.
            Assert.True(p.WaitForExit(120000), "host did not exit");
            return output + err.Result;
        }

        /// <summary>
        /// Only the path is made here; the caller creates whatever directories it needs under it.
        /// </summary>
        public static string NewRoot() => Path.Combine(Path.GetTempPath(), "ixrilio-core-" + Guid.NewGuid().ToString("N"));

        public static string CfgOf(string root) => Path.Combine(root, "BepInEx", "config", Plugin.Guid + ".cfg");
    }

    public class CoreSyncTests
    {
        /// <summary>
        /// Payload layout: a count, then module, key and value strings for each entry, the same
        /// order Read consumes.
        /// </summary>
        static ZPackage Values(params (string module, string key, string value)[] vals)
        {
            var pkg = new ZPackage();
            pkg.Write(vals.Length);
            foreach (var v in vals) { pkg.Write(v.module); pkg.Write(v.key); pkg.Write(v.value); }
            return pkg;
        }

        static Dictionary<string, string> Read(ZPackage args)
        {
            var pkg = args.ReadPackage();
            var d = new Dictionary<string, string>();
            // Arguments are evaluated left to right, so the key is "module.key", e.g.
            // "Server.VersionCheck", and the third string is its value; a repeated pair keeps the
            // last value.
            for (int i = 0, n = pkg.ReadInt(); i < n; i++) d[pkg.ReadString() + "." + pkg.ReadString()] = pkg.ReadString();
            return d;
        }

        [Fact]
        public void ServerPushesToAJoiningClientAndOnlyAnAdminsEditReachesEveryone()
        {
            Boot.World();
            var opt = ConfigSync.VersionCheck;
            var admin = Boot.Peer(7301, "Admin");
            var player = Boot.Peer(7302, "Player");
            var toAdmin = CoreKit.Inbox(admin);
            var toPlayer = CoreKit.Inbox(player);
            // The admin entry uses the same 7301 id the admin peer was created with.
            ZNet.instance.SetAdmin("Steam_7301", true);
            try
            {
                ZRoutedRpc.instance.Deliver(player.m_rpc, 7302, "Ixrilio_Hello", 0);
                // A hello from the player must bring back exactly one push holding every
                // server-synced option, and exactly one mods list.
                var pushed = Read(toPlayer.Calls("Ixrilio_Push").Single());
                Assert.Equal(Options.All.Count(o => o.ServerSynced), pushed.Count);
                Assert.Equal("true", pushed["Server.VersionCheck"]);
                Assert.Single(toPlayer.Calls("Ixrilio_Mods"));
                // Clearing the inbox lets the next step count only the calls it causes.
                toPlayer.Clear();

                // A non-admin's edit is refused: the value stays true, the sender alone gets a
                // push with the server's value, and the admin receives no push.
                ZRoutedRpc.instance.Deliver(player.m_rpc, 7302, "Ixrilio_Set", Values(("Server", "VersionCheck", "false")));
                Assert.True(opt.Value);
                Assert.Equal("true", Read(toPlayer.Calls("Ixrilio_Push").Single())["Server.VersionCheck"]);
                Assert.Empty(toAdmin.Calls("Ixrilio_Push"));
                toPlayer.Clear();

                // The admin's edit is applied, and the new value is pushed to both peers.
                ZRoutedRpc.instance.Deliver(admin.m_rpc, 7301, "Ixrilio_Set", Values(("Server", "VersionCheck", "false")));
                Assert.False(opt.Value);
                Assert.Equal("false", Read(toPlayer.Calls("Ixrilio_Push").Single())["Server.VersionCheck"]);
                Assert.Equal("false", Read(toAdmin.Calls("Ixrilio_Push").Single())["Server.VersionCheck"]);
            }
            finally
            {
                ZNet.instance.SetAdmin("Steam_7301", false);
                CoreKit.Leave(admin, player);
                opt.Value = true;
            }
        }

        [Fact]
        public void OptionsBoundOutOfF7AreNotListedThereAndAdvancedReachesItsFlag()
        {
            Boot.World();
            var listed = F7Catalog.Group().SelectMany(g => g.Item2).SelectMany(F7Catalog.Sections).SelectMany(s => s.Item2).ToList();
            var kept = new[] { "KnarrAnchor.AnchorHotkey", "KnarrAnchor.ShowAnchorStatus", "KnarrHold.SimpleHoldWaterMask", "KnarrHold.HoldWarmth",
                "KnarrLook.AshwoodHull", "KnarrLook.StaticSail", "KnarrLook.SailWidthMeters", "KnarrLook.SailHeightMeters", "KnarrLook.SailScale",
                "KnarrCalibration.DumpPrefabs", "AreaReset.StartRadius", "AreaReset.ShowBackupWarning" }.Select(k => Options.Find(k.Split('.')[0], k.Split('.')[1]));
            Assert.All(kept, o => { Assert.NotNull(o); Assert.DoesNotContain(o, listed); });
            // The flag as F7Catalog sets it before the Server Settings page drops it for a synced option.
            var honey = (F7Catalog.Spot)AccessTools.Method(typeof(F7Catalog), "OfBase").Invoke(null, new object[] { Options.Find("Apiary", "HoneySpeed") });
            Assert.True(honey.Advanced);
        }

        [Fact]
        public void AServerValueLeftByACrashIsRestoredAtTheNextStart()
        {
            Boot.World();
            var opt = ConfigSync.SyncOtherMods;
            string record = Path.Combine(Paths.ConfigPath, "Ixrilio", "sync-restore.txt");
            string next = CoreKit.NewRoot();
            ZNetPeer server = null;
            // Acting as a client makes a push from the server apply to the local option and write
            // the restore record.
            ZNet.m_isServer = false;
            try
            {
                server = ZNet.instance.Connect(7310, "Server", "Steam_7310");
                ZRoutedRpc.instance.Deliver(server.m_rpc, 7310, "Ixrilio_Push", Values(("Server", "SyncOtherMods", "false")));
                Assert.False(opt.Value);
                Assert.True(File.Exists(record));
                // the game closes while connected: the .cfg holds the server's value, the record holds ours
                Directory.CreateDirectory(Path.Combine(next, "BepInEx", "config", "Ixrilio"));
                // The copies made here reproduce what a closed game leaves on disk in a second
                // root.
                File.Copy(CoreKit.CfgOf(Boot.Root), CoreKit.CfgOf(next));
                File.Copy(record, Path.Combine(next, "BepInEx", "config", "Ixrilio", "sync-restore.txt"));
            }
            finally
            {
                // Disconnected is called by reflection; in this process it must restore our value
                // and delete the record, as checked below.
                AccessTools.Method(typeof(ConfigSync.Hooks), "Disconnected").Invoke(null, null);
                CoreKit.Leave(server);
                ZNet.m_isServer = true;
            }
            Assert.True(opt.Value);
            Assert.False(File.Exists(record));
            // The copied config still holds the server's value, which the next start has to undo.
            Assert.Contains("SyncOtherMods = false", File.ReadAllText(CoreKit.CfgOf(next)));

            // A fresh host started on the copied root must log the restore, rewrite the config to
            // true and delete its copied record.
            string log = CoreKit.RunHost(next);
            Assert.Contains("[Sync] restored your Server.SyncOtherMods: false -> true", log);
            Assert.Contains("SyncOtherMods = true", File.ReadAllText(CoreKit.CfgOf(next)));
            Assert.False(File.Exists(Path.Combine(next, "BepInEx", "config", "Ixrilio", "sync-restore.txt")));
            Directory.Delete(next, true);
        }
    }
}
