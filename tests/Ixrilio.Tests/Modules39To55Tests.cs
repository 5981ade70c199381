/*
 * Registers a small set of game items and prefabs in the object database and scene, then runs
 * facts against the modules from Graveyard to AdminAreaCopy. Most facts start from Boot.World,
 * switch module options through their Boxed value, spawn or place prefabs, drive them through
 * RPCs, console commands, key presses or engine frames, and check ZDO values, components or log
 * lines. Non-public game members are reached through the reflection helpers Call and SetField.
 * Options, global keys, the server flag, admin rights and temporary objects are shared across
 * facts, so each fact puts them back in its finally block, whether its asserts pass or throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.Modules;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Ixrilio.Tests
{
    /// <summary>The game's prefabs the jobs of Graveyard to AdminAreaCopy build from or work on.</summary>
    public class Modules39To55Content : IWorldContent
    {
        /// <summary>
        /// Each block first checks whether its setup already exists (build table, child sections,
        /// mesh, connection, children), so a second registration doesn't add duplicate children or
        /// components.
        /// </summary>
        public void Register(ObjectDB db, ZNetScene scene)
        {
            // HammerTable in the tests reads this item's build piece table, so the table is
            // created here when the item has none.
            var hammer = Content.Item(db, scene, "Hammer", ItemDrop.ItemData.ItemType.Tool, 1);
            if (hammer.m_itemData.m_shared.m_buildPieces == null)
                hammer.m_itemData.m_shared.m_buildPieces = hammer.gameObject.AddComponent<PieceTable>();
            // These items must be registered before Smelter and the rock below look them up by
            // name; a missing one makes Find return null and the following GetComponent throw.
            foreach (var n in new[] { "Wood", "Stone", "Coal", "CopperOre", "Copper", "TinOre", "Tin", "BlackMetalScrap", "BlackMetal",
                         "YggdrasilWood", "Sap", "BlackCore", "Eitr", "BlackMarble", "FlametalNew", "Coins", "DeerHide" })
                Content.Item(db, scene, n);
            Content.Item(db, scene, "TrophyEikthyr", ItemDrop.ItemData.ItemType.Trophy);
            foreach (var n in new[] { "piece_workbench", "piece_stonecutter", "forge", "piece_magetable" })
                Content.Prefab(scene, n, typeof(CraftingStation));

            // Only copper ore goes into the smelter and only scrap into the blast furnace here.
            // The smeltery fact expects copper ore in the blast furnace, so that conversion has to
            // come from the module.
            Smelter(db, scene, "smelter", "CopperOre", "Copper");
            Smelter(db, scene, "blastfurnace", "BlackMetalScrap", "BlackMetal");

            var rock = Content.Prefab(scene, "rock4_copper", typeof(MineRock5));
            if (rock.transform.childCount == 0)
            {
                // Two copper ore entries in the rock's drop table.
                var drops = new DropTable();
                for (int i = 0; i < 2; i++) drops.m_drops.Add(new DropTable.DropData { m_item = db.m_items.Find(g => g.name == "CopperOre") });
                rock.GetComponent<MineRock5>().m_dropItems = drops;
                // Eight sections 2 m apart along x, at 0, 2, … 14 m from the rock. The prospector
                // fact aims its hits at these same offsets.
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
            // The cube mesh gives the root a renderer and a collider. The root fact compares the
            // built pieces' m_maxLevel (50) and m_regenPerSec (0.05) with these values.
            if (root.GetComponent<MeshFilter>() == null)
            {
                var mesh = GameObject.CreatePrimitive(PrimitiveType.Cube).GetComponent<MeshFilter>().sharedMesh;
                root.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = root.AddComponent<MeshRenderer>();
                root.AddComponent<MeshCollider>().sharedMesh = mesh;
                var tap = root.GetComponent<ResourceRoot>();
                tap.m_meshes = new[] { r };
                tap.m_maxLevel = 50f;
                tap.m_regenPerSec = 0.05f;
            }
            var extractor = Content.Prefab(scene, "piece_sapcollector", typeof(SapCollector)).GetComponent<SapCollector>();
            // The sap collector is tied to the root's ZNetView only when no connection is set yet.
            if (extractor.m_mustConnectTo == null) extractor.m_mustConnectTo = root.GetComponent<ZNetView>();

            // This prefab carries a Location and a Vegvisir child. The forge fact asserts that the
            // hammer's HF_UpgradeStation has neither.
            var forge = Content.Prefab(scene, "UpgradeStation", typeof(CraftingStation), typeof(Location));
            if (forge.transform.childCount == 0)
                new GameObject("vegvisir", typeof(Vegvisir)).transform.SetParent(forge.transform, false);

            Content.Prefab(scene, "woodwall", typeof(Piece));
            // A movement penalty of -0.1, which the WellFed fact reads as the full gear penalty.
            Content.Item(db, scene, "ArmorIronChest", ItemDrop.ItemData.ItemType.Chest, 1).m_itemData.m_shared.m_movementModifier = -0.1f;

            // The item stand child has its own ZNetView, apart from the boss stone's.
            var stone = Content.Prefab(scene, "BossStone_Eikthyr", typeof(BossStone));
            if (stone.transform.childCount == 0)
                new GameObject("itemstand", typeof(ZNetView), typeof(ItemStand)).transform.SetParent(stone.transform, false);
        }

        /// <summary>
        /// Returns as soon as a fuel item is set, so repeated registration never appends a second
        /// conversion to the same smelter.
        /// </summary>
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

    /// <summary>Tests of the modules that Plugin.Awake registers 39th to 55th (Graveyard to AdminAreaCopy).</summary>
    public class Modules39To55Tests
    {
        /// <summary>
        /// Public and non-public, instance and static members, so both private game fields and
        /// static module methods can be found.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Looks up a method by name and parameter count only, not by parameter types. With two
        /// overloads of the same count, whichever GetMethods lists first is called.
        /// </summary>
        static object Call(object o, string method, params object[] args)
        {
            // The walk up the base types is needed because GetMethods with NonPublic doesn't
            // return private methods declared on a base class. If no type has the method, t
            // becomes null after object and the next GetMethods call throws
            // NullReferenceException.
            for (var t = o.GetType(); ; t = t.BaseType)
            {
                var m = t.GetMethods(Any).FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
                if (m != null) return m.Invoke(o, args);
            }
        }

        /// <summary>
        /// Same base type walk as Call, for private fields declared on a base class such as
        /// Player's. A missing field ends in a NullReferenceException once t runs past object.
        /// </summary>
        static void SetField(object o, string field, object value)
        {
            var t = o.GetType();
            while (t.GetField(field, Any) == null) t = t.BaseType;
            t.GetField(field, Any).SetValue(o, value);
        }

        /// <summary>
        /// First throws InvalidOperationException when no option has this module and key.
        /// </summary>
        static IOption Opt(string module, string key) => Options.All.First(o => o.Module == module && o.Key == key);

        static PieceTable HammerTable() => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        static GameObject Spawn(string prefab, Vector3 at) => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

        /// <summary>
        /// Tests pass objects that may never have been made, such as made after a refused
        /// placement, so null is skipped.
        /// </summary>
        static void Remove(GameObject go)
        {
            if (go != null) ZNetScene.instance.Destroy(go);
        }

        /// <summary>The player places a piece from its hammer on a valid spot, as TryPlacePiece does from the ghost. The
        /// stand-in's ray misses, so Quartermaster (which re-aims the ghost before a placement) is off meanwhile.</summary>
        internal static (bool placed, GameObject made) Place(Player p, GameObject prefab, Vector3 at)
        {
            // Quartermaster's enabled state is read first and restored in finally, whatever
            // happens during the placement.
            var qm = Boot.Module("Quartermaster");
            bool qmOn = qm.Enabled.Value;
            qm.Enabled.Value = false;
            // With the flag set, the ghost copy is created without its ZNetView initialising. The
            // flag is cleared in finally even if Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            GameObject ghost;
            try { ghost = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity); }
            finally { ZNetView.m_forceDisableInit = false; }
            // The pieces already present before placing. The new piece is then found as the one
            // missing from this list.
            var before = UnityEngine.Object.FindObjectsOfType<Piece>().ToList();
            SetField(p, "m_placementGhost", ghost);
            // The ghost, a Valid status and no placement cost are written into the player's
            // private fields, so TryPlacePiece works from this ghost.
            SetField(p, "m_placementStatus", Player.PlacementStatus.Valid);
            SetField(p, "m_noPlacementCost", true);
            try
            {
                bool placed = p.TryPlacePiece(prefab.GetComponent<Piece>());
                // Besides the snapshot, the ghost is excluded and the name must start with the
                // prefab's name, because instances carry a "(Clone)" suffix. With no match, made
                // is null.
                var made = UnityEngine.Object.FindObjectsOfType<Piece>()
                    .FirstOrDefault(x => !before.Contains(x) && x.gameObject != ghost && x.name.StartsWith(prefab.name));
                return (placed, made != null ? made.gameObject : null);
            }
            finally
            {
                // The ghost and the cost flag are cleared and the ghost destroyed, so no later
                // fact sees this placement state.
                SetField(p, "m_placementGhost", null);
                SetField(p, "m_noPlacementCost", false);
                UnityEngine.Object.Destroy(ghost);
                qm.Enabled.Value = qmOn;
            }
        }

        [Fact]
        public void GraveyardCrossesAndMarkerStandOnTheFurnitureTabWithTheirMeshes()
        {
            // Each of the four graveyard pieces must be on the hammer under Furniture, with
            // resources, a crafting station and at least one mesh with vertices. The stone cross
            // must cost Stone first and have three LOD levels.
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
            // Only scrap is registered for the blast furnace, so copper ore in its conversions
            // shows the module's addition.
            var furnace = ZNetScene.instance.GetPrefab("blastfurnace").GetComponent<Smelter>();
            Assert.Contains(furnace.m_conversion, c => c.m_from.name == "CopperOre");

            var boost = Opt("Smeltery", "CoalBoost");
            var go = Spawn("smelter", p.transform.position + new Vector3(4f, 0f, 0f));
            try
            {
                var nv = go.GetComponent<ZNetView>();
                var s = go.GetComponent<Smelter>();
                // Two copper ore, then coal up to the smelter's fuel cap.
                for (int i = 0; i < 2; i++) nv.InvokeRPC("RPC_AddOre", "CopperOre", false);
                for (int i = 0; i < s.m_maxFuel; i++) nv.InvokeRPC("RPC_AddFuel");
                // Two 30 s bars: 0:30 for the current bar and 1:00 for the queue of two.
                Assert.Contains("Current: 0:30 · Queue (2): 1:00", (string)Call(s, "OnHoverAddOre"));

                // The hover text for fuel shows a ×2 boost at this fuel level.
                boost.Boxed = true;
                Assert.Contains("coal boost ×2", (string)Call(s, "OnHoverAddFuel"));
                // The first UpdateSmelter call is made before the net time moves, so the second
                // one sees a 10 s step. At ×2 that is 10 × 2 = 20 s of bake time, checked to
                // within 1.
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
        public void CoalBoostSmeltsAndBurnsAlikeWhetherNetQuietsTheSmelterOrNot()
        {
            var p = Boot.World();
            var quiet = Opt("Net", "QuietStations");
            var boost = Opt("Smeltery", "CoalBoost");
            // The current QuietStations value is kept and restored in finally, after both passes.
            object was = quiet.Boxed;
            boost.Boxed = true;
            try
            {
                // The same smelt is run with Net quieting the smelter and without it, and both
                // passes must give the same results.
                foreach (bool q in new[] { true, false })
                {
                    quiet.Boxed = q;
                    var go = Spawn("smelter", p.transform.position + new Vector3(4f, 0f, 0f));
                    try
                    {
                        var nv = go.GetComponent<ZNetView>();
                        var z = nv.GetZDO();
                        // Three ore and nine coal, so fuel is left over.
                        for (int i = 0; i < 3; i++) nv.InvokeRPC("RPC_AddOre", "CopperOre", false);
                        for (int i = 0; i < 9; i++) nv.InvokeRPC("RPC_AddFuel");
                        // At the cap ×2, 40 s smelt two 30 s bars; the third is done 6 s later.
                        EngineLoop.Run(400, 0.1f);
                        Assert.Equal(1, z.GetInt("queued"));
                        // Another 20 s lets the third bar finish.
                        EngineLoop.Run(200, 0.1f);
                        // Three bars burn 3 coal and their 45 boosted seconds 1.5 more (to a tenth: a
                        // quiet smelter's full tick can fall a frame late).
                        Assert.Equal(4.5f, z.GetFloat(ZDOVars.s_fuel), 1);
                    }
                    finally { Remove(go); }
                }
            }
            finally
            {
                quiet.Boxed = was;
                boost.Boxed = false;
            }
        }

        [Fact]
        public void ProspectorPopsACopperDepositAfterFiveSectionsAndDropsPartAsTin()
        {
            var p = Boot.World();
            var at = p.transform.position + new Vector3(10f, 0f, 10f);
            // The rock is spawned 10 m along both x and z from the player. Drops gathers ore
            // within 20 m of this point, which covers the sections out to 14 m.
            var rock = Spawn("rock4_copper", at);
            try
            {
                var deposit = rock.GetComponent<MineRock5>();
                for (int i = 0; i < 5; i++)
                {
                    // Each hit lands at a section's offset with 5 damage, one section per loop
                    // pass.
                    var hit = new HitData { m_point = at + new Vector3(i * 2f, 0f, 0f) };
                    hit.m_damage.m_damage = 5f;
                    // Sender 0 goes into the damage RPC called directly.
                    Call(deposit, "RPC_Damage", 0L, hit);
                    // After the fourth hit there are eight drops, two per hit section.
                    if (i == 3) Assert.Equal(8, Drops(at).Length);
                }
                var drops = Drops(at);
                // Sixteen drops match all eight sections at two drops each, with six or seven of
                // them tin ore.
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
            // The net time is lifted to at least 20000 s before it is read as now.
            if (ZNet.instance.GetTimeSeconds() < 20000d) ZNet.instance.SetNetTime(20000d);
            long now = ZNet.instance.GetTime().Ticks;
            var far = new Vector3(5000f, 0f, 5000f);
            // Each prefab is paired with the ZDO key that holds its clock. Every clock is set to
            // now, and the fact expects each to be moved back by about an hour.
            var clocks = new (string prefab, int key)[]
            {
                ("sapling_carrot", ZDOVars.s_plantTime), ("fermenter", ZDOVars.s_startTime), ("piece_beehive", ZDOVars.s_lastTime),
                ("smelter", ZDOVars.s_startTime), ("fire_pit", ZDOVars.s_lastTime),
            };
            var zdos = clocks.Select(c =>
            {
                var z = ZDOMan.instance.CreateNewZDO(far, c.prefab.GetStableHashCode());
                z.Set(c.key, now);
                // The fermenter is given content 1, so it is not empty.
                if (c.prefab == "fermenter") z.Set(ZDOVars.s_content, 1);
                return z;
            }).ToList();
            string file = Path.Combine(Paths.ConfigPath, "Ixrilio", "OfflineProgress", ZNet.instance.GetWorldName() + ".txt");
            // The stamp file's existing text is kept. finally writes it back, or deletes the file
            // if there was none before.
            string stamps = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                // Saving writes the stamp file that is read just below.
                ZNet.instance.Save(false);
                var lines = File.ReadAllLines(file);
                // The last line not starting with "high" is split on '|', and its second field is
                // a tick count. It is rewritten one hour earlier. Only that line and the last
                // "high" line are written back.
                var last = lines.Last(l => !l.StartsWith("high")).Split('|');
                File.WriteAllLines(file, new[] { last[0] + "|" + (long.Parse(last[1]) - TimeSpan.FromHours(1).Ticks), lines.Last(l => l.StartsWith("high")) });

                // Loading the save again runs the catch-up against the rewound stamp.
                ZNet.instance.OnWorldSaveLoaded();

                // Each clock must now lie between 3595 and 3605 s before now. The message shows
                // the actual gap.
                for (int i = 0; i < zdos.Count; i++)
                    Assert.True(Math.Abs(TimeSpan.FromTicks(now - zdos[i].GetLong(clocks[i].key)).TotalSeconds - 3600d) < 5d,
                        clocks[i].prefab + " caught up " + TimeSpan.FromTicks(now - zdos[i].GetLong(clocks[i].key)).TotalSeconds + " s");
            }
            finally
            {
                foreach (var z in zdos) ZDOMan.instance.DestroyZDO(z);
                if (stamps != null) File.WriteAllText(file, stamps);
                else File.Delete(file);
            }
        }

        [Fact]
        public void YggdrasilRootFullAndMiniAreBuiltAsTappableRoots()
        {
            var p = Boot.World();
            var table = HammerTable();
            var vanilla = ZNetScene.instance.GetPrefab("YggdrasilRoot").GetComponent<ResourceRoot>();
            var full = table.m_pieces.Find(g => g != null && g.name == "YggdrasilRoot_HF");
            var mini = table.m_pieces.Find(g => g != null && g.name == "YggdrasilRootMini_HF");
            Assert.NotNull(full);
            Assert.NotNull(mini);
            // The full root piece has no Destructible component.
            Assert.Null(full.GetComponent<Destructible>());

            // Both roots are placed 6 m apart so they don't overlap.
            var (placed, root) = Place(p, full, p.transform.position + new Vector3(-6f, 0f, 0f));
            var (placedMini, small) = Place(p, mini, p.transform.position + new Vector3(-6f, 0f, -6f));
            try
            {
                Assert.True(placed && placedMini);
                foreach (var r in new[] { root, small })
                {
                    var tap = r.GetComponent<ResourceRoot>();
                    // Both placed roots copy the vanilla root's level and regeneration and use the
                    // HF_Visual object as their tap mesh.
                    Assert.Equal(vanilla.m_maxLevel, tap.m_maxLevel);
                    Assert.Equal(vanilla.m_regenPerSec, tap.m_regenPerSec);
                    Assert.Contains(tap.m_meshes, m => m != null && m.gameObject.name == "HF_Visual");
                }
                // The mini root is scaled to 0.25 on x, to three decimals.
                Assert.Equal(0.25f, small.transform.Find("HF_MiniScale").localScale.x, 3);

                var wnt = root.GetComponent<WearNTear>();
                var hit = new HitData();
                hit.m_damage.m_damage = 1000f;
                // A hit of 1000 must leave the stored health as it was. The piece's m_health is
                // the default when the ZDO has no value.
                float before = root.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, wnt.m_health);
                Call(wnt, "RPC_Damage", 0L, hit);
                Assert.Equal(before, root.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, wnt.m_health));
            }
            finally
            {
                Remove(root);
                Remove(small);
            }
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
                // An empty set of known names is passed to UpdateAvailable.
                table.UpdateAvailable(new System.Collections.Generic.HashSet<string>(), p, false, false);
                Assert.DoesNotContain(piece, table.m_availablePieces);
                // Without the key, the forge is not offered and placing it is refused, so no piece
                // is made.
                var (refused, none) = Place(p, forge, p.transform.position + new Vector3(0f, 0f, 6f));
                Assert.False(refused);
                Assert.Null(none);

                // With the final boss key the forge is offered and can be placed. finally removes
                // the key, so later facts don't see it.
                ZoneSystem.instance.GlobalKeyAdd("defeated_frozenking_p3");
                table.UpdateAvailable(new System.Collections.Generic.HashSet<string>(), p, false, false);
                Assert.Contains(piece, table.m_availablePieces);
                bool placed;
                (placed, made) = Place(p, forge, p.transform.position + new Vector3(0f, 0f, 6f));
                Assert.True(placed);
                // After 90 frames the placed forge must still have a valid ZNetView.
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
            // Category 6 is the boss stone tab. The table must list it, with the label "Boss
            // Stones".
            Assert.Equal((Piece.PieceCategory)6, piece.m_category);
            Assert.Contains((Piece.PieceCategory)6, table.m_categories);
            Assert.Contains("Boss Stones", table.m_categoryLabels);
            Assert.Contains(piece.m_resources, r => r.m_resItem.name == "TrophyEikthyr");
            // An empty m_setsWorldKey means the built stone sets no world key.
            Assert.Equal("", stone.GetComponentInChildren<BossStone>(true).m_setsWorldKey);

            var (placed, made) = Place(p, stone, p.transform.position + new Vector3(-6f, 0f, 6f));
            try
            {
                Assert.True(placed);
                var zdo = made.GetComponent<ZNetView>().GetZDO();
                // The placed stone's stand holds the trophy's stable hash. Interacting returns
                // false and leaves the hash unchanged.
                Assert.Equal("TrophyEikthyr".GetStableHashCode(), zdo.GetInt(ZDOVars.s_item));
                Assert.False(made.GetComponentInChildren<ItemStand>().Interact(p, false, false));
                Assert.Equal("TrophyEikthyr".GetStableHashCode(), zdo.GetInt(ZDOVars.s_item));
            }
            finally { Remove(made); }
        }

        /// <summary>
        /// Each part gets its own Standard material, so colouring one part never changes another's.
        /// </summary>
        static MeshRenderer Part(Transform parent, string name, string material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = new Material(Shader.Find("Standard")) { name = material, color = Color.white };
            return r;
        }

        [Fact]
        public void ShipwrightStylesTheShipYouStandOnClearsItAndOpensTheSailPicker()
        {
            var p = Boot.World();
            var go = new GameObject("ShipwrightKarve");
            go.transform.position = p.transform.position + new Vector3(0f, 0f, -8f);
            go.AddComponent<ZNetView>();
            var hull = Part(go.transform, "hull", "wood");
            var trim = Part(go.transform, "rail", "iron_metal");
            // The shield part uses the same "wood" material name as the hull yet must end up
            // green, not grey.
            var shield = Part(go.transform, "shield_left", "wood");
            var sailObject = new GameObject("sail");
            sailObject.transform.SetParent(go.transform, false);
            var sail = Part(sailObject.transform, "cloth", "cloth");
            var ship = go.AddComponent<Ship>();
            ship.m_sailObject = sailObject;
            // The ship's private player list is edited by reflection so the player counts as
            // aboard. finally removes the player again.
            var aboard = (List<Player>)typeof(Ship).GetField("m_players", Any).GetValue(ship);
            aboard.Add(p);
            var colours = new[] { ("HullColor", "#808080"), ("TrimColor", "#FF0000"), ("ShieldColor", "#00FF00"), ("SailColor", "#0000FF") };
            try
            {
                foreach (var (key, hex) in colours) Opt("Shipwright", key).Boxed = hex;
                // After apply, the ZDO holds the hull colour and revision 1. Grey #808080 shows as
                // a red channel of 0.5.
                Boot.Command("hf_ship apply");
                EngineLoop.Run(2, 1f);
                var zdo = go.GetComponent<ZNetView>().GetZDO();
                Assert.Equal("#808080", zdo.GetString("HF_ShipHull"));
                Assert.Equal(1, zdo.GetInt("HF_ShipRev"));
                Assert.Equal(0.5f, hull.sharedMaterial.color.r, 2);
                Assert.Equal(new Color(1f, 0f, 0f), trim.sharedMaterial.color);
                Assert.Equal(new Color(0f, 1f, 0f), shield.sharedMaterial.color);
                Assert.Equal(new Color(0f, 0f, 1f), sail.sharedMaterial.color);

                EngineLoop.Run(6, 1f);
                // Clearing empties the stored hull colour and sets the materials back to white.
                Boot.Command("hf_ship clear");
                EngineLoop.Run(2, 1f);
                Assert.Equal("", zdo.GetString("HF_ShipHull"));
                Assert.Equal(Color.white, hull.sharedMaterial.color);
                Assert.Equal(Color.white, sail.sharedMaterial.color);

                // N opens the sail picker.
                Boot.Press(KeyCode.N);
                Assert.True(ShipStyleModule.Picker.IsOpen);
            }
            finally
            {
                ShipStyleModule.Picker.Close();
                foreach (var (key, _) in colours) Opt("Shipwright", key).Boxed = "";
                aboard.Remove(p);
                Remove(go);
            }
        }

        [Fact]
        public void WishbonePingIsQuieterOrSilentAsSet()
        {
            var p = Boot.World();
            var ping = new GameObject("sfx_wishbone_ping", typeof(ZSFX), typeof(AudioSource));
            ping.transform.SetParent(Content.Holder, false);
            var finder = ScriptableObject.CreateInstance<SE_Finder>();
            finder.m_pingEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ping } };
            // The ping effect uses one registered sound prefab.
            finder.Setup(p);
            var volume = Opt("Wishbone", "WishboneVolume");
            var made = new List<ZSFX>();
            // Updating with a full ping interval makes the finder ping. The new sound is found as
            // one not already in made.
            ZSFX Ping()
            {
                finder.UpdateStatusEffect(finder.m_pingInterval);
                var z = UnityEngine.Object.FindObjectsOfType<ZSFX>().First(x => x.name.StartsWith("sfx_wishbone_ping") && !made.Contains(x));
                made.Add(z);
                return z;
            }
            try
            {
                // At the default volume of 0 the ping is muted with a modifier of 0. At 0.3 it
                // plays quieter and is not muted.
                var silent = Ping();
                Assert.Equal(0f, silent.GetVolumeModifier());
                Assert.True(silent.GetComponent<AudioSource>().mute);
                volume.Boxed = 0.3f;
                var quiet = Ping();
                Assert.Equal(0.3f, quiet.GetVolumeModifier());
                Assert.False(quiet.GetComponent<AudioSource>().mute);
                // The same prefab played through a separate EffectList keeps a modifier of 1, so
                // only the finder's ping is changed.
                var other = new EffectList { m_effectPrefabs = finder.m_pingEffect.m_effectPrefabs }.Create(p.transform.position, Quaternion.identity)[0];
                made.Add(other.GetComponent<ZSFX>());
                Assert.Equal(1f, other.GetComponent<ZSFX>().GetVolumeModifier());
            }
            finally
            {
                volume.Boxed = 0f;
                foreach (var z in made) UnityEngine.Object.Destroy(z.gameObject);
                UnityEngine.Object.Destroy(ping);
            }
        }

        /// <summary>
        /// Panel adds a sliced image with 20 px borders as the parent's first child.
        /// </summary>
        static Image Panel(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            go.transform.SetAsFirstSibling();
            var rt = (RectTransform)go.transform;
            rt.sizeDelta = new Vector2(400f, 300f);
            var img = go.GetComponent<Image>();
            img.sprite = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(20, 20, 20, 20));
            img.type = Image.Type.Sliced;
            return img;
        }

        [Fact]
        public void GildedUIRestylesInventoryStoreAndMenuAndScalesText()
        {
            Boot.World();
            var inv = Panel(InventoryGui.instance.transform, "Gilded14Inventory");
            var label = new GameObject("caption", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            label.transform.SetParent(inv.transform, false);
            label.fontSize = 20f;
            var store = new GameObject("_StoreGui14").AddComponent<StoreGui>();
            store.m_rootPanel = new GameObject("root", typeof(RectTransform));
            store.m_rootPanel.transform.SetParent(store.transform, false);
            // The trader panel sits under the store's root panel, and the menu panel under the
            // menu.
            var trader = Panel(store.m_rootPanel.transform, "Gilded14Trader");
            new GameObject("row", typeof(RectTransform)).transform.SetParent(trader.transform, false);
            var menu = Panel(Menu.instance.transform, "Gilded14Menu");
            new GameObject("row", typeof(RectTransform)).transform.SetParent(menu.transform, false);
            var scale = Opt("GildedUI", "TextScale");
            try
            {
                InventoryGui.instance.Show(null);
                store.Show(null);
                Menu.instance.Show();
                // Showing the inventory, store and menu swaps all three frames to HF_g3_frame.
                Assert.Equal("HF_g3_frame", inv.sprite.name);
                Assert.Equal("HF_g3_frame", trader.sprite.name);
                Assert.Equal("HF_g3_frame", menu.sprite.name);

                // At 1.2 the 20 pt label becomes 24 pt. Back at 1 it is 20 again, so the scale is
                // applied to the original size, not to the size already scaled.
                scale.Boxed = 1.2f;
                Assert.Equal(24f, label.fontSize, 3);
                scale.Boxed = 1f;
                Assert.Equal(20f, label.fontSize, 3);
            }
            finally
            {
                scale.Boxed = 1f;
                InventoryGui.instance.Hide();
                // The menu's private visible flag is cleared directly.
                SetField(Menu.instance, "m_visible", false);
                UnityEngine.Object.Destroy(inv.gameObject);
                UnityEngine.Object.Destroy(menu.gameObject);
                UnityEngine.Object.Destroy(store.gameObject);
            }
        }

        [Fact]
        public void WellFedCancelsHalfTheGearMovementPenaltyWithThreeFoods()
        {
            var p = Boot.World();
            var armor = ObjectDB.instance.GetItemPrefab("ArmorIronChest").GetComponent<ItemDrop>().m_itemData.Clone();
            var foods = p.GetFoods();
            try
            {
                p.GetInventory().AddItem(armor);
                p.EquipItem(armor);
                // The armor alone gives -0.1. With three foods the penalty is halved to -0.05, in
                // both modifier calls.
                Assert.Equal(-0.1f, (float)Call(p, "GetEquipmentModifier", 0), 3);
                for (int i = 0; i < 3; i++) foods.Add(new Player.Food { m_name = "food" + i, m_time = 600f });
                Boot.Frames(20);
                Assert.Equal(-0.05f, (float)Call(p, "GetEquipmentModifier", 0), 3);
                Assert.Equal(-0.05f, (float)Call(p, "GetEquipmentModifierPlusSE", 0), 3);
                // With only two foods left, the penalty returns to the full -0.1.
                foods.RemoveAt(0);
                Boot.Frames(20);
                Assert.Equal(-0.1f, (float)Call(p, "GetEquipmentModifier", 0), 3);
            }
            finally
            {
                foods.Clear();
                p.UnequipItem(armor, false);
                p.GetInventory().RemoveItem(armor);
                Boot.Frames(20);
            }
        }

        [Fact]
        public void StaggerRulesReplaceTheGamesStaggerBarAndFlash()
        {
            var p = Boot.World();
            var troll = new GameObject("Troll14");
            troll.transform.position = p.transform.position + new Vector3(3f, 0f, 0f);
            troll.AddComponent<ZNetView>();
            troll.AddComponent<Character>();
            var hud = global::Hud.instance;
            var animator = hud.m_staggerAnimator;
            // The HUD's stagger animator is replaced and restored in finally.
            hud.m_staggerAnimator = new GameObject("stagger", typeof(Animator)).GetComponent<Animator>();
            float rate = Game.m_enemyDamageRate;
            float health = p.GetHealth();
            try
            {
                // At an enemy damage rate of 1.5, a hit of 30% of max health must leave the
                // stagger bar at 0.2.
                Game.m_enemyDamageRate = 1.5f;
                SetField(p, "m_staggerDamage", 0f);
                var hit = new HitData { m_attacker = troll.GetComponent<ZNetView>().GetZDO().m_uid };
                hit.m_damage.m_damage = 0.3f * p.GetMaxHealth();
                Call(p, "RPC_Damage", 0L, hit);
                Assert.Equal(0.2f, p.GetStaggerPercentage(), 4);

                Boot.Frames(3);
                // The game's stagger bar stays hidden while the module's flash time is above zero.
                Assert.False(hud.m_staggerAnimator.GetBool("Visible"));
                Assert.True(StaggerModule.FlashLeft > 0f);
            }
            finally
            {
                Game.m_enemyDamageRate = rate;
                SetField(p, "m_staggerDamage", 0f);
                p.SetHealth(health);
                UnityEngine.Object.Destroy(hud.m_staggerAnimator.gameObject);
                hud.m_staggerAnimator = animator;
                Remove(troll);
            }
        }

        /// <summary>
        /// Finds a button by its own or its parent's name inside the HF_SignEditor canvas. Inactive
        /// objects count, and First throws if none matches.
        /// </summary>
        static Button EditorButton(string name) =>
            Resources.FindObjectsOfTypeAll<Button>().First(b => (b.name == name || b.transform.parent.name == name)
                && b.GetComponentInParent<Canvas>(true).name == "HF_SignEditor");

        static Sign NewSign(Vector3 at)
        {
            var go = new GameObject("sign14");
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            var text = new GameObject("text", typeof(RectTransform), typeof(TextMeshProUGUI));
            text.transform.SetParent(go.transform, false);
            var sign = go.AddComponent<Sign>();
            sign.m_textWidget = text.GetComponent<TextMeshProUGUI>();
            return sign;
        }

        /// <summary>The crosshair on one object, as the game's hover ray would find it (the stand-in's rays miss).</summary>
        sealed class Crosshair : IDisposable
        {
            /// <summary>
            /// Static because the Harmony postfix is a static method. Dispose clears it and removes
            /// the patch.
            /// </summary>
            static GameObject target;
            readonly Harmony h = new Harmony("tests.modules39to55.crosshair");

            public Crosshair(GameObject on)
            {
                target = on;
                h.Patch(AccessTools.Method(typeof(Player), "FindHoverObject"), postfix: new HarmonyMethod(typeof(Crosshair), nameof(Aim)));
            }

            /// <summary>
            /// The postfix replaces whatever hover object the game found with the target.
            /// </summary>
            static void Aim(ref GameObject hover) => hover = target;

            public void Dispose() { h.UnpatchSelf(); target = null; }
        }

        [Fact]
        public void SignStyleEditorStylesTheSignAndShiftCVCopiesTheDesign()
        {
            var p = Boot.World();
            // A font and a sprite asset with one "sun" sprite for the editor to offer.
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = "Norse14";
            font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { mainTexture = new Texture2D(4, 4) };
            font.atlasTextures = new[] { new Texture2D(4, 4) };
            var icons = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
            icons.name = "Icons14";
            icons.spriteCharacterTable.Add(new TMP_SpriteCharacter { name = "sun" });
            var sign = NewSign(p.transform.position + new Vector3(2f, 0f, 0f));
            var other = NewSign(p.transform.position + new Vector3(-2f, 0f, 0f));
            try
            {
                // Interacting with the alternate flag set opens the editor.
                Assert.True(sign.Interact(p, false, true));
                Assert.True(SignStyleModule.Editor.IsOpen);
                Resources.FindObjectsOfTypeAll<TMP_InputField>().First(f => f.transform.parent.name == "Text").text = "Mead hall";
                EditorButton("B_>").onClick.Invoke();
                EditorButton("Sw4").onClick.Invoke();
                EditorButton("B_Icons").onClick.Invoke();
                EditorButton("P0").onClick.Invoke();
                EditorButton("B_APPLY").onClick.Invoke();
                Assert.False(SignStyleModule.Editor.IsOpen);

                // The stored text holds font, colour and sprite tags, and the widget shows the raw
                // tagged text. GetText returns only the sprite tag and the words.
                string raw = sign.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_text);
                Assert.Contains("<font=", raw);
                Assert.Contains("<color=#E0453A>", raw);
                Assert.Contains("<sprite=\"Icons14\" name=\"sun\">", raw);
                Assert.Equal(raw, sign.m_textWidget.text);
                Assert.Equal("<sprite=\"Icons14\" name=\"sun\">Mead hall", sign.GetText());

                // Shift+C copies the design from the sign under the crosshair, and Shift+V pastes
                // it onto the other sign. The pasted text carries the colour, and without tags it
                // ends with "Sign".
                using (new Crosshair(sign.gameObject)) Boot.Press(KeyCode.C, KeyCode.LeftShift);
                using (new Crosshair(other.gameObject)) Boot.Press(KeyCode.V, KeyCode.LeftShift);
                string pasted = other.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_text);
                Assert.Contains("<color=#E0453A>", pasted);
                Assert.EndsWith("Sign", SignStyleModule.StripTags(pasted));

                // A sign styled with only a gradient gives back its words without the gradient's colours.
                Assert.True(other.Interact(p, false, true));
                EditorButton("B_Clear style").onClick.Invoke();
                Resources.FindObjectsOfTypeAll<TMP_InputField>().First(f => f.transform.parent.name == "Text").text = "Ale";
                EditorButton("B_Gradient end").onClick.Invoke();
                EditorButton("Sw4").onClick.Invoke();
                EditorButton("B_APPLY").onClick.Invoke();
                Assert.Equal("Ale", other.GetText());
            }
            finally
            {
                SignStyleModule.Editor.Close();
                Remove(sign.gameObject);
                Remove(other.gameObject);
                UnityEngine.Object.Destroy(font);
                UnityEngine.Object.Destroy(icons);
            }
        }

        static Piece[] Walls() => UnityEngine.Object.FindObjectsOfType<Piece>().Where(x => x.name.StartsWith("woodwall")).ToArray();

        [Fact]
        public void AdminAreaCopyMovesCancelsAndServesAdminsOnly()
        {
            var p = Boot.World();
            var home = p.transform.position;
            var walls = new[] { Spawn("woodwall", home + new Vector3(1f, 0f, 1f)), Spawn("woodwall", home + new Vector3(2f, 0f, -1f)) };
            var guest = Boot.Peer(1414, "Guest14");
            try
            {
                // Copy with a 5 m radius, then paste starts the ghost. Cancel ends it and leaves
                // the two walls.
                Boot.Command("hf_areacopy copy 5");
                Boot.Command("hf_areacopy paste");
                Assert.True(HomesteadModule.Ghost.Active);
                Boot.Command("hf_areacopy cancel");
                Assert.False(HomesteadModule.Ghost.Active);
                Boot.Frames(10);
                Assert.Equal(2, Walls().Length);

                Boot.Command("hf_areacopy move");
                // The player is moved 30 m along z, and Return commits the move. The old walls are
                // destroyed and two walls stand beyond 25 m.
                p.transform.position = home + new Vector3(0f, 0f, 30f);
                Boot.Frames(2);
                Boot.Press(KeyCode.Return);
                Boot.Frames(10);
                Assert.All(walls, w => Assert.True(w == null));
                var moved = Walls();
                Assert.Equal(2, moved.Length);
                Assert.All(moved, w => Assert.True(w.transform.position.z > home.z + 25f));

                // The log length is noted, so only lines written after this point are searched.
                int before = Boot.Log.Count;
                // A copy request from the non-admin peer is refused. After Steam_1414 is made
                // admin, the same peer's copy of the moved walls succeeds.
                ZRoutedRpc.instance.Deliver(guest.m_rpc, 1414, "HF_AC_Copy", home, 5f);
                Assert.Contains(Boot.Log.Skip(before), l => l.Contains("refused copy from non-admin Guest14"));
                ZNet.instance.SetAdmin("Steam_1414", true);
                ZRoutedRpc.instance.Deliver(guest.m_rpc, 1414, "HF_AC_Copy", home + new Vector3(0f, 0f, 30f), 5f);
                Assert.Contains(Boot.Log.Skip(before), l => l.Contains("admin Guest14 copied 2 piece(s)"));

                // Off the server, the command answers with the admins-only message. finally sets
                // the server flag back.
                ZNet.m_isServer = false;
                Assert.Contains("Admins only (and Admin Area Copy must be on)", Boot.Command("hf_areacopy copy 5"));
            }
            finally
            {
                ZNet.m_isServer = true;
                ZNet.instance.SetAdmin("Steam_1414", false);
                ZNet.instance.Disconnect(guest);
                HomesteadModule.Ghost.Cancel();
                p.transform.position = home;
                foreach (var w in Walls()) Remove(w.gameObject);
                foreach (var w in walls) Remove(w);
            }
        }

        [Fact]
        public void CoalBoostGrowsWithTheCoalBeyondWhatTheQueueNeeds()
        {
            // Six coal gives a boost of 1 and nine coal gives 1.5, so coal beyond the first six
            // raises the boost.
            Assert.Equal(1f, SmelteryModule.BoostFor(6f, 3, 2, 2f));
            Assert.Equal(1.5f, SmelteryModule.BoostFor(9f, 3, 2, 2f));
        }

        [Fact]
        public void ForgeLockNeedsEveryListedKeyAndStaysShutWithNone()
        {
            // A list of separators only opens nothing, even when every key is present. Every
            // listed key is needed, and names match regardless of case.
            Assert.False(ForgeRules.Open(true, " ; ", k => true));
            Assert.False(ForgeRules.Open(true, "Ember, Frost", k => k == "ember"));
            Assert.True(ForgeRules.Open(true, "Ember, Frost", k => k == "ember" || k == "frost"));
            // A key with a trailing number counts as a gate key, while a longer word such as
            // "frostbite" doesn't.
            Assert.True(ForgeRules.IsGateKey("Ember; Frost", "frost 3"));
            Assert.True(ForgeRules.IsGateKey("Ember; Flame Dial", "Flame Dial 2"));
            Assert.False(ForgeRules.IsGateKey("Ember; Frost", "frostbite"));
        }

        [Fact]
        public void WellFedLeavesAMovementBonusAlone()
        {
            // A positive modifier of 0.1 is returned unchanged. A penalty of -0.2 with 150 becomes
            // 0.
            Assert.Equal(0.1f, WellFedModule.Ease(0.1f, 50f));
            Assert.Equal(0f, WellFedModule.Ease(-0.2f, 150f));
        }

        [Fact]
        public void StaggerCompensationOnlyEverSlowsBuildup()
        {
            // These cases give 1 and 0.5, never above 1.
            Assert.Equal(1f, AuditRules.StaggerFactor(0.5f, 1f, 1f));
            Assert.Equal(0.5f, AuditRules.StaggerFactor(4f, 0.5f, 1f), 4);
        }
    }
}
