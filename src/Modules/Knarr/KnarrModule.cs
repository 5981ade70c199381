/*
 * Connects the Knarr ship to the mod's module system. BindOptions binds every setting and installs
 * the keep and restore hooks. OnEnable checks for the older prototype plugin, creates a persistent
 * driver object and adds the piece to the Hammer; OnDisable takes those runtime parts down again.
 * Most behaviour lives in nested Harmony patch classes on ships, the helm, camera, lighting, beds,
 * building and hover, each first checking Blocked, its option or a Knarr component so other ships
 * run unchanged. The deck-building patches also pass the Knarr found by PieceRayTest on to the
 * snap, ghost and placement patches of the following frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Ixrilio.Core;
using Ixrilio.UI;
using HarmonyLib;
using UnityEngine;

using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Ixrilio.Modules.Knarr
{
    /// <summary>
    /// The Hearth-Knarr: build it with the Hammer at a Workbench. Off: it can't be built, and Knarrs already in your world are skipped, not deleted, from the next world load (they stay until then) and come back the next time the world loads with this on. Back up your world before turning it off.
    /// </summary>
    public class KnarrModule : Module
    {
        // Set in OnEnable: true while HF_KnarrProto is installed alongside (the module is then inert).
        internal static bool Blocked;

        /// <summary>
        /// The one persistent object that carries KnarrDriver. It is static so repeated OnEnable
        /// calls reuse it, and OnDisable sets it back to null so the next enable creates a fresh
        /// one.
        /// </summary>
        private static GameObject driver;

        /// <summary>
        /// Lets other Knarr code drop the helm hover-text cache that AnchorPatches keeps privately,
        /// so the next hover rebuilds its text.
        /// </summary>
        internal static void ClearHover() => AnchorPatches.ClearHoverCache();

        public override string Name => "Knarr";
        public override string DisplayName => "Hearth-Knarr";
        public override string Description => "The Hearth-Knarr: build it with the Hammer at a Workbench. "
            + "Off: it can't be built, and Knarrs already in your world are skipped, not deleted, from "
            + "the next world load (they stay until then) and come back the next time the world loads "
            + "with this on. Back up your world before turning it off.";

        // ---- Lifecycle ------------------------------------------------------------------------

        protected override void BindOptions()
        {
            // Assigned before any option is bound, so the migration, the retired-sail logging and
            // the prototype import further down can already write to the module log.
            K.Log = Log;
            // Section names for the config file; each option below is filed under one of these
            // five groups.
            const string Kn = "Knarr";
            const string An = "KnarrAnchor";
            const string Hd = "KnarrHold";
            const string Lk = "KnarrLook";
            const string Cx = "KnarrCalibration";

            // Each Bind returns a config entry that the rest of the module reads; AnchorGrip,
            // HoldWarmth and Scale also pass a min and max to Bind.
            K.SpeedFactor = Options.Bind(Kn, "SpeedFactor", 1.3f,
                "Top speed compared with the Longship, in every sail setting and when rowing. "
                + "1.3 = 30 % faster.");
            K.SameTurningCircle = Options.Bind(Kn, "SameTurningCircle", true,
                "On: turns in the same circle as the Longship. Off: turns at the Longship's rate, so wider at speed.");
            K.Health = Options.Bind(Kn, "Health", 3000,
                "Hull health. Drakkar 3000, Longship 1000.");
            K.AshlandsReady = Options.Bind(Kn, "AshlandsReady", false,
                "On: every Knarr is immune to the Ashlands' boiling water without an upgrade (easier than intended). "
                + "Off (default): only a Knarr whose hull got the Ashlands upgrade (crouch + Use at the helm "
                + "near a Black forge) is immune.");
            // One-time migration: an old AshlandsReady=true is reset so the upgrade is the only way.
            DefaultMigration.Apply(K.AshlandsReady, true, "b30r7 Ashlands upgrade is the only way",
                "AshUp30r7");
            // The cost is kept as plain text of comma-separated "Prefab:amount" pairs; turning it
            // into items is left to the Ashlands upgrade code.
            K.AshUpCost = Options.Bind(Kn, "AshlandsUpgradeCost",
                "CeramicPlate:20, Tar:20, YggdrasilWood:20, IronNails:50",
                "Cost of a Knarr's Ashlands hull upgrade (Prefab:amount, ...; built near a Black forge, "
                + "not refundable). Default = LongshipUpgrades' Ashlands hull.");
            K.CustomHull = Options.Bind(Kn, "CustomHull", true,
                "Use the Knarr's own hull model (built into Ixrilio). Off, or if the model can't be "
                + "loaded: the cloned-Drakkar look. Applies on the next world load.");

            K.AnchorEnabled = Options.Bind(An, "Anchor", true,
                "Shift+E at the helm drops or raises the anchor. Dropped: the ship holds still (waves "
                + "still rock it), the sail furls and steering input is ignored.");
            K.AnchorKey = Options.Bind(An, "AnchorHotkey", KeyCode.None,
                "Optional key to drop or raise the anchor while you steer. None by default.", exposed: false);
            K.AnchorGrip = Options.Bind(An, "AnchorGrip", 0.8f,
                "How quickly a dropped anchor stops drift and turning. 0.8 ≈ settled in about 1.3 s.",
                min: 0.1f, max: 5f);
            K.SleepGate = Options.Bind(An, "SleepNeedsAnchor", true,
                "Beds aboard a Knarr only work while its anchor is down (\"Drop the anchor to sleep\").");
            K.ShowAnchorStatus = Options.Bind(An, "ShowAnchorStatus", true,
                "Gilded anchor badge next to the ship controls while you steer (dropped, raised, settling). "
                + "Display only; never affects the anchor.", exposed: false);

            K.HearthComfort = Options.Bind(Hd, "HearthComfort", 5,
                "Comfort from the always-lit hearth in the hold (its own comfort group, stacks with other fires).");
            K.BoardingLadders = Options.Bind(Hd, "BoardingLadders", true,
                "Boarding ladders on both sides: swim up and press Use to climb on deck.");
            K.DeckSnapGrid = Options.Bind(Hd, "DeckSnapGrid", true,
                "Deck snap grid: vanilla 2 x 2 floor snap points on the Knarr's flat decks and hold "
                + "floor (kept clear of the mast, hearth, chest, helm and stair). Applies on the next world load.");
            K.NativeDeckBuild = Options.Bind(Hd, "NativeDeckBuild", true,
                "Build on the Knarr with the Hammer: pieces place and snap on the deck and the hold floor, "
                + "sail with the ship and stay after a relog (the mast never blocks the aim; the stair is kept "
                + "clear). Pieces on the ship get full support and add no weight. Stands down when "
                + "BuildOnShip is installed.");
            K.HideDrakkarLadders = Options.Bind(Hd, "HideDrakkarLadders", true,
                "Removes the base Drakkar's own (too short) ladders. Only for the fallback look "
                + "(cloned Drakkar); ignored while the custom Knarr hull is in use. Applies on the next world load.");
            K.SimpleHoldMask = Options.Bind(Hd, "SimpleHoldWaterMask", false,
                "Fallback if sea water shows inside the hold at a wall: replaces the hold water mask with a "
                + "simple one built from the hull walls (same height, so the windows look the same). Looks only. "
                + "Applies after restarting the game.", exposed: false);
            K.HoldWarmth = Options.Bind(Hd, "HoldWarmth", 0.6f,
                "Warm lamplight fill inside the hold (the cold night sky light is pulled towards the "
                + "lantern colour while you are below deck). 0 = the game's own light. Looks only: "
                + "stealth/light level and the distant vista use the game's own light; near things seen "
                + "through the windows are warmed a little too. No frame cost.",
                min: 0f, max: 1f, exposed: false);

            K.AshwoodHull = Options.Bind(Lk, "AshwoodHull", true,
                "Ashwood-colored hull planks. Only for the fallback look (cloned Drakkar); ignored while "
                + "the custom Knarr hull is in use. Applies on the next world load.", exposed: false);
            K.StaticSail = Options.Bind(Lk, "StaticSail", false,
                "Use a still, baked sail instead of the moving cloth. Turn on if the big sail looks wrong. "
                + "Half and Full sail still work.", exposed: false);
            // Retired in b30r6 (the sail now scales with the ship); kept bound so existing configs still load.
            K.SailWidth = Options.Bind(Lk, "SailWidthMeters", 16.6f,
                "Internal: retired in b30r6 (the sail now scales with the ship). Kept so saved configs load; not used.",
                exposed: false);
            K.SailHeight = Options.Bind(Lk, "SailHeightMeters", 13f,
                "Internal: retired in b30r6 (the sail now scales with the ship). Kept so saved configs load; not used.",
                exposed: false);
            K.SailScale = Options.Bind(Lk, "SailScale", 1.2f,
                "Internal: retired in b30r6 (the sail now scales with the ship). Kept so saved configs load; not used.",
                exposed: false);
            // Called right after the three retired sail entries are bound, so their loaded values
            // already exist when it runs.
            K.LogRetiredSail();

            K.DumpPrefabs = Options.Bind(Cx, "DumpPrefabs", false,
                "Writes the Karve, Longship and Drakkar prefab details (tris, LODs, materials, colliders, cloth, rigidbody) to the log once, for troubleshooting.",
                exposed: false);

            // Of the calibration values only Scale is given a range here (1 to 1.5); the four
            // fitting values below use −1 as their automatic setting instead.
            K.Scale = Options.Bind(Cx, "Scale", 1.2f, "Overall ship size (1.2 ≈ 36 m). "
                + "Only for the fallback look (cloned Drakkar); ignored while the custom "
                + "Knarr hull is in use. Applies on the next world load.",
                min: 1f, max: 1.5f);
            K.HeadroomMeters = Options.Bind(Cx, "HoldHeadroom", 4.7f,
                "Clear height in the hold, in meters. Only for the fallback look (cloned Drakkar); "
                + "ignored while the custom Knarr hull is in use. Applies on the next world load.");
            K.BulwarkMeters = Options.Bind(Cx, "BulwarkHeight", 1.4f,
                "Rail height above the deck, in meters. Only for the fallback look (cloned Drakkar); "
                + "ignored while the custom Knarr hull is in use. Applies on the next world load.");
            K.CalDeckY = Options.Bind(Cx, "DrakkarDeckY", -1f,
                "Fitting value for the cloned hull. −1 = automatic. Only for the fallback look "
                + "(cloned Drakkar); ignored while the custom Knarr hull is in use. "
                + "Applies on the next world load.");
            K.CalGunwaleY = Options.Bind(Cx, "DrakkarGunwaleY", -1f,
                "Fitting value for the cloned hull. −1 = automatic. Only for the fallback look "
                + "(cloned Drakkar); ignored while the custom Knarr hull is in use. "
                + "Applies on the next world load.");
            K.CalHalfBeam = Options.Bind(Cx, "DrakkarHalfBeam", -1f,
                "Fitting value for the cloned hull. −1 = automatic. Only for the fallback look "
                + "(cloned Drakkar); ignored while the custom Knarr hull is in use. "
                + "Applies on the next world load.");
            K.CalHalfLength = Options.Bind(Cx, "DrakkarHalfLength", -1f,
                "Fitting value for the cloned hull. −1 = automatic. Only for the fallback look "
                + "(cloned Drakkar); ignored while the custom Knarr hull is in use. "
                + "Applies on the next world load.");

            // Switching CustomHull on during play starts loading the hull model at once; switching
            // it off does nothing here, since the option only applies on the next world load.
            K.CustomHull.Changed += on => { if (on) KnarrModel.Prewarm(); };

            // Runs after every option is bound, so imported values can land on the entries that
            // now exist.
            ProtoConfig.ImportOnce(Log);

            // Restore/placeholder-rebuild only run when the module is Active and HF_KnarrProto is not installed.
            KnarrKeep.ModuleActive = () => Active && !Blocked;
            // ModuleActive is a delegate, so KnarrKeep re-reads Active and Blocked each time it
            // asks instead of keeping their values from bind time; it is assigned before Install
            // so no hook can find it unset.
            KnarrKeep.Install();
        }

        /// <summary>
        /// Chainloader.PluginInfos is keyed by plugin GUID. The prototype check comes first, so
        /// while that plugin is loaded this method returns before creating the driver, registering
        /// strings, building the prefab or touching the Hammer.
        /// </summary>
        protected override void OnEnable()
        {
            // HF_KnarrProto installed: Ixrilio's Knarr stays off.
            Blocked = Chainloader.PluginInfos.ContainsKey(K.ProtoGuid);
            if (Blocked)
            {
                Log.LogWarning("[Knarr] The old HF_KnarrProto mod is installed alongside Ixrilio. "
                    + "The Knarr is now part of Ixrilio: remove HF_KnarrProto from your profile. "
                    + "Ixrilio's Knarr stays off until you do (your existing Knarrs are kept by "
                    + "HF_KnarrProto meanwhile).");
                return;
            }
            // The null check keeps a single driver across repeated enables, and DontDestroyOnLoad
            // keeps it alive through scene changes so the hotkey and hold-fill polling go on after
            // a world load.
            if (driver == null)
            {
                driver = new GameObject("HF_KnarrDriver");
                Object.DontDestroyOnLoad(driver);
                driver.AddComponent<KnarrDriver>();
            }
            // Registers the strings for a language that is already set up; LocPatches registers
            // them again whenever the game sets up a language later.
            KnarrLoc.Register(Util.LocOrNull);
            if (K.CustomHull.Value) KnarrModel.Prewarm();
            KnarrAnchorChip.HookOptions();
            KnarrHoldFill.Hook();
            // When the module is switched on mid-game the scene already exists, so the prefab is
            // built here; otherwise BuildPatches builds it when ZNetScene wakes.
            if (ZNetScene.instance != null) TryBuild(ZNetScene.instance);
            // Also called from the ObjectDB Awake patch, so the piece reaches the Hammer whether
            // the item database is already loaded or loads later.
            Builder.AddToHammer();
        }

        /// <summary>
        /// Undoes the runtime parts that OnEnable created: the driver, the hold-fill hook, the
        /// anchor chips and the Hammer entry. The option bindings and the KnarrKeep install from
        /// BindOptions are left as they are.
        /// </summary>
        protected override void OnDisable()
        {
            if (driver != null)
            {
                Object.Destroy(driver);
                driver = null;
            }
            KnarrHoldFill.Unhook("Knarr module off");
            KnarrAnchorChip.DestroyAll();
            Builder.RemoveFromHammer();
        }

        /// <summary>
        /// Shared by OnEnable and the ZNetScene Awake patch. A failing build is logged and
        /// swallowed, so the session goes on without a Knarr prefab, and EnsurePlaceholder still
        /// runs in either case.
        /// </summary>
        private static void TryBuild(ZNetScene zns)
        {
            if (Blocked) return;
            try { Builder.Build(zns); }
            catch (Exception e) { K.Log.LogError("[Knarr] build failed (no Knarr this session): " + e); }
            KnarrKeep.EnsurePlaceholder(zns);
        }

        // Lives on HF_KnarrDriver, created in OnEnable.
        private class KnarrDriver : MonoBehaviour
        {
            /// <summary>
            /// Polls the anchor hotkey and the hold fill every frame. Any exception turns this
            /// component off, so polling stays stopped until the module is switched off and on,
            /// which destroys this driver and creates a new one.
            /// </summary>
            private void Update() { try { KnarrModule.AnchorPatches.HotkeyTick(); KnarrHoldFill.Watch(); } catch (Exception e) { K.Log.LogWarning("[Knarr] " + e.Message); enabled = false; } }
        }

        // ---- Anchor ---------------------------------------------------------------------------

        [HarmonyPatch]
        private static class AnchorPatches
        {
            /// <summary>
            /// Per-ship cache of the anchor and net view, so the physics patches that run every
            /// fixed step avoid two GetComponent calls each time.
            /// </summary>
            private sealed class Parts
            {
                public KnarrAnchor anchor;
                public ZNetView nview;
            }
            /// <summary>
            /// ConditionalWeakTable holds each Ship key without keeping it alive, so an entry goes
            /// away once its ship is collected.
            /// </summary>
            private static readonly ConditionalWeakTable<Ship, Parts> s_parts = new ConditionalWeakTable<Ship, Parts>();
            // One-entry hover-text cache; the key includes the locale version so a language
            // switch is never served from the cache.
            private static string hvIn, hvOut;
            /// <summary>
            /// -1 marks the cache as empty. ClearHoverCache resets it to -1 and nulls hvIn and
            /// hvOut, so the next hover always builds its text again.
            /// </summary>
            private static int hvKey = -1;
            internal static void ClearHoverCache() { hvIn = null; hvOut = null; hvKey = -1; }
            /// <summary>
            /// Localized "too far" prompt, cached together with the locale version it was built
            /// for, so it is fetched again only after a language change.
            /// </summary>
            private static string tooFar;
            private static int tooFarVer = -1;

            /// <summary>
            /// A cached entry is returned when its anchor is plain null (the ship never had a
            /// KnarrAnchor) or is still a live Unity object. A destroyed anchor compares equal to
            /// null in Unity while the C# reference is set, so that stale entry is rebuilt from
            /// fresh GetComponent calls.
            /// </summary>
            private static Parts PartsOf(Ship s)
            {
                if (s_parts.TryGetValue(s, out Parts p) && (ReferenceEquals(p.anchor, null) || p.anchor))
                    return p;
                // The old entry has to be removed first, because ConditionalWeakTable.Add throws
                // when the key is already present.
                if (p != null) s_parts.Remove(s);
                p = new Parts { anchor = s.GetComponent<KnarrAnchor>(), nview = s.GetComponent<ZNetView>() };
                s_parts.Add(s, p);
                return p;
            }

            /// <summary>
            /// Ships are looked up through the cache. Any other component is looked up directly,
            /// and a null or destroyed component gives null.
            /// </summary>
            private static KnarrAnchor Anchor(Component c)
            {
                if (!c) return null;
                if (c is Ship s) return PartsOf(s).anchor;
                return c.GetComponent<KnarrAnchor>();
            }

            /// <summary>
            /// Reads the dropped flag straight from the ship's ZDO instead of going through
            /// KnarrAnchor. It is false when the view is missing or invalid, or when the key was
            /// never set.
            /// </summary>
            private static bool DroppedFast(Parts p)
                => p.nview != null && p.nview.IsValid() && p.nview.GetZDO().GetBool(KnarrAnchor.s_anchorKey, false);

            /// <summary>
            /// Skips the engine's forward RPC only when the anchor feature is on, the ship has a
            /// KnarrAnchor and its anchor is down; every other ship or state keeps the vanilla sail
            /// change. The backward patch below uses the same test.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Ship), "RPC_Forward")]
            private static bool NoForward(Ship __instance)
                => !K.AnchorEnabled.Value || !Anchor(__instance) || !KnarrAnchor.IsDropped(__instance);

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Ship), "RPC_Backward")]
            private static bool NoBackward(Ship __instance)
                => !K.AnchorEnabled.Value || !Anchor(__instance) || !KnarrAnchor.IsDropped(__instance);

            // Pin the ship to Stop while the anchor is dropped (owner only).
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
            private static void PreFixed(Ship __instance)
            {
                // Runs before the engine's movement for this step, so that step already sees Stop.
                // Only the owner changes the speed, and only when it differs, so a ship that has
                // already stopped gets no repeated write.
                if (!K.AnchorEnabled.Value) return;
                Parts p = PartsOf(__instance);
                if (p.anchor == null) return;
                ZNetView nv = p.nview;
                if (nv != null && nv.IsValid() && nv.IsOwner() && DroppedFast(p)
                    && KnarrAnchor.GetSpeed(__instance) != Ship.Speed.Stop)
                    KnarrAnchor.SetSpeed(__instance, Ship.Speed.Stop);
            }

            // After the engine's movement for the step: a dropped anchor bleeds off drift and spin (owner only).
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
            private static void PostFixed(Ship __instance, float fixedDeltaTime)
            {
                // Uses the same owner and dropped checks as PreFixed, but after the engine's step,
                // so HoldStill works on the velocity that step just produced and is scaled by
                // fixedDeltaTime.
                if (!K.AnchorEnabled.Value) return;
                Parts p = PartsOf(__instance);
                KnarrAnchor a = p.anchor;
                if (a == null) return;
                ZNetView nv = p.nview;
                if (nv != null && nv.IsValid() && nv.IsOwner() && DroppedFast(p))
                    a.HoldStill(fixedDeltaTime);
            }

            // Alt-use at the helm drops or raises the anchor. Only a player standing on this ship
            // may toggle it; a repeat press does nothing.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.Interact))]
            private static bool HelmInteract(ShipControlls __instance, Humanoid character, bool repeat, bool alt)
            {
                // Plain use, held repeats and a switched-off anchor fall through to the vanilla
                // helm; non-alt presses are left to the Ashlands prefix below.
                if (!alt || repeat || !K.AnchorEnabled.Value) return true;
                Ship s = __instance.GetComponentInParent<Ship>();
                KnarrAnchor a = Anchor(s);
                if (a == null) return true;
                // Returning false here swallows the alt-use without toggling anything, so a
                // non-player or a player standing elsewhere cannot reach the vanilla alt action
                // either.
                if (!(character is Player p) || p.GetStandingOnShip() != s) return false;
                // Requests the opposite of the current state, so one press drops a raised anchor
                // and the next press raises it.
                a.Request(!KnarrAnchor.IsDropped(s));
                return false;
            }

            // The helm prompt gains the anchor line.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.GetHoverText))]
            private static void HelmHover(ShipControlls __instance, ref string __result)
            {
                // AshUpPatches' hover postfix has Low priority, so it runs after this one and
                // appends its line to the text built here.
                if (!K.AnchorEnabled.Value) return;
                Ship s = __instance.GetComponentInParent<Ship>();
                if (Anchor(s) == null) return;
                // Out of reach: the plain "too far" prompt is left as it is.
                if (KnarrLoc.Version != tooFarVer || tooFar == null)
                {
                    // Rebuilt when the locale version changes or when nothing has been cached yet.
                    tooFarVer = KnarrLoc.Version;
                    tooFar = Util.Loc("$piece_toofar");
                }
                // The Length check matters because Contains with an empty string is always true,
                // so an empty translation would otherwise hide the anchor line on every prompt.
                if (__result != null && tooFar.Length > 0 && __result.Contains(tooFar)) return;
                bool dropped = KnarrAnchor.IsDropped(s);
                // With a gamepad active in the non-classic control mode, the prompt shows the
                // gamepad key names; otherwise it shows the alt-place binding.
                bool pad = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive();
                bool gold = Gilded.Pref;
                bool asleep = dropped && K.SleepGate.Value;
                // The four flags fill the low four bits and the locale version sits above them.
                // Example: dropped, keyboard, gilded, sleep gate on and version 3 give 1|0|4|8 =
                // 13, plus 3<<4 = 48, so the key is 61.
                int key = (dropped ? 1 : 0) | (pad ? 2 : 0) | (gold ? 4 : 0) | (asleep ? 8 : 0)
                    | (KnarrLoc.Version << 4);
                // A cache hit needs both the same key and the same incoming prompt (ordinal
                // compare), because the vanilla prompt can change while the flags stay the same.
                if (key == hvKey && string.Equals(__result, hvIn, StringComparison.Ordinal)) { __result = hvOut; return; }
                hvKey = key;
                hvIn = __result;
                // The $-tokens in this line are left unresolved for now and are localized together
                // with the rest in one Util.Loc call on the finished text.
                string k = "\n[<color=yellow><b>" + (pad ? "$KEY_AltKeys + $KEY_Use" : "$KEY_AltPlace + $KEY_Use") + "</b></color>] "
                    + (dropped ? "$hf_knarr_anchor_raise" : "$hf_knarr_anchor_drop");
                string text;
                // The gilded layout adds a title line and a status footer; the plain layout keeps
                // the vanilla text and adds only the anchored line when the anchor is down.
                if (gold)
                {
                    text = "<size=85%><color=#F5CC73>$hf_knarr</color><color=#947338>  ·  $hf_knarr_helm</color></size>\n"
                        + __result + k + (dropped
                            ? "\n<size=85%><color=#F5CC73>$hf_knarr_anchored</color>"
                              + (asleep ? "<color=#999180>  ·  $hf_knarr_sleep_ok</color>" : "")
                              + "</size>"
                            : "\n<size=85%><color=#999180>$hf_knarr_underway</color></size>");
                }
                else
                    text = __result + k + (dropped ? "\n<color=#F5CC73>$hf_knarr_anchored</color>" : "");
                // The localized result is cached as hvOut, so a later hit returns it without
                // localizing again.
                hvOut = Util.Loc(text);
                __result = hvOut;
            }

            // Optional configured key (default none) toggles the anchor of the ship being steered.
            internal static void HotkeyTick()
            {
                // Called from KnarrDriver.Update. KeyCode.None, the default, turns the hotkey off
                // completely.
                if (!K.AnchorEnabled.Value || K.AnchorKey.Value == KeyCode.None) return;
                Player p = Player.m_localPlayer;
                if (p == null || !Input.GetKeyDown(K.AnchorKey.Value)) return;
                // Skipped while chat has focus, so typing the key in a message does not toggle the
                // anchor.
                if (Chat.instance != null && Chat.instance.HasFocus()) return;
                Ship s = p.GetControlledShip();
                KnarrAnchor a = Anchor(s);
                // Anchor(null) returns null, so not steering anything, or steering a ship without
                // KnarrAnchor, ends here.
                if (a == null) return;
                a.Request(!KnarrAnchor.IsDropped(s));
            }
        }

        // ---- Ashlands upgrade (crouch + Use at the helm near a Black forge) -----------------

        [HarmonyPatch]
        private static class AshUpPatches
        {
            // Hover-line cache, refreshed every 0.5 s or on a change of ship, prompt or language.
            private static Ship hShip;
            /// <summary>
            /// hIn holds the last prompt string it saw. It is compared by reference, so the anchor
            /// postfix's cached hvOut, which is the same object on every hit, counts as unchanged.
            /// </summary>
            private static string hIn, hOut;
            private static float hNext;

            /// <summary>
            /// Only ships that carry KnarrTag are registered with the upgrade code, and only while
            /// the module is not blocked.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Ship), "Awake")]
            private static void ShipAwake(Ship __instance)
            {
                if (Blocked || __instance == null) return;
                if (__instance.GetComponent<KnarrTag>() == null) return;
                KnarrAshUp.Register(__instance.GetComponent<ZNetView>());
            }

            /// <summary>
            /// m_ashlandsReady is worked out again on every damage check from the option and the
            /// ship's upgrade state, so an option change or a finished upgrade counts at the next
            /// check. Vanilla damage then runs when the ship is ready, when ash damage effects are
            /// set, or when the Ashlands ocean gradient at the hull counts as boiling sea;
            /// otherwise the vanilla step is skipped.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Ship), "TakeAshlandsDamage")]
            private static bool AshDamage(Ship __instance)
            {
                if (Blocked || __instance.GetComponent<KnarrTag>() == null) return true;
                __instance.m_ashlandsReady = KnarrAshUp.Immune(K.AshlandsReady.Value, KnarrAshUp.Upgraded(__instance));
                return __instance.m_ashlandsReady
                    || __instance.m_ashdamageEffects != null
                    || KnarrAshUp.InBoilingSea(WorldGenerator.GetAshlandsOceanGradient(__instance.transform.position));
            }

            /// <summary>
            /// High priority puts this ahead of the anchor prefix. It handles only crouched,
            /// non-alt, non-repeat presses by a player at a tagged ship, and leaves the helm alone
            /// when TryBuild returns false.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.Interact))]
            [HarmonyPriority(Priority.High)]
            private static bool HelmInteract(ShipControlls __instance, Humanoid character, bool repeat, bool alt,
                ref bool __result)
            {
                // Alt presses belong to the anchor prefix and non-alt ones to this one, so the two
                // Interact prefixes never both act on the same press.
                if (Blocked || repeat || alt) return true;
                if (!(character is Player player) || !player.IsCrouching()) return true;
                Ship s = __instance.GetComponentInParent<Ship>();
                if (s == null || s.GetComponent<KnarrTag>() == null) return true;
                if (!KnarrAshUp.TryBuild(s, player)) return true;
                __result = true;              // consumed: the helm's own use does not run
                return false;
            }

            /// <summary>
            /// Low priority runs this after the anchor hover postfix, so the Ashlands line comes
            /// last in the prompt.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.GetHoverText))]
            [HarmonyPriority(Priority.Low)]
            private static void HelmHover(ShipControlls __instance, ref string __result)
            {
                if (Blocked) return;
                Ship s = __instance.GetComponentInParent<Ship>();
                if (s == null || s.GetComponent<KnarrTag>() == null) return;
                // The line is rebuilt on a new ship, a new prompt string, a language change, or
                // once half a second has passed, so whatever HoverLine reads shows up within that
                // time. Example: built at Time.time 10.2, it is reused until 10.7.
                if (!ReferenceEquals(s, hShip) || !ReferenceEquals(__result, hIn) || Time.time >= hNext
                    || hVer != KnarrLoc.Version)
                {
                    hShip = s;
                    hIn = __result;
                    hNext = Time.time + 0.5f;
                    hVer = KnarrLoc.Version;
                    string line = KnarrAshUp.HoverLine(s, Player.m_localPlayer);
                    // A null line leaves the prompt as it is; otherwise the localized line is
                    // appended after it.
                    hOut = line != null ? __result + Util.Loc(line) : __result;
                }
                __result = hOut;
            }

            /// <summary>
            /// An ordinary static field even though it is declared after the methods; starting at
            /// -1 makes the first hover always rebuild.
            /// </summary>
            private static int hVer = -1;
        }

        // ---- Hold light fill ------------------------------------------------------------------
        [HarmonyPatch]
        private static class HoldFillPatches
        {
            /// <summary>
            /// The Camera found on the last GameCamera seen; camFor is the GameCamera it was read
            /// from.
            /// </summary>
            private static Camera cam;
            private static GameCamera camFor;

            /// <summary>
            /// Each hold-fill call is wrapped, so an exception is handed to Diag.Quiet and does not
            /// escape into the game's environment update.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(EnvMan), "SetEnv")]
            private static void AfterSetEnv()
            {
                try { KnarrHoldFill.AfterEnv(); }
                catch (Exception e) { Diag.Quiet("KnarrHoldFill.AfterEnv", e); }
            }

            // The GetComponent runs once per camera object.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
            private static void AfterCamera(GameCamera __instance)
            {
                try
                {
                    // GetComponent runs again only when the GameCamera instance changes or the
                    // cached Camera has gone.
                    if (cam == null || !ReferenceEquals(camFor, __instance))
                    {
                        camFor = __instance;
                        cam = __instance != null ? __instance.GetComponent<Camera>() : null;
                    }
                    KnarrHoldFill.Tick(cam);
                }
                catch (Exception e) { Diag.Quiet("KnarrHoldFill.Tick", e); }
            }

            /// <summary>
            /// FixLightLevel adjusts the stealth light level in place after the game has computed
            /// it.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(StealthSystem), nameof(StealthSystem.GetLightLevel))]
            private static void AfterLightLevel(ref float __result)
            {
                try { KnarrHoldFill.FixLightLevel(ref __result); }
                catch (Exception e) { Diag.Quiet("KnarrHoldFill.LightLevel", e); }
            }

        }

        // ---- Hold shell: water mask and lanterns ---------------------------------------------
        [HarmonyPatch]
        private static class HoldShellPatches
        {
            /// <summary>
            /// Each flag lets its warning print once per session, since the camera postfix runs
            /// every frame and would otherwise flood the log.
            /// </summary>
            private static bool s_warnShell, s_warnLights;

            [HarmonyPostfix]
            [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
            private static void CameraLate(Camera ___m_camera)
            {
                // Shell and lanterns sit in separate try blocks, so a failure in one still lets
                // the other tick.
                try { KnarrHoldShell.Tick(___m_camera); }
                catch (Exception e) { if (!s_warnShell) { s_warnShell = true; K.Log.LogWarning("[Knarr] hold shell: " + e); } }
                try { KnarrHoldLights.Tick(___m_camera); }
                catch (Exception e) { if (!s_warnLights) { s_warnLights = true; K.Log.LogWarning("[Knarr] hold lanterns: " + e); } }
            }

            /// <summary>
            /// Every water volume that starts is passed to the hold shell, which decides what to do
            /// with it.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(WaterVolume), "Start")]
            private static void WaterVolumeStart(WaterVolume __instance)
            {
                try { KnarrHoldShell.OnWaterVolumeStart(__instance); }
                catch (Exception e) { K.Log.LogWarning("[Knarr] hold shell water: " + e.Message); }
            }
        }

        // ---- Hold torches: players entering/leaving the ship, torch equips, fireplaces -------
        [HarmonyPatch]
        private static class HoldTorchPatches
        {
            /// <summary>
            /// Time of the last exit warning. Starting at -100 lets the first qualifying exit pass
            /// the 10 s throttle at once.
            /// </summary>
            private static float s_exitWarn = -100f;

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Ship), "OnTriggerEnter")]
            private static void ShipEnter(Ship __instance, Collider collider)
            {
                // A LiveCount of zero means there is no hold, so trigger events are ignored before
                // any component lookup.
                if (KnarrHoldVolume.LiveCount == 0 || collider == null) return;
                try
                {
                    Player p = collider.GetComponent<Player>();
                    if (p != null) KnarrTorch.Enter(__instance, p);
                }
                catch (Exception e) { K.Log.LogWarning("[Knarr] hold torch enter: " + e.Message); }
            }

            // Logs (at most every 10 s) when the exit fires while the local player is still
            // inside the onboard box.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Ship), "OnTriggerExit")]
            private static void ShipExit(Ship __instance, Collider collider)
            {
                if (collider == null) return;
                try
                {
                    Player p = collider.GetComponent<Player>();
                    if (p == null) return;
                    KnarrTorch.Exit(__instance, p);
                    // The inside check runs only for the local player, only while a hold exists,
                    // and only when more than 10 s have passed since the last warning.
                    if (ReferenceEquals(p, Player.m_localPlayer) && KnarrHoldVolume.LiveCount > 0
                        && Time.time - s_exitWarn > 10f)
                    {
                        // Finds the ship's onboard trigger box by its object name among all child
                        // box colliders.
                        var cols = __instance.GetComponentsInChildren<BoxCollider>();
                        for (int i = 0; i < cols.Length; i++)
                        {
                            BoxCollider c = cols[i];
                            if (!c.isTrigger || c.name != "collider_onboard_trigger") continue;
                            // The test point is half a metre above the player's feet. Bounds gives
                            // a quick world-axis check; ClosestPoint then returns the point
                            // unchanged only when it lies inside the rotated box itself, so both
                            // tests must pass before the warning is logged.
                            if (!c.bounds.Contains(p.transform.position + Vector3.up * 0.5f)) continue;
                            if (c.ClosestPoint(p.transform.position + Vector3.up * 0.5f)
                                    != p.transform.position + Vector3.up * 0.5f) continue;
                            s_exitWarn = Time.time;
                            K.Log.LogWarning(string.Format(
                                "[Knarr] M-T3: Ship.OnTriggerExit fired while {0} is still inside "
                                + "the onboard box (local {1})", p.GetPlayerName(),
                                __instance.transform.InverseTransformPoint(p.transform.position)));
                            break;
                        }
                    }
                }
                catch (Exception e) { K.Log.LogWarning("[Knarr] hold torch exit: " + e.Message); }
            }

            /// <summary>
            /// Runs only when the vanilla setter returned true; right and left hand report to the
            /// same KnarrTorch.Equipped.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(VisEquipment), "SetRightHandEquipped")]
            private static void Right(VisEquipment __instance, bool __result)
            {
                if (__result) try { KnarrTorch.Equipped(__instance); }
                    catch (Exception e) { K.Log.LogWarning("[Knarr] hold torch equip: " + e.Message); }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(VisEquipment), "SetLeftHandEquipped")]
            private static void Left(VisEquipment __instance, bool __result)
            {
                if (__result) try { KnarrTorch.Equipped(__instance); }
                    catch (Exception e) { K.Log.LogWarning("[Knarr] hold torch equip: " + e.Message); }
            }

            /// <summary>
            /// Every fireplace that wakes is passed on, and KnarrTorch decides which ones concern a
            /// hold.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Fireplace), "Awake")]
            private static void FireAwake(Fireplace __instance)
            {
                try { KnarrTorch.FireplaceAwake(__instance); }
                catch (Exception e) { K.Log.LogWarning("[Knarr] hold fireplace: " + e.Message); }
            }
        }

        // ---- Dry hold: no liquid depth, a roof and no wet items under the Knarr deck ----------
        [HarmonyPatch]
        private static class DryHoldPatches
        {
            /// <summary>
            /// Field refs give by-reference access to private engine fields, so the patches below
            /// read and overwrite them in place.
            /// </summary>
            private static readonly AccessTools.FieldRef<Character, float> s_depth =
                AccessTools.FieldRefAccess<Character, float>("m_cashedInLiquidDepth");
            private static readonly AccessTools.FieldRef<Player, bool> s_roof =
                AccessTools.FieldRefAccess<Player, bool>("m_underRoof");
            private static bool s_roofLogged;

            // Zeroes the just-cached liquid depth for characters inside a hold.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Character), "CalculateLiquidDepth")]
            private static void Dry(Character __instance)
            {
                // The cheap checks come first: no hold anywhere, or the character is in no ship
                // volume. A depth already at or below zero needs no change.
                if (KnarrHoldVolume.LiveCount == 0 || __instance.InNumShipVolumes == 0) return;
                ref float cash = ref s_depth(__instance);
                if (cash <= 0f) return;
                // Only characters whose position lies inside a hold have the cached depth zeroed,
                // so swimming next to the ship keeps its water depth.
                if (KnarrHoldVolume.InAnyHold(__instance.transform.position)) cash = 0f;
            }

            /// <summary>
            /// Runs after the vanilla cover check; when that check already found a roof, nothing is
            /// changed.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "UpdateCover")]
            private static void Roof(Player __instance)
            {
                if (KnarrHoldVolume.LiveCount == 0) return;
                ref bool under = ref s_roof(__instance);
                if (under) return;
                Vector3 pos = __instance.GetCenterPoint();
                // A player whose center point is under the deck is marked as under a roof; the
                // info line below is written only the first time this happens.
                if (!KnarrHoldVolume.UnderDeck(pos)) return;
                under = true;
                if (!s_roofLogged)
                {
                    s_roofLogged = true;
                    K.Log.LogInfo(string.Format(
                        "[Knarr] hold roof: vanilla cover cast found no roof at {0} under the Knarr deck;"
                        + " the deck counts as the roof (no rain Wet in the hold, hatch column excluded)", pos));
                }
            }

            // Floating items inside a hold see no water.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Floating), nameof(Floating.SetLiquidLevel))]
            private static void DryItem(Floating __instance, ref float level, LiquidType type)
            {
                // -10000 stands for "no liquid" here. Items already at or below it and liquids
                // other than water are left alone, and items inside a hold are given that level so
                // they do not float.
                if (KnarrHoldVolume.LiveCount == 0 || type != LiquidType.Water || level <= -10000f) return;
                if (KnarrHoldVolume.InAnyHold(__instance.transform.position)) level = -10000f;
            }

            // Redirects the camera's single water-level lookup to the hold-aware one.
            [HarmonyTranspiler]
            [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
            private static System.Collections.Generic.IEnumerable<CodeInstruction> Cam(System.Collections.Generic.IEnumerable<CodeInstruction> code)
            {
                // The GetLiquidLevel overload is chosen by its (Vector3, float, LiquidType)
                // signature. If it is not found, from is null, nothing is replaced and the warning
                // below reports 0.
                System.Reflection.MethodInfo from = AccessTools.Method(typeof(Floating), nameof(Floating.GetLiquidLevel),
                    new Type[] { typeof(Vector3), typeof(float), typeof(LiquidType) });
                System.Reflection.MethodInfo to = AccessTools.Method(typeof(KnarrHoldVolume), nameof(KnarrHoldVolume.CameraLiquidLevel));
                int n = 0;
                foreach (CodeInstruction c in code)
                {
                    // Each matching call becomes a static call to CameraLiquidLevel, which
                    // therefore has to take the same arguments and return the same type.
                    if (from != null && c.Calls(from)) { c.opcode = System.Reflection.Emit.OpCodes.Call; c.operand = to; n++; }
                    yield return c;
                }
                // Exactly one match is expected. Any other count is logged, and any calls already
                // rewritten stay rewritten.
                if (n != 1)
                    K.Log.LogWarning(string.Format(
                        "[Knarr] dry hold: camera water push call found {0}x (expected 1); vanilla camera kept where not found", n));
            }
        }

        // ---- Hold camera floor: keeps the camera below the deck inside the hold -------------
        [HarmonyPatch]
        private static class HoldCameraPatches
        {
            /// <summary>
            /// Last priority makes this clamp run after every other UpdateCamera postfix has moved
            /// the camera.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
            private static void Post(GameCamera __instance)
            {
                // Hold info and volume are looked up again only when the local ship changes,
                // including when it becomes null.
                Ship ship = Ship.GetLocalShip();
                if (!ReferenceEquals(ship, s_ship))
                {
                    s_ship = ship;
                    s_info = ship != null ? ship.GetComponent<KnarrHoldInfo>() : null;
                    s_hv = ship != null ? ship.GetComponent<KnarrHoldVolume>() : null;
                    // A volume without xStb is treated as absent, so the side-wall test further
                    // down is skipped.
                    if (s_hv != null && s_hv.xStb == null) s_hv = null;
                }
                // Nothing happens without hold info, with the camera floor off for this ship, or
                // when the player is not aboard.
                if (s_info == null || !s_info.CameraFloor || ship == null) return;
                // Also skipped when the shell reports it stays on for this camera position, in
                // free-fly mode, when the player is dead, or when attached to something with its
                // own camera point.
                if (KnarrHoldShell.ShellStaysOn(ship.transform, __instance.transform.position,
                    __instance.m_nearClipPlaneMax)) return;
                if (freeFly(__instance)) return;
                Player pl = Player.m_localPlayer;
                if (pl == null || pl.IsDead() || pl.IsAttached() && pl.GetAttachCameraPoint() != null) return;
                Transform sTr = ship.transform;
                Transform cTr = __instance.transform;
                Vector3 local = sTr.InverseTransformPoint(cTr.position);
                // Ceiling for the camera in the hold: the water-mask top raised by the largest
                // near-clip distance.
                float top = s_info.MaskTop + __instance.m_nearClipPlaneMax;
                // Only a camera in the band above FloorTop and below both DeckUnder and top is
                // handled, and only inside the hold footprint from Z0 to Z1 and within ±HalfX.
                if (local.y <= s_info.FloorTop || local.y >= s_info.DeckUnder || local.y >= top) return;
                if (local.z < s_info.Z0 || local.z > s_info.Z1
                    || local.x < -s_info.HalfX || local.x > s_info.HalfX) return;
                if (s_hv != null && !s_hv.InsideSkinX(local.x, local.z)) return;
                // The camera is set to min(top, DeckUnder − 0.3) in ship space. Example: MaskTop
                // 2.0, near clip 0.3 and DeckUnder 3.0 give top 2.3 and a target of min(2.3, 2.7)
                // = 2.3, so a camera at y 1.5 is lifted to 2.3; with DeckUnder 2.5 the target
                // would be 2.2.
                local.y = Mathf.Min(top, s_info.DeckUnder - 0.3f);
                cTr.position = sTr.TransformPoint(local);
                // Logged once per session, the first time the clamp moves the camera.
                if (!s_logged)
                {
                    s_logged = true;
                    K.Log.LogInfo(string.Format("[Knarr] camera floor {0:F2} active (mask top {1:F2}, near clip {2:F2})",
                        top, s_info.MaskTop, __instance.m_nearClipPlaneMax));
                }
            }

            /// <summary>
            /// Reads the camera's private free-fly flag, which the clamp above uses to leave
            /// free-fly cameras alone.
            /// </summary>
            private static readonly AccessTools.FieldRef<GameCamera, bool> freeFly =
                AccessTools.FieldRefAccess<GameCamera, bool>("m_freeFly");
            private static Ship s_ship;
            private static KnarrHoldInfo s_info;
            private static KnarrHoldVolume s_hv;
            private static bool s_logged;
        }

        // ---- Sleeping on a Knarr: beds work only while the anchor is down -------------------

        [HarmonyPatch]
        private static class SleepPatches
        {
            /// <summary>
            /// Only non-repeat uses of a bed on a tagged ship are checked, and only while both the
            /// sleep gate and the anchor feature are on; then a raised anchor blocks the bed and
            /// shows the centred message instead.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
            private static bool BedInteract(Bed __instance, Humanoid human, bool repeat)
            {
                if (Blocked || repeat || !K.SleepGate.Value || !K.AnchorEnabled.Value || __instance == null) return true;
                Ship s = __instance.GetComponentInParent<Ship>();
                if (s == null || s.GetComponent<KnarrTag>() == null) return true;
                if (KnarrAnchor.IsDropped(s)) return true;
                human.Message(MessageHud.MessageType.Center, "$hf_knarr_sleep_needs_anchor", 0, null);
                return false;
            }
        }

        // ---- Anchor chip and HUD sail while steering ----------------------------------------

        [HarmonyPatch]
        private static class ChipPatches
        {
            /// <summary>
            /// Only the local player's steering starts the chip and the HUD sail, and each call has
            /// its own try, so one failing leaves the other working.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "StartDoodadControl")]
            private static void Start(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                try { KnarrAnchorChip.OnStartSteering(__instance.GetControlledShip()); }
                catch (Exception e) { K.Log.LogWarning("[Knarr] chip: " + e.Message); }
                try { KnarrHudSail.OnSteer(__instance.GetControlledShip()); }
                catch (Exception e) { K.Log.LogWarning("[Knarr] hud sail: " + e.Message); }
            }

            /// <summary>
            /// When the gilded UI module is switched off, all anchor chips are removed with it.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(GildedUIModule), "OnDisable")]
            private static void GildedOff()
            {
                KnarrAnchorChip.DestroyAll();
            }

            /// <summary>
            /// Stopping control hides the chip and restores the HUD sail, again only for the local
            /// player.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "StopDoodadControl")]
            private static void Stop(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    KnarrAnchorChip.Hide();
                    KnarrHudSail.Restore();
                }
            }
        }

        // ---- Chest strip in the container view ----------------------------------------------

        [HarmonyPatch]
        private static class ChestStripPatches
        {
            /// <summary>
            /// Every container view that opens is passed to KnarrChestStrip, which decides whether
            /// it gets the strip.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(InventoryGui), "Show")]
            private static void Show(InventoryGui __instance, Container container)
            {
                try { KnarrChestStrip.OnShow(__instance, container); }
                catch (Exception e) { K.Log.LogWarning("[Knarr] chest strip: " + e.Message); }
            }
        }

        // ---- Native deck building: aim, snap, place and support on the Knarr ----------------

        [HarmonyPatch]
        private static class DeckBuildPatches
        {
            /// <summary>
            /// GUID of the separate ship-building plugin. While it is loaded, native deck building
            /// stands down, and only the stone-piece and support paths below still work together
            /// with it.
            /// </summary>
            private const string BosGuid = "com.Skarif.shipbuildmod";

            /// <summary>
            /// s_bos and s_bosAny cache the same plugin lookup separately: Off logs the first time,
            /// BosInstalled stays silent. s_placeHost and s_placing carry the aimed Knarr from
            /// PlacePiece to SetCreator, and s_lifted remembers the ghost whose not-on-wood flag
            /// was cleared.
            /// </summary>
            private static bool? s_bos;
            private static KnarrDeckHost s_rayHost;
            private static KnarrDeckHost s_placeHost;
            private static bool s_placing;
            private static bool? s_bosAny;
            private static Piece s_lifted;

            // True while native deck building must not run (module off, option off, or BuildOnShip installed).
            internal static bool Off
            {
                get
                {
                    // The null checks cover calls made before BindOptions has bound the option or
                    // given KnarrKeep its delegate.
                    if (Blocked || K.NativeDeckBuild == null || !K.NativeDeckBuild.Value
                        || KnarrKeep.ModuleActive == null || !KnarrKeep.ModuleActive()) return true;
                    // The plugin list is read once and the answer is kept for the session.
                    if (!s_bos.HasValue)
                    {
                        s_bos = Chainloader.PluginInfos.ContainsKey(BosGuid);
                        if (s_bos.Value)
                            K.Log.LogInfo("[Knarr] BuildOnShip is installed: it handles building on ships; Ixrilio's NativeDeckBuild stands down");
                    }
                    return s_bos.Value;
                }
            }

            // The Knarr hit by this frame's placement ray (valid for two frames).
            private static KnarrDeckHost RayHost => Time.frameCount - s_rayFrame > 2 ? null : s_rayHost;

            /// <summary>
            /// A collider counts only when its attached rigidbody carries a live KnarrDeckHost, so
            /// colliders without a rigidbody never count as deck.
            /// </summary>
            private static KnarrDeckHost HostOf(Collider c)
            {
                Rigidbody rb = c.attachedRigidbody;
                if (rb == null) return null;
                KnarrDeckHost host = rb.GetComponent<KnarrDeckHost>();
                return host != null && host.Live ? host : null;
            }

            /// <summary>
            /// Takes over the placement ray when the view ray meets a Knarr. Hits are walked
            /// nearest first: a non-Knarr hit before any pass-through Knarr part hands control back
            /// to vanilla, pass-through parts are stepped over, and a solid Knarr collider within
            /// reach becomes the result and is stored as s_rayHost for the snap, ghost and place
            /// patches.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Player), "PieceRayTest")]
            private static bool RayPre(Player __instance, ref bool __result, ref Vector3 point, ref Vector3 normal,
                ref Piece piece, ref Heightmap heightmap, ref Collider waterSurface, bool water)
            {
                // Cleared first, so a ray that finds no Knarr does not keep a host from an earlier
                // frame.
                s_rayHost = null;
                if (Off || GameCamera.instance == null) return true;
                Transform cam = GameCamera.instance.transform;
                // Casts up to 50 m and cuts this to the player's reach further down. Water
                // placement uses the water mask, and trigger colliders are ignored.
                int n = Physics.RaycastNonAlloc(cam.position, cam.forward, s_hits, 50f,
                    water ? placeWaterMask(__instance) : placeMask(__instance), QueryTriggerInteraction.Ignore);
                if (n == 0) return true;
                // RaycastNonAlloc returns hits in no particular order, so the first n are sorted
                // by distance before the walk.
                Array.Sort(s_hits, 0, n, hitOrder);
                bool passed = false;
                for (int i = 0; i < n; i++)
                {
                    RaycastHit hit = s_hits[i];
                    Collider col = hit.collider;
                    if (col == null) continue;
                    KnarrDeckHost host = HostOf(col);
                    if (host == null)
                    {
                        // Reached only after stepping through a pass-through Knarr part. The hit
                        // behind it is used directly, unless it is on another rigidbody or out of
                        // reach, which counts as a miss and does not hand the ray back to vanilla.
                        if (!passed) return true;
                        float max = MaxDist(__instance);
                        if (col.attachedRigidbody != null || Vector3.Distance(__instance.m_eye.position, hit.point) >= max)
                            return Miss(out __result, out point, out normal, out piece, out heightmap, out waterSurface);
                        point = hit.point;
                        normal = hit.normal;
                        piece = col.GetComponentInParent<Piece>();
                        heightmap = col.GetComponent<Heightmap>();
                        waterSurface = col.gameObject.layer == waterLayer ? col : null;
                        __result = true;
                        return false;
                    }
                    if (KnarrDeckRules.PassThrough(col.name))
                    {
                        passed = true;
                        continue;
                    }
                    // Reach is measured from the player's eye, not from the camera where the ray
                    // started, and uses the ghost-aware distance from MaxDist.
                    if (Vector3.Distance(__instance.m_eye.position, hit.point) >= MaxDist(__instance))
                        return Miss(out __result, out point, out normal, out piece, out heightmap, out waterSurface);
                    point = hit.point;
                    normal = hit.normal;
                    heightmap = null;
                    waterSurface = null;
                    KnarrDeckPiece deckPiece = col.GetComponentInParent<KnarrDeckPiece>();
                    piece = deckPiece != null ? deckPiece.GetComponent<Piece>() : null;
                    // The frame number keeps RayHost valid for this frame and the next two: set at
                    // frame 100, it is still returned at 102 and becomes null at 103.
                    s_rayHost = host;
                    s_rayFrame = Time.frameCount;
                    __result = true;
                    return false;
                }
                // Every hit was a pass-through part, so vanilla runs its own ray.
                return true;
            }

            /// <summary>
            /// Starts from the player's m_maxPlaceDistance and adds the ghost piece's
            /// m_extraPlacementDistance when there is a ghost with a Piece.
            /// </summary>
            private static float MaxDist(Player p)
            {
                float max = p.m_maxPlaceDistance;
                GameObject ghost = ghostRef(p);
                if (ghost != null)
                {
                    Piece piece = ghost.GetComponent<Piece>();
                    if (piece != null) max += piece.m_extraPlacementDistance;
                }
                return max;
            }

            /// <summary>
            /// Fills every out value as for a failed ray and returns false, so the prefix both
            /// skips vanilla and reports no hit.
            /// </summary>
            private static bool Miss(out bool r, out Vector3 point, out Vector3 normal, out Piece piece,
                out Heightmap hm, out Collider ws)
            {
                r = false;
                point = Vector3.zero;
                normal = Vector3.zero;
                piece = null;
                hm = null;
                ws = null;
                return false;
            }

            // Adds the Knarr's own snap points near the aim point.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Piece), "GetSnapPoints", new Type[] { typeof(Vector3), typeof(float), typeof(List<Transform>), typeof(List<Piece>) })]
            private static void SnapPost(Vector3 point, float radius, List<Transform> points, List<Piece> pieces)
            {
                // Uses the host from the current placement ray; with no host, or with deck
                // building off, vanilla snapping stays unchanged.
                KnarrDeckHost host = RayHost;
                if (host == null || Off) return;
                Piece hostPiece = host.GetComponent<Piece>();
                if (hostPiece == null) return;
                // Distances are compared squared to avoid a square root per point, and only direct
                // children tagged snappoint are checked. Example: radius 0.5 gives r2 0.25, so
                // points up to 0.5 m from the aim point are added.
                float r2 = radius * radius;
                bool any = false;
                foreach (Transform t in host.transform)
                {
                    if (!t.CompareTag("snappoint")) continue;
                    if ((t.position - point).sqrMagnitude <= r2)
                    {
                        points.Add(t);
                        any = true;
                    }
                }
                // The host piece is added once, and only when at least one of its snap points was
                // added.
                if (any) pieces.Add(hostPiece);
            }

            // Marks the ghost invalid on a scaled hull, in the keep-out zone, or for refused pieces.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
            private static void GhostPost(Player __instance)
            {
                // Only a ghost that vanilla found valid can be made invalid here; an invalid ghost
                // is never made valid.
                KnarrDeckHost host = RayHost;
                if (host == null || Off) return;
                GameObject ghost = ghostRef(__instance);
                if (ghost == null || statusRef(__instance) != Player.PlacementStatus.Valid) return;
                // Refused when the host has no id, when the hull's world scale differs from 1 by
                // more than 0.01 in length (squared 0.0001), when the ghost lies in the keep-out
                // zone in ship space, or when KnarrDeckRules refuses a piece with a rigidbody, a
                // Ship or a Vagon component.
                bool refuse = host.Uid.Length == 0
                    || (host.transform.lossyScale - Vector3.one).sqrMagnitude > 0.0001f
                    || KnarrDeckRules.InKeepOut(host.transform.InverseTransformPoint(ghost.transform.position), host.KeepOut)
                    || KnarrDeckRules.Refuse(ghost.GetComponentInChildren<Rigidbody>(true) != null,
                        ghost.GetComponent<Ship>() != null, ghost.GetComponent<Vagon>() != null) != null;
                if (!refuse) return;
                // Both the private status and the ghost's shown state are set, so the refusal
                // blocks placement and is also visible.
                statusRef(__instance) = Player.PlacementStatus.Invalid;
                setGhostValid(__instance, false);
            }

            /// <summary>
            /// Silent cached lookup of the same plugin, used where stone pieces should work whether
            /// or not native deck building is on.
            /// </summary>
            private static bool BosInstalled
            {
                get
                {
                    if (!s_bosAny.HasValue) s_bosAny = Chainloader.PluginInfos.ContainsKey(BosGuid);
                    return s_bosAny.Value;
                }
            }

            // Stone pieces on the Knarr: on with native deck building or BuildOnShip.
            internal static bool StoneOn => !Blocked && KnarrKeep.ModuleActive != null && KnarrKeep.ModuleActive()
                && (BosInstalled || K.NativeDeckBuild != null && K.NativeDeckBuild.Value);

            /// <summary>
            /// Finds the Knarr behind a collider by trying, in this order, its rigidbody, its
            /// parents, the host of a deck piece it belongs to, and the other plugin's parent id on
            /// the piece's ZDO; a host that is not Live counts as none.
            /// </summary>
            private static KnarrDeckHost KnarrOf(Collider c)
            {
                if (c == null) return null;
                Rigidbody rb = c.attachedRigidbody;
                KnarrDeckHost host = rb != null ? rb.GetComponent<KnarrDeckHost>() : null;
                if (host == null) host = c.GetComponentInParent<KnarrDeckHost>();
                if (host == null)
                {
                    KnarrDeckPiece deckPiece = c.GetComponentInParent<KnarrDeckPiece>();
                    if (deckPiece != null) host = deckPiece.Host;
                }
                if (host == null)
                {
                    ZNetView nv = c.GetComponentInParent<ZNetView>();
                    ZDO zdo = nv != null ? nv.GetZDO() : null;
                    if (zdo != null) host = KnarrDeckHost.FindBos(zdo.GetString("ShipBuild_ParentUUID", ""));
                }
                return host != null && host.Live ? host : null;
            }

            /// <summary>
            /// Works like the placement ray but always with the normal place mask: the player's own
            /// colliders and pass-through Knarr parts are skipped, and the first remaining hit
            /// decides, so a non-Knarr first hit gives null.
            /// </summary>
            private static KnarrDeckHost AimedKnarr(Player p)
            {
                Transform cam = GameCamera.instance.transform;
                int n = Physics.RaycastNonAlloc(cam.position, cam.forward, s_hits, 50f, placeMask(p), QueryTriggerInteraction.Ignore);
                Array.Sort(s_hits, 0, n, hitOrder);
                for (int i = 0; i < n; i++)
                {
                    Collider c = s_hits[i].collider;
                    if (c == null) continue;
                    // Colliders on the player's own body are skipped, so the ray is not stopped by
                    // the one aiming.
                    if (c.attachedRigidbody != null && c.attachedRigidbody.gameObject == p.gameObject) continue;
                    KnarrDeckHost host = KnarrOf(c);
                    if (host != null && KnarrDeckRules.PassThrough(c.name)) continue;
                    return host;
                }
                return null;
            }

            // Lifts "not on wood" for stone pieces aimed at the Knarr for this ghost update only.
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
            private static void StonePre(Player __instance)
            {
                // Cleared on every ghost update, so the finalizer restores only a piece lifted
                // during this same call. First priority puts this ahead of other prefixes on the
                // method.
                s_lifted = null;
                if (__instance != Player.m_localPlayer || GameCamera.instance == null || !StoneOn) return;
                GameObject ghost = ghostRef(__instance);
                if (ghost == null) return;
                Piece piece = ghost.GetComponent<Piece>();
                WearNTear wnt = ghost.GetComponent<WearNTear>();
                if (piece == null || wnt == null) return;
                // Only ghosts that carry the not-on-wood rule and are stone-like by material go on
                // to the aimed-Knarr ray.
                if (!piece.m_notOnWood || !KnarrDeckRules.StoneLike(wnt.m_materialType)) return;
                if (!KnarrDeckRules.LiftNotOnWood(piece.m_notOnWood, wnt.m_materialType, AimedKnarr(__instance) != null)) return;
                // The flag on the ghost's Piece changes only for the length of the vanilla update;
                // StoneFin sets it back.
                piece.m_notOnWood = false;
                s_lifted = piece;
            }

            /// <summary>
            /// Finalizers run after the original and its postfixes, even when one of them throws,
            /// so the flag is always restored and the exception is passed on unchanged; StoneDiag,
            /// being a postfix, still sees s_lifted set.
            /// </summary>
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
            private static Exception StoneFin(Exception __exception)
            {
                if (!ReferenceEquals(s_lifted, null))
                {
                    s_lifted.m_notOnWood = true;
                    s_lifted = null;
                }
                return __exception;
            }

            /// <summary>
            /// True for a stone-like piece on a live Knarr while the other plugin is loaded and
            /// stone is allowed; such pieces get full support even when Deck finds no bound piece.
            /// </summary>
            private static bool BosStone(WearNTear w)
            {
                if (!BosInstalled || !StoneOn || !KnarrDeckRules.StoneLike(w.m_materialType)) return false;
                // A piece parented under the hull is found directly; otherwise the other plugin's
                // parent id on its ZDO is used to find the host.
                KnarrDeckHost host = w.GetComponentInParent<KnarrDeckHost>();
                if (host == null)
                {
                    ZNetView nv = wntView(w);
                    ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                    if (zdo != null) host = KnarrDeckHost.FindBos(zdo.GetString("ShipBuild_ParentUUID", ""));
                }
                return host != null && host.Live;
            }

            // Logs once per prefab why a stone piece aimed at the Knarr is refused.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
            private static void StoneDiag(Player __instance)
            {
                // Diagnostic only: for stone ghosts refused while aimed at a Knarr, it writes one
                // info line per prefab name and never changes the status.
                if (__instance != Player.m_localPlayer || GameCamera.instance == null) return;
                GameObject ghost = ghostRef(__instance);
                if (ghost == null) return;
                Player.PlacementStatus status = statusRef(__instance);
                // A valid ghost needs no explanation, so nothing is logged for it.
                if (status == Player.PlacementStatus.Valid) return;
                WearNTear wnt = ghost.GetComponent<WearNTear>();
                Piece piece = ghost.GetComponent<Piece>();
                if (wnt == null || piece == null) return;
                if (!KnarrDeckRules.StoneLike(wnt.m_materialType)) return;
                Transform cam = GameCamera.instance.transform;
                if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, placeMask(__instance),
                    QueryTriggerInteraction.Ignore)) return;
                KnarrDeckHost host = KnarrOf(hit.collider);
                // HashSet.Add returns false for a name that was already logged, which limits the
                // output to once per prefab for the session.
                if (host == null || !s_stoneLogged.Add(Utils.GetPrefabName(ghost))) return;
                Piece hitPiece = hit.collider.GetComponentInParent<Piece>();
                WearNTear hitWnt = hitPiece != null ? hitPiece.GetComponent<WearNTear>() : null;
                Vector3 local = host.transform.InverseTransformPoint(ghost.transform.position);
                // Shows whether the flag was lifted for this update, because the piece's own field
                // has not been restored yet when this postfix runs.
                bool lifted = ReferenceEquals(piece, s_lifted);
                K.Log.LogInfo(string.Format("[Knarr] stone refused: {0} ({1}) status {2} aiming at '{3}' (layer {4}, trigger {5}); ",
                        Utils.GetPrefabName(ghost), wnt.m_materialType, status, hit.collider.name,
                        LayerMask.LayerToName(hit.collider.gameObject.layer), hit.collider.isTrigger)
                    + string.Format("notOnWood {0}{1}, hit piece '{2}' material {3} supports {4}; ",
                        piece.m_notOnWood || lifted, lifted ? " (lifted on the Knarr)" : "",
                        hitPiece != null ? hitPiece.name : "none",
                        hitWnt != null ? hitWnt.m_materialType.ToString() : "-",
                        hitWnt != null ? hitWnt.m_supports.ToString() : "-")
                    + string.Format("keep-out {0}, local ({1:F2}, {2:F2}, {3:F2}); BuildOnShip {4}",
                        KnarrDeckRules.InKeepOut(local, host.KeepOut), local.x, local.y, local.z,
                        Chainloader.PluginInfos.ContainsKey(BosGuid)));
            }

            /// <summary>
            /// Captures the aimed Knarr before vanilla placement, so CreatorPost knows which ship
            /// the piece belongs to if SetCreator runs during this placement.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Player), "PlacePiece")]
            private static void PlacePre()
            {
                // With deck building off, or no Knarr hit in the last two frames, nothing is
                // captured and CreatorPost does nothing.
                s_placeHost = Off ? null : RayHost;
                s_placing = s_placeHost != null;
            }

            /// <summary>
            /// Clears the placement state after PlacePiece whether it returned or threw, so a later
            /// SetCreator outside a placement never binds a piece.
            /// </summary>
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Player), "PlacePiece")]
            private static Exception PlaceFin(Exception __exception)
            {
                s_placing = false;
                s_placeHost = null;
                return __exception;
            }

            // A piece placed on the Knarr stores its ship-local pose and binds to the ship.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
            private static void CreatorPost(Piece __instance)
            {
                // Only the first SetCreator of a placement binds; s_placing is cleared at once, so
                // any second call does nothing.
                if (!s_placing || s_placeHost == null || __instance == null) return;
                KnarrDeckHost host = s_placeHost;
                s_placing = false;
                ZNetView nv = __instance.GetComponent<ZNetView>();
                // A piece without a valid view, or a host without an id, is left unbound.
                if (nv == null || !nv.IsValid() || host.Uid.Length == 0) return;
                if (KnarrDeckRules.Refuse(__instance.GetComponentInChildren<Rigidbody>(true) != null,
                    __instance.GetComponent<Ship>() != null, __instance.GetComponent<Vagon>() != null) != null) return;
                Transform t = __instance.transform;
                // The piece's world pose is turned into a pose relative to the hull and written to
                // three ZDO keys, which PieceAwake reads back when the piece loads again.
                KnarrDeckRules.ToLocal(host.transform.position, host.transform.rotation, t.position, t.rotation,
                    out Vector3 localPos, out Quaternion localRot);
                ZDO zdo = nv.GetZDO();
                zdo.Set("hf_kdeck_ship", host.Uid);
                zdo.Set("hf_kdeck_lp", localPos);
                zdo.Set("hf_kdeck_lr", localRot);
                // Reuses an existing KnarrDeckPiece or adds one, then attaches it to the host
                // straight away.
                KnarrDeckPiece deckPiece = __instance.GetComponent<KnarrDeckPiece>() ?? __instance.gameObject.AddComponent<KnarrDeckPiece>();
                deckPiece.ShipUid = host.Uid;
                deckPiece.Attach(host);
            }

            // Loaded pieces rebind to their ship; BuildOnShip poses are taken over by the owner.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Piece), "Awake")]
            private static void PieceAwake(Piece __instance)
            {
                // Pieces that already have the Knarr ship key only get their ShipUid set here.
                // Pieces that carry only the other plugin's keys are converted once by the owner:
                // its parent id becomes the ship id and its Euler angles become a quaternion.
                if (Off) return;
                ZNetView nv = __instance.GetComponent<ZNetView>();
                ZDO zdo = nv != null ? nv.GetZDO() : null;
                if (zdo == null) return;
                string uid = zdo.GetString("hf_kdeck_ship", "");
                if (uid.Length == 0)
                {
                    string bosUid = zdo.GetString("ShipBuild_ParentUUID", "");
                    // Both the parent id and a stored local position are needed; the rotation
                    // falls back to zero Euler angles.
                    if (bosUid.Length == 0 || !zdo.GetVec3("ShipBuild_LocalPos", out Vector3 localPos)) return;
                    Vector3 localEuler = zdo.GetVec3("ShipBuild_LocalRot", Vector3.zero);
                    // Only the owner writes the converted keys; on other clients the piece is left
                    // as it is.
                    if (!nv.IsOwner()) return;
                    zdo.Set("hf_kdeck_ship", bosUid);
                    zdo.Set("hf_kdeck_lp", localPos);
                    zdo.Set("hf_kdeck_lr", Quaternion.Euler(localEuler));
                    uid = bosUid;
                }
                (__instance.GetComponent<KnarrDeckPiece>() ?? __instance.gameObject.AddComponent<KnarrDeckPiece>()).ShipUid = uid;
            }

            /// <summary>
            /// Both destroy paths mark a host as Dying before the object goes away, and ResetPre
            /// passes that flag to DetachAll.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy))]
            private static void DestroyPre(GameObject go)
            {
                KnarrDeckHost host = go != null ? go.GetComponent<KnarrDeckHost>() : null;
                if (host != null) host.Dying = true;
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZNetScene), "OnZDODestroyed")]
            private static void ZdoDestroyedPre(ZNetScene __instance, ZDO zdo)
            {
                ZNetView nv = zdo != null ? __instance.FindInstance(zdo) : null;
                KnarrDeckHost host = nv != null ? nv.GetComponent<KnarrDeckHost>() : null;
                if (host != null) host.Dying = true;
            }

            /// <summary>
            /// When a host's ZDO is reset while it still has pieces, they are detached; Dying tells
            /// DetachAll whether the ship is being destroyed.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.ResetZDO))]
            private static void ResetPre(ZNetView __instance)
            {
                KnarrDeckHost host = __instance != null ? __instance.GetComponent<KnarrDeckHost>() : null;
                if (host != null && host.Pieces.Count > 0) host.DetachAll(host.Dying);
            }

            /// <summary>
            /// A piece counts as on deck only while it is bound to a host or waiting to be bound.
            /// </summary>
            private static KnarrDeckPiece Deck(WearNTear w)
            {
                KnarrDeckPiece deckPiece = w.GetComponent<KnarrDeckPiece>();
                return deckPiece != null && (deckPiece.Bound || deckPiece.Pending) ? deckPiece : null;
            }

            // Pieces on the ship get full support.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
            private static bool SupportPre(WearNTear __instance)
            {
                // Pieces off the Knarr keep vanilla support. Deck pieces, and stone pieces held by
                // the other plugin, get their maximum support instead, and the vanilla update is
                // skipped.
                if ((Off || Deck(__instance) == null) && !BosStone(__instance)) return true;
                float max = maxSupport(__instance);
                // The field and the ZDO are written only when the value differs, so a piece that
                // is already at maximum causes no ZDO writes.
                if (!supportRef(__instance).Equals(max))
                {
                    supportRef(__instance) = max;
                    ZNetView nv = wntView(__instance);
                    if (nv != null && nv.IsValid()) nv.GetZDO().Set(ZDOVars.s_support, max);
                }
                return false;
            }

            /// <summary>
            /// A bound piece is in the hold when its position, turned into hull space, passes the
            /// host's InHold test.
            /// </summary>
            private static bool InHold(WearNTear w)
            {
                KnarrDeckPiece deckPiece = w.GetComponent<KnarrDeckPiece>();
                if (deckPiece == null || deckPiece.Host == null) return false;
                return deckPiece.Host.InHold(deckPiece.Host.transform.InverseTransformPoint(w.transform.position));
            }

            /// <summary>
            /// Only turns false into true, and only for pieces in the hold; pieces that already
            /// have a roof are not touched.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(WearNTear), "HaveRoof")]
            private static void RoofPost(WearNTear __instance, ref bool __result)
            {
                if (!__result && !Off && InHold(__instance)) __result = true;
            }

            /// <summary>
            /// Only turns true into false for pieces in the hold, so water around the hull does not
            /// count against them.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(WearNTear), "IsUnderWater")]
            private static void WaterPost(WearNTear __instance, ref bool __result)
            {
                if (__result && !Off && InHold(__instance)) __result = false;
            }

            // Hovering the Knarr hull picks the deck piece under the crosshair instead.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "FindHoverObject")]
            private static void HoverPost(Player __instance, ref GameObject hover)
            {
                // Acts only when the hull itself is hovered. The first hit that is not the player
                // decides: a deck piece replaces the hover, anything else leaves the hull hovered.
                if (hover == null || Off || hover.GetComponent<KnarrDeckHost>() == null || GameCamera.instance == null) return;
                Transform cam = GameCamera.instance.transform;
                int n = Physics.RaycastNonAlloc(cam.position, cam.forward, s_hits, 50f, interactMask(__instance));
                Array.Sort(s_hits, 0, n, hitOrder);
                for (int i = 0; i < n; i++)
                {
                    Collider c = s_hits[i].collider;
                    if (c == null) continue;
                    if (c.attachedRigidbody != null && c.attachedRigidbody.gameObject == __instance.gameObject) continue;
                    if (c.GetComponentInParent<KnarrDeckPiece>() != null) hover = c.gameObject;
                    return;
                }
            }

            /// <summary>
            /// Private engine fields reached through Harmony field refs, read and written by the
            /// deck patches above.
            /// </summary>
            private static readonly AccessTools.FieldRef<Player, GameObject> ghostRef =
                AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
            private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> statusRef =
                AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
            private static readonly AccessTools.FieldRef<Player, int> placeMask =
                AccessTools.FieldRefAccess<Player, int>("m_placeRayMask");
            private static readonly AccessTools.FieldRef<Player, int> placeWaterMask =
                AccessTools.FieldRefAccess<Player, int>("m_placeWaterRayMask");
            private static readonly AccessTools.FieldRef<WearNTear, float> supportRef =
                AccessTools.FieldRefAccess<WearNTear, float>("m_support");
            private static readonly AccessTools.FieldRef<WearNTear, ZNetView> wntView =
                AccessTools.FieldRefAccess<WearNTear, ZNetView>("m_nview");
            /// <summary>
            /// GetMaxSupport and SetPlacementGhostValid are private, so each is bound once to a
            /// delegate instead of being called through reflection every time.
            /// </summary>
            private static readonly Func<WearNTear, float> maxSupport =
                AccessTools.MethodDelegate<Func<WearNTear, float>>(AccessTools.Method(typeof(WearNTear), "GetMaxSupport"));
            private static readonly Action<Player, bool> setGhostValid =
                AccessTools.MethodDelegate<Action<Player, bool>>(AccessTools.Method(typeof(Player), "SetPlacementGhostValid"));
            /// <summary>
            /// One buffer shared by the three rays in this class; hits past the 32nd are not
            /// returned.
            /// </summary>
            private static readonly RaycastHit[] s_hits = new RaycastHit[32];
            /// <summary>
            /// Orders hits by ascending distance, nearest first.
            /// </summary>
            private static readonly IComparer<RaycastHit> hitOrder =
                Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));
            /// <summary>
            /// Starts far enough back that RayHost is null before any ray has hit a Knarr: at frame
            /// 0 the gap is 10, more than 2.
            /// </summary>
            private static int s_rayFrame = -10;
            /// <summary>
            /// Layer index of "Water", used to report a water surface when the placement ray hits
            /// one.
            /// </summary>
            private static readonly int waterLayer = LayerMask.NameToLayer("Water");
            private static readonly AccessTools.FieldRef<Player, int> interactMask =
                AccessTools.FieldRefAccess<Player, int>("m_interactMask");
            /// <summary>
            /// Prefab names that StoneDiag has already logged.
            /// </summary>
            private static readonly HashSet<string> s_stoneLogged = new HashSet<string>();
        }

        // ---- Diagnostics: capped logs of Knarr contacts and hovers aboard -------------------

        [HarmonyPatch]
        private static class DiagPatches
        {
            /// <summary>
            /// Caps on how many contact and hover lines are written per session, so these
            /// diagnostics stop by themselves.
            /// </summary>
            private const int ContactCap = 60;
            private const int HoverCap = 40;
            private static int s_contacts;
            private static int s_hovers;
            private static GameObject s_lastHover;

            /// <summary>
            /// Builds a slash-separated path from the object and up to six of its ancestors.
            /// Example: "plank" under "hull" under "Knarr" gives "Knarr/hull/plank".
            /// </summary>
            private static string PathOf(Transform t)
            {
                if (!t) return "null";
                string path = t.name;
                int depth = 0;
                for (Transform p = t.parent; p && depth < 6; p = p.parent, depth++)
                    path = p.name + "/" + path;
                return path;
            }

            /// <summary>
            /// Comma-separated type names of the object's components, leaving out Transform and
            /// missing components.
            /// </summary>
            private static string Comps(GameObject g)
            {
                if (!g) return "";
                return string.Join(",", g.GetComponents<Component>()
                    .Where(c => c != null && !(c is Transform))
                    .Select(c => c.GetType().Name));
            }

            /// <summary>
            /// Logs collisions of Knarr hulls (ships with KnarrAnchor) seen by the owner, only for
            /// contacts that pass the effect's own minimum velocity and trigger mask.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ImpactEffect), "OnCollisionEnter")]
            private static void Contact(ImpactEffect __instance, Collision info)
            {
                if (s_contacts >= ContactCap || info == null || info.contactCount == 0) return;
                if (__instance.GetComponent<KnarrAnchor>() == null) return;
                ZNetView nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                float speed = info.relativeVelocity.magnitude;
                // The layer test checks the other collider's layer bit in the trigger mask.
                // Example: layer 9 is bit 1<<9 = 512.
                if (speed < __instance.m_minVelocity
                    || (__instance.m_triggerMask.value & (1 << info.collider.gameObject.layer)) == 0) return;
                s_contacts++;
                ContactPoint cp = info.GetContact(0);
                Vector3 local = __instance.transform.InverseTransformPoint(cp.point);
                // NaN is logged for the ground height when there is no zone system.
                float ground = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(cp.point) : float.NaN;
                float water = Floating.GetLiquidLevel(cp.point, 1f, LiquidType.All);
                Collider other = info.collider;
                // Names the other body's rigidbody object, or its scene root when it has no
                // rigidbody.
                GameObject root = other.attachedRigidbody ? other.attachedRigidbody.gameObject : other.transform.root.gameObject;
                K.Log.LogInfo(string.Format("[Knarr] contact {0}/{1} (item 7 diag): ours '{2}' hit '{3}' ",
                        s_contacts, ContactCap, cp.thisCollider ? cp.thisCollider.name : "?", PathOf(other.transform))
                    + string.Format("(layer {0}, root '{1}' [{2}]) at rel speed {3:F2} m/s (min {4:F2}), ",
                        LayerMask.LayerToName(other.gameObject.layer), root.name, Comps(root), speed, __instance.m_minVelocity)
                    + string.Format("ship-local ({0:F2}, {1:F2}, {2:F2}), world y {3:F2}, ground {4:F2}, water {5:F2}, ",
                        local.x, local.y, local.z, cp.point.y, ground, water)
                    + string.Format("anchor {0}, ship speed {1:F2} m/s",
                        KnarrAnchor.IsDropped(__instance.GetComponent<Ship>()) ? "down" : "up",
                        __instance.TryGetComponent(out Rigidbody rb) ? rb.linearVelocity.magnitude : 0f));
            }

            /// <summary>
            /// Logs what is hovered aboard a Knarr, one line per change of hover target, up to
            /// HoverCap lines.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "FindHoverObject")]
            private static void Hover(Player __instance, GameObject hover)
            {
                // s_lastHover is updated even for hovers that are ignored afterwards, so staying
                // on one object logs it at most once, while coming back to it after another object
                // can log it again.
                if (s_hovers >= HoverCap || hover == s_lastHover) return;
                s_lastHover = hover;
                if (!hover || __instance != Player.m_localPlayer) return;
                Hoverable hoverable = hover.GetComponentInParent<Hoverable>();
                if (hoverable == null) return;
                Ship standing = __instance.GetStandingOnShip();
                // Counts as a Knarr hover when the player stands on a Knarr or when the hovered
                // object belongs to one.
                bool knarr = standing && standing.GetComponent<KnarrAnchor>();
                if (!knarr)
                {
                    Ship hovered = hover.GetComponentInParent<Ship>();
                    knarr = hovered && hovered.GetComponent<KnarrAnchor>();
                }
                if (!knarr) return;
                s_hovers++;
                string text;
                // A hover text that throws is logged as "?" so the line is still written, and line
                // breaks are shown as " | ".
                try { text = (hoverable.GetHoverText() ?? "").Replace("\n", " | "); }
                catch { text = "?"; }
                Transform cam = GameCamera.instance ? GameCamera.instance.transform : null;
                string ray = "";
                // Casts a separate ray over a fixed layer list to report what the crosshair
                // actually meets, next to what the game picked.
                if (cam && Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f,
                    LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small",
                        "character", "character_net", "terrain", "vehicle", "character_ghost")))
                {
                    ray = string.Format(", first ray hit '{0}' (layer {1}, {2:F2} m, rigidbody '{3}')",
                        PathOf(hit.collider.transform), LayerMask.LayerToName(hit.collider.gameObject.layer), hit.distance,
                        hit.collider.attachedRigidbody ? hit.collider.attachedRigidbody.name : "none");
                }
                // Prefers the object that carries the Hoverable component; a hoverable that is not
                // a live component falls back to the hovered object.
                GameObject go = hoverable is Component hc && hc ? hc.gameObject : hover;
                K.Log.LogInfo(string.Format("[Knarr] hover {0}/{1} (item 8 diag): '{2}' from {3} on '{4}' [{5}] layer {6}, ",
                        s_hovers, HoverCap, text, hoverable.GetType().Name, PathOf(go.transform), Comps(go),
                        LayerMask.LayerToName(go.layer))
                    + string.Format("parented to the Knarr: {0}, at {1:F2}{2}",
                        standing && go.transform.IsChildOf(standing.transform), go.transform.position, ray));
            }
        }

        // ---- World station extensions inside the hull are not hovered while aboard ----------

        [HarmonyPatch]
        private static class HoverGuardPatches
        {
            /// <summary>
            /// Low priority runs this after the normal-priority FindHoverObject postfixes, so it
            /// sees their final hover. Station extensions that KnarrHoverRule places inside the
            /// hull are removed from hover while the local player stands on a Knarr.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Low)]
            [HarmonyPatch(typeof(Player), "FindHoverObject")]
            private static void Guard(Player __instance, ref GameObject hover)
            {
                if (!hover || __instance != Player.m_localPlayer) return;
                StationExtension ext = hover.GetComponentInParent<StationExtension>();
                if (ext == null) return;
                Ship ship = __instance.GetStandingOnShip();
                if (!ship || !ship.GetComponent<KnarrAnchor>()) return;
                Transform shipTr = ship.transform;
                KnarrHoldInfo info = ship.GetComponent<KnarrHoldInfo>();
                Vector3 local = shipTr.InverseTransformPoint(ext.transform.position);
                // Without KnarrHoldInfo or without a planform, fixed bounds are used: half-width
                // 7, and a deck from −15 to 15 along the ship.
                float halfX = info != null ? info.HalfX : 7f;
                float aft = info != null && info.Planform ? info.DeckAft : -15f;
                float fore = info != null && info.Planform ? info.DeckFore : 15f;
                bool child = ext.transform.IsChildOf(shipTr);
                bool onDeck = ext.GetComponentInParent<KnarrDeckPiece>() != null;
                // KnarrHoverRule decides from whether the extension is a child of the ship or on a
                // deck piece, and from where it lies in ship space.
                if (!KnarrHoverRule.Hide(true, child, onDeck, local.x, local.y, local.z, halfX, aft, fore)) return;
                hover = null;
                // At most 20 distinct extensions are logged per session, each only once by
                // instance id.
                if (s_logged.Count < 20 && s_logged.Add(ext.GetInstanceID()))
                {
                    Piece piece = ext.GetComponent<Piece>();
                    K.Log.LogWarning(string.Format("[Knarr] item 8: '{0}' ({1}, creator {2}) is a world station extension inside the Knarr's hull at ship-local {3:F2}, world {4:F2}; ",
                            ext.name, piece ? piece.m_name : "?", piece ? piece.GetCreator() : 0L, local, ext.transform.position)
                        + "it is not part of the ship, so it is not hovered while aboard (the piece is left in the world; remove it with the hammer if it is unwanted)");
                }
            }

            /// <summary>
            /// Instance ids of extensions that have already been logged.
            /// </summary>
            private static readonly HashSet<int> s_logged = new HashSet<int>();
        }

        // ---- Localization: register the Knarr strings when the language is set up -----------

        [HarmonyPatch]
        private static class LocPatches
        {
            /// <summary>
            /// Registers the Knarr strings each time the game sets up a language, but only while
            /// StartupGuard.LocalizationDepth is at most 1.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Localization), "SetupLanguage")]
            private static void Setup(Localization __instance)
            {
                if (StartupGuard.LocalizationDepth <= 1) KnarrLoc.Register(__instance);
            }
        }

        // ---- Build the Knarr prefab and add it to the Hammer --------------------------------

        [HarmonyPatch]
        private static class BuildPatches
        {
            /// <summary>
            /// Builds the prefab each time ZNetScene wakes, through TryBuild, which does nothing
            /// while blocked.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            private static void ZNetSceneAwake(ZNetScene __instance)
            {
                TryBuild(__instance);
            }

            /// <summary>
            /// Adds the piece to the Hammer each time ObjectDB wakes, unless the module is blocked.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ObjectDB), "Awake")]
            private static void ObjectDBAwake()
            {
                if (!Blocked) Builder.AddToHammer();
            }
        }
    }
}
