/*
 * Tests equipment features: a worn pack that adds inventory rows, dyes stored in an item's custom
 * data and drawn on its mesh, an imbued weapon's glow, and a chest taken out of use while it is
 * organized. GearContent registers the items and pieces these tests need. Its helmet has a child
 * renderer with a two-colour albedo, so pixel reads can tell whether a dye changed the main region
 * while leaving the rest alone. Give adds one item to a player and returns it; Place instantiates
 * a piece owned by a given player. Every world test removes what it added in a finally block and
 * runs frames so the teardown takes effect.
 */
using System.Linq;
using Ixrilio.Core;
using Ixrilio.Modules;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Ixrilio.Tests
{
    class GearContent : IWorldContent
    {
        public void Register(ObjectDB db, ZNetScene scene)
        {
            Content.Item(db, scene, "CapeDeerHide", ItemDrop.ItemData.ItemType.Shoulder, 1);
            // The helmet's part carries an albedo: three quarters leather (its main region), a quarter pale linen.
            var part = new GameObject("attach");
            // The part is parented to the helmet prefab's own transform with worldPositionStays
            // false, so it keeps its local placement.
            part.transform.SetParent(Content.Item(db, scene, "HelmetLeather", ItemDrop.ItemData.ItemType.Helmet, 1).transform, false);
            var albedo = new Texture2D(16, 16);
            // 16 × 16 gives 256 pixels, filled row by row from the bottom: indices below 192 fill
            // rows 0 to 11 with leather, and rows 12 to 15 get linen. The dye test samples (4,4)
            // and (4,14) for that reason.
            albedo.SetPixels(Enumerable.Range(0, 256).Select(i => i < 192 ? new Color(0.45f, 0.28f, 0.15f) : new Color(0.85f, 0.83f, 0.8f)).ToArray());
            // Apply uploads the pixels set above; without it the texture would not hold them.
            albedo.Apply();
            part.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { mainTexture = albedo };
            Content.Item(db, scene, "SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
            Content.Item(db, scene, "Wood");
            Content.Prefab(scene, "piece_chest_wood", typeof(Piece), typeof(Container));
            Content.Prefab(scene, "guard_stone", typeof(Piece), typeof(PrivateArea));
        }
    }

    public class GearTests
    {
        static ItemDrop.ItemData Give(Player p, string prefab)
        {
            var inv = p.GetInventory();
            Assert.True(inv.AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1));
            // Last picks the newest matching item, in case an earlier one of the same prefab is
            // already in the inventory.
            return inv.GetAllItems().Last(i => i.m_dropPrefab.name == prefab);
        }

        static T Place<T>(string prefab, Vector3 at, long creator) where T : Component
        {
            var go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            // Setting the creator makes the placed piece count as the given player's.
            go.GetComponent<Piece>().SetCreator(creator);
            return go.GetComponent<T>();
        }

        [Fact]
        public void WornPackAddsRowsThatSurviveASaveAndLoad()
        {
            var p = Boot.World();
            var inv = p.GetInventory();
            var panel = Boot.Module("EquipmentPanel");
            panel.Enabled.Value = false;
            try
            {
                Util.SetPlayerData(p, "HF_PackKeyPrompt", "1");
                var pack = Give(p, "HF_WanderersPack");
                // Four rows bare; equipping the pack must raise this to six.
                Assert.Equal(4, inv.GetHeight());
                p.EquipItem(pack);
                Assert.Equal(6, inv.GetHeight());
                var wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
                // Cell (3,5) lies in the sixth row, which exists only while the pack is worn.
                Assert.True(inv.AddItem(wood, new Vector2i(3, 5)));

                var save = new ZPackage();
                // The save is taken with the pack on; the inventory is then emptied and the pack
                // unequipped so Load has to rebuild both the rows and the wood.
                p.Save(save);
                inv.RemoveAll();
                p.UnequipItem(pack);
                Assert.Equal(4, inv.GetHeight());

                p.Load(new ZPackage(save.GetArray()));
                Assert.Equal(6, inv.GetHeight());
                Assert.Equal("Wood", inv.GetItemAt(3, 5)?.m_dropPrefab.name);
            }
            finally
            {
                inv.RemoveAll();
                Util.SetPlayerData(p, "HF_PackKeyPrompt", "");
                panel.Enabled.Value = true;
            }
        }

        [Fact]
        public void DyeAppliedInThePanelDecodesAndRecolours()
        {
            var p = Boot.World();
            var helmet = Give(p, "HelmetLeather");
            var bob = new GameObject("Bob", typeof(ZNetView), typeof(VisEquipment)).AddComponent<Player>();
            var original = ObjectDB.instance.GetItemPrefab("HelmetLeather").GetComponentInChildren<MeshRenderer>(true).sharedMaterial.mainTexture;
            // Besides matching the parent name, the button must be visible and sit in a panel
            // containing the HF_Dye_0_5 swatch, so only the dye panel's buttons are clicked.
            void Click(string name) => Object.FindObjectsOfType<Button>().First(b => b.transform.parent.name == name && b.gameObject.activeInHierarchy
                && b.transform.parent.parent.GetComponentsInChildren<Transform>().Any(t => t.name == "HF_Dye_0_5")).onClick.Invoke();
            // Reads the texture on the renderer under the object named HelmetLeather, which is the
            // one the player wears.
            Texture2D Shown(Player who) => (Texture2D)who.GetComponentsInChildren<MeshRenderer>().First(r => r.transform.parent.name == "HelmetLeather").sharedMaterial.mainTexture;
            void MainTakesTheSwatch(Texture2D t)
            {
                // Pixel (4,4) is in the leather region, so its hue and saturation must match the
                // swatch colour within the tolerances below.
                Color.RGBToHSV(t.GetPixel(4, 4), out float h, out float s, out _);
                Color.RGBToHSV(new Color32(79, 195, 247, 255), out float wantH, out float wantS, out _);
                Assert.InRange(h, wantH - 0.01f, wantH + 0.01f);
                Assert.InRange(s, wantS - 0.02f, wantS + 0.02f);
                Color linen = t.GetPixel(4, 14);
                // Pixel (4,14) is linen, and its summed channel difference from the original must
                // stay under 0.01, so the dye leaves it untouched.
                Assert.InRange(Mathf.Abs(linen.r - 0.85f) + Mathf.Abs(linen.g - 0.83f) + Mathf.Abs(linen.b - 0.8f), 0f, 0.01f);
            }
            try
            {
                DyeModule.Panel.Open();
                Click("HF_Dye_0_5");
                Click("Apply");
                string code = helmet.m_customData["HF_Dye"];
                var dye = DyeModule.Decode(code);
                // The code stored on the item must round-trip through Decode and Encode unchanged,
                // with only the first region set.
                Assert.Equal(code, DyeModule.Encode(dye));
                Assert.True(dye.Regions[0].IsSet);
                Assert.False(dye.Regions[1].IsSet);
                p.EquipItem(helmet);
                EngineLoop.Run(12, 0.1f);
                MainTakesTheSwatch(Shown(p));

                Click("HF_Dye_0_none");
                Click("Apply");
                EngineLoop.Run(12, 0.1f);
                // Clearing the dye must bring back the prefab's own texture object, not a
                // recoloured copy of it.
                Assert.Same(original, Shown(p));

                var bobs = Give(bob, "HelmetLeather");
                bob.EquipItem(bobs);
                // Bob's helmet gets its dye only from the code written into his ZDO, without the
                // panel.
                bob.GetComponent<ZNetView>().GetZDO().Set("HF_HelmetDye", code);
                EngineLoop.Run(12, 0.1f);
                MainTakesTheSwatch(Shown(bob));
            }
            finally
            {
                DyeModule.Panel.Close();
                p.UnequipItem(helmet);
                p.GetInventory().RemoveItem(helmet);
                ZNetScene.instance.Destroy(bob.gameObject);
                EngineLoop.Run(12, 0.1f);
            }
        }

        [Fact]
        public void ImbuedWeaponGlowsInItsElementsColour()
        {
            var p = Boot.World();
            var sword = Give(p, "SwordIron");
            try
            {
                Assert.True(RuneforgeModule.Imbue(sword, "Frost"));
                p.EquipItem(sword);
                Boot.Frames(20);
                var fx = WeaponLook.Right;
                Assert.NotNull(fx);
                Assert.Equal("SwordIron", fx.Root.transform.parent.name);
                Color c = fx.Halo.main.startColor.color, want = RuneforgeModule.ColorOf("Frost");
                // Only RGB is compared, so the halo's alpha may differ from the element colour.
                Assert.Equal((want.r, want.g, want.b), (c.r, c.g, c.b));
            }
            finally
            {
                p.UnequipItem(sword);
                p.GetInventory().RemoveItem(sword);
                Boot.Frames(20);
            }
        }

        [Fact]
        public void QuartermasterSkipsAChestWhileWardOrganizeSortsIt()
        {
            var p = Boot.World();
            long me = p.GetPlayerID();
            var ward = Place<PrivateArea>("guard_stone", p.transform.position, me);
            var chest = Place<Container>("piece_chest_wood", p.transform.position + new Vector3(2f, 0f, 0f), me);
            try
            {
                ward.Interact(p, false, false);
                chest.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Wood"), 20);
                // Before organizing, the one chest near the ward is reported usable.
                Assert.Contains("1 usable", Boot.Command("hf_qm").Single());

                Assert.True(StorageModule.Organize(p));
                // Organize marks the chest's ZDO locked; while it is locked the report counts it
                // as being organized, not usable.
                Assert.True(StorageModule.Locked(chest.GetComponent<ZNetView>().GetZDO()));
                string during = Boot.Command("hf_qm").Single();
                Assert.Contains("0 usable", during);
                Assert.Contains("1 being organized", during);

                // After five frames the lock is gone and the chest counts as usable again.
                Boot.Frames(5);
                Assert.Contains("1 usable", Boot.Command("hf_qm").Single());
            }
            finally
            {
                ZNetScene.instance.Destroy(chest.gameObject);
                ZNetScene.instance.Destroy(ward.gameObject);
                Boot.Frames(2);
            }
        }
    
        [Fact]
        public void DyeCodeIsOneTheSaddleCheckTakesAndUnreadableRegionsStayUndyed()
        {
            var d = new DyeModule.Dye();
            d.Regions[0] = new DyeModule.Tint { IsSet = true, H = 0.1f, S = 0.5f, V = 3f };
            d.Regions[3] = new DyeModule.Tint { IsSet = true, H = 1f, S = 0f, V = 0.25f };
            string code = DyeModule.Encode(d);
            Assert.True(SaddleRules.ValidDye(code));
            var back = DyeModule.Decode(code);
            // A value of 3 written for region 0 reads back as 2.
            Assert.Equal(2f, back.Regions[0].V);
            Assert.False(back.Regions[1].IsSet || back.Regions[2].IsSet);
            Assert.True(back.Regions[3].IsSet);
            // A code Decode cannot read gives a dye with no region set.
            Assert.False(DyeModule.Decode("x;1;1|0.5;0.5").Any);
        }
    }
}
