/*
 * Places every setting of the F7 settings window on a page and section, groups pages into
 * categories, and wraps other mods' BepInEx config entries as options. F7Catalog sends each option
 * through Of and OfBase to a Spot, using the parent, section and toFrames maps and the "HUD " and
 * "Frames " module prefixes. Group and Sections then build the page list and each page's sections
 * from Visible. Visible hides internal options and, for non-admins, own server-synced ones.
 * ForeignOption adapts a ConfigEntryBase and guesses from its text whether it names an
 * environment, needs a restart or belongs to the server. Shared state is the category map filled
 * by the static constructor, the once-per-frame admin flag, and an environment cache tied to the
 * current EnvMan instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Ixrilio.Core;
using UnityEngine;
namespace Ixrilio.UI
{
    /// <summary>
    /// Module and page names are plain strings, so a module not named in any map becomes its own
    /// page in the Miscellaneous category.
    /// </summary>
    public static class F7Catalog
    {
        public const string HUD = "HUD";
        public const string Frames = "Frames";
        public const string Other = "Other Mods";
        public const string Misc = "Miscellaneous";
        public const string Admin = "Admin";
        public const string AdminSettings = "AdminSettings";
        public const string StaffPage = "Staff";
        /// <summary>
        /// The order here is the order of groups that Group returns, and a page whose category is
        /// missing from this array appears in no group.
        /// </summary>
        public static readonly string[] Categories = new[] { "Performance", "Graphics", HUD, Frames, "World & Travel", "Building & Base", "Farming & Production", "Inventory & Storage", "Combat & Gear", "Social", "Server & Debug", Admin, Misc };
        static readonly Dictionary<string, string> cat = new();
        /// <summary>
        /// Folds a module onto another page: for example, options of "Hearth" show on the
        /// "Teleport" page rather than on a page of their own.
        /// </summary>
        static readonly Dictionary<string, string> parent = new() {
            { "Hearth", "Teleport" }, { "GreenhandBushes", "Planting" }, { "PlantEverything", "Planting" },
            { "TerrainEditCap", "TerrainTools" }, { "UI", "GildedUI" }, { "Debug", "Server" },
            { "WarbandHUD", HUD }, { "EquippedHighlight", HUD }, { "TabTarget", HUD }
        };
        /// <summary>
        /// Heading a folded module gets on its parent page, so "Hearth" options sit under
        /// "Hearthstone" on "Teleport".
        /// </summary>
        static readonly Dictionary<string, string> section = new() {
            { "Hearth", "Hearthstone" }, { "GreenhandBushes", "Bushes" }, { "PlantEverything", "Wild Plants" },
            { "TerrainEditCap", "Terrain Edit Limit" }, { "UI", "Settings Window (F7)" }, { "Debug", "Debugging" },
            { "WarbandHUD", "General" }, { "EquippedHighlight", "Equipped Glow" }, { "TabTarget", "Targeting" }
        };
        static readonly Dictionary<string, string> keySection = new() { };
        // Settings that move to another page
        static readonly Dictionary<string, string> toFrames = new() {
            { "WarbandHUD.UnlockFramesKey", "Unlock Frames" },
            { "WarbandHUD.HideFramesWithInventory", "Unlock Frames" },
            { "WarbandHUD.HideVanillaFrames", "Unlock Frames" },
            { "EquipmentPanel.CharacterPanelScale", "Character Panel" },
            { "EquipmentPanel.ShowStats", "Character Panel" },
            { "EquipmentPanel.PanelOffsetX", "Character Panel" },
            { "EquipmentPanel.PanelOffsetY", "Character Panel" },
            { "UI.PanelX", "Settings Window (F7)" },
            { "UI.PanelY", "Settings Window (F7)" },
            { "UI.PanelScale", "Settings Window (F7)" },
            { "HUD Bags.BagOffsetX",   "Bag, Chest & Crafting Windows" },
            { "HUD Bags.BagOffsetY",   "Bag, Chest & Crafting Windows" },
            { "HUD Bags.ChestOffsetX", "Bag, Chest & Crafting Windows" },
            { "HUD Bags.ChestOffsetY", "Bag, Chest & Crafting Windows" },
            { "HUD Bags.CraftOffsetX", "Bag, Chest & Crafting Windows" },
            { "HUD Bags.CraftOffsetY", "Bag, Chest & Crafting Windows" },
            { "HUD Bags.ResetWindowPositions", "Bag, Chest & Crafting Windows" }
        };
        // Size and position of a HUD frame go to the Frames page, the rest stays on HUD
        static readonly HashSet<string> hudFrameKeys = new() { "Scale", "PosX", "PosY" };
        /// <summary>
        /// Maps each page to a category, and a page listed twice keeps the category of the later
        /// call.
        /// </summary>
        static void C(string c, params string[] pages) { foreach (var p in pages) cat[p] = c; }
        /// <summary>
        /// Fills the category map once, before any member of the class is first used.
        /// </summary>
        static F7Catalog()
        {
            C("Performance", "CaveFog");
            C("Graphics", "Graphics", "WispColumn", "Camera", "GildedUI");
            C(HUD, HUD);
            C(Frames, Frames);
            C("World & Travel", "Teleport", "SwimTweaks", "Exploration", "MeadowsAnywhere", "SkipIntro", "MapStyle", "Sailing", "LongshipHarbor", "Trails", "BossStones", "Wishbone", "AreaReset", "SeedPreview", "Water");
            C("Building & Base", "WardGuard", "BuildInteract", "Resting", "YggdrasilRoot", "AxeCombo", "HomesteadMove", "DvergrBuild", "SlopeAssist", "TerrainTools", "SignStyle", "TraderStalls", "Shipwright", "StationScale", "ShipSalvage");
            C("Farming & Production", "Apiary", "Planting", "Smeltery", "Prospector", "Brewmaster", "OfflineProgress", "InfiniteFuel", "Tamer");
            C("Inventory & Storage", "Storage", "Quartermaster", "Backpacks", "LootFilter", "BulkLoad", "CoinPurse");
            C("Combat & Gear", "EquipmentPanel", "Runeforge", "Dye", "DeathPenalty", "Graveyard", "WellFed", "HaulingSkill");
            C("Social", "Social", "Achievements");
            C("Server & Debug", "Server", "DevCommands", "AdminAreaCopy");
            C(Admin, StaffPage, AdminSettings);
        }
        /// <summary>
        /// HUD frame modules are named "HUD &lt;frame&gt;", and OfBase strips the four-character
        /// prefix with Substring(4) to get the section.
        /// </summary>
        public static bool IsHudFrame(string m) => m != null && m.StartsWith("HUD ");
        /// <summary>
        /// Game-window modules are named "Frames &lt;window&gt;", and OfBase strips the
        /// seven-character prefix with Substring(7).
        /// </summary>
        public static bool IsVanillaFrame(string m) => m != null && m.StartsWith("Frames ");
        /// <summary>
        /// Options on these pages are never marked Advanced by OfBase.
        /// </summary>
        public static bool Collapsible(string page) => page == HUD || page == Frames || page == AdminSettings;
        static readonly Dictionary<string, string> subtitle = new() {
            { HUD, "Every HUD piece in one place" }, { Frames, "Positions and sizes of every frame and window" },
            {"Teleport","Portals, map travel, Hearthstone"},{"Exploration","Exploring and map fog"},
            {"MapStyle","Map look"},{"Sailing","Sailing and ships"},{"LongshipHarbor","Dock and store ships"},
            {"SwimTweaks","Swimming"},{"Trails","Paths you walk often"},{"BossStones","Boss altars"},
            {"Wishbone","Quieter Wishbone"},{"AreaReset","Reset world areas"},{"SeedPreview","World seed preview"},
            {"MeadowsAnywhere","Meadows plants anywhere"},{"Water","Rivers and water"},
            {"WispColumn","Wisp beacon in the sky"},{"SkipIntro","Faster start-up"},
            {"HomesteadMove","Move a whole base"},{"DvergrBuild","Dvergr building pieces"},
            {"SlopeAssist","Building on slopes"},{"BuildInteract","Use E while building"},
            {"TerrainTools","Hoe, pickaxe, terrain"},{"SignStyle","Sign text styling"},
            {"WardGuard","Keep mobs out, ward radius"},{"YggdrasilRoot","Sap roots (full and mini)"},
            {"TraderStalls","Place traders at home"},
            {"Shipwright","Ship looks"},{"ShipSalvage","Take ships apart with the hammer"},
            {"StationScale","Smaller smelting stations"},
            {"Resting","Rested buff, comfort"},{"AxeCombo","Chopping trees"},
            {"Planting","Crops, bushes, wild plants"},{"Apiary","Beehives and harvest"},
            {"Brewmaster","Fermenters, honey, queue"},{"Smeltery","Smelters and kilns"},
            {"InfiniteFuel","Fires that never go out"},{"Tamer","Taming and breeding"},
            {"Prospector","Mining"},{"OfflineProgress","Work while you're away"},
            {"DeathPenalty","Death penalty"},{"Graveyard","Tombstones"},{"WellFed","Food"},
            {"HaulingSkill","Carry weight skill"},{"Runeforge","Weapon imbues"},{"Dye","Dye your gear"},
            {"Achievements","Achievements"},{"EquipmentPanel","Character gear panel"},
            {"Storage","Quick Stack, Ward Organize"},{"Quartermaster","Craft from chests, Never Pull"},
            {"LootFilter","Auto-pickup, Loot Filter"},{"Backpacks","Backpack"},{"CoinPurse","Coins"},
            {"BulkLoad","Load stations in bulk"},{"Social","Party and friends"},
            {"GildedUI","Look of the UI, F7 window"},{"Camera","Camera"},
            {"Graphics","Haze, fog, shadows, clarity, stars, rain, sun shafts, ocean"},
            {"CaveFog","Cave fog"},{"Server","Server sync, debugging"},
            {AdminSettings,"Every server-synced setting (admins only)"},
            {StaffPage,"Players, roles, kick and ban"},
            { "DevCommands", "Admin commands" }, { "AdminAreaCopy", "Copy areas (admin)" },
        };
        // A tuning knob is usually scaling, an interval, a cache or a debug switch
        static readonly HashSet<string> advanced = new() {
            "Server.SyncOtherMods", "Server.VersionCheck",
            "Graphics.ReflectionResolution", "Graphics.ReflectionSmooth", "Graphics.ReflectionHdr",
            "Graphics.WaterFoam", "Graphics.Caustics", "Graphics.CausticsStrength"
        };
        /// <summary>
        /// Marks a key as advanced by name. Keys that match include "UpdateInterval", "ShowDebug",
        /// "LoadOrder", anything ending in "Log" or "Logs", or a letter followed by three or four
        /// trailing digits. "Loader" does not match, because ^Load[A-Z] needs an uppercase letter
        /// after "Load".
        /// </summary>
        static readonly Regex advKey = new(@"(Debug|Verbose|Logs?$|Logging|Interval|Tick|Budget|Cache|Throttle|Timeout|Migrat|^Load[A-Z]|[A-Za-z][0-9]{3,4}$)",
            RegexOptions.Compiled);
        /// <summary>
        /// Result of routing one option: the page it shows on, an optional section heading (null
        /// means the untitled top block), and whether it is treated as advanced.
        /// </summary>
        public struct Spot { public string Page, Section; public bool Advanced; }
        // Where a setting lives: server-synced ones go to the server settings.
        public static Spot Of(IOption o)
        {
            // Own server-synced options move to the Server Settings page, and their section names
            // where they would otherwise live. A synced option from "Hearth" gets the section
            // "<Teleport title>  ›  Hearthstone". A Spot built here never has Advanced set.
            if (o.ServerSynced && !(o is ForeignOption) && !o.Module.StartsWith("ext:"))
            {
                var s = OfBase(o);
                string pg = Title(s.Page);
                return new Spot { Page = AdminSettings, Section = s.Section == null || s.Section == pg ? pg : pg + "  ›  " + s.Section };
            }
            return OfBase(o);
        }
        static Spot OfBase(IOption o)
        {
            // An "ext:" module is a page of its own with no section.
            if (o.Module.StartsWith("ext:")) return new Spot { Page = o.Module };
            // Checked before the HUD prefix rule, so "HUD Bags.BagOffsetX" lands under "Bag, Chest
            // & Crafting Windows" on Frames and not under "Bags".
            if (toFrames.TryGetValue(o.Module + "." + o.Key, out var ns)) return new Spot { Page = Frames, Section = ns };
            if (IsVanillaFrame(o.Module)) return new Spot { Page = Frames, Section = o.Module.Substring(7) + " (game window)" };
            // Only Scale, PosX and PosY of a HUD frame go to Frames. Every other key of that frame
            // stays on HUD, and both use the frame name as the section.
            if (IsHudFrame(o.Module))
                return hudFrameKeys.Contains(o.Key) ? new Spot { Page = Frames, Section = o.Module.Substring(4) } : new Spot { Page = HUD, Section = o.Module.Substring(4) };
            string p = Parent(o.Module);
            // A module that is its own page gets no section. A folded one takes its section from
            // the section map, or else the module's display name.
            string sect = p == o.Module ? null : section.TryGetValue(o.Module, out var ss) ? ss : Options.Display(o.Module);
            if (keySection.TryGetValue(o.Module + "." + o.Key, out var ks)) sect = ks;
            // The "Debug" module folds onto "Server", so each of its keys except Enabled is
            // advanced there. Keys on HUD, Frames and Server Settings never are.
            bool adv = !Collapsible(p) && o.Key != "Enabled" &&
                (o.Module == "Debug" || advanced.Contains(o.Module + "." + o.Key) || advKey.IsMatch(o.Key));
            return new Spot { Page = p, Section = sect, Advanced = adv };
        }
        /// <summary>
        /// The explicit parent map wins, then the HUD prefix, then the Frames prefix, and otherwise
        /// the module is its own page. A null module returns null.
        /// </summary>
        public static string Parent(string m) => m != null && parent.TryGetValue(m, out var p) ? p : IsHudFrame(m) ? HUD : IsVanillaFrame(m) ? Frames : m;
        /// <summary>
        /// Unlike Parent, this keeps "ext:" modules and the HUD and Frames page names as they are.
        /// </summary>
        public static string PageOf(string module) => module == null ? null : module.StartsWith("ext:") || module == HUD || module == Frames ? module : Parent(module);
        /// <summary>
        /// A null page falls into Miscellaneous, and any "ext:" page into Other Mods.
        /// </summary>
        public static string Category(string page) => page == null ? Misc : page.StartsWith("ext:") ? Other : cat.TryGetValue(page, out var c) ? c : Misc;
        public static string Subtitle(string page) => page != null && subtitle.TryGetValue(page, out var s) ? s : "";
        /// <summary>
        /// The three built-in pages get fixed titles; every other page uses the option display
        /// name.
        /// </summary>
        public static string Title(string page) => page == HUD ? HUD : page == Frames ? Frames : page == AdminSettings ? "Server Settings" : Options.Display(page);
        static readonly HashSet<(string, string)> internalKeys = new();
        /// <summary>
        /// Hides an option whose description starts with "Internal:". Own options are also hidden
        /// when server-synced and the viewer is not an admin. Foreign options stay visible
        /// regardless of sync.
        /// </summary>
        public static bool IsInternal(IOption o) =>
            (o.Description != null && o.Description.StartsWith("Internal:")) ||
            (!(o is ForeignOption) && (internalKeys.Contains((o.Module, o.Key)) || (o.ServerSynced && !AdminView)));
        static bool Internal(IOption o) => IsInternal(o);
        // Updated once per frame: several hundred options ask this while the catalogue is built.
        static int adminFrame = -1; static bool adminView;
        /// <summary>
        /// Calls Staff.LocalIsAdmin at most once per rendered frame: the first read in a frame
        /// refreshes the cached flag, and later reads in that frame reuse it.
        /// </summary>
        public static bool AdminView { get { int f = Time.frameCount; if (f != adminFrame) { adminFrame = f; adminView = Staff.LocalIsAdmin(); } return adminView; } }
        /// <summary>
        /// Requires a running multiplayer session, so the Staff page never appears in single player
        /// or before ZNet exists.
        /// </summary>
        public static bool StaffView => ZNet.instance != null && !ZNet.IsSinglePlayer && (AdminView || Staff.Me != Staff.Role.None);
        /// <summary>
        /// Lazy query: each enumeration re-reads Options.All and re-checks visibility, including
        /// the admin flag.
        /// </summary>
        public static IEnumerable<IOption> Visible => Options.All.Where(o => !Internal(o));
        /// <summary>
        /// Pages keep the order in which Visible first yields them, with Staff put first when
        /// StaffView holds. They are then bucketed in Categories order, and empty categories are
        /// left out.
        /// </summary>
        public static List<(string Cat, List<string> Pages)> Group()
        {
            var pages = new List<string>();
            if (StaffView) pages.Add(StaffPage);
            foreach (var o in Visible) { var p = Of(o).Page; if (!pages.Contains(p)) pages.Add(p); }
            var res = new List<(string, List<string>)>();
            foreach (var c in Categories) { var list = pages.Where(p => Category(p) == c).ToList(); if (list.Count > 0) res.Add((c, list)); }
            return res;
        }
        /// <summary>
        /// Sections keep first-seen order. Options without a section collect in an untitled block.
        /// </summary>
        public static List<(string Section, List<IOption> Items)> Sections(string page)
        {
            var res = new List<(string, List<IOption>)>();
            var start = new List<IOption>();
            foreach (var o in Visible)
            {
                var s = Of(o);
                if (s.Page != page) continue;
                if (s.Section == null) start.Add(o);
                else
                {
                    // FindIndex runs once per option, so building a page is linear in options
                    // times sections.
                    int i = res.FindIndex(x => x.Item1 == s.Section);
                    if (i < 0) res.Add((s.Section, new List<IOption> { o })); else res[i].Item2.Add(o);
                }
            }
            // Moves "General" to the front of HUD and "Unlock Frames" to the front of Frames. The
            // check i > 0 skips the move when the section is missing or already first.
            if (page == HUD) { int i = res.FindIndex(x => x.Item1 == "General"); if (i > 0) { var g = res[i]; res.RemoveAt(i); res.Insert(0, g); } }
            if (page == Frames) { int i = res.FindIndex(x => x.Item1 == "Unlock Frames"); if (i > 0) { var g = res[i]; res.RemoveAt(i); res.Insert(0, g); } }
            // The untitled block is inserted last, so it ends up ahead of the moved General or
            // Unlock Frames section.
            if (start.Count > 0) res.Insert(0, (null, start));
            // Stable sort: enabled switches first, but keep declaration order otherwise.
            return res.Select(r => (r.Item1, StableEnabledFirst(r.Item2))).ToList();
        }
        /// <summary>
        /// Where keeps source order, so Enabled switches come first and the rest keep declaration
        /// order.
        /// </summary>
        static List<IOption> StableEnabledFirst(List<IOption> l) =>
            l.Where(o => o.Key == "Enabled").Concat(l.Where(o => o.Key != "Enabled")).ToList();
    }
}
namespace Ixrilio.UI
{
    /// <summary>
    /// Presents one BepInEx entry of another mod as an option, with its module being the mod's Key.
    /// </summary>
    public sealed class ForeignOption : IOption, IChoices, IChoiceLabels
    {
        public readonly ForeignMod Mod;
        private readonly ConfigEntryBase e;
        /// <summary>
        /// Built as "&lt;Guid or Key&gt;|&lt;section&gt;|&lt;key&gt;", so entries with the same key
        /// in different sections stay distinct.
        /// </summary>
        internal readonly string HayKey;
        public string Module => Mod.Key;
        public string Section => e.Definition.Section;
        public string Key => e.Definition.Key;
        public string Description => e.Description?.Description ?? "";
        public Type Type => e.SettingType;
        public bool ServerSynced { get; }
        public bool HfSynced { get; }
        /// <summary>
        /// True when the author syncs the setting, or when the heuristic claims it and the
        /// SyncOtherMods switch exists and is on.
        /// </summary>
        public bool AnySync => ServerSynced || (HfSynced && ConfigSync.SyncOtherMods != null && ConfigSync.SyncOtherMods.Value);
        public ConfigEntryBase Entry => e;
        public float Min {get;}
        public float Max {get;}
        public bool HasRange {get;}
        readonly object[] fixedChoices;
        public bool EnvName { get; }
        // EnvMan is reloaded on every world load, so its environment list is never static.
        // Read it live whenever the settings window asks for the choices.
        public object[] Choices
        {
            get
            {
                // Without an environment name, the dropdown shows the entry's acceptable-value
                // list, which is null when the entry has none.
                if (!EnvName) return fixedChoices;
                var list = EnvNames();
                if (list == null) return null;
                // Keep the author's freeform value selectable if it is not in the list yet
                var r = new List<object> { "" };
                if (Boxed is string cur && !string.IsNullOrEmpty(cur) && !list.Contains(cur)) r.Add(cur);
                r.AddRange(list);
                return r.ToArray();
            }
        }
        static Dictionary<string, string> envBiomes;
        static List<string> envCache;
        static EnvMan envCacheOwner;
        /// <summary>
        /// Empty or null reads "(none)". A known environment name is followed by its biomes in
        /// small grey rich text.
        /// </summary>
        public string ChoiceLabel(object v)
        {
            var s = v as string;
            if (string.IsNullOrEmpty(s)) return "(none)";
            if (!EnvName || envBiomes == null || !envBiomes.TryGetValue(s, out var biome)) return s;
            return s + "  <size=12><color=#999180>" + biome + "</color></size>";
        }
        /// <summary>
        /// Returns null while EnvMan or its list is missing, or when no names are found, and
        /// Choices passes that null on.
        /// </summary>
        static List<string> EnvNames()
        {
            var em = EnvMan.instance;
            if (em == null || em.m_environments == null) return null;
            // Rebuilds when there is no cache, when EnvMan is a new instance after a world load,
            // or when the last build found nothing.
            if (envCache == null || envCacheOwner != em || envCache.Count == 0)
            {
                envCacheOwner = em;
                envCache = em.m_environments
                    .Where(x => x != null && !string.IsNullOrEmpty(x.m_name))
                    .Select(x => x.m_name)
                    .Where(x => x != "VoxelUnderground")
                    .Distinct()
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Rebuilt together with the name cache. Errors while reading biomes are swallowed,
                // leaving whatever entries were already added.
                envBiomes = new Dictionary<string, string>();
                try
                {
                    var m = new Dictionary<string, List<string>>();
                    foreach (var b in em.m_biomes ?? new List<BiomeEnvSetup>())
                    {
                        var envs = b == null ? null : b.m_environments;
                        if (envs == null) envs = new List<EnvEntry>();
                        foreach (var item in envs)
                        {
                            if (item == null || string.IsNullOrEmpty(item.m_environment)) continue;
                            if (!m.TryGetValue(item.m_environment, out var l)) m[item.m_environment] = l = new List<string>();
                            var name = Widgets.Nice(b.m_biome.ToString());
                            if (!l.Contains(name)) l.Add(name);
                        }
                    }
                    // A name used in five biomes "A", "B", "C", "D", "E" is labelled "A, B +3".
                    // Two or fewer biomes are joined in full.
                    foreach (var kv in m) envBiomes[kv.Key] = kv.Value.Count > 2 ? kv.Value[0] + ", " + kv.Value[1] + " +" + (kv.Value.Count - 2) : string.Join(", ", kv.Value);
                }
                catch { }
            }
            return envCache.Count > 0 ? envCache : null;
        }
        public bool RestartHint {get;}
        public object DefaultBoxed => e.DefaultValue;
        public object Boxed
        {
            // A failing read shows the default instead of throwing into the window.
            get { try { return e.BoxedValue; } catch { return e.DefaultValue; } }
            // When the file does not save on set, a save is queued through ForeignMods. Failures
            // are logged as warnings and the stored value stays as it was.
            set { try { e.BoxedValue = value; if (!e.ConfigFile.SaveOnConfigSet) ForeignMods.QueueSave(e.ConfigFile); } catch (Exception ex) { Plugin.Log.LogWarning($"[OtherMods] {Mod.Name} › {Key}: could not set value: {ex.Message}"); } }
        }
        public void Reset() => Boxed = e.DefaultValue;
        // Settings other mods sync may only be edited by the server, an admin or the host.
        public bool CanEdit() => !AnySync || ZNet.instance == null || ZNet.instance.IsServer() || ZNet.instance.LocalPlayerIsAdminOrHost();
        internal ForeignOption(ForeignMod mod, ConfigEntryBase entry, bool synced)
        {
            Mod = mod; e = entry; ServerSynced = synced;
            HayKey = (mod.Guid ?? mod.Key) + "|" + entry.Definition.Section + "|" + entry.Definition.Key;
            var a = entry.Description?.AcceptableValues;
            if (a != null)
            {
                var at = a.GetType();
                // The range type is matched by name because it is generic. The range applies only
                // to int and float settings, HasRange needs Max above Min, and reflection failures
                // leave Min and Max at zero.
                if (at.Name.StartsWith("AcceptableValueRange") && (Type == typeof(int) || Type == typeof(float)))
                {
                    try { Min = Convert.ToSingle(at.GetProperty("MinValue").GetValue(a)); Max = Convert.ToSingle(at.GetProperty("MaxValue").GetValue(a)); HasRange = Max > Min; } catch { }
                }
                else if (at.Name.StartsWith("AcceptableValueList"))
                {
                    try { fixedChoices = ((System.Collections.IEnumerable)at.GetProperty("AcceptableValues").GetValue(a)).Cast<object>().ToArray(); } catch { }
                }
            }
            // Author text and tags, lower-cased, to look for hints about the setting.
            string desc = (Description + " " + string.Join(" ", (entry.Description?.Tags ?? new object[0]).Select(x => x?.ToString() ?? ""))).ToLowerInvariant();
            // Only a string setting that names an environment gets the environment dropdown;
            // the rest keep plain text.
            if (Type == typeof(string) && fixedChoices == null)
            {
                var ks = (Section + " " + Key).ToLowerInvariant();
                // Matches descriptions naming EnvMan or an environment name or preset, or a
                // section and key containing "environment" or ending in " env".
                EnvName = (desc.Contains("envman") || (desc.Contains("environment") && (desc.Contains("name") || desc.Contains("preset")))) || (ks.Contains("environment") || ks.EndsWith(" env"));
            }
            // Not synced by its author: guess whether the server should own it.
            if (!synced) HfSynced = ForeignMod.GameplayServerSetting(Section, Key, Type, desc);
            // Any of these substrings anywhere in the description or tags sets the hint, for
            // example "reloads".
            RestartHint = desc.Contains("restart") || desc.Contains("relog") || desc.Contains("reload") || desc.Contains("requires a new world") || desc.Contains("re-log");
        }
    }
    /// <summary>
    /// Groups the wrapped entries of one other mod. AnySynced counts only author-synced entries,
    /// not guessed ones.
    /// </summary>
    public sealed class ForeignMod
    {
        public string Guid, Name, Version, Key;
        public readonly List<ForeignOption> Options = new();
        public bool AnySynced => Options.Any(o => o.ServerSynced);
        public string SyncSource = "none";
        // Guesses from section name and description whether a setting belongs to the server.
        internal static bool GameplayServerSetting(string section, string key, Type t, string desc)
        {
            if (t == typeof(UnityEngine.KeyCode) || t == typeof(BepInEx.Configuration.KeyboardShortcut) || t == typeof(Color)) return false;
            string s = section.ToLowerInvariant();
            var words = System.Text.RegularExpressions.Regex.Split(s, "[^a-z]+");
            if (words.Any(w => LocalSections.Any(x => w.StartsWith(x)))) return false;
            if (desc.Contains("local only") || desc.Contains("client only") || desc.Contains("never synced") || desc.Contains("currently selected")) return false;
            return desc.Contains("server setting") || desc.Contains("server-side setting") || s.Contains("balance") || s == "server" || s.StartsWith("server ");
        }
        /// <summary>
        /// Matched as word prefixes, so plural or longer forms like "controls" or "sounds" also
        /// count as local.
        /// </summary>
        static readonly string[] LocalSections = { "debug", "diagnostic", "visual", "graphic", "audio", "sound", "ui", "uis", "hud", "control", "key", "input", "camera", "about", "client", "local" };
    }
}
