/*
 * Tests ten game modules, EquippedHighlight through Smooth, and the BuildMenuRules helpers, by
 * driving a booted game world frame by frame. Modules73To82Content registers the items, recipe,
 * tree and hammer pieces that the tests rely on. Each test first calls Boot.World and Boot.On for
 * its module, then builds the objects it needs and asserts on the game state, messages, logs or
 * module stats. The finally blocks undo each change: options are set back to fixed values, given
 * items are taken back and created objects are destroyed, so later tests start from the same
 * world. Aim and Hit share the static aimed collider and a Harmony patch that stays on only while
 * an Aim scope is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Jotunn.Managers
{
    /// <summary>The other plug-in's two methods that Compat mends, under their full names.</summary>
    public static class CreatureManager
    {
        /// <summary>
        /// Counts calls that reach the method body, so the Compat test can tell whether a call ran
        /// or was skipped.
        /// </summary>
        public static int Runs;
        /// <summary>
        /// Each call that is let through adds one to Runs, whatever the level.
        /// </summary>
        public static void EnableCumulativeLevelEffects(LevelEffects self, int level) => Runs++;
    }

    /// <summary>
    /// Has the same full name as the other plug-in's type, so a patch that looks it up by name
    /// finds this method.
    /// </summary>
    public static class GUIManager
    {
        /// <summary>
        /// The empty body means any change to the button after this call comes from a patch.
        /// </summary>
        public static void ApplyButtonStyle(Button button, int fontSize) { }
    }
}

namespace Ixrilio.Tests
{
    /// <summary>
    /// Carries the GUID that the Compat test's finally removes from Chainloader.PluginInfos, so
    /// attaching it is what makes the other plug-in count as loaded.
    /// </summary>
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.30.0")]
    public class JotunnPresent : BaseUnityPlugin { }

    /// <summary>Gear, a station item and three hammer pieces for the modules of EquippedHighlight to Smooth.</summary>
    /// <summary>An object that takes a while to make, as a tree or a built piece does in the game.</summary>
    public class Heavy : MonoBehaviour
    {
        /// <summary>
        /// Busy-waits 0.4 ms in Awake, so each instantiation costs more than the 0.25 ms budget
        /// that the Smooth test sets, and pacing becomes visible per frame.
        /// </summary>
        void Awake() { var t = System.Diagnostics.Stopwatch.StartNew(); while (t.Elapsed.TotalMilliseconds < 0.4) { } }
    }

    /// <summary>
    /// Adds to the world database: a heavy persistent tree, wood, three wearable items, an arrow
    /// recipe, and three Misc hammer pieces with different costs.
    /// </summary>
    public class Modules73To82Content : IWorldContent
    {
        /// <summary>
        /// Registration checks before it adds the recipe, the Misc category and each piece, so
        /// running it twice against the same database adds no duplicates.
        /// </summary>
        public void Register(ObjectDB db, ZNetScene scene)
        {
            // Persistent so the ZDOs that the Smooth tests create with this prefab's hash are kept
            // and built as real instances.
            Content.Prefab(scene, "Pinetree_01", typeof(Heavy)).GetComponent<ZNetView>().m_persistent = true;
            var wood = Content.Item(db, scene, "Wood");
            Wear(Content.Item(db, scene, "KnifeFlint", ItemType.OneHandedWeapon, 1));
            Wear(Content.Item(db, scene, "ArmorBronzeChest", ItemType.Chest, 1));
            Wear(Content.Item(db, scene, "ArmorBronzeLegs", ItemType.Legs, 1));
            var arrow = Content.Item(db, scene, "ArrowWood", ItemType.Ammo, 100);
            // The recipe is added only when none yields ArrowWood yet; the Comforts test later
            // finds it by the name Recipe_ArrowWood.
            if (!db.m_recipes.Exists(r => r != null && r.m_item == arrow))
            {
                var recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_ArrowWood";
                recipe.m_item = arrow;
                // One wood per craft, so crafting 12 arrows from 20 wood leaves the 8 that the
                // Comforts test expects.
                recipe.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 1 } };
                db.m_recipes.Add(recipe);
            }
            var hammer = Content.Item(db, scene, "Hammer", ItemType.Tool, 1);
            // Reuses the hammer's PieceTable if it already has one, otherwise adds one and stores
            // it, so every test sees the same table.
            var table = hammer.m_itemData.m_shared.m_buildPieces ?? (hammer.m_itemData.m_shared.m_buildPieces = hammer.gameObject.AddComponent<PieceTable>());
            // The category and its label are added as a pair, which keeps both lists the same
            // length.
            if (!table.m_categories.Contains(Piece.PieceCategory.Misc)) { table.m_categories.Add(Piece.PieceCategory.Misc); table.m_categoryLabels.Add("$hud_misc"); }
            // With the three wood that Build gives, wood_wall (2) and bench (1) can be afforded
            // but stone_floor (90) cannot; this is what the can-build tab assertions count on.
            foreach (var (name, cost) in new[] { ("wood_wall", 2), ("stone_floor", 90), ("bench", 1) })
            {
                var go = Content.Prefab(scene, name, typeof(Piece), typeof(WearNTear));
                var piece = go.GetComponent<Piece>();
                // Drops underscores, e.g. wood_wall becomes $piece_woodwall; Unbuild removes these
                // names from the known list.
                piece.m_name = "$piece_" + name.Replace("_", "");
                piece.m_usage = Piece.UsageTagFlags.misc;
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = cost } };
                if (!table.m_pieces.Contains(go)) table.m_pieces.Add(go);
            }
        }

        /// <summary>
        /// Turns on durability at a full 100, so the tests can set lower values and read them as
        /// percentages.
        /// </summary>
        static void Wear(ItemDrop d)
        {
            d.m_itemData.m_shared.m_useDurability = true;
            d.m_itemData.m_shared.m_maxDurability = 100f;
            d.m_itemData.m_durability = 100f;
        }
    }

    /// <summary>Tests of the modules that Plugin.Awake registers 73rd to 82nd (EquippedHighlight to Smooth).</summary>
    public class Modules73To82Tests
    {
        // ---- helpers ----

        static T Opt<T>(Type module, string field) => (T)AccessTools.Field(module, field).GetValue(null);

        /// <summary>
        /// Adds n of the item to the inventory and returns the stack that was added, or null if
        /// nothing was added.
        /// </summary>
        static ItemDrop.ItemData Give(Player p, string item, int n = 1) => p.GetInventory().AddItem(item, n, 1, 0, 0L, "");

        /// <summary>
        /// Builds the token from the prefab name, e.g. ArrowWood becomes $item_arrowwood, and
        /// counts across all stacks.
        /// </summary>
        static int Count(Player p, string item) => p.GetInventory().CountItems("$item_" + item.ToLowerInvariant(), -1, false);

        static void Take(Player p, params ItemDrop.ItemData[] items)
        {
            // Skips nulls so a finally can pass items that were never assigned; equipped items are
            // unequipped before removal.
            foreach (var it in items) { if (it == null) continue; if (p.IsItemEquiped(it)) p.UnequipItem(it, false); p.GetInventory().RemoveItem(it); }
        }

        /// <summary>
        /// The collider that rays should hit; null means the real raycast runs.
        /// </summary>
        static Collider aimed;

        /// <summary>
        /// Harmony prefix: returning false skips the real Physics.Raycast and hands back the result
        /// set here.
        /// </summary>
        static bool Hit(Vector3 origin, ref RaycastHit hitInfo, ref bool __result)
        {
            // With no aim set, returning true lets the original raycast run.
            if (aimed == null) return true;
            // Uses the nearest point on the collider's bounds, so the distance is a real one from
            // the ray's origin to the target.
            var at = aimed.bounds.ClosestPoint(origin);
            hitInfo = new RaycastHit { collider = aimed, point = at, normal = Vector3.up, distance = Vector3.Distance(origin, at) };
            __result = true;
            return false;
        }

        /// <summary>The engine's casts hit nothing here: until disposed, a ray hits the given collider.</summary>
        static IDisposable Aim(Collider c)
        {
            // Set before patching, so the patch never runs with the previous target.
            aimed = c;
            var h = new Harmony("ixrilio.tests.modules73to82.aim");
            // Patches only the five-argument overload that takes origin, direction, hit info,
            // distance and mask.
            h.Patch(AccessTools.Method(typeof(Physics), nameof(Physics.Raycast),
                    new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) }),
                prefix: new HarmonyMethod(typeof(Modules73To82Tests), nameof(Hit)));
            // Disposing clears the target and removes every patch under this Harmony id, so later
            // tests get normal raycasts.
            return new Undo(() => { aimed = null; h.UnpatchAll(h.Id); });
        }

        /// <summary>
        /// The list of messages that the tests' MessageHud records, each with its type and text.
        /// </summary>
        static List<(MessageHud.MessageType type, string text)> Shown => MessageHud.instance.Shown;

        // ---- EquippedHighlight ----

        [Fact]
        public void EquippedHighlightGlowsOnTheHotbarSlotOfTheEquippedItem()
        {
            // The hotbar is built by hand and placed under the HUD, so the module has a bar to
            // decorate.
            var p = Boot.World();
            Boot.On("EquippedHighlight");
            var bar = new GameObject("HotKeyBar", typeof(RectTransform)).AddComponent<HotkeyBar>();
            bar.transform.SetParent(global::Hud.instance.transform, false);
            var knife = Give(p, "KnifeFlint");
            var at = knife.m_gridPos;
            try
            {
                // A new knife goes to the first row, which is the row the hotbar shows; its column
                // picks the hotbar child.
                Assert.Equal(0, at.y);
                p.EquipItem(knife);
                // Two frames give the module time to react to the equip and refresh the slots.
                Boot.Frames(2);
                Image Glow() => bar.transform.GetChild(at.x).Find("HF_EquipGlow")?.GetComponent<Image>();
                Assert.True(Glow().enabled);
                // The bar is expected to have eight slot children.
                Assert.Equal(8, bar.transform.childCount);
                // Only one slot glows at a time.
                Assert.Single(bar.GetComponentsInChildren<Image>(), i => i.name == "HF_EquipGlow" && i.enabled);
                // A warm tint: red above 0.9 and blue under 0.6.
                Assert.True(Glow().color.r > 0.9f && Glow().color.b < 0.6f);
                p.UnequipItem(knife);
                // One frame after unequipping, the glow is switched off; it is not removed.
                Boot.Frames(1);
                Assert.False(Glow().enabled);
            }
            finally
            {
                // Takes the knife back and destroys the bar, then waits a frame so the destroy
                // takes effect before the next test.
                Take(p, knife);
                UnityEngine.Object.Destroy(bar.gameObject);
                Boot.Frames(1);
            }
        }

        // ---- DayNight ----

        [Fact]
        public void DayNightLastsTheSetMinutesAndSleepEndsAtItsMorning()
        {
            Boot.World();
            Boot.On("DayNight");
            // Both options are static ModOption fields that are read by reflection.
            var day = Opt<Ixrilio.Core.ModOption<float>>(typeof(Ixrilio.Modules.DayNightModule), "DayMinutes");
            var night = Opt<Ixrilio.Core.ModOption<float>>(typeof(Ixrilio.Modules.DayNightModule), "NightMinutes");
            var env = EnvMan.instance;
            double was = ZNet.instance.GetTimeSeconds();
            try
            {
                // 10 plus 5 minutes makes a 900 second day, which the next assertion checks
                // between two mornings.
                day.Value = 10f;
                night.Value = 5f;
                int d = env.GetDay(ZNet.instance.GetTimeSeconds());
                double morning = env.GetMorningStartSec(d + 1);
                Assert.Equal(900.0, env.GetMorningStartSec(d + 2) - morning, 3);
                Assert.Equal(d + 1, env.GetDay(morning));
                ZNet.instance.SetNetTime(morning + 300.0);
                Boot.Frames(1);
                // 300 s into the 600 s daylight reads as fraction 0.5; with 0.85 at 600 s and 0.15
                // at morning, daylight covers 0.15 to 0.85 and the 300 s night the remaining 0.3.
                Assert.Equal(0.5f, env.GetDayFraction(), 2);
                ZNet.instance.SetNetTime(morning + 600.0);
                Boot.Frames(1);
                Assert.Equal(0.85f, env.GetDayFraction(), 2);

                // Sleeping skips time to the next morning; frames of one second each are run until
                // the skip ends, at most 30.
                env.SkipToMorning();
                Assert.True(env.IsTimeSkipping());
                for (int i = 0; i < 30 && env.IsTimeSkipping(); i++) EngineLoop.Frame(1f);
                Assert.False(env.IsTimeSkipping());
                // The skip lands on the morning after, exactly 900 s after the first morning, on
                // day d + 2.
                Assert.Equal(morning + 900.0, ZNet.instance.GetTimeSeconds(), 0);
                Assert.Equal(d + 2, env.GetCurrentDay());
                Assert.Equal(0.15f, env.GetDayFraction(), 2);
            }
            finally
            {
                // Puts back the clock and the minute options before one frame, so the environment
                // settles for the next test.
                ZNet.instance.SetNetTime(was);
                day.Value = 30f;
                night.Value = 15f;
                Boot.Frames(1);
            }
        }

        // ---- ArmorStandSwap ----

        [Fact]
        public void ArmorStandSwapTradesWornGearWithTheStandOnShiftS()
        {
            var p = Boot.World();
            Boot.On("ArmorStandSwap");
            var stand = new GameObject("ArmorStand");
            // Two units in front of the player.
            stand.transform.position = p.transform.position + p.transform.forward * 2f;
            stand.AddComponent<ZNetView>();
            var st = stand.AddComponent<ArmorStand>();
            // Slots are listed chest first, so ZDO keys 0_item and 1_item refer to chest and legs.
            st.m_slots.Add(new ArmorStand.ArmorStandSlot { m_slot = VisSlot.Chest });
            st.m_slots.Add(new ArmorStand.ArmorStandSlot { m_slot = VisSlot.Legs });
            var sw = new GameObject("use").AddComponent<Switch>();
            sw.transform.SetParent(stand.transform, false);
            sw.m_hoverText = "Armor stand";
            var zdo = stand.GetComponent<ZNetView>().GetZDO();
            // The stand begins holding legs in slot 1 and nothing in slot 0.
            zdo.Set("1_item", "ArmorBronzeLegs".GetStableHashCode());
            var chest = Give(p, "ArmorBronzeChest");
            p.EquipItem(chest);
            ItemDrop.ItemData legs = null;
            try
            {
                // The module adds a swap hint to the stand's hover text.
                Assert.Contains("Swap gear", sw.GetHoverText());
                // The raycast is steered at a box on the switch only while Shift+S is pressed.
                using (Aim(sw.gameObject.AddComponent<BoxCollider>()))
                    Boot.Press(KeyCode.S, KeyCode.LeftShift);
                // After the swap the stand holds the worn chest in slot 0 and slot 1 is empty,
                // while the player now wears the legs.
                Assert.Equal("ArmorBronzeChest".GetStableHashCode(), zdo.GetInt("0_item"));
                Assert.Equal(0, zdo.GetInt("1_item"));
                Assert.False(p.GetInventory().ContainsItem(chest));
                legs = p.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_armorbronzelegs");
                Assert.True(p.IsItemEquiped(legs));
                Assert.Contains(Shown, m => m.text == "Gear swapped");
            }
            finally
            {
                // legs stays null if the test fails before the swap; Take skips it.
                Take(p, chest, legs);
                UnityEngine.Object.Destroy(stand);
                Boot.Frames(1);
            }
        }

        // ---- BuildMenuPlus ----

        static void Set(object o, string field, object v) => AccessTools.Field(o.GetType(), field).SetValue(o, v);

        /// <summary>
        /// The PieceTable that Register put on the hammer.
        /// </summary>
        static PieceTable Hammer() => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        static Piece Piece(string name) => ZNetScene.instance.GetPrefab(name).GetComponent<Piece>();

        /// <summary>
        /// Asks the game's usage-tag list for the pieces under one tag and keeps only the three
        /// test pieces, in order, so other registered pieces do not affect the checks.
        /// </summary>
        static List<string> Tab(PieceTable t, int tag)
        {
            var l = new List<Piece>();
            new ByUsagePieceList().GetAvailablePiecesWithTag(t, tag, l);
            return l.Select(x => x.name).Where(n => n == "wood_wall" || n == "stone_floor" || n == "bench").ToList();
        }

        /// <summary>The player with the hammer out, the three test pieces known and Wood x3 (enough for two of them).</summary>
        static ItemDrop.ItemData Build(Player p, out ItemDrop.ItemData wood)
        {
            // Wood x3 pays for the wall (2) or the bench (1) but never for the floor (90).
            wood = Give(p, "Wood", 3);
            var hammer = Give(p, "Hammer");
            p.EquipItem(hammer);
            foreach (var n in new[] { "wood_wall", "stone_floor", "bench" }) p.AddKnownPiece(Piece(n));
            // Misc is the category that Register put the test pieces in.
            p.SetBuildCategory(global::Piece.PieceCategory.Misc);
            return hammer;
        }

        /// <summary>
        /// Takes the hammer and wood back, forgets the three pieces, and removes the module's saved
        /// usage counts from the player's custom data.
        /// </summary>
        static void Unbuild(Player p, params ItemDrop.ItemData[] items)
        {
            Take(p, items);
            // m_knownRecipes is private, so it is read by reflection; the piece names are removed
            // from it directly.
            var known = (HashSet<string>)AccessTools.Field(typeof(Player), "m_knownRecipes").GetValue(p);
            foreach (var n in new[] { "wood_wall", "stone_floor", "bench" }) known.Remove(Piece(n).m_name);
            p.m_customData.Remove(Ixrilio.Modules.BuildMenuPlusModule.Key);
        }

        [Fact]
        public void BuildMenuPlusListsCanBuildAndMostUsedTabsAndSortsAToZ()
        {
            var p = Boot.World();
            Boot.On("BuildMenuPlus");
            var sortAZ = Opt<Ixrilio.Core.ModOption<bool>>(typeof(Ixrilio.Modules.BuildMenuPlusModule), "SortAZ");
            var hammer = Build(p, out var wood);
            var qm = Boot.Module("Quartermaster");
            bool qmOn = qm.Enabled.Value;
            var table = Hammer();
            var tags = new ByUsagePieceList();
            // The tags the list shows, read from its private m_availableTags field.
            List<int> Shown() => (List<int>)AccessTools.Field(typeof(ByUsagePieceList), "m_availableTags").GetValue(tags);
            const int can = Ixrilio.Modules.BuildMenuPlusModule.CanBuildTag, most = Ixrilio.Modules.BuildMenuPlusModule.MostUsedTag;
            // The misc tag is the position of UsageTagFlags.misc in the enum's value list.
            int misc = Array.IndexOf((global::Piece.UsageTagFlags[])Enum.GetValues(typeof(global::Piece.UsageTagFlags)), global::Piece.UsageTagFlags.misc);
            GameObject ghost = null, placed = null;
            // The saved count for wood_wall is read first, so the test works whatever earlier runs
            // left; it expects that count plus one after one placement.
            p.m_customData.TryGetValue(Ixrilio.Modules.BuildMenuPlusModule.Key, out var saved);
            Ixrilio.Core.BuildMenuRules.Parse(saved).TryGetValue("wood_wall", out int used);
            try
            {
                tags.UpdateAvailableTags(table);
                Assert.Contains(can, Shown());
                // Only the affordable pieces, listed A to Z: bench and wood_wall.
                Assert.Equal(new[] { "bench", "wood_wall" }, Tab(table, can));
                // Without sorting, pieces keep the order in which Register added them.
                Assert.Equal(new[] { "wood_wall", "stone_floor", "bench" }, Tab(table, misc));
                sortAZ.Value = true;
                Assert.Equal(new[] { "bench", "stone_floor", "wood_wall" }, Tab(table, misc));

                // Quartermaster is switched off for the placement and switched back in finally.
                qm.Enabled.Value = false;
                // The flag is set only around Instantiate, and finally clears it even if
                // Instantiate throws, so it cannot leak into later spawns.
                ZNetView.m_forceDisableInit = true;
                try { ghost = UnityEngine.Object.Instantiate(Piece("wood_wall").gameObject, p.transform.position + Vector3.forward * 3f, Quaternion.identity); }
                finally { ZNetView.m_forceDisableInit = false; }
                // The private ghost and a Valid status let TryPlacePiece place without the usual
                // aiming.
                Set(p, "m_placementGhost", ghost);
                Set(p, "m_placementStatus", Player.PlacementStatus.Valid);
                var before = UnityEngine.Object.FindObjectsOfType<WearNTear>().ToList();
                Assert.True(p.TryPlacePiece(Piece("wood_wall")));
                // The new piece is the WearNTear that was not there before and is not the ghost.
                placed = UnityEngine.Object.FindObjectsOfType<WearNTear>().First(w => !before.Contains(w) && w.gameObject != ghost).gameObject;
                Assert.Equal(used + 1, Ixrilio.Core.BuildMenuRules.Parse(p.m_customData[Ixrilio.Modules.BuildMenuPlusModule.Key])["wood_wall"]);
                tags.UpdateAvailableTags(table);
                Assert.Contains(most, Shown());
                Assert.Equal(new[] { "wood_wall" }, Tab(table, most));
                // After the wall is paid for, one wood remains, so only the bench can still be
                // built.
                Assert.Equal(new[] { "bench" }, Tab(table, can));
            }
            finally
            {
                sortAZ.Value = false;
                qm.Enabled.Value = qmOn;
                Set(p, "m_placementGhost", null);
                if (ghost != null) UnityEngine.Object.Destroy(ghost);
                // The placed piece is removed through ZNetScene, and the ghost with a plain
                // Destroy.
                if (placed != null) ZNetScene.instance.Destroy(placed);
                Unbuild(p, hammer, wood);
                // Puts back the usage counts that were there before, after Unbuild removed the
                // key.
                if (saved != null) p.m_customData[Ixrilio.Modules.BuildMenuPlusModule.Key] = saved;
                Boot.Frames(1);
            }
        }

        [Fact]
        public void ClassicBuildWindowOpensAGridThatArrowsSelectInAndEnterCloses()
        {
            var p = Boot.World();
            Boot.On("BuildMenuPlus");
            var classic = Opt<Ixrilio.Core.ModOption<bool>>(typeof(Ixrilio.Modules.BuildMenuPlusModule), "ClassicLayout");
            var hud = global::Hud.instance;
            // Builds the smallest HUD hierarchy the window needs: a window with PieceList and
            // Categories, an icon prefab with icon, selected and upgrade children, and one tab
            // with a text.
            var window = new GameObject("PieceSelection", typeof(RectTransform));
            window.transform.SetParent(hud.transform, false);
            window.SetActive(false);
            var list = new GameObject("PieceList", typeof(RectTransform));
            list.transform.SetParent(window.transform, false);
            var cats = new GameObject("Categories", typeof(RectTransform));
            cats.transform.SetParent(window.transform, false);
            var icon = new GameObject("PieceIcon", typeof(RectTransform));
            icon.transform.SetParent(Content.Holder, false);
            icon.AddComponent<UIInputHandler>();
            foreach (var n in new[] { "icon", "selected", "upgrade" })
            {
                var c = new GameObject(n, typeof(RectTransform));
                c.transform.SetParent(icon.transform, false);
                if (n == "icon") c.AddComponent<Image>();
            }
            var tab = new GameObject("Tab", typeof(RectTransform));
            tab.transform.SetParent(cats.transform, false);
            new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>().transform.SetParent(tab.transform, false);
            hud.m_pieceSelectionWindow = window;
            hud.m_pieceListRoot = (RectTransform)list.transform;
            hud.m_pieceCategoryRoot = cats;
            hud.m_pieceIconPrefab = icon;
            hud.m_pieceCategoryTabs = new[] { tab };
            var hammer = Build(p, out var wood);
            // Keeps the current selection so finally can restore it.
            p.GetBuildSelection(out _, out var was, out _, out _, out _);
            try
            {
                p.SetSelectedPiece(new Vector2Int(0, 0));
                classic.Value = true;
                hud.TogglePieceSelection();
                Assert.True(Ixrilio.Modules.ClassicBuildMenu.IsOpen);
                Assert.True(window.activeSelf);
                // The grid has 90 slots.
                Assert.Equal(90, Ixrilio.Modules.ClassicBuildMenu.SlotCount);
                Boot.Frames(1);
                // The grid is made under the piece list root; its first cell shows the selection
                // marker, since selection was set to (0,0).
                var first = list.transform.Find("HF_ClassicGrid").GetChild(0);
                Assert.True(first.Find("selected").gameObject.activeSelf);
                // The active category tab is marked with a yellow bracket.
                Assert.Contains("[<color=yellow>", tab.GetComponentInChildren<TMP_Text>().text);
                Boot.Press(KeyCode.RightArrow);
                p.GetBuildSelection(out var sel, out var at, out _, out _, out _);
                Assert.Equal(new Vector2Int(1, 0), at);
                // Right arrow moves from (0,0) to (1,0), and the selected piece becomes the second
                // build piece.
                Assert.Same(p.GetBuildPieces()[1], sel);
                Boot.Press(KeyCode.Return);
                Assert.False(Ixrilio.Modules.ClassicBuildMenu.IsOpen);
                Assert.False(window.activeSelf);
            }
            finally
            {
                p.SetSelectedPiece(was);
                classic.Value = false;
                // Closes the window only if an assertion failed while it was still open, then
                // clears the HUD fields that were borrowed.
                if (Ixrilio.Modules.ClassicBuildMenu.IsOpen) Ixrilio.Modules.ClassicBuildMenu.Close(hud);
                hud.m_pieceSelectionWindow = null;
                hud.m_pieceListRoot = null;
                hud.m_pieceCategoryRoot = null;
                hud.m_pieceIconPrefab = null;
                hud.m_pieceCategoryTabs = new GameObject[0];
                UnityEngine.Object.Destroy(window);
                UnityEngine.Object.Destroy(icon);
                Unbuild(p, hammer, wood);
                Boot.Frames(1);
            }
        }

        // ---- Comforts ----

        [Fact]
        public void ComfortsRepairsAllInOneClickWarnsOfWearAndShiftCraftsTheSetAmount()
        {
            var p = Boot.World();
            Boot.On("Comforts");
            var amount = Opt<Ixrilio.Core.ModOption<int>>(typeof(Ixrilio.Modules.ComfortsModule), "MultiCraft");
            var gui = InventoryGui.instance;
            var station = new GameObject("forge").AddComponent<CraftingStation>();
            station.transform.position = p.transform.position;
            var knife = Give(p, "KnifeFlint");
            var chest = Give(p, "ArmorBronzeChest");
            var wood = Give(p, "Wood", 20);
            try
            {
                // Two worn items: a knife at 30 and a chest at 5, out of 100.
                knife.m_durability = 30f;
                chest.m_durability = 5f;
                p.EquipItem(chest);
                // 70 frames at 60 fps, about 1.2 s of game time, before the worn-gear warning
                // shows top left as a rounded percentage.
                EngineLoop.Run(70, 1f / 60f);
                Assert.Contains(Shown, m => m.type == MessageHud.MessageType.TopLeft && m.text.Contains("$item_armorbronzechest is badly worn (5%)"));

                p.SetCraftingStation(station);
                // One call to the private repair method repairs both items and names both in a
                // single message.
                AccessTools.Method(typeof(InventoryGui), "RepairOneItem").Invoke(gui, null);
                Assert.Equal(100f, knife.m_durability);
                Assert.Equal(100f, chest.m_durability);
                Assert.Contains(Shown, m => m.text == "Repaired 2 items: $item_knifeflint, $item_armorbronzechest");

                amount.Value = 12;
                // Setting the option changes the GUI's multi-craft amount, and the duration
                // becomes 1.2 s, i.e. 0.1 s for each of the 12.
                Assert.Equal(12, gui.m_multiCraftAmount);
                Assert.Equal(1.2f, gui.m_multiCraftDuration, 3);
                Set(gui, "m_craftRecipe", ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_ArrowWood"));
                Set(gui, "m_multiCrafting", true);
                // With the arrow recipe and multi-crafting set, one DoCrafting call makes 12
                // arrows and uses 12 of the 20 wood.
                AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[] { p });
                Assert.Equal(12, Count(p, "ArrowWood"));
                Assert.Equal(8, Count(p, "Wood"));
            }
            finally
            {
                amount.Value = 5;
                Set(gui, "m_craftRecipe", null);
                Set(gui, "m_multiCrafting", false);
                p.SetCraftingStation(null);
                Take(p, knife, chest);
                // Removes up to 999 wood and arrows, so stacks the test made are cleared whatever
                // amounts remain.
                p.GetInventory().RemoveItem("$item_wood", 999, -1, false);
                p.GetInventory().RemoveItem("$item_arrowwood", 999, -1, false);
                UnityEngine.Object.Destroy(station.gameObject);
                Boot.Frames(1);
            }
        }

        // ---- Compat ----

        [Fact]
        public void CompatMendsTheOtherPluginsMethodsOnlyWhileItIsLoaded()
        {
            Boot.World();
            var m = Boot.On("Compat");
            var fx = new GameObject("fx").AddComponent<LevelEffects>();
            var button = new GameObject("button").AddComponent<Button>();
            var sfx = button.gameObject.AddComponent<ButtonSfx>();
            var sound = new GameObject("sfx_click");
            GameObject other = null;
            try
            {
                // Resets the counter and puts the sound back before each run, so every run reads
                // only its own effect.
                void Run()
                {
                    Jotunn.Managers.CreatureManager.Runs = 0;
                    Jotunn.Managers.CreatureManager.EnableCumulativeLevelEffects(fx, 3);
                    sfx.m_selectSfxPrefab = sound;
                    Jotunn.Managers.GUIManager.ApplyButtonStyle(button, 16);
                }
                // With no plug-in of that GUID present, the methods run unchanged: one call
                // counted and the sound kept.
                Run();
                Assert.Equal(1, Jotunn.Managers.CreatureManager.Runs);
                Assert.Same(sound, sfx.m_selectSfxPrefab);

                other = new GameObject("Jotunn");
                other.AddComponent<JotunnPresent>();
                int n = Boot.Log.Count;
                // Turning the module off and back on makes it check again, now with the plug-in
                // present, and log both fixes.
                m.Enabled.Value = false;
                m.Enabled.Value = true;
                Assert.Contains(Boot.Log.Skip(n), l => l.Contains("[Compat] Jötunn ragdoll fix active"));
                Assert.Contains(Boot.Log.Skip(n), l => l.Contains("[Compat] Jötunn button sound fix active"));
                Run();
                // With the fixes active, the level 3 call is skipped and the button loses its
                // select sound.
                Assert.Equal(0, Jotunn.Managers.CreatureManager.Runs);
                Assert.Null(sfx.m_selectSfxPrefab);
                // A level 2 call still runs, so only some levels are held back.
                Jotunn.Managers.CreatureManager.EnableCumulativeLevelEffects(fx, 2);
                Assert.Equal(1, Jotunn.Managers.CreatureManager.Runs);
            }
            finally
            {
                // The plug-in entry is removed before the module is toggled, so it sets up again
                // as though the plug-in were absent.
                Chainloader.PluginInfos.Remove("com.jotunn.jotunn");
                if (other != null) UnityEngine.Object.Destroy(other);
                m.Enabled.Value = false;
                m.Enabled.Value = true;
                UnityEngine.Object.Destroy(fx.gameObject);
                UnityEngine.Object.Destroy(button.gameObject);
                UnityEngine.Object.Destroy(sound);
                Boot.Frames(1);
            }
        }

        // ---- Smooth ----

        static List<ZDO> Trees(Vector3 at, int n) => Enumerable.Range(0, n).Select(i =>
        {
            // Places ten trees per row, one unit apart: e.g. i = 23 goes to (3, 0, 2) from the
            // given point.
            var z = ZDOMan.instance.CreateNewZDO(at + new Vector3(i % 10, 0f, i / 10), "Pinetree_01".GetStableHashCode());
            z.Persistent = true;
            return z;
        }).ToList();

        static void Fell(List<ZDO> trees)
        {
            // Only ZDOs that still exist are destroyed; two frames let their instances be removed.
            foreach (var z in trees) if (ZDOMan.instance.GetZDO(z.m_uid) != null) ZDOMan.instance.DestroyZDO(z);
            Boot.Frames(2);
        }

        /// <summary>How many of the ZDOs that count change in each of the next frames at 120 fps.</summary>
        static List<int> PerFrame(Func<int> count, int frames)
        {
            var steps = new List<int>();
            // Counts are read before the first frame and after every frame, and each step records
            // the absolute change, so creations and removals both count as positive.
            for (int i = 0, was = count(); i < frames; i++) { EngineLoop.Frame(1f / 120f); int now = count(); steps.Add(Math.Abs(now - was)); was = now; }
            return steps;
        }

        [Fact]
        public void SmoothCreatesAndRemovesObjectsAFewPerFrameOverEachTick()
        {
            var p = Boot.World();
            Boot.On("Smooth");
            // PacedMs is the per-frame time budget in ms, and Paced turns pacing on or off.
            var budget = Ixrilio.Modules.SmoothModule.PacedMs;
            var paced = Ixrilio.Modules.SmoothModule.Paced;
            var trees = Trees(p.transform.position + new Vector3(20f, 0f, 20f), 30);
            List<ZDO> more = null;
            try
            {
                // With a 0.25 ms budget and Heavy taking 0.4 ms per tree, the 30 trees are
                // expected over several frames, never 10 or more in one.
                budget.Value = 0.25f;
                int Made() => trees.Count(z => ZNetScene.instance.FindInstance(z) != null);
                var made = PerFrame(Made, 16);
                Assert.Equal(30, made.Sum());
                Assert.True(made.Max() < 10, string.Join(",", made));
                Assert.True(made.Count(n => n > 0) >= 6, string.Join(",", made));

                // Moving them 3000 units away should make all 30 be removed, spread over at least
                // three frames.
                foreach (var z in trees) z.SetPosition(z.GetPosition() + new Vector3(3000f, 0f, 0f));
                var gone = PerFrame(Made, 8);
                Assert.Equal(30, gone.Sum());
                Assert.True(gone.Count(n => n > 0) >= 3, string.Join(",", gone));
                Assert.True(gone.Max() < 30);

                // With pacing off, all 10 new trees appear in one frame.
                paced.Value = false;
                more = Trees(p.transform.position + new Vector3(-20f, 0f, 20f), 10);
                Assert.Equal(10, PerFrame(() => more.Count(z => ZNetScene.instance.FindInstance(z) != null), 8).Max());
            }
            finally
            {
                // The budget and the pacing switch are set back, then both sets of trees are
                // removed.
                budget.Value = 1.5f;
                paced.Value = true;
                Fell(trees);
                if (more != null) Fell(more);
            }
        }

        [Fact]
        public void SmoothUploadsOnlyTheNewlyRevealedMapFog()
        {
            var p = Boot.World();
            Boot.On("Smooth");
            var map = Minimap.instance;
            var fog = (Texture2D)AccessTools.Field(typeof(Minimap), "m_fogTexture").GetValue(map);
            var was = p.transform.position;
            var wider = Boot.Module("Exploration");
            try
            {
                // Exploration is off during this test and switched back on in finally.
                wider.Enabled.Value = false;
                // Eleven one-second frames before the first move.
                EngineLoop.Run(11, 1f);
                // The first move, 300 north, is done before the counters are read, so the checked
                // upload covers only the move 300 east.
                p.transform.position = was + new Vector3(0f, 0f, 300f);
                Boot.Frames(1);
                long partial = Ixrilio.Modules.SmoothModule.Stats.FPartial, saved = Ixrilio.Modules.SmoothModule.Stats.FBytesSaved;
                var to = was + new Vector3(300f, 0f, 0f);
                p.transform.position = to;
                Boot.Frames(1);
                Assert.Equal(partial + 1, Ixrilio.Modules.SmoothModule.Stats.FPartial);
                long part = Ixrilio.Modules.SmoothModule.Stats.FBytesSaved - saved;
                // The upload saves all but under 20000 bytes of a full 2048 by 2048 four-byte
                // texture, so only a small area was sent.
                Assert.True(part > 2048L * 2048 * 4 - 20000, part.ToString());
                int c = map.m_textureSize / 2;
                // Maps world x and z to texture pixels by dividing by the pixel size and adding
                // half the texture size; alpha 0 means that pixel was revealed.
                Assert.Equal(0f, fog.GetPixel(Mathf.RoundToInt(to.x / map.m_pixelSize + c), Mathf.RoundToInt(to.z / map.m_pixelSize + c)).a);
                // The hf_net console command reports the same partial-upload count.
                Assert.Contains(Boot.Command("hf_net"), l => l.Contains("map fog (on): " + (partial + 1) + " partial uploads"));
            }
            finally
            {
                wider.Enabled.Value = true;
                p.transform.position = was;
                Boot.Frames(1);
            }
        }

        /// <summary>
        /// Reads the private static list of loading priority requests.
        /// </summary>
        static List<ThreadPriority> Budgets() =>
            (List<ThreadPriority>)AccessTools.Field(typeof(BackgroundLoadingBudgetController), "s_requests").GetValue(null);

        [Fact]
        public void SmoothRaisesTheLoadingBudgetInSleepAndLoadsATripsDestinationFaster()
        {
            var p = Boot.World();
            Boot.On("Smooth");
            var env = EnvMan.instance;
            double time = ZNet.instance.GetTimeSeconds();
            var was = p.transform.position;
            var to = was + new Vector3(150f, 0f, 0f);
            var trees = Trees(was + new Vector3(260f, 0f, 0f), 60);
            var portal = Boot.Module("Teleport");
            try
            {
                // Sleep is started, and 40 frames of 0.05 s run while the skip is still going on,
                // which is when a High request is expected.
                env.SkipToMorning();
                EngineLoop.Run(40, 0.05f);
                Assert.True(env.IsTimeSkipping());
                Assert.Contains(ThreadPriority.High, Budgets());
                // Runs frames until the skip ends, at most 600, then one more so the request is
                // dropped.
                for (int i = 0; i < 600 && env.IsTimeSkipping(); i++) EngineLoop.Frame(0.05f);
                Boot.Frames(1);
                Assert.DoesNotContain(ThreadPriority.High, Budgets());

                long extra = Ixrilio.Modules.SmoothModule.Stats.TObjects;
                // The Teleport module is off during the trip and switched back on in finally.
                portal.Enabled.Value = false;
                // The destination is 150 units east; the 60 trees stand 260 east of the start, so
                // they are 110 from it.
                Assert.True(p.TeleportTo(to, Quaternion.identity, true));
                // About two seconds at 60 fps before the 12 frames that are measured.
                EngineLoop.Run(118, 1f / 60f);
                var made = PerFrame(() => trees.Count(z => ZNetScene.instance.FindInstance(z) != null), 12);
                // While the destination is loading, more than 20 trees come up in one frame, far
                // beyond the paced rate.
                Assert.True(made.Max() > 20, string.Join(",", made));
                Assert.True(Ixrilio.Modules.SmoothModule.Stats.TObjects - extra > 20);
            }
            finally
            {
                // Waits for any teleport still in progress, at most 600 frames, before the
                // position and clock are put back.
                for (int i = 0; i < 600 && p.IsTeleporting(); i++) EngineLoop.Frame(0.05f);
                portal.Enabled.Value = true;
                p.transform.position = was;
                ZNet.instance.SetNetTime(time);
                Fell(trees);
            }
        }

        // ---- the rules under the build menu ----

        [Fact]
        public void BuildMenuRulesWrapTheGridKeepTheSelectionInViewAndCountUsesSafely()
        {
            // The expected values fit a row width of 15 over 20 items: right from 19 wraps to 15,
            // down from 2 goes to 17, down from 7 stays, and left from 0 wraps to 14.
            Assert.Equal(15, Ixrilio.Core.BuildMenuRules.Move(19, 1, 0, 20));
            Assert.Equal(17, Ixrilio.Core.BuildMenuRules.Move(2, 0, 1, 20));
            Assert.Equal(7, Ixrilio.Core.BuildMenuRules.Move(7, 0, 1, 20));
            Assert.Equal(14, Ixrilio.Core.BuildMenuRules.Move(0, -1, 0, 20));
            // With no items, Move returns -1.
            Assert.Equal(-1, Ixrilio.Core.BuildMenuRules.Move(0, 1, 0, 0));
            Assert.Equal(1, Ixrilio.Core.BuildMenuRules.KeepVisible(0, 99, 100));
            Assert.Equal(2, Ixrilio.Core.BuildMenuRules.KeepVisible(5, 30, 200));

            // The parse drops entries with no colon, an empty name, a count that is not a number,
            // or a count of zero; for a repeated name the later value wins, so A is 4.
            var d = Ixrilio.Core.BuildMenuRules.Parse("A:1;bad;:3;B:x;C:0;A:4;D:2");
            Assert.Equal(new Dictionary<string, int> { ["A"] = 4, ["D"] = 2 }, d);
            // A string holding the separators is not counted as a name, and one use of D makes it
            // 3, as the Write results show.
            Ixrilio.Core.BuildMenuRules.Count(d, "E;F:9");
            Ixrilio.Core.BuildMenuRules.Count(d, "D");
            // Write puts the highest count first and stops at the given number of entries.
            Assert.Equal("A:4", Ixrilio.Core.BuildMenuRules.Write(d, 1));
            Assert.Equal("A:4;D:3", Ixrilio.Core.BuildMenuRules.Write(d, 5));
            Ixrilio.Core.BuildMenuRules.ParseSize("2.5,abc", out float w, out float h);
            // When either part cannot be parsed, both sizes fall back to 1.
            Assert.Equal((1f, 1f), (w, h));
            Ixrilio.Core.BuildMenuRules.ParseSize("2.5,0.1", out w, out h);
            // Values out of range are limited: 2.5 becomes 1.8 and 0.1 becomes 0.6.
            Assert.Equal((1.8f, 0.6f), (w, h));
        }
    }
}
