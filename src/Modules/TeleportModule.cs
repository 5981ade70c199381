/*
 * Speeds up portal trips, optionally fills the world faster behind loading screens, and adds
 * server-approved travel by clicking the map. Harmony patches shorten the local player's
 * distant-teleport timer once the destination is ready. Every 0.1 s a preload step finds the
 * nearest linked portal, pokes zones around its far end and asks the server by routed RPC to push
 * objects there. The server serves those asks in each ZDO send round by filling the peer's
 * force-send set. Map clicks run a client check, then an ask/answer RPC pair; an approved answer
 * pays, teleports and starts a per-character cooldown. Most patches read the static `active` flag
 * and the options bound in BindOptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Ixrilio.Core;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// OnEnable and OnDisable only flip the static `active` flag, so the patches and RPC handlers
    /// in this class test that flag themselves to act as no-ops while the module is off.
    /// </summary>
    public class TeleportModule : Core.Module
    {
        public override string Name => "Teleport";

        public override string DisplayName => "Bifrost";

        public override string Description => "Faster portal loading (vanilla item restrictions)";

        /// <summary>
        /// Shared by every patch, RPC handler and coroutine here; false makes the speed, filler and
        /// map travel paths return early.
        /// </summary>
        static bool active;

        static ModOption<bool> FastLoad;
        static ModOption<float> MinWait;
        static ModOption<string> MapCost;
        static ModOption<bool> MapTeleport;
        static ModOption<KeyCode> MapModifier;
        static ModOption<float> MapCooldown;
        static ModOption<bool> KeepPlayer;

        protected override void OnEnable()
        {
            active = true;
        }

        protected override void OnDisable()
        {
            active = false;
        }

        protected override void BindOptions()
        {
            FastLoad = Options.Bind(Name, "FastTeleport", true,
                "Portal trips skip vanilla's fixed waits (2 s fade-out, 8 s minimum) and end as soon as the destination area and ground are loaded");
            MinWait = Options.Bind(Name, "MinimumSeconds", 0f,
                "Extra minimum portal transition time in seconds (0 = only wait for the destination to load)", false, 0f, 8f);
            // One-shot marker kept in the config: while it is false the MinWait default migration
            // runs, then it is stored true so later loads skip the migration.
            ModOption<bool> applied = Options.Bind(Name, "FastTeleport1173", false, "Internal: FastTeleport defaults applied");
            if (!applied.Value)
            {
                DefaultMigration.Apply(MinWait, 3f, "1.1.73", "Fast1173");
                applied.Value = true;
            }
            MapTeleport = Options.Bind(Name, "MapClickTeleport", false,
                "Teleport by holding the modifier and left-clicking an explored spot on the world map (cheat-like, off by default)", true);
            MapModifier = Options.Bind(Name, "MapTeleportModifier", KeyCode.LeftControl,
                "Hold this while left-clicking the map to teleport");
            MapCost = Options.Bind(Name, "MapTeleportCost", "SurtlingCore:2,Coins:50",
                "Items consumed per map teleport (Prefab:amount, comma-separated)", true);
            BindFastArea(Name);
            KeepPlayer = Options.Bind(Name, "KeepLocalPlayerLoaded", true,
                "Safety: never let the game unload your own character when another mod moves the loading centre ahead of you during a teleport (fixes a black screen with ShipBuildMod ship portals)");
            MapCooldown = Options.Bind(Name, "MapTeleportCooldownMinutes", 20f,
                "Cooldown between map teleports (real minutes, per character)", true, 0f, 240f);
        }

        /// <summary>Map travel registers its RPCs whether or not the module is on</summary>
        public override IEnumerable<Type> PatchClasses()
        {
            // Passes through every class the base would patch except MapNet, so MapNet is not part
            // of the module-bound set; its handlers check `active` on their own.
            foreach (Type t in base.PatchClasses())
            {
                if (t != typeof(MapNet))
                {
                    yield return t;
                }
            }
        }

        // Delegates resolved once: invoking a MethodInfo boxes every argument and return value
        static readonly Func<ZoneSystem, Vector3, bool> createLocalZones = AccessTools.MethodDelegate<Func<ZoneSystem, Vector3, bool>>(AccessTools.Method(typeof(ZoneSystem), "CreateLocalZones"));
        /// <summary>
        /// Bound once as an open-instance delegate and called on the ZNetScene passed to the object
        /// filler.
        /// </summary>
        static readonly Action<ZNetScene> createDestroy = AccessTools.MethodDelegate<Action<ZNetScene>>(AccessTools.Method(typeof(ZNetScene), "CreateDestroyObjects"));
        /// <summary>
        /// Shared time budget for both filler patches; each restarts it, so the budget applies per
        /// call and per frame, not across the two.
        /// </summary>
        static readonly Stopwatch areaSw = new Stopwatch();

        static ModOption<bool> FastArea;
        static ModOption<float> FastAreaZoneMs;
        static ModOption<float> FastAreaObjectMs;
        /// <summary>
        /// Set only by Broken and never cleared, so one exception turns the filler off until the
        /// process restarts.
        /// </summary>
        static bool fastAreaBroken;
        // Work done by the filler (single threaded: only the main thread writes these)
        internal static int fastZones;
        /// <summary>
        /// Filler counters; they only grow, one per extra zone built or extra object pass run.
        /// </summary>
        internal static int fastPasses;

        internal static void BindFastArea(string name)
        {
            FastArea = Options.Bind(name, "FastAreaLoading", false,
                "Experimental: while a loading screen is up (portals, Hearthstone, world start), let the game build terrain zones and objects back to back instead of waiting between steps. Off = vanilla. Turns itself off if anything goes wrong");
            FastAreaZoneMs = Options.Bind(name, "FastAreaZoneMs", 6f,
                "FastAreaLoading: time per frame (ms) for extra terrain zones during a loading screen", false, 1f, 30f);
            FastAreaObjectMs = Options.Bind(name, "FastAreaObjectMs", 10f,
                "FastAreaLoading: time per frame (ms) for extra object creation passes during a loading screen", false, 1f, 40f);
        }

        /// <summary>
        /// Same switches as the first check in Loading, without the connection and teleport tests,
        /// for callers that only need to know whether the filler is on.
        /// </summary>
        internal static bool FastAreaPumping => active && FastArea != null && FastArea.Value && !fastAreaBroken;

        /// <summary>
        /// True only when the filler is enabled and unbroken, this is a connected client or host
        /// (not dedicated), and there is either no local player yet (world start) or the local
        /// player is mid-teleport.
        /// </summary>
        static bool Loading()
        {
            if (!active || FastArea == null || !FastArea.Value || fastAreaBroken)
            {
                return false;
            }
            if (ZNet.instance == null || ZNet.instance.IsDedicated() || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected)
            {
                return false;
            }
            Player linePlayer = Player.m_localPlayer;
            // A null player counts as loading, so the filler also runs before the character
            // spawns.
            return linePlayer == null || linePlayer.IsTeleporting();
        }

        static void Broken(string where, Exception e)
        {
            // Logs once per failure with the location and exception type; vanilla loading is
            // untouched because the patches are postfixes that just stop adding work.
            fastAreaBroken = true;
            Plugin.Log.LogWarning($"[Bifrost] FastAreaLoading turned off for this session ({where}: {e.GetType().Name}: {e.Message}); vanilla loading continues");
        }

        // Refs that cannot be resolved come back null instead of killing the class
        static T TryRef<T>(Func<T> f) where T : class { try { return f(); } catch (Exception e) { Diag.Quiet("PortalSpeed:37", e); return null; } }

        /// <summary>FastArea: build zones and objects back to back while a loading screen is up</summary>
        [HarmonyPatch]
        private static class FastAreaPatches
        {
            /// <summary>
            /// Runs after vanilla's own ZoneSystem update and calls CreateLocalZones repeatedly
            /// within FastAreaZoneMs, capped at 64 calls. The time check happens before each call,
            /// so the last call can overshoot. Example: 6 ms cap and 2.5 ms per zone gives checks
            /// at 0, 2.5 and 5.0 ms, so three zones in about 7.5 ms.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZoneSystem), "Update")]
            private static void Zones(ZoneSystem __instance)
            {
                if (!Loading() || createLocalZones == null)
                {
                    return;
                }
                try
                {
                    // A server still generating locations builds no extra zones.
                    if (ZNet.instance.IsServer() && !__instance.LocationsGenerated)
                    {
                        return; // vanilla waits too while the server generates the world
                    }
                    // The reference position is read once, so every extra call this frame builds
                    // around the same centre.
                    Vector3 refPos = ZNet.instance.GetReferencePosition();
                    areaSw.Restart();
                    float msCap = FastAreaZoneMs.Value;
                    for (int i = 0; i < 64 && areaSw.Elapsed.TotalMilliseconds < msCap; i++)
                    {
                        // A false result ends the loop early instead of spending the rest of the
                        // budget on calls that return false.
                        if (!createLocalZones.Invoke(__instance, refPos))
                        {
                            break;
                        }
                        fastZones++;
                    }
                }
                catch (Exception e)
                {
                    Broken("zones", e);
                }
            }

            /// <summary>
            /// Runs after vanilla's ZNetScene update. It skips any scene that is not the live
            /// singleton, so a scene being torn down is never driven.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNetScene), "Update")]
            private static void Objects(ZNetScene __instance)
            {
                if (!Loading() || createDestroy == null || __instance == null || ZNetScene.instance != __instance)
                {
                    return;
                }
                try
                {
                    // Object passes start only after the zones around the reference point are
                    // loaded, so objects are created on terrain that exists.
                    if (ZoneSystem.instance == null || !ZoneSystem.instance.IsActiveAreaLoaded())
                    {
                        return;
                    }
                    areaSw.Restart();
                    float msCap = FastAreaObjectMs.Value;
                    // Stops as soon as a pass leaves the instance count unchanged. Example: counts
                    // 100 → 140 → 140 end after the second pass, even with budget left.
                    int before = __instance.NrOfInstances();
                    for (int i = 0; i < 32 && areaSw.Elapsed.TotalMilliseconds < msCap; i++)
                    {
                        createDestroy.Invoke(__instance);
                        fastPasses++;
                        int now = __instance.NrOfInstances();
                        if (now == before)
                        {
                            break;
                        }
                        before = now;
                    }
                }
                catch (Exception e)
                {
                    Broken("objects", e);
                }
            }
        }

        // Portal trip speed: a preload step every 0.1 s finds the linked portal near the player and
        // pokes the destination square early; a server prefetch RPC pushes the destination objects
        // to the asking client ahead of its arrival.
        static readonly AccessTools.FieldRef<TeleportWorld, ZNetView> twNview = AccessTools.FieldRefAccess<TeleportWorld, ZNetView>("m_nview");
        /// <summary>
        /// Kept as a MethodInfo too: Preload falls back to reflective Invoke when the delegate
        /// below could not be built.
        /// </summary>
        static readonly MethodInfo pokeZone = AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone");
        static readonly Func<ZoneSystem, Vector2s, bool> pokeZoneD = Reflect.Del<Func<ZoneSystem, Vector2s, bool>>(pokeZone);
        /// <summary>
        /// Used only on the server to skip zones it has not generated.
        /// </summary>
        static readonly Func<ZoneSystem, Vector2s, bool> zoneGenerated = Reflect.Del<Func<ZoneSystem, Vector2s, bool>>(AccessTools.Method(typeof(ZoneSystem), "IsZoneGenerated"));
        // Simulation distance setting, read for the preload square
        static readonly AccessTools.FieldRef<ZoneSystem, SimulationDistance> zsSim = TryRef(() => AccessTools.FieldRefAccess<ZoneSystem, SimulationDistance>("m_simulationDistance"));
        /// <summary>
        /// Called by PushRef to resend this client's player data, including its reference position,
        /// to the server mid-trip.
        /// </summary>
        static readonly Action<ZNet, ZNetPeer> syncPlayerData = Reflect.Del<Action<ZNet, ZNetPeer>>(AccessTools.Method(typeof(ZNet), "SendServerSyncPlayerData"));
        /// <summary>
        /// Server side: peer uid → last unscaled time its link ask was accepted by the per-peer
        /// floor.
        /// </summary>
        static readonly Dictionary<long, float> linkBy = new Dictionary<long, float>();
        /// <summary>
        /// Client side: the nearest linked portal found by the last preload scan; it is ZDOID.None
        /// when none is in range. It is also the portal prefetched during a trip.
        /// </summary>
        static ZDOID tripPortal = ZDOID.None;
        /// <summary>
        /// Every TeleportWorld that woke up. Destroyed ones turn Unity-null and are pruned at the
        /// start of each scan.
        /// </summary>
        static readonly List<TeleportWorld> portals = new List<TeleportWorld>();
        /// <summary>
        /// Starts at -1 so the first Area call always builds the offset list.
        /// </summary>
        static int areaNear = -1;
        static float preloadNext;
        /// <summary>
        /// Preloading pauses until this time; it is set 2 s past each tick spent teleporting, so
        /// scanning resumes 2 s after arrival.
        /// </summary>
        static float quietUntil;
        /// <summary>
        /// Server-side count of ZDOs added to any peer's force-send set.
        /// </summary>
        internal static int serverPrefetchSent;

        // Trip telemetry: where a portal trip's seconds go, logged once per trip at handoff
        static bool tripOn;
        static float tripT;
        /// <summary>
        /// The last wait reason seen while teleporting; it is used to tag trips that ended at the
        /// 15 s cap.
        /// </summary>
        static PortalTripRules.Wait tripLast;
        /// <summary>
        /// Snapshots of preZones and preAsks taken when a trip starts; the summary logs these
        /// snapshots.
        /// </summary>
        static int tripZones;
        static int tripAsks;
        /// <summary>
        /// One slot per Wait value, indexed by casting the enum, so the enum values must run from
        /// zero without gaps.
        /// </summary>
        static readonly float[] tripWaits = new float[Enum.GetValues(typeof(PortalTripRules.Wait)).Length];

        static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> items = AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");

        [HarmonyPatch]
        private static class SpeedPatches
        {
            /// <summary>
            /// ZNet.Awake runs once per world session. Clearing `pre` drops prefetch sessions left
            /// from an earlier session.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNet), "Awake")]
            private static void RegRpc()
            {
                if (ZRoutedRpc.instance == null)
                {
                    return;
                }
                // The link ask carries no payload; ServerLink only uses the sender id for
                // throttling.
                ZRoutedRpc.instance.Register("HF_PortalLink", (long sender) => ServerLink(sender));
                ZRoutedRpc.instance.Register<ZDOID>("HF_PortalPrefetch", ServerPrefetch);
                pre.Clear();
            }

            // A new tag: ask the server to link portals now
            [HarmonyPostfix]
            [HarmonyPatch(typeof(TeleportWorld), "RPC_SetTag")]
            private static void Tagged() { AskLink(); }

            // Track every portal; an owned, still-unlinked one asks for a link too
            [HarmonyPostfix]
            [HarmonyPatch(typeof(TeleportWorld), "Awake")]
            private static void Placed(TeleportWorld __instance)
            {
                // Guards against listing the same portal twice.
                if (!portals.Contains(__instance))
                {
                    portals.Add(__instance);
                }
                ZNetView view = twNview(__instance);
                // Only the owner of a portal that has no Portal connection asks, so remote copies
                // of the same portal do not each send an ask.
                if (view != null && view.IsValid() && view.IsOwner() && view.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == ZDOID.None)
                {
                    AskLink();
                }
            }

            /// <summary>
            /// Shortens the HUD fade to 0.05 s for the living, awake player while FastLoad is on;
            /// every other case keeps vanilla's duration.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(global::Hud), "GetFadeDuration")]
            private static void Fade(Player player, ref float __result)
            {
                // Not while dead or sleeping
                if (!active || !FastLoad.Value || player == null || player.IsDead() || player.IsSleeping())
                {
                    return;
                }
                __result = 0.05f;
            }

            /// <summary>
            /// Only the local player's update drives Preload; other Player instances share this
            /// patch.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "Update")]
            private static void Tick(Player __instance) { if (__instance == Player.m_localPlayer) Preload(); }

            /// <summary>
            /// Captures m_teleporting before vanilla's tick and hands it to TripPost through
            /// Harmony's __state.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Player), "UpdateTeleport")]
            private static void TripPre(Player __instance, out bool __state)
            {
                __state = __instance == Player.m_localPlayer && teleporting(__instance);
            }

            /// <summary>
            /// A failure in TripStep also clears tripOn, so a half-tracked trip is dropped instead
            /// of being logged with wrong numbers.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "UpdateTeleport")]
            private static void TripPost(Player __instance, float dt, bool __state)
            {
                if (!active || __instance != Player.m_localPlayer)
                {
                    return;
                }
                try { TripStep(__instance, dt, __state); }
                catch (Exception e) { Diag.Quiet("PortalSpeed:254", e); tripOn = false; }
            }

            /// <summary>
            /// Every reference position change is forwarded to PushRef, which decides whether the
            /// server needs it now.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.SetReferencePosition))]
            private static void RefMoved(Vector3 pos)
            {
                try { PushRef(pos); } catch (Exception e) { Diag.Quiet("PortalSpeed:258", e); }
            }

            /// <summary>
            /// Piggybacks on the server's periodic ZDO send round, and only while at least one peer
            /// has an armed prefetch session.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZDOMan), "SendZDOToPeers2")]
            private static void ServerRound(ZDOMan __instance)
            {
                // Serve once per zdo round when there are pending prefetches only
                if (!active || pre.Count == 0 || ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return;
                }
                try { ServerSend(__instance); } catch (Exception e) { Diag.Quiet("PortalSpeed:261", e); }
            }
        }

        /// <summary>
        /// ZDOPeer is a nested type reachable only by reflection; if it is missing, zdmSend stays
        /// null and ServerSend returns at once.
        /// </summary>
        static readonly Type zdoPeerT = AccessTools.Inner(typeof(ZDOMan), "ZDOPeer");
        static readonly MethodInfo zdmGetPeer = AccessTools.Method(typeof(ZDOMan), "GetPeer", new[] { typeof(long) });
        static readonly MethodInfo zdmSend = zdoPeerT != null ? AccessTools.Method(typeof(ZDOMan), "SendZDOs", new[] { zdoPeerT, typeof(bool) }) : null;
        static readonly FieldInfo peerForce = AccessTools.Field(AccessTools.Inner(typeof(ZDOMan), "ZDOPeer"), "m_forceSend");
        const string RpcLink = "HF_PortalLink";
        const string RpcPrefetch = "HF_PortalPrefetch";
        /// <summary>
        /// Server-wide throttle: at most one LinkSoon coroutine is started per 0.2 s, whichever
        /// peer asks.
        /// </summary>
        static float linkAt = -1f;

        /// <summary>
        /// Sent with no target; ServerLink returns on anything but the server, so only the server
        /// acts on it.
        /// </summary>
        static void AskLink()
        {
            if (!active || !FastLoad.Value || ZRoutedRpc.instance == null)
            {
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcLink);
        }

        /// <summary>
        /// Two throttles apply in order. The per-peer floor comes from PortalTripRules.LinkAllowed,
        /// then a global 0.2 s gap. The peer's time is recorded even when the global gap then drops
        /// the ask. Example: peer A asks at 10.0 s and starts LinkSoon; peer B asks at 10.1 s, is
        /// recorded, and returns because 0.1 &lt; 0.2.
        /// </summary>
        static void ServerLink(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || Game.instance == null)
            {
                return;
            }
            float now = Time.unscaledTime;
            if (linkBy.TryGetValue(sender, out float prev) && !PortalTripRules.LinkAllowed(now - prev))
            {
                return; // per-peer floor
            }
            // Clearing the whole map once it exceeds 512 peers bounds memory, at the cost of
            // letting every peer's next ask past the floor.
            if (linkBy.Count > 512)
            {
                linkBy.Clear(); // bounded
            }
            linkBy[sender] = now;
            if (now - linkAt < 0.2f)
            {
                return;
            }
            linkAt = now;
            Plugin.Instance.StartCoroutine(LinkSoon());
        }

        /// <summary>
        /// Connects once after yielding a frame, so it runs after the current frame's work, and
        /// again one real-time second later. Each pass is guarded separately, so a failure in the
        /// first still allows the second.
        /// </summary>
        static IEnumerator LinkSoon()
        {
            // Connect on the next frame, then once more a second later
            yield return null;
            try { Game.instance?.ConnectPortals(); } catch (Exception e) { Diag.Quiet("PortalSpeed:53", e); }
            yield return new WaitForSecondsRealtime(1f);
            try { Game.instance?.ConnectPortals(); } catch (Exception e) { Diag.Quiet("PortalSpeed:55", e); }
        }

        /// <summary>
        /// Returns offsets around a centre zone for the current simulation distance. If the setting
        /// cannot be read it uses near 2 and classic, and the list is rebuilt only when either
        /// value changes.
        /// </summary>
        static List<(int, int)> Area()
        {
            // Rebuilt only when the live simulation distance setting changes
            int near = 2;
            bool classic = true;
            try
            {
                if (zsSim != null && ZoneSystem.instance != null)
                {
                    SimulationDistance sim = zsSim(ZoneSystem.instance);
                    near = sim.NearSimulationDistance;
                    classic = sim.IsClassic;
                }
            }
            catch (Exception e) { Diag.Quiet("PortalSpeed:67", e); }
            // Callers iterate the cached list directly, so it must not be modified.
            if (areaCache == null || near != areaNear || classic != areaClassic)
            {
                areaCache = PortalTripRules.AreaZones(near, classic);
                areaNear = near;
                areaClassic = classic;
            }
            return areaCache;
        }
        static List<(int, int)> areaCache;
        static bool areaClassic;

        /// <summary>
        /// Runs at most every 0.1 s of real time. Mid-teleport it only keeps prefetching the trip
        /// portal. Otherwise it picks the nearest portal with a resolvable link within range, pokes
        /// zones around the far end, and asks for a server prefetch.
        /// </summary>
        static void Preload()
        {
            if (!active || !FastLoad.Value || Time.unscaledTime < preloadNext || ZoneSystem.instance == null || ZDOMan.instance == null)
            {
                return;
            }
            preloadNext = Time.unscaledTime + 0.1f;
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }
            if (p.IsTeleporting())
            {
                // Keeps pushing quietUntil while teleporting, so the scan below stays off until 2
                // s after arrival, while the new area settles.
                quietUntil = Time.unscaledTime + 2f;
                if (tripPortal != ZDOID.None)
                {
                    Prefetch(tripPortal, true, false, 0f);
                }
                return;
            }
            if (Time.unscaledTime < quietUntil || !ZoneSystem.instance.IsActiveAreaLoaded())
            {
                return;
            }
            ZDO portal = null;
            ZDO dest = null;
            // Squared distance, compared with sqrMagnitude, so 225 is a 15-unit radius. It shrinks
            // to each accepted portal's distance, so the last portal kept is the nearest.
            float near = 225f;
            // Removes Unity-destroyed portals, which compare equal to null.
            portals.RemoveAll(x => x == null);
            foreach (TeleportWorld tw in portals)
            {
                if (tw == null)
                {
                    continue;
                }
                float dsq = (tw.transform.position - p.transform.position).sqrMagnitude;
                if (dsq > near)
                {
                    continue;
                }
                ZNetView nview = twNview(tw);
                ZDO self = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                if (self == null)
                {
                    continue;
                }
                ZDOID id = self.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                if (id == ZDOID.None)
                {
                    continue;
                }
                ZDO linked = ZDOMan.instance.GetZDO(id);
                if (linked == null)
                {
                    continue;
                }
                portal = self;
                dest = linked;
                near = dsq;
            }
            // No linked portal in range clears tripPortal, so a later return to a portal counts as
            // a new one.
            if (portal == null)
            {
                tripPortal = ZDOID.None;
                return;
            }
            // A change of nearest portal lets PortalTripRules treat the ask as new rather than a
            // repeat.
            bool newPortal = tripPortal != portal.m_uid;
            tripPortal = portal.m_uid;
            try
            {
                Vector2s destZone = ZoneSystem.GetZone(dest.GetPosition());
                bool server = ZNet.instance != null && ZNet.instance.IsServer();
                bool anyGenerated = false;
                // Until one poke succeeds, every offset is poked. After that, only zones already
                // loaded are poked. Example: if the first two pokes return false and the third
                // true, each later offset is poked only when IsZoneLoaded holds for it.
                foreach ((int x, int y) offset in Area())
                {
                    Vector2s zone = new Vector2s(destZone.x + offset.x, destZone.y + offset.y);
                    if (server && zoneGenerated != null && !zoneGenerated(ZoneSystem.instance, zone))
                    {
                        continue; // the server cannot know zones it has not generated yet
                    }
                    if (!anyGenerated || ZoneSystem.instance.IsZoneLoaded(zone))
                    {
                        // Uses the bound delegate when available, else the slower reflective call
                        // with the zone boxed.
                        bool poked = pokeZoneD != null ? pokeZoneD(ZoneSystem.instance, zone) : (bool)pokeZone.Invoke(ZoneSystem.instance, new object[] { zone });
                        if (poked)
                        {
                            anyGenerated = true;
                            preZones++;
                        }
                    }
                }
            }
            catch (Exception e) { Diag.Quiet("PortalSpeed:104", e); }
            // Passes the squared distance to the chosen portal so PortalTripRules can judge how
            // close the player is.
            Prefetch(portal.m_uid, false, newPortal, (portal.GetPosition() - p.transform.position).sqrMagnitude);
        }

        /// <summary>
        /// Starts far in the past so the first due check sees a large gap since the last ask.
        /// </summary>
        static float prefetchAt = -999f;
        /// <summary>
        /// Client counters: zones poked and prefetch asks sent. They are snapshotted when a trip
        /// starts and reset after its summary is logged.
        /// </summary>
        static int preZones;
        static int preAsks;

        /// <summary>Ask the server to push the far side of a portal pair, when PortalTripRules says it is due</summary>
        static void Prefetch(ZDOID portal, bool trip, bool newPortal, float distSq)
        {
            // Clients only; a host already holds every ZDO, so it never asks itself.
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                return;
            }
            if (!PortalTripRules.PrefetchDue(trip, newPortal, distSq, Time.unscaledTime - prefetchAt))
            {
                return;
            }
            // The time is stamped before sending, so the next due check measures from this ask.
            prefetchAt = Time.unscaledTime;
            preAsks++;
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcPrefetch, portal);
        }

        /// <summary>Armed prefetch session of one peer: a peer that stops asking drops out after a short while</summary>
        sealed class Pre
        {
            /// <summary>
            /// Source portal the session was armed for; a different portal replaces the session.
            /// </summary>
            public ZDOID Portal;
            public Vector3 Dest;
            /// <summary>
            /// ZDOs already put into this peer's force-send set during the session. Add returning
            /// false keeps each one from being queued twice.
            /// </summary>
            public readonly HashSet<ZDOID> Asked = new HashSet<ZDOID>();
            /// <summary>
            /// The session expires 3 s after the last accepted ask; ServerSend then drops it.
            /// </summary>
            public float Until;
            /// <summary>
            /// Next time the force-send set may be refilled; refills happen at most every 0.25 s.
            /// </summary>
            public float Next;
            /// <summary>
            /// Time of the last accepted ask, used for the 0.5 s per-peer floor.
            /// </summary>
            public float Last;
            /// <summary>
            /// Next time an explicit send may run; sends happen at most every 0.05 s.
            /// </summary>
            public float NextSend;
        }
        /// <summary>
        /// Server side, keyed by peer uid; it holds at most one session per peer.
        /// </summary>
        static readonly Dictionary<long, Pre> pre = new Dictionary<long, Pre>();
        /// <summary>
        /// Scratch list reused across peers on the server's main thread; it is cleared before and
        /// after each use.
        /// </summary>
        static readonly List<ZDO> preTmp = new List<ZDO>();

        /// <summary>Server side of the prefetch RPC: arm a session for the peer's claimed portal pair</summary>
        static void ServerPrefetch(long sender, ZDOID portal)
        {
            // The server checks that the peer exists, that the ZDO is a portal prefab with a
            // Portal link whose other end exists, and that PortalTripRules accepts the peer's
            // squared distances to both ends. Only then does it arm or extend a session.
            try
            {
                if (!active || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null)
                {
                    return;
                }
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null)
                {
                    return;
                }
                Pre p;
                // Last moves only on accepted asks, so a steady stream faster than 0.5 s is served
                // every 0.5 s.
                if (pre.TryGetValue(sender, out p) && Time.unscaledTime - p.Last < 0.5f)
                {
                    return; // per-peer rate floor: a burst of asks is one ask
                }
                ZDO src = ZDOMan.instance.GetZDO(portal);
                if (src == null)
                {
                    return;
                }
                // The prefab check makes sure the claimed ZDO really is a portal before its link
                // is trusted.
                GameObject prefab = ZNetScene.instance.GetPrefab(src.GetPrefab());
                if (prefab == null || prefab.GetComponent<TeleportWorld>() == null)
                {
                    return;
                }
                ZDOID linkId = src.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                if (linkId == ZDOID.None)
                {
                    return;
                }
                ZDO dest = ZDOMan.instance.GetZDO(linkId);
                if (dest == null)
                {
                    return;
                }
                // Serve only claims from a client standing near the portal pair
                if (!PortalTripRules.PrefetchAllowed((peer.m_refPos - src.GetPosition()).sqrMagnitude,
                    (peer.m_refPos - dest.GetPosition()).sqrMagnitude, 20f, 64f))
                {
                    return;
                }
                // An existing session, and its Asked set, is kept when the portal is the same and
                // the destination moved at most 1 unit (squared 1). Example: a 0.5-unit shift
                // (0.25 squared) keeps it, and a 2-unit shift starts fresh.
                if (p == null || p.Portal != portal || (p.Dest - dest.GetPosition()).sqrMagnitude > 1f)
                {
                    p = new Pre { Portal = portal, Dest = dest.GetPosition() };
                    pre[sender] = p;
                }
                p.Last = Time.unscaledTime;
                // Each accepted ask extends the session by 3 s, so a client that keeps asking
                // keeps its session alive.
                p.Until = Time.unscaledTime + 3f;
            }
            catch (Exception e) { Diag.Quiet("PortalSpeed:139", e); }
        }

        /// <summary>Refill each armed peer's force-send set with the objects nearest its destination and send</summary>
        static void ServerSend(ZDOMan zdm)
        {
            // For each live session, at most every 0.25 s it tops up the peer's force-send set
            // with the not-yet-queued ZDOs nearest the destination, up to the room PortalTripRules
            // leaves under 150. At most every 0.05 s it pushes a send to that peer.
            if (pre.Count == 0 || zdmGetPeer == null || zdmSend == null || peerForce == null)
            {
                return;
            }
            List<long> drop = null;
            foreach (KeyValuePair<long, Pre> kv in pre)
            {
                Pre p = kv.Value;
                object zp = null;
                try { zp = zdmGetPeer.Invoke(zdm, new object[] { kv.Key }); } catch (Exception e) { Diag.Quiet("PortalSpeed:149", e); }
                ZNetPeer np = ZNet.instance != null ? ZNet.instance.GetPeer(kv.Key) : null;
                if (zp == null || np == null || Time.unscaledTime > p.Until)
                {
                    (drop ?? (drop = new List<long>())).Add(kv.Key);
                    continue;
                }
                try
                {
                    if (Time.unscaledTime >= p.Next)
                    {
                        p.Next = Time.unscaledTime + 0.25f;
                        HashSet<ZDOID> force = peerForce.GetValue(zp) as HashSet<ZDOID>;
                        // No readable set, or no room left, skips the refill but still allows the
                        // send below.
                        int room = force != null ? PortalTripRules.ForceRoom(force.Count, 150) : 0;
                        if (room > 0)
                        {
                            preTmp.Clear();
                            // Gathers objects in sectors around the destination zone, using that
                            // peer's own simulation distance.
                            zdm.FindSectorObjects(ZoneSystem.GetZone(p.Dest), np.m_simulationDistance, preTmp, null);
                            Vector3 anchor = p.Dest;
                            // Nearest first, so the limited room goes to the objects closest to
                            // where the player will land.
                            preTmp.Sort((a, b) => (a.GetPosition() - anchor).sqrMagnitude.CompareTo((b.GetPosition() - anchor).sqrMagnitude));
                            foreach (ZDO z in preTmp)
                            {
                                if (room <= 0)
                                {
                                    break;
                                }
                                // Already-queued ZDOs fail Add and cost no room, so each refill
                                // reaches further out.
                                if (z != null && p.Asked.Add(z.m_uid))
                                {
                                    force.Add(z.m_uid);
                                    room--;
                                    serverPrefetchSent++;
                                }
                            }
                            preTmp.Clear();
                        }
                    }
                    if (Time.unscaledTime >= p.NextSend)
                    {
                        p.NextSend = Time.unscaledTime + 0.05f;
                        // The false flag is passed through to vanilla's SendZDOs.
                        zdmSend.Invoke(zdm, new object[] { zp, false });
                    }
                }
                catch (Exception e) { Diag.Quiet("PortalSpeed:171", e); (drop ?? (drop = new List<long>())).Add(kv.Key); }
            }
            if (drop != null)
            {
                foreach (long uid in drop)
                {
                    pre.Remove(uid);
                }
            }
        }

        static readonly AccessTools.FieldRef<Player, bool> teleporting = AccessTools.FieldRefAccess<Player, bool>("m_teleporting");
        static readonly AccessTools.FieldRef<Player, bool> distant = AccessTools.FieldRefAccess<Player, bool>("m_distantTeleport");
        static readonly AccessTools.FieldRef<Player, float> timer = AccessTools.FieldRefAccess<Player, float>("m_teleportTimer");
        static readonly AccessTools.FieldRef<Player, Vector3> target = AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");

        /// <summary>Read the trip after the vanilla tick and log it once when the wait is over</summary>
        static void TripStep(Player p, float dt, bool wasTeleporting)
        {
            // A trip starts only for a distant teleport. While it lasts, each tick's dt is added
            // to the bucket for the reason PortalTripRules gives. When m_teleporting goes false,
            // one summary line is logged and the client counters are reset.
            bool now = teleporting(p);
            if (now && !tripOn && distant(p))
            {
                tripOn = true;
                tripT = 0f;
                Array.Clear(tripWaits, 0, tripWaits.Length);
                // The counters are snapshotted here, so asks made before the trip show up in its
                // log line.
                tripZones = preZones;
                tripAsks = preAsks;
            }
            if (!tripOn)
            {
                return;
            }
            tripT += dt;
            if (now)
            {
                bool zoneReady = ZoneSystem.instance != null && ZoneSystem.instance.IsActiveAreaLoaded();
                bool terrainReady = zoneReady && ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(target(p));
                // Floor: MinWait with FastLoad, otherwise vanilla's 8 s
                float floor = FastLoad.Value ? MinWait.Value : 8f;
                tripLast = PortalTripRules.Reason(timer(p), floor, zoneReady, terrainReady);
                tripWaits[(int)tripLast] += dt;
                return;
            }
            tripOn = false;
            string line = PortalTripRules.Summary(tripT, tripWaits,
                Math.Max(0, tripZones), Math.Max(0, tripAsks));
            // Example: a trip of 15.0 s whose last reason was Floor gets the cap note, because the
            // only reason it ended was the time limit.
            if (tripT >= 14.9f && tripLast == PortalTripRules.Wait.Floor)
            {
                line += " [no ground found: placed at the 15 s cap]";
            }
            Plugin.Log.LogInfo(line);
            // Resetting here means the next trip's snapshot counts only work done since this one
            // ended.
            preZones = preAsks = 0;
        }

        /// <summary>
        /// Last reference position recorded or pushed; it is updated on every change while not
        /// teleporting.
        /// </summary>
        static Vector3 pushedRef;
        static bool pushedAny;

        /// <summary>
        /// Outside a trip it only records the position. On a client mid-trip it resends player data
        /// to a ready server when the reference moved 32 units or more since the last record.
        /// Example: a jump from the start portal to 1000 units away sends once; a later update 10
        /// units further is skipped.
        /// </summary>
        static void PushRef(Vector3 pos)
        {
            Player p = Player.m_localPlayer;
            if (p != null && !p.IsTeleporting())
            {
                pushedRef = pos;
                pushedAny = true;
                return;
            }
            if (!active || !FastLoad.Value || p == null || ZNet.instance == null || ZNet.instance.IsServer() || syncPlayerData == null)
            {
                return;
            }
            if (pushedAny && (pos - pushedRef).sqrMagnitude < 32f * 32f)
            {
                return;
            }
            ZNetPeer srv = ZNet.instance.GetServerPeer();
            if (srv == null || !srv.IsReady())
            {
                return;
            }
            pushedAny = true;
            pushedRef = pos;
            syncPlayerData(ZNet.instance, srv);
        }

        [HarmonyPatch]
        private static class Patches
        {
            /// <summary>
            /// Player-data key holding the next allowed map travel time as Unix seconds in text.
            /// </summary>
            const string CooldownKey = "ixrilio_mapteleport_next";

            static readonly AccessTools.FieldRef<Character, ZNetView> charNview = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
            /// <summary>
            /// Rate-limits the KeepSelf warning to one line per 5 s of real time.
            /// </summary>
            static float keepLogAt = -999f;
            static readonly MethodInfo screenToWorld = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
            static readonly MethodInfo isExplored = AccessTools.Method(typeof(Minimap), "IsExplored");

            // Skip the fixed fade and minimum waits once the destination is ready
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Player), "UpdateTeleport")]
            private static void Fast(Player __instance)
            {
                if (!FastLoad.Value || !teleporting(__instance) || !distant(__instance))
                {
                    return;
                }
                float elapsed = timer(__instance);
                if (elapsed < 2f && MinWait.Value <= 2f)
                {
                    timer(__instance) = 2.01f;
                    return;
                }
                if (elapsed >= MinWait.Value && elapsed < 8f && ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(target(__instance)))
                {
                    timer(__instance) = 8.01f;
                }
            }

            // Keep the local character in the near set when the loading centre moved away from it
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
            private static void KeepSelf(List<ZDO> currentNearObjects)
            {
                // Before vanilla removes objects outside the active area, this adds the local
                // character's own ZDO to the near list when its position lies outside the area
                // around the reference point, so the character is not unloaded.
                if (!KeepPlayer.Value || currentNearObjects == null || ZNet.instance == null)
                {
                    return;
                }
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return;
                }
                ZNetView view = charNview(player);
                ZDO self = view != null ? view.GetZDO() : null;
                if (self == null)
                {
                    return;
                }
                Vector3 refPos = ZNet.instance.GetReferencePosition();
                if (ZNetScene.InActiveArea(self.GetPosition(), refPos))
                {
                    return;
                }
                currentNearObjects.Add(self);
                if (Time.unscaledTime - keepLogAt > 5f)
                {
                    keepLogAt = Time.unscaledTime;
                    Plugin.Log.LogWarning(string.Format("[Bifrost] kept your character loaded: the loading centre jumped to {0:F0} while you are at {1:F0} (teleport by another mod)", refPos, self.GetPosition()));
                }
            }

            // Map travel: hold the modifier and left-click an explored spot; the server approves
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
            private static bool MapClick(Minimap __instance)
            {
                // Returning true lets the vanilla click through. Every handled case returns false,
                // so the click never also places a pin. Client checks run first: explored land,
                // local cooldown, teleportable, can pay. Only then is the server asked.
                if (!MapTeleport.Value || MapModifier.Value == KeyCode.None || !ZInput.GetKey(MapModifier.Value, false))
                {
                    return true;
                }
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return true;
                }
                // ScreenToWorldPoint is reached through reflection and its boxed result unboxed.
                Vector3 pos = (Vector3)screenToWorld.Invoke(__instance, new object[] { ZInput.pointerPosition });
                if (!(bool)isExplored.Invoke(__instance, new object[] { pos }))
                {
                    Util.Msg("You can only travel to explored land", true);
                    return false;
                }
                // A missing or unparseable value leaves next at 0, which means no cooldown.
                long.TryParse(Util.PlayerData(player, CooldownKey, "0"), out long next);
                long now = Util.UnixNow;
                if (now < next)
                {
                    // Rounds up to whole minutes. Example: 61 s left gives 61/60 + 1 = 2 min, and
                    // 59 s gives 1 min.
                    Util.Msg($"Map travel ready in {(next - now) / 60L + 1L} min", true);
                    return false;
                }
                if (!player.IsTeleportable(false))
                {
                    Util.Msg("$msg_noteleport", true);
                    return false;
                }
                // The cost is parsed from the option on every click, so config edits apply at
                // once.
                List<(string, int)> cost = Util.ParseCost(MapCost.Value);
                if (!Util.CanPay(player, cost))
                {
                    Util.Msg("Map travel costs " + Util.CostText(cost), true);
                    return false;
                }
                MapNet.Ask(pos);
                return false;
            }

            /// <summary>
            /// Runs on the server's Ok answer and repeats the teleportable and cost checks, because
            /// they can change between ask and answer. It pays and sets the cooldown only if
            /// TeleportTo returns true.
            /// </summary>
            internal static void Travel(Vector3 pos)
            {
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return;
                }
                if (!player.IsTeleportable(false))
                {
                    Util.Msg("$msg_noteleport", true);
                    return;
                }
                List<(string, int)> cost = Util.ParseCost(MapCost.Value);
                if (!Util.CanPay(player, cost))
                {
                    Util.Msg("Map travel costs " + Util.CostText(cost), true);
                    return;
                }
                // The target is raised 2 units above the clicked map point.
                if (!player.TeleportTo(pos + Vector3.up * 2f, player.transform.rotation, true))
                {
                    return;
                }
                Util.Pay(player, cost);
                // Example: 20 cooldown minutes store now + 1200 Unix seconds.
                Util.SetPlayerData(player, CooldownKey, (Util.UnixNow + (long)(MapCooldown.Value * 60f)).ToString());
                if (Minimap.instance != null)
                {
                    Minimap.instance.SetMapMode(Minimap.MapMode.Small);
                }
            }
        }

        [HarmonyPatch]
        internal static class MapNet
        {
            const string RpcAsk = "HF_MapTravelAsk";
            const string RpcAnswer = "HF_MapTravelAnswer";
            /// <summary>
            /// Target of the pending ask; it is used when the Ok answer arrives.
            /// </summary>
            static Vector3 askedPos;
            /// <summary>
            /// Doubles as the pending-ask token: -1 means none pending, and any other value is the
            /// ask's start time.
            /// </summary>
            static float askedAt = -1f;
            /// <summary>
            /// Server side: player identity from Who → next allowed Unix time; it is bounded at 512
            /// entries.
            /// </summary>
            static readonly Dictionary<string, long> nextBy = new Dictionary<string, long>();

            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNet), "Awake")]
            private static void Register()
            {
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (rpc == null)
                {
                    return;
                }
                // Both handlers are registered regardless of `active` but act only while it is
                // set; exceptions are logged instead of escaping into the RPC dispatch.
                rpc.Register<Vector3>(RpcAsk, (long s, Vector3 pos) =>
                {
                    try
                    {
                        if (active)
                        {
                            OnAsk(s, pos);
                        }
                    }
                    catch (Exception e) { Diag.Quiet("Teleport.MapAsk", e); }
                });
                rpc.Register<int, long>(RpcAnswer, (long s, int answer, long next) =>
                {
                    try
                    {
                        if (active)
                        {
                            OnAnswer(s, answer, next);
                        }
                    }
                    catch (Exception e) { Diag.Quiet("Teleport.MapAnswer", e); }
                });
            }

            /// <summary>
            /// Ignores a new click while an ask less than 3 s old is pending. With no server id it
            /// clears the token and reports not connected.
            /// </summary>
            internal static void Ask(Vector3 pos)
            {
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (rpc == null)
                {
                    return;
                }
                if (askedAt >= 0f && Time.unscaledTime - askedAt < 3f)
                {
                    return;
                }
                askedPos = pos;
                askedAt = Time.unscaledTime;
                long server = ServerId();
                if (server == 0L)
                {
                    askedAt = -1f;
                    Util.Msg("Map travel: not connected", true);
                    return;
                }
                // Started first: on a host the answer arrives within the call and clears askedAt.
                Plugin.Instance.StartCoroutine(Timeout(askedAt));
                rpc.InvokeRoutedRPC(server, RpcAsk, pos);
            }

            /// <summary>
            /// Ends the pending ask after 3 real seconds, but only if askedAt still holds this
            /// ask's time, so an answered or newer ask is left alone.
            /// </summary>
            static IEnumerator Timeout(float at)
            {
                // real time, so a slowed game clock cannot stretch the wait
                yield return new WaitForSecondsRealtime(3f);
                if (askedAt == at)
                {
                    askedAt = -1f;
                    Util.Msg("Map travel needs Bifrost on the server (no answer)", true);
                }
            }

            /// <summary>
            /// On a host it returns its own uid, so the ask routes to itself. It returns 0 when
            /// there is no network object or no server peer.
            /// </summary>
            static long ServerId()
            {
                ZNet net = ZNet.instance;
                if (net == null)
                {
                    return 0L;
                }
                if (net.IsServer())
                {
                    return ZNet.GetUID();
                }
                ZNetPeer peer = net.GetServerPeer();
                if (peer == null)
                {
                    return 0L;
                }
                return peer.m_uid;
            }

            /// <summary>
            /// Identity used for the server's cooldown table: "host" for the server itself, else
            /// the socket host name, else the numeric uid.
            /// </summary>
            static string Who(long sender)
            {
                ZNet net = ZNet.instance;
                if (net == null)
                {
                    return sender.ToString();
                }
                if (sender == ZNet.GetUID())
                {
                    return "host";
                }
                string host = net.GetPeer(sender)?.m_socket?.GetHostName();
                if (!string.IsNullOrEmpty(host))
                {
                    return host;
                }
                return sender.ToString();
            }

            /// <summary>
            /// Only the server decides. MapTravelRules weighs the option, the current time and the
            /// stored next time for this identity. On Ok it records nextAllowed, and the answer
            /// with nextAllowed always goes back to the sender, including refusals.
            /// </summary>
            static void OnAsk(long sender, Vector3 pos)
            {
                ZNet net = ZNet.instance;
                if (net == null || !net.IsServer())
                {
                    return;
                }
                string who = Who(sender);
                nextBy.TryGetValue(who, out long next);
                long now = Util.UnixNow;
                MapTravelRules.Answer answer = MapTravelRules.Decide(MapTeleport.Value, now, next, MapCooldown.Value, out long nextAllowed);
                if (answer == MapTravelRules.Answer.Ok)
                {
                    // bounded: evict the earliest entry when full
                    if (!nextBy.ContainsKey(who) && nextBy.Count >= 512)
                    {
                        // Evicts the entry with the smallest stored next time, which is the one
                        // whose cooldown ends first.
                        string oldest = null;
                        long oldestAt = long.MaxValue;
                        foreach (KeyValuePair<string, long> kv in nextBy)
                        {
                            if (kv.Value < oldestAt)
                            {
                                oldestAt = kv.Value;
                                oldest = kv.Key;
                            }
                        }
                        if (oldest != null)
                        {
                            nextBy.Remove(oldest);
                        }
                    }
                    nextBy[who] = nextAllowed;
                    ZNetPeer peer = net.GetPeer(sender);
                    Plugin.Log.LogInfo(string.Format("[Teleport] map travel approved for {0} to {1:0},{2:0} (cost {3}, next in {4:0.#} min)",
                        peer != null ? peer.m_playerName : "host", pos.x, pos.z, MapCost.Value, MapCooldown.Value));
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAnswer, (int)answer, nextAllowed);
            }

            /// <summary>
            /// Accepts answers only from the current server and only while an ask is pending.
            /// Clearing askedAt also makes the pending Timeout stay silent.
            /// </summary>
            static void OnAnswer(long sender, int answer, long next)
            {
                if (ZRoutedRpc.instance == null || sender != ServerId() || askedAt < 0f)
                {
                    return;
                }
                askedAt = -1f;
                switch ((MapTravelRules.Answer)answer)
                {
                    case MapTravelRules.Answer.Ok:
                        Patches.Travel(askedPos);
                        return;
                    case MapTravelRules.Answer.Cooldown:
                        // Uses the server's next time with the same rounding as the client check,
                        // and never goes below 1 min.
                        Util.Msg($"Map travel ready in {Math.Max(0L, next - Util.UnixNow) / 60L + 1L} min", true);
                        return;
                    // Every answer other than Ok and Cooldown is reported as map travel being off.
                    default:
                        Util.Msg("Map travel is off on this server", true);
                        return;
                }
            }
        }
    }
}
