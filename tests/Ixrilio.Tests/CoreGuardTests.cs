/*
 * Registers a small world fixture and checks the plug-in's core guards against it: routed calls
 * whose claimed sender differs from their connection, staff role rules for kick, ban, unban and
 * role changes, the settings panel counting as a game menu, module start-up order and logo
 * skipping, clearing a stuck unlock-message queue, removing broken recipes, the container
 * "discovered" RPC, skipping objects of removed features, keeping items beyond the inventory grid
 * at load, and the kiln's confirmation before burning wood that is not plain. CoreGuardContent
 * supplies the items, kiln, chest and recipes these tests rely on. Each test boots the world with
 * Boot.World, drives it with delivered RPCs, key presses or frames, and checks world state and
 * Boot.Log. Tests that change peers, admin and ban lists, files, options or inventory put them
 * back in finally blocks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.Modules;
using Ixrilio.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Ixrilio.Tests
{
    /// <summary>
    /// Fixture for the guard tests: Wood, FineWood and Coal items, a charcoal_kiln smelter with an
    /// add-ore switch, a CoreTest_Chest container, and three recipes for the broken-recipe test.
    /// </summary>
    class CoreGuardContent : IWorldContent
    {
        public void Register(ObjectDB db, ZNetScene scene)
        {
            var wood = Content.Item(db, scene, "Wood");
            var fine = Content.Item(db, scene, "FineWood");
            var coal = Content.Item(db, scene, "Coal");
            var kiln = Content.Prefab(scene, "charcoal_kiln", typeof(Smelter)).GetComponent<Smelter>();
            // Conversions are added only when the kiln has none, so running Register again on a
            // prefab that already has them adds no duplicates.
            if (kiln.m_conversion.Count == 0)
            {
                // Both Wood and FineWood turn into Coal, so the kiln accepts either; the kiln test
                // expects only FineWood to need confirmation.
                kiln.m_conversion.Add(new Smelter.ItemConversion { m_from = wood, m_to = coal });
                kiln.m_conversion.Add(new Smelter.ItemConversion { m_from = fine, m_to = coal });
            }
            if (kiln.m_addOreSwitch == null)
            {
                // The add-ore switch is what the kiln test calls UseItem on; parenting with false
                // keeps its local position, so it sits at the kiln's origin.
                var sw = new GameObject("add_ore");
                sw.transform.SetParent(kiln.transform, false);
                kiln.m_addOreSwitch = sw.AddComponent<Switch>();
            }
            Content.Prefab(scene, "CoreTest_Chest", typeof(Container));

            // Three recipes: an HF_ named one with a null resource item, a non-HF one with the
            // same null resource, and one with no result item at all. The broken-recipe test
            // expects the first and third removed and the second kept.
            var broken = ScriptableObject.CreateInstance<Recipe>();
            broken.name = "Recipe_HF_CoreTestBroken";
            broken.m_item = wood;
            broken.m_resources = new[] { new Piece.Requirement { m_resItem = null, m_amount = 1 } };
            var vanilla = ScriptableObject.CreateInstance<Recipe>();
            vanilla.name = "Recipe_CoreTestVanilla";
            vanilla.m_item = coal;
            vanilla.m_resources = new[] { new Piece.Requirement { m_resItem = null, m_amount = 1 } };
            var noItem = ScriptableObject.CreateInstance<Recipe>();
            noItem.name = "Recipe_CoreTestNoItem";
            db.m_recipes.AddRange(new[] { broken, vanilla, noItem });
        }
    }

    public class CoreGuardTests
    {
        [Fact]
        public void ServerDropsARoutedCallWhoseSenderIsNotItsConnection()
        {
            Boot.World();
            var liar = Boot.Peer(7401, "Liar");
            var victim = Boot.Peer(7402, "Victim");
            var toLiar = CoreKit.Inbox(liar);
            var toVictim = CoreKit.Inbox(victim);
            // Taken before the calls so the assertions measure only this test's drops, whatever
            // the static counter already holds.
            int dropped = SenderGuard.Dropped;
            try
            {
                // The liar's connection 7401 claims sender 7402: the call is expected to be
                // dropped, the counter to rise by one, nothing to reach the victim, and a log line
                // to name both IDs.
                ZRoutedRpc.instance.Deliver(liar.m_rpc, 7402, "HF_StaffAsk");
                Assert.Equal(dropped + 1, SenderGuard.Dropped);
                Assert.Empty(toVictim);
                Assert.Contains(Boot.Log, l => l.Contains("[Guard] DROPPED") && l.Contains("Liar (connection 7401)") && l.Contains("claimed to come from 7402"));

                // The same ask with the honest sender 7401 gets through: the drop count stays at
                // one above the start and the liar receives exactly one HF_StaffState reply.
                ZRoutedRpc.instance.Deliver(liar.m_rpc, 7401, "HF_StaffAsk");
                Assert.Equal(dropped + 1, SenderGuard.Dropped);
                Assert.Single(toLiar.Calls("HF_StaffState"));
            }
            finally { CoreKit.Leave(liar, victim); }
        }

        /// <summary>
        /// Reads the string of the latest HF_StaffMsg in an inbox, so each check sees the reply to
        /// the most recent action; Last throws if no message arrived.
        /// </summary>
        static string Said(List<ZRoutedRpc.RoutedRPCData> inbox) => inbox.Calls("HF_StaffMsg").Last().ReadString();

        [Fact]
        public void StaffRolesKickBanAndUnbanAreForAdminsOnly()
        {
            Boot.World();
            // The moderators list lives under the config path; its prior lines are kept, or null
            // when the file did not exist, so the finally block can rewrite or delete it.
            string mods = Path.Combine(Paths.ConfigPath, "Ixrilio", "moderators.txt");
            string[] had = File.Exists(mods) ? File.ReadAllLines(mods) : null;
            var admin = Boot.Peer(7501, "Admin");
            var player = Boot.Peer(7502, "Player");
            var target = Boot.Peer(7503, "Target");
            var toAdmin = CoreKit.Inbox(admin);
            var toPlayer = CoreKit.Inbox(player);
            // Only 7501 is admin; roles and bans use Steam_ prefixed IDs, while peers are
            // addressed by their bare uids.
            ZNet.instance.SetAdmin("Steam_7501", true);
            // Sends HF_StaffDo as the peer itself, so the claimed sender always matches the
            // connection and the sender guard never drops these calls.
            void Do(ZNetPeer from, string action, string id) => ZRoutedRpc.instance.Deliver(from.m_rpc, from.m_uid, "HF_StaffDo", action, id);
            try
            {
                // A plain player asking for staff state gets role Player followed by an int of 0.
                ZRoutedRpc.instance.Deliver(player.m_rpc, 7502, "HF_StaffAsk");
                var state = toPlayer.Calls("HF_StaffState").Single().ReadPackage();
                Assert.Equal((int)Staff.Role.Player, state.ReadInt());
                Assert.Equal(0, state.ReadInt());

                // Three refused attempts by the plain player: only the last reply (the role
                // change) is read, while the kick and ban are checked by their effects, the target
                // still being connected and the ban list empty.
                Do(player, "kick", "Steam_7503");
                Do(player, "ban", "Steam_7503");
                Do(player, "admin", "Steam_7502");
                Assert.Equal("Refused: only admins can change roles", Said(toPlayer));
                Assert.NotNull(ZNet.instance.GetPeer(7503));
                Assert.Empty(ZNet.instance.Banned);
                Assert.DoesNotContain("Steam_7502", ZNet.instance.GetAdminList());

                // The admin promotes by bare uid "7502"; the reply names "Steam_7502", and that ID
                // lands in the moderators file.
                Do(admin, "moderator", "7502");
                Assert.Equal("Done: moderator Steam_7502", Said(toAdmin));
                Assert.Contains("Steam_7502", File.ReadAllLines(mods));
                // Cleared so Single below sees only the reply to this new ask.
                toPlayer.Clear();
                ZRoutedRpc.instance.Deliver(player.m_rpc, 7502, "HF_StaffAsk");
                Assert.Equal((int)Staff.Role.Moderator, toPlayer.Calls("HF_StaffState").Single().ReadPackage().ReadInt());

                // As moderator the player may kick but not ban, and may not kick staff: 7501 is an
                // admin so that kick is refused, while kicking the plain target 7503 removes its
                // peer.
                Do(player, "ban", "Steam_7503");
                Assert.Equal("Refused: only admins can ban", Said(toPlayer));
                Do(player, "kick", "Steam_7501");
                Assert.Equal("Refused: moderators can't kick staff", Said(toPlayer));
                Do(player, "kick", "Steam_7503");
                Assert.Null(ZNet.instance.GetPeer(7503));

                // A ban followed by an unban leaves the ban list empty again.
                Do(admin, "ban", "Steam_7503");
                Assert.Contains("Steam_7503", ZNet.instance.Banned);
                Do(admin, "unban", "Steam_7503");
                Assert.Empty(ZNet.instance.Banned);

                // Promoting to admin moves the ID from the moderators file to the admin list;
                // demoting to player then takes it off the admin list.
                Do(admin, "admin", "Steam_7502");
                Assert.Contains("Steam_7502", ZNet.instance.GetAdminList());
                Assert.DoesNotContain("Steam_7502", File.ReadAllLines(mods));
                Do(admin, "player", "Steam_7502");
                Assert.DoesNotContain("Steam_7502", ZNet.instance.GetAdminList());
            }
            finally
            {
                // Admin flags, the ban and the moderators file are put back before the peers
                // leave.
                ZNet.instance.SetAdmin("Steam_7501", false);
                ZNet.instance.SetAdmin("Steam_7502", false);
                ZNet.instance.Unban("Steam_7503");
                if (had != null) File.WriteAllLines(mods, had); else File.Delete(mods);
                CoreKit.Leave(admin, player, target);
            }
        }

        [Fact]
        public void AnOpenPanelIsAMenuToTheGame()
        {
            Boot.World();
            Assert.False(Menu.IsVisible());
            // F7 toggles the settings panel; while it is open the game's Menu is expected to
            // report visible and active. The finally presses F7 again only if the panel is still
            // open, so a failed assertion does not leave it open.
            Boot.Press(KeyCode.F7);
            try
            {
                Assert.True(SettingsPanel.IsOpen);
                Assert.True(Menu.IsVisible());
                Assert.True(Menu.IsActive());
            }
            finally { if (SettingsPanel.IsOpen) Boot.Press(KeyCode.F7); }
            // Once closed, the menu reports hidden again.
            Assert.False(SettingsPanel.IsOpen);
            Assert.False(Menu.IsVisible());
        }

        [Fact]
        public void ModulesEnableAtTheMainMenuAndLogosAreSkippedWithSkipIntro()
        {
            Boot.World();
            var log = Boot.Log.ToList();
            // The load banner must appear in the log before the first "enabled" line, showing
            // modules are enabled after the plug-in has loaded.
            Assert.True(log.FindIndex(l => l.Contains("===== Ixrilio 1.1.160 loaded")) < log.FindIndex(l => l.Contains("Ixrilio: enabled ")));
            // ModuleManager.Ready confirms that module start-up has finished by this point.
            Assert.True(ModuleManager.Ready);

            // Harmony field ref to SceneLoader's private _showLogos flag.
            var logos = AccessTools.FieldRefAccess<SceneLoader, bool>("_showLogos");
            var skip = (ModOption<bool>)Options.Find("SkipIntro", "SkipLogos");
            // Makes a fresh SceneLoader, runs one frame so its Start and any patch on it act,
            // reads the flag and destroys the object.
            bool Shown()
            {
                var go = new GameObject("CoreTest_SceneLoader");
                var loader = go.AddComponent<SceneLoader>();
                Boot.Frames(1);
                bool shown = logos(loader);
                Object.Destroy(go);
                return shown;
            }
            // With SkipLogos on, as the finally leaves it, logos are not shown; turning it off
            // shows them.
            Assert.False(Shown());
            skip.Value = false;
            try { Assert.True(Shown()); }
            finally { skip.Value = true; }
        }

        [Fact]
        public void AStuckUnlockQueueIsCleared()
        {
            Boot.World();
            var hud = MessageHud.instance;
            // The HUD's unlock-message slots and counter are private; the list reference and count
            // ref let the test fake a stuck queue of one extra slot with a count of 3.
            var slots = AccessTools.FieldRefAccess<MessageHud, List<GameObject>>("m_unlockMessages")(hud);
            var count = AccessTools.FieldRefAccess<MessageHud, int>("m_unlockMsgCount");
            var slot = new GameObject("CoreTest_UnlockSlot");
            slots.Add(slot);
            count(hud) = 3;
            try
            {
                // After two frames the slot is expected to be out of the list and destroyed, where
                // Unity's == null is true for a destroyed object, and the count to be 0. The
                // finally drops any destroyed entries left in the list.
                Boot.Frames(2);
                Assert.DoesNotContain(slot, slots);
                Assert.True(slot == null);
                Assert.Equal(0, count(hud));
            }
            finally { slots.RemoveAll(s => s == null); }
        }

        [Fact]
        public void BrokenRecipesAreRemovedWhenTheItemTableWakes()
        {
            Boot.World();
            // After the item table wakes, the HF_ recipe with a null resource and the recipe with
            // no item are gone, while the non-HF recipe with the same null resource stays, and the
            // removal is logged by name.
            var names = ObjectDB.instance.m_recipes.Select(r => r.name).ToList();
            Assert.DoesNotContain("Recipe_HF_CoreTestBroken", names);
            Assert.DoesNotContain("Recipe_CoreTestNoItem", names);
            Assert.Contains("Recipe_CoreTestVanilla", names);
            Assert.Contains(Boot.Log, l => l.Contains("Removed broken recipe(s)") && l.Contains("Recipe_HF_CoreTestBroken"));
        }

        [Fact]
        public void AContainerMarksDiscoveredOnlyForTheSendersOwnName()
        {
            var p = Boot.World();
            var chest = Object.Instantiate(ZNetScene.instance.GetPrefab("CoreTest_Chest"), p.transform.position + Vector3.right * 3f, Quaternion.identity);
            var peer = Boot.Peer(7601, "Other");
            try
            {
                var nv = chest.GetComponent<ZNetView>();
                // ZDO key for the local player's name: the stable hash of "Discovered_" plus that
                // name, matching the int the RPC carries.
                int key = ("Discovered_" + p.GetPlayerName()).GetStableHashCode();
                // Peer 7601 sends the local player's key; since it is not the sender's own name,
                // the flag stays unset.
                ZRoutedRpc.instance.Deliver(peer.m_rpc, 7601, nv.GetZDO().m_uid, "discovered", key);
                Assert.False(nv.GetZDO().GetBool(key));
                // Local calls: the key for the name "Someone" is ignored, while the local player's
                // own key is set.
                nv.InvokeRPC("discovered", ("Discovered_Someone").GetStableHashCode());
                nv.InvokeRPC("discovered", key);
                Assert.True(nv.GetZDO().GetBool(key));
                Assert.False(nv.GetZDO().GetBool(("Discovered_Someone").GetStableHashCode()));
            }
            finally
            {
                CoreKit.Leave(peer);
                ZNetScene.instance.Destroy(chest);
            }
        }

        [Fact]
        public void ObjectsOfRemovedFeaturesAreSkippedAndKnarrsHeldWhileTheirPrefabIsMissing()
        {
            var p = Boot.World();
            // Takes the Knarr prefab out of the scene's name table, keeping it to restore, so the
            // Knarr ZDO below has no prefab to build.
            var named = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs")(ZNetScene.instance);
            int knarr = "HF_Knarr".GetStableHashCode();
            named.TryGetValue(knarr, out var keep);
            named.Remove(knarr);
            // A ZDO for a removed feature's prefab and a Knarr ZDO, placed four units either side
            // of the player.
            var legacy = ZDOMan.instance.CreateNewZDO(p.transform.position + Vector3.forward * 4f, "HF_FishFarm".GetStableHashCode());
            var ship = ZDOMan.instance.CreateNewZDO(p.transform.position + Vector3.back * 4f, knarr);
            try
            {
                // After five frames the removed-feature ZDO is expected to be destroyed, while the
                // Knarr ZDO stays in the manager uncreated, each with its own log line.
                Boot.Frames(5);
                Assert.Null(ZDOMan.instance.GetZDO(legacy.m_uid));
                Assert.Contains(Boot.Log, l => l.Contains("[Legacy] this save has objects from removed features"));
                Assert.Same(ship, ZDOMan.instance.GetZDO(ship.m_uid));
                Assert.False(ship.Created);
                Assert.Contains(Boot.Log, l => l.Contains("[Knarr] this world has Knarr ship(s) but the Knarr is not in this build"));
            }
            finally
            {
                // Puts the Knarr prefab back and destroys the test ship if it still exists.
                if (keep != null) named[knarr] = keep;
                if (ZDOMan.instance.GetZDO(ship.m_uid) != null) ZDOMan.instance.DestroyZDO(ship);
            }
        }

        [Fact]
        public void ItemsBeyondTheGridAreKeptAtLoad()
        {
            var p = Boot.World();
            var inv = p.GetInventory();
            // Field ref to the private grid height, used to shrink the grid before load and to
            // restore it.
            var height = AccessTools.FieldRefAccess<Inventory, int>("m_height");
            // The player's state before the test, reloaded in finally.
            var own = new ZPackage();
            p.Save(own);
            int rows = inv.GetHeight();
            // ItemDrop count before loading, to show the out-of-grid item was not dropped into the
            // world.
            int drops = Object.FindObjectsOfType<ItemDrop>().Length;
            try
            {
                inv.RemoveAll();
                var wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
                wood.m_stack = 5;
                wood.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Wood");
                // Five Wood at column 2, row 5; with the height later cut to VanillaRows, this row
                // lies outside the grid, and the load must grow the inventory beyond 5 rows to
                // keep it.
                Assert.True(inv.AddItem(wood, 5, 2, 5, false));
                var save = new ZPackage();
                p.Save(save);
                inv.RemoveAll();
                // Shrinks the grid to the vanilla row count before loading, the case the vanilla
                // size check would reject.
                height(inv) = BackpackModule.VanillaRows;

                // Loads from a copy of the saved bytes: the item is expected back at (2, 5) with
                // its stack of 5, the height above 5, no new drops and a log line saying the
                // vanilla check was skipped.
                p.Load(new ZPackage(save.GetArray()));
                var kept = inv.GetItemAt(2, 5);
                Assert.NotNull(kept);
                Assert.Equal(5, kept.m_stack);
                Assert.True(inv.GetHeight() > 5);
                Assert.Equal(drops, Object.FindObjectsOfType<ItemDrop>().Length);
                Assert.Contains(Boot.Log, l => l.Contains("[Bags] vanilla inventory-size check skipped"));
            }
            finally
            {
                // Reloads the saved original and restores the row count.
                p.Load(new ZPackage(own.GetArray()));
                height(inv) = rows;
            }
        }

        [Fact]
        public void TheKilnAsksBeforeBurningWoodThatIsNotPlain()
        {
            var p = Boot.World();
            var kiln = Object.Instantiate(ZNetScene.instance.GetPrefab("charcoal_kiln"), p.transform.position + Vector3.right * -3f, Quaternion.identity);
            var inv = p.GetInventory();
            try
            {
                // The kiln's ZDO holds queued items as item0, item1 and so on, plus a queued
                // count.
                var zdo = kiln.GetComponent<ZNetView>().GetZDO();
                var sw = kiln.GetComponent<Smelter>().m_addOreSwitch;
                inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 1);
                inv.AddItem(ObjectDB.instance.GetItemPrefab("FineWood"), 1);

                // Plain Wood goes straight in with no dialog.
                Assert.True(sw.UseItem(p, inv.GetItem("$item_wood")));
                Assert.Equal("Wood", zdo.GetString("item0"));
                Assert.False(KilnGuard.Confirm.IsOpen);

                // FineWood is refused at first: UseItem returns false, the confirmation opens, and
                // the queue still holds only the Wood.
                Assert.False(sw.UseItem(p, inv.GetItem("$item_finewood")));
                Assert.True(KilnGuard.Confirm.IsOpen);
                Assert.Equal(1, zdo.GetInt("queued"));
                // Clicks the Yes button on the HF_KilnConfirm canvas, which queues the FineWood as
                // item1, raises the count to 2 and takes it from the inventory.
                Object.FindObjectsOfType<Button>().First(b => b.GetComponentInParent<Canvas>()?.name == "HF_KilnConfirm" && b.GetComponentInChildren<TMPro.TMP_Text>()?.text == "Yes").onClick.Invoke();
                Assert.False(KilnGuard.Confirm.IsOpen);
                Assert.Equal(2, zdo.GetInt("queued"));
                Assert.Equal("FineWood", zdo.GetString("item1"));
                Assert.Equal(0, inv.CountItems("$item_finewood"));
            }
            finally
            {
                // Removes up to 99 of each wood so none of this test's items remain.
                inv.RemoveItem("$item_wood", 99);
                inv.RemoveItem("$item_finewood", 99);
                ZNetScene.instance.Destroy(kiln);
            }
        }
    }
}
