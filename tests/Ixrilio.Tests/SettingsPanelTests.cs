/*
 * Drives the settings window through simulated key presses and button clicks. The first test opens
 * it with F7 and checks that every category and page from F7Catalog appears as a named child. It
 * then switches LootFilter off and on with its row, drags the title bar, checks that the position
 * holds after the window is closed and opened again, and closes the window with F7 and then with
 * Escape. The second test makes the world a client without admin rights and checks that the synced
 * switch refuses edits, that the admin page is gone, and that the Social window takes the first
 * Escape. Both tests restore module state, panel position and the server flag in finally blocks.
 */
using System.Linq;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Ixrilio.Tests
{
    /// <summary>
    /// World content whose Register adds no game objects and only builds a named font asset from a
    /// blank 64x64 Alpha8 atlas with a distance-field material.
    /// </summary>
    class SettingsContent : IWorldContent
    {
        // The game's own font, loaded with its assets (the stand-in holds assets weakly). Without one every label
        // the windows build searches all objects for a fallback font.
        static TMP_FontAsset font;

        public void Register(ObjectDB db, ZNetScene scene)
        {
            var atlas = new Texture2D(64, 64, TextureFormat.Alpha8, false);
            // Kept in a static field so the created asset stays referenced after Register returns.
            font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = "Norse";
            font.atlasTextures = new[] { atlas };
            font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { mainTexture = atlas };
        }
    }

    public class SettingsPanelTests
    {
        /// <summary>
        /// FindObjectsOfType skips inactive objects, so this returns null for a canvas whose object
        /// is disabled.
        /// </summary>
        static Canvas Window(string name) => Object.FindObjectsOfType<Canvas>().FirstOrDefault(c => c.name == name);

        /// <summary>
        /// Matches the root itself and any descendant by exact name, skipping inactive ones, so a
        /// hidden page counts as missing.
        /// </summary>
        static Transform Child(Component root, string name) => root.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == name);

        /// <summary>
        /// Calls the handler directly with no event system; a fresh PointerEventData uses the left
        /// button, which Button accepts as a click.
        /// </summary>
        static void Click(Component c) => c.GetComponentInChildren<Button>().OnPointerClick(new PointerEventData(null));

        // LootFilter's switch: a synced option, on the Server Settings page under its module's folded section.
        static ToggleRow LootSwitch(Canvas root, Core.Module m)
        {
            Click(Child(root, "Page_AdminSettings"));
            // The row exists only while its section is unfolded, and clicking an open section
            // would fold it, so the section is clicked only when the row is not found.
            if (!Object.FindObjectsOfType<ToggleRow>().Any(r => r.Option == m.Enabled)) Click(Child(root, "Section_Gatherer's Ward"));
            return Object.FindObjectsOfType<ToggleRow>().First(r => r.Option == m.Enabled);
        }

        [Fact]
        public void F7ShowsTheCategoriesAToggleSwitchesItsModuleAndF7OrEscapeCloses()
        {
            Boot.World();
            var m = Boot.Module("LootFilter");
            // The drag below changes these values, so they are saved here and put back in the
            // finally block.
            float x = SettingsPanel.PanelX.Value, y = SettingsPanel.PanelY.Value;
            try
            {
                Boot.Press(KeyCode.F7);
                Assert.True(SettingsPanel.IsOpen);
                var root = Window("HF_Settings");
                Assert.All(F7Catalog.Group(), g =>
                {
                    Assert.NotNull(Child(root, "Category_" + g.Item1));
                    Assert.All(g.Item2, p => Assert.NotNull(Child(root, "Page_" + p)));
                });

                var row = LootSwitch(root, m);
                Click(row);
                Assert.False(m.Enabled.Value);
                Assert.False(m.Active);
                Click(row);
                Assert.True(m.Active);

                // The title dragged by (+120, -60): the window stays there, closed and opened again.
                var bar = root.GetComponentInChildren<Draggable>();
                // The target is worked out before the drag; a pointer moving from (0,0) to
                // (120,-60) should move the window by the same amount.
                Vector2 to = bar.Target.anchoredPosition + new Vector2(120f, -60f);
                bar.OnBeginDrag(new PointerEventData(null) { position = Vector2.zero });
                bar.OnDrag(new PointerEventData(null) { position = new Vector2(120f, -60f) });
                Boot.Frames(1);
                bar.OnEndDrag(new PointerEventData(null));
                Boot.Frames(1);
                Boot.Press(KeyCode.F7);
                Assert.False(SettingsPanel.IsOpen);
                Boot.Press(KeyCode.F7);
                // The window is checked after it reopens, so the position must come back from what
                // was stored, not from the object left in place.
                Assert.Equal(to, bar.Target.anchoredPosition);

                Boot.Press(KeyCode.F7);
                Assert.False(SettingsPanel.IsOpen);
                Boot.Press(KeyCode.F7);
                Boot.Press(KeyCode.Escape);
                Assert.False(SettingsPanel.IsOpen);
            }
            finally
            {
                m.Enabled.Value = true;
                SettingsPanel.PanelX.Value = x;
                SettingsPanel.PanelY.Value = y;
                if (SettingsPanel.IsOpen) Boot.Press(KeyCode.F7);
            }
        }

        [Fact]
        public void ANonAdminClientCanNeitherEditNorSeeServerSettings()
        {
            Boot.World();
            var m = Boot.Module("LootFilter");
            try
            {
                Boot.Press(KeyCode.F7);
                var root = Window("HF_Settings");
                var row = LootSwitch(root, m);
                // A client whose user is on no admin list.
                ZNet.m_isServer = false;
                Assert.False(ConfigSync.CanEdit(m.Enabled));
                Click(row);
                // The refused click leaves the value unchanged.
                Assert.True(m.Enabled.Value);
                Boot.Press(KeyCode.F7);
                // Closing and reopening rebuilds the page list without the admin page.
                Boot.Press(KeyCode.F7);
                Assert.Null(Child(root, "Page_AdminSettings"));

                // A page with a button is still listed; its window opens above F7 and takes the first Escape.
                Click(Child(root, "Page_Social"));
                // The Action button inside the page's Header opens that page's own window.
                Click(Child(Child(root, "Header"), "Action"));
                var party = Window("HF_SocialWindow");
                Assert.True(party.gameObject.activeSelf && party.sortingOrder > root.sortingOrder);
                Boot.Press(KeyCode.Escape);
                Assert.False(party.gameObject.activeSelf);
                Assert.True(SettingsPanel.IsOpen);
                Boot.Press(KeyCode.Escape);
                Assert.False(SettingsPanel.IsOpen);
            }
            finally
            {
                // Restores host mode and closes the Social window so later tests start as the
                // host.
                ZNet.m_isServer = true;
                Modules.SocialModule.SocialWindow.Close();
                m.Enabled.Value = true;
                if (SettingsPanel.IsOpen) Boot.Press(KeyCode.F7);
            }
        }
    }
}
