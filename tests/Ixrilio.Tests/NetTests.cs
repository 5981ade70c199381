/*
 * These tests boot a world and check the Net module's jobs end to end. Each `Remote` is a
 * connected peer with a player ZDO at a chosen point that records what the server routes to it.
 * `EngineLoop.Run` advances simulated time, and console commands such as `hf_net`, `hf_owners`,
 * `hf_smooth` and `hf_cleanup` are read back as lines of text. The integration tests cover the lag
 * meter, quiet fire writes, sticky ownership, batched terrain deltas and their hand-over, merged
 * settled builds, distant terrain edits, smoothed remote motion and world cleanup. The last group
 * feeds worked numbers straight into the rule classes (`NetRules`, `TerrainDeltaRules`,
 * `NetOwnRules`, `NetChurnRules`, `SettledRules`, `CleanupRules`). `NetContent` registers the
 * wall, terrain compiler, hoe and road prefabs these tests create.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;
using Xunit;

namespace Ixrilio.Tests
{
    /// <summary>A built wall with a visible mesh, the terrain compiler and the hoe's road op the Net jobs use.</summary>
    public class NetContent : IWorldContent
    {
        public void Register(ObjectDB db, ZNetScene scene)
        {
            var wall = Content.Prefab(scene, "stone_wall_2x1", typeof(Piece), typeof(WearNTear));
            // Persistent, so walls made from this prefab count as built pieces that are kept.
            wall.GetComponent<ZNetView>().m_persistent = true;
            // The visual child is added only when missing, so registering again does not add a
            // second mesh.
            if (wall.transform.Find("new") == null)
            {
                var look = new GameObject("new");
                look.transform.SetParent(wall.transform, false);
                var mesh = new Mesh { name = "wall" };
                // A 1 × 1 quad in the XY plane, made from two triangles that share the 1–2 edge.
                mesh.vertices = new[] { Vector3.zero, Vector3.up, Vector3.right, new Vector3(1f, 1f, 0f) };
                mesh.triangles = new[] { 0, 1, 2, 2, 1, 3 };
                look.AddComponent<MeshFilter>().sharedMesh = mesh;
                look.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = "stone" };
            }
            // The terrain compiler is persistent too; the terrain tests find it through
            // `Boot.Ground`.
            Content.Prefab(scene, "_TerrainCompiler", typeof(TerrainComp)).GetComponent<ZNetView>().m_persistent = true;
            var hoe = Content.Item(db, scene, "Hoe", ItemDrop.ItemData.ItemType.Tool, 1);
            // Reuses the hoe's piece table when it has one and otherwise adds one, so the road is
            // always reachable from the hoe.
            var table = hoe.m_itemData.m_shared.m_buildPieces ?? (hoe.m_itemData.m_shared.m_buildPieces = hoe.gameObject.AddComponent<PieceTable>());
            var road = Content.Prefab(scene, "mud_road_v2", typeof(Piece), typeof(TerrainOp));
            var op = road.GetComponent<TerrainOp>().m_settings;
            op.m_level = true;
            // Radius 2 is the default; the distant-edit test raises it to 12 and sets it back to 2
            // afterwards.
            op.m_levelRadius = 2f;
            // Guarded so repeated registration does not list the road twice.
            if (!table.m_pieces.Contains(road)) table.m_pieces.Add(road);
        }
    }

    public class NetTests
    {
        // ---- helpers ----

        static Ixrilio.Core.Module Net()
        {
            var m = Boot.Module("Net");
            // Every Net test goes through here, so an inactive module fails all of them at this
            // point.
            Assert.True(m.Active);
            return m;
        }

        /// <summary>A connected player whose character stands at the given point, with what the server sends him.</summary>
        sealed class Remote
        {
            public readonly ZNetPeer Peer;
            public readonly ZDO Body;
            public readonly List<ZRoutedRpc.RoutedRPCData> Got = new List<ZRoutedRpc.RoutedRPCData>();

            public Remote(long uid, Vector3 at)
            {
                Peer = Boot.Peer(uid, "Remote" + uid);
                // The server sees this peer standing at `at`, both by reference position and by a
                // player ZDO it owns there.
                Peer.m_refPos = at;
                Body = ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode());
                Body.SetOwner(uid);
                Peer.m_characterID = Body.m_uid;
                Peer.m_rpc.Remote.Register<ZPackage>("RoutedRPC", (_, pkg) =>
                {
                    var d = new ZRoutedRpc.RoutedRPCData();
                    d.Deserialize(pkg);
                    Got.Add(d);
                });
            }

            public void Send(string method, params object[] args) => ZRoutedRpc.instance.Deliver(Peer.m_rpc, Peer.m_uid, method, args);

            public List<ZPackage> Of(string method) =>
                Got.Where(d => d.m_methodHash == method.GetStableHashCode()).Select(d => d.m_parameters).ToList();

            public void Leave()
            {
                ZNet.instance.Disconnect(Peer);
                // The body is destroyed only if it still exists, because a test may already have
                // removed it.
                if (ZDOMan.instance.GetZDO(Body.m_uid) != null) ZDOMan.instance.DestroyZDO(Body);
            }
        }

        /// <summary>
        /// Reads a private static option of `NetModule` by field name. A wrong name or type
        /// parameter fails here rather than silently.
        /// </summary>
        static Ixrilio.Core.ModOption<T> Opt<T>(string field) =>
            (Ixrilio.Core.ModOption<T>)AccessTools.Field(typeof(Ixrilio.Modules.NetModule), field).GetValue(null);

        /// <summary>
        /// Rewinds first, so the first string is read however far the package was read before.
        /// </summary>
        static string Text(ZPackage p) { p.SetPos(0); return p.ReadString(); }

        /// <summary>
        /// A road stroke: position, a false flag, then the road prefab's hash, rewound so the
        /// receiver reads from the start. The hand-over test sends the same bytes raw.
        /// </summary>
        static ZPackage Stroke(Vector3 pos)
        {
            var pkg = new ZPackage();
            pkg.Write(pos);
            pkg.Write(false);
            pkg.Write("mud_road_v2".GetStableHashCode());
            pkg.SetPos(0);
            return pkg;
        }

        // ---- the lag meter ----

        [Fact]
        public void LagMeterCountsEachPlayersTrafficAndItsCommandsAnswer()
        {
            var p = Boot.World();
            Net();
            var bob = new Remote(9101, p.transform.position + new Vector3(5f, 0f, 0f));
            try
            {
                // Counters are reset first, so every number below comes from this test's traffic
                // only.
                Assert.Contains("meter counters reset", Boot.Command("hf_net reset"));
                // 60 frames of 1/30 s make two simulated seconds of traffic to measure.
                EngineLoop.Run(60, 1f / 30f);
                var server = Boot.Command("hf_net server");
                Assert.Equal("== hf_net server ==", server[0]);
                Assert.Contains(server, l => l.StartsWith("Remote9101: ") && l.Contains(" KB/s · round every "));
                Assert.Contains(server, l => l.Contains("by cause: zdo new"));
                Assert.Contains(Boot.Command("hf_net"), l => l == "== hf_net (this PC, host) ==");
                Assert.Contains(Boot.Command("hf_net owners"), l => l.StartsWith("  host: "));
                Assert.Contains(Boot.Command("hf_net census 50"), l => l.StartsWith("== hf_net census: ") && l.EndsWith(" objects within 50 m =="));
                // The reply names the CSV file being written; the path is the text after the
                // prefix.
                var log = Boot.Command("hf_net log 5").Single(l => l.StartsWith("logging 5 s to "));
                // Seven one-second frames outlast the 5 s log, so the header plus at least four
                // rows must be there.
                EngineLoop.Run(7, 1f);
                var rows = File.ReadAllLines(log.Substring("logging 5 s to ".Length));
                Assert.StartsWith("time,fps,worst_ms,peers,sent_KBs", rows[0]);
                Assert.True(rows.Length >= 5, rows.Length.ToString());

                // Bob asks for the server numbers through the same command as an RPC and is
                // refused while he is not an admin.
                bob.Send("HF_Net_Req", "server", "");
                Assert.Equal("server numbers are for admins only", Text(bob.Of("HF_Net_Res").Last()));
                // The admin id is built from Bob's uid; two simulated seconds pass before he asks
                // again.
                ZNet.instance.SetAdmin("Steam_9101", true);
                EngineLoop.Run(2, 1f);
                bob.Send("HF_Net_Req", "server", "");
                Assert.StartsWith("== hf_net server ==", Text(bob.Of("HF_Net_Res").Last()));
            }
            finally
            {
                // Reset even on failure, so later tests don't see Bob as an admin.
                ZNet.instance.SetAdmin("Steam_9101", false);
                bob.Leave();
            }
        }

        // ---- quiet stations ----

        [Fact]
        public void QuietFiresWriteSeldomAndKeepTheirFuelExact()
        {
            var p = Boot.World();
            Net();
            var everflame = Boot.Module("InfiniteFuel");
            var go = new GameObject("fire_pit");
            go.transform.position = p.transform.position + new Vector3(3f, 0f, 0f);
            var nv = go.AddComponent<ZNetView>();
            go.AddComponent<Fireplace>().m_secPerFuel = 60f;
            var z = nv.GetZDO();
            // At 60 s per fuel unit, 5 units would burn for 300 s.
            z.Set(ZDOVars.s_fuel, 5f);
            try
            {
                // The InfiniteFuel module is switched off so the fire actually burns; it is
                // switched back on in the `finally` block.
                everflame.Enabled.Value = false;
                Boot.Frames(1);
                uint rev = z.DataRevision;
                EngineLoop.Run(24, 1f);
                // 24 s of burning may raise the ZDO's data revision by at most 2, so fuel is not
                // written every second.
                Assert.True(z.DataRevision - rev <= 2, (z.DataRevision - rev).ToString());
                nv.InvokeRPC("RPC_AddFuel");
                // The add must land on the exact burned amount: 5 − 24 / 60 + 1 = 5.6, within one
                // decimal.
                Assert.Equal(5f - 24f / 60f + 1f, z.GetFloat(ZDOVars.s_fuel), 1);
                // The savings line must show more than 0.0 writes per second saved.
                Assert.Contains(Boot.Command("hf_net"), l => l.StartsWith("quiet stations: ") && !l.StartsWith("quiet stations: 0.0 writes/s saved"));
            }
            finally
            {
                everflame.Enabled.Value = true;
                UnityEngine.Object.Destroy(go);
                Boot.Frames(1);
            }
        }

        // ---- sticky ownership and the owner-change meter ----

        [Fact]
        public void StickyOwnershipKeepsASettledPieceUntilTheNextPlayerComesAndTheOwnerMeterCountsIt()
        {
            var p = Boot.World();
            Net();
            var was = p.transform.position;
            // The wall stands 150 m ahead of the host; Bob starts 3000 m away on both axes, out of
            // the picture.
            var wall = ZDOMan.instance.CreateNewZDO(was + new Vector3(0f, 0f, 150f), "stone_wall_2x1".GetStableHashCode());
            wall.Persistent = true;
            var bob = new Remote(9102, was + new Vector3(3000f, 0f, 3000f));
            long me = ZDOMan.GetSessionID();
            try
            {
                Assert.Contains("owner meter reset", Boot.Command("hf_owners reset"));
                EngineLoop.Run(62, 1f);
                // After 62 s the host owns the wall.
                Assert.Equal(me, wall.GetOwner());
                // The host moves 50 m back, 200 m from the wall, and still keeps it: ownership
                // sticks while nobody else comes near.
                p.transform.position = was + new Vector3(0f, 0f, -50f);
                EngineLoop.Run(5, 1f);
                Assert.Equal(me, wall.GetOwner());
                // Bob moving onto the wall hands it over to him within three seconds.
                bob.Peer.m_refPos = wall.GetPosition();
                EngineLoop.Run(3, 1f);
                Assert.Equal(9102L, wall.GetOwner());
                var owners = Boot.Command("hf_owners");
                Assert.StartsWith("owner meter, ", owners[0]);
                // Both meter lines must show nonzero counts: times ownership was kept and arrivals
                // that took ownership.
                Assert.Contains(owners, l => l.StartsWith("  kept: sticky ownership ") && !l.StartsWith("  kept: sticky ownership 0 times"));
                Assert.Contains(owners, l => l.StartsWith("  arrivals ") && !l.Contains(" 0 handed over"));
            }
            finally
            {
                p.transform.position = was;
                bob.Leave();
                ZDOMan.instance.DestroyZDO(wall);
                Boot.Frames(1);
            }
        }

        // ---- terrain deltas ----

        [Fact]
        public void TerrainStrokesAreBatchedIntoOneSaveSentToPlayersAsDeltasAndHandedOver()
        {
            var p = Boot.World();
            Net();
            var at = p.transform.position + new Vector3(0f, 0f, 20f);
            var tc = Boot.Ground(at);
            var nv = tc.GetComponent<ZNetView>();
            var z = nv.GetZDO();
            var bob = new Remote(9103, at + new Vector3(10f, 0f, 0f));
            // Reads the compiler's private operation counter, which each applied stroke raises by
            // one.
            int Ops() => (int)AccessTools.Field(typeof(TerrainComp), "m_operations").GetValue(tc);
            try
            {
                // After this hello from Bob, each stroke is sent to him as an `HF_TDeltaC` call.
                bob.Send("HF_NetHello", 1);
                Boot.Frames(1);
                uint rev = z.DataRevision;
                for (int i = 0; i < 3; i++) nv.InvokeRPC("ApplyOperation", Stroke(at + new Vector3(i, 0f, 0f)));
                Assert.Equal(3, Ops());
                // Three strokes are applied without saving: the data revision is unchanged while
                // the counter reaches 3.
                Assert.Equal(rev, z.DataRevision);
                var deltas = bob.Of("HF_TDeltaC");
                Assert.Equal(3, deltas.Count);
                // The third delta carries the compiler's ZDO id and operation number 3.
                var d = deltas[2].ReadPackage();
                Assert.Equal(z.m_uid, d.ReadZDOID());
                Assert.Equal(3, d.ReadInt());
                EngineLoop.Run(3, 1f);
                // The three strokes end up in a single save: exactly one revision after three
                // seconds.
                Assert.Equal(rev + 1, z.DataRevision);

                // Passing ownership to Bob and back makes him the recent owner, whose lost strokes
                // the host may take over.
                z.SetOwner(9103);
                z.SetOwner(ZDOMan.GetSessionID());
                var lost = new ZPackage();
                lost.Write(z.m_uid);
                // A count of 1 and the number 4, one past the three operations already held, then
                // the stroke's raw bytes.
                lost.Write(1);
                lost.Write(4);
                var stroke = Stroke(at + new Vector3(5f, 0f, 0f)).GetArray();
                lost.Write(stroke);
                bob.Send("HF_TLost", lost);
                // The host applies Bob's unsaved stroke, so the counter goes from 3 to 4, and the
                // hand-over is logged with Bob's peer name.
                Assert.Equal(4, Ops());
                Assert.Contains(Boot.Log, l => l.Contains("[Net] terrain hand-over: 1 unsaved stroke(s) from Remote9103 given to host"));
            }
            finally
            {
                bob.Leave();
                UnityEngine.Object.Destroy(tc.transform.parent.gameObject);
                Boot.Frames(1);
            }
        }

        // ---- settled builds ----

        [Fact]
        public void SettledBuildsDrawAQuietAreaMergedAndSplitItWhenAPieceGoes()
        {
            var p = Boot.World();
            Net();
            var at = p.transform.position + new Vector3(33f, 0f, 33f);
            var walls = Enumerable.Range(0, 10).Select(i =>
            {
                // Ten walls in a 5 × 2 grid 2 m apart: `i % 5` gives x = 0, 2, 4, 6, 8 and `i / 5`
                // gives z = 0 or 2.
                var z = ZDOMan.instance.CreateNewZDO(at + new Vector3(i % 5 * 2f, 0f, i / 5 * 2f), "stone_wall_2x1".GetStableHashCode());
                z.Persistent = true;
                return z;
            }).ToList();
            // Inactive children are included, so the renderer is found even when its object is
            // switched off.
            MeshRenderer Look(ZDO z) => ZNetScene.instance.FindInstance(z).GetComponentInChildren<MeshRenderer>(true);
            try
            {
                // After 40 quiet seconds all ten walls are drawn as one merged area, and each
                // wall's own renderer is off.
                EngineLoop.Run(40, 1f);
                Assert.Contains(Boot.Command("hf_net"), l => l.StartsWith("settled builds: 1 merged area(s), 10 parts drawn merged"));
                Assert.All(walls, w => Assert.False(Look(w).enabled));
                // Removing one wall splits the area: the other nine draw themselves again and the
                // split is counted.
                ZDOMan.instance.DestroyZDO(walls[0]);
                Boot.Frames(2);
                Assert.All(walls.Skip(1), w => Assert.True(Look(w).enabled));
                Assert.Contains(Boot.Command("hf_net"), l => l.StartsWith("settled builds: 0 merged area(s)") && l.Contains("1 splits"));
            }
            finally
            {
                foreach (var z in walls) if (ZDOMan.instance.GetZDO(z.m_uid) != null) ZDOMan.instance.DestroyZDO(z);
                Boot.Frames(2);
            }
        }

        // ---- distant terrain edits ----

        [Fact]
        public void DistantTerrainEditsShapeTheDistantGroundAndAreSentToFarPlayers()
        {
            var p = Boot.World();
            Net();
            var road = ZNetScene.instance.GetPrefab("mud_road_v2").GetComponent<TerrainOp>().m_settings;
            var at = p.transform.position + new Vector3(-100f, 0f, -100f);
            var tc = Boot.Ground(at);
            var bob = new Remote(9104, at + new Vector3(1000f, 0f, 0f));
            var far = new GameObject("Terrain_LOD").AddComponent<Heightmap>();
            try
            {
                // A 12 m level radius makes the edit wide enough to show on the distant ground; it
                // is set back to 2 in the `finally` block.
                road.m_levelRadius = 12f;
                // The stroke is placed 3 m above the point, so the ground is levelled to height 3.
                tc.GetComponent<ZNetView>().InvokeRPC("ApplyOperation", Stroke(at + Vector3.up * 3f));
                EngineLoop.Run(62, 1f);
                Assert.Contains(Boot.Command("hf_net"), l => l.StartsWith("distant terrain edits (on): ") && !l.Contains(": 0 edited zone(s)"));
                far.transform.position = at;
                // A distant-LOD heightmap at the edit point is rebuilt and must take in the edit:
                // the entry at 16 * 33 + 16 reads 3 while entry 0 stays at 0.
                far.IsDistantLod = true;
                far.Regenerate();
                var heights = (List<float>)AccessTools.Field(typeof(Heightmap), "m_heights").GetValue(far);
                Assert.Equal(3f, heights[16 * 33 + 16], 0);
                Assert.Equal(0f, heights[0]);

                var ask = new ZPackage();
                ask.Write(2);
                ask.Write(0);
                bob.Send("HF_FarReq", ask);
                // The answer is a package wrapping a compressed package, read in the order the
                // server wrote it.
                var ans = bob.Of("HF_FarAns").Last().ReadPackage().ReadCompressedPackage();
                // The first int echoes the 2 written first in the request.
                Assert.Equal(2, ans.ReadInt());
                ans.ReadBool();
                var keys = new List<long>();
                // Each zone entry is a long key, three floats, an int, 289 shorts and, when its
                // flag is set, a byte array. Everything except the key is read only to move past
                // it.
                for (int n = ans.ReadInt(); n > 0; n--)
                {
                    keys.Add(ans.ReadLong());
                    ans.ReadSingle(); ans.ReadSingle(); ans.ReadSingle(); ans.ReadInt();
                    for (int i = 0; i < 289; i++) ans.ReadShort();
                    if (ans.ReadBool()) ans.ReadByteArray();
                }
                // The zone key of the edit point must be among the zones sent to far-away Bob.
                Assert.Contains(Ixrilio.Core.FarEditRules.KeyOf(at.x, at.z), keys);
            }
            finally
            {
                road.m_levelRadius = 2f;
                bob.Leave();
                UnityEngine.Object.Destroy(far.gameObject);
                UnityEngine.Object.Destroy(tc.transform.parent.gameObject);
                Boot.Frames(1);
            }
        }

        // ---- smooth remote motion ----

        [Fact]
        public void RemoteCharactersAreDrawnBetweenStepsAndExtrapolateOnlyAShortWay()
        {
            var p = Boot.World();
            Net();
            var go = new GameObject("Greyling");
            go.transform.position = p.transform.position + new Vector3(10f, 0f, 0f);
            var z = go.AddComponent<ZNetView>().GetZDO();
            // Owned by another session, so this character is remote to the host and gets smoothed.
            z.SetOwner(9105);
            go.AddComponent<Character>();
            go.AddComponent<ZSyncTransform>();
            var look = new GameObject("Visual").transform;
            look.SetParent(go.transform, false);
            try
            {
                // Thirty 0.1 m steps, one per frame. The visual child must trail the root by more
                // than 0.005 m, showing it is drawn between network steps.
                for (int i = 0; i < 30; i++) { z.SetPosition(z.GetPosition() + new Vector3(0.1f, 0f, 0f)); Boot.Frames(1); }
                Assert.True(look.position.x < go.transform.position.x - 0.005f);
                // Between 20 and 30 of the 30 draws must have been smoothed.
                Assert.Matches(@"^smooth remote movement \(on\): 1 characters tracked, (2\d|30) smoothed draws in \d+ frames", Boot.Command("hf_smooth").Single());

                // With a 1 m/s velocity and no new positions for 180 frames of 1/60 s (3 s), the
                // root must stop 0.5 m past the ZDO position rather than 3 m.
                z.Set("vel", new Vector3(1f, 0f, 0f));
                EngineLoop.Run(180, 1f / 60f);
                Assert.Equal(z.GetPosition().x + 0.5f, go.transform.position.x, 1);
            }
            finally
            {
                UnityEngine.Object.Destroy(go);
                Boot.Frames(1);
            }
        }

        // ---- world cleanup ----

        [Fact]
        public void WorldCleanupScansForAdminsAndDeletesLeftoversWithItsCode()
        {
            var p = Boot.World();
            Net();
            // An object whose prefab hash no prefab has; the scan must list it as unknown.
            var junk = ZDOMan.instance.CreateNewZDO(p.transform.position + new Vector3(900f, 0f, 900f), "RemovedModThing".GetStableHashCode());
            junk.Persistent = true;
            var bob = new Remote(9106, p.transform.position + new Vector3(5f, 0f, 0f));
            var delete = Opt<bool>("CleanDelete");
            string saves = World.SaveFolder;
            try
            {
                // Points saves and backups into the test root; the old folder is put back in the
                // `finally` block.
                World.SaveFolder = Path.Combine(Boot.Root, "worlds_cleanup");
                bob.Send("HF_Clean_Req", "scan", "");
                // A non-admin's scan request is refused, and the refusal comes back on
                // `HF_Net_Res`.
                Assert.Equal("world cleanup: admins only", Text(bob.Of("HF_Net_Res").Last()));
                Assert.StartsWith("world cleanup: scanning ", Boot.Command("hf_cleanup scan")[0]);
                EngineLoop.Run(3, 1f);
                var report = Boot.Log.Last(l => l.Contains("[Net] report only: deleting is off"));
                Assert.Contains(Boot.Log, l => l.Contains("[Net]   unknown: ") && l.Contains("#" + junk.GetPrefab() + " ×1 e.g. at (900,900)"));
                // The confirmation code is the last word of the report line.
                string code = report.Substring(report.LastIndexOf(' ') + 1);
                Assert.Contains("code " + code + "; report only", Boot.Command("hf_cleanup status")[0]);
                // With deleting off, even the right code deletes nothing.
                Assert.Contains("nothing deleted", Boot.Command("hf_cleanup delete unknown " + code)[0]);
                delete.Value = true;
                // With deleting on, a wrong code still deletes nothing.
                Assert.Contains("nothing deleted", Boot.Command("hf_cleanup delete unknown WRONG")[0]);
                var done = Boot.Command("hf_cleanup delete unknown " + code);
                // The first reply line shows the world was saved and backed up before anything was
                // deleted.
                Assert.StartsWith("world cleanup: world saved and backed up to ", done[0]);
                Assert.Contains(done, l => l.StartsWith("world cleanup: deleted ") && l.Contains("unknown#" + junk.GetPrefab() + " 1"));
                Assert.Null(ZDOMan.instance.GetZDO(junk.m_uid));
                // The same code does nothing a second time.
                Assert.Contains("nothing deleted", Boot.Command("hf_cleanup delete unknown " + code)[0]);
            }
            finally
            {
                World.SaveFolder = saves;
                delete.Value = false;
                bob.Leave();
                if (ZDOMan.instance.GetZDO(junk.m_uid) != null) ZDOMan.instance.DestroyZDO(junk);
            }
        }

        // ---- the rules under the Net jobs ----

        [Fact]
        public void FireLedgerWritesOnAFuelStepAndClosesAnEndedBurnAtItsLastTick()
        {
            long s = NetRules.TicksPerSecond;
            var m = new NetRules.FireMem();
            NetRules.FireStep Tick(float fuel, long last, long now, bool burning) =>
                NetRules.Fire(fuel, last, now, burning, false, 10f, 0.5f, ref m, 30, 120, false);
            // The first tick writes both values: one second of burning takes 5 to 4.9.
            var first = Tick(5f, 0, 1 * s, true);
            Assert.True(first.WriteTime && first.WriteFuel);
            Assert.Equal(4.9f, first.Fuel, 4);
            Assert.False(Tick(4.9f, 1 * s, 3 * s, true).WriteTime);
            Assert.False(Tick(4.9f, 1 * s, 9 * s, true).WriteTime);
            // At 13 s the fuel is written as 4.9 − 12 × 0.1 = 3.7.
            var step = Tick(4.9f, 1 * s, 13 * s, true);
            Assert.True(step.WriteFuel);
            Assert.Equal(3.7f, step.Fuel, 4);
            Assert.False(Tick(3.7f, 13 * s, 15 * s, true).WriteTime);
            // The burn has ended by 17 s but is closed at its last burning tick, 15 s: 3.7 − 2 ×
            // 0.1 = 3.5.
            var end = Tick(3.7f, 13 * s, 17 * s, false);
            Assert.True(end.WriteFuel && end.WriteTime);
            Assert.Equal(3.5f, end.Fuel, 4);

            // From 0.3, reaching 0.49 is not written, while reaching 0.5, a small fall to 0.29 and
            // reaching 1 from 0.99 are.
            Assert.False(NetRules.SnowWrite(0.3f, 0.49f, 0.25f));
            Assert.True(NetRules.SnowWrite(0.3f, 0.5f, 0.25f));
            Assert.True(NetRules.SnowWrite(0.3f, 0.29f, 0.25f));
            Assert.True(NetRules.SnowWrite(0.99f, 1f, 0.25f));
            // The first two calls differ only in the sixth argument: 28 makes the smelter due, 10
            // does not.
            Assert.True(NetRules.SmelterDue(false, false, 3.0, 0f, true, 28f, 30f, 5f, 10, 1, 1f, 15, 120));
            Assert.False(NetRules.SmelterDue(false, false, 3.0, 0f, true, 10f, 30f, 5f, 10, 1, 1f, 15, 120));
            Assert.False(NetRules.SmelterDue(false, false, 60.0, 0f, false, 0f, 30f, 0f, 10, 1, 1f, 15, 120));
        }

        [Fact]
        public void TerrainDeltaRulesTakeOnlyTheNextStrokeAndTheRecentOwnersHandOver()
        {
            // Preview(have, incoming): the same number is already held, the next one is applied,
            // and anything further is a gap.
            Assert.Equal(TerrainDeltaRules.PreviewAct.Have, TerrainDeltaRules.Preview(7, 7));
            Assert.Equal(TerrainDeltaRules.PreviewAct.Apply, TerrainDeltaRules.Preview(7, 8));
            Assert.Equal(TerrainDeltaRules.PreviewAct.Gap, TerrainDeltaRules.Preview(7, 9));
            var held = new List<int> { 13, 11, 9, 12, 15 };
            // Holding up to 10: 9 is old, 11, 12 and 13 follow on one after another, and 15 leaves
            // a gap. So 3 are applied, and `held` keeps them sorted.
            Assert.Equal(3, TerrainDeltaRules.Reapply(held, 10));
            Assert.Equal(new[] { 11, 12, 13 }, held);

            // Accepted at exactly 30 against 30, refused at 30.5; all-zero numbers are refused.
            Assert.True(TerrainDeltaRules.LostAccepted(5, 7, 5, 30f, 30f));
            Assert.False(TerrainDeltaRules.LostAccepted(5, 7, 5, 30.5f, 30f));
            Assert.False(TerrainDeltaRules.LostAccepted(0, 0, 0, 1f, 30f));
            float tokens = 0f, last = 0f;
            int taken = 0;
            // Twenty tries with no time passing take exactly ten.
            for (int i = 0; i < 20; i++) if (TerrainDeltaRules.Take(ref tokens, ref last, 10f, 5f)) taken++;
            Assert.Equal(10, taken);
            Assert.False(TerrainDeltaRules.Batchable(true, true, -1f, false, false, 0f));
            Assert.False(TerrainDeltaRules.Batchable(true, false, 0f, true, false, 0f));
            Assert.False(TerrainDeltaRules.Batchable(false, false, 0f, false, true, 0f));
        }

        [Fact]
        public void OwnerRulesDeferOnlyThirdPartiesAndKeepAOneZoneStepWithinTheSlack()
        {
            // Deferred only when the third argument matches neither of the next two and 5 is
            // within 30. Matching either, 31 past 30, or a false first flag is refused.
            Assert.True(NetOwnRules.LazyDefer(true, true, 3, 1, 2, 5f, 30f));
            Assert.False(NetOwnRules.LazyDefer(true, true, 1, 1, 2, 5f, 30f));
            Assert.False(NetOwnRules.LazyDefer(true, true, 2, 1, 2, 5f, 30f));
            Assert.False(NetOwnRules.LazyDefer(true, true, 3, 1, 2, 31f, 30f));
            Assert.False(NetOwnRules.LazyDefer(false, true, 3, 1, 2, 5f, 30f));
            Assert.True(NetOwnRules.OwnerOnly(true, 4, 4, 3, 2));
            Assert.False(NetOwnRules.OwnerOnly(true, 5, 4, 3, 2));

            // 40 lies 8 past 32, half of the 64 width around 0.
            Assert.Equal(8f, NetChurnRules.PastZoneEdge(40f, 0f, 0f, 0f, 64f));
            // A one-zone step within 16 is kept on the edge; a two-zone step, or 17 past the 16,
            // is not.
            Assert.True(NetChurnRules.KeepOnEdge(16f, true, 0, 0, 1, 1, 8f, true));
            Assert.False(NetChurnRules.KeepOnEdge(16f, true, 0, 0, 2, 0, 8f, true));
            Assert.False(NetChurnRules.KeepOnEdge(16f, true, 0, 0, 1, 0, 17f, true));
            // A new owner is a hand-off; an owner of 0 is a release.
            Assert.Equal(NetChurnRules.Change.HandOff, NetChurnRules.Classify(3, 4));
            Assert.Equal(NetChurnRules.Change.Release, NetChurnRules.Classify(3, 0));
        }

        [Fact]
        public void RemoteMotionBlendsWithinAStepSnapsATeleportAndCapsExtrapolation()
        {
            // From 0 to 2 at 0.25 the drawn x is 0.5. A 7 jump is beyond 6, so it snaps straight
            // to 7 and returns false.
            Assert.True(NetChurnRules.Interp(0f, 0f, 0f, 2f, 0f, 0f, 0.25f, 6f, out float x, out _, out _));
            Assert.Equal(0.5f, x);
            Assert.False(NetChurnRules.Interp(0f, 0f, 0f, 7f, 0f, 0f, 0.25f, 6f, out x, out _, out _));
            Assert.Equal(7f, x);
            // 10.01 is 0.01 past 10, half of 0.02, so alpha is 0.5.
            Assert.Equal(0.5f, NetChurnRules.Alpha(10.01f, 10f, 0.02f), 3);
            Assert.Equal(0.1f, NetChurnRules.ExtrapolateCap(0f));
            Assert.Equal(2f, NetChurnRules.ExtrapolateCap(float.NaN));
        }

        [Fact]
        public void SettledRulesWaitForQuietAndHoldAnAreaThatKeepsBreaking()
        {
            var st = new SettledRules.CellState();
            // A fresh cell is ready with 8 of 8 and not ready with 7 of 8 or when the flag is set.
            Assert.True(SettledRules.Ready(st, 100f, 30f, 8, 8, false));
            Assert.False(SettledRules.Ready(st, 100f, 30f, 7, 8, false));
            Assert.False(SettledRules.Ready(st, 100f, 30f, 8, 8, true));
            SettledRules.OnChange(st, 100f, SettledRules.Change.Added);
            // After a change at 100 s, the cell waits out a full 30 s: not ready at 129, ready at
            // 130.
            Assert.False(SettledRules.Ready(st, 129f, 30f, 8, 8, false));
            Assert.True(SettledRules.Ready(st, 130f, 30f, 8, 8, false));
            for (int i = 0; i < 3; i++)
            {
                st.Merged = true;
                Assert.True(SettledRules.OnChange(st, 200f + i, SettledRules.Change.Moved));
            }
            // Three breaks of a merged area at 200, 201 and 202 hold it until 202 + 300 = 502, so
            // it is still not ready at 400.
            Assert.Equal(502f, st.HoldUntil);
            Assert.False(SettledRules.Ready(st, 400f, 30f, 8, 8, false));
            st.Merged = true;
            SettledRules.OnChange(st, 600f, SettledRules.Change.Added);
            // A change at 600, after the hold has ended, clears the recent-split count.
            Assert.Equal(0, st.RecentSplits);
        }

        [Fact]
        public void CleanupRulesFlagOnlyWreckedUnknownOrAbandonedThingsAndRefuseALooseDelete()
        {
            var item = new CleanupRules.ZIn { Prefab = 5, Known = true, IsItem = true, X = 10f, Z = 10f, AgeSec = 4000 };
            // An old loose item away from builds is flagged as Items. Near a build, only 100 s
            // old, or at y = 1500 it is left alone.
            Assert.Equal(CleanupRules.Cat.Items, CleanupRules.Classify(item));
            Assert.Equal(CleanupRules.Cat.None, CleanupRules.Classify(item with { NearBuild = true }));
            Assert.Equal(CleanupRules.Cat.None, CleanupRules.Classify(item with { AgeSec = 100 }));
            Assert.Equal(CleanupRules.Cat.None, CleanupRules.Classify(item with { Y = 1500f }));
            Assert.Equal(CleanupRules.Cat.Unknown, CleanupRules.Classify(item with { Known = false }));
            // Unknown prefabs are Unknown, but a NaN position or a prefab of 0 counts as Broken.
            Assert.Equal(CleanupRules.Cat.Broken, CleanupRules.Classify(item with { Known = false, X = float.NaN }));
            Assert.Equal(CleanupRules.Cat.Broken, CleanupRules.Classify(item with { Prefab = 0 }));

            // One bad name fails the whole list, leaves no categories and names the bad word.
            Assert.False(CleanupRules.ParseCats("unknown,bogus", out var cats, out var err));
            Assert.Equal(CleanupRules.Cat.None, cats);
            Assert.Contains("bogus", err);
            Assert.True(CleanupRules.ParseCats("items+broken", out cats, out _));
            Assert.Equal(CleanupRules.Cat.Items | CleanupRules.Cat.Broken, cats);

            // The code is the same for the same inputs and changes when the second input changes.
            string code = CleanupRules.Code(42, 1, 0, 0, 9);
            Assert.Equal(code, CleanupRules.Code(42, 1, 0, 0, 9));
            Assert.NotEqual(code, CleanupRules.Code(42, 2, 0, 0, 9));
            // The typed code is lowercased and padded with spaces and is still accepted, so
            // matching ignores case and surrounding spaces.
            var ok = new CleanupRules.DelIn { ToolOn = true, DeleteOn = true, IsAdmin = true, HaveScan = true, LocalFiles = true, ScanAge = 60f, Code = code, Typed = " " + code.ToLowerInvariant() + " ", Asked = CleanupRules.Cat.Unknown };
            Assert.Null(CleanupRules.MayDelete(ok));
            // A scan older than 600 s is refused with a message about 10 minutes.
            Assert.Contains("10 minutes", CleanupRules.MayDelete(ok with { ScanAge = 601f }));
            Assert.Contains("cloud", CleanupRules.MayDelete(ok with { LocalFiles = false }));
            Assert.Contains("name what", CleanupRules.MayDelete(ok with { Asked = CleanupRules.Cat.None }));
            Assert.Contains("already running", CleanupRules.MayDelete(ok with { Busy = true }));
        }
    }
}
