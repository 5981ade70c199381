using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules;

public static class HearthstoneItem
{
    public const string Prefab = "HF_Hearthstone";
    static GameObject prefab;
    static Sprite icon;
    public static Sprite Icon
    {
        get
        {
            if (!icon)
            {
                // The generated icon is only built when the Gilded sprite is null, and the result
                // is cached so it is made once per session.
                var s = Gilded.Hearth128 ?? MakeIcon(128);
                icon = s;
            }
            return icon;
        }
    }

    /// <summary>An original, shader-free icon: a stone carved with three
    /// glowing rune lines inside a soft aura. No game art reused.</summary>
    static Sprite MakeIcon(int n)
    {
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
        };
        var c = new Color[n * n];
        // The center sits slightly below the middle and the radii are unequal, so the stone reads
        // as a tall oval, for 128 px about 102 by 113 px across.
        var o = new Vector2(n * 0.5f, n * 0.47f);
        float rx = n * 0.40f, ry = n * 0.44f;
        // three rune lines: start, end (0..1 of the icon)
        var runes = new[,] { { new Vector2(0.36f, 0.24f), new Vector2(0.36f, 0.74f) },
                             { new Vector2(0.64f, 0.24f), new Vector2(0.64f, 0.74f) },
                             { new Vector2(0.36f, 0.56f), new Vector2(0.64f, 0.42f) } };
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                var p = new Vector2(x + 0.5f, y + 0.5f);
                // each pixel's angle from the center, for the irregular limb
                float dx = (p.x - o.x) / rx, dy = (p.y - o.y) / ry;
                float ang = Mathf.Atan2(dy, dx);
                // The two sine terms bend the outline by up to about 8 percent, so r is the
                // distance measured against an uneven edge rather than a perfect ellipse.
                float wob = 1f + 0.05f * Mathf.Sin(ang * 3f + 0.7f)
                              + 0.03f * Mathf.Sin(ang * 7f);
                float r = Mathf.Sqrt(dx * dx + dy * dy) / wob;
                Color px = Color.clear;
                // The stone runs to r 1.06 rather than 1, leaving room for the 0.06 fade at the
                // limb; the aura then fades out over the next 0.14.
                if (r < 1.06f)
                {
                    // stone: a mineral noise field in a cool slate-to-stone
                    // range, modelled by light from the upper left
                    float nz = Mathf.PerlinNoise(x * 0.09f, y * 0.09f) * 0.5f
                             + Mathf.PerlinNoise(x * 0.31f + 7f, y * 0.31f + 3f) * 0.25f;
                    float lit = Mathf.Clamp01(0.35f + 0.55f * (-dx * 0.45f
                                + dy * 0.55f + Mathf.Sqrt(Mathf.Max(0f, 1f - r * r)) * 0.6f));
                    var stone = Color.Lerp(new Color(0.17f, 0.19f, 0.24f),
                                           new Color(0.62f, 0.66f, 0.72f),
                                           lit * (0.75f + nz * 0.5f));
                    // the runes: a pale core inside a blue glow
                    float d1 = 9f;
                    for (int i = 0; i < 3; i++)
                        d1 = Mathf.Min(d1, SegDist(new Vector2(p.x / n, p.y / n),
                                                   new Vector2(runes[i, 0].x, runes[i, 0].y),
                                                   new Vector2(runes[i, 1].x, runes[i, 1].y)));
                    // The rune core is solid within 0.022 of a line, in icon units, and fades to
                    // nothing by 0.034; at 128 px that is about 3 px solid and 1.5 px of fade.
                    float core = Mathf.Clamp01(1f - (d1 - 0.022f) / 0.012f);
                    float glow = Mathf.Exp(-(d1 * d1) / 0.0035f) * 0.85f;
                    stone = Color.Lerp(stone, new Color(0.35f, 0.85f, 1f), glow * 0.7f);
                    stone = Color.Lerp(stone, new Color(0.85f, 0.98f, 1f), core);
                    stone *= Mathf.Lerp(1f, 0.55f, Mathf.Clamp01((r - 0.85f) / 0.15f));
                    // short fade at the limb
                    stone.a = Mathf.Clamp01((1.06f - r) / 0.06f);
                    px = stone;
                }
                else
                {
                    // a soft blue aura outside the stone, nothing on the field
                    float aura = Mathf.Clamp01(1f - (r - 1.06f) / 0.14f) * 0.35f;
                    px = new Color(0.35f, 0.85f, 1f, aura);
                }
                c[y * n + x] = px;
            }
        }
        tex.SetPixels(c);
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
    }

    static float SegDist(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        // Clamping t keeps the nearest point on the segment, so pixels past an end measure to that
        // endpoint; a zero-length segment would divide by zero.
        float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
        return Vector2.Distance(p, a + ab * t);
    }

    static void Ensure(System.Func<string, GameObject> find)
    {
        if (prefab != null) return;
        // a weightless, teleportable stone cloned from a vanilla item, so
        // pickup and inventory code treat it as an ordinary item
        var proto = find("Thunderstone") ?? find("Flint");
        if (proto == null) return;
        prefab = Object.Instantiate(proto, Util.PrefabRoot);
        prefab.name = Prefab;
        var item = prefab.GetComponent<ItemDrop>();
        var sh = item.m_itemData.m_shared;
        sh.m_name = "Old Hearthstone";
        sh.m_description = "A worn-out stone from an older Ixrilio. The Hearthstone is now a spell every character knows; this crumbles when picked up.";
        sh.m_weight = 0f;
        sh.m_maxStackSize = 1;
        sh.m_teleportable = true;
        sh.m_value = 0;
        // Icon builds its sprite on first use, so the texture is created here at the latest.
        sh.m_icons = new[] { Icon };
        sh.m_itemType = ItemDrop.ItemData.ItemType.Misc;
        // Pointing the drop prefab at the clone itself is what IsLegacy checks, so this line must
        // stay for the migration and the block to find the item.
        item.m_itemData.m_dropPrefab = prefab;
    }

    /// <summary>True for the old projectile that must not sit in inventory.</summary>
    public static bool IsLegacy(ItemDrop.ItemData it)
        => it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == Prefab;

    /// <summary>Items removed this session (migration and save load combined).</summary>
    public static int Removed { get; private set; }

    /// <summary>
    /// Migration: the Hearthstone is a spell now, so the persisted stone item
    /// leaves the inventory. Read straight from the inventory's item list.
    /// </summary>
    static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> invItems
        = AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");

    public static int Purge(Inventory inv, string where)
    {
        if (inv == null) return 0;
        var items = invItems(inv);
        if (items == null) return 0;
        // RemoveAll drops every matching entry in one pass, so duplicates or several stacks all go
        // and n counts them.
        int n = items.RemoveAll(IsLegacy);
        if (n > 0)
        {
            Removed += n;
            Plugin.Log.LogInfo("[Hearthstone] migration: removed " + n
                + " legacy Hearthstone item(s) from " + where
                + " (the Hearthstone is now a spell; cooldown and bed are kept)");
        }
        return n;
    }

    /// <summary>
    /// The cast slot in the inventory panel: clicking it casts what the
    /// keybind does. Shown only while the Hearth module is enabled and the
    /// equipment panel is not active.
    /// </summary>
    static GameObject slotGo;
    static Image slotCd;
    static TextMeshProUGUI slotTimer, slotKey;

    public static void TickSlot()
    {
        var gui = InventoryGui.instance;
        bool show = !EquipmentPanelModule.Active && gui != null
                    && InventoryGui.IsVisible() && Player.m_localPlayer != null
                    && Plugin.Instance.Modules.IsEnabled<HearthModule>();
        if (!show) { if (slotGo) slotGo.SetActive(false); return; }
        // A rebuilt GUI gives a new m_player, so a slot still parented to the old one is rebuilt
        // rather than reused.
        if (slotGo == null || slotGo.transform.parent != gui.m_player) BuildSlot(gui.m_player);
        slotGo.SetActive(true);
        float left = HearthModule.CooldownLeft;
        // The Max(1f, ...) keeps a zero or tiny total from dividing by zero; for example 30s left
        // of 120s fills a quarter of the dial, and the Clamp01 keeps a left value above the total
        // at a full dial.
        slotCd.fillAmount = left > 0f ? Mathf.Clamp01(left / Mathf.Max(1f, HearthModule.CooldownTotal)) : 0f;
        slotTimer.text = left > 0f ? HearthModule.FormatTime(left) : "";
        if (slotKey) slotKey.text = HearthModule.KeyLabel;
    }

    public static string Tooltip()
    {
        float left = HearthModule.CooldownLeft;
        string key = HearthModule.KeyLabel;
        return "Spell · every character knows it, nothing to carry\n"
            + $"Channel {HearthModule.CastDuration:0}s to return to your bed with nearby companions. Moving or taking damage interrupts.\n"
            + (key.Length > 0 ? "Cast: [" + key + "] (change it in F7 › World & Travel › Bifrost)\n"
                              : "Cast: click here (set a key in F7 › World & Travel › Bifrost)\n")
            + (left > 0f ? "Ready in " + HearthModule.FormatTime(left) : "Ready");
    }

    static void BuildSlot(RectTransform parent)
    {
        if (slotGo) Object.Destroy(slotGo);
        var root = Theme.Rect("HF_HearthstoneSlot", parent);
        root.anchorMin = root.anchorMax = new Vector2(1f, 1f);
        root.pivot = new Vector2(0f, 1f);
        root.anchoredPosition = new Vector2(10f, -6f);
        root.sizeDelta = new Vector2(74f, 96f);
        slotGo = root.gameObject;

        Theme.Img(root, Theme.Frame, Color.white, true, true);
        Theme.Label(root, "Hearth", 12f, Theme.Gold, TextAlignmentOptions.Bottom, true).rectTransform.offsetMin = new Vector2(0f, 4f);

        var slot = Theme.Rect("Slot", root);
        Theme.Place(slot, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -8f), new Vector2(60f, 60f));
        Theme.Img(slot, Theme.Slot, Color.white, true, true);
        Theme.Img(Theme.Fill("Icon", slot, 4f), Icon, Color.white, false, false).preserveAspect = true;

        slotCd = Theme.Img(Theme.Fill("Cooldown", slot, 4f), Theme.White,
            new Color(0f, 0f, 0f, 0.65f), false, false);
        slotCd.type = Image.Type.Filled;
        slotCd.fillMethod = Image.FillMethod.Radial360;
        slotCd.fillOrigin = (int)Image.Origin360.Top;
        slotCd.fillClockwise = false;
        slotTimer = Theme.Label(slot, "", 13f, Theme.Parchment, TextAlignmentOptions.Center, true);
        slotKey = Theme.Label(slot, "", 12f, Theme.Gold, TextAlignmentOptions.TopLeft, true);
        slotKey.rectTransform.offsetMin = new Vector2(5f, 2f);
        slotKey.rectTransform.offsetMax = new Vector2(-2f, -3f);

        var btn = slot.gameObject.AddComponent<Button>();
        btn.transition = Selectable.Transition.None;
        btn.onClick.AddListener(() =>
        {
            // close the inventory panel before casting
            InventoryGui.instance?.Hide();
            HearthModule.TryCast();
        });

        var tip = Widgets.TooltipPrefab();
        if (tip != null)
        {
            var ut = slot.gameObject.AddComponent<UITooltip>();
            ut.m_tooltipPrefab = tip;
            // the tooltip shows the panel's current m_text, so keep it fresh
            ut.m_topic = "Hearthstone";
            ut.m_text = Tooltip();
            slot.gameObject.AddComponent<TipRefresh>().Tip = ut;
        }
    }

    /// <summary>Keeps the slot tooltip's cooldown line live while it shows.</summary>
    internal class TipRefresh : MonoBehaviour
    {
        public UITooltip Tip;
        float next;

        void Update()
        {
            // Refreshing at most every half second bounds the cost; unscaled time keeps it running
            // when the game's time scale is zero.
            if (Time.unscaledTime < next || Tip == null) return;
            next = Time.unscaledTime + 0.5f;
            Tip.m_text = Tooltip();
        }
    }

    [HarmonyPatch]
    internal static class Patches
    {
        [HarmonyPrefix, HarmonyPatch(typeof(ObjectDB), "Awake")]
        static void Db(ObjectDB __instance)
        {
            // Ensure builds the prefab only once; later calls return at once, and if neither
            // prototype exists yet the prefab stays null and the next database tries again.
            Ensure(n => __instance.m_items.FirstOrDefault(i => i && i.name == n));
            // The Contains check keeps repeated Awake calls from adding the prefab twice; the
            // registers are only rebuilt when it was actually added.
            if (prefab && !__instance.m_items.Contains(prefab))
            {
                __instance.m_items.Add(prefab);
                Reg(__instance);
            }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        static void DbCopy(ObjectDB other)
        {
            Ensure(n => other.m_items.FirstOrDefault(i => i && i.name == n));
            // CopyOtherDB copies from the other database, so the prefab must already be in that
            // source list before the copy runs, which is why this is a prefix.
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
            if (prefab && !__instance.m_prefabs.Contains(prefab))
                __instance.m_prefabs.Add(prefab);
        }

        // ObjectDB.UpdateRegisters() is private
        static void Reg(ObjectDB db)
            => AccessTools.Method(typeof(ObjectDB), "UpdateRegisters")?.Invoke(db, null);

        /// <summary>A legacy stone held at login is removed once the local
        /// player spawns, and the migration is recorded in the player's data.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
        static void Spawned(Player __instance)
        {
            // Only the local player is migrated and marked; other spawned players are left alone.
            if (__instance != Player.m_localPlayer) return;
            if (Purge(__instance.GetInventory(), "your inventory") > 0)
                Util.SetPlayerData(__instance, "ixrilio_hearthstone_spell", "1");
        }

        /// <summary>
        /// Wherever an inventory loads, a legacy stone crumbles on read.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Inventory), "Load", new System.Type[] { typeof(ZPackage) })]
        static void Loaded(Inventory __instance)
        { try { Purge(__instance, "'" + __instance.GetName() + "'"); } catch { } }

        [HarmonyPostfix, HarmonyPatch(typeof(Inventory), "Load", new System.Type[] { typeof(ZPackage), typeof(bool) })]
        static void Loaded2(Inventory __instance)
        { try { Purge(__instance, "'" + __instance.GetName() + "'"); } catch { } }

        /// <summary>
        /// No legacy copy enters an inventory again: the add is skipped but
        /// reported as done, so callers carry on.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Inventory), "AddItem", new System.Type[] { typeof(ItemDrop.ItemData) })]
        static bool Block(ItemDrop.ItemData item, ref bool __result)
        {
            if (!IsLegacy(item)) return true;
            // Returning false skips the original AddItem; setting __result to true makes the
            // caller believe the add worked, so it does not retry or drop the item back into the
            // world.
            __result = true;
            Plugin.Log.LogInfo("[Hearthstone] a legacy Hearthstone item crumbled (the Hearthstone is now a spell)");
            return false;
        }
    }
}
