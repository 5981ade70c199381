/*
 * Registers a hammer with a piece table, a few items and a workbench, then checks that the
 * plug-in's items, status effect and pieces are in the item table and scene, that its pieces
 * appear in the hammer's "Can Build" tab, and that the hf_give and hf_unlockall commands list,
 * give and teach them. The tests take away the items, equipment, flag and learned recipe they
 * added in finally blocks.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;
using Xunit;

namespace Ixrilio.Tests
{
    class CorePiecesContent : IWorldContent
    {
        public void Register(ObjectDB db, ZNetScene scene)
        {
            var hammer = Content.Item(db, scene, "Hammer", ItemDrop.ItemData.ItemType.Tool, maxStack: 1);
            // An empty piece table under the content holder is created only if the hammer has
            // none, giving the plug-in a table to add its pieces to.
            if (hammer.m_itemData.m_shared.m_buildPieces == null)
            {
                var table = new GameObject("_HammerPieceTable");
                table.transform.SetParent(Content.Holder, false);
                hammer.m_itemData.m_shared.m_buildPieces = table.AddComponent<PieceTable>();
            }
            Content.Item(db, scene, "CapeDeerHide", ItemDrop.ItemData.ItemType.Shoulder, maxStack: 1);
            Content.Item(db, scene, "LeatherScraps");
            Content.Item(db, scene, "DeerHide");
            var bench = Content.Prefab(scene, "piece_workbench", typeof(CraftingStation));
            bench.GetComponent<CraftingStation>().m_name = "$piece_workbench";
        }
    }

    public class CorePiecesTests
    {
        /// <summary>
        /// Field ref to the player's private set of known recipes, which holds names such as
        /// "Wanderer's Pack".
        /// </summary>
        static readonly AccessTools.FieldRef<Player, HashSet<string>> known = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");

        [Fact]
        public void IxrilioPiecesItemsAndEffectsAreRegisteredAndShowInTheHammerTabs()
        {
            var p = Boot.World();
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("HF_WanderersPack"));
            Assert.NotNull(ZNetScene.instance.GetPrefab("HF_WanderersPack"));
            Assert.Contains(ObjectDB.instance.m_StatusEffects, se => se != null && se.name == "HF_WellFed");
            Assert.NotNull(ZNetScene.instance.GetPrefab("HF_GraveCross_Wood"));
            var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Contains(table.m_pieces, g => g.name == "HF_GraveCross_Wood");

            var inv = p.GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
            var hammer = inv.GetItem("$item_hammer");
            // The no-placement-cost flag is set so resources do not limit which pieces Refresh
            // lists as available.
            var noCost = AccessTools.FieldRefAccess<Player, bool>("m_noPlacementCost");
            try
            {
                p.EquipItem(hammer);
                noCost(p) = true;
                PieceKit.Refresh();
                Assert.Contains(table.m_availablePieces, x => x.name == "HF_GraveCross_Wood");

                // Builds the by-usage list's tags from the table, finds the tab whose display name
                // is "Can Build" and expects the grave cross among its pieces.
                var menu = new ByUsagePieceList();
                menu.UpdateAvailableTags(table);
                var tabs = AccessTools.FieldRefAccess<ByUsagePieceList, List<int>>("m_availableTags")(menu);
                int at = Enumerable.Range(0, tabs.Count).First(i => menu.GetTagDisplayName(i) == "Can Build");
                var shown = new List<Piece>();
                menu.GetAvailablePiecesWithTag(table, tabs[at], shown);
                Assert.Contains(shown, x => x.name == "HF_GraveCross_Wood");
            }
            finally
            {
                // Clears the flag, unequips and removes the hammer given above.
                noCost(p) = false;
                p.UnequipItem(hammer, false);
                inv.RemoveItem(hammer);
            }
        }

        [Fact]
        public void GiveListsAndGivesIxrilioItemsAndUnlockAllLearnsTheirRecipes()
        {
            var p = Boot.World();
            var inv = p.GetInventory();
            // Counted by display name, the same name the give and unlock checks use.
            int before = inv.CountItems("Wanderer's Pack");
            try
            {
                var list = Boot.Command("hf_give");
                Assert.Contains(list, l => l.StartsWith("HF items: ") && l.Contains("HF_WanderersPack"));

                // Giving 3 raises the count by exactly 3; an unknown prefab gets an error pointing
                // to hf_give.
                Assert.Equal("gave 3 x HF_WanderersPack", Boot.Command("hf_give HF_WanderersPack 3").Last());
                Assert.Equal(before + 3, inv.CountItems("Wanderer's Pack"));
                Assert.EndsWith("not an item prefab (run hf_give for the list)", Boot.Command("hf_give HF_Nothing").Last());

                // hf_unlockall is expected to learn the pack's recipe and give one more pack, so
                // the count ends at before + 4.
                var said = Boot.Command("hf_unlockall").Last();
                Assert.Matches(@"^hf_unlockall: [1-9]\d* recipes learned, [1-9]\d* items given$", said);
                Assert.Contains("Wanderer's Pack", known(p));
                Assert.Equal(before + 4, inv.CountItems("Wanderer's Pack"));
            }
            finally
            {
                // Forgets the recipe and removes only the packs this test added.
                known(p).Remove("Wanderer's Pack");
                inv.RemoveItem("Wanderer's Pack", inv.CountItems("Wanderer's Pack") - before);
            }
        }
    }
}
