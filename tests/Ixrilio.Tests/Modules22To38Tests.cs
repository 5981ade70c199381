/*
 * Drives a range of gameplay modules inside a booted test world and checks the state they leave
 * behind. Modules22To38Content registers the prefabs and items those modules look up by name. Most
 * tests call Boot.World, spawn or add what they need, push the engine loop, input, RPCs or console
 * commands, and undo every change in a finally block so later tests find the world as before.
 * Module switches go through With, inventory additions are rolled back by the closure from Keep,
 * and spawned network objects are removed with Gone. The final two tests call the rule classes
 * directly, with no world.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;
using Part = Ixrilio.Core.PortraitRules.PartResult;

namespace Ixrilio.Tests
{
    /// <summary>The game prefabs the jobs of Portrait to CoinPurse use, under the names src/ looks up.</summary>
    public class Modules22To38Content : IWorldContent
    {
        /// <summary>
        /// Most blocks only fill in what an earlier registration left unset (null checks, ??=,
        /// empty lists), so running this twice or after other content keeps existing values. A few
        /// fields are overwritten every time: oven m_useFuel, the Greyling faction, the Coins stack
        /// size, and the name and setup of each Table piece.
        /// </summary>
        public void Register(ObjectDB db, ZNetScene scene)
        {
            // Gives both the Hammer and the Cultivator a table with a Misc category and one piece
            // in it; later tests switch the Hammer to this Misc tab.
            Table(Content.Item(db, scene, "Hammer", ItemType.Tool, 1), scene, "piece_repair", p => p.m_repairPiece = true);
            Table(Content.Item(db, scene, "Cultivator", ItemType.Tool, 1), scene, "sapling_seedcarrot", p => p.m_category = Piece.PieceCategory.Misc);
            // Each pickable prefab is registered together with its harvested item; the cultivator
            // test expects the mushroom piece to cost Mushroom.
            foreach (var (prefab, item) in new[] { ("RaspberryBush", "Raspberry"), ("Pickable_Mushroom", "Mushroom"), ("Pickable_Barley_Wild", "Barley") })
            {
                Content.Item(db, scene, item);
                Content.Prefab(scene, prefab, typeof(Pickable));
            }

            var torch = Content.Prefab(scene, "piece_groundtorch_mist", typeof(Piece));
            // The search includes inactive children, so a Demister is added only when the prefab
            // has none anywhere. Its force field reaches 10 m, the same endRange the wisp test
            // expects on every column demister.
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
            // Fire and oven default to Wood as fuel and the smelter to Coal. The smelter gets one
            // CopperOre to Copper conversion only when its list is empty; the fuel and shift-use
            // tests depend on it.
            fire.m_fuelItem ??= wood;
            var smelter = Content.Prefab(scene, "smelter", typeof(Smelter)).GetComponent<Smelter>();
            smelter.m_fuelItem ??= coal;
            if (smelter.m_conversion.Count == 0) smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore, m_to = copper });
            var oven = Content.Prefab(scene, "piece_oven", typeof(CookingStation)).GetComponent<CookingStation>();
            oven.m_useFuel = true;
            oven.m_fuelItem ??= wood;

            var ward = Content.Prefab(scene, "guard_stone", typeof(Piece), typeof(PrivateArea)).GetComponent<PrivateArea>();
            // A CircleProjector child is supplied when the ward prefab has no area marker.
            if (ward.m_areaMarker == null)
            {
                ward.m_areaMarker = new GameObject("AreaMarker").AddComponent<CircleProjector>();
                ward.m_areaMarker.transform.SetParent(ward.transform, false);
            }
            // The ward test hands this prefab to a CreatureSpawner and to SpawnData.
            Content.Prefab(scene, "Greyling", typeof(Character)).GetComponent<Character>().m_faction = Character.Faction.ForestMonsters;
            Content.Item(db, scene, "Stone", maxStack: 50, weight: 2f);
            Content.Item(db, scene, "Resin");

            // The stack size is forced to 999, the stack limit seen when the purse test drops 2550
            // coins.
            Content.Item(db, scene, "Coins", ItemType.Material, 999, 0.1f, 1).m_itemData.m_shared.m_maxStackSize = 999;
            Content.Item(db, scene, "Amber", ItemType.Material, 20, 0.1f, 5);

            var hoe = Content.Item(db, scene, "Hoe", ItemType.Tool, 1);
            // Only when the Hoe has no table: it gets a PieceTable holding one raise TerrainOp
            // (radius 3, delta 1). Both objects sit under Content.Holder.
            if (hoe.m_itemData.m_shared.m_buildPieces == null)
            {
                var raise = new GameObject("raise");
                raise.transform.SetParent(Content.Holder, false);
                var op = raise.AddComponent<TerrainOp>().m_settings;
                op.m_raise = true; op.m_raiseRadius = 3f; op.m_raiseDelta = 1f;
                hoe.m_itemData.m_shared.m_buildPieces = new GameObject("HoePieceTable").AddComponent<PieceTable>();
                hoe.m_itemData.m_shared.m_buildPieces.transform.SetParent(Content.Holder, false);
                hoe.m_itemData.m_shared.m_buildPieces.m_pieces.Add(raise);
            }
            // The reset test instantiates _TerrainCompiler under a heightmap tile and spawns
            // StoneTowerRuins as the location's Destructible.
            Content.Prefab(scene, "_TerrainCompiler", typeof(TerrainComp));
            Content.Prefab(scene, "StoneTowerRuins", typeof(Destructible));

            // Used by the hive test: a hive and a crop 5 m from it.
            Content.Prefab(scene, "Beehive", typeof(Beehive));
            Content.Prefab(scene, "sapling_turnip", typeof(Plant));
        }

        /// <summary>
        /// Makes sure the tool has a PieceTable with Misc as its first category. It then registers
        /// the named Piece prefab, names it "$" plus the prefab name, applies setup and adds it to
        /// the table. Calling it again for the same prefab adds no second entry.
        /// </summary>
        static void Table(ItemDrop tool, ZNetScene scene, string first, Action<Piece> setup)
        {
            var shared = tool.m_itemData.m_shared;
            if (shared.m_buildPieces == null)
            {
                var go = new GameObject(tool.name + "PieceTable");
                go.transform.SetParent(Content.Holder, false);
                shared.m_buildPieces = go.AddComponent<PieceTable>();
            }
            if (!shared.m_buildPieces.m_categories.Contains(Piece.PieceCategory.Misc))
            {
                // Category and label are inserted at the same index so the two lists stay aligned.
                shared.m_buildPieces.m_categories.Insert(0, Piece.PieceCategory.Misc);
                shared.m_buildPieces.m_categoryLabels.Insert(0, "$hud_misc");
            }
            var piece = Content.Prefab(scene, first, typeof(Piece)).GetComponent<Piece>();
            piece.m_name = "$" + first;
            setup(piece);
            if (!shared.m_buildPieces.m_pieces.Contains(piece.gameObject)) shared.m_buildPieces.m_pieces.Add(piece.gameObject);
        }
    }

    /// <summary>Tests of the modules that Plugin.Awake registers 22nd to 38th (Portrait to CoinPurse).</summary>
    public class Modules22To38Tests
    {
        /// <summary>
        /// Instantiates the prefab registered in ZNetScene at the given position with no rotation.
        /// Returns the requested component, or null if the prefab lacks it. Callers remove it with
        /// Gone.
        /// </summary>
        static T Spawn<T>(string prefab, Vector3 at) where T : Component =>
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<T>();

        /// <summary>
        /// Destroys each object through ZNetScene.instance.Destroy. Nulls, including Unity objects
        /// already destroyed, are skipped, so a finally block can pass anything it might have made.
        /// </summary>
        static void Gone(params Component[] made)
        {
            foreach (var c in made) if (c != null) ZNetScene.instance.Destroy(c.gameObject);
        }

        static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// Sums stack sizes over inventory items whose drop prefab has the given name; items
        /// without a drop prefab are ignored. For example, stacks of 30 and 20 Wood give 50.
        /// </summary>
        static int Count(Player p, string prefab) =>
            p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>Takes back, when called, what a test added of these items to the player's inventory.</summary>
        static Action Keep(Player p, params string[] prefabs)
        {
            // Counts are taken when Keep is called, so the closure must be made before the test
            // adds items.
            var had = prefabs.ToDictionary(n => n, n => Count(p, n));
            return () =>
            {
                foreach (var kv in had)
                {
                    // Only the surplus is removed, by the item's shared name. For example, 5 Coal
                    // before and 20 after removes 15. If the test used up items and the count
                    // fell, nothing is given back.
                    int extra = Count(p, kv.Key) - kv.Value;
                    var item = ObjectDB.instance.GetItemPrefab(kv.Key).GetComponent<ItemDrop>().m_itemData;
                    if (extra > 0) p.GetInventory().RemoveItem(item.m_shared.m_name, extra);
                }
            };
        }

        /// <summary>
        /// Sets a module's Enabled option while body runs and restores the previous value in
        /// finally, even when an assertion throws. With an empty body it just switches the module
        /// to the given state and back.
        /// </summary>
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
            // Forcing Game.isModded on shows that a modded game alone does not count as cheated;
            // only the profile's m_usedCheats flag does. The cheat flag is reset to false
            // afterwards, not to its earlier value.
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
            // Without the module, the point 7000 m along x is Black Forest. With it on, that point
            // becomes Meadows while the point at 4000 m stays Black Forest. Switching it off again
            // must bring Black Forest back at 7000 m.
            Assert.Equal(Heightmap.Biome.BlackForest, gen.GetBiome(7000f, 0f));
            With("MeadowsAnywhere", true, () =>
            {
                Assert.Equal(Heightmap.Biome.Meadows, gen.GetBiome(7000f, 0f));
                Assert.Equal(Heightmap.Biome.BlackForest, gen.GetBiome(4000f, 0f));
            });
            // Toggling the module must not have logged a patch-class message.
            Assert.DoesNotContain(Boot.Log, l => l.Contains("[MeadowsAnywhere] patch class"));
            Assert.Equal(Heightmap.Biome.BlackForest, gen.GetBiome(7000f, 0f));
        }

        [Fact]
        public void DugCaveClearsTheFogAndPausesTheMistThenGivesItBack()
        {
            Boot.World();
            // The two environments differ only in name and share the same day fog density. So a
            // fog density of 0 under VoxelUnderground comes from the module, and 0.05 afterwards
            // shows the density was given back.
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
                // Only demisters whose parent is HF_WispColumn are counted, which leaves out the
                // one Register placed on the prefab. The module must add 11, the highest at local
                // y 110, each with a 10 m endRange.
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
            // The mushroom piece must cost exactly one resource: 5 Mushroom.
            Assert.Equal("Mushroom", mushroom.m_resources.Single().m_resItem.name);
            Assert.Equal(5, mushroom.m_resources[0].m_amount);
            // The test expects the raspberry bush to stay when PlantEverything is toggled off and
            // on while GreenhandBushes is off. After GreenhandBushes is set back, the same toggle
            // must leave the table without the bush.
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
            // Traverse exposes the private zoom distance, so it can be forced to the minimum later
            // and restored in finally.
            var distance = Traverse.Create(cam).Field<float>("m_distance");
            float zoom = distance.Value;
            // A Camera is added and written into m_camera so that field of view and near clip
            // plane can be read.
            var view = cam.gameObject.AddComponent<Camera>();
            Traverse.Create(cam).Field("m_camera").SetValue(view);
            var gear = p.GetComponent<VisEquipment>();
            var helmet = gear.m_helmet;
            // A Head object with a Helmet_attach child sits 1.7 m up under the player. This lets
            // first-person head hiding be checked through the head's scale, while the real helmet
            // transform is kept for restoring.
            gear.m_helmet = new GameObject("Helmet_attach").transform;
            gear.m_helmet.SetParent(new GameObject("Head").transform, false);
            gear.m_helmet.parent.SetParent(p.transform, false);
            gear.m_helmet.parent.localPosition = new Vector3(0f, 1.7f, 0f);
            var ship = new GameObject("Karve").AddComponent<Ship>();
            var body = p.gameObject.AddComponent<CapsuleCollider>();
            try
            {
                // 80 ticks of 0.1 s let the on-foot zoom limit settle at 16.
                EngineLoop.Run(80, 0.1f);
                Assert.Equal(16f, cam.m_maxDistance);
                // Calling Ship.OnTriggerEnter directly with the player's collider simulates
                // boarding. One frame later both the normal and boat limits are 32, and after the
                // ship is destroyed and another 80 ticks the limit is back to 16.
                Traverse.Create(ship).Method("OnTriggerEnter", body).GetValue();
                Boot.Frames(1);
                Assert.Equal(32f, cam.m_maxDistance);
                Assert.Equal(32f, cam.m_maxDistanceBoat);
                UnityEngine.Object.Destroy(ship.gameObject);
                EngineLoop.Run(80, 0.1f);
                Assert.Equal(16f, cam.m_maxDistance);

                float near = view.nearClipPlane;
                // Three scroll-ins reach first person: field of view 75, the camera at player
                // height plus 1.8 m (two decimals), and the head scaled below 0.01. One scroll-out
                // leaves first person, restoring the head's scale and the camera's own m_fov.
                for (int i = 0; i < 3; i++) { Input.SetScroll(1f); Boot.Frames(1); }
                Assert.Equal(75f, view.fieldOfView);
                Assert.Equal(p.transform.position.y + 1.8f, cam.transform.position.y, 2);
                Assert.True(gear.m_helmet.parent.localScale.x < 0.01f);
                Input.SetScroll(-1f); Boot.Frames(1);
                Assert.Equal(1f, gear.m_helmet.parent.localScale.x);
                Assert.Equal(cam.m_fov, view.fieldOfView);

                // With the distance forced to m_minDistance, a single scroll-in is enough to enter
                // first person.
                distance.Value = cam.m_minDistance;
                Input.SetScroll(1f); Boot.Frames(1);
                Assert.Equal(75f, view.fieldOfView);
                // With Camera off, the view must fall back to m_fov and the near clip plane read
                // before first person.
                With("Camera", false, () =>
                {
                    Assert.Equal(cam.m_fov, view.fieldOfView);
                    Assert.Equal(near, view.nearClipPlane);
                });
            }
            finally
            {
                // The helper head is destroyed and the original helmet transform put back.
                // m_camera is cleared before the added Camera is destroyed, and one frame runs
                // before the saved zoom is restored.
                UnityEngine.Object.Destroy(gear.m_helmet.parent.gameObject);
                gear.m_helmet = helmet;
                UnityEngine.Object.Destroy(body);
                Traverse.Create(cam).Field("m_camera").SetValue(null);
                UnityEngine.Object.Destroy(view);
                if (ship != null) UnityEngine.Object.Destroy(ship.gameObject);
                Boot.Frames(1);
                distance.Value = zoom;
            }
        }

        [Fact]
        public void FiresAndOvensKeepTheirFuelWhileSmeltersBurnTheirs()
        {
            var p = Boot.World();
            var fire = Spawn<Fireplace>("fire_pit", p.transform.position + new Vector3(6f, 0f, 0f));
            var oven = Spawn<CookingStation>("piece_oven", p.transform.position + new Vector3(-6f, 0f, 0f));
            var smelter = Spawn<Smelter>("smelter", p.transform.position + new Vector3(0f, 0f, 8f));
            // Two ores are queued by writing the smelter's ZDO keys directly, and one second per
            // product gives it time to finish both within 30 one-second ticks.
            smelter.m_secPerProduct = 1f;
            Zdo(fire).Set(ZDOVars.s_fuel, 2f);
            Zdo(smelter).Set(ZDOVars.s_fuel, 5f);
            Zdo(smelter).Set("queued", 2);
            Zdo(smelter).Set("item0", "CopperOre");
            Zdo(smelter).Set("item1", "CopperOre");
            try
            {
                // After 30 s, the fire that started with 2 fuel must still burn with more than 8,
                // and the oven must hold 10. The smelter's fuel must fall only from 5 to 3, a drop
                // of 2 for the two ores.
                EngineLoop.Run(30, 1f);
                Assert.True(fire.IsBurning());
                Assert.True(Zdo(fire).GetFloat(ZDOVars.s_fuel) > 8f);
                Assert.Equal(10f, Zdo(oven).GetFloat(ZDOVars.s_fuel));
                Assert.Equal(3f, Zdo(smelter).GetFloat(ZDOVars.s_fuel));
            }
            finally
            {
                Gone(fire, oven, smelter);
                // Smelted copper drops as clones whose names start with "Copper(", and those
                // clones are removed here.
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
            // Keep runs before AddItem so it records counts without the test's additions.
            var restore = Keep(p, "CopperOre", "Coal", "Wood");
            int ore = Count(p, "CopperOre"), coal = Count(p, "Coal"), wood = Count(p, "Wood");
            inv.AddItem("CopperOre", 15, 1, 0, 0L, "");
            inv.AddItem("Coal", 25, 1, 0, 0L, "");
            inv.AddItem("Wood", 20, 1, 0, 0L, "");
            try
            {
                // Interact with the last argument true is the shift-use. From the 15 ore and 25
                // coal added, the smelter queues 10 ore and takes 10 coal as fuel, leaving 5 ore
                // and 15 coal of the added stacks.
                p.Interact(smelter.gameObject, false, true);
                Assert.Equal(10, Zdo(smelter).GetInt("queued"));
                Assert.Equal(10f, Zdo(smelter).GetFloat(ZDOVars.s_fuel));
                Assert.Equal(ore + 5, Count(p, "CopperOre"));
                Assert.Equal(coal + 15, Count(p, "Coal"));
                Zdo(fire).Set(ZDOVars.s_fuel, 3f);
                // The fire at fuel 3 is topped up to 10, which takes 7 of the 20 wood and leaves
                // 13.
                p.Interact(fire.gameObject, false, true);
                Assert.Equal(10f, Zdo(fire).GetFloat(ZDOVars.s_fuel));
                Assert.Equal(wood + 13, Count(p, "Wood"));
            }
            finally { restore(); Gone(smelter, fire); }
        }

        [Fact]
        public void HivesHoldMoreAndFillFasterAndTheirBeesSpeedUpCropsNearby()
        {
            var p = Boot.World();
            // MaxHoney is a private static ModOption on ApiaryModule, reached by Traverse. Its
            // value is saved and restored because the test raises it to 6.
            var cap = (Ixrilio.Core.ModOption<int>)Traverse.Create(typeof(Ixrilio.Modules.ApiaryModule)).Field("MaxHoney").GetValue();
            var hive = Spawn<Beehive>("Beehive", p.transform.position + new Vector3(10f, 0f, 0f));
            var crop = Spawn<Plant>("sapling_turnip", p.transform.position + new Vector3(15f, 0f, 0f));
            int was = cap.Value;
            try
            {
                // A stored product of 3400 gives level 3 within one frame, and the hover text
                // shows 3 of a cap of 4 with a time to the next honey.
                Zdo(hive).Set(ZDOVars.s_product, 3400f);
                Boot.Frames(1);
                Assert.Equal(3, Zdo(hive).GetInt(ZDOVars.s_level));
                Assert.Contains("Honey 3/4, next in", hive.GetHoverText());

                cap.Value = 6;
                // With the cap at 6, a huge product value and one 10 s tick fill the hive to 6,
                // and the text reads full.
                Zdo(hive).Set(ZDOVars.s_product, 1e6f);
                EngineLoop.Run(1, 10f);
                Assert.Equal(6, Zdo(hive).GetInt(ZDOVars.s_level));
                Assert.Contains("Honey 6/6, full", hive.GetHoverText());

                float alone = 0f;
                // The grow time read with Apiary off is the baseline. With it on, the crop 5 m
                // from the hive grows 1.25 times as fast, so a 1000 s grow time becomes 800 s, and
                // its hover text mentions pollination.
                With("Apiary", false, () => alone = crop.GetGrowTime());
                Assert.Equal(alone / 1.25f, crop.GetGrowTime(), 2);
                Assert.Contains("Pollinated", crop.GetHoverText());
            }
            finally { cap.Value = was; Gone(hive, crop); }
        }
    
        /// <summary>
        /// The private IsSpawnPointGood method is looked up once, so the ward test can ask whether
        /// a point would accept a spawn.
        /// </summary>
        static readonly System.Reflection.MethodInfo spawnPointGood = AccessTools.Method(typeof(SpawnSystem), "IsSpawnPointGood");

        [Fact]
        public void ShiftUseTogglesKeepMobsOutAndHoldingItWithTheWheelResizesTheWard()
        {
            var p = Boot.World();
            var ward = Spawn<PrivateArea>("guard_stone", p.transform.position + new Vector3(5f, 0f, 0f));
            var spawns = new GameObject("SpawnSystem").AddComponent<SpawnSystem>();
            var spawner = new GameObject("Spawner").AddComponent<CreatureSpawner>();
            spawner.m_creaturePrefab = ZNetScene.instance.GetPrefab("Greyling");
            spawner.transform.position = ward.transform.position + new Vector3(10f, 0f, 0f);
            var greyling = new SpawnSystem.SpawnData { m_prefab = spawner.m_creaturePrefab };
            // Good checks a point the given distance from the ward along z. ShiftUse
            // shift-interacts with the ward and holds E for the given frames. When scroll is
            // non-zero it scrolls eight times while holding, then releases E and lets two frames
            // pass.
            bool Good(float metres) => (bool)spawnPointGood.Invoke(spawns, new object[] { greyling, ward.transform.position + new Vector3(0f, 0f, metres) });
            void ShiftUse(int heldFrames, float scroll = 0f)
            {
                p.Interact(ward.gameObject, false, true);
                Input.SetKey(KeyCode.E, true);
                Boot.Frames(heldFrames);
                for (int i = 0; i < 8 && scroll != 0f; i++) { Input.SetScroll(scroll); Boot.Frames(1); }
                Input.SetKey(KeyCode.E, false);
                Boot.Frames(2);
            }
            try
            {
                // The player becomes the ward's creator and switches it on with a plain
                // interaction. After three one-second ticks, a point 10 m away must be refused and
                // the CreatureSpawner 10 m along x must spawn nothing.
                ward.GetComponent<Piece>().SetCreator(p.GetPlayerID());
                p.Interact(ward.gameObject, false, false);
                EngineLoop.Run(3, 1f);
                Assert.False(Good(10f));
                Assert.Null(Traverse.Create(spawner).Method("Spawn").GetValue<ZNetView>());

                ShiftUse(1);
                // The fallback true would come back if the key were missing, so reading false
                // proves the toggle wrote it. With keep-out off, 10 m is allowed; a second
                // shift-use turns keep-out back on.
                Assert.False(Zdo(ward).GetBool("HF_keepout", true));
                Assert.True(Good(10f));
                ShiftUse(1);
                Assert.True(Zdo(ward).GetBool("HF_keepout", false));
                Assert.False(Good(10f));

                // A point 36 m away is allowed at first. Holding E for 20 frames while scrolling
                // in eight times grows the keep-out radius to 40 m, which also becomes the ward's
                // m_radius and its hover text, so 36 m is then refused.
                Assert.True(Good(36f));
                ShiftUse(20, 1f);
                Assert.Equal(40f, Zdo(ward).GetFloat("HF_keepoutR"));
                Assert.False(Good(36f));
                Assert.Equal(40f, ward.m_radius);
                Assert.Contains("Protection radius: 40 m", ward.GetHoverText());
            }
            finally
            {
                UnityEngine.Object.Destroy(spawns.gameObject);
                UnityEngine.Object.Destroy(spawner.gameObject);
                Gone(ward);
                Boot.Frames(1);
            }
        }

        [Fact]
        public void WaterTabPlacesPondsRiversAndWaterfallsAndARiverCarriesTheSwimmer()
        {
            var p = Boot.World();
            var inv = p.GetInventory();
            var restore = Keep(p, "Hammer", "Stone", "Resin");
            var hammer = inv.AddItem("Hammer", 1, 1, 0, 0L, "");
            inv.AddItem("Stone", 50, 1, 0, 0L, "");
            int stones = Count(p, "Stone");
            inv.AddItem("Resin", 20, 1, 0, 0L, "");
            var ghost = Traverse.Create(p).Field<GameObject>("m_placementGhost");
            var status = Traverse.Create(p).Field<Player.PlacementStatus>("m_placementStatus");
            var start = p.transform.position;
            // Every WaterPiece placed successfully is collected here, so finally can remove them.
            var placed = new System.Collections.Generic.List<Ixrilio.Modules.WaterModule.WaterPiece>();
            var tab = Piece.PieceCategory.Misc;
            Ixrilio.Modules.WaterModule.WaterPiece Place(string kind, float y)
            {
                // The piece's index in the flat build list is turned into grid coordinates: column
                // i mod GridWidth, row i div GridWidth. A missing piece gives index -1.
                int i = p.GetBuildPieces().FindIndex(x => x.name == "HF_Water_" + kind);
                p.SetSelectedPiece(new Vector2Int(i % PieceTable.GridWidth, i / PieceTable.GridWidth));
                Boot.Frames(1);
                // Each piece goes 20 m further along x than the one before. The status is forced
                // to Valid so that placement rests on the module's own rules.
                ghost.Value.transform.position = start + new Vector3(placed.Count * 20f + 20f, y, 0f);
                status.Value = Player.PlacementStatus.Valid;
                bool ok = false;
                // Quartermaster re-aims the ghost before a placement, and the stand-in's ray test always misses.
                With("Quartermaster", false, () => ok = p.TryPlacePiece(p.GetSelectedPiece()));
                // The new piece is the first WaterPiece with a live ZDO that is not already
                // listed. It is recorded only when TryPlacePiece reported success.
                var made = UnityEngine.Object.FindObjectsOfType<Ixrilio.Modules.WaterModule.WaterPiece>()
                    .FirstOrDefault(w => w.GetComponent<ZNetView>().GetZDO() != null && !placed.Contains(w));
                if (ok) placed.Add(made);
                return ok ? made : null;
            }
            try
            {
                p.EquipItem(hammer);
                // The current build category is saved in tab so finally can switch back to it.
                p.GetBuildSelection(out _, out _, out _, out tab, out _);
                p.SetBuildCategory(Piece.PieceCategory.Misc);
                // The pond at 20 m up must fail. After one frame with Shift held and a scroll-in,
                // the pond, river and waterfall at 40 m are expected to succeed.
                Assert.Null(Place("Pond", 20f));
                Input.SetKey(KeyCode.LeftShift, true);
                Input.SetScroll(1f);
                Boot.Frames(1);
                Input.SetKey(KeyCode.LeftShift, false);
                var pond = Place("Pond", 40f);
                var river = Place("River", 40f);
                var fall = Place("Waterfall", 40f);
                Boot.Frames(2);
                // The pond stores 10 under hf_wa and gets a WaterVolume, the river a flow child,
                // and the waterfall two particle systems. 30 stones in all are charged for the
                // three pieces.
                Assert.Equal(10f, Zdo(pond).GetFloat("hf_wa"));
                Assert.NotNull(pond.GetComponentInChildren<WaterVolume>());
                Assert.NotNull(river.transform.Find("flow"));
                Assert.Equal(2, fall.GetComponentsInChildren<ParticleSystem>().Length);
                Assert.Equal(stones - 10 - 8 - 12, Count(p, "Stone"));

                // With a Rigidbody added and the hammer put away, the player starts 1 m below the
                // river. 50 ticks of 0.02 s make one second, after which the player must be about
                // 1.2 m along the river's forward axis (one decimal).
                var rb = p.gameObject.AddComponent<Rigidbody>();
                p.UnequipItem(hammer);
                p.transform.position = river.transform.position + new Vector3(0f, -1f, 0f);
                EngineLoop.Run(50, 0.02f);
                Assert.Equal(1.2f, Vector3.Dot(p.transform.position - river.transform.position, river.transform.forward), 1);
                UnityEngine.Object.Destroy(rb);
            }
            finally
            {
                p.SetBuildCategory(tab);
                p.UnequipItem(hammer);
                p.transform.position = start;
                restore();
                Gone(placed.ToArray());
                Boot.Frames(1);
            }
        }
    
        [Fact]
        public void ValuablesTurnIntoWeightlessCoinsInAnUncappedPurseThatDropsAs999Stacks()
        {
            var p = Boot.World();
            var inv = p.GetInventory();
            var gui = InventoryGui.instance;
            // A bare RectTransform named Player is assigned as the GUI's player frame, so the
            // Purse button added under it can be found.
            var frame = new GameObject("Player", typeof(RectTransform)).GetComponent<RectTransform>();
            var drops = new System.Collections.Generic.List<ItemDrop>();
            var restore = Keep(p, "Amber", "Coins");
            int amber0 = Count(p, "Amber"), coins = Count(p, "Coins");
            gui.m_player = frame;
            try
            {
                // Slot (4, 9) must start empty, since the purse is expected to appear there.
                Assert.Null(inv.GetItemAt(4, 9));
                var amber = inv.AddItem("Amber", 10, 1, 0, 0L, "");
                gui.Show(null);
                Boot.Frames(1);
                // SetupDragItem starts dragging all 10 amber, and clicking the Purse button
                // converts the dragged stack. Amber returns to its earlier count and the purse
                // holds 50 coins, 5 per amber, weighing nothing.
                Traverse.Create(gui).Method("SetupDragItem", amber, inv, 10).GetValue();
                frame.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.transform.parent.name == "Purse").onClick.Invoke();
                Assert.Equal(amber0, Count(p, "Amber"));
                var purse = inv.GetItemAt(4, 9);
                Assert.Equal(50, purse.m_stack);
                Assert.Equal(0f, purse.GetWeight());

                // The command adds 2500 and logs the totals before and after, here coins+50 and
                // coins+2550. The purse stack passes 999 to 2550, and the inventory's total weight
                // equals the sum over all non-coin items.
                Assert.Contains(Boot.Command("hf_givecoins 2500"), l => l.Contains($"added 2500 coins to the purse ({coins + 50} -> {coins + 2550})"));
                Assert.Equal(2550, inv.GetItemAt(4, 9).m_stack);
                Assert.Equal(inv.GetAllItems().Where(i => i.m_shared.m_name != "$item_coins").Sum(i => i.GetWeight()), inv.GetTotalWeight());

                // Existing drops are recorded first so Except picks out only the new ones.
                // Dropping 2550 coins gives stacks of at most 999, namely 552, 999 and 999, and
                // the slot empties.
                var lying = UnityEngine.Object.FindObjectsOfType<ItemDrop>();
                p.DropItem(inv, inv.GetItemAt(4, 9), 2550);
                drops.AddRange(UnityEngine.Object.FindObjectsOfType<ItemDrop>().Except(lying));
                Assert.Equal(new[] { 552, 999, 999 }, drops.Select(d => d.m_itemData.m_stack).OrderBy(n => n));
                Assert.Null(inv.GetItemAt(4, 9));
            }
            finally
            {
                gui.Hide();
                Boot.Frames(1);
                gui.m_player = null;
                UnityEngine.Object.Destroy(frame.gameObject);
                restore();
                Gone(drops.ToArray());
            }
        }
    
        [Fact]
        public void ResetTabRestoresTheRingsTerrainAndLocationsAfterTheConfirmDialog()
        {
            var p = Boot.World();
            var inv = p.GetInventory();
            var zs = ZoneSystem.instance;
            // Uses the zone reached by moving 64 m along both x and z from the player. center is 5
            // m back on x and z from that zone's position.
            var zone = ZoneSystem.GetZone(p.transform.position + new Vector3(64f, 0f, 64f));
            var center = ZoneSystem.GetZonePos(zone) + new Vector3(-5f, 0f, -5f);
            var restore = Keep(p, "Hammer");
            var hammer = inv.AddItem("Hammer", 1, 1, 0, 0L, "");
            // A zone prefab holding a Heightmap is parked far off at 100000 and assigned to
            // m_zonePrefab until finally clears it.
            var zonePrefab = new GameObject("_Zone");
            zonePrefab.transform.position = new Vector3(100000f, 0f, 100000f);
            new GameObject("Terrain").AddComponent<Heightmap>().transform.SetParent(zonePrefab.transform, false);
            var tile = new GameObject("Terrain");
            // The tile stays inactive while its width is set and the TerrainComp is instantiated
            // under it. Unity runs Awake only on activation, so both components wake with width
            // and parent in place.
            tile.SetActive(false);
            tile.transform.position = ZoneSystem.GetZonePos(zone);
            tile.AddComponent<Heightmap>().m_width = 64;
            var tc = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("_TerrainCompiler"), tile.transform, false).GetComponent<TerrainComp>();
            tile.SetActive(true);
            var raise = new GameObject("raise").AddComponent<TerrainOp>();
            raise.transform.position = center;
            var ruin = new ZoneSystem.ZoneLocation { m_name = "StoneTowerRuins", m_prefabName = "StoneTowerRuins" };
            // A placed location instance at center gives the reset one location to rebuild. The
            // ruin spawned there later has its health set to 1, and the reset should clear that.
            zs.m_locationInstances[zone] = new ZoneSystem.LocationInstance { m_location = ruin, m_position = center, m_placed = true };
            var edits = Traverse.Create(tc).Field<bool[]>("m_modifiedHeight");
            zs.m_zonePrefab = zonePrefab;
            var tab = Piece.PieceCategory.Misc;
            try
            {
                // The raise op marks heights as modified, which makes one terrain section to
                // reset.
                tc.ApplyOperation(raise);
                Assert.Contains(edits.Value, e => e);
                Zdo(Spawn<Destructible>("StoneTowerRuins", center)).Set(ZDOVars.s_health, 1f);
                p.EquipItem(hammer);
                p.GetBuildSelection(out _, out _, out _, out tab, out _);
                p.SetBuildCategory(Piece.PieceCategory.Misc);
                // The full-reset tool is picked from the Misc tab in the same grid form as the
                // water pieces, and its ghost is aimed at center.
                int i = p.GetBuildPieces().FindIndex(x => x.name == "HF_ResetTool_Full");
                p.SetSelectedPiece(new Vector2Int(i % PieceTable.GridWidth, i / PieceTable.GridWidth));
                Boot.Frames(1);
                Traverse.Create(p).Field<GameObject>("m_placementGhost").Value.transform.position = center;
                // Placing the tool places nothing and returns false. Instead it opens the
                // HF_ResetConfirm canvas, whose radius text counts 1 object, 0 creatures, 0 items,
                // 1 terrain section and 1 location.
                Assert.False(p.TryPlacePiece(p.GetSelectedPiece()));
                var dialog = UnityEngine.Object.FindObjectsOfType<Canvas>().Single(c => c.name == "HF_ResetConfirm");
                Assert.True(dialog.gameObject.activeSelf);
                Assert.Contains("World objects reset: <b>1</b>   Creatures: <b>0</b>   Items: <b>0</b>\nTerrain sections: <b>1</b>   Locations: <b>1</b>", dialog.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(t => t.text).Single(t => t.Contains("Radius")));

                // Confirm closes the dialog and clears every modified-height flag at once. 20
                // frames later the location is placed again, and one ruin stands at center with no
                // stored health, so the -1 fallback comes back. The log reports 1 removed, 1
                // regenerated and 1 rebuilt.
                dialog.GetComponentsInChildren<UnityEngine.UI.Button>().Single(b => b.transform.parent.name == "Confirm").onClick.Invoke();
                Assert.False(dialog.gameObject.activeSelf);
                Assert.DoesNotContain(edits.Value, e => e);
                Boot.Frames(20);
                Assert.True(zs.m_locationInstances[zone].m_placed);
                var rebuilt = UnityEngine.Object.FindObjectsOfType<Destructible>().Single(d => d.name.StartsWith("StoneTowerRuins"));
                Assert.Equal(center, rebuilt.transform.position);
                Assert.Equal(-1f, Zdo(rebuilt).GetFloat(ZDOVars.s_health, -1f));
                Assert.Contains(Boot.Log, l => l.Contains("[AreaReset] Full Reset done: 1 removed, 1 regenerated, 1 location(s) rebuilt"));
            }
            finally
            {
                // Undoes every change in turn: build tab, hammer, inventory, zone prefab, location
                // entry, ruins, terrain objects. A final frame then lets the destroys complete.
                p.SetBuildCategory(tab);
                p.UnequipItem(hammer);
                restore();
                zs.m_zonePrefab = null;
                zs.m_locationInstances.Remove(zone);
                Gone(UnityEngine.Object.FindObjectsOfType<Destructible>().Where(d => d.name.StartsWith("StoneTowerRuins")).ToArray());
                Gone(tc);
                UnityEngine.Object.Destroy(tile);
                UnityEngine.Object.Destroy(raise.gameObject);
                UnityEngine.Object.Destroy(zonePrefab);
                Boot.Frames(1);
            }
        }
    
        /// <summary>
        /// Encodes a w by h image of one colour as PNG bytes; 64 by 48 gives 3072 pixels.
        /// </summary>
        static byte[] Png(int w, int h, Color32 c)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.SetPixels32(Enumerable.Repeat(c, w * h).ToArray());
            return t.EncodeToPNG();
        }

        static void Until(Func<bool> done)
        {
            // Polls up to 3000 times, each a 0.1 s engine tick plus a 2 ms real sleep, so
            // background work has time to finish. The final assertion fails the test if done never
            // became true.
            for (int i = 0; i < 3000 && !done(); i++) { EngineLoop.Run(1, 0.1f); System.Threading.Thread.Sleep(2); }
            Assert.True(done());
        }

        [Fact]
        public void PictureBecomesThePlayerFrameBadgeAndTravelsToAndFromAGroupMember()
        {
            var p = Boot.World();
            const long uid = 7701;
            // The picture is written into PortraitModule.Dir, and the module is expected to notice
            // it by itself, hence the polling with Until.
            var file = System.IO.Path.Combine(Ixrilio.Modules.PortraitModule.Dir, "me.png");
            var peer = Boot.Peer(uid, "Astrid");
            peer.m_characterID = new ZDOID(uid, 1);
            var sent = new System.Collections.Generic.List<(string method, ZPackage pkg)>();
            // The peer's remote RoutedRPC handler decodes each routed call. It keeps only the
            // three portrait methods, matched by stable hash code, together with their parameter
            // package.
            peer.m_rpc.Remote.Register<ZPackage>("RoutedRPC", (rpc, pkg) =>
            {
                var d = new ZRoutedRpc.RoutedRPCData();
                d.Deserialize(pkg);
                var name = new[] { "HF_PortraitHash", "HF_PortraitAsk", "HF_PortraitPart" }.FirstOrDefault(n => n.GetStableHashCode() == d.m_methodHash);
                if (name != null) sent.Add((name, d.m_parameters.ReadPackage()));
            });
            // Delivers a routed call from the peer. The package starts with int 1, as the module's
            // own ones do, followed by the fields written by type; values of other types are
            // skipped.
            void From(string method, params object[] fields)
            {
                var q = new ZPackage();
                q.Write(1);
                foreach (var f in fields)
                    switch (f)
                    {
                        case long l: q.Write(l); break;
                        case int i: q.Write(i); break;
                        case bool b: q.Write(b); break;
                        case byte[] a: q.Write(a); break;
                    }
                ZRoutedRpc.instance.Deliver(peer.m_rpc, uid, method, q);
            }
            try
            {
                System.IO.File.WriteAllBytes(file, Png(64, 48, new Color32(200, 40, 40, 255)));
                // Reads from a copy so the stored package keeps its read position: it skips the
                // leading int and returns the hash. The wait ends once our picture is loaded and a
                // non-zero announced hash equals MyHash.
                long Announced(ZPackage q) { var c = new ZPackage(q.GetArray()); c.ReadInt(); return c.ReadLong(); }
                Until(() => Ixrilio.Modules.PortraitModule.Mine != null
                    && sent.Any(m => m.method == "HF_PortraitHash" && Announced(m.pkg) != 0 && Announced(m.pkg) == Ixrilio.Modules.PortraitModule.MyHash));
                // The HUD badge at PlayerFrame/Portrait/Picture must show the same sprite object
                // and be enabled.
                var badge = UnityEngine.Object.FindObjectsOfType<Canvas>().Single(c => c.name == "HF_Hud").transform
                    .Find("PlayerFrame/Portrait/Picture").GetComponent<UnityEngine.UI.Image>();
                Assert.Same(Ixrilio.Modules.PortraitModule.Mine, badge.sprite);
                Assert.True(badge.enabled);
                var hash = sent.Last(m => m.method == "HF_PortraitHash").pkg;
                Assert.Equal(1, hash.ReadInt());
                long mine = hash.ReadLong();
                Assert.Equal(Ixrilio.Modules.PortraitModule.MyHash, mine);

                // When the peer asks for our hash, exactly one part comes back: int 1, the hash,
                // three ints, then the bytes. Those bytes must hash to our hash and pass
                // ValidNetPng at 128 pixels, although the file was 64 by 48.
                From("HF_PortraitAsk", mine);
                var part = sent.Single(m => m.method == "HF_PortraitPart").pkg;
                Assert.Equal(1, part.ReadInt());
                Assert.Equal(mine, part.ReadLong());
                part.ReadInt(); part.ReadInt(); part.ReadInt();
                var png = part.ReadByteArray();
                Assert.Equal(mine, Ixrilio.Core.PortraitRules.Hash(png));
                Assert.True(Ixrilio.Core.PortraitRules.ValidNetPng(png, out int px, out _));
                Assert.Equal(128, px);

                // For a 64 by 64 picture from the peer, announcing its hash with false makes the
                // module ask for it. Delivering it as one part (hash, length, index 0 of 1, bytes)
                // makes ForName return a sprite 64 wide.
                var theirs = Png(64, 64, new Color32(40, 40, 200, 255));
                long h = Ixrilio.Core.PortraitRules.Hash(theirs);
                From("HF_PortraitHash", h, false);
                var ask = sent.Last().pkg;
                Assert.Equal("HF_PortraitAsk", sent.Last().method);
                Assert.Equal(1, ask.ReadInt());
                Assert.Equal(h, ask.ReadLong());
                From("HF_PortraitPart", h, theirs.Length, 0, 1, theirs);
                var sprite = Ixrilio.Modules.PortraitModule.ForName("Astrid");
                Assert.NotNull(sprite);
                Assert.Equal(64, sprite.texture.width);
            }
            finally
            {
                // Deleting the file, disconnecting the peer and waiting for Mine to become null
                // leave later tests without a portrait.
                System.IO.File.Delete(file);
                ZNet.instance.Disconnect(peer);
                Until(() => Ixrilio.Modules.PortraitModule.Mine == null);
            }
        }
    
        [Fact]
        public void PurseAbove999SurvivesASaveAndALoad()
        {
            var p = Boot.World();
            var restore = Keep(p, "Coins");
            int coins = Count(p, "Coins");
            try
            {
                // After 2500 coins the purse slot must not carry PurseKey in its custom data.
                // Loading the saved bytes into a fresh 8 by 10 inventory must still give a stack
                // of 2500 at (4, 9), with the full coin total.
                Boot.Command("hf_givecoins 2500");
                var pkg = new ZPackage();
                p.GetInventory().Save(pkg);
                Assert.False(p.GetInventory().GetItemAt(4, 9).m_customData.ContainsKey(Ixrilio.Core.CoinPurseLogic.PurseKey));
                var loaded = new Inventory("Inventory", null, 8, 10);
                loaded.Load(new ZPackage(pkg.GetArray()));
                Assert.Equal(2500, loaded.GetItemAt(4, 9).m_stack);
                Assert.Equal(coins + 2500, loaded.CountItems("$item_coins"));
            }
            finally { restore(); }
        }

        [Fact]
        public void PicturePartsAssembleInAnyOrderAndABadChecksumIsRefused()
        {
            // A seeded 20000-byte random buffer is split into parts, and Add is told the hash,
            // total length, part index and a count of 3.
            var png = new byte[20000];
            new System.Random(3).NextBytes(png);
            long h = Ixrilio.Core.PortraitRules.Hash(png);
            var parts = Ixrilio.Core.PortraitRules.Split(png);
            var a = new Ixrilio.Core.PortraitRules.Assembler();
            // Part 2 is Accepted, the same part again is Duplicate, and part 2's bytes offered as
            // index 1 are Rejected. Parts 0 and 1 then Complete the buffer, which must equal the
            // original.
            Assert.Equal(Part.Accepted, a.Add(9, h, png.Length, 2, 3, parts[2], 1f, out _));
            Assert.Equal(Part.Duplicate, a.Add(9, h, png.Length, 2, 3, parts[2], 1f, out _));
            Assert.Equal(Part.Rejected, a.Add(9, h, png.Length, 1, 3, parts[2], 1f, out _));
            a.Add(9, h, png.Length, 0, 3, parts[0], 1f, out _);
            Assert.Equal(Part.Complete, a.Add(9, h, png.Length, 1, 3, parts[1], 1f, out var done));
            Assert.Equal(png, done);
            // A second set under hash h+1 gets all three correct parts, but the joined bytes do
            // not hash to h+1. So the last part returns BadHash with null output, and nothing is
            // left in flight.
            a.Add(9, h + 1, png.Length, 0, 3, parts[0], 2f, out _);
            a.Add(9, h + 1, png.Length, 1, 3, parts[1], 2f, out _);
            Assert.Equal(Part.BadHash, a.Add(9, h + 1, png.Length, 2, 3, parts[2], 2f, out var bad));
            Assert.Null(bad);
            Assert.Equal(0, a.InFlight);
        }

        [Fact]
        public void HiveBacklogIsBoundedToOneFullCycle()
        {
            // NaN and negative gaps become 0, and a 300 s gap passes unchanged. With a 960 s cycle
            // and 6 levels, 1e6 s is capped at 7 × 960 = 6720 s.
            Assert.Equal(0d, Ixrilio.Core.HiveRules.GapSeconds(double.NaN, 960f, 6));
            Assert.Equal(0d, Ixrilio.Core.HiveRules.GapSeconds(-5d, 960f, 6));
            Assert.Equal(300d, Ixrilio.Core.HiveRules.GapSeconds(300d, 960f, 6));
            Assert.Equal(7 * 960d, Ixrilio.Core.HiveRules.GapSeconds(1e6, 960f, 6));
        }
    }
}
