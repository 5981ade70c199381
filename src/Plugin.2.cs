/*
 * Sets up the mod once at load: binds config options, registers and initializes every feature
 * module through the module manager, applies a fixed set of core Harmony patch classes, and
 * attaches hidden diagnostic components and the settings panel to the plugin's GameObject. Awake
 * keeps a strict order: logging and options come first, modules are initialized only after all are
 * registered, and orphaned config cleanup runs after all binding is done. Failures in core
 * patching, the settings panel, config cleanup and the visuals dump are caught and logged so the
 * rest of startup still runs. OnDestroy undoes the core patches and disables the modules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.Modules.Hud;
using Ixrilio.Modules;
using Ixrilio.UI;

namespace Ixrilio
{
    // BepInEx entry point. Owns the module manager and Harmony instance; everything else lives in modules.
    [BepInPlugin(Guid, ModName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// These three constants feed the BepInPlugin attribute, and Version is also the fallback
        /// build label in LogBuild.
        /// </summary>
        public const string Guid = "obvovik.ixrilio";
        public const string ModName = "Ixrilio";
        public const string Version = "1.1.159";

        /// <summary>
        /// Set at the start of Awake, so it is null until the plugin has loaded.
        /// </summary>
        public static Plugin Instance { get; private set; }
        public ModuleManager Modules { get; private set; }
        /// <summary>
        /// Static copy of the plugin logger so static helpers such as ConfirmDialog can log without
        /// a plugin reference.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Harmony instance for the core patch classes only, kept apart from module patching so
        /// OnDestroy can remove exactly these patches.
        /// </summary>
        private Harmony coreHarmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            LogBuild();
            // With this on, every assignment to a bound entry's Value writes the file at once,
            // including the migration writes further down.
            Config.SaveOnConfigSet = true;
            // Options receives the config file before any Options.Bind call below, and later
            // Options.All is read for the summary and the visuals dump.
            Options.Init(Config);
            SettingsPanel.BindOptions();
            ConfigSync.BindOptions();

            // Register only adds module types to the manager; nothing is started until InitAll
            // runs after the full list.
            Modules = new ModuleManager(Logger);
            Modules.Register<HaulingSkillModule>();
            Modules.Register<SwimTweaksModule>();
            Modules.Register<SkipIntroModule>();
            Modules.Register<RestingModule>();
            Modules.Register<LootingModule>();
            Modules.Register<AxeComboModule>();
            Modules.Register<TeleportModule>();
            Modules.Register<PlantingModule>();
            Modules.Register<ExplorationModule>();
            Modules.Register<HearthModule>();
            Modules.Register<BackpackModule>();
            Modules.Register<QuartermasterModule>();
            Modules.Register<SocialModule>();
            Modules.Register<DeathPenaltyModule>();
            Modules.Register<TraderStallModule>();
            Modules.Register<DvergrBuildModule>();
            Modules.Register<MapStyleModule>();
            Modules.Register<BushPlantingModule>();
            Modules.Register<RuneforgeModule>();
            Modules.Register<TabTargetModule>();
            Modules.Register<PlantEverythingModule>();
            Modules.Register<AchievementsModule>();
            Modules.Register<DevCommandsModule>();
            Modules.Register<ZoneResetModule>();
            Modules.Register<WardGuardModule>();
            Modules.Register<WaterModule>();
            Modules.Register<EquipmentPanelModule>();
            Modules.Register<InfiniteFuelModule>();
            Modules.Register<CaveFogModule>();
            Modules.Register<CameraModule>();
            Modules.Register<MeadowsAnywhereModule>();
            Modules.Register<WispColumnModule>();
            Modules.Register<BulkLoadModule>();
            Modules.Register<StorageModule>();
            Modules.Register<ApiaryModule>();
            Modules.Register<CoinPurseModule>();
            Modules.Register<GraveyardModule>();
            Modules.Register<SmelteryModule>();
            Modules.Register<ProspectorModule>();
            Modules.Register<OfflineProgressModule>();
            Modules.Register<FermenterModule>();
            Modules.Register<YggdrasilRootModule>();
            Modules.Register<ShipStyleModule>();
            Modules.Register<WishboneModule>();
            Modules.Register<GildedUIModule>();
            Modules.Register<HomesteadModule>();
            Modules.Register<SignStyleModule>();
            Modules.Register<WellFedModule>();
            Modules.Register<BossStonesModule>();
            Modules.Register<AdminAreaCopyModule>();
            Modules.Register<TerrainToolsModule>();
            Modules.Register<GraphicsModule>();
            Modules.Register<StationScaleModule>();
            Modules.Register<ShipSalvageModule>();
            Modules.Register<SailingModule>();
            Modules.Register<SlopeAssistModule>();
            Modules.Register<BuildInteractModule>();
            Modules.Register<TrailsModule>();
            Modules.Register<LongshipHarborModule>();
            Modules.Register<TamerModule>();
            Modules.Register<DyeModule>();
            Modules.Register<HudModule>();
            Modules.Register<SeedPreviewModule>();
            Modules.Register<TerrainEditCapModule>();
            Modules.Register<EquippedHighlightModule>();
            Modules.Register<DayNightModule>();
            Modules.Register<ArmorStandSwapModule>();
            Modules.Register<WorldRenewModule>();
            // Runs once every module is registered, so initialization sees the complete list and
            // the count logged later matches it.
            Modules.InitAll();

            coreHarmony = new Harmony("obvovik.ixrilio.core");
            // Each class is patched on its own, so a class that fails to patch is logged and
            // skipped while the remaining classes still get patched.
            Type[] coreClasses = { typeof(ConfigSync.Hooks), typeof(Staff.Hooks), typeof(UI.InputBlock), typeof(StartupGuard), typeof(PieceKit.Hooks), typeof(UnlockMsgGuard), typeof(RecipeGuard), typeof(ContainerRpcFix), typeof(DevCommands), typeof(LegacyCleanup), typeof(BagGuard), typeof(KilnGuard), typeof(PieceTags.Patches), typeof(OfflineProgressModule.Patches), typeof(VoxheimSafety.Patches) };
            foreach (Type c in coreClasses)
            {
                try { coreHarmony.CreateClassProcessor(c).Patch(); }
                catch (Exception ex) { Logger.LogError($"Core patch {c.Name} failed and was skipped: {ex}"); }
            }

            // Hidden diagnostic components: prefab counter, FX sweeper and perf monitor.
            InstanceReport.On = Options.Bind<bool>("Debug", "InstanceReport", false, "Every minute, log networked instance counts (top prefabs and all Ixrilio objects)");
            // The component is added after its On option is bound, so the option exists by the
            // time the component runs.
            gameObject.AddComponent<InstanceReport>();
            FxSweeper.On = Options.Bind<bool>("Debug", "FxSweeper", false, "FX Sweeper log: also log vanilla and other mods' odd-looking effects (debug only). Broken Ixrilio effects are always switched off. Console: hf_fx");
            // One-time migration flag: on the first run where it is false, both debug logs are
            // forced off and the flag is set true, so later runs keep whatever the user chooses.
            var debugDefaults = Options.Bind<bool>("Debug", "DebugLogsOff1161", false, "Internal: debug logs default migrated to off");
            // Because SaveOnConfigSet is on, each of these three assignments saves the file.
            // PerfMonitor's two options are not touched by this migration.
            if (!debugDefaults.Value) { FxSweeper.On.Value = false; InstanceReport.On.Value = false; debugDefaults.Value = true; }
            gameObject.AddComponent<FxSweeper>();
            PerfMonitor.Overlay = Options.Bind<bool>("Debug", "PerfOverlay", false, "Perf overlay: per-module ms/frame, calls and KB allocated per frame (only measured while on; off = zero cost). Console: hf_perf [seconds] dumps to the log");
            PerfMonitor.Profiler = Options.Bind<bool>("Debug", "Profiler", false, "Profiler: once a minute, log the 10 most expensive Ixrilio patches and updates of that minute (times every Ixrilio method only while on; off = zero cost)");
            gameObject.AddComponent<PerfMonitor>();

            // The built-in settings menu.
            try { gameObject.AddComponent<SettingsPanel>(); }
            catch (Exception ex) { Logger.LogError("Settings panel failed: " + ex); }

            // Runs after every bind in Awake; in BepInEx, binding a key takes it out of the
            // orphaned entries, so only keys with no current binding are left to remove.
            PurgeOrphanedConfig();
            Logger.LogMessage($"===== {ModName} {Version} loaded ({Modules.List.Count} modules, {Options.All.Count} options) =====");

            // Visuals diagnostics: older builds enabled graphics tweaks with defaults and stored them in the config,
            // which makes a vanilla look unreachable through the menu. Log which of these settings differ from default.
            try
            {
                // Modules whose options change how the game looks; only their options are checked
                // against defaults.
                var visuals = new HashSet<string> { "Graphics", "CaveFog", "Camera", "SwimTweaks", "WispColumn" };
                var nonDefault = new System.Collections.Generic.List<string>();
                foreach (var o in Options.All)
                    if (visuals.Contains(o.Module) && !Equals(o.Boxed, o.DefaultBoxed))
                        nonDefault.Add(o.Module + "." + o.Key + "=" + o.Boxed);
                Logger.LogInfo("[Visuals] non-default settings: " + (nonDefault.Count == 0 ? "none (all vanilla defaults)" : string.Join(", ", nonDefault)));
            }
            catch (Exception ex) { Logger.LogWarning("[Visuals] settings dump failed: " + ex.Message); }
        }

        // BepInEx keeps entries for keys that no longer exist in the loaded code and writes them when the file is next saved.
        private void PurgeOrphanedConfig()
        {
            try
            {
                // OrphanedEntries is read by reflection. If the property is missing, has another
                // type, or is empty, the method returns without saving.
                var prop = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
                if (!(prop?.GetValue(Config) is Dictionary<ConfigDefinition, string> orphans) || orphans.Count == 0) return;
                // Knarr sections are kept.
                var mine = new List<ConfigDefinition>();
                // Sections starting with the Knarr prefix (ordinal, case-sensitive) are left
                // alone; every other orphaned key is collected.
                foreach (var def in orphans.Keys)
                    if (!def.Section.StartsWith("Knarr", StringComparison.Ordinal)) mine.Add(def);
                if (mine.Count == 0) return;
                // Removal happens in a second loop because changing the dictionary while
                // enumerating its keys would throw.
                foreach (var def in mine) orphans.Remove(def);
                var left = mine.Count;
                // Saving rewrites the file from the live entries, so the removed orphans are no
                // longer written.
                Config.Save();
                Logger.LogInfo($"Removed {left} obsolete setting(s) from the config file.");
            }
            catch (Exception ex) { Logger.LogWarning("Config cleanup skipped: " + ex.Message); }
        }

        // Logs the compiled assembly time and any other Ixrilio DLLs on disk; stale or doubled installs are the usual cause of reverted changes.
        private void LogBuild()
        {
            var asm = typeof(Plugin).Assembly;
            // Uses the informational version attribute when the assembly has one, otherwise the
            // Version constant.
            var infoAttr = (System.Reflection.AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(asm, typeof(System.Reflection.AssemblyInformationalVersionAttribute));
            var loc = asm.Location;
            // The file time shows "?" when the assembly location is empty or the file is not on
            // disk.
            string time = File.Exists(loc) ? File.GetLastWriteTime(loc).ToString("yyyy-MM-dd HH:mm:ss") : "?";
            Logger.LogMessage($"Ixrilio build {infoAttr?.InformationalVersion ?? Version} | {loc} | file time {time}");
            try
            {
                // Searches the whole plugin folder tree; comparing full paths case-insensitively
                // skips this assembly's own file. Any IO error here is swallowed so logging cannot
                // block startup.
                var dlls = Directory.GetFiles(Paths.PluginPath, "Ixrilio*.dll", SearchOption.AllDirectories);
                foreach (var d in dlls)
                    if (!string.Equals(Path.GetFullPath(d), Path.GetFullPath(loc), StringComparison.OrdinalIgnoreCase))
                        Logger.LogWarning("Another Ixrilio DLL is installed and may be loaded instead of this one: " + d);
            }
            catch { }
        }

        private void OnDestroy()
        {
            // Null-conditional calls keep shutdown from throwing if Awake stopped before these
            // were assigned.
            coreHarmony?.UnpatchSelf();
            Modules?.DisableAll();
        }
    }
}
