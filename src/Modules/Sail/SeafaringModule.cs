/*
 * Binds the Knarr seafaring options and switches the whole feature set on and off, with every
 * option under the "Seafaring" config section. When the game starts, a Harmony hook attaches a
 * Runner that ticks the client features each frame and, on the server only, the network, oars,
 * righting and threats. Each networked ship gets a SeaShip component on Awake, and per-world state
 * is reset when ZNet starts. SeaIndex keeps one cached list of Knarr, ward and station ZDOs so
 * features don't each scan every ZDO. It is built in full once per ZDOMan and then grown by a
 * postfix on ZDOMan.AddIfPortal.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Ixrilio.Core;

namespace Ixrilio.Modules.Sail
{
    // The ship. Every Ixrilio Knarr can be refitted (hull upgrades), manned
    // (crew rowing), named (carved boards), bought back (wreck crates), righted,
    // mended and penned against the late-game sea (threats). Everything here is
    // its own switch under "Seafaring".
    public class SeafaringModule : Module
    {
        /// <summary>
        /// The module's name and display name are both the config section name, so the switch and
        /// its options share one label.
        /// </summary>
        public override string Name { get { return Sec; } }
        public override string DisplayName { get { return Sec; } }
        public override string Description
        {
            get
            {
                return "Knarr seafaring: points-of-sail hint, crew rowing, hull upgrades, ship names, "
                    + "wreck crates, righting, field repair, livestock pen, sea threats. "
                    + "Every feature has its own switch and every benefit has a cost";
            }
        }

        /// <summary>
        /// The config section every option below is bound under.
        /// </summary>
        public const string Sec = "Seafaring";
        /// <summary>
        /// Set by OnEnable and cleared by OnDisable; Feature, the Runner and the SeaIndex add hook
        /// all read it before doing anything.
        /// </summary>
        internal static bool On;

        /// <summary>
        /// Per-feature switches; read them through Feature so a switch counts only while the module
        /// itself is on.
        /// </summary>
        internal static ModOption<bool> TrimHint, CrewRowing, HullUpgrades, ShipNames, WreckCrates,
            Righting, FieldRepair, LivestockPen, SeaThreats;

        /// <summary>
        /// The option texts describe the rowing as a shrinking series: the first rower adds
        /// RowFirst, each later one RowRatio of the one before, and the crew total stops at RowCap.
        /// </summary>
        internal static ModOption<float> RowFirst, RowRatio, RowCap, RowStamina;
        /// <summary>
        /// Trophy stand timing: a per-ship cooldown in world seconds and the channel time needed
        /// while under way.
        /// </summary>
        internal static ModOption<float> StandCooldown, StandChannel;
        internal static ModOption<float> RightSolo, RightStamina, RepairFrac, RepairCooldown;
        /// <summary>
        /// How long a wreck crate stays sealed to the crew; the allowed range starts at 0.
        /// </summary>
        internal static ModOption<float> CrateSealMinutes;
        internal static ModOption<float> KrakenChance, DraugrChance, ThreatCooldownMin,
            SafeHarbor, ThreatDepth, FogThreshold;

        // The cost and station of every benefit, editable like everything else
        // in Ixrilio.
        internal static ModOption<string> CostShields, CostAwning, CostLanterns, CostStand, CostBenches,
            CostRepair, CostPen, CostName;
        /// <summary>
        /// Station names for each upgrade, matched against a station near the ship; the name boards
        /// and pen use the workbench levels bound below.
        /// </summary>
        internal static ModOption<string> StationShields, StationAwning, StationLanterns, StationStand,
            StationBenches;
        /// <summary>
        /// Station levels; the shipwork levels allow 1 to 7, while the pen and name-board levels
        /// are bound with a 1 to 5 range.
        /// </summary>
        internal static ModOption<int> LevelShields, LevelAwning, LevelLanterns, LevelStand, LevelBenches, LevelPen, LevelName;
        /// <summary>
        /// One radius, 10 to 100 m, shared by every station check around the ship.
        /// </summary>
        internal static ModOption<float> StationRange;

        // The Knarr every rule below keys on (ZDO prefab hash).
        internal static readonly int KnarrHash = "HF_Knarr".GetStableHashCode();

        // ZDO keys, all in the Ixrilio namespace (hf_).
        internal static readonly int ZUpg = "hf_sf_up".GetStableHashCode();
        /// <summary>
        /// Each key is the stable hash of its string, so every peer reads and writes the same ZDO
        /// field.
        /// </summary>
        internal static readonly int ZFig = "hf_sf_fig".GetStableHashCode();
        internal static readonly int ZFigLast = "hf_sf_figt".GetStableHashCode();
        internal static readonly int ZName = "hf_sf_name".GetStableHashCode();
        internal static readonly int ZRepLast = "hf_sf_rep".GetStableHashCode();
        internal static readonly int ZWrecked = "hf_sf_wreck".GetStableHashCode();
        internal static readonly int ZPen = "hf_sf_pen".GetStableHashCode();
        internal static readonly int ZGate = "hf_sf_gate".GetStableHashCode();
        internal static readonly int ZSeal = "hf_sf_seal".GetStableHashCode();
        internal static readonly int ZCrew = "hf_sf_crew".GetStableHashCode();
        internal static readonly int ZFrom = "hf_sf_from".GetStableHashCode();
        /// <summary>
        /// Unlike the other keys this one uses the hf_knarr_ prefix rather than hf_sf_.
        /// </summary>
        internal static readonly int ZAnchor = "hf_knarr_anchor".GetStableHashCode();

        /// <summary>
        /// Runs before the module is enabled; it binds every option, registers the wreck and threat
        /// handlers and hooks the switch-change listeners.
        /// </summary>
        protected override void BindOptions()
        {
            TrimHint = Options.Bind(Sec, "PointsOfSailHint", true,
                "Points-of-sail hint on the ship wind widget: the sweet-spot arc, the no-go arc and a trim rune. "
                + "Teaching only, never changes speed", false);
            CrewRowing = Options.Bind(Sec, "CrewRowing", true,
                "Oar benches on the Knarr (bought in the Ship's Ledger): each seated rower adds less speed "
                + "than the one before (Slow/Back only) and spends their own stamina. Never stacks with Seafarer's "
                + "rowing bonus (the larger one wins, capped at x1.5)", true);
            // The last two numbers bound the value, 0.02 to 0.3 here, and the same pattern follows
            // on every numeric option.
            RowFirst = Options.Bind(Sec, "RowFirstRower", 0.15f, "Extra rowing force from the first rower (0.15 = +15%)", true, 0.02f, 0.3f);
            RowRatio = Options.Bind(Sec, "RowEachNext", 0.7f, "Each further rower adds this share of the one before", true, 0.3f, 0.9f);
            // The upper bound of 0.5 keeps the crew at most +50%, which matches the x1.5 overall
            // cap in the text.
            RowCap = Options.Bind(Sec, "RowCrewCap", 0.5f, "Most the whole crew can add (0.5 = +50%; the hard cap is x1.5 overall)", true, 0.1f, 0.5f);
            RowStamina = Options.Bind(Sec, "RowStaminaPerSecond", 2.5f, "Stamina each rower spends per second while the ship is rowing", true, 0.5f, 10f);
            CostBenches = Options.Bind(Sec, "OarBenchesCost", "FineWood:40,Iron:12,RoundLog:20",
                "Oar benches cost (six benches with oars; crew rowing needs them)", true);
            StationBenches = Options.Bind(Sec, "OarBenchesStation", "piece_workbench",
                "Station needed near the ship for the oar benches", true);
            LevelBenches = Options.Bind(Sec, "OarBenchesStationLevel", 4, "Station level needed", true, 1, 7);

            HullUpgrades = Options.Bind(Sec, "HullUpgrades", true,
                "Knarr hull upgrades from the Ship's Ledger at the stern quarter: rail shields, deck awning, lanterns, trophy stand. "
                + "Real costs, station checks near the ship, never refunded", true);
            CostShields = Options.Bind(Sec, "ShieldsCost", "FineWood:30,Iron:24,LeatherScraps:16",
                "Rail shields cost (+15% hull health, -3% sail push)", true);
            CostAwning = Options.Bind(Sec, "AwningCost", "JuteRed:10,FineWood:20,Resin:20",
                "Deck awning cost (keeps rain off the aft deck under it; -2% sail push)", true);
            CostLanterns = Options.Bind(Sec, "LanternsCost", "Iron:6,Resin:20,SurtlingCore:3",
                "Lanterns cost (three horn lanterns: mast, bow and stern)", true);
            CostStand = Options.Bind(Sec, "TrophyStandCost", "FineWood:20,Bronze:10,Silver:6",
                "Trophy stand cost (the trophy itself is spent when mounted)", true);
            StationShields = Options.Bind(Sec, "ShieldsStation", "forge", "Station needed near the ship for the rail shields", true);
            StationAwning = Options.Bind(Sec, "AwningStation", "piece_workbench", "Station needed near the ship for the awning", true);
            StationLanterns = Options.Bind(Sec, "LanternsStation", "forge", "Station needed near the ship for the lanterns", true);
            StationStand = Options.Bind(Sec, "TrophyStandStation", "forge", "Station needed near the ship for the trophy stand", true);
            LevelShields = Options.Bind(Sec, "ShieldsStationLevel", 3, "Station level needed", true, 1, 7);
            LevelAwning = Options.Bind(Sec, "AwningStationLevel", 4, "Station level needed", true, 1, 7);
            LevelLanterns = Options.Bind(Sec, "LanternsStationLevel", 2, "Station level needed", true, 1, 7);
            LevelStand = Options.Bind(Sec, "TrophyStandStationLevel", 4, "Station level needed", true, 1, 7);
            StationRange = Options.Bind(Sec, "StationRange", 40f, "How close (m) the station must be to the ship", true, 10f, 100f);
            // Default 2400 s is 40 minutes of world time, allowed from 10 minutes to 2 hours.
            StandCooldown = Options.Bind(Sec, "TrophyPowerCooldownSeconds", 2400f, "Cooldown of the trophy stand's power, per ship (world time)", true, 600f, 7200f);
            StandChannel = Options.Bind(Sec, "TrophyPowerChannelSeconds", 6f,
                "Under way, calling the trophy's power takes this long at the stand (anchored: instant)", true, 2f, 20f);

            ShipNames = Options.Bind(Sec, "ShipNames", true,
                "Ship names on carved stern boards. The server checks the name; only the ship's builder can rename; every carving costs", true);
            CostName = Options.Bind(Sec, "NameCost", "FineWood:8,Coal:4", "Cost of carving (or re-carving) the name boards", true);
            LevelName = Options.Bind(Sec, "NameWorkbenchLevel", 2, "Workbench level needed near the ship to carve the name", true, 1, 5);

            WreckCrates = Options.Bind(Sec, "WreckCrates", true,
                "When a Knarr sinks, its hold cargo floats up in a few sealed crates (crew only for a while). "
                + "Never refunds build materials or upgrades", true);
            CrateSealMinutes = Options.Bind(Sec, "WreckSealMinutes", 20f,
                "Minutes a wreck crate opens only for the crew aboard when it sank (and the builder)", true, 0f, 120f);

            Righting = Options.Bind(Sec, "Righting", true,
                "Right a capsized ship: crew hold Use at the hull for a while (solo takes longest). "
                + "The ship keeps taking vanilla upside-down damage meanwhile", true);
            RightSolo = Options.Bind(Sec, "RightingSoloSeconds", 24f,
                "Seconds one player needs to right a capsized ship (each extra helper adds 0.7 of the one "
                + "before, at most 4 count)", true, 8f, 60f);
            RightStamina = Options.Bind(Sec, "RightingStaminaPerSecond", 8f, "Stamina each helper spends per second while heaving", true, 2f, 20f);
            FieldRepair = Options.Bind(Sec, "FieldRepair", true,
                "Patch the Knarr's hull at sea, only while anchored, at a cost above a workbench repair (which is free)", true);
            CostRepair = Options.Bind(Sec, "FieldRepairCost", "Resin:12,FineWood:8", "Cost of one hull patch", true);
            // The default sits at the lower bound, so one patch restores at least 5% of max
            // health.
            RepairFrac = Options.Bind(Sec, "FieldRepairShare", 0.05f, "Share of the hull's max health one patch restores", true, 0.05f, 0.4f);
            RepairCooldown = Options.Bind(Sec, "FieldRepairCooldownSeconds", 90f, "Seconds between patches", true, 20f, 600f);

            LivestockPen = Options.Bind(Sec, "LivestockPen", true,
                "A livestock pen of wattle hurdles on the starboard deck amidships; its gate opens onto a gangplank "
                + "that folds out over the rail while anchored. Penned tame animals ride along (at most 4)", true);
            CostPen = Options.Bind(Sec, "PenCost", "FineWood:40,Iron:8,RoundLog:16", "Livestock pen cost (pen, gate, stile and gangplank)", true);
            LevelPen = Options.Bind(Sec, "PenWorkbenchLevel", 4, "Workbench level needed near the ship for the pen", true, 1, 5);

            SeaThreats = Options.Bind(Sec, "SeaThreats", true,
                "Late-game sea threats spawned by the server around crewed ships in deep ocean: a rare kraken grip "
                + "(after Moder) and draugr longships in fog (after Bonemass). Never at empty ships or near a base", true);
            KrakenChance = Options.Bind(Sec, "KrakenChancePerMinute", 0.02f, "Chance per minute per crewed ship in deep ocean", true, 0f, 0.2f);
            DraugrChance = Options.Bind(Sec, "DraugrShipChancePerMinute", 0.04f, "Chance per minute per crewed ship in fog", true, 0f, 0.3f);
            ThreatCooldownMin = Options.Bind(Sec, "ThreatCooldownMinutes", 40f,
                "Minutes after an encounter before anyone who was aboard can meet another", true, 10f, 240f);
            SafeHarbor = Options.Bind(Sec, "SafeHarborMeters", 150f, "No threats within this distance of a ward or crafting station", true, 50f, 500f);
            ThreatDepth = Options.Bind(Sec, "ThreatMinDepth", 25f, "Least water depth (m) for a threat", true, 10f, 80f);
            FogThreshold = Options.Bind(Sec, "DraugrFogThreshold", 0.008f,
                "Detection only: the weather fog density at or above which a draugr longship may appear. "
                + "Changes no fog, haze or draw distance", true, 0.002f, 0.05f);

            // Registered once during binding rather than in OnEnable, so these two don't repeat
            // with every toggle.
            Wreck.Register();
            Threats.Register();

            // Only these four switches change what a ship shows, so a change re-runs
            // SeaShip.RefreshAll on existing ships; the other switches have no listener here.
            LivestockPen.Changed += _ => SeaShip.RefreshAll();
            HullUpgrades.Changed += _ => SeaShip.RefreshAll();
            ShipNames.Changed += _ => SeaShip.RefreshAll();
            CrewRowing.Changed += _ => SeaShip.RefreshAll();
        }

        // Harmony patches live on the Harmony-attributed classes of this
        // namespace, so the whole "Seafaring" set toggles together.
        public override IEnumerable<Type> PatchClasses()
        {
            // Nested types such as Hooks report the enclosing namespace, so they are picked up
            // along with top-level patch classes like SeaIndex.
            Type ns = typeof(SeafaringModule);
            foreach (Type c in typeof(SeafaringModule).Assembly.GetTypes())
            {
                if (c.Namespace != ns.Namespace) continue;
                // Only attributes declared directly on the type count, since inherit is false.
                if (c.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                yield return c;
            }
        }

        /// <summary>
        /// On is set before ShipActions, the threat actions and the ship refresh, so they see the
        /// module as on; the index is cleared first so it is rebuilt for the current world.
        /// </summary>
        protected override void OnEnable()
        {
            SeaIndex.Reset();
            On = true;
            SeaNet.Register();
            ShipActions.Add();
            Threats.AddActions();
            SeaShip.RefreshAll();
        }

        /// <summary>
        /// On is cleared first so RefreshAll, run last, sees every Feature as false; the ledger and
        /// trim widget are closed before that.
        /// </summary>
        protected override void OnDisable()
        {
            On = false;
            SeaIndex.Reset();
            Ledger.Close();
            TrimHud.Remove();
            SeaShip.RefreshAll();
        }

        /// <summary>
        /// False when the module is off, when the option has not been bound yet (null) or when the
        /// switch is off.
        /// </summary>
        internal static bool Feature(ModOption<bool> o) { return On && o != null && o.Value; }

        // Is this the Ixrilio Knarr? Works on a ship instance or a ZDO.
        internal static bool IsKnarr(ZDO z) { return z != null && z.GetPrefab() == SeafaringModule.KnarrHash; }
        /// <summary>
        /// The ship overload compares prefab names, while the ZDO overload compares the prefab hash
        /// against KnarrHash.
        /// </summary>
        internal static bool IsKnarr(Ship s)
        {
            return s != null && Util.PrefabName(s.gameObject) == "HF_Knarr";
        }

        // One upgrade's configured cost, station and station level, and the
        // switch it belongs to.
        internal static string Cost(SailRules.Upg u)
        {
            // Any upgrade not matched here falls through to the trophy stand, and Station and
            // Level below do the same.
            if (u == SailRules.Upg.Benches) return CostBenches.Value;
            if (u == SailRules.Upg.Lanterns) return CostLanterns.Value;
            if (u == SailRules.Upg.Awning) return CostAwning.Value;
            if (u == SailRules.Upg.Shields) return CostShields.Value;
            return CostStand.Value;
        }

        internal static string Station(SailRules.Upg u)
        {
            if (u == SailRules.Upg.Benches) return StationBenches.Value;
            if (u == SailRules.Upg.Lanterns) return StationLanterns.Value;
            if (u == SailRules.Upg.Awning) return StationAwning.Value;
            if (u == SailRules.Upg.Shields) return StationShields.Value;
            return StationStand.Value;
        }

        internal static int Level(SailRules.Upg u)
        {
            if (u == SailRules.Upg.Benches) return LevelBenches.Value;
            if (u == SailRules.Upg.Lanterns) return LevelLanterns.Value;
            if (u == SailRules.Upg.Awning) return LevelAwning.Value;
            if (u == SailRules.Upg.Shields) return LevelShields.Value;
            return LevelStand.Value;
        }

        internal static ModOption<bool> SwitchOf(SailRules.Upg u)
        {
            // Oar benches belong to CrewRowing; every other upgrade is governed by HullUpgrades.
            return u == SailRules.Upg.Benches ? CrewRowing : HullUpgrades;
        }

        // Client ticks (ledger, trim widget, oars, righting, stand) and server
        // ticks (network, oars, righting, threats).
        internal class Runner : MonoBehaviour
        {
            /// <summary>
            /// Each feature tick runs in its own try, so an exception in one is logged quietly
            /// under its tag and the rest still run that frame.
            /// </summary>
            void Update()
            {
                if (!On) return;
                try { Ledger.Tick(); } catch (Exception e) { Diag.Quiet("Seafaring:ledger", e); }
                try { TrimHud.Tick(); } catch (Exception e) { Diag.Quiet("Seafaring:trim", e); }
                try { CrewOars.ClientTick(); } catch (Exception e) { Diag.Quiet("Seafaring:oars", e); }
                try { ShipRighting.ClientTick(); } catch (Exception e) { Diag.Quiet("Seafaring:right", e); }
                try { Stand.ClientTick(); } catch (Exception e) { Diag.Quiet("Seafaring:stand", e); }
                // A host that is also the server runs both halves; a client returns here after the
                // client ticks.
                if (!ConfigSync.IsServer) return;
                try { SeaNet.ServerTick(); } catch (Exception e) { Diag.Quiet("Seafaring:net", e); }
                try { CrewOars.ServerTick(); } catch (Exception e) { Diag.Quiet("Seafaring:oars-srv", e); }
                try { ShipRighting.ServerTick(); } catch (Exception e) { Diag.Quiet("Seafaring:right-srv", e); }
                try { Threats.ServerTick(); } catch (Exception e) { Diag.Quiet("Seafaring:threats", e); }
            }
        }

        /// <summary>
        /// Collected by PatchClasses like the other attributed classes, so these hooks follow the
        /// module switch.
        /// </summary>
        [HarmonyPatch]
        static class Hooks
        {
            // The Runner is attached to the plugin object once the game starts.
            [HarmonyPatch(typeof(Game), "Start")]
            [HarmonyPostfix]
            static void GameStart()
            {
                // The component check stops a second Runner from being added when Game.Start runs
                // again.
                SeaNet.Register();
                if (Plugin.Instance.GetComponent<Runner>() == null)
                    Plugin.Instance.gameObject.AddComponent<Runner>();
            }

            // Network groups, crew channels, righting states, threats and ship
            // actions never outlive their world.
            [HarmonyPatch(typeof(ZNet), "Start")]
            [HarmonyPostfix]
            static void NetStart()
            {
                // Register runs before Reset so the groups exist before their state is cleared for
                // the new world.
                SeaNet.Register();
                SeaNet.Reset();
                CrewOars.Reset();
                ShipRighting.Reset();
                Threats.Reset();
                ShipActions.Reset();
            }

            // Every networked ship gets its component once vanilla's Awake has run.
            [HarmonyPatch(typeof(Ship), "Awake")]
            [HarmonyPostfix]
            static void ShipAwake(Ship __instance)
            {
                // Instances without a ZNetView or ZDO are not networked and get no SeaShip; the
                // second check stops a duplicate component.
                ZNetView nv = __instance.GetComponent<ZNetView>();
                if (nv == null || nv.GetZDO() == null) return;
                if (__instance.GetComponent<SeaShip>() == null)
                    __instance.gameObject.AddComponent<SeaShip>();
            }
        }
    }

    // One pass over the world's ZDOs (then incremental additions), instead of
    // every feature walking every ZDO every few seconds. The pure bookkeeping
    // is SeaIndexRules.
    [HarmonyPatch]
    static class SeaIndex
    {
        /// <summary>
        /// idx holds ZDO ids with their kind; kindOf caches the kind of each prefab hash.
        /// </summary>
        static readonly SeaIndexRules.Index<ZDOID> idx = new SeaIndexRules.Index<ZDOID>();
        static readonly Dictionary<int, SeaIndexRules.Kind> kindOf =
            new Dictionary<int, SeaIndexRules.Kind>();
        /// <summary>
        /// The ZDOMan the index was last built against; a different instance, as in a new world,
        /// forces a full rebuild.
        /// </summary>
        static ZDOMan builtFor;

        // Counts only full builds, never incremental additions.
        internal static int FullBuilds;

        /// <summary>
        /// Clearing builtFor and idx makes the next Each rebuild from scratch.
        /// </summary>
        internal static void Reset() { idx.Clear(); kindOf.Clear(); builtFor = null; }

        // What a prefab is: None for anything that is neither the Knarr, a
        // ward nor a crafting station (or extension). The per-prefab answer
        // is cached, so the component walk costs once per prefab.
        internal static SeaIndexRules.Kind KindOf(int prefab)
        {
            // Hash 0 is answered None without being cached.
            if (prefab == 0) return SeaIndexRules.Kind.None;
            SeaIndexRules.Kind k;
            if (kindOf.TryGetValue(prefab, out k)) return k;
            ZNetScene s = ZNetScene.instance;
            // With no scene the answer is None and is not cached, so a later call classifies the
            // prefab properly.
            if (s == null) return SeaIndexRules.Kind.None;
            GameObject p = s.GetPrefab(prefab);
            // The prefab is checked for ward, station and extension components; a hash with no
            // prefab can only match as the Knarr.
            k = SeaIndexRules.Classify(prefab == SeafaringModule.KnarrHash,
                p != null && p.GetComponent<PrivateArea>() != null,
                p != null && p.GetComponent<CraftingStation>() != null,
                p != null && p.GetComponent<StationExtension>() != null);
            // None is cached too, so ordinary prefabs cost the component lookups only once.
            kindOf[prefab] = k;
            return k;
        }

        /// <summary>
        /// Does nothing until both ZDOMan and ZNetScene exist, since classification needs the
        /// prefabs.
        /// </summary>
        static void EnsureBuilt()
        {
            ZDOMan z = ZDOMan.instance;
            if (z == null) return;
            if (idx.Built && builtFor == z) return;
            if (ZNetScene.instance == null) return;
            idx.Clear();
            builtFor = z;
            // Every ZDO is added with its kind, even None, while the incremental hook below adds
            // only non-None kinds.
            foreach (ZDO v in SeaNet.AllZdos())
                idx.Add(v.m_uid, KindOf(v.GetPrefab()));
            // Built is set only after the whole pass, so the hook in Seen adds nothing during a
            // full build.
            idx.Built = true;
            FullBuilds++;
        }

        // Each live ZDO of the wanted kinds; entries that no longer resolve
        // to such a ZDO are skipped.
        internal static void Each(SeaIndexRules.Kind kind, Action<ZDO> visit)
        {
            // The first call in each world pays for the full build; later calls reuse it.
            EnsureBuilt();
            ZDOMan z = ZDOMan.instance;
            // With no ZDOMan, or a build that could not run yet, nothing is visited.
            if (z == null || !idx.Built) return;
            // Shared between the filter and the visit lambdas below.
            ZDO cur = null;
            // The filter stores the resolved ZDO in cur and the visit reads it. This relies on
            // ForEach calling the visit right after the filter for the same entry. Entries whose ZDO
            // is gone, or whose prefab no longer has the wanted kind, are skipped, not removed.
            idx.ForEach(kind, id =>
            {
                cur = z.GetZDO(id);
                // The kinds are combined as bit flags, so a request for several kinds matches a
                // ZDO that has any one of them.
                return cur != null && (KindOf(cur.GetPrefab()) & kind) != 0;
            }, _ => visit(cur));
        }

        /// <summary>
        /// Returns a fresh list, so callers can keep or change it without touching the index.
        /// </summary>
        internal static List<ZDO> All(SeaIndexRules.Kind kind)
        {
            List<ZDO> a = new List<ZDO>();
            Each(kind, a.Add);
            return a;
        }

        // The incremental add once the index is built. Matches on the prefab
        // hash passed in, else the ZDO's own.
        [HarmonyPatch(typeof(ZDOMan), "AddIfPortal")]
        [HarmonyPostfix]
        static void Seen(ZDO zdo, int prefabHash)
        {
            // Before the first full build nothing is added, because that build will scan every ZDO
            // anyway; nothing is added while the module is off.
            if (!idx.Built || zdo == null || !SeafaringModule.On) return;
            // A non-zero prefabHash argument is preferred; 0 falls back to the prefab stored on
            // the ZDO.
            SeaIndexRules.Kind k = KindOf(prefabHash != 0 ? prefabHash : zdo.GetPrefab());
            if (k != SeaIndexRules.Kind.None) idx.Add(zdo.m_uid, k);
        }
    }
}
