using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Ixrilio.Core;
using UnityEngine;
using Xunit;

namespace Ixrilio.Tests
{
    /// <summary>The game's prefabs the jobs of Graveyard to AdminAreaCopy build from or work on.</summary>
    public class Modules14Content : IWorldContent
    {
        public void Register(ObjectDB db, ZNetScene scene)
        {
            var hammer = Content.Item(db, scene, "Hammer", ItemDrop.ItemData.ItemType.Tool, 1);
            if (hammer.m_itemData.m_shared.m_buildPieces == null)
                hammer.m_itemData.m_shared.m_buildPieces = hammer.gameObject.AddComponent<PieceTable>();
            foreach (var n in new[] { "Wood", "Stone", "Coal", "CopperOre", "Copper", "TinOre", "Tin", "BlackMetalScrap", "BlackMetal",
                         "YggdrasilWood", "Sap", "BlackCore", "Eitr", "BlackMarble", "FlametalNew", "Coins", "DeerHide" })
                Content.Item(db, scene, n);
            Content.Item(db, scene, "TrophyEikthyr", ItemDrop.ItemData.ItemType.Trophy);
            foreach (var n in new[] { "piece_workbench", "piece_stonecutter", "forge", "piece_magetable" })
                Content.Prefab(scene, n, typeof(CraftingStation));

            Smelter(db, scene, "smelter", "CopperOre", "Copper");
            Smelter(db, scene, "blastfurnace", "BlackMetalScrap", "BlackMetal");

            var rock = Content.Prefab(scene, "rock4_copper", typeof(MineRock5));
            if (rock.transform.childCount == 0)
            {
                var drops = new DropTable();
                for (int i = 0; i < 2; i++) drops.m_drops.Add(new DropTable.DropData { m_item = db.m_items.Find(g => g.name == "CopperOre") });
                rock.GetComponent<MineRock5>().m_dropItems = drops;
                for (int i = 0; i < 8; i++)
                {
                    var part = new GameObject("section" + i);
                    part.transform.SetParent(rock.transform, false);
                    part.transform.localPosition = new Vector3(i * 2f, 0f, 0f);
                    part.AddComponent<BoxCollider>();
                }
            }

            Content.Prefab(scene, "sapling_carrot", typeof(Plant));
            Content.Prefab(scene, "fermenter", typeof(Fermenter));
            Content.Prefab(scene, "piece_beehive", typeof(Beehive));
            Content.Prefab(scene, "fire_pit", typeof(Fireplace));

            var root = Content.Prefab(scene, "YggdrasilRoot", typeof(ResourceRoot), typeof(Destructible));
            if (root.GetComponent<MeshFilter>() == null)
            {
                var mesh = GameObject.CreatePrimitive(PrimitiveType.Cube).GetComponent<MeshFilter>().sharedMesh;
                root.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = root.AddComponent<MeshRenderer>();
                root.AddComponent<MeshCollider>().sharedMesh = mesh;
                root.GetComponent<ResourceRoot>().m_meshes = new[] { r };
            }
            var extractor = Content.Prefab(scene, "piece_sapcollector", typeof(SapCollector)).GetComponent<SapCollector>();
            if (extractor.m_mustConnectTo == null) extractor.m_mustConnectTo = root.GetComponent<ZNetView>();

            var forge = Content.Prefab(scene, "UpgradeStation", typeof(CraftingStation), typeof(Location));
            if (forge.transform.childCount == 0)
                new GameObject("vegvisir", typeof(Vegvisir)).transform.SetParent(forge.transform, false);

            var stone = Content.Prefab(scene, "BossStone_Eikthyr", typeof(BossStone));
            if (stone.transform.childCount == 0)
                new GameObject("itemstand", typeof(ZNetView), typeof(ItemStand)).transform.SetParent(stone.transform, false);
        }

        static void Smelter(ObjectDB db, ZNetScene scene, string name, string ore, string bar)
        {
            var s = Content.Prefab(scene, name, typeof(Smelter)).GetComponent<Smelter>();
            if (s.m_fuelItem != null) return;
            s.m_fuelItem = db.m_items.Find(g => g.name == "Coal").GetComponent<ItemDrop>();
            s.m_conversion.Add(new Smelter.ItemConversion
            {
                m_from = db.m_items.Find(g => g.name == ore).GetComponent<ItemDrop>(),
                m_to = db.m_items.Find(g => g.name == bar).GetComponent<ItemDrop>(),
            });
        }
    }

