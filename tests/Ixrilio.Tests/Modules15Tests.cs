using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace Ixrilio.Tests
{
    /// <summary>The hoe with the level-ground operation the terrain modules use.</summary>
    public class Modules15Content : IWorldContent
    {
        public void Register(ObjectDB db, ZNetScene scene)
        {
            var hoe = Content.Item(db, scene, "Hoe", ItemDrop.ItemData.ItemType.Tool, 1);
            var table = hoe.m_itemData.m_shared.m_buildPieces ?? (hoe.m_itemData.m_shared.m_buildPieces = hoe.gameObject.AddComponent<PieceTable>());
            var road = Content.Prefab(scene, "mud_road_v2", typeof(Piece), typeof(TerrainOp));
            var op = road.GetComponent<TerrainOp>().m_settings;
            op.m_level = true;
            op.m_levelRadius = 2f;
            if (!table.m_pieces.Contains(road)) table.m_pieces.Add(road);

            Content.Item(db, scene, "Wood");
            Content.Item(db, scene, "Resin");
            Content.Prefab(scene, "CargoCrate", typeof(Container), typeof(Floating));

            foreach (var station in new[] { "windmill", "blastfurnace", "charcoal_kiln", "smelter", "eitrrefinery" })
                Content.Prefab(scene, station, typeof(Piece));
            var kiln = Content.Prefab(scene, "charcoal_kiln");
            if (kiln.GetComponentInChildren<Light>(true) == null)
            {
                var glow = new GameObject("fire");
                glow.transform.SetParent(kiln.transform, false);
                glow.AddComponent<Light>().range = 6f;
                glow.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
                glow.AddComponent<SphereCollider>().radius = 4f;
            }
        }
    }

    public class Modules15Tests
    {
        // ---- helpers ----

        static Ixrilio.Core.Module On(string name)
        {
            var m = Boot.Module(name);
            int n = Boot.Log.Count;
            m.Enabled.Value = true;
            Assert.True(m.Active, name);
            Assert.DoesNotContain(Boot.Log.Skip(n), l => l.Contains("[" + name + "]") && l.Contains("failed"));
            return m;
        }

        static T Get<T>(object o, string field) => (T)AccessTools.Field(o.GetType(), field).GetValue(o);

        /// <summary>A connected player with a character ZDO that carries its player id.</summary>
        static (ZNetPeer peer, ZDO body) Remote(long uid, long playerId, Vector3 at)
        {
            var peer = Boot.Peer(uid, "Remote" + uid);
            var body = ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode());
            body.Set(ZDOVars.s_playerID, playerId);
            peer.m_characterID = body.m_uid;
            return (peer, body);
        }

        static void Drop(ZNetPeer peer, ZDO body)
        {
            ZNet.instance.Disconnect(peer);
            ZDOMan.instance.DestroyZDO(body);
        }

        /// <summary>A loaded terrain tile with its compiler under the given point.</summary>
        static TerrainComp Ground(Vector3 at)
        {
            var hm = new GameObject("Heightmap");
            hm.transform.position = at;
            hm.AddComponent<Heightmap>().m_width = 64;
            var tc = new GameObject("_TerrainCompiler");
            tc.transform.SetParent(hm.transform, false);
            tc.AddComponent<ZNetView>();
            return tc.AddComponent<TerrainComp>();
        }

        static Collider aimed;

        static bool Hit(Vector3 origin, ref RaycastHit hitInfo, ref bool __result)
        {
            if (aimed == null) return true;
            var at = aimed.bounds.ClosestPoint(origin);
            hitInfo = new RaycastHit { collider = aimed, point = at, normal = -GameCamera.instance.transform.forward, distance = Vector3.Distance(origin, at) };
            __result = true;
            return false;
        }

        /// <summary>The engine's casts hit nothing here: until disposed, a ray hits the given collider.</summary>
        static IDisposable Aim(Collider c)
        {
            aimed = c;
            var h = new Harmony("ixrilio.tests.modules15.aim");
            h.Patch(AccessTools.Method(typeof(Physics), nameof(Physics.Raycast),
                    new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) }),
                prefix: new HarmonyMethod(typeof(Modules15Tests), nameof(Hit)));
            return new Undo(() => { aimed = null; h.UnpatchAll(h.Id); });
        }

        sealed class Undo : IDisposable
        {
            readonly Action a;
            public Undo(Action a) { this.a = a; }
            public void Dispose() => a();
        }

        /// <summary>Clicks the button with the given label under a window.</summary>
        static void Click(GameObject window, string label) =>
            window.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.GetComponentInChildren<TMP_Text>(true)?.text == label).onClick.Invoke();

        static int Ops(TerrainComp tc) => Get<int>(tc, "m_operations");

        static ZPackage OpAt(Vector3 pos, string op = "mud_road_v2")
        {
            var pkg = new ZPackage();
            pkg.Write(pos);
            pkg.Write(false);
            pkg.Write(op.GetStableHashCode());
            pkg.SetPos(0);
            return pkg;
        }

        // ---- TerrainTools ----

        [Fact]
        public void TerrainToolsRefusesWideOpsAndWardedGroundFromPeersAndRingsTheGhost()
        {
            var p = Boot.World();
            On("TerrainTools");
            var road = ZNetScene.instance.GetPrefab("mud_road_v2").GetComponent<TerrainOp>().m_settings;
            var at = p.transform.position + new Vector3(20f, 0f, 0f);
            var tc = Ground(at);
            var (peer, body) = Remote(7001, 555, at);
            var ward = new GameObject("guard_stone");
            ward.transform.position = at + new Vector3(40f, 0f, 0f);
            var wnv = ward.AddComponent<ZNetView>();
            ward.AddComponent<Piece>();
            ward.AddComponent<PrivateArea>().m_radius = 10f;
            wnv.GetZDO().Set("enabled", true);
            var hoe = p.GetInventory().AddItem("Hoe", 1, 1, 0, 0L, "");
            try
            {
                void Send(Vector3 pos) => ZRoutedRpc.instance.Deliver(peer.m_rpc, peer.m_uid, tc.GetComponent<ZNetView>().GetZDO().m_uid, "ApplyOperation", OpAt(pos));
                Send(at);
                Assert.Equal(1, Ops(tc));
                road.m_levelRadius = 20f;
                Send(at);
                Assert.Equal(1, Ops(tc));
                Assert.Contains(Boot.Log, l => l.Contains("refused terrain op by Remote7001") && l.Contains("over the server limit of 16 m"));
                road.m_levelRadius = 2f;
                Send(at + new Vector3(31f, 0f, 0f));
                Assert.Equal(1, Ops(tc));

                p.EquipItem(hoe);
                hoe.m_shared.m_buildPieces.UpdateAvailable(null, p, false, true);
                Boot.Frames(2);
                var ring = (LineRenderer)AccessTools.Field(typeof(Ixrilio.Modules.TerrainToolsModule), "lr").GetValue(null);
                Assert.True(ring != null && ring.gameObject.activeSelf);
                Assert.Equal(64, ring.positionCount);
            }
            finally
            {
                p.UnequipItem(hoe);
                p.GetInventory().RemoveItem(hoe);
                road.m_levelRadius = 2f;
                Drop(peer, body);
                UnityEngine.Object.Destroy(ward);
                UnityEngine.Object.Destroy(tc.transform.parent.gameObject);
                Boot.Frames(2);
            }
        }

        // ---- TerrainEditCap ----

        static float Delta(TerrainComp tc, Vector3 at)
        {
            var o = tc.transform.position - new Vector3(32f, 0f, 32f);
            int i = Mathf.RoundToInt(at.z - o.z) * 65 + Mathf.RoundToInt(at.x - o.x);
            return Get<float[]>(tc, "m_levelDelta")[i];
        }

        [Fact]
        public void TerrainEditCapLevelsPastEightMetresAndDropsPeersThatDoNotConfirmIt()
        {
            var p = Boot.World();
            var m = On("TerrainEditCap");
            var cap = (Ixrilio.Core.ModOption<float>)AccessTools.Field(m.GetType(), "Cap").GetValue(null);
            var at = p.transform.position + new Vector3(0f, 0f, 20f);
            var tc = Ground(at);
            var nv = tc.GetComponent<ZNetView>();
            ZNetPeer quiet = null, sure = null;
            try
            {
                cap.Value = 20f;
                nv.InvokeRPC("ApplyOperation", OpAt(at + Vector3.up * 15f));
                Assert.Equal(15f, Delta(tc, at), 3);

                quiet = Boot.Peer(7101, "Quiet");
                sure = Boot.Peer(7102, "Sure");
                sure.m_rpc.Remote.Invoke("HF_EditCapAck", 20f);
                EngineLoop.Run(50, 0.5f);
                Assert.Null(ZNet.instance.GetPeer(7101));
                Assert.NotNull(ZNet.instance.GetPeer(7102));

                m.Enabled.Value = false;
                nv.InvokeRPC("ApplyOperation", OpAt(at + Vector3.up * 15f));
                Assert.Equal(8f, Delta(tc, at), 3);
            }
            finally
            {
                cap.Value = 8f;
                m.Enabled.Value = false;
                if (sure != null) ZNet.instance.Disconnect(sure);
                if (quiet != null) ZNet.instance.Disconnect(quiet);
                UnityEngine.Object.Destroy(tc.transform.parent.gameObject);
                Boot.Frames(1);
            }
        }

        // ---- Trails ----

        [Fact]
        public void TrailCarvesASwitchbackRampBetweenTheTwoMarkedPoints()
        {
            var p = Boot.World();
            var home = p.transform.position;
            var tc = Ground(home);
            try
            {
                Assert.Contains("Trail start set at", Boot.Command("hf_trail a")[0]);
                var b = home + new Vector3(15f, 6f, 0f);
                p.transform.position = b;
                Boot.Command("hf_trail b");
                Boot.Command("hf_trail carve");
                Boot.Frames(20);
                Assert.Contains(MessageHud.instance.Shown, m => m.text == "hf_trail: done");
                var plan = Ixrilio.Modules.TrailsModule.Plan(home, b, 15f, 1.5f);
                Assert.Equal(plan.Count, Ops(tc));
                Assert.InRange(Delta(tc, home), 0f, 1f);
                Assert.Equal(6f, Delta(tc, b), 3);
                Assert.Contains(plan, q => Mathf.Abs(q.z - home.z) > 2f);

                var peer = Boot.Peer(7201, "Digger");
                ZRoutedRpc.instance.Deliver(peer.m_rpc, peer.m_uid, "HF_TrailReq", home, b);
                ZNet.instance.Disconnect(peer);
                Assert.Contains(Boot.Log, l => l.EndsWith("[Trails] hf_trail: admins only"));
                Assert.Equal(plan.Count, Ops(tc));

                Assert.Equal("Trail points cleared", Boot.Command("hf_trail clear")[0]);
                Assert.StartsWith("Set both points first", Boot.Command("hf_trail carve")[0]);
            }
            finally
            {
                p.transform.position = home;
                UnityEngine.Object.Destroy(tc.transform.parent.gameObject);
                Boot.Frames(1);
            }
        }

        // ---- StationScale ----

        [Fact]
        public void StationScaleHalvesTheStationsAndResizesLiveOnes()
        {
            var p = Boot.World();
            var m = Boot.Module("StationScale");
            foreach (var name in new[] { "windmill", "blastfurnace", "charcoal_kiln", "smelter", "eitrrefinery" })
                Assert.Equal(Vector3.one * 0.5f, ZNetScene.instance.GetPrefab(name).transform.localScale);
            var kiln = ZNetScene.instance.GetPrefab("charcoal_kiln");
            var light = kiln.GetComponentInChildren<Light>(true);
            float range = light.range, area = light.GetComponent<SphereCollider>().radius;
            var live = UnityEngine.Object.Instantiate(kiln, p.transform.position + Vector3.forward * 5f, Quaternion.identity);
            var size = ((Ixrilio.Core.ModOption<float>[])AccessTools.Field(m.GetType(), "Scale").GetValue(null))[2];
            try
            {
                size.Value = 0.75f;
                Assert.Equal(Vector3.one * 0.75f, live.transform.localScale);
                Assert.Equal(range * 1.5f, live.GetComponentInChildren<Light>(true).range, 3);
                Assert.Equal(area * 2f / 3f, live.GetComponentInChildren<SphereCollider>(true).radius, 3);
                m.Enabled.Value = false;
                Assert.Equal(Vector3.one, kiln.transform.localScale);
                Assert.Equal(Vector3.one, live.transform.localScale);
            }
            finally
            {
                m.Enabled.Value = true;
                size.Value = 0.5f;
                UnityEngine.Object.Destroy(live);
                Boot.Frames(1);
            }
            Assert.Equal(Vector3.one * 0.5f, kiln.transform.localScale);
        }

        // ---- Sailing ----

        /// <summary>A ship the local player steers, at the given speed setting.</summary>
        static Ship Helm(Player p, string name, int forwards)
        {
            var go = new GameObject(name);
            go.transform.position = p.transform.position + Vector3.right * 10f;
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>().mass = 10f;
            var ship = go.AddComponent<Ship>();
            var helm = go.AddComponent<ShipControlls>();
            helm.m_ship = ship;
            Get<List<Player>>(ship, "m_players").Add(p);
            p.StartDoodadControl(helm);
            for (int i = 0; i < forwards; i++) go.GetComponent<ZNetView>().InvokeRPC("Forward");
            return ship;
        }

        static float Step(Ship ship)
        {
            var body = ship.GetComponent<Rigidbody>();
            body.linearVelocity = Vector3.zero;
            ship.CustomFixedUpdate(0.02f);
            return Vector3.Dot(body.linearVelocity, ship.transform.forward);
        }

        [Fact]
        public void SailingRowsFasterAndTurnsTheWindBehindTheSteeredShip()
        {
            var p = Boot.World();
            var m = Boot.Module("Sailing");
            var tail = (Ixrilio.Core.ModOption<bool>)AccessTools.Field(m.GetType(), "Tailwind").GetValue(null);
            var row = Helm(p, "Karve", 1);
            var sail = Helm(p, "Karve", 3);
            sail.transform.rotation = Quaternion.LookRotation(-EnvMan.instance.GetWindDir());
            try
            {
                float fast = Step(row);
                Assert.Equal(0f, Step(sail), 4);
                tail.Value = true;
                Assert.True(Step(sail) > 0f);
                Assert.Equal(-sail.transform.forward, EnvMan.instance.GetWindDir());
                m.Enabled.Value = false;
                Assert.Equal(fast / 1.25f, Step(row), 4);
                Assert.Equal(0f, Step(sail), 4);
            }
            finally
            {
                m.Enabled.Value = true;
                tail.Value = false;
                p.StopDoodadControl();
                UnityEngine.Object.Destroy(row.gameObject);
                UnityEngine.Object.Destroy(sail.gameObject);
                Boot.Frames(1);
            }
        }

        // ---- SlopeAssist ----

        [Fact]
        public void SlopeAssistWalksSteeperGroundForStaminaAndClimbsSlowly()
        {
            var p = Boot.World();
            var m = Boot.Module("SlopeAssist");
            var climb = (Ixrilio.Core.ModOption<bool>)AccessTools.Field(m.GetType(), "Climb").GetValue(null);
            var normal = AccessTools.Field(typeof(Character), "m_lastGroundNormal");
            var vel = AccessTools.Field(typeof(Character), "m_currentVel");
            var home = p.transform.position;
            Vector3 Walk(float slope)
            {
                normal.SetValue(p, Quaternion.Euler(slope, 0f, 0f) * Vector3.up);
                p.SetControls(Vector3.right, false, false, false, false, false, false, false, false, false);
                p.CustomFixedUpdate(0.02f);
                return (Vector3)vel.GetValue(p);
            }
            try
            {
                Assert.NotEqual(0f, Walk(45f).z);
                float full = p.GetStamina();
                On("SlopeAssist");
                Assert.Equal(new Vector3(1.6f, 0f, 0f), Walk(45f));
                Assert.Equal(full - 0.08f, p.GetStamina(), 4);
                Assert.NotEqual(0f, Walk(60f).z);
                climb.Value = true;
                Assert.Equal(1.6f * 0.35f, Walk(60f).x, 4);
                Assert.Equal(full - 0.16f - 0.28f, p.GetStamina(), 4);
            }
            finally
            {
                climb.Value = false;
                m.Enabled.Value = false;
                normal.SetValue(p, Vector3.up);
                p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false);
                vel.SetValue(p, Vector3.zero);
                p.transform.position = home;
                p.AddStamina(100f);
            }
        }

        // ---- BuildInteract ----

        [Fact]
        public void BuildInteractOpensAChestWithEWhileTheHoeIsOut()
        {
            var p = Boot.World();
            var m = Boot.Module("BuildInteract");
            var chest = new GameObject("piece_chest_wood");
            chest.transform.position = p.transform.position + Vector3.forward * 2f;
            chest.AddComponent<ZNetView>();
            chest.AddComponent<Container>();
            var hoe = p.GetInventory().AddItem("Hoe", 1, 1, 0, 0L, "");
            var aim = Aim(chest.AddComponent<BoxCollider>());
            try
            {
                p.EquipItem(hoe);
                m.Enabled.Value = false;
                Boot.Press(KeyCode.E);
                Assert.False(InventoryGui.instance.IsContainerOpen());
                m.Enabled.Value = true;
                Boot.Press(KeyCode.E);
                Assert.True(p.InPlaceMode());
                Assert.True(InventoryGui.instance.IsContainerOpen());
            }
            finally
            {
                m.Enabled.Value = true;
                InventoryGui.instance.Hide();
                aim.Dispose();
                p.UnequipItem(hoe);
                p.GetInventory().RemoveItem(hoe);
                UnityEngine.Object.Destroy(chest);
                Boot.Frames(1);
            }
        }

        // ---- ShipSalvage ----

        [Fact]
        public void ShipSalvageAsksThenLeavesAFloatingCrateWithTheShipsCostAndCargo()
        {
            var p = Boot.World();
            var ship = new GameObject("Karve");
            ship.transform.position = p.transform.position + new Vector3(0f, 0f, 5f);
            ship.AddComponent<ZNetView>();
            ship.AddComponent<Rigidbody>();
            ship.AddComponent<Ship>();
            var piece = ship.AddComponent<Piece>();
            piece.m_name = "Karve";
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 20 } };
            ship.AddComponent<WearNTear>();
            ship.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 4f);
            var hold = new GameObject("storage");
            hold.transform.SetParent(ship.transform, false);
            hold.AddComponent<Container>().GetInventory().AddItem("Resin", 7, 1, 0, 0L, "");
            var box = (GameObject)AccessTools.Field(typeof(Ixrilio.UI.ConfirmDialog), "root").GetValue(null);
            try
            {
                using (Aim(ship.GetComponent<BoxCollider>()))
                    Assert.False((bool)AccessTools.Method(typeof(Player), "RemovePiece").Invoke(p, null));
                Assert.True(Ixrilio.UI.ConfirmDialog.IsOpen);
                Assert.True(ship != null);
                box = (GameObject)AccessTools.Field(typeof(Ixrilio.UI.ConfirmDialog), "root").GetValue(null);
                Click(box, "Salvage");
                Boot.Frames(2);
                Assert.True(ship == null);
                var crate = UnityEngine.Object.FindObjectsOfType<Container>().Single(c => c.m_name == "Salvage Crate");
                Assert.NotNull(crate.GetComponent<Floating>());
                Assert.Equal(64, crate.GetInventory().GetWidth() * crate.GetInventory().GetHeight());
                Assert.Equal(20, crate.GetInventory().CountItems("$item_wood"));
                Assert.Equal(7, crate.GetInventory().CountItems("$item_resin"));
                UnityEngine.Object.Destroy(crate.gameObject);
            }
            finally
            {
                if (Ixrilio.UI.ConfirmDialog.IsOpen) Click(box, "Cancel");
                if (ship != null) UnityEngine.Object.Destroy(ship);
                Boot.Frames(1);
            }
        }

        // ---- PortalPins ----

        [Fact]
        public void PortalPinsFollowTheNameAndGoWithThePortal()
        {
            var p = Boot.World();
            var portal = new GameObject("portal_wood");
            portal.transform.position = p.transform.position + new Vector3(10f, 0f, 0f);
            var nv = portal.AddComponent<ZNetView>();
            portal.AddComponent<TeleportWorld>();
            List<Minimap.PinData> Pins() => Get<List<Minimap.PinData>>(Minimap.instance, "m_pins");
            try
            {
                nv.InvokeRPC("RPC_SetTag", "Fjord Home");
                Boot.Frames(70);
                Assert.Contains(Pins(), x => x.m_name == "Fjord Home" && x.m_pos == portal.transform.position);
                nv.InvokeRPC("RPC_SetTag", "Fjord Mine");
                Boot.Frames(2);
                Assert.Contains(Pins(), x => x.m_name == "Fjord Mine");
                Assert.DoesNotContain(Pins(), x => x.m_name == "Fjord Home");
                ZNetScene.instance.Destroy(portal);
                Boot.Frames(2);
                Assert.DoesNotContain(Pins(), x => x.m_name.StartsWith("Fjord"));
            }
            finally
            {
                if (portal != null) UnityEngine.Object.Destroy(portal);
                Boot.Frames(1);
            }
        }

        // ---- SeedPreview ----

        [Fact]
        public void SeedPreviewDrawsTheSeedsLandAndSeaAndRerollsTheSeed()
        {
            Boot.World();
            var fs = FejdStartup.instance;
            var panel = typeof(Ixrilio.Modules.SeedPreviewModule).GetNestedType("Panel", System.Reflection.BindingFlags.NonPublic);
            GameObject Root() => (GameObject)AccessTools.Field(panel, "root").GetValue(null);
            string Status() => ((TMP_Text)AccessTools.Field(panel, "status").GetValue(null)).text;
            fs.m_newWorldSeed.text = "Fjordheim";
            try
            {
                Click(fs.m_newWorldName.transform.parent.gameObject, "Seed preview…");
                for (int i = 0; i < 200 && !Status().StartsWith("land"); i++) Boot.Frames(1);
                Assert.Matches(@"^land \d+% of the world", Status());
                var px = ((Texture2D)AccessTools.Field(panel, "tex").GetValue(null)).GetPixels32();
                var world = new World("check", "Fjordheim") { m_menu = true };
                var gen = new WorldGenerator(world);
                world.m_menu = false;
                int sea = 0;
                for (int x = 20; x < 300; x += 7)
                {
                    float wx = -10500f + (x + 0.5f) * 65.625f;
                    bool water = gen.GetHeight(wx, 0f) - 30f < 0f;
                    sea += water ? 1 : 0;
                    var c = px[160 * 320 + x];
                    Assert.Equal(water, c.b > c.r);
                }
                Assert.InRange(sea, 1, 39);

                Click(Root(), "Reroll");
                Assert.NotEqual("Fjordheim", fs.m_newWorldSeed.text);
                Assert.Equal("Seed  " + fs.m_newWorldSeed.text, ((TMP_Text)AccessTools.Field(panel, "seedLbl").GetValue(null)).text);
                fs.OnNewWorldBack();
                Assert.True(Root() == null);
            }
            finally
            {
                if (Root() != null) Click(Root(), "Close");
            }
        }
    }
}
