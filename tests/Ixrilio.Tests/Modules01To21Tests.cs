/*
 * Registers the items, prefabs and status effects these tests look up by name, then drives each of
 * the first twenty-one modules through a live world that Boot.World returns. Content goes into
 * ObjectDB and ZNetScene once through Modules01To21Content. The test class then reads it back with
 * GetItemPrefab and GetPrefab. The tests share one player, one option store and one ObjectDB, so
 * each test changes options only inside With and player state only inside Kept, and removes its
 * spawned objects in finally blocks. The last three tests call the pure rule helpers directly,
 * without a world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.Modules;
using UnityEngine;
using Xunit;

namespace Ixrilio.Tests
{
    /// <summary>
    /// Supplies the minimal world content the module tests need. Several steps assign with ??= or
    /// add a component only when it is missing, so a prefab that already carries a value keeps it.
    /// Wood is fetched before the fire pit and the pole because both take it as a reference, and
    /// the hammer and cultivator get their PieceTable through Table on first use.
    /// </summary>
    class Modules01To21Content : IWorldContent
    {
        public void Register(ObjectDB db, ZNetScene scene)
        {
            // The stone gets a Rigidbody and a BoxCollider only where it has none, so that a
            // dropped stone has physics for the loot and swim tests.
            var stone = Content.Item(db, scene, "Stone", maxStack: 50, weight: 2f).gameObject;
            if (!stone.GetComponent<Rigidbody>()) stone.AddComponent<Rigidbody>();
            if (!stone.GetComponent<Collider>()) stone.AddComponent<BoxCollider>();
            // The axe trains Axes. AxeCombo needs a combo of at least two links, so a missing or
            // shorter attack is replaced by a three-link chain whose last swing deals double
            // damage.
            var axe = Content.Item(db, scene, "AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, maxStack: 1).m_itemData.m_shared;
            axe.m_skillType = Skills.SkillType.Axes;
            if (axe.m_attack == null || axe.m_attack.m_attackChainLevels < 2)
                axe.m_attack = new Attack { m_attackAnimation = "swing_axe", m_attackChainLevels = 3, m_lastChainDamageMultiplier = 2f };
            Content.Item(db, scene, "SurtlingCore", maxStack: 50, weight: 1f);
            Content.Item(db, scene, "Coins", maxStack: 999, weight: 0f);
            // The carrot sapling is bound to BlackForest and grows into Pickable_Carrot after 100
            // s. The planting test relies on the player's spot lying outside that biome.
            var carrot = Content.Prefab(scene, "Pickable_Carrot");
            var sapling = Content.Prefab(scene, "sapling_carrot", typeof(Plant)).GetComponent<Plant>();
            sapling.m_biome = Heightmap.Biome.BlackForest;
            sapling.m_growTime = 100f;
            sapling.m_grownPrefabs = new[] { carrot };
            // The Wolf carries Tameable so the Hearth test can tame it and watch it follow the
            // player home.
            Content.Prefab(scene, "Wolf", typeof(Character), typeof(Tameable));
            var wood = Content.Item(db, scene, "Wood");
            Content.Item(db, scene, "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, maxStack: 1);
            Content.Prefab(scene, "piece_chest_wood", typeof(Piece), typeof(Container));
            // The fire pit takes wood as fuel only if no fuel item is set yet. The Quartermaster
            // test counts this wood leaving a chest.
            Content.Prefab(scene, "fire_pit", typeof(Fireplace)).GetComponent<Fireplace>().m_fuelItem ??= wood;
            // The pole costs two wood and is put on the hammer. In the Quartermaster test a chest
            // holding 20 wood goes 20 → 17 after crafting the club, 16 after fuelling the fire,
            // and 14 after placing this pole.
            var pole = Content.Prefab(scene, "wood_pole", typeof(Piece)).GetComponent<Piece>();
            pole.m_name = "$piece_woodpole";
            pole.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 2 } };
            OnHammer(db, scene, pole);
            Content.Prefab(scene, "Haldor", typeof(Trader));
            Content.Prefab(scene, "piece_workbench", typeof(CraftingStation));
            Content.Item(db, scene, "FineWood");
            Marble(db, scene);
            Dvergr(db, scene);
            var berry = Content.Item(db, scene, "Raspberry");
            // The bush yields raspberries unless its Pickable already names an item.
            var bush = Content.Prefab(scene, "RaspberryBush", typeof(Pickable)).GetComponent<Pickable>();
            bush.m_itemPrefab ??= berry.gameObject;
            // Called only for its side effect: the cultivator gets a PieceTable, which the
            // bush-planting test later expects to hold a bush piece.
            Table(Content.Item(db, scene, "Cultivator", ItemDrop.ItemData.ItemType.Tool, 1));
            // Greylings are set to the AnimalsVeg faction; the TabTarget test expects the target
            // key to cycle through them.
            Content.Prefab(scene, "Greyling", typeof(Character)).GetComponent<Character>().m_faction = Character.Faction.AnimalsVeg;
            // Both effects are registered by name, because the Resting test adds and reads them
            // through the stable hash of "Cozy" and "Rested".
            Effect<SE_Cozy>(db, "Cozy");
            Effect<SE_Rested>(db, "Rested");
        }

        // The black marble floor and the thin Grausten set the thin marble pieces are copied from.
        static void Marble(ObjectDB db, ZNetScene scene)
        {
            // The floor is a 2 × 1 × 2 stonecutter piece that needs the stonecutter and six
            // marble. The ThinMarble test expects six thin pieces right after it in the hammer's
            // list, each costing between one and five marble.
            var marble = Content.Item(db, scene, "BlackMarble");
            var cutter = Content.Prefab(scene, "piece_stonecutter", typeof(CraftingStation)).GetComponent<CraftingStation>();
            var floor = Shape(scene, "blackmarble_floor", new Vector3(2f, 1f, 2f));
            floor.m_category = Piece.PieceCategory.BuildingStonecutter;
            floor.m_craftingStation = cutter;
            floor.m_resources = new[] { new Piece.Requirement { m_resItem = marble, m_amount = 6 } };
            OnHammer(db, scene, floor);
            // Six Grausten shapes, three floors 0.25 m thick and three walls 0.25 m deep, each
            // sized by its width and height in metres.
            foreach (var (shape, size) in new[] { ("floor_1x1", new Vector3(1f, 0.25f, 1f)), ("floor_2x2", new Vector3(2f, 0.25f, 2f)),
                         ("floor_4x4", new Vector3(4f, 0.25f, 4f)), ("wall_1x2", new Vector3(1f, 2f, 0.25f)),
                         ("wall_2x2", new Vector3(2f, 2f, 0.25f)), ("wall_4x2", new Vector3(4f, 2f, 0.25f)) })
                Shape(scene, "Piece_grausten_" + shape, size);
        }

        /// <summary>
        /// Gets or creates the named prefab with Piece and WearNTear and returns its Piece. A usage
        /// of zero becomes Misc. A BoxCollider of the given size and a MeshRenderer with the
        /// Custom/Piece shader are added only when the prefab has none, so any collider it already
        /// has keeps its own size.
        /// </summary>
        static Piece Shape(ZNetScene scene, string name, Vector3 size)
        {
            var go = Content.Prefab(scene, name, typeof(Piece), typeof(WearNTear));
            if (go.GetComponent<Piece>().m_usage == 0) go.GetComponent<Piece>().m_usage = Piece.UsageTagFlags.Misc;
            if (!go.GetComponent<BoxCollider>()) go.AddComponent<BoxCollider>().size = size;
            if (!go.GetComponent<MeshRenderer>()) go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece"));
            return go.GetComponent<Piece>();
        }

        // One Dvergr wall from the town tileset: a wooden piece a little over 2 m.
        static void Dvergr(ObjectDB db, ZNetScene scene)
        {
            Content.Item(db, scene, "YggdrasilWood");
            // A wall that already has a MeshFilter keeps its own mesh, and nothing below runs.
            var wall = Content.Prefab(scene, "dvergrtown_wood_wall02", typeof(WearNTear));
            if (wall.GetComponent<MeshFilter>()) return;
            // The mesh bounds are 2.6 m wide and tall, centred 1.3 m up, so the wall stands on its
            // base. The Dvergr test expects the piece scaled so its width becomes 2 m: 2 / 2.6 ≈
            // 0.769.
            wall.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, 1.3f, 0f), new Vector3(2.6f, 2.6f, 0.4f)) };
            wall.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece"));
        }

        /// <summary>
        /// Adds the piece to the hammer's table at most once, so calling Register again does not
        /// list it twice.
        /// </summary>
        static void OnHammer(ObjectDB db, ZNetScene scene, Piece piece)
        {
            var table = Table(Content.Item(db, scene, "Hammer", ItemDrop.ItemData.ItemType.Tool, 1));
            if (!table.m_pieces.Contains(piece.gameObject)) table.m_pieces.Add(piece.gameObject);
        }

        /// <summary>
        /// Returns the tool's existing build table or, on first call, adds a PieceTable component
        /// and stores it in the shared item data; later calls get that same table.
        /// </summary>
        internal static PieceTable Table(ItemDrop tool)
        {
            return tool.m_itemData.m_shared.m_buildPieces ??= tool.gameObject.AddComponent<PieceTable>();
        }

        /// <summary>
        /// Creates a status effect of type T named as given, unless ObjectDB already holds a
        /// non-null effect with that name, so duplicates are not added.
        /// </summary>
        static void Effect<T>(ObjectDB db, string name) where T : StatusEffect
        {
            if (db.m_StatusEffects.Exists(e => e != null && e.name == name)) return;
            var se = ScriptableObject.CreateInstance<T>();
            se.name = name;
            db.m_StatusEffects.Add(se);
        }
    }

    /// <summary>Tests of the modules that Plugin.Awake registers 1st to 21st (HaulingSkill to TabTarget).</summary>
    public class Modules01To21Tests
    {
        // ---- helpers: options and the player's state put back after a test ----

        static void With(string module, string key, object value, Action body)
        {
            // Sets one option for the length of body and puts the old boxed value back in finally,
            // even when an assertion inside throws. Nested calls undo in reverse order.
            var o = Options.Find(module, key);
            var old = o.Boxed;
            o.Boxed = value;
            try { body(); } finally { o.Boxed = old; }
        }

        /// <summary>
        /// Snapshots the player's position, rotation, inventory items, custom data and the selected
        /// category of every build table, empties the inventory so the body starts with nothing
        /// carried, and restores it all afterwards.
        /// </summary>
        static void Kept(Player p, Action body)
        {
            var pos = p.transform.position;
            var rot = p.transform.rotation;
            var inv = p.GetInventory();
            var items = inv.GetAllItems().ToList();
            var data = new Dictionary<string, string>(p.m_customData);
            // Reads the private m_selectedCategory of each build table held by any item. Distinct
            // is needed because ToDictionary throws on a duplicate key, and several tools can
            // share one table.
            var tabs = ObjectDB.instance.m_items.Where(i => i != null).Select(i => i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces).Where(t => t != null)
                .Distinct().ToDictionary(t => t, t => Traverse.Create(t).Field<Piece.PieceCategory>("m_selectedCategory").Value);
            // Only the item list was copied above, so the removed items are still held in items
            // and are re-added at their old grid slots below.
            inv.RemoveAll();
            try { body(); }
            finally
            {
                foreach (var kv in tabs) Traverse.Create(kv.Key).Field("m_selectedCategory").SetValue(kv.Value);
                // Clears any walking or running a test left on, so the next test does not start
                // moving.
                p.SetMoveDir(Vector3.zero);
                p.SetRun(false);
                inv.RemoveAll();
                foreach (var it in items) inv.AddItem(it, it.m_stack, it.m_gridPos.x, it.m_gridPos.y, true);
                p.m_customData.Clear();
                foreach (var kv in data) p.m_customData[kv.Key] = kv.Value;
                p.transform.position = pos;
                p.transform.rotation = rot;
                // Two frames let the restored position and inventory settle before the next test
                // reads them.
                Boot.Frames(2);
            }
        }

        /// <summary>
        /// Returns only the HUD messages added while body ran, by skipping the entries that were
        /// already in MessageHud.Shown before it.
        /// </summary>
        static List<string> Shown(Action body)
        {
            var shown = MessageHud.instance.Shown;
            int before = shown.Count;
            body();
            return shown.Skip(before).Select(m => m.text).ToList();
        }

        /// <summary>
        /// Counts by the shared display name of the item, not by the prefab name, because that is
        /// what Inventory.CountItems matches.
        /// </summary>
        static int Count(Player p, string prefab) =>
            p.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        /// <summary>
        /// Fails the test at once if the inventory refuses the items, instead of letting a later
        /// count fail with a less clear reason.
        /// </summary>
        static void Give(Player p, string prefab, int amount) =>
            Assert.True(p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount));

        // ---- HaulingSkill ----

        [Fact]
        public void HaulingTrainsUnderHeavyLoadAndRaisesCarryWeight()
        {
            var p = Boot.World();
            var skills = p.GetSkills();
            // The level is saved and the skill reset to zero, so the first assertion can see any
            // gain. The finally block brings the level back by the difference.
            float level = p.GetSkillLevel(HaulingSkillModule.Hauling);
            skills.CheatResetSkill("hauling");
            try
            {
                Kept(p, () =>
                {
                    float max = p.GetMaxCarryWeight();
                    while (p.GetInventory().GetTotalWeight() < max * 0.7f) Give(p, "Stone", 50);
                    p.SetMoveDir(Vector3.forward);
                    p.SetRun(true);
                    // 400 frames of running forward under load must both raise Hauling above zero
                    // and push the carry limit above its starting value.
                    Boot.Frames(400);
                    Assert.True(p.GetSkillLevel(HaulingSkillModule.Hauling) > 0f);
                    Assert.True(p.GetMaxCarryWeight() > max);
                });
            }
            finally { skills.CheatRaiseSkill("hauling", level - p.GetSkillLevel(HaulingSkillModule.Hauling), false); }
        }
    
        // ---- SwimTweaks ----

        static (float used, float moved) Swim(Player p, Vector3 at)
        {
            // Swims forward for 60 frames from a given point and returns the stamina spent, worked
            // out as max minus current, and the straight-line distance covered. Adding 1000
            // stamina first lets each run start from a full bar, so runs can be compared.
            p.transform.position = at;
            p.AddStamina(1000f);
            p.SetMoveDir(Vector3.forward);
            Boot.Frames(60);
            p.SetMoveDir(Vector3.zero);
            return (p.GetMaxStamina() - p.GetStamina(), Vector3.Distance(at, p.transform.position));
        }

        [Fact]
        public void SwimOptionsDiveKeysAndFloatingLoot()
        {
            var p = Boot.World();
            float ground = ZoneSystem.instance.GetGroundHeight(Vector3.zero);
            var water = new GameObject("TestSea");
            // The water volume is a 400 × 1 × 400 box 30 m above the ground at the origin, and the
            // swim point is 4 m lower.
            water.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
            water.AddComponent<WaterVolume>();
            water.transform.position = new Vector3(0f, ground + 30f, 0f);
            var at = new Vector3(0f, ground + 26f, 0f);
            ItemDrop drop = null;
            try
            {
                Kept(p, () =>
                {
                    var vanilla = Swim(p, at);
                    Assert.True(p.IsSwimming());
                    Assert.True(vanilla.used > 0f);
                    (float used, float moved) tuned = default;
                    With("SwimTweaks", "StaminaDrainMult", 0.5f, () =>
                        With("SwimTweaks", "SwimSpeedMult", 2f, () => tuned = Swim(p, at)));
                    Assert.True(tuned.used < vanilla.used * 0.6f);
                    Assert.True(tuned.moved > vanilla.moved * 1.5f);

                    // Holding LeftControl for 60 frames must put the player under water, and
                    // holding Space must bring them back up. Each key is released in finally so a
                    // failed assertion leaves no key held.
                    Input.SetKey(KeyCode.LeftControl, true);
                    try { Boot.Frames(60); } finally { Input.SetKey(KeyCode.LeftControl, false); }
                    Assert.True(SwimTweaksModule.Submerged(p));
                    Input.SetKey(KeyCode.Space, true);
                    try { Boot.Frames(60); } finally { Input.SetKey(KeyCode.Space, false); }
                    Assert.False(SwimTweaksModule.Submerged(p));

                    var stone = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData;
                    // A stone dropped 20 m to one side, over the box, must get a Floating
                    // component.
                    drop = ItemDrop.DropItem(stone, 1, at + Vector3.right * 20f, Quaternion.identity);
                    Assert.NotNull(drop.GetComponent<Floating>());
                });
            }
            finally
            {
                UnityEngine.Object.Destroy(water);
                if (drop) UnityEngine.Object.Destroy(drop.gameObject);
                // Destroy only takes effect at the end of the frame, so one frame runs before the
                // next test.
                Boot.Frames(1);
            }
        }
    
        // ---- SkipIntro ----

        [Fact]
        public void StartSkipsLogosAndNewCharacterIntro()
        {
            // Both checks read results of the start-up Boot.World runs: a log line, and the
            // private _showLogos flag on SceneLoader.
            Boot.World();
            Assert.Contains(Boot.Log, l => l.Contains("Skipping startup logos"));
            var loader = UnityEngine.Object.FindObjectOfType<SceneLoader>();
            Assert.False(Traverse.Create(loader).Field<bool>("_showLogos").Value);

            // The GameObject is inactive before Game is added, so Unity runs neither Awake nor
            // Start. The test then calls the private Start itself, with the intro flag set and the
            // skip option on.
            var go = new GameObject("IntroGame");
            go.SetActive(false);
            var game = go.AddComponent<Game>();
            try
            {
                Traverse.Create(game).Field("m_inIntro").SetValue(true);
                With("SkipIntro", "SkipNewCharacterIntro", true, () => AccessTools.Method(typeof(Game), "Start").Invoke(game, null));
                Assert.False(game.InIntro(true));
            }
            finally { UnityEngine.Object.Destroy(go); }
        }

        // ---- Resting ----

        [Fact]
        public void RestedComesFasterAndLastsLonger()
        {
            var p = Boot.World();
            var seman = p.GetSEMan();
            // Status effects are added and looked up by the stable hash of their names, matching
            // the names given in Effect.
            int cozy = "Cozy".GetStableHashCode(), rested = "Rested".GetStableHashCode();
            try
            {
                With("Resting", "RestedDurationMult", 1.5f, () =>
                {
                    var se = (SE_Cozy)seman.AddStatusEffect(cozy);
                    // The delay is expected to be half that of a fresh SE_Cozy, even though only
                    // the duration option is changed here.
                    Assert.Equal(ScriptableObject.CreateInstance<SE_Cozy>().m_delay * 0.5f, se.m_delay);
                    // Waits the delay in fixed steps plus 30 spare frames. With a 10 s delay and a
                    // 0.02 s step that is 500 + 30 = 530 frames.
                    Boot.Frames((int)(se.m_delay / Time.fixedDeltaTime) + 30);
                    var buff = seman.GetStatusEffect(rested);
                    Assert.NotNull(buff);
                    // Rested must have been granted with its base time to live times the 1.5
                    // option.
                    Assert.Equal(((SE_Rested)buff).m_baseTTL * 1.5f, buff.m_ttl);
                });
            }
            finally
            {
                // Both effects are removed whether or not the assertions passed, so later tests do
                // not start rested.
                seman.RemoveStatusEffect(cozy);
                seman.RemoveStatusEffect(rested);
            }
        }
    
        // ---- LootFilter ----

        static ItemDrop DropNear(Player p, string prefab, int amount)
        {
            // Drops the items 1 m above the player and puts them on the "item" layer, so that
            // automatic pickup can see them.
            var data = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData;
            var drop = ItemDrop.DropItem(data, amount, p.transform.position + Vector3.up, Quaternion.identity);
            drop.gameObject.layer = LayerMask.NameToLayer("item");
            return drop;
        }

        static void ClickInPicker(string picker, string item)
        {
            // F9 opens the item pickers. The one named HF_ItemPicker_<picker> is found with
            // Single, which throws if none or more than one is open. The click toggles the item in
            // that list, so two clicks undo each other.
            Boot.Press(KeyCode.F9);
            var win = UnityEngine.Object.FindObjectsOfType<Ixrilio.UI.ItemPicker>().Single(i => i.name == "HF_ItemPicker_" + picker);
            win.GetComponentsInChildren<Transform>().First(t => t.name == "Item_" + item)
                .GetComponentInChildren<UnityEngine.UI.Button>().onClick.Invoke();
            win.Close();
        }

        [Fact]
        public void LootFilterSkipsBlacklistedItemsAndNeverOverloads()
        {
            var p = Boot.World();
            var inv = p.GetInventory();
            var drops = new List<ItemDrop>();
            string stone = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            Kept(p, () =>
            {
                // After the first click the dropped stones must stay on the ground, which is why
                // the drop tests true, and none may enter the inventory. After the second click
                // they must be picked up: the destroyed drop tests false and three stones are
                // counted.
                ClickInPicker("LootFilter", "Stone");
                drops.Add(DropNear(p, "Stone", 3));
                Boot.Frames(3);
                Assert.True(drops[0]);
                Assert.Equal(0, inv.CountItems(stone));
                ClickInPicker("LootFilter", "Stone");
                Boot.Frames(3);
                Assert.False(drops[0]);
                Assert.Equal(3, inv.CountItems(stone));

                float max = p.GetMaxCarryWeight();
                while (inv.GetTotalWeight() < max - 100f) Give(p, "Stone", 50);
                float each = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData.m_shared.m_weight;
                Give(p, "Stone", (int)((max - inv.GetTotalWeight()) / each) - 1);
                drops.Add(DropNear(p, "Stone", 10));
                Boot.Frames(3);
                Assert.True(drops[1]);
                Assert.True(inv.GetTotalWeight() <= max);
            });
            // Drops that were picked up test false and are skipped; any left on the ground are
            // destroyed.
            foreach (var d in drops) if (d) UnityEngine.Object.Destroy(d.gameObject);
        }
    
        // ---- AxeCombo ----

        [Fact]
        public void AxeComboContinuesOnTreesAndFinisherScalesTreeDamage()
        {
            var p = Boot.World();
            // The item data is a clone, so equipping and unequipping it does not change the
            // prefab's own item.
            var axe = ObjectDB.instance.GetItemPrefab("AxeBronze").GetComponent<ItemDrop>().m_itemData.Clone();
            var attack = axe.m_shared.m_attack;
            var tree = new GameObject("Beech1").AddComponent<TreeBase>();
            try
            {
                p.EquipItem(axe);
                int swings = 0;
                // Swings until the private chain index (the field name is spelled as in the game)
                // reaches the last link. Each swing must start, and the count may not pass the
                // number of links, so a chain that never advances fails instead of looping
                // forever. With three links the loop waits for index 2.
                while (Traverse.Create(attack).Field<int>("m_currentAttackCainLevel").Value != attack.m_attackChainLevels - 1)
                    Assert.True(p.StartAttack(null, false) && ++swings <= attack.m_attackChainLevels);
                // Trees must not be among the targets that reset the chain, so hitting a tree
                // keeps the combo going.
                Assert.Equal((DestructibleType)0, attack.m_resetChainIfHit & DestructibleType.Tree);
                var hit = new HitData { m_skill = Skills.SkillType.Axes, m_attacker = p.GetZDOID() };
                // The hit carries the last-link bonus: 40 × 2 = 80 slash. With the option at 1.5
                // the tree is expected to leave 60, which is 40 × 1.5, so the module's factor
                // stands in place of the chain's 2.
                hit.m_damage.m_slash = 40f * attack.m_lastChainDamageMultiplier;
                With("AxeCombo", "TreeFinisherDamageMult", 1.5f, () => tree.Damage(hit));
                Assert.Equal(60f, hit.m_damage.m_slash, 3);
            }
            finally
            {
                p.UnequipItem(axe, false);
                UnityEngine.Object.Destroy(tree.gameObject);
            }
        }
    
        // ---- Teleport ----

        static void MapClick()
        {
            // Holds LeftControl while calling the private left-click handler of the minimap, and
            // always releases the key afterwards.
            Input.SetKey(KeyCode.LeftControl, true);
            try { AccessTools.Method(typeof(Minimap), "OnMapLeftClick").Invoke(Minimap.instance, null); }
            finally { Input.SetKey(KeyCode.LeftControl, false); }
        }

        [Fact]
        public void PortalTripsEndOnceLoadedAndMapTravelIsPaidAndCooledDown()
        {
            var p = Boot.World();
            Kept(p, () =>
            {
                var far = p.transform.position + new Vector3(500f, 0f, 500f);
                // A far teleport must finish within five frames and land exactly on the target,
                // with no leftover teleporting state.
                Assert.True(p.TeleportTo(far, Quaternion.identity, true));
                Boot.Frames(5);
                Assert.False(p.IsTeleporting());
                Assert.Equal(far, p.transform.position);

                With("Teleport", "MapClickTeleport", true, () =>
                {
                    // Map travel is expected to cost two Surtling cores and 50 coins per trip: 4 →
                    // 2 and 100 → 50. In this world the click lands the player at (0, 2, 0).
                    Give(p, "SurtlingCore", 4);
                    Give(p, "Coins", 100);
                    p.transform.position = new Vector3(30f, 0f, 30f);
                    var msgs = Shown(() =>
                    {
                        MapClick();
                        Assert.True(p.IsTeleporting());
                        Assert.Equal(2, Count(p, "SurtlingCore"));
                        Assert.Equal(50, Count(p, "Coins"));
                        Boot.Frames(5);
                        Assert.Equal(new Vector3(0f, 2f, 0f), p.transform.position);
                        // With this custom-data key removed, a second click must still start no
                        // trip and spend no cores. A "Map travel ready in" message must appear,
                        // and none saying "no answer" during the 240 frames that follow.
                        p.m_customData.Remove("ixrilio_mapteleport_next");
                        MapClick();
                        Assert.False(p.IsTeleporting());
                        Assert.Equal(2, Count(p, "SurtlingCore"));
                        Boot.Frames(240);
                    });
                    Assert.Contains(msgs, m => m.StartsWith("Map travel ready in"));
                    Assert.DoesNotContain(msgs, m => m.Contains("no answer"));
                });
            });
        }
    
        // ---- Planting ----

        static void Later(double seconds, int frames)
        {
            // Moves network time forward by the given seconds and then runs frames so that growth
            // checks see the jump.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + seconds);
            Boot.Frames(frames);
        }

        [Fact]
        public void CropsGrowOutsideTheirBiomeSlower()
        {
            var p = Boot.World();
            var prefab = ZNetScene.instance.GetPrefab("sapling_carrot").GetComponent<Plant>();
            var at = p.transform.position + Vector3.forward * 3f;
            // The spot in front of the player must share no biome bit with the sapling's
            // BlackForest, or the slower off-biome growth would not apply.
            Assert.Equal(0, (int)(Heightmap.FindBiome(at) & prefab.m_biome));
            var plant = UnityEngine.Object.Instantiate(prefab.gameObject, at, Quaternion.identity).GetComponent<Plant>();
            double waited = 0;
            try
            {
                // Off-biome growth is expected to double the time: 100 → 200 s. With the 1.5
                // option it becomes 300 s.
                Assert.Equal(prefab.m_growTime * 2f, plant.GetGrowTime());
                With("Planting", "GrowTimeMult", 1.5f, () => Assert.Equal(prefab.m_growTime * 3f, plant.GetGrowTime()));
                // With the option back at its default, 150 s of 200 leaves the plant growing and
                // healthy. A further 100 s brings the total to 250 s, so it must be replaced by a
                // carrot pickable at the same spot.
                Later(waited = prefab.m_growTime * 1.5f, 660);
                Assert.True(plant);
                Assert.Contains("healthy", plant.GetHoverText());
                Later(prefab.m_growTime, 660);
                waited += prefab.m_growTime;
                Assert.False(plant);
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<ZNetView>(), v => v.name.StartsWith("Pickable_Carrot") && Vector3.Distance(v.transform.position, at) < 0.1f);
            }
            finally
            {
                // Network time is wound back by everything waited, so later tests see the clock
                // where it was.
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() - waited);
                if (plant) ZNetScene.instance.Destroy(plant.gameObject);
                // Removes every carrot pickable, including the one grown here.
                foreach (var v in UnityEngine.Object.FindObjectsOfType<ZNetView>())
                    if (v.name.StartsWith("Pickable_Carrot")) ZNetScene.instance.Destroy(v.gameObject);
            }
        }
    
        // ---- Exploration ----

        static bool Explored(Vector3 at) => (bool)AccessTools.Method(typeof(Minimap), "IsExplored").Invoke(Minimap.instance, new object[] { at });

        [Fact]
        public void MapRevealsWiderOnFootAndAtSea()
        {
            var p = Boot.World();
            // The ship is only a holder for its private player list. Adding the player to that
            // list makes them count as on board for the sea check.
            var ship = new GameObject("Karve").AddComponent<Ship>();
            try
            {
                Kept(p, () =>
                {
                    var foot = new Vector3(-4000f, 0f, 3000f);
                    p.transform.position = foot;
                    Boot.Frames(5);
                    // On foot a point 90 m away must be revealed and one 150 m away must not.
                    // Doubling the foot radius must reveal the 150 m point.
                    Assert.True(Explored(foot + Vector3.right * 90f));
                    Assert.False(Explored(foot + Vector3.right * 150f));
                    With("Exploration", "FootRevealMult", 2f, () => Boot.Frames(5));
                    Assert.True(Explored(foot + Vector3.right * 150f));

                    var sea = new Vector3(-4000f, 0f, -3000f);
                    Traverse.Create(ship).Field<List<Player>>("m_players").Value.Add(p);
                    p.transform.position = sea;
                    Boot.Frames(5);
                    // At sea the reveal must reach 140 m but not 180 m.
                    Assert.True(Explored(sea + Vector3.right * 140f));
                    Assert.False(Explored(sea + Vector3.right * 180f));
                });
            }
            finally { UnityEngine.Object.Destroy(ship.gameObject); }
        }
    
        // ---- Hearth ----

        [Fact]
        public void HearthKeyChannelsHomeWithTamesThenCoolsDown()
        {
            var p = Boot.World();
            var profile = Game.instance.GetPlayerProfile();
            // The profile's custom spawn point is saved, so the finally block can put it back or
            // clear it.
            bool hadBed = profile.HaveCustomSpawnPoint();
            var oldBed = profile.GetCustomSpawnPoint();
            var bed = p.transform.position + new Vector3(200f, 0f, -150f);
            var wolf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), p.transform.position + Vector3.right * 3f, Quaternion.identity)
                .GetComponent<Character>();
            try
            {
                Kept(p, () =>
                {
                    wolf.SetTamed(true);
                    profile.SetCustomSpawnPoint(bed);
                    var msgs = Shown(() =>
                    {
                        // With a 2 s cast, pressing H must start casting, and 130 frames are run
                        // for the cast to finish.
                        With("Hearth", "CastSeconds", 2f, () =>
                        {
                            Boot.Press(KeyCode.H);
                            Assert.True(HearthModule.Casting);
                            Boot.Frames(130);
                        });
                        Boot.Frames(5);
                        Assert.False(p.IsTeleporting());
                        // The player must end within 1 m of the bed, the tamed wolf within 4 m of
                        // it, and a cooldown must be running. A second press must then start no
                        // cast and show the cooldown message instead.
                        Assert.True(Vector3.Distance(bed, p.transform.position) < 1f);
                        Assert.True(Vector3.Distance(bed, wolf.transform.position) < 4f);
                        Assert.True(HearthModule.CooldownLeft > 0f);
                        Boot.Press(KeyCode.H);
                        Assert.False(HearthModule.Casting);
                    });
                    Assert.Contains(msgs, m => m.StartsWith("Hearth is on cooldown"));
                });
            }
            finally
            {
                if (hadBed) profile.SetCustomSpawnPoint(oldBed); else profile.ClearCustomSpawnPoint();
                if (wolf) ZNetScene.instance.Destroy(wolf.gameObject);
            }
        }
    
        // ---- Quartermaster ----

        static GameObject Spawn(string prefab, Vector3 at) =>
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

        /// <summary>
        /// Makes the piece known, refreshes the available list through the private
        /// UpdateAvailablePiecesList, and selects the piece in its category grid. The list index
        /// becomes a column and row: with a grid width of 10, index 23 is column 3, row 2.
        /// </summary>
        static void Select(Player p, Piece piece)
        {
            p.AddKnownPiece(piece);
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList").Invoke(p, null);
            p.SetBuildCategory(piece.m_category);
            int i = p.GetBuildPieces().IndexOf(piece);
            p.SetSelectedPiece(new Vector2Int(i % PieceTable.GridWidth, i / PieceTable.GridWidth));
        }

        [Fact]
        public void QuartermasterCraftsBuildsAndFuelsFromChestsButNeverPullsListedItems()
        {
            var p = Boot.World();
            // The chest is owned by the player and holds 20 wood; the other amounts below are
            // traced from that stock.
            var chest = Spawn("piece_chest_wood", p.transform.position + new Vector3(2f, 0f, -2f));
            var fire = Spawn("fire_pit", p.transform.position + new Vector3(-3f, 0f, 0f)).GetComponent<Fireplace>();
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.Clone();
            var pole = ZNetScene.instance.GetPrefab("wood_pole").GetComponent<Piece>();
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = ObjectDB.instance.GetItemPrefab("Club").GetComponent<ItemDrop>();
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 3 } };
            var stock = chest.GetComponent<Container>().GetInventory();
            string wood = recipe.m_resources[0].m_resItem.m_itemData.m_shared.m_name;
            Piece placed = null;
            try
            {
                chest.GetComponent<Piece>().SetCreator(p.GetPlayerID());
                stock.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
                Kept(p, () =>
                {
                    // The console command must report exactly one line that counts one usable
                    // container.
                    Assert.Contains("1 usable", Boot.Command("hf_qm").Single());

                    // Crafting goes through InventoryGui's private recipe field and DoCrafting.
                    // The club's three wood must come from the chest: 20 → 17.
                    Traverse.Create(InventoryGui.instance).Field("m_craftRecipe").SetValue(recipe);
                    AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(InventoryGui.instance, new object[] { p });
                    Assert.Equal(1, Count(p, "Club"));
                    Assert.Equal(17, stock.CountItems(wood));

                    var fuel = fire.GetComponent<ZNetView>().GetZDO();
                    // With InfiniteFuel off, an empty fire pit the player interacts with must take
                    // one wood from the chest: 17 → 16.
                    With("InfiniteFuel", "Fires", false, () =>
                    {
                        fuel.Set(ZDOVars.s_fuel, 0f);
                        fire.Interact(p, false, false);
                    });
                    Assert.Equal(1f, fuel.GetFloat(ZDOVars.s_fuel));
                    Assert.Equal(16, stock.CountItems(wood));

                    p.EquipItem(hammer);
                    Select(p, pole);
                    // The player is pitched 40° and a frame runs, so the next TryPlacePiece sees
                    // the new aim. The Single call finds the placed pole among instances that hold
                    // network data.
                    p.transform.rotation = Quaternion.Euler(40f, 0f, 0f);
                    Boot.Frames(1);
                    Assert.True(p.TryPlacePiece(pole));
                    placed = UnityEngine.Object.FindObjectsOfType<Piece>().Single(x => x.name.StartsWith("wood_pole") && x.GetComponent<ZNetView>().GetZDO() != null);
                    Assert.Equal(14, stock.CountItems(wood));

                    // After Wood is put on the never-pull list, the fire must stay empty, the pole
                    // cannot be placed, and the chest keeps its 14. The second click in finally
                    // takes Wood off the list again.
                    ClickNeverPull("Wood");
                    try
                    {
                        With("InfiniteFuel", "Fires", false, () =>
                        {
                            fuel.Set(ZDOVars.s_fuel, 0f);
                            fire.Interact(p, false, false);
                        });
                        Assert.Equal(0f, fuel.GetFloat(ZDOVars.s_fuel));
                        Assert.False(p.TryPlacePiece(pole));
                        Assert.Equal(14, stock.CountItems(wood));
                    }
                    finally { ClickNeverPull("Wood"); }
                });
            }
            finally
            {
                p.UnequipItem(hammer, false);
                // Clears the craft recipe that was put into InventoryGui, so the crafting panel
                // does not keep it.
                Traverse.Create(InventoryGui.instance).Field("m_craftRecipe").SetValue(null);
                foreach (var go in new[] { chest, fire.gameObject, placed ? placed.gameObject : null })
                    if (go) ZNetScene.instance.Destroy(go);
            }
        }

        /// <summary>
        /// Opens the Quartermaster's list and toggles one item in it through its picker button,
        /// then closes the window.
        /// </summary>
        static void ClickNeverPull(string item)
        {
            QuartermasterModule.OpenList();
            var win = UnityEngine.Object.FindObjectsOfType<Ixrilio.UI.ItemPicker>().Single(i => i.name == "HF_ItemPicker_Quartermaster");
            win.GetComponentsInChildren<Transform>().First(t => t.name == "Item_" + item)
                .GetComponentInChildren<UnityEngine.UI.Button>().onClick.Invoke();
            win.Close();
        }
    
        // ---- DeathPenalty ----

        [Fact]
        public void DeathKeepsSkillsAndGearWhenSet()
        {
            var p = Boot.World();
            var skills = p.GetSkills();
            float run = p.GetSkillLevel(Skills.SkillType.Run);
            try
            {
                Kept(p, () =>
                {
                    // The run skill is raised by 20 and five stones are given before the death, so
                    // both can be checked after it with the two keep options on.
                    skills.CheatRaiseSkill("Run", 20f, false);
                    Give(p, "Stone", 5);
                    With("DeathPenalty", "KeepItemsOnDeath", true, () => With("DeathPenalty", "NoSkillLossOnDeath", true, () =>
                    {
                        p.SetHealth(0f);
                        Boot.Frames(2);
                    }));
                    Assert.True(p.IsDead());
                    Assert.Equal(run + 20f, p.GetSkillLevel(Skills.SkillType.Run));
                    Assert.Equal(5, Count(p, "Stone"));
                    // Keeping items must also mean no tombstone container is created.
                    Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Container>(), c => c.name == "Player_tombstone");
                });
            }
            finally
            {
                // Clears the private death flags and refills health, so the same player can be
                // used by the next test.
                Traverse.Create(p).Field("m_dead").SetValue(false);
                Traverse.Create(p).Field("m_deathHandled").SetValue(false);
                p.SetHealth(p.GetMaxHealth());
                skills.CheatRaiseSkill("Run", run - p.GetSkillLevel(Skills.SkillType.Run), false);
            }
        }
    
        // ---- TraderStalls ----

        static GameObject Build(Player p, string prefab)
        {
            // Selects and places one piece and returns the new instance, or null when
            // TryPlacePiece refuses. The instance is the Piece that was not present before, whose
            // name starts with the prefab name and whose ZNetView holds a ZDO; Single throws if
            // there is more than one.
            var piece = ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>();
            var before = UnityEngine.Object.FindObjectsOfType<Piece>().ToList();
            Select(p, piece);
            p.transform.rotation = Quaternion.Euler(40f, 0f, 0f);
            Boot.Frames(1);
            if (!p.TryPlacePiece(piece)) return null;
            return UnityEngine.Object.FindObjectsOfType<Piece>()
                .Single(x => !before.Contains(x) && x.name.StartsWith(prefab) && x.GetComponent<ZNetView>().GetZDO() != null).gameObject;
        }

        [Fact]
        public void MetTraderIsBuiltAtHomeAndOpensItsStore()
        {
            var p = Boot.World();
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.Clone();
            // The camp is inactive and holds a Haldor Trader. It is added to the zone locations as
            // a soft reference, so a location carrying that trader can be found.
            var camp = new GameObject("Vendor_BlackForest");
            camp.SetActive(false);
            new GameObject("Haldor").AddComponent<Trader>().transform.SetParent(camp.transform, false);
            var location = new ZoneSystem.ZoneLocation { m_name = camp.name, m_prefabName = camp.name, m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(camp) };
            ZoneSystem.instance.m_locations.Add(location);
            // A StoreGui with an inactive root panel, so StoreGui.IsVisible can show whether the
            // trader's store opened.
            var store = new GameObject("_StoreGui");
            var panel = new GameObject("Panel");
            panel.transform.SetParent(store.transform, false);
            panel.SetActive(false);
            store.AddComponent<StoreGui>().m_rootPanel = panel;
            GameObject haldor = null, stall = null;
            var bench = Spawn("piece_workbench", p.transform.position + Vector3.back * 3f);
            try
            {
                Kept(p, () =>
                {
                    Give(p, "FineWood", 10);
                    Give(p, "Coins", 500);
                    p.EquipItem(hammer);
                    // Before Haldor has been met, the stall cannot be built and the HUD must say
                    // why.
                    var msgs = Shown(() => Assert.Null(Build(p, "HF_Stall_Haldor")));
                    Assert.Contains("Find Haldor in the world first", msgs);

                    // Haldor is spawned 10 m ahead and 150 frames are run, after which the meeting
                    // must be recorded in the player's custom data.
                    haldor = Spawn("Haldor", p.transform.position + Vector3.forward * 10f);
                    Boot.Frames(150);
                    Assert.True(p.m_customData.ContainsKey("HF_MetTrader_Haldor"));
                    stall = Build(p, "HF_Stall_Haldor");
                    Assert.NotNull(stall);
                    // Building the stall must spend all 500 coins. The hammer is then put away, so
                    // interacting with the stall's trader opens the store.
                    Assert.Equal(0, Count(p, "Coins"));
                    p.UnequipItem(hammer, false);
                    Boot.Frames(2);
                    var trader = stall.GetComponentInChildren<Trader>();
                    Assert.True(trader.Interact(p, false, false));
                    Assert.True(StoreGui.IsVisible());
                });
            }
            finally
            {
                p.UnequipItem(hammer, false);
                // The zone location added above is removed, so later world lookups do not see it.
                ZoneSystem.instance.m_locations.Remove(location);
                foreach (var go in new[] { haldor, stall, bench }) if (go) ZNetScene.instance.Destroy(go);
                UnityEngine.Object.Destroy(store);
                UnityEngine.Object.Destroy(camp);
            }
        }
    
        // ---- ThinMarble, DvergrBuild ----

        [Fact]
        public void ThinMarbleStandsBesideBlackMarbleAndIsPlaced()
        {
            var p = Boot.World();
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.Clone();
            var table = hammer.m_shared.m_buildPieces;
            var floor = ZNetScene.instance.GetPrefab("blackmarble_floor").GetComponent<Piece>();
            var thin = ZNetScene.instance.GetPrefab("HF_blackmarble_thin_floor_2x2").GetComponent<Piece>();
            // Exactly six thin pieces must be on the hammer, and the first must follow the black
            // marble floor directly.
            Assert.Equal(6, table.m_pieces.Count(g => g && g.name.StartsWith("HF_blackmarble_thin_")));
            Assert.Equal(table.m_pieces.IndexOf(floor.gameObject) + 1, table.m_pieces.FindIndex(g => g && g.name.StartsWith("HF_blackmarble_thin_")));
            Assert.Equal(floor.m_category, thin.m_category);
            Assert.Equal(WearNTear.MaterialType.Marble, thin.GetComponent<WearNTear>().m_materialType);
            var cost = thin.m_resources.Single();
            Assert.Equal("BlackMarble", cost.m_resItem.name);
            // One black marble requirement between one and five. The player is given exactly that
            // amount, and it must all be spent when the piece is built next to the stonecutter.
            Assert.InRange(cost.m_amount, 1, 5);
            var cutter = Spawn("piece_stonecutter", p.transform.position + Vector3.back * 3f);
            GameObject made = null;
            try
            {
                Kept(p, () =>
                {
                    Give(p, "BlackMarble", cost.m_amount);
                    p.EquipItem(hammer);
                    made = Build(p, thin.name);
                    Assert.NotNull(made);
                    Assert.Equal(0, Count(p, "BlackMarble"));
                });
            }
            finally
            {
                p.UnequipItem(hammer, false);
                foreach (var go in new[] { cutter, made }) if (go) ZNetScene.instance.Destroy(go);
            }
        }

        [Fact]
        public void DvergrPiecesFillTheirHammerTabAndArePlaced()
        {
            var p = Boot.World();
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.Clone();
            var table = hammer.m_shared.m_buildPieces;
            var wall = ZNetScene.instance.GetPrefab("HF_Dv_dvergrtown_wood_wall02").GetComponent<Piece>();
            Assert.Contains(wall.gameObject, table.m_pieces);
            // The wall's category must be shown under the "Dvergr" label on the hammer.
            Assert.Equal("Dvergr", table.m_categoryLabels[table.m_categories.IndexOf(wall.m_category)]);
            // The wall is 2.6 m wide, so scaling it to 2 m gives 2 / 2.6 on x.
            Assert.Equal(2f / 2.6f, wall.transform.localScale.x, 3);
            var bench = Spawn("piece_workbench", p.transform.position + Vector3.back * 3f);
            GameObject made = null;
            try
            {
                Kept(p, () =>
                {
                    p.EquipItem(hammer);
                    Select(p, wall);
                    // Builds the usage-based menu for the hammer, finds the tab named "Dvergr"
                    // among the first 64 tag indexes, and lists that tab's pieces through its
                    // private m_availableTags; the wall must be among them. First throws if no tab
                    // has that name.
                    var menu = new ByUsagePieceList();
                    menu.UpdateAvailableTags(table);
                    int tab = Enumerable.Range(0, 64).First(i => menu.GetTagDisplayName(i) == "Dvergr");
                    var listed = new List<Piece>();
                    menu.GetAvailablePiecesWithTag(table, Traverse.Create(menu).Field<List<int>>("m_availableTags").Value[tab], listed);
                    Assert.Contains(wall, listed);

                    var cost = wall.m_resources.Single();
                    Assert.Equal("YggdrasilWood", cost.m_resItem.name);
                    // Exactly the Yggdrasil wood cost is given, and building must use all of it.
                    Give(p, "YggdrasilWood", cost.m_amount);
                    made = Build(p, wall.name);
                    Assert.NotNull(made);
                    Assert.Equal(0, Count(p, "YggdrasilWood"));
                });
            }
            finally
            {
                p.UnequipItem(hammer, false);
                foreach (var go in new[] { bench, made }) if (go) ZNetScene.instance.Destroy(go);
            }
        }
    
        // ---- GreenhandBushes ----

        [Fact]
        public void BushesArePlantedAnywhereAndRefundedWhenRemoved()
        {
            var p = Boot.World();
            var cultivator = ObjectDB.instance.GetItemPrefab("Cultivator").GetComponent<ItemDrop>().m_itemData.Clone();
            var bush = ZNetScene.instance.GetPrefab("HF_Plant_Raspberry").GetComponent<Piece>();
            // The bush must be on the cultivator and carry a Pickable, so it can be planted and
            // then picked.
            Assert.Contains(bush.gameObject, cultivator.m_shared.m_buildPieces.m_pieces);
            Assert.NotNull(bush.GetComponent<Pickable>());
            var cost = bush.m_resources.Single();
            GameObject made = null;
            try
            {
                Kept(p, () =>
                {
                    // The bush is planted far out in the world; the test expects placement to
                    // succeed there.
                    p.transform.position = new Vector3(-3000f, 0f, 2500f);
                    Give(p, "Raspberry", cost.m_amount);
                    p.EquipItem(cultivator);
                    made = Build(p, bush.name);
                    Assert.NotNull(made);
                    Assert.Equal(0, Count(p, "Raspberry"));
                    // Sets the private hover target to the new bush and calls the private
                    // RemovePiece. After one frame the bush must be gone and its full cost back in
                    // the inventory.
                    Traverse.Create(p).Field("m_hovering").SetValue(made);
                    Assert.True((bool)AccessTools.Method(typeof(Player), "RemovePiece").Invoke(p, null));
                    Boot.Frames(1);
                    Assert.False(made);
                    Assert.Equal(cost.m_amount, Count(p, "Raspberry"));
                });
            }
            finally
            {
                p.UnequipItem(cultivator, false);
                if (made) ZNetScene.instance.Destroy(made);
            }
        }
    
        // ---- MapStyle ----

        [Fact]
        public void MapIsStyledFramedAndShowsCoordinates()
        {
            var p = Boot.World();
            var mm = Minimap.instance;
            var map = Traverse.Create(mm);
            var oldTex = mm.m_mapTexture;
            var oldHeight = map.Field<Texture2D>("m_heightTexture").Value;
            var oldMode = mm.m_mode;
            // A 32 × 32 map painted one land colour. The height texture holds 10 in rows 0–15 and
            // 50 in rows 16–31; RGBAHalf stores values above 1, which 8-bit channels could not.
            var tex = new Texture2D(32, 32);
            var height = new Texture2D(32, 32, TextureFormat.RGBAHalf, false);
            var land = new Color(0.3f, 0.6f, 0.2f);
            tex.SetPixels(Enumerable.Repeat(land, 32 * 32).ToArray());
            height.SetPixels(Enumerable.Range(0, 32 * 32).Select(i => new Color(i < 16 * 32 ? 10f : 50f, 0f, 0f)).ToArray());
            var large = new GameObject("MapLarge", typeof(RectTransform)).AddComponent<UnityEngine.UI.RawImage>();
            // A pin 40 m ahead with its own icon image and a 10 pt label, so the styling of pins
            // can be checked.
            var pin = mm.AddPin(p.transform.position + Vector3.forward * 40f, Minimap.PinType.None, "Camp", true, false);
            pin.m_iconElement = new GameObject("PinIcon", typeof(RectTransform)).AddComponent<UnityEngine.UI.Image>();
            var label = new GameObject("PinName", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
            label.text = "Camp";
            label.fontSize = 10f;
            pin.m_NamePinData = new Minimap.PinNameData { PinNameText = label };
            try
            {
                // The map gets the test textures and the private generated flag, and is switched
                // to large mode for 120 frames.
                mm.m_mapTexture = tex;
                map.Field("m_heightTexture").SetValue(height);
                map.Field("m_hasGenerated").SetValue(true);
                mm.m_mapImageLarge = large;
                mm.SetMapMode(Minimap.MapMode.Large);
                Boot.Frames(120);

                // Pixel 0 is in the low row and pixel 31 × 32 is the first pixel of the high top
                // row. Both must have been recoloured, and the low one must be bluer than it is
                // red.
                Assert.NotEqual((Color32)land, tex.GetPixels32()[0]);
                Assert.True(tex.GetPixels32()[0].b > tex.GetPixels32()[0].r);
                Assert.NotEqual((Color32)land, tex.GetPixels32()[31 * 32]);
                Assert.True(large.transform.Find("HF_MapFrame").gameObject.activeSelf);
                Assert.NotNull(pin.m_iconElement.GetComponent<UnityEngine.UI.Shadow>());
                // Pin labels must grow from 10 to 12 pt and turn bold, and pin icons must gain a
                // Shadow.
                Assert.Equal(12f, label.fontSize, 3);
                Assert.True((label.fontStyle & TMPro.FontStyles.Bold) != 0);
                // Exactly one coordinate text may be active, and it must end with the player's
                // rounded position; at x = −3.4 it reads "X -3".
                var coords = Ixrilio.Modules.MapStyleModule.CoordCanvas.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Single(t => t.gameObject.activeInHierarchy);
                Assert.EndsWith($"You  X {Mathf.RoundToInt(p.transform.position.x)}   Z {Mathf.RoundToInt(p.transform.position.z)}", coords.text);
            }
            finally
            {
                // Restores the map mode, textures and flag, and removes the pin. One frame runs
                // before the test objects are destroyed.
                mm.SetMapMode(oldMode);
                mm.RemovePin(pin);
                mm.m_mapImageLarge = null;
                mm.m_mapTexture = oldTex;
                map.Field("m_heightTexture").SetValue(oldHeight);
                map.Field("m_hasGenerated").SetValue(false);
                Boot.Frames(1);
                foreach (var go in new Component[] { large, pin.m_iconElement, label }) UnityEngine.Object.Destroy(go.gameObject);
            }
        }
    
        // ---- TabTarget ----

        [Fact]
        public void TargetKeyCyclesHostilesRingFollowsAndMeleeFaces()
        {
            var p = Boot.World();
            var axe = ObjectDB.instance.GetItemPrefab("AxeBronze").GetComponent<ItemDrop>().m_itemData.Clone();
            var foes = new List<Character>();
            try
            {
                Kept(p, () =>
                {
                    p.transform.rotation = Quaternion.identity;
                    // Three greylings 5, 10 and 15 m ahead of a player facing +z. The target key
                    // must pick the nearest one, then the next one, and Shift with the key must
                    // step back.
                    foreach (var z in new[] { 5f, 10f, 15f })
                        foes.Add(Spawn("Greyling", p.transform.position + new Vector3(1f, 0f, z)).GetComponent<Character>());
                    Boot.Frames(2);
                    Boot.Press(KeyCode.BackQuote);
                    Assert.Same(foes[0], TabTargetModule.Current);
                    Boot.Press(KeyCode.BackQuote);
                    Assert.Same(foes[1], TabTargetModule.Current);
                    Boot.Press(KeyCode.BackQuote, KeyCode.LeftShift);
                    Assert.Same(foes[0], TabTargetModule.Current);

                    var ring = UnityEngine.Object.FindObjectsOfType<LineRenderer>().Single(r => r.name == "HF_TargetRing");
                    // After the first target moves, one frame later the mean of the ring's points
                    // must sit 0.08 m above the target's new position, within 1 cm.
                    foes[0].transform.position += new Vector3(2f, 0f, -1f);
                    Boot.Frames(1);
                    var centre = Enumerable.Range(0, ring.positionCount).Select(ring.GetPosition).Aggregate(Vector3.zero, (a, b) => a + b) / ring.positionCount;
                    Assert.True(Vector3.Distance(foes[0].transform.position + Vector3.up * 0.08f, centre) < 0.01f);

                    p.EquipItem(axe);
                    // The player is turned to face away, and a melee swing with MeleeFacesTarget
                    // on must turn them within 1° of the flat direction to the target.
                    p.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
                    With("TabTarget", "MeleeFacesTarget", true, () => p.StartAttack(null, false));
                    Assert.True(Vector3.Angle(p.transform.forward, Vector3.ProjectOnPlane(foes[0].transform.position - p.transform.position, Vector3.up)) < 1f);
                });
            }
            finally
            {
                p.UnequipItem(axe, false);
                foreach (var f in foes) if (f) ZNetScene.instance.Destroy(f.gameObject);
                Boot.Frames(1);
            }
            // Uses == instead of Assert.Null because Unity's overloaded == treats a destroyed
            // object as null; the target must have cleared once the foes were destroyed.
            Assert.True(TabTargetModule.Current == null);
        }
    
        // ---- rules the jobs rest on ----

        [Fact]
        public void HearthCooldownTableKeepsLiveEntriesAndOneLinePerKey()
        {
            // Keys join the id and the name with "|", and tabs and newlines in the name become
            // spaces. Formatting at time 1000 keeps the entry ending at 2000 and drops the one
            // ending at 900, so only one line comes back.
            var table = new Dictionary<string, long>
            {
                [AuditRules.HearthKey("Steam_7", "Ann\tthe\nBold")] = 2000,
                [AuditRules.HearthKey("host", "Old")] = 900,
            };
            var back = AuditRules.HearthParse(AuditRules.HearthFormat(table, 1000));
            Assert.Equal(new Dictionary<string, long> { ["Steam_7|Ann the Bold"] = 2000 }, back);
        }

        [Fact]
        public void QuartermasterCountsOnlyItemsARecipeCanTake()
        {
            // Four cases: the second and fourth differ only in the first argument (2 versus 1) and
            // give opposite results, and the third differs from the fourth only in the second and
            // third arguments.
            Assert.True(QmRules.CountsForConsume(2, 0, -1, false, 3));
            Assert.False(QmRules.CountsForConsume(2, 3, 1, true, 3));
            Assert.False(QmRules.CountsForConsume(1, 2, -1, true, 3));
            Assert.True(QmRules.CountsForConsume(1, 3, 1, true, 3));
        }

        [Fact]
        public void SeaLiftsLootOnlyOverTheSeaBed()
        {
            // With the flag off, lift is allowed at any depth. With it on, 29.9 under a 30 limit
            // still lifts but 29.96 does not.
            Assert.True(FloatRules.SeaCanLift(false, 50f, 30f));
            Assert.True(FloatRules.SeaCanLift(true, 29.9f, 30f));
            Assert.False(FloatRules.SeaCanLift(true, 29.96f, 30f));
            // Stale is false at 0.3, 0.3 within 1, but true at 0.4, 0.4 within 1 and at 0, 0
            // within 2.1.
            Assert.False(FloatRules.Stale(0.3f, 0.3f, 1f));
            Assert.True(FloatRules.Stale(0.4f, 0.4f, 1f));
            Assert.True(FloatRules.Stale(0f, 0f, 2.1f));
        }
    }
}
