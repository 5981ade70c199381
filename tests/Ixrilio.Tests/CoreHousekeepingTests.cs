/*
 * Checks housekeeping features from a running world: a warning when a save has fewer dug-terrain
 * zone records than the one before, repeated toasts when a second copy of the plug-in DLL is
 * installed, replies to portrait hash and map-travel asks, the periodic instance report, the hf_fx
 * listing and the effect sweep, hf_perf sampling, and config migration at start-up in a separate
 * host run. WithSaves points world saves at a temporary folder and afterwards deletes it along
 * with the per-world mark files. FramesUntil advances frames until a condition holds, so tests can
 * wait for timed behaviour up to a limit instead of a fixed delay.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.Fx;
using Ixrilio.Modules;
using UnityEngine;
using Xunit;

namespace Ixrilio.Tests
{
    public class CoreHousekeepingTests
    {
        static readonly Vector3 FarAway = new Vector3(5000f, 0f, 5000f);

        /// <summary>Runs the body with the world's saves in a folder of its own, removed afterwards with the marks
        /// the plug-in keeps per world.</summary>
        static void WithSaves(Action body)
        {
            // The previous save folder is restored and the temporary one removed even when the
            // body throws.
            string folder = World.SaveFolder, mine = CoreKit.NewRoot();
            World.SaveFolder = mine;
            try { body(); }
            finally
            {
                World.SaveFolder = folder;
                if (Directory.Exists(mine)) Directory.Delete(mine, true);
                // Mark files are per world, named after the world in two subfolders of the
                // plug-in's config folder; deleting them keeps one run's record from becoming the
                // next run's "last save".
                foreach (var sub in new[] { "OfflineProgress", "VoxheimSafety" })
                {
                    string mark = Path.Combine(Paths.ConfigPath, "Ixrilio", sub, ZNet.instance.GetWorldName() + ".txt");
                    if (File.Exists(mark)) File.Delete(mark);
                }
            }
        }

        /// <summary>
        /// Runs at most max single frames, stopping early once done holds, and returns a final
        /// check of done; callers size max as 60 times a number of seconds.
        /// </summary>
        static bool FramesUntil(Func<bool> done, int max)
        {
            for (int i = 0; i < max && !done(); i++) Boot.Frames(1);
            return done();
        }

        [Fact]
        public void ASaveWithFewerDugCaveZonesWarns()
        {
            Boot.World();
            // A ZDO with a voxel terrain field, which the save check counts as one dug zone
            // record.
            var dug = ZDOMan.instance.CreateNewZDO(FarAway, "CoreTest_VoxelZone".GetStableHashCode());
            dug.Set("voxelterrain_field", new byte[] { 1, 2, 3 });
            try
            {
                WithSaves(() =>
                {
                    // The first save records 1 zone; after the field is cleared the second save
                    // has 0, fewer than the last save's 1, which should log the warning.
                    ZNet.instance.Save(true);
                    Assert.Contains(Boot.Log, l => l.Contains("[VoxheimSafety] world Host saving: 1 zone record(s)"));
                    dug.Set("voxelterrain_field", (byte[])null);
                    ZNet.instance.Save(true);
                    Assert.Contains(Boot.Log, l => l.Contains("VOXHEIM TERRAIN WARNING (Host): this save has 0 dug-terrain zone record(s), the last save had 1"));
                });
            }
            finally { ZDOMan.instance.DestroyZDO(dug); }
        }

        [Fact]
        public void ASecondIxrilioDllGivesRepeatedToasts()
        {
            Boot.World();
            // An empty file named like the plug-in DLL in an "old" subfolder of the plug-in path.
            string copy = Path.Combine(Paths.PluginPath, "old", "Ixrilio.dll");
            // DupeWarn's private static flag; the finally resets it and Note so a later run can
            // warn again.
            var shown = AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(typeof(DupeWarn), "shown"));
            var toasts = MessageHud.instance.Shown;
            int before = toasts.Count;
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.WriteAllText(copy, "");
            try
            {
                // Calls the private LogBuild by reflection, expected to find the copy and log its
                // path.
                AccessTools.Method(typeof(Plugin), "LogBuild").Invoke(Plugin.Instance, null);
                Assert.Contains(Boot.Log, l => l.Contains("Another Ixrilio DLL is installed and may be loaded instead of this one: " + copy));
                // OnSpawned starts the toasts; only toasts shown after this test began are
                // counted, the first expected within 60 * 5 frames and a count of 3 within 60 *
                // 45.
                Player.m_localPlayer.OnSpawned();
                Func<int> dupes = () => toasts.Skip(before).Count(t => t.text.StartsWith("Ixrilio: another Ixrilio DLL is installed (old/Ixrilio.dll)"));
                Assert.True(FramesUntil(() => dupes() == 1, 60 * 5));
                Assert.True(FramesUntil(() => dupes() == 3, 60 * 45));
            }
            finally
            {
                DupeWarn.Note = null;
                shown() = false;
                Directory.Delete(Path.GetDirectoryName(copy), true);
            }
        }

        [Fact]
        public void PortraitFingerprintsAreAnsweredWithARequest()
        {
            Boot.World();
            var peer = Boot.Peer(7701, "Painter");
            // The peer gets a character ID before it sends its portrait hash.
            peer.m_characterID = new ZDOID(7701, 1);
            var toPeer = CoreKit.Inbox(peer);
            try
            {
                var hash = new ZPackage();
                // The hash package is an int, a long and a bool; the HF_PortraitAsk reply is
                // expected to echo the int 1 and the long 0x5EED.
                hash.Write(1); hash.Write(0x5EEDL); hash.Write(false);
                ZRoutedRpc.instance.Deliver(peer.m_rpc, 7701, "HF_PortraitHash", hash);
                var ask = toPeer.Calls("HF_PortraitAsk").Single().ReadPackage();
                Assert.Equal(1, ask.ReadInt());
                Assert.Equal(0x5EEDL, ask.ReadLong());
            }
            finally { CoreKit.Leave(peer); }
        }

        [Fact]
        public void MapTravelAsksAreAnswered()
        {
            Boot.World();
            var peer = Boot.Peer(7702, "Traveller");
            var toPeer = CoreKit.Inbox(peer);
            var on = (ModOption<bool>)Options.Find("Teleport", "MapClickTeleport");
            // Reads the int of the latest HF_MapTravelAnswer; Last throws if none arrived.
            int Answer() { var a = toPeer.Calls("HF_MapTravelAnswer").Last(); return a.ReadInt(); }
            try
            {
                // The same ask three times: Off while the option is off, Ok once it is on (logged
                // with x and z as 100,200), then Cooldown for the immediate repeat.
                ZRoutedRpc.instance.Deliver(peer.m_rpc, 7702, "HF_MapTravelAsk", new Vector3(100f, 0f, 200f));
                Assert.Equal((int)MapTravelRules.Answer.Off, Answer());
                on.Value = true;
                ZRoutedRpc.instance.Deliver(peer.m_rpc, 7702, "HF_MapTravelAsk", new Vector3(100f, 0f, 200f));
                Assert.Equal((int)MapTravelRules.Answer.Ok, Answer());
                Assert.Contains(Boot.Log, l => l.Contains("[Teleport] map travel approved for Traveller to 100,200"));
                ZRoutedRpc.instance.Deliver(peer.m_rpc, 7702, "HF_MapTravelAsk", new Vector3(100f, 0f, 200f));
                Assert.Equal((int)MapTravelRules.Answer.Cooldown, Answer());
            }
            finally
            {
                on.Value = false;
                CoreKit.Leave(peer);
            }
        }

        [Fact]
        public void TheInstanceReportLogsNetworkedCounts()
        {
            Boot.World();
            try
            {
                // The report is expected within 60 * 61 frames of being switched on, together with
                // an [Objects] line counting the plug-in's objects.
                InstanceReport.On.Value = true;
                Assert.True(FramesUntil(() => Boot.Log.Any(l => l.Contains("[Instances]") && l.Contains("networked | top: ")), 60 * 61));
                Assert.Contains(Boot.Log, l => l.Contains("[Objects] ") && l.Contains("Ixrilio object(s)"));
            }
            finally { InstanceReport.On.Value = false; }
        }

        [Fact]
        public void HfFxListsABrokenIxrilioEffectAndTheSweepSwitchesItOff()
        {
            var p = Boot.World();
            // A camera tagged MainCamera at the player, and a particle renderer on an HF_ named
            // object two units ahead of it.
            var cam = new GameObject("CoreTest_Camera").AddComponent<Camera>();
            cam.tag = "MainCamera";
            cam.transform.position = p.transform.position;
            var fx = new GameObject("HF_CoreTestSparks");
            fx.transform.position = p.transform.position + Vector3.forward * 2f;
            var r = fx.AddComponent<ParticleSystemRenderer>();
            try
            {
                // The first line of hf_fx is the flagged count, at least 1, and one line lists
                // this renderer ending in [shader]; the renderer starts enabled and the sweep
                // should switch it off within 60 * 61 frames.
                var said = Boot.Command("hf_fx");
                Assert.Matches(@"^Ixrilio FX: [1-9]\d* flagged renderer\(s\) \(full list in the BepInEx log\)$", said[0]);
                Assert.Contains(said, l => l.StartsWith("HF ParticleSystemRenderer HF_CoreTestSparks") && l.EndsWith("[shader]"));
                Assert.True(r.enabled);
                Assert.True(FramesUntil(() => !r.enabled, 60 * 61));
            }
            finally
            {
                UnityEngine.Object.Destroy(fx);
                UnityEngine.Object.Destroy(cam.gameObject);
            }
        }

        [Fact]
        public void HfPerfLogsAPerModuleSampleWhenItsSecondsPass()
        {
            Boot.World();
            // A 2 s sample; the dump should appear within 60 * 3 frames with a header, at least
            // one module row of a name and three numbers with 4, 2 and 1 decimals, and the
            // disabled-modules line.
            Assert.Equal("Ixrilio: sampling for 2 s, results go to the BepInEx log", Boot.Command("hf_perf 2").Last());
            Assert.True(FramesUntil(() => Boot.Log.Any(l => l.Contains("[Perf] hf_perf over ")), 60 * 3));
            var dump = Boot.Log.Last(l => l.Contains("[Perf] hf_perf over "));
            Assert.Contains("module | avg ms/frame", dump);
            Assert.Matches(@"\n  \S.*? +\d+\.\d{4} +\d+\.\d\d +\d+\.\d", dump);
            Assert.Contains("disabled modules (no patches applied): ", dump);
        }

        [Fact]
        public void AtStartObsoleteKeysGoDefaultsMigrateOnceAndVisualsAreListed()
        {
            string root = CoreKit.NewRoot();
            string cfg = CoreKit.CfgOf(root);
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            // Config with FxSweeper at true, FirstPerson at a non-default false, and a key the
            // plug-in does not define.
            File.WriteAllText(cfg, "[Debug]\nFxSweeper = true\n\n[Camera]\nFirstPerson = false\nCoreTestRemovedKey = 7\n");
            try
            {
                // RunHost starts a separate host on this root and returns its log: the unknown key
                // is logged and removed from the file, FxSweeper moves to false because it was
                // still at the old default, and FirstPerson=False is listed as a non-default
                // visual.
                string log = CoreKit.RunHost(root);
                Assert.Contains("Removed obsolete setting [Camera] CoreTestRemovedKey = 7", log);
                Assert.DoesNotContain("CoreTestRemovedKey", File.ReadAllText(cfg));
                Assert.Contains("[Debug] FxSweeper: True -> False (new default, 1.1.61; was still at the old default)", log);
                Assert.Contains("FxSweeper = false", File.ReadAllText(cfg));
                Assert.Matches(@"\[Visuals\] non-default settings: .*Camera\.FirstPerson=False", log);

                // Setting FxSweeper back to true and running again shows the migration runs once:
                // no change line, and the value stays true.
                File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("FxSweeper = false", "FxSweeper = true"));
                log = CoreKit.RunHost(root);
                Assert.DoesNotContain("FxSweeper: True -> False", log);
                Assert.Contains("FxSweeper = true", File.ReadAllText(cfg));
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
