using System;
using System.Collections.Generic;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Weapon imbues. At a forge, the Runeforge window stands beside the crafting panel: put a weapon in its
    /// box (click the box while holding the weapon), pick an element and imbue it. The element is kept in
    /// the weapon's own data (HF_Imbue), so it travels with the weapon. An imbued weapon shows its
    /// element's colour in the hand: <see cref="WeaponLook"/> builds the <see cref="WeaponGlow"/> effect
    /// in <see cref="ColorOf"/>, tuned by WeaponColour and WeaponColourStrength.
    /// </summary>
    public class RuneforgeModule : Core.Module
    {
        public override string Name => "Runeforge";
        public override string DisplayName => "Runeforge";
        public override string Description => "Imbue a weapon with an element in the Runeforge window beside a forge's crafting panel; an imbued weapon glows in its element's colour";

        internal const string ImbueKey = "HF_Imbue";

        /// <summary>The elements a weapon can take, in the window's order.</summary>
        internal static readonly string[] Elements = { "Fire", "Frost", "Lightning", "Poison", "Spirit" };

        internal static ModOption<bool> WeaponColour;
        internal static ModOption<float> WeaponColourStrength;
        private static bool on;

        protected override void BindOptions()
        {
            WeaponColour = Options.Bind(Name, "WeaponColour", true, "An imbued weapon glows in its element's colour", false);
            WeaponColourStrength = Options.Bind(Name, "WeaponColourStrength", 0.6f, "How strongly an imbued weapon glows (0 = not at all)", false, 0f, 1f);
            // The look is always on (WeaponLook is a core hook); these two options are its style.
            WeaponGlow.StyleOf = id => new WeaponGlow.Style
            {
                On = WeaponColour.Value,
                K = WeaponColourStrength.Value,
                Mist = WeaponColourStrength.Value,
            };
        }

        protected override void OnEnable() { on = true; }
        protected override void OnDisable() { on = false; Window.Close(); }

        /// <summary>The colour an element's imbue shows in; white for an id it does not know.</summary>
        public static Color ColorOf(string id)
        {
            switch (id)
            {
                case "Fire": return new Color(1f, 0.45f, 0.12f);
                case "Frost": return new Color(0.55f, 0.85f, 1f);
                case "Lightning": return new Color(1f, 0.92f, 0.45f);
                case "Poison": return new Color(0.45f, 0.9f, 0.25f);
                case "Spirit": return new Color(0.85f, 0.75f, 1f);
                default: return Color.white;
            }
        }

        /// <summary>The element a weapon is imbued with, or null.</summary>
        internal static string ImbueOf(ItemDrop.ItemData it)
        {
            return it?.m_customData != null && it.m_customData.TryGetValue(ImbueKey, out string id) && Array.IndexOf(Elements, id) >= 0 ? id : null;
        }

        /// <summary>Imbues the weapon with the element, or clears its imbue with null. False for an item
        /// the Runeforge does not take (WeaponRules.CanImbue) or an unknown element.</summary>
        internal static bool Imbue(ItemDrop.ItemData it, string element)
        {
            if (!WeaponRules.CanImbue(it)) return false;
            if (element == null) { it.m_customData.Remove(ImbueKey); return true; }
            if (Array.IndexOf(Elements, element) < 0) return false;
            it.m_customData[ImbueKey] = element;
            Plugin.Log.LogInfo($"[Runeforge] {Util.Loc(it.m_shared.m_name)} imbued with {element}");
            return true;
        }

        /// <summary>At a forge: the station's name speaks of a forge.</summary>
        private static bool AtForge(Player p)
        {
            CraftingStation st = p != null ? p.GetCurrentCraftingStation() : null;
            return st != null && st.m_name != null && st.m_name.IndexOf("forge", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>The Runeforge window: a chosen-item box, the elements and the Imbue button.</summary>
        public static class Window
        {
            public static RectTransform Win;
            private static ItemDrop.ItemData chosen;
            private static string element = "Fire";
            private static GearWindow.Cell box;
            private static TextMeshProUGUI info;
            private static readonly Dictionary<string, UnityEngine.UI.Image> marks = new Dictionary<string, UnityEngine.UI.Image>();

            public static bool IsOpen => Win != null && Win.gameObject.activeInHierarchy;

            /// <summary>Empties the chosen-item box; true when it held an item.</summary>
            public static bool DropTarget()
            {
                if (!IsOpen || chosen == null) return false;
                chosen = null;
                Refresh();
                return true;
            }

            internal static void Close()
            {
                chosen = null;
                if (Win != null) Win.parent.gameObject.SetActive(false);
            }

            private static void Build()
            {
                Win = PlainWindow.Make("HF_RuneforgeCanvas", "RUNEFORGE", "Runeforge", new Vector2(420f, 330f), 29010, null);
                Theme.Place(Win, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(560f, 40f), new Vector2(420f, 330f));
                box = GearWindow.MakeCell(Win, "Chosen", 30f, 70f, 80f, Put);
                info = GearWindow.Text(Win, "Info", 126f, 70f, 270f, 80f, 15f, Theme.Text);
                float x = 30f;
                foreach (string el in Elements)
                {
                    string e = el;
                    var b = GearWindow.Btn(Win, "El_" + e, e, x, 170f, 70f, 34f, () => { element = e; Refresh(); });
                    marks[e] = b.GetComponent<UnityEngine.UI.Image>();
                    x += 74f;
                }
                GearWindow.Btn(Win, "Imbue", "Imbue", 30f, 230f, 170f, 40f, () => { if (chosen != null && Imbue(chosen, element)) Refresh(); });
                GearWindow.Btn(Win, "Clear", "Clear imbue", 216f, 230f, 170f, 40f, () => { if (chosen != null && Imbue(chosen, null)) Refresh(); });
            }

            // A click on the box takes the weapon held on the cursor; a click with nothing held empties it.
            private static void Put()
            {
                ItemDrop.ItemData held = GearWindow.Dragged(out Inventory from);
                if (held == null) { DropTarget(); return; }
                if (!WeaponRules.CanImbue(held)) { Util.Msg("The Runeforge takes weapons only"); return; }
                chosen = held;
                GearWindow.ClearDrag();
                Refresh();
            }

            private static void Refresh()
            {
                if (Win == null) return;
                box.Show(chosen);
                string now = ImbueOf(chosen);
                info.text = chosen == null ? "Hold a weapon and click the box"
                    : Util.Loc(chosen.m_shared.m_name) + "\n" + (now != null ? "Imbued: " + now : "Not imbued");
                foreach (var kv in marks) kv.Value.color = kv.Key == element ? ColorOf(kv.Key) : Color.white;
            }

            // Shown beside the crafting panel while the inventory is open at a forge.
            internal static void Tick()
            {
                Player p = Player.m_localPlayer;
                bool want = on && InventoryGui.IsVisible() && AtForge(p);
                if (!want) { if (IsOpen) Close(); return; }
                if (Win == null) Build();
                if (!Win.parent.gameObject.activeSelf) { Win.parent.gameObject.SetActive(true); UiTween.PanelOpened(); }
                // The chosen weapon must still be the player's.
                if (chosen != null && !p.GetInventory().ContainsItem(chosen)) chosen = null;
                Refresh();
            }
        }

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "Update")]
            private static void Tick()
            {
                try { Window.Tick(); }
                catch (Exception e) { Diag.Quiet("Runeforge.Tick", e); }
            }
        }
    }

    /// <summary>
    /// The always-on hook that shows an imbued weapon's look: the local player's hand items are matched to
    /// their imbue's glow (<see cref="WeaponGlow.Sync"/>) a few times a second, so an imbue, a swap of
    /// weapons or a change of the Runeforge style shows at once and an unimbued weapon carries none.
    /// </summary>
    internal static class WeaponLook
    {
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> rightInst = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> leftInst = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> rightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> leftItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

        internal static WeaponGlow.Fx Right, Left;
        private static float next;

        [HarmonyPatch]
        internal static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
            private static void Tick(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Time.time < next) return;
                next = Time.time + 0.25f;
                try
                {
                    VisEquipment ve = __instance.GetComponent<VisEquipment>();
                    Right = WeaponGlow.Sync(Right, ve != null ? rightInst(ve) : null, RuneforgeModule.ImbueOf(rightItem(__instance)), "right hand");
                    Left = WeaponGlow.Sync(Left, ve != null ? leftInst(ve) : null, RuneforgeModule.ImbueOf(leftItem(__instance)), "left hand");
                }
                catch (Exception e) { Diag.Quiet("WeaponLook", e); }
            }
        }
    }
}
