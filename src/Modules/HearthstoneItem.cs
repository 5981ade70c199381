using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ixrilio.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UI = Ixrilio.UI;

namespace Ixrilio.Modules
{
    // The Hearthstone used to be an item and is a spell now. This file keeps the old item's prefab registered so that
    // saved stacks still resolve, removes those stacks from inventories, and draws the Hearthstone slot in the inventory screen.
    public static class HearthstoneItem
    {
        public const string Prefab = "HF_Hearthstone";
        private static GameObject prefab;

        // ---------------------------------------------------------------
        // Icon: the gilded artwork (UI.Gilded.Hearth128) when it loads, the procedural stone below when it does not.
        // ---------------------------------------------------------------
        static Sprite icon;
        public static Sprite Icon
        {
            get
            {
                // Unity's bool test also treats a destroyed sprite as missing, so the icon is
                // built again.
                if (icon) return icon;
                // ?? tests only the plain reference. Only a null from Hearth128 falls through to
                // the procedural icon.
                Sprite s = UI.Gilded.Hearth128 ?? MakeIcon(128);
                icon = s;
                return s;
            }
        }
        // A shaded stone with a glowing fissure and a soft ice halo, drawn procedurally.
        static Sprite MakeIcon(int n)
        {
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var px = new Color[n * n];
            var c = new Vector2(n * 0.5f, n * 0.47f);
            float rx = n * 0.40f, ry = n * 0.44f;
            // the fissure: a vertical stroke and two diagonals
            Vector2[,] seg = { { new Vector2(0.5f, 0.22f), new Vector2(0.5f, 0.76f) },
                               { new Vector2(0.32f, 0.34f), new Vector2(0.68f, 0.64f) },
                               { new Vector2(0.32f, 0.64f), new Vector2(0.68f, 0.34f) } };
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                // blob edge: an ellipse with a sine wobble, so the stone looks hand-cut
                float dx = (p.x - c.x) / rx, dy = (p.y - c.y) / ry;
                float th = Mathf.Atan2(dy, dx);
                // The wobble stays within 1 ± 0.08, so the edge swings between 0.92 and 1.08 of
                // the plain ellipse.
                float wob = 1f + 0.05f * Mathf.Sin(th * 3f + 0.7f) + 0.03f * Mathf.Sin(th * 7f);
                // Normalised distance from the centre: 1 on the wobbly edge, below 1 inside. With
                // n = 128, c = (64, 60.16), rx = 51.2 and ry = 56.32.
                float blob = Mathf.Sqrt(dx * dx + dy * dy) / wob;
                Color col = Color.clear;
                // The cut-off is 1.06 rather than 1 so that a 0.06 band is left for the alpha fade
                // below. For example, blob 1.03 gives alpha 0.5.
                if (blob < 1.06f)
                {
                    // dome shading lit from the upper left plus a little Perlin grain
                    float dome = Mathf.Sqrt(Mathf.Max(0, 1f - blob * blob));
                    // Texture rows run upward, so +dy is up and -dx is left. The result is clamped
                    // to 0..1.
                    float light = Mathf.Clamp01(0.35f + 0.55f * (-dx * 0.45f + dy * 0.55f + dome * 0.6f));
                    float grain = Mathf.PerlinNoise(x * 0.09f, y * 0.09f) * 0.5f + Mathf.PerlinNoise(x * 0.31f + 7, y * 0.31f + 3) * 0.25f;
                    // The grain factor runs from about 0.75 to 1.125, and Color.Lerp clamps t at
                    // 1.
                    col = Color.Lerp(new Color(0.17f, 0.19f, 0.24f), new Color(0.62f, 0.66f, 0.72f), light * (0.75f + grain * 0.5f));
                    // the fissure itself: a thin line and a wider soft halo
                    Vector2 uv = new Vector2(p.x / n, p.y / n);
                    // The start value of 9 exceeds any distance inside the unit square (at most
                    // about 1.41).
                    float dist = 9f; for (int k = 0; k < 3; k++) dist = Mathf.Min(dist, SegDist(uv, seg[k, 0], seg[k, 1]));
                    // Full strength up to 0.022 and zero from 0.034 on. At n = 128 that is a core
                    // of about 2.8 px with a 1.5 px fade.
                    float line = Mathf.Clamp01(1f - (dist - 0.022f) / 0.012f);
                    // Gaussian falloff: at dist 0.059 (the square root of 0.0035) the value is
                    // about 0.85 * e^-1 ≈ 0.31.
                    float halo = Mathf.Exp(-dist * dist / 0.0035f) * 0.85f;
                    col = Color.Lerp(col, new Color(0.35f, 0.85f, 1f), halo * 0.7f);
                    col = Color.Lerp(col, new Color(0.85f, 0.98f, 1f), line);
                    // No darkening up to blob 0.85, and 0.55 brightness at blob 1.0 and beyond.
                    col *= Mathf.Lerp(1f, 0.55f, Mathf.Clamp01((blob - 0.85f) / 0.15f));   // rim shadow stays on the stone
                    col.a = Mathf.Clamp01((1.06f - blob) / 0.06f);
                }
                else
                {
                    // soft ice corona around the stone
                    float halo = Mathf.Clamp01(1f - (blob - 1.06f) / 0.14f) * 0.35f;
                    col = new Color(0.35f, 0.85f, 1f, halo);
                }
                px[y * n + x] = col;
            }
            tex.SetPixels(px);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
        }