    public class Modules14Tests
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        static object Call(object o, string method, params object[] args) =>
            o.GetType().GetMethods(Any).First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(o, args);

        static void SetField(object o, string field, object value) => o.GetType().GetField(field, Any).SetValue(o, value);

        static IOption Opt(string module, string key) => Options.All.First(o => o.Module == module && o.Key == key);

        static PieceTable HammerTable() => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        static GameObject Spawn(string prefab, Vector3 at) => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

        static void Remove(GameObject go)
        {
            if (go != null) ZNetScene.instance.Destroy(go);
        }

        /// <summary>The player places a piece from its hammer on a valid spot, as TryPlacePiece does from the ghost. The
        /// stand-in's ray misses, so Quartermaster (which re-aims the ghost before a placement) is off meanwhile.</summary>
        internal static (bool placed, GameObject made) Place(Player p, GameObject prefab, Vector3 at)
        {
            var qm = Boot.Module("Quartermaster");
            bool qmOn = qm.Enabled.Value;
            qm.Enabled.Value = false;
            ZNetView.m_forceDisableInit = true;
            GameObject ghost;
            try { ghost = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity); }
            finally { ZNetView.m_forceDisableInit = false; }
            var before = UnityEngine.Object.FindObjectsOfType<Piece>().ToList();
            SetField(p, "m_placementGhost", ghost);
            SetField(p, "m_placementStatus", Player.PlacementStatus.Valid);
            SetField(p, "m_noPlacementCost", true);
            try
            {
                bool placed = p.TryPlacePiece(prefab.GetComponent<Piece>());
                var made = UnityEngine.Object.FindObjectsOfType<Piece>()
                    .FirstOrDefault(x => !before.Contains(x) && x.gameObject != ghost && x.name.StartsWith(prefab.name));
                return (placed, made != null ? made.gameObject : null);
            }
            finally
            {
                SetField(p, "m_placementGhost", null);
                SetField(p, "m_noPlacementCost", false);
                UnityEngine.Object.Destroy(ghost);
                qm.Enabled.Value = qmOn;
            }
        }

        [Fact]
        public void GraveyardCrossesAndMarkerStandOnTheFurnitureTabWithTheirMeshes()
        {
            Boot.World();
            var table = HammerTable();
            foreach (var id in new[] { "HF_GraveCross_Wood", "HF_GraveCross_Old", "HF_GraveCross_Stone", "HF_GraveMarker" })
            {
                var go = table.m_pieces.Find(g => g != null && g.name == id);
                Assert.True(go != null, id + " is not on the hammer");
                var piece = go.GetComponent<Piece>();
                Assert.Equal(Piece.PieceCategory.Furniture, piece.m_category);
                Assert.NotEmpty(piece.m_resources);
                Assert.NotNull(piece.m_craftingStation);
                Assert.Contains(go.GetComponentsInChildren<MeshFilter>(true), f => f.sharedMesh != null && f.sharedMesh.vertexCount > 0);
            }
            var stone = table.m_pieces.Find(g => g.name == "HF_GraveCross_Stone");
            Assert.Equal("Stone", stone.GetComponent<Piece>().m_resources[0].m_resItem.name);
            Assert.Equal(3, stone.GetComponentInChildren<LODGroup>(true).GetLODs().Length);
        }

        [Fact]
        public void SmelteryTimersAllOresInTheBlastFurnaceAndCoalBoost()
        {
            var p = Boot.World();
            var furnace = ZNetScene.instance.GetPrefab("blastfurnace").GetComponent<Smelter>();
            Assert.Contains(furnace.m_conversion, c => c.m_from.name == "CopperOre");

            var boost = Opt("Smeltery", "CoalBoost");
            var go = Spawn("smelter", p.transform.position + new Vector3(4f, 0f, 0f));
            try
            {
                var nv = go.GetComponent<ZNetView>();
                var s = go.GetComponent<Smelter>();
                for (int i = 0; i < 2; i++) nv.InvokeRPC("RPC_AddOre", "CopperOre", false);
                for (int i = 0; i < s.m_maxFuel; i++) nv.InvokeRPC("RPC_AddFuel");
                Assert.Contains("Current: 0:30 · Queue (2): 1:00", (string)Call(s, "OnHoverAddOre"));

                boost.Boxed = true;
                Assert.Contains("coal boost ×2", (string)Call(s, "OnHoverAddFuel"));
                Call(s, "UpdateSmelter");
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 10d);
                Call(s, "UpdateSmelter");
                Assert.Equal(20f, nv.GetZDO().GetFloat("bakeTimer"), 1f);
            }
            finally
            {
                boost.Boxed = false;
                Remove(go);
            }
        }

        [Fact]
        public void ProspectorPopsACopperDepositAfterFiveSectionsAndDropsPartAsTin()
        {
            var p = Boot.World();
            var at = p.transform.position + new Vector3(10f, 0f, 10f);
            var rock = Spawn("rock4_copper", at);
            try
            {
                var deposit = rock.GetComponent<MineRock5>();
                for (int i = 0; i < 5; i++)
                {
                    var hit = new HitData { m_point = at + new Vector3(i * 2f, 0f, 0f) };
                    hit.m_damage.m_damage = 5f;
                    Call(deposit, "RPC_Damage", 0L, hit);
                    if (i == 3) Assert.Equal(8, Drops(at).Length);
                }
                var drops = Drops(at);
                Assert.Equal(16, drops.Length);
                int tin = drops.Count(d => d.name.StartsWith("TinOre"));
                Assert.InRange(tin, 6, 7);
                foreach (var d in drops) Remove(d.gameObject);
            }
            finally { Remove(rock); }
        }

        static ItemDrop[] Drops(Vector3 near) => UnityEngine.Object.FindObjectsOfType<ItemDrop>()
            .Where(d => (d.name.StartsWith("CopperOre") || d.name.StartsWith("TinOre")) && Vector3.Distance(d.transform.position, near) < 20f).ToArray();

        [Fact]
        public void OfflineProgressCatchesUpCropsFermentersHivesSmeltersAndFiresForAnHourOff()
        {
            Boot.World();
            if (ZNet.instance.GetTimeSeconds() < 20000d) ZNet.instance.SetNetTime(20000d);
            long now = ZNet.instance.GetTime().Ticks;
            var far = new Vector3(5000f, 0f, 5000f);
            var clocks = new (string prefab, int key)[]
            {
                ("sapling_carrot", ZDOVars.s_plantTime), ("fermenter", ZDOVars.s_startTime), ("piece_beehive", ZDOVars.s_lastTime),
                ("smelter", ZDOVars.s_startTime), ("fire_pit", ZDOVars.s_lastTime),
            };
            var zdos = clocks.Select(c =>
            {
                var z = ZDOMan.instance.CreateNewZDO(far, c.prefab.GetStableHashCode());
                z.Set(c.key, now);
                if (c.prefab == "fermenter") z.Set(ZDOVars.s_content, 1);
                return z;
            }).ToList();
            try
            {
                ZNet.instance.Save(false);
                string file = Path.Combine(Paths.ConfigPath, "Ixrilio", "OfflineProgress", ZNet.instance.GetWorldName() + ".txt");
                var lines = File.ReadAllLines(file);
                var last = lines.Last(l => !l.StartsWith("high")).Split('|');
                File.WriteAllLines(file, new[] { last[0] + "|" + (long.Parse(last[1]) - TimeSpan.FromHours(1).Ticks), lines.Last(l => l.StartsWith("high")) });

                ZNet.instance.OnWorldSaveLoaded();

                for (int i = 0; i < zdos.Count; i++)
                    Assert.True(Math.Abs(TimeSpan.FromTicks(now - zdos[i].GetLong(clocks[i].key)).TotalSeconds - 3600d) < 5d,
                        clocks[i].prefab + " caught up " + TimeSpan.FromTicks(now - zdos[i].GetLong(clocks[i].key)).TotalSeconds + " s");
            }
            finally { foreach (var z in zdos) ZDOMan.instance.DestroyZDO(z); }
        }

        [Fact]
        public void YggdrasilRootFullAndMiniAreBuiltAsTappableRoots()
        {
            var p = Boot.World();
            var table = HammerTable();
            var full = table.m_pieces.Find(g => g != null && g.name == "YggdrasilRoot_HF");
            var mini = table.m_pieces.Find(g => g != null && g.name == "YggdrasilRootMini_HF");
            Assert.NotNull(full);
            Assert.NotNull(mini);
            Assert.Null(full.GetComponent<Destructible>());
            Assert.Equal(0.25f, mini.transform.Find("HF_MiniScale").localScale.x, 3);

            var (placed, root) = Place(p, full, p.transform.position + new Vector3(-6f, 0f, 0f));
            try
            {
                Assert.True(placed);
                Assert.NotNull(root);
                var tap = root.GetComponent<ResourceRoot>();
                Assert.NotNull(tap);
                Assert.Contains(tap.m_meshes, r => r != null && r.gameObject.name == "HF_Visual");
                var wnt = root.GetComponent<WearNTear>();
                var hit = new HitData();
                hit.m_damage.m_damage = 1000f;
                float before = root.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, wnt.m_health);
                Call(wnt, "RPC_Damage", 0L, hit);
                Assert.Equal(before, root.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, wnt.m_health));
            }
            finally { Remove(root); }
        }

        [Fact]
        public void ForgeOfPotentialCanBeBuiltOnlyAfterTheLastBossKey()
        {
            var p = Boot.World();
            var table = HammerTable();
            var forge = table.m_pieces.Find(g => g != null && g.name == "HF_UpgradeStation");
            Assert.NotNull(forge);
            Assert.Empty(forge.GetComponentsInChildren<Vegvisir>(true));
            Assert.Empty(forge.GetComponentsInChildren<Location>(true));
            var piece = forge.GetComponent<Piece>();
            GameObject made = null;
            try
            {
                table.UpdateAvailable(new System.Collections.Generic.HashSet<string>(), p, false, false);
                Assert.DoesNotContain(piece, table.m_availablePieces);
                var (refused, none) = Place(p, forge, p.transform.position + new Vector3(0f, 0f, 6f));
                Assert.False(refused);
                Assert.Null(none);

                ZoneSystem.instance.GlobalKeyAdd("defeated_frozenking_p3");
                table.UpdateAvailable(new System.Collections.Generic.HashSet<string>(), p, false, false);
                Assert.Contains(piece, table.m_availablePieces);
                bool placed;
                (placed, made) = Place(p, forge, p.transform.position + new Vector3(0f, 0f, 6f));
                Assert.True(placed);
                Boot.Frames(90);
                Assert.True(made != null && made.GetComponent<ZNetView>().IsValid());
            }
            finally
            {
                ZoneSystem.instance.GlobalKeyRemove("defeated_frozenking_p3");
                Remove(made);
            }
        }

        [Fact]
        public void BossStonesAreBuiltFromTheirTabAndHoldTheirTrophy()
        {
            var p = Boot.World();
            var table = HammerTable();
            var stone = table.m_pieces.Find(g => g != null && g.name == "HF_BossStone_Eikthyr");
            Assert.NotNull(stone);
            var piece = stone.GetComponent<Piece>();
            Assert.Equal((Piece.PieceCategory)6, piece.m_category);
            Assert.Equal("Boss Stones", table.m_categoryLabels[table.m_categories.IndexOf((Piece.PieceCategory)6)]);
            Assert.Contains(piece.m_resources, r => r.m_resItem.name == "TrophyEikthyr");
            Assert.Equal("", stone.GetComponentInChildren<BossStone>(true).m_setsWorldKey);

            var (placed, made) = Place(p, stone, p.transform.position + new Vector3(-6f, 0f, 6f));
            try
            {
                Assert.True(placed);
                var zdo = made.GetComponent<ZNetView>().GetZDO();
                Assert.Equal("TrophyEikthyr".GetStableHashCode(), zdo.GetInt(ZDOVars.s_item));
                Assert.False(made.GetComponentInChildren<ItemStand>().Interact(p, false, false));
                Assert.Equal("TrophyEikthyr".GetStableHashCode(), zdo.GetInt(ZDOVars.s_item));
            }
            finally { Remove(made); }
        }
    }
}
