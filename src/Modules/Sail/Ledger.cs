/*
 * Shows one ship's state, read from its ZDO, as a window with two tabs. Under the text it offers
 * order buttons, and each button sends a SeaNet request. Open builds the UI once and binds the
 * ship. Tick closes the window when the player leaves or presses Escape, and otherwise re-renders
 * once a second. Render rewrites the text on every call but rebuilds the buttons only when a
 * signature of their inputs changes. Refresh clears that signature so a server update rebuilds the
 * buttons at once.
 */
using System.Collections.Generic;
using System.Linq;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Ixrilio.Modules.Sail.SeafaringModule;

namespace Ixrilio.Modules.Sail;

/// <summary>
/// The Ship's Ledger, opened at the stern board (or at an empty trophy stand): what the Knarr
/// carries - hull, anchor, name board, fittings, pen, trophy - and what can be ordered for her.
/// Every order goes to the server as a SeaNet request, which checks it and asks for the cost.
/// </summary>
internal static class Ledger
{
    /// <summary>
    /// Build casts each tab button's index to Tab, so these values must stay in the same order as
    /// its names array.
    /// </summary>
    internal enum Tab { Ship, Fittings }

    private static GameObject root;
    private static TextMeshProUGUI title, body;
    private static RectTransform rows;
    private static SeaShip ship;
    private static Tab tab;
    /// <summary>
    /// Signature of the button set now shown; null forces Render to rebuild the buttons.
    /// </summary>
    private static string shownSig;
    /// <summary>
    /// Unscaled time of the next periodic Render; it keeps the refresh going while the game's time
    /// scale is zero.
    /// </summary>
    private static float nextLook;

    internal static bool IsOpen => root != null && root.activeSelf && ship != null;

    internal static void Open(SeaShip s, Tab t)
    {
        // Without a ZDO there is nothing to read, so the window stays as it was.
        if (s == null || s.Z == null) return;
        if (root == null) Build();
        // Clearing shownSig rebuilds the buttons even if this ship's signature equals the last one
        // shown.
        ship = s; tab = t; shownSig = null;
        root.SetActive(true);
        root.transform.SetAsLastSibling();
        Render();
        UiFocus.Grab();
    }

    internal static void Close()
    {
        // Clearing ship makes IsOpen false, so Refresh does nothing until the next Open.
        ship = null;
        if (root != null) root.SetActive(false);
    }

    /// <summary>Re-reads the ship after a server message; nothing while closed.</summary>
    internal static void Refresh() { if (IsOpen) { shownSig = null; Render(); } }

    internal static void Tick()
    {
        if (root == null || !root.activeSelf) return;
        var p = Player.m_localPlayer;
        // A sunk or unloaded ship, a player gone or walked off, or Escape closes it.
        if (ship == null || ship.Z == null || p == null || p.IsDead()
            || Vector3.Distance(p.transform.position, ship.transform.position) > 30f) { Close(); return; }
        if (Widgets.KeyDown(KeyCode.Escape)) { SettingsPanel.SwallowEscapeFrame = Time.frameCount; Close(); return; }
        // Unscaled time keeps the once-a-second Render running while the game's time scale is
        // zero.
        if (Time.unscaledTime < nextLook) return;
        nextLook = Time.unscaledTime + 1f;
        Render();
    }

    private static void Build()
    {
        ZoneResetModule.MakeCanvas("HF_ShipLedger", 30010, out root);

        var window = Theme.Rect("Window", root.transform);
        Theme.Place(window, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(640, 600));
        Gilded.WindowBg(window);
        var bar = Theme.Rect("Title", window, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(10, -58), new Vector2(-10, -10));
        Theme.TitleBarImg(bar);
        title = Theme.Label(bar, "", 24, Theme.Gold, TextAlignmentOptions.Left, true);
        title.rectTransform.offsetMin = new Vector2(16f, 0f);

        // Tabs, and Close, under the title.
        string[] names = { "Ship", "Fittings" };
        for (int i = 0; i < names.Length; i++)
        {
            var t = (Tab)i;
            var tr = Theme.Rect("Tab" + names[i], window);
            // The tabs sit 150 px apart from x = 24: Ship at 24, Fittings at 174.
            Theme.Place(tr, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(24 + i * 150, -68), new Vector2(140, 36));
            // t is a fresh local on each pass, so each lambda keeps its own tab rather than the
            // loop's last value.
            Widgets.Button(tr, names[i], () => { tab = t; shownSig = null; Render(); }, 16);
        }
        var close = Theme.Rect("Close", window);
        Theme.Place(close, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-24, -68), new Vector2(120, 36));
        Widgets.Button(close, "Close", Close, 16);

