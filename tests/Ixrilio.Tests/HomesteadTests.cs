/*
 * Tests base-building tools: copying an area and pasting it through a placement ghost, packing a
 * base into a shipment kept in a per-world ledger file, and unpacking that shipment elsewhere with
 * a cargo crate. They also cover emote hotkeys bound in a window and the ledger, crate-filling and
 * key-combo logic on their own. Zdos lists the world objects of a prefab and Clear destroys them;
 * Place instantiates a piece with an optional owner; Click presses a visible button chosen by its
 * parent's name, and optionally its row, and then runs two frames. The world tests cancel the
 * ghost, move the player back and clear their prefabs in finally.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Ixrilio.Core;
using Ixrilio.Modules;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Xunit;

namespace Ixrilio.Tests
{
    class HomesteadContent : IWorldContent
    {
        public void Register(ObjectDB db, ZNetScene scene)
        {
            Content.Prefab(scene, "woodwall", typeof(Piece));
            Content.Prefab(scene, "piece_chest_wood", typeof(Piece), typeof(Container));
            Content.Prefab(scene, "CargoCrate", typeof(Container));
            Content.Item(db, scene, "Wood");
        }
    }

    public class HomesteadTests
    {
        static List<ZDO> Zdos(string prefab)
        {
            var list = new List<ZDO>();
            int i = 0;
            // The iterative call returns false until it has gone through everything, with i as its
            // cursor, so the empty loop repeats until the list is complete.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, list, ref i)) { }
            return list;
        }

        static void Clear(string prefab)
        {
            foreach (var z in Zdos(prefab)) ZDOMan.instance.DestroyZDO(z);
            // Two frames let the destroyed objects leave the scene before the next check.
            Boot.Frames(2);
        }

        static GameObject Place(string prefab, Vector3 at, long creator = 0)
        {
            var go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            // A creator of 0 leaves the piece without an owner.
            if (creator != 0) go.GetComponent<Piece>().SetCreator(creator);
            return go;
        }

        static void Click(string name, string row = null)
        {
            // Requiring activeInHierarchy skips same-named buttons in hidden windows.
            var b = Object.FindObjectsOfType<Button>().First(x => x.gameObject.activeInHierarchy && x.transform.parent.name == name
                && (row == null || x.transform.parent.parent.name == row));
            b.onClick.Invoke();
            Boot.Frames(2);
        }

        [Fact]
        public void AreaCopyPastesTheCopiedPiecesThroughTheGhost()
        {
            var p = Boot.World();
            Vector3 home = p.transform.position;
            try
            {
                // Three walls at x offsets 0, 2 and 4 and z 1 all lie within the copy argument of
                // 5 given next.
                for (int i = 0; i < 3; i++) Place("woodwall", home + new Vector3(i * 2f, 0f, 1f));
                Boot.Command("hf_areacopy copy 5");
                Boot.Command("hf_areacopy paste");
                Assert.True(HomesteadModule.Ghost.Active);
                // The player moves 40 units along x before confirming, so the pasted copy is
                // placed at the new position.
                p.transform.position = home + new Vector3(40f, 0f, 0f);
                Boot.Press(KeyCode.Return);
                Assert.False(HomesteadModule.Ghost.Active);
                var walls = Zdos("woodwall");
                // The three originals stay, and three new walls lie at least 35 units further
                // along x.
                Assert.Equal(6, walls.Count);
                Assert.Equal(3, walls.Count(z => z.GetPosition().x >= home.x + 35f));
            }
            finally
            {
                HomesteadModule.Ghost.Cancel();
                p.transform.position = home;
                Clear("woodwall");
            }
        }
    
        [Fact]
        public void PackedBaseUnpacksElsewhereWithItsPiecesAndCrates()
        {
            var p = Boot.World();
            Vector3 home = p.transform.position;
            long me = p.GetPlayerID();
            try
            {
                Place("woodwall", home + new Vector3(2f, 0f, 0f), me);
                Place("woodwall", home + new Vector3(4f, 0f, 0f), me);
                var chest = Place("piece_chest_wood", home + new Vector3(0f, 0f, 3f), me).GetComponent<Container>();
                chest.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Wood"), 30);
                HomesteadModule.PackSummary.Open();
                Click("Pack");
                Boot.Frames(3);
                Assert.Empty(Zdos("woodwall"));
                Assert.Empty(Zdos("piece_chest_wood"));
                string file = Path.Combine(Paths.ConfigPath, "Ixrilio", "Homestead", ZNet.instance.GetWorldName() + ".txt");
                // The ledger file is named after the world; packing must leave exactly one Stored
                // shipment totalling the chest's 30 wood.
                var shipment = ShipmentLedger.Parse(File.ReadAllText(file)).All.Values.Single(s => s.State == ShipmentLedger.State.Stored);
                Assert.Equal(30, shipment.Total);

                Vector3 there = home + new Vector3(50f, 0f, 0f);
                p.transform.position = there;
                HomesteadModule.BpWindow.Open();
                Boot.Frames(2);
                Click("Unpack");
                Click("Place");
                Assert.True(HomesteadModule.Ghost.Active);
                Boot.Press(KeyCode.Return);
                Boot.Frames(3);
                var walls = Zdos("woodwall");
                Assert.Equal(2, walls.Count);
                // Every unpacked wall and chest keeps the packing player as its creator.
                Assert.All(walls.Concat(Zdos("piece_chest_wood")), z => Assert.Equal(me, z.GetLong(ZDOVars.s_creator, 0L)));
                Assert.All(walls, z => Assert.True(z.GetPosition().x > there.x));
                var crate = Zdos("CargoCrate").Single();
                // The crate is tied to its shipment by id, and its serialized items must load back
                // as the 30 wood.
                Assert.Equal(shipment.Id, crate.GetString("HF_crate_ship", ""));
                var inv = new Inventory("crate", null, 8, 4);
                inv.Load(new ZPackage(crate.GetString(ZDOVars.s_items, "")));
                Assert.Equal(30, inv.CountItems("$item_wood"));
                Assert.Equal(ShipmentLedger.State.Delivered, ShipmentLedger.Parse(File.ReadAllText(file)).All[shipment.Id].State);

                // Unpacking the delivered shipment a second time must add nothing: two walls and
                // one crate remain.
                ZRoutedRpc.instance.InvokeRoutedRPC("HF_HS_Unpack", shipment.Id, home, 0f);
                Boot.Frames(2);
                Assert.Equal(2, Zdos("woodwall").Count);
                Assert.Single(Zdos("CargoCrate"));
            }
            finally
            {
                HomesteadModule.Ghost.Cancel();
                p.transform.position = home;
                Clear("woodwall");
                Clear("piece_chest_wood");
                Clear("CargoCrate");
            }
        }
    
        [Fact]
        public void EmoteHotkeyBoundInTheWindowPlaysAndAGameKeyIsRefused()
        {
            var p = Boot.World();
            var keys = Options.Find("KeyBindings", "EmoteKeys");
            try
            {
                KeyBindingsModule.Window.Open();
                // Pressing a row's Key button starts a capture; the next press with its modifier
                // is stored in the option as "emote=combo".
                Click("Key", "Emote_wave");
                Boot.Frames(2);
                Boot.Press(KeyCode.J, KeyCode.LeftShift);
                Assert.Equal("wave=Shift+J", keys.Boxed);

                Click("Key", "Emote_cheer");
                Boot.Frames(2);
                // A key the game itself uses is refused: the stored binds stay as they were and
                // the status line says why.
                Boot.Press(KeyCode.Alpha1);
                Assert.Equal("wave=Shift+J", keys.Boxed);
                var status = Object.FindObjectsOfType<TextMeshProUGUI>().First(t => t.transform.parent.name == "Status");
                Assert.Contains("is a key the game uses", status.text);

                KeyBindingsModule.Window.Close();
                // With the window closed, the bound combo plays its emote.
                Boot.Press(KeyCode.J, KeyCode.LeftShift);
                Assert.Equal("wave", p.Emote);
            }
            finally
            {
                KeyBindingsModule.Window.Close();
                keys.Reset();
            }
        }
    
        [Fact]
        public void LedgerKeepsItemsThroughItsFileAndRecoversAPackCutShort()
        {
            var item = new ShipmentLedger.Item { Prefab = "Wood", Stack = 7, Custom = { ["HF_Dye"] = "0.1;0.2;0.3|;%=,x" } };
            var l = new ShipmentLedger();
            // The owner name holds a tab and a pipe, and the item's custom value holds separator
            // characters; both must come back unchanged after Serialize and Parse.
            l.BeginPack("done", "Steam_1", 1, "Host\t|", "", new[] { "1:1" }, new[] { item }, 0);
            l.BeginPack("cut", "Steam_1", 1, "Host", "", new[] { "1:2" }, new ShipmentLedger.Item[0], 0);
            var back = ShipmentLedger.Parse(l.Serialize());
            Assert.Equal("Host\t|", back.All["done"].OwnerName);
            Assert.Equal(item.Custom, back.All["done"].Items.Single().Custom);
            // With the check true only for the cut pack's token "1:2", Recover rolls that pack
            // back and leaves the finished one Stored.
            back.Recover(tok => tok == "1:2", 1);
            Assert.Equal(ShipmentLedger.State.Stored, back.All["done"].State);
            Assert.Equal(ShipmentLedger.State.RolledBack, back.All["cut"].State);
        }

        [Fact]
        public void CrateTakesWhatFitsInWholeStacksAndLeavesTheRest()
        {
            Boot.World();
            var wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData;
            var crate = new Inventory("crate", null, 2, 1);
            // A 2 × 1 crate asked for three full stacks takes two and returns that amount; the
            // third stack is left out.
            Assert.Equal(2 * wood.m_shared.m_maxStackSize, HomesteadLogic.AddInto(crate, wood, 3 * wood.m_shared.m_maxStackSize));
            Assert.Equal(2, crate.NrOfItems());
        }

        [Fact]
        public void CombosReadBackAsWrittenAndMatchOnlyTheirOwnModifiers()
        {
            foreach (var c in new[] { new KeyCombo(KeyCode.Alpha9, KeyCombo.Ctrl), new KeyCombo(KeyCode.Keypad5, 0), new KeyCombo(KeyCode.J, KeyCombo.Shift | KeyCombo.Alt) })
                Assert.Equal(c, KeyCombo.Parse(c.ToString()));
            var binds = KeyCombo.ParseBinds("wave=Shift+J;cheer=Num5");
            Assert.Equal(binds, KeyCombo.ParseBinds(KeyCombo.FormatBinds(binds)));
            // A Shift-only bind does not match while Ctrl is also held, so extra modifiers count.
            Assert.False(binds["wave"].Matches(true, KeyCombo.Shift | KeyCombo.Ctrl));
            // Alpha1 with Shift still counts as sharing a key the game uses.
            Assert.True(new KeyCombo(KeyCode.Alpha1, KeyCombo.Shift).SharesVanillaKey());
        }
    }
}