        static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // Requires a != b. A zero-length segment makes sqrMagnitude 0 and the projection NaN.
            // The three fissure segments all have distinct ends.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return Vector2.Distance(p, a + ab * t);
        }

        // ---------------------------------------------------------------
        // Prefab builder (ObjectDB/ZNetScene Awake)
        // ---------------------------------------------------------------
        static void Ensure(System.Func<string, GameObject> find)
        {
            // Built once. Later Awake calls reuse the same clone.
            if (prefab != null) return;
            // Any existing item prefab gives a working ItemDrop to clone. If neither is found,
            // nothing is built, and a later call tries again.
            GameObject basePrefab = find("Thunderstone") ?? find("Flint");
            if (basePrefab == null) return;
            prefab = Object.Instantiate(basePrefab, Util.PrefabRoot);
            prefab.name = Prefab;
            var drop = prefab.GetComponent<ItemDrop>();
            var sd = drop.m_itemData.m_shared;
            sd.m_name = "Old Hearthstone";
            sd.m_description = "A worn-out stone from an older Ixrilio. The Hearthstone is now a spell every character knows; this crumbles when picked up.";
            sd.m_weight = 0f;                   // never part of encumbrance again
            sd.m_maxStackSize = 1;
            sd.m_teleportable = true;
            sd.m_value = 0;
            sd.m_icons = new[] { Icon };
            sd.m_itemType = ItemDrop.ItemData.ItemType.Misc;   // not equippable
            // IsLegacy matches on the drop prefab's name, so this link is what marks items from
            // this prefab as legacy.
            drop.m_itemData.m_dropPrefab = prefab;
        }

        // An item whose prefab is ours: what a legacy player is left holding.
        public static bool IsLegacy(ItemDrop.ItemData it) => it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == Prefab;
        /// <summary>
        /// A running total over every purge in the session; the shown code never resets it.
        /// </summary>
        public static int Removed { get; private set; }

        // ---------------------------------------------------------------
        // Inventory purge: legacy items are removed straight from Inventory's own m_inventory list.
        // ---------------------------------------------------------------
        static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> invItems = AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");

        public static int Purge(Inventory inv, string where)
        {
            // A null inventory or list removes nothing and logs nothing.
            if (inv == null) return 0;
            var items = invItems(inv);
            if (items == null) return 0;
            // The list is edited directly, so no Inventory method runs for the removal. Null
            // entries fail IsLegacy and stay.
            int n = items.RemoveAll(IsLegacy);
            if (n > 0)
            {
                Removed += n;
                Plugin.Log.LogInfo($"[Hearthstone] migration: removed {n} legacy Hearthstone item(s) from {where} (the Hearthstone is now a spell; cooldown and bed are kept)");
            }
            return n;
        }

        // ---------------------------------------------------------------
        // The inventory slot: the Hearthstone sits beside the player panel with its cast key and its cooldown,
        // and a click closes the inventory and casts. Hidden while the equipment panel module is active,
        // while the inventory is closed, or while the Hearth module is off.
        // ---------------------------------------------------------------
        static GameObject slotGo;
        static Image slotCd;
        static TextMeshProUGUI slotTimer, slotKey;

        public static void TickSlot()
        {
            var gui = InventoryGui.instance;
            bool panel = !EquipmentPanelModule.Active && gui != null && InventoryGui.IsVisible() && Player.m_localPlayer != null
                         && Plugin.Instance.Modules.IsEnabled<HearthModule>();
            if (!panel)
            {
                if (slotGo) slotGo.SetActive(false);
                return;
            }
            // The slot is rebuilt when it is missing, has been destroyed, or the player panel it
            // hangs on has been replaced.
            if (slotGo == null || slotGo.transform.parent != gui.m_player) BuildSlot(gui.m_player);
            slotGo.SetActive(true);

            float left = HearthModule.CooldownLeft;
            // The Max(1, ...) guards against a zero total. For example, 30 s left of 120 gives a
            // 0.25 wedge.
            slotCd.fillAmount = left > 0f ? Mathf.Clamp01(left / Mathf.Max(1f, HearthModule.CooldownTotal)) : 0f;
            slotTimer.text = left > 0f ? HearthModule.FormatTime(left) : "";
            if (slotKey) slotKey.text = HearthModule.KeyLabel;
        }

        // Tooltip body: what the spell does, its key and how long until it is ready.
        public static string Tooltip()
        {
            float left = HearthModule.CooldownLeft;
            string key = HearthModule.KeyLabel;
            // An empty key label switches the cast line to the click hint.
            return "Spell · every character knows it, nothing to carry\n"
                 + $"Channel {HearthModule.CastDuration:0}s to return to your bed with nearby companions. Moving or taking damage interrupts.\n"
                 + (key.Length > 0 ? "Cast: [" + key + "] (change it in F7 › World & Travel › Bifrost)\n" : "Cast: click here (set a key in F7 › World & Travel › Bifrost)\n")
                 + (left > 0 ? "Ready in " + HearthModule.FormatTime(left) : "Ready");
        }

        // A framed box with a caption, holding the icon slot with its cooldown wedge, timer and key label.
        static void BuildSlot(RectTransform parent)
        {
            // Destroying the old slot first keeps at most one slot alive.
            if (slotGo) Object.Destroy(slotGo);
            var root = UI.Theme.Rect("HF_HearthstoneSlot", parent);
            // Anchored at the parent's top-right corner with a top-left pivot, the box sits 10 px
            // outside the panel's right edge and 6 px below its top.
            root.anchorMin = root.anchorMax = new Vector2(1f, 1f);
            root.pivot = new Vector2(0f, 1f);
            root.anchoredPosition = new Vector2(10f, -6f);
            root.sizeDelta = new Vector2(74f, 96f);
            slotGo = root.gameObject;
            UI.Theme.Img(root, UI.Theme.Frame, Color.white, true, true);
            root.gameObject.AddComponent<UI.PanelKeep>();

            UI.Theme.Label(root, "Hearth", 12f, UI.Theme.Gold, TextAlignmentOptions.Bottom, true).rectTransform.offsetMin = new Vector2(0, 4f);

            var slot = UI.Theme.Rect("Slot", root);
            UI.Theme.Place(slot, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -8f), new Vector2(60f, 60f));
            UI.Theme.Img(slot, UI.Theme.Slot, Color.white, true, true);
            UI.Theme.Img(UI.Theme.Fill("Icon", slot, 4f), Icon, Color.white, false, false).preserveAspect = true;
            slotCd = UI.Theme.Img(UI.Theme.Fill("Cooldown", slot, 4f), UI.Theme.White, new Color(0, 0, 0, 0.65f), false, false);
            slotCd.type = Image.Type.Filled;
            slotCd.fillMethod = Image.FillMethod.Radial360;
            slotCd.fillOrigin = 2;                              // Top
            // As fillAmount shrinks, the wedge uncovers the icon counter-clockwise from the top.
            slotCd.fillClockwise = false;
            slotTimer = UI.Theme.Label(slot, "", 13f, UI.Theme.Parchment, TextAlignmentOptions.Center, true);
            slotKey = UI.Theme.Label(slot, "", 12f, UI.Theme.Gold, TextAlignmentOptions.TopLeft, true);
            slotKey.rectTransform.offsetMin = new Vector2(5f, 2f);
            slotKey.rectTransform.offsetMax = new Vector2(-2f, -3f);

            var btn = slot.gameObject.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            // The inventory closes first and stays closed even if TryCast does not start a cast.
            btn.onClick.AddListener(() => { InventoryGui.instance?.Hide(); HearthModule.TryCast(); });
            var canvas = UI.Widgets.TooltipPrefab();
            // Without a tooltip prefab, the slot gets neither a tooltip nor a refresher.
            if (canvas != null)
            {
                var tip = slot.gameObject.AddComponent<UITooltip>();
                tip.m_tooltipPrefab = canvas;
                tip.m_topic = "Hearthstone";
                tip.m_text = Tooltip();
                slot.gameObject.AddComponent<TipRefresh>().Tip = tip;
            }
        }

        // Refreshes the tooltip body twice a second so the countdown and key stay current.
        internal class TipRefresh : MonoBehaviour
        {
            public UITooltip Tip;
            float next;
            void Update()
            {
                // Unscaled time keeps the refresh running while time scale is 0. Because next
                // starts at 0, the first Update refreshes at once.
                if (Time.unscaledTime < next || Tip == null) return;
                next = Time.unscaledTime + 0.5f;
                Tip.m_text = HearthstoneItem.Tooltip();
            }
        }

        // ---------------------------------------------------------------
        // Patches
        // ---------------------------------------------------------------
        [HarmonyPatch]
        internal static class Patches
        {
            // Register the legacy prefab so saved stacks still resolve.
            [HarmonyPrefix, HarmonyPatch(typeof(ObjectDB), "Awake")]
            static void Db(ObjectDB __instance)
            {
                // The Contains check keeps repeated Awake calls from adding duplicates. The
                // registers are updated only when something was added.
                Ensure(n => __instance.m_items.FirstOrDefault(i => i && i.name == n));
                if (prefab && !__instance.m_items.Contains(prefab))
                {
                    __instance.m_items.Add(prefab);
                    Reg(__instance);
                }
            }

            /// <summary>
            /// As a prefix, the prefab is added to other before the original method runs.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
            static void DbCopy(ObjectDB other)
            {
                Ensure(n => other.m_items.FirstOrDefault(i => i && i.name == n));
                if (prefab && !other.m_items.Contains(prefab))
                {
                    other.m_items.Add(prefab);
                    Reg(other);
                }
            }

            [HarmonyPrefix, HarmonyPatch(typeof(ZNetScene), "Awake")]
            static void Scene(ZNetScene __instance)
            {
                Ensure(n => __instance.m_prefabs.FirstOrDefault(i => i && i.name == n));
                // The prefab is added to the scene list only; no register update happens here.
                if (prefab && !__instance.m_prefabs.Contains(prefab)) __instance.m_prefabs.Add(prefab);
            }

            /// <summary>
            /// The method is looked up by name on every call. If it is not found, the call does
            /// nothing.
            /// </summary>
            static void Reg(ObjectDB db) => AccessTools.Method(typeof(ObjectDB), "UpdateRegisters")?.Invoke(db, null);

            // The local player's inventory is purged on spawn and the migration is recorded.
            [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
            static void Spawned(Player __instance)
            {
                // Only the local player's inventory is handled here.
                if (__instance != Player.m_localPlayer) return;
                // The flag is written only when at least one item was removed.
                if (Purge(__instance.GetInventory(), "your inventory") > 0)
                    Util.SetPlayerData(__instance, "ixrilio_hearthstone_spell", "1");
            }

            // Every other inventory is purged when it loads.
            [HarmonyPostfix, HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), new[] { typeof(ZPackage) })]
            static void Loaded(Inventory __instance) { try { Purge(__instance, $"'{__instance.GetName()}'"); } catch (System.Exception ex) { Diag.Quiet("HearthstoneItem:189", ex); } }
            /// <summary>
            /// Both Load overloads are patched. Errors are swallowed so that a failing purge never
            /// breaks the load.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), new[] { typeof(ZPackage), typeof(bool) })]
            static void Loaded2(Inventory __instance) { try { Purge(__instance, $"'{__instance.GetName()}'"); } catch (System.Exception ex) { Diag.Quiet("HearthstoneItem:191", ex); } }

            // Safety net: a legacy item added to an inventory crumbles instead.
            [HarmonyPrefix, HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
            static bool Block(ItemDrop.ItemData item, ref bool __result)
            {
                // Returning false skips the original AddItem, and a true result makes the caller
                // treat the item as added, so it simply vanishes.
                if (!IsLegacy(item)) return true;
                __result = true;
                Plugin.Log.LogInfo("[Hearthstone] a legacy Hearthstone item crumbled (the Hearthstone is now a spell)");
                return false;
            }
        }
    }
}