        body = Theme.Label(Theme.Rect("Body", window, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(28, -300), new Vector2(-28, -114)), "", 16, Theme.Text, TextAlignmentOptions.TopLeft, false);
        body.textWrappingMode = TextWrappingModes.Normal;
        // The rows area starts 310 px below the window's top, just under the body text, which ends
        // at 300, and runs down to 20 px above the bottom.
        rows = Theme.Rect("Rows", window, Vector2.zero, new Vector2(1f, 1f), new Vector2(24, 20), new Vector2(-24, -310));
        root.SetActive(false);
    }

    // The text is rewritten on every look; the order buttons only when what they offer changes.
    private static void Render()
    {
        ZDO z = ship != null ? ship.Z : null;
        if (z == null) return;
        string name = z.GetString(ZName);
        title.text = string.IsNullOrEmpty(name) ? "Ship's Ledger" : name;
        int mask = z.GetInt(ZUpg);
        bool pen = z.GetBool(ZPen);
        string power = ShipActions.PowerOf(z);
        body.text = tab == Tab.Ship ? ShipText(z, mask, pen, power) : FittingsText(mask);
        // Trophies are only looked up on the Fittings tab with a figurehead fitted; otherwise the
        // list is empty and adds nothing to the signature.
        var trophies = tab == Tab.Fittings && SailRules.Has(mask, SailRules.Upg.Figurehead) ? Trophies() : new List<string>();
        // For example, "Fittings|5|False||Ingrid|" keeps the old buttons until a fitting, the pen,
        // the power, the name or the carried trophies change.
        string sig = $"{tab}|{mask}|{pen}|{power}|{name}|{string.Join(",", trophies)}";
        if (sig == shownSig) return;
        shownSig = sig;
        // Children are destroyed from the last index down, so the remaining indices stay valid
        // during the loop.
        for (int i = rows.childCount - 1; i >= 0; i--) Object.Destroy(rows.GetChild(i).gameObject);
        // The buttons capture the ZDOID, not the ZDO, so each click sends a request by id.
        ZDOID id = z.m_uid;
        int n = 0;
        // n advances on each button, which sets its grid cell in Button.
        void Order(string label, string act, string arg) => Button(n++, label, () => SeaNet.Request(id, act, arg));
        if (tab == Tab.Ship)
        {
            if (Feature(ShipNames))
                Button(n++, string.IsNullOrEmpty(name) ? "Carve her name" : "Re-carve her name",
                    () => StringEditor.Open("Ship name", z.GetString(ZName), s => SeaNet.Request(id, "name", s)));
            if (Feature(FieldRepair)) Order("Patch the hull (" + Util.CostText(Util.ParseCost(CostRepair.Value)) + ")", "repair", "");
            if (Feature(LivestockPen) && !pen) Order("Build the livestock pen (" + Util.CostText(Util.ParseCost(CostPen.Value)) + ")", "pen", "");
            // The Ship tab offers no fittings or trophies.
            return;
        }
        foreach (SailRules.Upg u in SailRules.AllUpg)
            if (!SailRules.Has(mask, u) && Feature(SwitchOf(u))) Order("Fit " + SailRules.UpgName(u).ToLowerInvariant(), "upg", ((int)u).ToString());
        foreach (string t in trophies)
        {
            // Trophies already checked that the prefab exists; drop can still be null, and then
            // the raw prefab name is shown.
            var drop = ObjectDB.instance.GetItemPrefab(t).GetComponent<ItemDrop>();
            Order("Mount " + (drop != null ? Util.Loc(drop.m_itemData.m_shared.m_name) : t), "mount", t);
        }
    }

    private static string ShipText(ZDO z, int mask, bool pen, string power)
    {
        float max = ShipActions.MaxHull(z);
        // With no stored health the hull reads as full, at max.
        float hp = z.GetFloat(ZDOVars.s_health, max);
        var l = new List<string>
        {
            max > 0f ? $"Hull: {hp:0} / {max:0}" : "Hull: sound",
            "Anchor: " + (Anchored(z) ? "down" : "up"),
            "Name board: " + (string.IsNullOrEmpty(z.GetString(ZName)) ? "not carved" : z.GetString(ZName)),
        };
        foreach (SailRules.Upg u in SailRules.AllUpg) l.Add(SailRules.UpgName(u) + ": " + (SailRules.Has(mask, u) ? "fitted" : "-"));
        l.Add("Livestock pen: " + (pen ? "built" : "-"));
        // The power text is shown from its fourth character on.
        if (SailRules.Has(mask, SailRules.Upg.Figurehead)) l.Add("Trophy: " + (power != null ? power.Substring(3) : "none mounted"));
        return string.Join("\n", l);
    }

    private static string FittingsText(int mask)
    {
        var l = new List<string>();
        foreach (SailRules.Upg u in SailRules.AllUpg)
        {
            // A fitting already on the ship is shown in gold and needs no cost line.
            if (SailRules.Has(mask, u)) { l.Add($"<color=#F5CC73>{SailRules.UpgName(u)}</color>: fitted"); continue; }
            if (!Feature(SwitchOf(u))) { l.Add($"{SailRules.UpgName(u)}: switched off on this server"); continue; }
            // Cost, the localized station name, the station's level and the range rounded to whole
            // metres.
            l.Add($"{SailRules.UpgName(u)}: {Util.CostText(Util.ParseCost(Cost(u)))}; {Util.Loc(Station(u))} level {Level(u)} within {StationRange.Value:0} m");
        }
        return string.Join("\n", l);
    }

    private static bool Anchored(ZDO z) => z.GetBool(ZAnchor);

    // Boss trophies the player carries that grant a power at sea, by prefab name.
    private static List<string> Trophies()
    {
        var p = Player.m_localPlayer;
        if (p == null || ObjectDB.instance == null) return new List<string>();
        // An item with no drop prefab maps to an empty name; Distinct and OrderBy keep the list,
        // and so the signature, stable from one Render to the next.
        return p.GetInventory().GetAllItems()
            .Select(i => i.m_dropPrefab != null ? i.m_dropPrefab.name : "")
            .Where(n => SailRules.TrophyPower.ContainsKey(n) && ObjectDB.instance.GetItemPrefab(n) != null)
            .Distinct().OrderBy(n => n).ToList();
    }

    private static void Button(int i, string label, System.Action onClick)
    {
        var r = Theme.Rect("Order" + i, rows);
        // There are two columns 300 px apart and rows 44 px apart; i = 3 lands at x = 300, y =
        // −44.
        Theme.Place(r, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2((i % 2) * 300, -(i / 2) * 44), new Vector2(290, 38));
        Widgets.Button(r, label, onClick, 15);
    }
}
