/*
 * Shortens portal trips and adds extra travel options through Harmony patches. A prefix on
 * Player.UpdateTeleport moves the teleport timer past the fade and minimum-time thresholds once
 * the target area is ready. Other patches shorten the fade, keep poking the destination zone while
 * the player stands near a linked portal, and ask the server by routed RPC to reconnect portals
 * after a tag change or an unlinked placement. An optional fast-area mode runs zone creation and
 * object create/destroy passes repeatedly within per-frame time budgets, but only while a loading
 * screen is up; it disables itself on the first exception. A further prefix keeps the local
 * character out of object unloading, and a map-click teleport charges items and sets a cooldown
 * stored in the player's data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    // Faster portal loading, without touching the vanilla item restrictions.
    // Vanilla waits a fixed 2 s before the screen even starts fading plus an 8 s minimum
    // transition, even when the destination is already loaded. This module keeps the
    // teleport rules intact and only ends the wait early, once the destination area is ready.
    public class TeleportModule : Module
    {
        // FastAreaLoading (1.1.114) backs off and disables itself when any patch starts throwing.
        static ModOption<bool> FastArea;
        /// <summary>
        /// These are per-frame millisecond budgets for the Zones and Objects postfixes; each loop
        /// stops once the shared stopwatch passes its budget.
        /// </summary>
        static ModOption<float> FastAreaZoneMs;
        static ModOption<float> FastAreaObjectMs;
        /// <summary>
        /// Only Broken sets this and nothing here clears it, so after one exception Loading returns
        /// false for the rest of the session.
        /// </summary>
        static bool fastAreaBroken;
        static readonly AccessTools.FieldRef<Character, ZNetView> charNview =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        /// <summary>
        /// The start value lets the first KeepSelf warning log at once; later warnings are spaced
        /// at least 5 s apart.
        /// </summary>
        static float keepLogAt = -999f;

        // True only while a loading screen is up: a portal trip in progress, or the world
        // start before the local player exists, and only once the connection is up.
        static bool Loading()
        {
            // The null check on FastArea covers calls that arrive before BindOptions has run.
            if (!active || FastArea == null || !FastArea.Value || fastAreaBroken) return false;
            if (ZNet.instance == null || ZNet.instance.IsDedicated()) return false;
            if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) return false;
            var local = Player.m_localPlayer;
            // A null local player means the world is still starting; otherwise the loading screen
            // only counts during a teleport.
            return local == null || local.IsTeleporting();
        }

        static void Broken(string where, Exception e)
        {
            fastAreaBroken = true;
            Plugin.Log.LogWarning("[Bifrost] FastAreaLoading turned off for this session (" + where
                + ": " + e.GetType().Name + ": " + e.Message + "); vanilla loading continues");
        }

        internal static void BindFastArea(string name)
        {
            // This is called from BindOptions with the module name, so these options land in the
            // same config section as the others.
            FastArea = Options.Bind(name, "FastAreaLoading", false,
                "Experimental: while a loading screen is up (portals, Hearthstone, world start), let the game build terrain zones and objects back to back instead of waiting between steps. Off = vanilla. Turns itself off if anything goes wrong");
            FastAreaZoneMs = Options.Bind(name, "FastAreaZoneMs", 6f,
                "FastAreaLoading: time per frame (ms) for extra terrain zones during a loading screen", false, 1f, 30f);
            FastAreaObjectMs = Options.Bind(name, "FastAreaObjectMs", 10f,
                "FastAreaLoading: time per frame (ms) for extra object creation passes during a loading screen", false, 1f, 40f);
        }
        static readonly Func<ZoneSystem, Vector3, bool> createLocalZones =
            AccessTools.MethodDelegate<Func<ZoneSystem, Vector3, bool>>(
                AccessTools.Method(typeof(ZoneSystem), "CreateLocalZones"));
        static readonly Action<ZNetScene> createDestroy =
            AccessTools.MethodDelegate<Action<ZNetScene>>(
                AccessTools.Method(typeof(ZNetScene), "CreateDestroyObjects"));
        /// <summary>
        /// These are running totals of extra zone builds and object passes, and nothing here resets
        /// them.
        /// </summary>
        internal static int fastZones, fastPasses;
        /// <summary>
        /// Both postfixes share this stopwatch; each restarts it before its loop, so one budget
        /// never eats into the other.
        /// </summary>
        static readonly Stopwatch areaSw = new Stopwatch();

        // A portal that gets a tag, or is placed without a link, asks the server to connect
        // the portals again.
        const string RpcLink = "HF_PortalLink";
        static bool linkRegistered;
        /// <summary>
        /// The start value of -1 lets the first request through the 0.2 s gate in ServerLink.
        /// </summary>
        static float linkAt = -1f;

        static void AskLink()
        {
            // Requests are sent only while FastTeleport is on; the receiving side acts only on the
            // server.
            if (!active || !FastLoad.Value || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcLink);
        }

        static void ServerLink()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || Game.instance == null) return;
            // This is a 0.2 s debounce: requests at 10.00 s and 10.15 s start one coroutine, while
            // a third at 10.25 s starts another.
            if (Time.unscaledTime - linkAt < 0.2f) return;
            linkAt = Time.unscaledTime;
            ((MonoBehaviour)Plugin.Instance).StartCoroutine(LinkSoon());
        }

        /// <summary>
        /// The coroutine connects portals twice, on the next frame and again one real-time second
        /// later; exceptions are swallowed so the second attempt still runs.
        /// </summary>
        static IEnumerator LinkSoon()
        {
            yield return null; // the portal's ZDO (tag, pair id) may land a frame later
            try { Game.instance?.ConnectPortals(); } catch { }
            yield return new WaitForSecondsRealtime(1f);
            try { Game.instance?.ConnectPortals(); } catch { }
        }
        static readonly AccessTools.FieldRef<TeleportWorld, ZNetView> twNview =
            AccessTools.FieldRefAccess<TeleportWorld, ZNetView>("m_nview");
        static readonly System.Reflection.MethodInfo pokeZone = AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone");
        /// <summary>
        /// This may be null; Preload then falls back to invoking pokeZone through reflection.
        /// </summary>
        static readonly Action<ZoneSystem, Vector2s> pokeZoneD =
            Reflect.Del<Action<ZoneSystem, Vector2s>>(pokeZone);
        /// <summary>
        /// TeleportWorld Awake fills this list, and Preload prunes destroyed entries through
        /// Unity's null check.
        /// </summary>
        static readonly List<TeleportWorld> portals = new List<TeleportWorld>();
        /// <summary>
        /// This is the earliest unscaled time for the next Preload, spacing scans 0.3 s apart.
        /// </summary>
        static float preloadNext;

        [HarmonyPatch]
        static class FastAreaPatches
        {
            [HarmonyPatch(typeof(ZoneSystem), "Update"), HarmonyPostfix]
            static void Zones(ZoneSystem __instance)
            {
                if (!Loading() || createLocalZones == null) return;
                try
                {
                    // On the server, extra zones wait until location generation has finished.
                    if (ZNet.instance.IsServer() && !__instance.LocationsGenerated) return;
                    // Zones are built around the current loading reference point, which is the
                    // destination during a trip.
                    Vector3 at = ZNet.instance.GetReferencePosition();
                    areaSw.Restart();
                    float budget = FastAreaZoneMs.Value;
                    // Each frame makes at most 64 calls and stops earlier when the budget runs
                    // out. With a 6 ms budget and calls taking 2 ms each, about three zones are
                    // built per frame.
                    for (int i = 0; i < 64 && areaSw.Elapsed.TotalMilliseconds < budget; i++)
                    {
                        if (!createLocalZones(__instance, at)) break;    // false = queue empty
                        fastZones++;
                    }
                }
                catch (Exception e) { Broken("zones", e); }
            }

            // CreateDestroyObjects builds at most 50 objects and 50 despawns per call (3 calls
            // per Update frame), and while a teleport is loading only the destination needs
            // them.
            [HarmonyPatch(typeof(ZNetScene), "Update"), HarmonyPostfix]
            static void Objects(ZNetScene __instance)
            {
                if (!Loading() || createDestroy == null) return;
                try
                {
                    // Extra object passes start only once the active area's zones are loaded.
                    if (ZoneSystem.instance == null || !ZoneSystem.instance.IsActiveAreaLoaded()) return;
                    areaSw.Restart();
                    float budget = FastAreaObjectMs.Value;
                    int previous = __instance.NrOfInstances();
                    for (int i = 0; i < 32 && areaSw.Elapsed.TotalMilliseconds < budget; i++)
                    {
                        createDestroy(__instance);
                        fastPasses++;
                        int now = __instance.NrOfInstances();
                        if (now == previous) break;                      // queue and despawn list empty
                        previous = now;
                    }
                }
                catch (Exception e) { Broken("objects", e); }
            }
        }

        static bool active;
        protected override void OnEnable() { active = true; }
        protected override void OnDisable() { active = false; }

        // A portal announces itself over one routed RPC when it gets a tag or is placed
        // without a link, so the server connects it right away; the fade before a trip is
        // cut short and the destination zone is poked while the player stands at a portal.
        [HarmonyPatch]
        static class SpeedPatches
        {
            [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix]
            static void RegRpc()
            {
                if (ZRoutedRpc.instance == null) return;
                // The sender id is ignored; ServerLink itself checks that this peer is the server.
                ZRoutedRpc.instance.Register(RpcLink, (long _) => ServerLink());
                linkRegistered = true;
            }

            [HarmonyPatch(typeof(TeleportWorld), "RPC_SetTag"), HarmonyPostfix]
            static void Tagged() { AskLink(); }

            [HarmonyPatch(typeof(TeleportWorld), "Awake"), HarmonyPostfix]
            static void Placed(TeleportWorld __instance)
            {
                // The Contains check keeps the list free of duplicates.
                if (!portals.Contains(__instance)) portals.Add(__instance);
                var nview = twNview(__instance);
                // Only the owner of a portal that has no portal connection yet asks for a link.
                if (nview != null && nview.IsValid() && nview.IsOwner()
                    && nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == ZDOID.None)
                    AskLink();
            }

            // near-instant fade for a living, awake player
            [HarmonyPatch(typeof(Hud), "GetFadeDuration"), HarmonyPostfix]
            static void Fade(Player player, ref float __result)
            {
                // A dead or sleeping player keeps the vanilla fade duration.
                if (!active || !FastLoad.Value || player == null || player.IsDead() || player.IsSleeping()) return;
                __result = 0.05f;
            }

            [HarmonyPatch(typeof(Player), "Update"), HarmonyPostfix]
            static void Tick(Player __instance)
            {
                // Only the local player's Update drives Preload; other Player instances do nothing
                // here.
                if (__instance == Player.m_localPlayer) Preload();
            }
        }

        // Find a linked portal within 10 m of the player and poke the zone of its
        // destination portal.
        static void Preload()
        {
            if (!active || !FastLoad.Value || Time.unscaledTime < preloadNext || ZoneSystem.instance == null || pokeZone == null) return;
            // The next time is set before the player checks, so even a scan that returns early
            // waits 0.3 s.
            preloadNext = Time.unscaledTime + 0.3f;
            var local = Player.m_localPlayer;
            if (local == null || local.IsTeleporting()) return;
            portals.RemoveAll(x => x == null);
            foreach (var tw in portals)
            {
                // A squared distance above 100 means the portal is more than 10 m away.
                if (tw == null || (tw.transform.position - local.transform.position).sqrMagnitude > 100f) continue;
                var z = twNview(tw)?.GetZDO();
                if (z == null) continue;
                var target = z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                if (target == ZDOID.None) continue;
                // The destination ZDO may not be known on this peer; such portals are skipped.
                var destZdo = ZDOMan.instance.GetZDO(target);
                if (destZdo == null) continue;
                try
                {
                    var zone = ZoneSystem.GetZone(destZdo.GetPosition());
                    if (pokeZoneD != null) pokeZoneD(ZoneSystem.instance, zone);
                    else pokeZone.Invoke(ZoneSystem.instance, new object[] { zone });
                }
                catch { }
                // The scan ends after the first portal with a known destination, even when the
                // poke threw, so at most one zone is poked per scan.
                return;
            }
        }

        static ModOption<bool> FastLoad;
        static ModOption<float> MinWait;
        static ModOption<string> MapCost;
        static ModOption<bool> MapTeleport;
        static ModOption<KeyCode> MapModifier;
        static ModOption<float> MapCooldown;
        static ModOption<bool> KeepPlayer;
        public override string Name { get { return "Teleport"; } }
        public override string DisplayName { get { return "Bifrost"; } }
        public override string Description { get { return "Faster portal loading (vanilla item restrictions)"; } }

        protected override void BindOptions()
        {
            FastLoad = Options.Bind(Name, "FastTeleport", true,
                "Portal trips skip vanilla's fixed waits (2 s fade-out, 8 s minimum) and end as soon as the destination area and ground are loaded");
            MinWait = Options.Bind(Name, "MinimumSeconds", 0f,
                "Extra minimum portal transition time in seconds (0 = only wait for the destination to load)", false, 0f, 8f);
            // One-time migration: an old minimum wait of about 3 s is reset to 0.
            var defaults = Options.Bind(Name, "FastTeleport1173", false, "Internal: FastTeleport defaults applied");
            // The stored flag is set to true afterwards, so the reset runs only once. A MinWait of
            // 3.0 becomes 0, while 2.5 is kept.
            if (!defaults.Value)
            {
                if (MinWait.Value >= 2.9f && MinWait.Value <= 3.1f) MinWait.Value = 0f;
                defaults.Value = true;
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

        [HarmonyPatch]
        static class Patches
        {
            /// <summary>
            /// The key holds the next allowed map teleport as Unix seconds, stored in the player's
            /// data as a string.
            /// </summary>
            const string CooldownKey = "ixrilio_mapteleport_next";

            [HarmonyPatch(typeof(Player), "UpdateTeleport"), HarmonyPrefix]
            static void Fast(Player __instance)
            {
                // Only distant teleports are sped up; short-range ones keep the vanilla timing.
                if (!FastLoad.Value || !teleporting(__instance) || !distant(__instance)) return;
                float t = timer(__instance);
                // With MinWait 0, a timer of 0.1 jumps to 2.01. The early return leaves the
                // readiness check to the next frame. With MinWait 5, the timer runs normally until
                // it reaches 5.
                if (t < 2f && MinWait.Value <= 2f) { timer(__instance) = 2.01f; return; }
                // The timer jumps past 8 only once the minimum has elapsed and the target area is
                // ready, so the trip never ends before the destination has loaded.
                if (t >= MinWait.Value && t < 8f && ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(target(__instance)))
                    timer(__instance) = 8.01f;
            }

            // ZNetScene.RemoveObjects decides which objects to unload from the current loading
            // reference point. When another mod jumps that point far away (ShipBuildMod keeps its
            // mine ship there), the loaded area follows it and the player whose character is
            // mid-trip gets unloaded: black screen forever. Keep the local player's object in the
            // near list, the rest of the cleanup is untouched.
            [HarmonyPatch(typeof(ZNetScene), "RemoveObjects"), HarmonyPrefix]
            static void KeepSelf(List<ZDO> currentNearObjects)
            {
                // The parameter name must match the patched method's parameter, so Harmony passes
                // the near-object list that the method is about to work with.
                if (!KeepPlayer.Value || currentNearObjects == null || ZNet.instance == null) return;
                var local = Player.m_localPlayer;
                if (local == null) return;
                var nview = charNview(local);
                var zdo = nview != null ? nview.GetZDO() : null;
                if (zdo == null) return;
                var loadPoint = ZNet.instance.GetReferencePosition();
                // If the character is already inside the active area around the loading point, the
                // list is left as it is.
                if (ZNetScene.InActiveArea(zdo.GetPosition(), loadPoint)) return;
                currentNearObjects.Add(zdo);
                // The log is throttled to once per 5 s, because this prefix can match on many
                // frames in a row.
                if (Time.unscaledTime - keepLogAt > 5f)
                {
                    keepLogAt = Time.unscaledTime;
                    Plugin.Log.LogWarning($"[Bifrost] kept your character loaded: the loading centre jumped to {loadPoint:F0} while you are at {zdo.GetPosition():F0} (teleport by another mod)");
                }
            }

            static readonly System.Reflection.MethodInfo screenToWorld =
                AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
            static readonly System.Reflection.MethodInfo isExplored =
                AccessTools.Method(typeof(Minimap), "IsExplored");

            // Map travel: hold the modifier and click an explored spot on the map, pay a fixed
            // cost, then wait out the cooldown.
            [HarmonyPatch(typeof(Minimap), "OnMapLeftClick"), HarmonyPrefix]
            static bool MapClick(Minimap __instance)
            {
                // Returning true lets the vanilla click handler run whenever map travel is off,
                // has no modifier set, or the modifier is not held.
                if (!MapTeleport.Value || MapModifier.Value == KeyCode.None || !ZInput.GetKey(MapModifier.Value)) return true;
                var player = Player.m_localPlayer;
                if (player == null) return true;
                var point = (Vector3)screenToWorld.Invoke(__instance, new object[] { ZInput.pointerPosition });
                if (!(bool)isExplored.Invoke(__instance, new object[] { point }))
                {
                    Util.Msg("You can only travel to explored land", true);
                    return false;
                }
                // A missing or unparsable value leaves next at 0, which means no cooldown.
                long.TryParse(Util.PlayerData(player, CooldownKey, "0"), out long next);
                long now = Util.UnixNow;
                if (now < next)
                {
                    // The wait is shown as whole minutes plus one: 90 s left shows 2 min, and 30 s
                    // shows 1 min.
                    Util.Msg($"Map travel ready in {(next - now) / 60 + 1} min", true);
                    return false;
                }
                if (!player.IsTeleportable())
                {
                    // This is a localization token, which Util.Msg is left to resolve.
                    Util.Msg("$msg_noteleport", true);        // vanilla rule: bosses, overweight
                    return false;
                }
                var cost = Util.ParseCost(MapCost.Value);
                if (!Util.CanPay(player, cost))
                {
                    Util.Msg("Map travel costs " + Util.CostText(cost), true);
                    return false;
                }
                // The player lands 2 m above the clicked point. The cost and cooldown are applied
                // only after TeleportTo returns true.
                if (!player.TeleportTo(point + Vector3.up * 2f, player.transform.rotation, true)) return false;
                Util.Pay(player, cost);
                // The cooldown is stored as now plus minutes × 60, so the default 20 minutes adds
                // 1200 s.
                Util.SetPlayerData(player, CooldownKey, (now + (long)(MapCooldown.Value * 60f)).ToString());
                // Switching to the small map closes the large map after travel.
                __instance.SetMapMode(Minimap.MapMode.Small);
                return false;
            }
        }

        /// <summary>
        /// These are private Player teleport fields, read and written by the Fast prefix.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, bool> teleporting = AccessTools.FieldRefAccess<Player, bool>("m_teleporting");
        static readonly AccessTools.FieldRef<Player, bool> distant = AccessTools.FieldRefAccess<Player, bool>("m_distantTeleport");
        static readonly AccessTools.FieldRef<Player, float> timer = AccessTools.FieldRefAccess<Player, float>("m_teleportTimer");
        static readonly AccessTools.FieldRef<Player, Vector3> target = AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");
        static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> items = AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");
    }
}
