using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Ixrilio.Tests
{
    /// <summary>The game prefabs the jobs of Portrait to CoinPurse use, under the names src/ looks up.</summary>
    public class Modules13Content : IWorldContent
    {
        public void Register(ObjectDB db, ZNetScene scene)
        {
            Table(Content.Item(db, scene, "Hammer", ItemType.Tool, 1), scene, "piece_repair", p => p.m_repairPiece = true);
            Table(Content.Item(db, scene, "Cultivator", ItemType.Tool, 1), scene, "sapling_seedcarrot", p => p.m_category = Piece.PieceCategory.Misc);
            foreach (var (prefab, item) in new[] { ("RaspberryBush", "Raspberry"), ("Pickable_Mushroom", "Mushroom"), ("Pickable_Barley_Wild", "Barley") })
            {
                Content.Item(db, scene, item);
                Content.Prefab(scene, prefab, typeof(Pickable));
            }

            var torch = Content.Prefab(scene, "piece_groundtorch_mist", typeof(Piece));
            if (torch.GetComponentInChildren<Demister>(true) == null)
            {
                var field = new GameObject("demister");
                field.transform.SetParent(torch.transform, false);
                field.AddComponent<ParticleSystemForceField>().endRange = 10f;
                field.AddComponent<Demister>();
            }

            var wood = Content.Item(db, scene, "Wood");
            var coal = Content.Item(db, scene, "Coal");
            var ore = Content.Item(db, scene, "CopperOre");
            var copper = Content.Item(db, scene, "Copper");
            var fire = Content.Prefab(scene, "fire_pit", typeof(Fireplace)).GetComponent<Fireplace>();
            fire.m_fuelItem ??= wood;
            var smelter = Content.Prefab(scene, "smelter", typeof(Smelter)).GetComponent<Smelter>();
            smelter.m_fuelItem ??= coal;
            if (smelter.m_conversion.Count == 0) smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore, m_to = copper });
            var oven = Content.Prefab(scene, "piece_oven", typeof(CookingStation)).GetComponent<CookingStation>();
            oven.m_useFuel = true;
            oven.m_fuelItem ??= wood;

            Content.Prefab(scene, "Beehive", typeof(Beehive));
            Content.Prefab(scene, "sapling_turnip", typeof(Plant));
        }

        static void Table(ItemDrop tool, ZNetScene scene, string first, Action<Piece> setup)
        {
            var shared = tool.m_itemData.m_shared;
            if (shared.m_buildPieces == null)
            {
                var go = new GameObject(tool.name + "PieceTable");
                go.transform.SetParent(Content.Holder, false);
                shared.m_buildPieces = go.AddComponent<PieceTable>();
                shared.m_buildPieces.m_categories.Add(Piece.PieceCategory.Misc);
            }
            var piece = Content.Prefab(scene, first, typeof(Piece)).GetComponent<Piece>();
            piece.m_name = "$" + first;
            setup(piece);
            if (!shared.m_buildPieces.m_pieces.Contains(piece.gameObject)) shared.m_buildPieces.m_pieces.Add(piece.gameObject);
        }
    }

    public class Modules13Tests
    {
        static T Spawn<T>(string prefab, Vector3 at) where T : Component =>
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<T>();

        static void Gone(params Component[] made)
        {
            foreach (var c in made) if (c != null) ZNetScene.instance.Destroy(c.gameObject);
        }

        static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        static void Remove(Player p, params string[] items)
        {
            foreach (var name in items)
                p.GetInventory().GetAllItems().RemoveAll(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name);
        }

        static void With(string module, bool on, Action body)
        {
            var m = Boot.Module(module);
            bool was = m.Enabled.Value;
            m.Enabled.Value = on;
            try { body(); }
            finally { m.Enabled.Value = was; }
        }

        [Fact]
        public void AchievementsStayAllowedInAModdedGameUntilCheatsAreUsed()
        {
            Boot.World();
            var profile = Game.instance.GetPlayerProfile();
            bool modded = Game.isModded;
            try
            {
                Game.isModded = true;
                Assert.False(Achievements.IsCheatedAtAll());
                profile.m_usedCheats = true;
                Assert.True(Achievements.IsCheatedAtAll());
            }
            finally { Game.isModded = modded; profile.m_usedCheats = false; }
        }

        [Fact]
        public void MeadowsAppearFarFromSpawnOnlyWhileTheModuleIsOn()
        {
            Boot.World();
            var gen = WorldGenerator.instance;
            Assert.Equal(Heightmap.Biome.BlackForest, gen.GetBiome(7000f, 0f));
            With("MeadowsAnywhere", true, () =>
            {
                Assert.Equal(Heightmap.Biome.Meadows, gen.GetBiome(7000f, 0f));
                Assert.Equal(Heightmap.Biome.BlackForest, gen.GetBiome(4000f, 0f));
            });
            Assert.Equal(Heightmap.Biome.BlackForest, gen.GetBiome(7000f, 0f));
        }

        [Fact]
        public void DugCaveClearsTheFogAndPausesTheMistThenGivesItBack()
        {
            Boot.World();
            var cave = new EnvSetup { m_name = "VoxelUnderground", m_fogDensityDay = 0.05f };
            var open = new EnvSetup { m_name = "Clear", m_fogDensityDay = 0.05f };
            var mist = new GameObject("ParticleMist").AddComponent<ParticleMist>();
            try
            {
                EnvMan.instance.SetEnv(cave, 1f, 0f, 0f, 0f, 1f);
                Assert.Equal(0f, RenderSettings.fogDensity);
                Assert.False(mist.enabled);
                EnvMan.instance.SetEnv(open, 1f, 0f, 0f, 0f, 1f);
                Assert.Equal(0.05f, RenderSettings.fogDensity, 4);
                Assert.True(mist.enabled);
            }
            finally { UnityEngine.Object.Destroy(mist.gameObject); }
        }

        [Fact]
        public void PlacedWispTorchStacksDemistersUpToTheSky()
        {
            var p = Boot.World();
            var torch = Spawn<Piece>("piece_groundtorch_mist", p.transform.position + new Vector3(3f, 0f, 0f));
            try
            {
                var column = torch.GetComponentsInChildren<Demister>(true).Where(d => d.transform.parent.name == "HF_WispColumn").ToList();
                Assert.Equal(11, column.Count);
                Assert.Equal(110f, column.Max(d => d.transform.localPosition.y));
                Assert.All(column, d => Assert.Equal(10f, d.GetComponent<ParticleSystemForceField>().endRange));
            }
            finally { Gone(torch); }
        }

        [Fact]
        public void CultivatorGetsBushesMushroomsAndWildPlants()
        {
            Boot.World();
            var table = ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            bool Has(string prefab) => table.m_pieces.Any(g => g != null && g.name == prefab);
            Assert.True(Has("Pickable_Mushroom") && Has("Pickable_Barley_Wild"));
            var mushroom = ZNetScene.instance.GetPrefab("Pickable_Mushroom").GetComponent<Piece>();
            Assert.Equal("Mushroom", mushroom.m_resources.Single().m_resItem.name);
            Assert.Equal(5, mushroom.m_resources[0].m_amount);
            With("GreenhandBushes", false, () =>
            {
                With("PlantEverything", false, () => { });
                Assert.True(Has("RaspberryBush"));
            });
            With("PlantEverything", false, () => { });
            Assert.False(Has("RaspberryBush"));
        }
    
        [Fact]
        public void ScrollingInReachesFirstPersonAndZoomLimitsRiseOnFootAndAboard()
        {
            var p = Boot.World();
            var cam = GameCamera.instance;
            var distance = Traverse.Create(cam).Field<float>("m_distance");
            var view = cam.gameObject.AddComponent<Camera>();
            Traverse.Create(cam).Field("m_camera").SetValue(view);
            var gear = p.gameObject.AddComponent<VisEquipment>();
            gear.m_helmet = new GameObject("Helmet_attach").transform;
            gear.m_helmet.SetParent(new GameObject("Head").transform, false);
            gear.m_helmet.parent.SetParent(p.transform, false);
            gear.m_helmet.parent.localPosition = new Vector3(0f, 1.7f, 0f);
            var ship = new GameObject("Karve").AddComponent<Ship>();
            var body = p.gameObject.AddComponent<CapsuleCollider>();
            try
            {
                Boot.Frames(1);
                Assert.Equal(16f, cam.m_maxDistance);
                Traverse.Create(ship).Method("OnTriggerEnter", body).GetValue();
                Boot.Frames(1);
                Assert.Equal(32f, cam.m_maxDistance);
                Assert.Equal(32f, cam.m_maxDistanceBoat);
                UnityEngine.Object.Destroy(ship.gameObject);
                EngineLoop.Run(80, 0.1f);
                Assert.Equal(16f, cam.m_maxDistance);

                for (int i = 0; i < 3; i++) { Input.SetScroll(1f); Boot.Frames(1); }
                Assert.Equal(75f, view.fieldOfView);
                Assert.Equal(p.transform.position.y + 1.8f, cam.transform.position.y, 2);
                Assert.True(gear.m_helmet.parent.localScale.x < 0.01f);
                Input.SetScroll(-1f); Boot.Frames(1);
                Assert.Equal(1f, gear.m_helmet.parent.localScale.x);
                Assert.Equal(cam.m_fov, view.fieldOfView);
            }
            finally
            {
                UnityEngine.Object.Destroy(gear.m_helmet.parent.gameObject);
                UnityEngine.Object.Destroy(gear);
                UnityEngine.Object.Destroy(body);
                Traverse.Create(cam).Field("m_camera").SetValue(null);
                UnityEngine.Object.Destroy(view);
                if (ship != null) UnityEngine.Object.Destroy(ship.gameObject);
                Boot.Frames(1);
                distance.Value = 4f;
            }
        }

        [Fact]
        public void FiresAndOvensKeepTheirFuelWhileSmeltersBurnTheirs()
        {
            var p = Boot.World();
            var fire = Spawn<Fireplace>("fire_pit", p.transform.position + new Vector3(6f, 0f, 0f));
            var oven = Spawn<CookingStation>("piece_oven", p.transform.position + new Vector3(-6f, 0f, 0f));
            var smelter = Spawn<Smelter>("smelter", p.transform.position + new Vector3(0f, 0f, 8f));
            smelter.m_secPerProduct = 1f;
            Zdo(fire).Set(ZDOVars.s_fuel, 2f);
            Zdo(smelter).Set(ZDOVars.s_fuel, 5f);
            Zdo(smelter).Set("queued", 2);
            Zdo(smelter).Set("item0", "CopperOre");
            Zdo(smelter).Set("item1", "CopperOre");
            try
            {
                EngineLoop.Run(30, 1f);
                Assert.True(fire.IsBurning());
                Assert.True(Zdo(fire).GetFloat(ZDOVars.s_fuel) > 8f);
                Assert.Equal(10f, Zdo(oven).GetFloat(ZDOVars.s_fuel));
                Assert.Equal(3f, Zdo(smelter).GetFloat(ZDOVars.s_fuel));
            }
            finally
            {
                Gone(fire, oven, smelter);
                Gone(UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => d.name.StartsWith("Copper(")).ToArray());
            }
        }

        [Fact]
        public void ShiftUseFillsASmelterAndAFireFromTheInventory()
        {
            var p = Boot.World();
            var inv = p.GetInventory();
            var smelter = Spawn<Smelter>("smelter", p.transform.position + new Vector3(3f, 0f, 0f));
            var fire = Spawn<Fireplace>("fire_pit", p.transform.position + new Vector3(-3f, 0f, 0f));
            inv.AddItem("CopperOre", 15, 1, 0, 0L, "");
            inv.AddItem("Coal", 25, 1, 0, 0L, "");
            inv.AddItem("Wood", 20, 1, 0, 0L, "");
            try
            {
                p.Interact(smelter.gameObject, false, true);
                Assert.Equal(10, Zdo(smelter).GetInt("queued"));
                Assert.Equal(10f, Zdo(smelter).GetFloat(ZDOVars.s_fuel));
                Assert.Equal(5, inv.CountItems("$item_copperore"));
                Assert.Equal(15, inv.CountItems("$item_coal"));
                Zdo(fire).Set(ZDOVars.s_fuel, 3f);
                p.Interact(fire.gameObject, false, true);
                Assert.Equal(10f, Zdo(fire).GetFloat(ZDOVars.s_fuel));
                Assert.Equal(13, inv.CountItems("$item_wood"));
            }
            finally { Remove(p, "CopperOre", "Coal", "Wood"); Gone(smelter, fire); }
        }

        [Fact]
        public void HivesHoldMoreAndFillFasterAndTheirBeesSpeedUpCropsNearby()
        {
            var p = Boot.World();
            var cap = (Ixrilio.Core.ModOption<int>)Traverse.Create(typeof(Ixrilio.Modules.ApiaryModule)).Field("MaxHoney").GetValue();
            var hive = Spawn<Beehive>("Beehive", p.transform.position + new Vector3(10f, 0f, 0f));
            var crop = Spawn<Plant>("sapling_turnip", p.transform.position + new Vector3(15f, 0f, 0f));
            int was = cap.Value;
            try
            {
                Zdo(hive).Set(ZDOVars.s_product, 3400f);
                Boot.Frames(1);
                Assert.Equal(3, Zdo(hive).GetInt(ZDOVars.s_level));
                Assert.Contains("Honey 3/4, next in", hive.GetHoverText());

                cap.Value = 6;
                Zdo(hive).Set(ZDOVars.s_product, 1e6f);
                EngineLoop.Run(1, 10f);
                Assert.Equal(6, Zdo(hive).GetInt(ZDOVars.s_level));
                Assert.Contains("Honey 6/6, full", hive.GetHoverText());

                float alone = 0f;
                With("Apiary", false, () => alone = crop.GetGrowTime());
                Assert.Equal(alone / 1.25f, crop.GetGrowTime(), 2);
                Assert.Contains("Pollinated", crop.GetHoverText());
            }
            finally { cap.Value = was; Gone(hive, crop); }
        }
    }
}
