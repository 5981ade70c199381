using System;
using System.Collections.Generic;

namespace Ixrilio.Core;

/// <summary>Pure rules the panel-transparency module is built on: the 0-100 percentages with their "Master" control,
/// the panel registry, and the style signature.</summary>
public static class PanelOpacityRules
{
    public const int Min = 0, Max = 100, Step = 5, Default = 100;
    public const string Module = "PanelOpacity";
    public const string MasterKey = "Master";
    public const string GWindows = "Windows", GHud = "HUD", GMap = "Map", GBuild = "Build Menu",
        GShips = "Ships", GOther = "Other";
    /// <summary>
    /// This is the 32-bit FNV offset basis 2166136261 read as a signed int. It is the starting h
    /// for the first SigStep.
    /// </summary>
    public const int SigSeed = -2128831035;
    public enum NewKeyNote { None, Added, Kept }

    public static readonly string[] Groups = { GWindows, GHud, GMap, GBuild, GShips, GOther };

    /// <summary>Clamps a percentage to 0-100 and rounds it to the 5% step the slider moves in, so a hand-edited
    /// config still lands in the allowed set. NaN counts as full strength.</summary>
    public static int Snap(int pct)
    {
        if (pct < Min) pct = Min; else if (pct > Max) pct = Max;
        // Adding half a step and then flooring rounds to the nearest 5, with ties going up: 42
        // gives 40 and 43 gives 45. The clamp above keeps the result within 0-100.
        return (int)Math.Floor((pct + Step / 2.0) / Step) * Step;
    }
    /// <summary>
    /// The float is first rounded to a whole percent away from zero, so 42.5 becomes 43 and then
    /// snaps to 45.
    /// </summary>
    public static int Snap(float pct) => float.IsNaN(pct) ? Default : Snap((int)Math.Round(pct, MidpointRounding.AwayFromZero));

    /// <summary>Target alpha for a panel under both sliders: the product of the two snapped fractions.</summary>
    public static float Effective(int masterPct, int panelPct) => Snap(masterPct) * Snap(panelPct) / 10000f;

    /// <summary>The same product as a whole percent for the settings readout, rounded half up.</summary>
    public static int EffectivePct(int masterPct, int panelPct) =>
        (int)Math.Floor(Snap(masterPct) * Snap(panelPct) / 100.0 + 0.5);

    public sealed class Panel
    {
        public string Id;        // stable config key
        public string Title;     // what the row is called and how it is found
        public string Group;     // one of Groups
        public string What;      // one plain line the hover tooltip shows
        public string Owner;     // who draws this panel's decoration
        public string[] Names;   // every decoration name that belongs to this panel
        public string Key => Id;
    }

    /// <summary>
    /// A panel built without decoration names gets an empty array, so it is reachable only through
    /// ById, never through ForName. Owner defaults to "art".
    /// </summary>
    static Panel P(string id, string title, string group, string what,
        string owner = "art", params string[] names) => new Panel
        { Id = id, Title = title, Group = group, What = what, Owner = owner, Names = names ?? new string[0] };

    public static readonly Panel[] Panels = {
        P("Settings", "Ixrilio Settings (F7)", GWindows, "This window"),
        P("Inventory", "Inventory", GWindows, "Your bag, equipment and the skills, texts and trophies tabs"),
        P("Container", "Chests", GWindows, "Chest, cart and ship storage windows"),
        P("Storehouse", "Storehouse Stores", GWindows, "The chest window while a Storehouse store is open"),
        P("Crafting", "Crafting & Stations", GWindows, "Workbench, forge and every crafting station window"),
        P("Character", "Character Panel", GWindows, "The character gear panel beside the inventory"),
        P("Backpack", "Wanderer's Pack", GWindows, "The backpack window"),
        P("Runeforge", "Runeforge", GWindows, "Weapon imbue window"),
        P("Brewmaster", "Brewmaster", GWindows, "Fermenter queue window"),
        P("Dye", "Dye Table", GWindows, "Dye your gear window"),
        P("Stable", "Stable", GWindows, "Tamed animals stable window"),
        P("Trade", "Trade", GWindows, "Player trade window and the trade invite"),
        P("Social", "Party & Friends", GWindows, "Party, friends and guild window"),
        P("Homestead", "Homestead", GWindows, "Blueprint, pack summary and unpack windows"),
        P("SignStyle", "Sign Editor", GWindows, "Sign text styling window"),
        P("Harbor", "Longship Harbor", GWindows, "Dock and store ships window"),
        P("Shipwright", "Ship Style Picker", GWindows, "Sail and hull style picker"),
        P("KeyBindings", "Key Bindings", GWindows, "Keys and emote hotkeys window"),
        P("Dialogs", "Dialogs & Pickers", GWindows, "Confirm boxes, text editor, item picker, kiln prompt, area reset, seed preview"),
        P("Notices", "Notices & Readouts", GWindows, "World-renew warning, area-reset readout, water readout, move-base and blueprint bars, pack key prompt"),
        P("PlayerFrame", "Player Frame", GHud, "Portrait, health, stamina and eitr"),
        P("TargetFrame", "Target Frame", GHud, "Your target's portrait and health"),
        P("CastBar", "Cast Bar", GHud, "Hearthstone and power cast bar"),
        P("PartyFrames", "Party Frames", GHud, "Party members' medallions and health"),
        P("Buffs", "Buffs", GHud, "Buff and food icons with their timers"),
        P("ActionBar", "Action Bar", GHud, "The hotbar"),
        P("Powers", "Hearth & Forsaken Power", GHud, "The Hearth button and the Forsaken power button"),
        P("Bags", "Bag Strip & Weight", GHud, "Bag strip and weight bar on the inventory"),
        P("Tooltips", "Tooltips", GHud, "Item and setting tooltips"),
        P("Minimap", "Minimap Frame", GMap, "The minimap's gilded frame, day and coordinates"),
        P("WorldMap", "World Map Frame", GMap, "The large map's frame, title and coordinates plates"),
        P("BuildClassic", "Build Menu (Classic)", GBuild, "The classic build window (Build Menu+ › Classic layout)", "sail/b30k"),
        P("BuildVanillaPlus", "Build Menu (Vanilla+)", GBuild, "The 1.0 build menu with the Build Menu+ tabs", "sail/b30k"),
        P("Knarr", "Knarr Panels", GShips, "The Knarr anchor chip", "art", "HF_AnchorChip"),
        P("ShipLedger", "Ship Ledger", GShips, "Seafaring ship ledger window", "sail", "HF_ShipLedger"),
        P("OtherWindows", "Other Ixrilio Windows", GOther, "Any Ixrilio window not listed above (follows Master)"),
    };

