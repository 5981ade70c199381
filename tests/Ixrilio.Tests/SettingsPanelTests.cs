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
    class SettingsContent : IWorldContent
    {
        // The game's own font, loaded with its assets (the stand-in holds assets weakly). Without one every label
        // the windows build searches all objects for a fallback font.
        static TMP_FontAsset font;

        public void Register(ObjectDB db, ZNetScene scene)
        {
            var atlas = new Texture2D(64, 64, TextureFormat.Alpha8, false);
            font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = "Norse";
            font.atlasTextures = new[] { atlas };
            font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { mainTexture = atlas };
        }
    }

    public class SettingsPanelTests
    {
        static Canvas Window(string name) => Object.FindObjectsOfType<Canvas>().FirstOrDefault(c => c.name == name);

        static Transform Child(Component root, string name) => root.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == name);

        static void Click(Component c) => c.GetComponentInChildren<Button>().OnPointerClick(new PointerEventData(null));

        // LootFilter's switch: a synced option, on the Server Settings page under its module's folded section.
        static ToggleRow LootSwitch(Canvas root, Core.Module m)
        {
            Click(Child(root, "Page_AdminSettings"));
            if (!Object.FindObjectsOfType<ToggleRow>().Any(r => r.Option == m.Enabled)) Click(Child(root, "Section_Gatherer's Ward"));
            return Object.FindObjectsOfType<ToggleRow>().First(r => r.Option == m.Enabled);
        }

        [Fact]
        public void F7ShowsTheCategoriesAToggleSwitchesItsModuleAndF7OrEscapeCloses()
        {
            Boot.World();
            var m = Boot.Module("LootFilter");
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

                Boot.Press(KeyCode.F7);
                Assert.False(SettingsPanel.IsOpen);
                Boot.Press(KeyCode.F7);
                Boot.Press(KeyCode.Escape);
                Assert.False(SettingsPanel.IsOpen);
            }
            finally
            {
                m.Enabled.Value = true;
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
                Assert.True(m.Enabled.Value);
                Boot.Press(KeyCode.F7);
                Boot.Press(KeyCode.F7);
                Assert.Null(Child(root, "Page_AdminSettings"));
            }
            finally
            {
                ZNet.m_isServer = true;
                m.Enabled.Value = true;
                if (SettingsPanel.IsOpen) Boot.Press(KeyCode.F7);
            }
        }
    }
}
