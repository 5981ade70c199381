/*
 * Decides where every option appears in the F7 settings window: which page, which heading on that
 * page, whether it is marked advanced, and which category groups the page. Spots come from Of,
 * which moves this mod's own server-synced options onto the AdminSettings page and otherwise
 * defers to OfBase. OfBase checks in a fixed order: external pages, keys moved to Frames,
 * game-window frames, HUD frames, and then the module's parent page. Visible drops the options
 * IsInternal rejects, and Group and Sections walk Visible through Of to build the category list
 * and each page's headed groups. The lookup tables are static and filled once; AdminView is cached
 * per frame.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.UI
{
    public static class F7Catalog
    {
        public const string HUD = "HUD";
        public const string Frames = "Frames";
        public const string Other = "Other Mods";
        public const string Misc = "Miscellaneous";
        public const string Admin = "Admin";
        /// <summary>
        /// A page id, not a title: Title shows it as Server Settings.
        /// </summary>
        public const string AdminSettings = "AdminSettings";
        /// <summary>
        /// Group only lists this page when StaffView is true.
        /// </summary>
        public const string StaffPage = "Staff";

        /// <summary>
        /// Group emits categories in this order, and only lists pages whose Category is one of
        /// these entries.
        /// </summary>
        public static readonly string[] Categories =
        {
            "Performance",
            "Graphics",
            HUD,
            Frames,
            "World & Travel",
            "Building & Base",
            "Farming & Production",
            "Inventory & Storage",
            "Combat & Gear",
            "Social",
            "Server & Debug",
            Admin,
            Misc,
        };

        /// <summary>
        /// Maps a page to its category and is filled by C in the static constructor. Category falls
        /// back to Misc for any page not found here.
        /// </summary>
        private static readonly Dictionary<string, string> cat = new();

        //which page a module's options show on, when not its own
        private static readonly Dictionary<string, string> parent = new()
        {
            { "Hearth", "Teleport" }, { "GreenhandBushes", "Planting" }, { "PlantEverything", "Planting" },
            { "TerrainEditCap", "TerrainTools" }, { "UI", "GildedUI" }, { "Debug", "Server" },
            { "WarbandHUD", HUD }, { "EquippedHighlight", HUD }, { "TabTarget", HUD },
            { "KnarrAnchor", "Knarr" }, { "KnarrHold", "Knarr" }, { "KnarrLook", "Knarr" }, { "KnarrCalibration", "Knarr" },
        };

        /// <summary>
        /// Module names of the form "HUD X" mark HUD frames. The trailing space means the plain HUD
        /// page itself does not match.
        /// </summary>
        public static bool IsHudFrame(string m) =>
            m != null && m.StartsWith("HUD ");

        /// <summary>
        /// Likewise, "Frames X" marks a game window's frame.
        /// </summary>
        public static bool IsVanillaFrame(string m) =>
            m != null && m.StartsWith("Frames ");

        //single pages whose list runs straight through (no section headings)
        public static bool Collapsible(string page) =>
            page == HUD || page == Frames || page == AdminSettings;

        //where an option shows on its page, and under what heading
        public struct Spot
        {
            /// <summary>
            /// A null Section puts the option in the page's leading group without a heading in
            /// Sections.
            /// </summary>
            public string Page, Section;
            /// <summary>
            /// Only OfBase sets this; the AdminSettings spots that Of builds leave it false.
            /// </summary>
            public bool Advanced;
        }

        //which section each module's options go under on its page
        private static readonly Dictionary<string, string> section = new()
        {
            { "Hearth", "Hearthstone" }, { "GreenhandBushes", "Bushes" }, { "PlantEverything", "Wild Plants" },
            { "TerrainEditCap", "Terrain Edit Limit" },
            { "UI", "Settings Window (F7)" }, { "Debug", "Debugging" }, { "WarbandHUD", "General" },
            { "EquippedHighlight", "Equipped Glow" }, { "TabTarget", "Targeting" },
            { "KnarrAnchor", "Anchor" }, { "KnarrHold", "Cargo Hold" }, { "KnarrLook", "Sail & Hull" },
            { "KnarrCalibration", "Calibration" },
        };

        /// <summary>
        /// Per-option heading overrides keyed "Module.Key". OfBase prefers them over the module's
        /// own heading.
        /// </summary>
        private static readonly Dictionary<string, string> keySection = new();

        /// <summary>
        /// Static field initializers run before this body, so cat, keySection and the tables
        /// declared further down are all ready here.
        /// </summary>
        static F7Catalog()
        {
            C("Performance", "CaveFog", "Net", "Smooth");
            C("Graphics", "Graphics", "WispColumn", "Camera", "GildedUI", "PanelOpacity", "KeyBindings", "PortalView");

            // Each panel's opacity key is headed by its group, so PanelOpacity still gets headings
            // even though it is its own page.
            foreach (PanelOpacityRules.Panel p in PanelOpacityRules.Panels)
                keySection["PanelOpacity." + p.Key] = p.Group;

            // The HUD page itself is mapped into the HUD category, with Portrait beside it.
            C(HUD, HUD, "Portrait");
            C(Frames, Frames);
            C("World & Travel", "Teleport", "SwimTweaks", "Exploration", "MeadowsAnywhere", "SkipIntro", "MapStyle",
                "Sailing", "LongshipHarbor", "Trails", "BossStones", "Wishbone", "AreaReset", "SeedPreview", "Water");
            C("World & Travel", "Knarr");
            C("World & Travel", "Seafaring");
            C("Building & Base", "WardGuard", "BuildInteract", "Resting", "YggdrasilRoot", "AxeCombo", "HomesteadMove",
                "DvergrBuild", "SlopeAssist", "TerrainTools", "SignStyle", "TraderStalls", "Shipwright", "StationScale",
                "ShipSalvage", "ForgeOfPotential");
            C("Farming & Production", "Apiary", "Planting", "Smeltery", "Prospector", "Brewmaster", "OfflineProgress",
                "InfiniteFuel", "Tamer");
            C("Inventory & Storage", "Storage", "Storehouse", "Quartermaster", "Backpacks", "LootFilter", "BulkLoad",
                "CoinPurse", "Comforts");
            C("Combat & Gear", "EquipmentPanel", "Runeforge", "Dye", "DeathPenalty", "Graveyard", "WellFed", "HaulingSkill");
            C("Social", "Social", "Achievements", "Trade");
            C("Server & Debug", "Server", "Compat", "DevCommands", "AdminAreaCopy");
            // The Admin category holds the staff page and the server settings page.
            C(Admin, StaffPage, AdminSettings);
        }

        //options from other modules that show on the Frames page
        private static readonly Dictionary<string, string> toFrames = new()
        {
            { "WarbandHUD.UnlockFramesKey",            "Unlock Frames" },
            { "WarbandHUD.HideFramesWithInventory",    "Unlock Frames" },
            { "WarbandHUD.HideVanillaFrames",          "Unlock Frames" },
            { "EquipmentPanel.CharacterPanelScale",    "Character Panel" },
            { "EquipmentPanel.ShowStats",              "Character Panel" },
            { "EquipmentPanel.PanelOffsetX",           "Character Panel" },
            { "EquipmentPanel.PanelOffsetY",           "Character Panel" },
            { "UI.PanelX",                             "Settings Window (F7)" },
            { "UI.PanelY",                             "Settings Window (F7)" },
            { "UI.PanelScale",                         "Settings Window (F7)" },
            { "HUD Bags.BagOffsetX",                   "Bag, Chest & Crafting Windows" },
            { "HUD Bags.BagOffsetY",                   "Bag, Chest & Crafting Windows" },
            { "HUD Bags.ChestOffsetX",                 "Bag, Chest & Crafting Windows" },
            { "HUD Bags.ChestOffsetY",                 "Bag, Chest & Crafting Windows" },
            { "HUD Bags.CraftOffsetX",                 "Bag, Chest & Crafting Windows" },
            { "HUD Bags.CraftOffsetY",                 "Bag, Chest & Crafting Windows" },
            { "HUD Bags.ResetWindowPositions",         "Bag, Chest & Crafting Windows" },
        };

        //a HUD frame's size and position go on the Frames page
        private static readonly HashSet<string> hudFrameKeys = new() { "Scale", "PosX", "PosY" };

        private static readonly Dictionary<string, string> subtitle = new()
        {
            { HUD, "Every HUD piece in one place" },
            { "Portrait", "Your picture in the round badge, like a Discord avatar" },
            { Frames, "Positions and sizes of every frame and window" },
            { "Teleport", "Portals, map travel, Hearthstone" },
            { "Exploration", "Exploring and map fog" }, { "MapStyle", "Map look" },
            { "Sailing", "Sailing and ships" }, { "LongshipHarbor", "Dock and store ships" },
            { "SwimTweaks", "Swimming" }, { "Trails", "Paths you walk often" }, { "BossStones", "Boss altars" },
            { "Wishbone", "Quieter Wishbone" }, { "AreaReset", "Reset world areas" }, { "SeedPreview", "World seed preview" },
            { "MeadowsAnywhere", "Meadows plants anywhere" }, { "Water", "Rivers and water" },
            { "WispColumn", "Wisp beacon in the sky" }, { "SkipIntro", "Faster start-up" },
            { "HomesteadMove", "Move a whole base" }, { "DvergrBuild", "Dvergr building pieces" }, { "SlopeAssist", "Building on slopes" },
            { "BuildInteract", "Use E while building" }, { "TerrainTools", "Hoe, pickaxe, terrain" }, { "SignStyle", "Sign text styling" },
            { "WardGuard", "Keep mobs out, ward radius" }, { "YggdrasilRoot", "Sap roots (full and mini)" },
            { "TraderStalls", "Place traders at home" }, { "Shipwright", "Ship looks" },
            { "ShipSalvage", "Take ships apart with the hammer" }, { "StationScale", "Smaller smelting stations" },
            { "Resting", "Rested buff, comfort" }, { "AxeCombo", "Chopping trees" },
            { "Planting", "Crops, bushes, wild plants" }, { "Apiary", "Beehives and harvest" },
            { "Brewmaster", "Fermenters, honey, queue" }, { "Smeltery", "Smelters and kilns" }, { "InfiniteFuel", "Fires that never go out" }, { "Tamer", "Taming and breeding" },
            { "PortalView", "See the other side through portals" },
            { "Prospector", "Mining" }, { "OfflineProgress", "Work while you're away" },
            { "DeathPenalty", "Death penalty" }, { "Graveyard", "Tombstones" }, { "WellFed", "Food" },
            { "HaulingSkill", "Carry weight skill" }, { "Runeforge", "Weapon imbues" }, { "Dye", "Dye your gear" },
            { "Achievements", "Achievements" }, { "EquipmentPanel", "Character gear panel" },
            { "Storage", "Quick Stack, Ward Organize" }, { "Storehouse", "Themed stores that show their contents (beta)" }, { "Quartermaster", "Craft from chests, Never Pull" },
            { "LootFilter", "Auto-pickup, Loot Filter" }, { "Backpacks", "Backpack" }, { "CoinPurse", "Coins" },
            { "BulkLoad", "Load stations in bulk" }, { "Comforts", "Repair all, gear wear notes" }, { "Compat", "Fixes for other mods' known bugs" },
            { "Social", "Party and friends" },
            { "GildedUI", "Look of the UI, F7 window" },
            { "PanelOpacity", "One slider for every panel, then each panel on its own" },
            { "KeyBindings", "Keys and emote hotkeys" },
            { "ForgeOfPotential", "Build the Forge of Potential" },
            { "Camera", "Camera" }, { "Graphics", "Haze, fog, shadows, clarity, stars, rain, sun shafts, ocean" },
            { "CaveFog", "Cave fog" }, { "Net", "Lag meter (hf_net), quiet fires and smelters, local-only effects" },
            {
                "Smooth",
                "Fewer hitches: paced object creation, map fog, roof checks, loading"
            },
            { "Server", "Server sync, debugging" }, { AdminSettings, "Every server-synced setting (admins only)" },
            { StaffPage, "Players, roles, kick and ban" }, { "DevCommands", "Admin commands" },
            { "AdminAreaCopy", "Copy areas (admin)" },
            { "Knarr", "The Hearth-Knarr ship" }, { "Seafaring", "Knarr crew rowing, fittings, names, sails, wrecks, righting, repair, pen, sea threats" },
        };

        //these read like engineering on every panel, and those Options.Bind is told are advanced
        internal static readonly HashSet<string> advanced = new()
        {
            "Server.SyncOtherMods", "Server.VersionCheck",
            "Graphics.ReflectionResolution", "Graphics.ReflectionSmooth", "Graphics.ReflectionHdr",
            "Graphics.WaterFoam", "Graphics.Caustics", "Graphics.CausticsStrength",
            "KnarrHold.SimpleHoldWaterMask", "KnarrCalibration.DumpPrefabs",
            "KnarrCalibration.Scale", "KnarrCalibration.HoldHeadroom", "KnarrCalibration.BulwarkHeight",
            "KnarrCalibration.DrakkarDeckY", "KnarrCalibration.DrakkarGunwaleY",
            "KnarrCalibration.DrakkarHalfBeam", "KnarrCalibration.DrakkarHalfLength",
            "KnarrHold.HideDrakkarLadders",
        };

        //anything that reads like a number you should not have to tune
        private static readonly Regex advKey = new(
            @"(Debug|Verbose|Logs?$|Logging|Interval|Tick|Budget|Cache|Throttle|Timeout|Migrat|^Load[A-Z]|[A-Za-z][0-9]{3,4}$)",
            RegexOptions.Compiled);

        //never user-facing anymore, and those Options.Bind is told to keep out (exposed/showInGui: false)
        internal static readonly HashSet<(string, string)> internalKeys = new()
        {
            ("Runeforge", "WeaponColour"), ("Runeforge", "WeaponColourStrength"),
            ("Graphics", "ReflectionSmooth"),
            ("HomesteadMove", "SpawnCratesAtOrigin"),
        };

        //recomputed once per frame - the row loops ask dozens of times
        private static int adminFrame = -1;
        /// <summary>
        /// The last Staff.LocalIsAdmin answer, valid for the frame stored in adminFrame.
        /// </summary>
        private static bool adminView;

        /// <summary>
        /// Later calls overwrite earlier ones, so the last category given for a page wins.
        /// </summary>
        private static void C(string c, params string[] pages)
        {
            foreach (string p in pages)
                cat[p] = c;
        }

        public static Spot Of(IOption o)
        {
            // Only this mod's own synced options move here; foreign options and ext: modules keep
            // their usual spot.
            if (o.ServerSynced && !(o is ForeignOption) && !o.Module.StartsWith("ext:"))
            {
                Spot spot = OfBase(o);
                string title = Title(spot.Page);

                // Example: a synced Hearth option spots as the Teleport page under Hearthstone, so
                // here it lands on AdminSettings under Teleport's title, then ›, then Hearthstone.
                // When there is no section, or the section equals the title, the heading is just
                // the title.
                return new Spot
                {
                    Page = AdminSettings,
                    Section = spot.Section != null && spot.Section != title ? title + "  ›  " + spot.Section : title,
                };
            }

            return OfBase(o);
        }

        private static Spot OfBase(IOption o)
        {
            string m = o.Module;

            // Each ext: module gets a page named by the module itself, with no heading.
            if (m.StartsWith("ext:"))
                return new Spot { Page = m };

            // Checked before the frame prefixes, so a key such as HUD Bags.BagOffsetX lands under
            // its listed heading instead of going through the HUD frame rule.
            if (toFrames.TryGetValue(m + "." + o.Key, out string moved))
                return new Spot { Page = Frames, Section = moved };

            // Substring(7) drops the "Frames " prefix, so "Frames X" gets the heading "X (game
            // window)".
            if (IsVanillaFrame(m))
                return new Spot { Page = Frames, Section = m.Substring(7) + " (game window)" };

            if (IsHudFrame(m))
            {
                // Substring(4) drops the "HUD " prefix.
                string name = m.Substring(4);

                // Size and position keys go to Frames under the frame's name; every other key of
                // that frame stays on the HUD page.
                return hudFrameKeys.Contains(o.Key)
                    ? new Spot { Page = Frames, Section = name }
                    : new Spot { Page = HUD, Section = name };
            }

            string page = Parent(m);
            // A module that is its own page gets no heading, so its options go loose. A module
            // shown on a parent page gets its named section, or failing that its display name.
            string heading = page == m ? null : section.TryGetValue(m, out string named) ? named : Options.Display(m);

            if (keySection.TryGetValue(m + "." + o.Key, out string byKey))
                heading = byKey;

            // Never advanced on collapsible pages or for an Enabled switch. Otherwise it is
            // advanced when the module is Debug, the key is listed in advanced, or advKey matches
            // the key. For example, LoadDelay matches ^Load[A-Z] but Loadout does not, and any key
            // ending in a letter followed by 3 or 4 digits matches.
            bool adv = !Collapsible(page) && o.Key != "Enabled" &&
                (m == "Debug" || advanced.Contains(m + "." + o.Key) || advKey.IsMatch(o.Key));

            return new Spot { Page = page, Section = heading, Advanced = adv };
        }

        public static string Parent(string m)
        {
            // Explicit parent entries win over the frame prefixes. A null module falls through
            // every test and comes back as null.
            if (m != null && parent.TryGetValue(m, out string p))
                return p;

            if (IsHudFrame(m))
                return HUD;

            if (IsVanillaFrame(m))
                return Frames;

            // Any other module is its own page.
            return m;
        }

        public static string PageOf(string module)
        {
            if (module == null)
                return null;

            // ext: modules, HUD and Frames are already pages.
            if (module.StartsWith("ext:") || module == HUD || module == Frames)
                return module;

            return Parent(module);
        }

        public static string Category(string page)
        {
            // Both null pages and unknown pages land in Misc; ext: pages land in Other.
            if (page == null)
                return Misc;

            if (page.StartsWith("ext:"))
                return Other;

            return cat.TryGetValue(page, out string c) ? c : Misc;
        }

        /// <summary>
        /// Returns the empty string when the page is null or has no subtitle.
        /// </summary>
        public static string Subtitle(string page) =>
            page != null && subtitle.TryGetValue(page, out string s) ? s : "";

        public static string Title(string page)
        {
            if (page == HUD)
                return HUD;

            if (page == Frames)
                return Frames;

            if (page == AdminSettings)
                return "Server Settings";

            // Every other page takes its title from Options.Display.
            return Options.Display(page);
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||. A description starting with "Internal:" hides any
        /// option, foreign ones included. internalKeys and the server-synced rule apply only to
        /// non-foreign options, so synced ones vanish for non-admins.
        /// </summary>
        public static bool IsInternal(IOption o) =>
            o.Description != null && o.Description.StartsWith("Internal:")
            || !(o is ForeignOption) && (internalKeys.Contains((o.Module, o.Key)) || o.ServerSynced && !AdminView);

        public static bool AdminView
        {
            get
            {
                // Time.frameCount changes once per frame, so Staff.LocalIsAdmin runs at most once
                // per frame; the starting value of -1 forces a check on the first read.
                int frame = Time.frameCount;

                if (frame != adminFrame)
                {
                    adminFrame = frame;
                    adminView = Staff.LocalIsAdmin();
                }

                return adminView;
            }
        }

        /// <summary>
        /// True only in a networked game that is not single player, and only for an admin or when
        /// Staff.Me is not 0.
        /// </summary>
        public static bool StaffView =>
            ZNet.instance != null && !ZNet.IsSinglePlayer && (AdminView || Staff.Me != 0);

        private static bool Internal(IOption o) => IsInternal(o);

        /// <summary>
        /// Lazy: each enumeration rereads Options.All and reruns IsInternal, so the result follows
        /// changes in admin status.
        /// </summary>
        public static IEnumerable<IOption> Visible => Options.All.Where(o => !Internal(o));

        public static List<(string, List<string>)> Group()
        {
            // Pages are kept in the order they are first seen over Visible, with the staff page
            // first when it is shown.
            List<string> pages = new();

            if (StaffView)
                pages.Add(StaffPage);

            foreach (IOption o in Visible)
            {
                string page = Of(o).Page;
                if (!pages.Contains(page))
                    pages.Add(page);
            }

            List<(string, List<string>)> groups = new();

            foreach (string c in Categories)
            {
                // Categories are walked in array order and empty ones are skipped; a page whose
                // category is not in Categories is not returned.
                List<string> inCat = pages.Where(p => Category(p) == c).ToList();
                if (inCat.Count > 0)
                    groups.Add((c, inCat));
            }

            return groups;
        }

        public static List<(string, List<IOption>)> Sections(string page)
        {
            List<(string, List<IOption>)> list = new();
            List<IOption> loose = new();

            foreach (IOption o in Visible)
            {
                Spot s = Of(o);
                if (s.Page != page)
                    continue;

                if (s.Section == null)
                {
                    loose.Add(o);
                    continue;
                }

                // Headings keep the order in which their first option appeared in Visible.
                int at = list.FindIndex(x => x.Item1 == s.Section);
                if (at < 0)
                    list.Add((s.Section, new List<IOption> { o }));
                else
                    list[at].Item2.Add(o);
            }

            // General is moved to lead the HUD page, and Unlock Frames to lead the Frames page,
            // ahead of the other headings.
            if (page == HUD)
                MoveFirst(list, "General");

            if (page == Frames)
                MoveFirst(list, "Unlock Frames");

            // Inserted after MoveFirst, so the group with a null title comes before every heading,
            // including the ones just moved first.
            if (loose.Count > 0)
                list.Insert(0, (null, loose));

            // Each group then gets its Enabled option moved to the front.
            return list.Select(r => (r.Item1, StableEnabledFirst(r.Item2))).ToList();
        }

        private static void MoveFirst(List<(string, List<IOption>)> list, string name)
        {
            int at = list.FindIndex(x => x.Item1 == name);
            // at > 0 means nothing happens when the heading is missing (-1) or already first (0).
            if (at > 0)
            {
                (string, List<IOption>) row = list[at];
                list.RemoveAt(at);
                list.Insert(0, row);
            }
        }

        /// <summary>
        /// Where keeps order, so apart from any Enabled options moving to the front, options stay
        /// in their original order.
        /// </summary>
        private static List<IOption> StableEnabledFirst(List<IOption> l) =>
            l.Where(o => o.Key == "Enabled").Concat(l.Where(o => o.Key != "Enabled")).ToList();
    }
}