    /// <summary>
    /// Both lookups are built once, on first use, from Panels. Later changes to Panels or to any
    /// Names array are not picked up.
    /// </summary>
    static Dictionary<string, Panel> byName, byId;

    public static Panel ForName(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (byName == null)
        {
            byName = new Dictionary<string, Panel>(StringComparer.Ordinal);
            // If two panels share a decoration name, the later panel in Panels wins.
            foreach (var p in Panels) foreach (var n in p.Names) byName[n] = p;
        }
        if (byName.TryGetValue(name, out var hit)) return hit;
        // A name of the form <registered>_<suffix> belongs to the registered panel.
        foreach (var kvp in byName) if (name.StartsWith(kvp.Key + "_", StringComparison.Ordinal)) return kvp.Value;
        return null;
    }

    public static Panel ById(string id)
    {
        if (id == null) return null;
        // Duplicate ids resolve to the last panel listed.
        if (byId == null) { byId = new Dictionary<string, Panel>(StringComparer.Ordinal); foreach (var p in Panels) byId[p.Id] = p; }
        return byId.TryGetValue(id, out var p2) ? p2 : null;
    }

    /// <summary>One per-sprite step of the FNV-1a-style rolling signature.</summary>
    public static int SigStep(int h, int imageId, int spriteId, int type, bool small)
    {
        // unchecked lets the multiply by the FNV prime wrap around instead of throwing in a
        // checked build.
        unchecked
        {
            h = (h ^ imageId) * 16777619;
            h = (h ^ spriteId) * 16777619;
            // The small flag goes in the low bit: type 3 gives 6 or 7, so small and normal sprites
            // of one type hash differently. The order of the three mixes matters, so swapping
            // imageId and spriteId changes the result.
            h = (h ^ (type * 2 + (small ? 1 : 0))) * 16777619;
        }
        return h;
    }

    /// <summary>How a panel key that is not on the list gets noted: Added when it is at its default, Kept when the
    /// player has moved it, None when it is already noted.</summary>
    public static NewKeyNote NoteNewKey(bool alreadyNoted, bool atDefault)
        => alreadyNoted ? NewKeyNote.None : (atDefault ? NewKeyNote.Added : NewKeyNote.Kept);

    /// <summary>Adds a key to a pipe-separated list exactly once, keeping the list's own order and separator.</summary>
    public static string AddNoted(string list, string key)
    {
        // An empty key leaves the list as it is, and a null list comes back as "".
        if (string.IsNullOrEmpty(key)) return list ?? "";
        if (IsNoted(list, key)) return list;
        // A key already on the list returns the list untouched, so repeated calls add it only
        // once.
        return string.IsNullOrEmpty(list) ? key : list + "|" + key;
    }

    /// <summary>Whether a key is on a pipe-separated list, matching whole tokens only.</summary>
    public static bool IsNoted(string list, string key)
    {
        if (string.IsNullOrEmpty(list) || string.IsNullOrEmpty(key)) return false;
        // Tokens compare exactly and case-sensitively, so "Map" is not found in
        // "WorldMap|Minimap". Empty tokens from "a||b" never match, since an empty key already
        // returned false.
        foreach (var t in list.Split('|')) if (t == key) return true;
        return false;
    }
}
