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
            finally { UnityEngine.Object.Destroy(torch.gameObject); }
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
    }
}
