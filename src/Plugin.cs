/*
 * Bootstraps the mod under BepInEx. Awake sets up logging and the asset folder, binds
 * configuration, registers every feature module and initialises them in one call. It then applies
 * a fixed list of Harmony patch classes under a separate core Harmony id and attaches debug
 * components. LogBuild scans the plugins folder for other Ixrilio DLLs and records them in
 * DupeWarn.Note, which DupeWarn reads when the local player spawns to show a repeated warning.
 * OnDestroy removes the core patches and disables the modules.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.Fx;
using Ixrilio.Modules;
using Ixrilio.UI;
using System;
using System.Linq;
using System.Reflection;

namespace Ixrilio
{
    [BepInPlugin(Guid, ModName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the prefix of the core Harmony id (Guid + ".core"), so UnpatchSelf in OnDestroy
        /// removes only the patches made through that instance.
        /// </summary>
        public const string Guid = "obvovik.ixrilio";
        public const string ModName = "Ixrilio";
        public const string Version = "1.1.160";
        /// <summary>
        /// Set at the very start of Awake; DupeWarn checks it for null and uses it to run its
        /// coroutine.
        /// </summary>
        public static Plugin Instance { get; private set; }
        /// <summary>
        /// Assigned in Awake, so static code that logs through it before Awake finds it null.
        /// </summary>
        internal static ManualLogSource Log;
        public ModuleManager Modules { get; private set; }
        private Harmony coreHarmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            HfRes.OnError = m => Log.LogError(m);
            // art assets travel with the plugin (Ixrilio/assets next to the DLL)
            try
            {
                // When the plugin location is empty, FallbackDir is left unset. Example: a DLL at
                // plugins/X/Ixrilio.dll gives plugins/X/Ixrilio/assets.
                if (!string.IsNullOrEmpty(Info?.Location))
                    HfRes.FallbackDir = System.IO.Path.Combine(
                        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), ModName), "assets");
            }
            catch (Exception e) { Diag.Quiet("Plugin.AssetDir", e); }

            // Build details and the duplicate scan are logged before any config or module work, so
            // they reach the log even if a later step throws.
            LogBuild();
            // With this on, each Value assignment, such as debugOff.Value = true below, writes the
            // config file at once.
            Config.SaveOnConfigSet = true;
            Options.Init(Config);
            SettingsPanel.BindOptions();
            ConfigSync.BindOptions();

            // Modules are only registered here; InitAll runs once, after the whole list has been
            // registered.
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
            Modules.Register<ThinMarbleModule>();
            Modules.Register<MapStyleModule>();
            Modules.Register<BushPlantingModule>();
            Modules.Register<RuneforgeModule>();
            Modules.Register<TabTargetModule>();
            Modules.Register<PortraitModule>();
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
            Modules.Register<KeyBindingsModule>();
            Modules.Register<ForgeOfPotentialModule>();
            Modules.Register<HomesteadModule>();
            Modules.Register<SignStyleModule>();
            Modules.Register<WellFedModule>();
            Modules.Register<StaggerModule>();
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
            Modules.Register<StorehouseModule>();
            Modules.Register<LongshipHarborModule>();
            Modules.Register<TamerModule>();
            Modules.Register<PortalViewModule>();
            Modules.Register<PortalPinsModule>();
            Modules.Register<DyeModule>();
            Modules.Register<Ixrilio.Modules.Hud.HudModule>();
            Modules.Register<SeedPreviewModule>();
            Modules.Register<TerrainEditCapModule>();
            Modules.Register<Ixrilio.Modules.Hud.EquippedHighlightModule>();
            Modules.Register<DayNightModule>();
            Modules.Register<ArmorStandSwapModule>();
            Modules.Register<BuildMenuPlusModule>();
            Modules.Register<WorldRenewModule>();
            Modules.Register<TradeModule>();
            Modules.Register<NetModule>();
            Modules.Register<ComfortsModule>();
            Modules.Register<HfCompatModule>();
            Modules.Register<SmoothModule>();
            Modules.Register<Ixrilio.Modules.Knarr.KnarrModule>();
            Modules.Register<Ixrilio.Modules.Sail.SeafaringModule>();
            Modules.InitAll();

            // always-on HarmonyX patches with their own self-contained handlers. Core always patches
            // (otherwise its patch could miss or its fail flag stay stale after toggling its Enabled option).
            coreHarmony = new Harmony(Guid + ".core");
            // These classes are patched whether or not their module's Enabled option is on.
            Type[] coreTypes = {
                typeof(Ixrilio.Core.SenderGuard), typeof(Ixrilio.Core.ConfigSync.Hooks),
                typeof(Ixrilio.Core.Staff.Hooks), typeof(InputBlock), typeof(StartupGuard),
                typeof(Ixrilio.Core.PieceKit.Hooks), typeof(UnlockMsgGuard), typeof(RecipeGuard), typeof(ContainerRpcFix),
                typeof(DevCommands), typeof(LegacyCleanup), typeof(KnarrGuard), typeof(BagGuard),
                typeof(KilnGuard), typeof(Ixrilio.Core.PieceTags.Patches),
                typeof(OfflineProgressModule.Patches), typeof(VoxheimSafety.Patches),
                typeof(WeaponLook.Patches), typeof(DupeWarn),
                typeof(PortraitModule.NetCore), typeof(TeleportModule.MapNet),
            };
            // Each class is patched on its own, so one that throws is logged and skipped and the
            // rest are still applied.
            foreach (var t in coreTypes)
                try { coreHarmony.CreateClassProcessor(t).Patch(); }
                catch (Exception e) { Logger.LogError($"Core patch {t.Name} failed and was skipped: {e}"); }
            InstanceReport.On = Options.Bind("Debug", "InstanceReport", false,
                "Every minute, log networked instance counts (top prefabs and all Ixrilio objects)");
            gameObject.AddComponent<InstanceReport>();
            FxSweeper.On = Options.Bind("Debug", "FxSweeper", false,
                "FX Sweeper log: also log vanilla and other mods' odd-looking effects (debug only). Broken Ixrilio effects are always switched off. Console: hf_fx");
            // One-time migration guarded by a flag stored in the config. On the first run the flag
            // is false, so both debug options go through DefaultMigration and the flag is set
            // true, which is saved immediately. Later runs skip the block.
            var debugOff = Options.Bind("Debug", "DebugLogsOff1161", false, "Internal: debug logs default migrated to off");
            if (!debugOff.Value)
            {
                DefaultMigration.Apply(FxSweeper.On, true, "1.1.61", "Off1161");
                DefaultMigration.Apply(InstanceReport.On, true, "1.1.61", "Off1161");
                debugOff.Value = true;
            }
            // Added after the migration block, so the component starts with the migrated
            // FxSweeper.On value in place.
            gameObject.AddComponent<FxSweeper>();
            PerfMonitor.Overlay = Options.Bind("Debug", "PerfOverlay", false,
                "Perf overlay: per-module ms/frame, calls and KB allocated per frame (only measured while on; off = zero cost). Console: hf_perf [seconds] dumps to the log");
            PerfMonitor.Profiler = Options.Bind("Debug", "Profiler", false,
                "Profiler: once a minute, log the 10 most expensive Ixrilio patches and updates of that minute (times every Ixrilio method only while on; off = zero cost)");
            gameObject.AddComponent<PerfMonitor>();

            // A failure here is caught so config cleanup, crash recovery and the load message
            // below still run.
            try { gameObject.AddComponent<SettingsPanel>(); }
            catch (Exception e) { Logger.LogError("Settings panel failed: " + e); }
            // This must come after every Bind in Awake. Entries left in OrphanedEntries are ones
            // the file holds but nothing has bound yet, so running earlier would drop live
            // settings.
            PurgeOrphanedConfig();
            // A failure here is only a warning; loading continues without the recovery.
            try { ConfigSync.RestoreOwnAfterCrash(); }
            catch (Exception e) { Logger.LogWarning("[Sync] early crash recovery skipped: " + e.Message); }
            DefaultMigration.RunPending();
            Logger.LogMessage($"===== {ModName} {Version} loaded ({Modules.List.Count} modules, {Options.All.Count} options) =====");
            try
            {
                // Ordinal matching means module names must match exactly, including case.
                var visual = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
                    { "Graphics", "CaveFog", "Camera", "SwimTweaks", "WispColumn" };
                // object.Equals compares the boxed values, so equal values in separate boxes count
                // as default. Example: an option "Key" in module "Camera" holding 5 with default 3
                // is listed as "Camera.Key=5".
                var custom = Options.All.Where(o => visual.Contains(o.Module) && !object.Equals(o.Boxed, o.DefaultBoxed))
                    .Select(o => o.Module + "." + o.Key + "=" + o.Boxed).ToList();
                Logger.LogInfo("[Visuals] non-default settings: " + (custom.Count == 0
                    ? "none (all vanilla defaults)" : string.Join(", ", custom)));
            }
            catch (Exception e) { Logger.LogWarning("[Visuals] settings dump failed: " + e.Message); }
        }

        // config entries for removed options stay in the file forever; drop them so the file matches the mod
        private void PurgeOrphanedConfig()
        {
            try
            {
                // The property is reached by reflection because it is not public. If it is
                // missing, ?. yields null, and if it is another type, the as cast yields null;
                // either way the method returns at the next check.
                var orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?
                    .GetValue(Config) as System.Collections.Generic.Dictionary<ConfigDefinition, string>;
                if (orphans == null || orphans.Count == 0) return;
                // Each entry is logged before the dictionary is cleared, so the removed values
                // remain visible in the log.
                foreach (var o in orphans)
                    Logger.LogInfo($"Removed obsolete setting [{o.Key.Section}] {o.Key.Key} = {o.Value}");
                // The count is taken before Clear, which would otherwise make it zero.
                int n = orphans.Count;
                orphans.Clear();
                // Save rewrites the file from the now-emptied orphan set, so the removed keys
                // disappear from disk.
                Config.Save();
                Logger.LogInfo($"Removed {n} obsolete setting(s) from the config file.");
            }
            catch (Exception e) { Logger.LogWarning("Config cleanup skipped: " + e.Message); }
        }

        // log exactly which build is running; two different commits in plugins = two Ixrilio DLLs loaded,
        // and BepInEx keeps whichever assembly it loads first
        private void LogBuild()
        {
            var asm = typeof(Plugin).Assembly;
            // When the attribute is absent, info is null and the log line below falls back to the
            // Version constant.
            var info = (System.Reflection.AssemblyInformationalVersionAttribute)
                Attribute.GetCustomAttribute(asm, typeof(System.Reflection.AssemblyInformationalVersionAttribute));
            string path = asm.Location;
            // If the assembly's location is not an existing file, the stamp is "?" instead of a
            // write time.
            string stamp = System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm:ss") : "?";
            Logger.LogMessage($"Ixrilio build {info?.InformationalVersion ?? Version} | {path} | file time {stamp}");
            // any other Ixrilio dll anywhere under BepInEx/plugins is a duplicate install
            try
            {
                // The search is recursive, so copies in any subfolder match, as does any file
                // whose name starts with Ixrilio.
                foreach (var f in System.IO.Directory.GetFiles(Paths.PluginPath, "Ixrilio*.dll", System.IO.SearchOption.AllDirectories))
                {
                    // Full paths are compared ignoring case so the running DLL itself is not
                    // reported. Every other match is warned about and added to the note.
                    if (!string.Equals(System.IO.Path.GetFullPath(f), System.IO.Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.LogWarning("Another Ixrilio DLL is installed and may be loaded instead of this one: " + f);
                        // The note collects "folder/file" for each duplicate, joined with "; ".
                        // For example: "old/Ixrilio.dll; new/Ixrilio.dll".
                        DupeWarn.Note = (DupeWarn.Note == null ? "" : DupeWarn.Note + "; ") + System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(f)) + "/" + System.IO.Path.GetFileName(f);
                    }
                }
            }
            catch (Exception e) { Diag.Quiet("Plugin:180", e); }
        }

        /// <summary>
        /// Runs when the plugin object is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            // Null-conditional calls cover an Awake that threw before these fields were assigned.
            coreHarmony?.UnpatchSelf();
            Modules?.DisableAll();
        }
    }

    // repeated toast when more than one Ixrilio dll is installed
    [HarmonyPatch]
    static class DupeWarn
    {
        /// <summary>
        /// Null means no duplicate was found, so Prefix is empty and Spawned does nothing.
        /// </summary>
        internal static string Note;
        /// <summary>
        /// OnSpawned fires on every spawn, and this flag limits the warning coroutine to one start
        /// per session.
        /// </summary>
        private static bool shown;
        internal static string Prefix => Note != null ? "WARNING: more than one Ixrilio DLL is installed. " : "";
        /// <summary>
        /// Postfix on Player.OnSpawned, so it runs after the game's own spawn handling.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
        static void Spawned()
        {
            try
            {
                // Any of the three conditions ends the call: no duplicate, warning already
                // started, or no plugin instance to host the coroutine.
                if (Note == null || shown || Plugin.Instance == null) return;
                shown = true;
                // The coroutine runs on the plugin's object, so it stops if that object is
                // destroyed.
                Plugin.Instance.StartCoroutine(Repeat());
            }
            catch (Exception e) { Diag.Quiet("Plugin:198", e); }
        }
        static System.Collections.IEnumerator Repeat()
        {
            // Waits add up in sequence, so the message appears at 3, 17 (3+14) and 43 (17+26)
            // seconds after the first spawn.
            foreach (var t in new float[] { 3f, 14f, 26f })
            {
                yield return new UnityEngine.WaitForSeconds(t);
                // The note is inserted as built in LogBuild, listing each duplicate as
                // folder/file.
                Util.Msg("Ixrilio: another Ixrilio DLL is installed (" + Note + "). BepInEx may be running the OLD one. Delete the older Ixrilio folders from BepInEx/plugins, keep one, and restart.", true);
            }
        }
    }
}
