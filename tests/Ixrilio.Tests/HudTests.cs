using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.Modules.Hud;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Ixrilio.Tests
{
    class HudContent : IWorldContent
    {
        public void Register(ObjectDB db, ZNetScene scene)
        {
            Content.Item(db, scene, "Resin");
            Content.Item(db, scene, "CookedMeat", ItemDrop.ItemData.ItemType.Consumable);
        }
    }

    public class HudTests
    {
        static Transform Canvas() =>
            Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).FirstOrDefault(c => c.name == "HF_Hud")?.transform;

        [Fact]
        public void TheHudCanvasHoldsThePlayerTargetBuffAndActionBarFrames()
        {
            Boot.World();
            var hud = Canvas();
            Assert.NotNull(hud);
            Assert.NotNull(hud.Find("TargetFrame"));
            foreach (var id in new[] { "PlayerFrame", "BuffFrame", "ActionBar" })
                Assert.True(hud.Find(id).gameObject.activeSelf, id);
        }

        [Fact]
        public void PlayerFrameHealthBarFollowsThePlayersHealthAfterDamage()
        {
            var p = Boot.World();
            float was = p.GetHealth();
            try
            {
                p.SetHealth(p.GetMaxHealth());
                // Area holds the ghost, then the fill.
                var fill = Canvas().Find("PlayerFrame/Bars").GetChild(1).Find("Area").GetComponentsInChildren<Image>().Last(i => i.name == "Fill");
                Boot.Frames(60);
                Assert.Equal(1f, fill.fillAmount, 2);
                var hit = new HitData();
                hit.m_damage.m_damage = p.GetMaxHealth() * 0.4f;
                p.Damage(hit);
                Boot.Frames(120);
                Assert.InRange(p.GetHealthPercentage(), 0.01f, 0.99f);
                Assert.Equal(p.GetHealthPercentage(), fill.fillAmount, 2);
            }
            finally { p.SetHealth(was); }
        }

        [Fact]
        public void AFrameDraggedInEditModeSavesItsPosition()
        {
            Boot.World();
            var px = (ModOption<float>)Options.Find("HUD Player Frame", "PosX");
            var py = (ModOption<float>)Options.Find("HUD Player Frame", "PosY");
            float x0 = px.Value, y0 = py.Value;
            try
            {
                Boot.Press(HudModule.UnlockFramesKey.Value);
                Assert.True(HudModule.EditMode);
                var corners = new Vector3[4];
                ((RectTransform)Canvas().Find("PlayerFrame/EditOverlay")).GetWorldCorners(corners);
                var at = (corners[0] + corners[2]) / 2f;
                Input.SetMouse(at);
                Input.SetKey(KeyCode.Mouse0, true);
                Boot.Frames(1);
                Assert.Equal("PlayerFrame", HudModule.Dragging?.Id);
                Input.SetMouse(at + new Vector3(100f, -50f));
                Boot.Frames(2);
                Input.SetKey(KeyCode.Mouse0, false);
                Boot.Frames(1);
                Assert.Null(HudModule.Dragging);
                // From 24,-24, on the 8-unit grid.
                Assert.Equal((128f, -72f), (px.Value, py.Value));
            }
            finally
            {
                Input.SetKey(KeyCode.Mouse0, false);
                Input.SetMouse(Vector3.zero);
                if (HudModule.EditMode) Boot.Press(HudModule.UnlockFramesKey.Value);
                px.Value = x0;
                py.Value = y0;
            }
        }

        [Fact]
        public void DisablingTheModuleRemovesTheFramesAndGivesBackTheGamesOwn()
        {
            Boot.World();
            var m = Boot.Module("WarbandHUD");
            var hud = global::Hud.instance;
            var old = hud.m_healthPanel;
            var panel = new GameObject("healthpanel", typeof(RectTransform));
            panel.transform.SetParent(hud.transform, false);
            hud.m_healthPanel = (RectTransform)panel.transform;
            try
            {
                Boot.Frames(2);
                Assert.False(panel.activeSelf);
                m.Enabled.Value = false;
                Boot.Frames(2);
                Assert.Null(Canvas());
                Assert.True(panel.activeSelf);
            }
            finally
            {
                m.Enabled.Value = true;
                hud.m_healthPanel = old;
                Object.Destroy(panel);
                Boot.Frames(1);
            }
        }

        [Fact]
        public void CraftFilterNarrowsTheRecipeListWhileTheModuleIsOn()
        {
            Boot.World();
            var m = Boot.Module("WarbandHUD");
            var gui = InventoryGui.instance;
            var old = gui.m_crafting;
            var panel = new GameObject("Crafting", typeof(RectTransform));
            panel.transform.SetParent(gui.transform, false);
            gui.m_crafting = (RectTransform)panel.transform;
            var update = AccessTools.Method(typeof(InventoryGui), "UpdateRecipeList");
            List<string> Listed()
            {
                var recipes = new[] { "Resin", "CookedMeat" }.Select(n =>
                {
                    var r = ScriptableObject.CreateInstance<Recipe>();
                    r.m_item = ObjectDB.instance.GetItemPrefab(n).GetComponent<ItemDrop>();
                    return r;
                }).ToList();
                update.Invoke(gui, new object[] { recipes });
                return recipes.Select(r => r.m_item.name).ToList();
            }
            void Tab(string name) =>
                gui.m_crafting.Find("HF_CraftFilter/Row/" + name).GetComponentInChildren<Button>().OnPointerClick(new PointerEventData(null));
            try
            {
                gui.Show(null);
                Boot.Frames(2);
                Tab("Tab_Food");
                Assert.Equal(new[] { "CookedMeat" }, Listed());
                m.Enabled.Value = false;
                Assert.Equal(2, Listed().Count);
            }
            finally
            {
                m.Enabled.Value = true;
                Boot.Frames(1);
                Tab("Tab_All");
                gui.Hide();
                gui.m_crafting = old;
                Object.Destroy(panel);
                Boot.Frames(1);
            }
        }
    }
}
