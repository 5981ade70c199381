/*
 * Keeps fires, torches and ovens fuelled through Harmony patches on the game's fireplace and
 * cooking station updates, and keeps charcoal kilns from burning anything but plain Wood unless
 * the player confirms. The module's enabled flag and three bound options decide, per object,
 * whether the prefixes write full fuel into the networked object data, and only the owning peer
 * writes. For kilns, the OnAddOre prefix stops manual inserts by the local player and opens a
 * confirmation window that is built on first use. On Yes, it calls OnAddOre again with a bypass
 * flag set so the same patches let it through, while the FindCookableItem postfix steers automatic
 * picks to plain Wood.
 */
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Ixrilio;
using Ixrilio.UI;

// Everflame: fires and torches burn forever. The fuel of a wanted fire or light
// is topped up to the maximum before the game burns it, and stone ovens too when
// their toggle is on. Smelters and kilns stay manual.
namespace Ixrilio.Modules
{
    public class InfiniteFuelModule : global::Ixrilio.Core.Module
    {
        public override string Name => "InfiniteFuel";
        public override string DisplayName => "Everflame";
        public override string Description =>
            "Fires, torches and ovens never run out of fuel (smelters and kilns are unaffected)";

        /// <summary>
        /// Static so the nested patch class can read them; Wanted and Oven check the on flag first,
        /// so they read these only while the module is enabled.
        /// </summary>
        static Core.ModOption<bool> Fires, Lights, Ovens;

        protected override void BindOptions()
        {
            Fires = global::Ixrilio.Core.Options.Bind(Name, "Fires", true,
                "Campfires, hearths, braziers, the hot tub and other fires (the hot tub also stays on in rain and wind)");
            Lights = global::Ixrilio.Core.Options.Bind(Name, "TorchesAndSconces", true,
                "Standing and wall torches, sconces and jack-o-turnips");
            Ovens = global::Ixrilio.Core.Options.Bind(Name, "Ovens", true,
                "Stone oven fuel (cooking itself stays manual)");
        }

        /// <summary>
        /// Mirrors the module's enabled state for the static patches, which return early while it
        /// is false.
        /// </summary>
        static bool on;
        protected override void OnEnable() => on = true;
        protected override void OnDisable() => on = false;

        /// <summary>
        /// Classifies by lowercased prefab name: a name containing any of the six substrings counts
        /// as a light and follows the Lights option, so a name like piece_groundtorch is a light,
        /// while something like fire_pit follows Fires.
        /// </summary>
        static bool IsLight(Fireplace f)
        {
            var n = Core.Util.PrefabName(f.gameObject).ToLowerInvariant();
            return n.Contains("torch") || n.Contains("sconce") || n.Contains("jack")
                || n.Contains("lantern") || n.Contains("lamp") || n.Contains("candle");
        }

        static bool Wanted(Fireplace f) => on && (IsLight(f) ? Lights.Value : Fires.Value);

        /// <summary>
        /// Harmony field references to each type's private m_nview, built once so the per-update
        /// prefixes read it without reflecting on every call.
        /// </summary>
        static readonly AccessTools.FieldRef<Fireplace, ZNetView> fireNv =
            AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");
        static readonly AccessTools.FieldRef<CookingStation, ZNetView> cookNv =
            AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");

        [HarmonyPatch]
        static class Patches
        {
            // Top the fuel up right before vanilla burns (or checks) and settle the clock so the game
            // doesn't try to burn off a backlog from a long unload. Only the owner writes.
            [HarmonyPrefix, HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
            static void Keep(Fireplace __instance)
            {
                if (!Wanted(__instance)) return;
                var nv = fireNv(__instance);
                // Only the owning peer writes, so clients near the same fire do not each set the
                // fuel; a null or invalid view is skipped before GetZDO is touched.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                var z = nv.GetZDO();
                // Raises fuel only when it is below the maximum, so a full fire is not written
                // again; a missing key reads as 0 and is set to m_maxFuel.
                if (z.GetFloat(ZDOVars.s_fuel, 0f) < __instance.m_maxFuel) z.Set(ZDOVars.s_fuel, __instance.m_maxFuel);
                var now = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
                // A missing timestamp defaults to now, giving a gap of 0 and no write; the clock
                // is reset only when it trails by more than 100000000 ticks, so it is not
                // rewritten on every update.
                var last = z.GetLong(ZDOVars.s_lastTime, now);
                if (now - last > 100000000L) z.Set(ZDOVars.s_lastTime, now);
            }

            // A wanted fire may not turn itself off while its state is updated; the finalizer
            // puts the flag back afterwards.
            [HarmonyPrefix, HarmonyPatch(typeof(Fireplace), "UpdateState")]
            static void NoWeatherOff(Fireplace __instance, out bool __state)
            {
                // __state records whether this prefix cleared the flag; unwanted fires and fires
                // whose m_canTurnOff is already false keep false and are left alone afterwards.
                __state = false;
                if (!__instance.m_canTurnOff || !Wanted(__instance)) return;
                __instance.m_canTurnOff = false;
                __state = true;
            }

            [HarmonyFinalizer, HarmonyPatch(typeof(Fireplace), "UpdateState")]
            static void NoWeatherOffEnd(Fireplace __instance, bool __state)
            {
                // A finalizer runs even when UpdateState throws, so the flag is restored on every
                // path; checking __state leaves fires that could never turn off unchanged.
                if (__state) __instance.m_canTurnOff = true;
            }

            // Stone ovens: keep the fuel topped up before cooking runs.
            [HarmonyPrefix, HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
            static void Oven(CookingStation __instance)
            {
                // Ovens follow their own toggle rather than IsLight, and stations that do not use
                // fuel are skipped; m_maxFuel is converted to float to match the float fuel value
                // in the object data.
                if (!on || !Ovens.Value || !__instance.m_useFuel) return;
                var nv = cookNv(__instance);
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                var z = nv.GetZDO();
                if (z.GetFloat(ZDOVars.s_fuel, 0f) < (float)__instance.m_maxFuel)
                    z.Set(ZDOVars.s_fuel, (float)__instance.m_maxFuel);
            }
        }
    }

    // Kiln confirm: a charcoal kiln (a smelter that turns plain Wood into Coal)
    // only takes plain Wood by itself. Any other wood it accepts asks first, and
    // automatic picks never take it. Off = vanilla.
    [HarmonyPatch]
    public static class KilnGuard
    {
        /// <summary>
        /// Null until Bind runs; On treats that as off, so the patches behave as vanilla before
        /// binding.
        /// </summary>
        public static Core.ModOption<bool> PlainOnly;
        const string Plain = "Wood";
        /// <summary>
        /// Set only while a confirmed insert calls OnAddOre again, so AddOre and Pick pass that
        /// call through instead of asking again; the finally clears it even if the call throws.
        /// </summary>
        static bool bypass;

        internal static bool On => PlainOnly != null && PlainOnly.Value;

        public static void Bind()
        {
            PlainOnly = global::Ixrilio.Core.Options.Bind("Smeltery", "KilnPlainWoodOnly", true,
                "Charcoal kilns only take plain Wood. Using other wood "
                + "(Fine wood, Core wood, ...) on a kiln asks first; chest pulls "
                + "and Bulk Load never take it. Off = vanilla", false);
        }

        /// <summary>
        /// A smelter counts as a kiln when any conversion maps a prefab named Wood to one named
        /// Coal; null entries are skipped, and Wood turned into anything else does not count.
        /// </summary>
        public static bool IsKiln(Smelter s) =>
            s != null && s.m_conversion != null
            && s.m_conversion.Any(c => c?.m_from != null && c.m_to != null
                && c.m_from.gameObject.name == Plain && c.m_to.gameObject.name == "Coal");

        /// <summary>
        /// Compares the drop prefab's object name, not the localized shared name; an item without a
        /// drop prefab is never plain.
        /// </summary>
        public static bool IsPlain(ItemDrop.ItemData i) =>
            i?.m_dropPrefab != null && i.m_dropPrefab.gameObject.name == Plain;

        /// <summary>
        /// First throws when no conversion takes Wood, so every caller reaches this only after
        /// IsKiln returned true, guaranteed by the short-circuit in AllowAutoName, AddOre and Pick.
        /// </summary>
        static string PlainName(Smelter s) =>
            s.m_conversion.First(c => c?.m_from != null && c.m_from.gameObject.name == Plain)
             .m_from.m_itemData.m_shared.m_name;

        public static bool AllowAuto(Smelter s, ItemDrop.ItemData i) =>
            !On || !IsKiln(s) || IsPlain(i);

        /// <summary>
        /// Same rule as AllowAuto, matched against the shared name of the kiln's Wood input instead
        /// of the drop prefab.
        /// </summary>
        public static bool AllowAutoName(Smelter s, string sharedName) =>
            !On || !IsKiln(s) || sharedName == PlainName(s);

        // Called again once the player confirms.
        static readonly System.Reflection.MethodInfo onAddOre =
            AccessTools.Method(typeof(Smelter), "OnAddOre");

        /// <summary>
        /// Walks the conversions in order and returns the first non-Wood input the inventory holds,
        /// looked up by shared name, or null; with several woods carried, m_conversion order
        /// decides which is offered.
        /// </summary>
        static ItemDrop.ItemData OtherWood(Smelter s, Inventory inv)
        {
            foreach (var c in s.m_conversion)
            {
                if (c?.m_from == null || c.m_from.gameObject.name == Plain) continue;
                var i = inv.GetItem(c.m_from.m_itemData.m_shared.m_name, -1, false);
                if (i != null) return i;
            }
            return null;
        }

        // Plain wood goes straight through. Other wood the kiln accepts asks
        // first, naming the wood that would be burnt. Everything that is not a
        // kiln, or a player other than the local one, goes through untouched.
        [HarmonyPrefix, HarmonyPatch(typeof(Smelter), "OnAddOre")]
        [HarmonyPriority(Priority.First)]
        static bool AddOre(Smelter __instance, Switch sw, Humanoid user,
            ItemDrop.ItemData item, ref bool __result)
        {
            // Passes through for the bypass call, when the guard is off, for non-player users, for
            // players other than the local one and for smelters that are not kilns.
            if (bypass || !On || user is not Player p || p != Player.m_localPlayer
                || !IsKiln(__instance)) return true;
            var inv = p.GetInventory();
            if (item == null)
            {
                // nothing chosen: plain wood in hand or pulled from nearby goes
                // through, otherwise ask about the first other wood carried
                if (inv.GetItem(PlainName(__instance), -1, false) != null) return true;
                // BulkPull is given IsPlain as its filter; a true result lets vanilla continue.
                if (QuartermasterModule.BulkPull(p, QuartermasterModule.Kind.Smelter,
                        __instance.gameObject, IsPlain)) return true;
                // Only when no plain Wood was found does the first other wood carried become the
                // item to confirm; carrying none lets vanilla run.
                var other = OtherWood(__instance, inv);
                if (other == null) return true;
                item = other;
            }
            else if (IsPlain(item)) return true;
            // not kiln wood: vanilla refuses it
            bool wood = __instance.m_conversion.Any(c => c?.m_from != null
                && c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
            if (!wood) return true;
            // Captured so the callback uses this smelter and item when Yes is pressed later.
            var s = __instance; var it = item;
            Confirm.Ask(it, () =>
            {
                // Nothing is inserted if the smelter or player is gone or the item left the
                // inventory while the window was open; Unity's overloaded equality treats
                // destroyed objects as null.
                if (s == null || p == null || !p.GetInventory().ContainsItem(it)) return;
                bypass = true;
                // Invoked by reflection with the same switch, player and item, in OnAddOre's
                // parameter order.
                try { onAddOre.Invoke(s, new object[] { sw, p, it }); }
                finally { bypass = false; }
            });
            // Skips vanilla for now and reports that nothing was added; the insert happens only
            // after Yes.
            __result = false;
            return false;
        }

        // Automatic picks take plain wood only; other wood is never chosen.
        [HarmonyPostfix, HarmonyPatch(typeof(Smelter), "FindCookableItem")]
        static void Pick(Smelter __instance, Inventory inventory, ref ItemDrop.ItemData __result)
        {
            // Replaces any non-plain pick with the inventory's plain Wood by shared name; with no
            // Wood carried the result becomes null, so no wood is taken.
            if (!bypass && On && __result != null && !IsPlain(__result) && IsKiln(__instance))
                __result = inventory.GetItem(PlainName(__instance), -1, false);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Awake")]
        static void LogKiln(ZNetScene __instance)
        {
            try
            {
                // A missing prefab or Smelter ends quietly, and any exception is swallowed so this
                // log line cannot break scene setup.
                var k = __instance.GetPrefab("charcoal_kiln")?.GetComponent<Smelter>();
                if (k == null) return;
                Plugin.Log.LogInfo("[Smeltery] charcoal kiln takes: "
                    + string.Join(", ", k.m_conversion.Where(c => c?.m_from != null)
                        .Select(c => c.m_from.gameObject.name))
                    + (On ? " (KilnPlainWoodOnly: plain Wood unless confirmed)" : ""));
            }
            catch { }
        }

        public static class Confirm
        {
            /// <summary>
            /// One shared window: Build creates root and text on the first Ask and they are reused;
            /// yes holds the action waiting on the open prompt.
            /// </summary>
            static GameObject root;
            static TextMeshProUGUI text;
            static System.Action yes;

            public static bool IsOpen => root != null && root.activeSelf;

            public static void Ask(ItemDrop.ItemData item, System.Action onYes) =>
                Ask(Core.Util.Loc(item.m_shared.m_name), onYes);

            public static void Ask(string itemName, System.Action onYes)
            {
                if (root == null) Build();
                // A second Ask while the window is open replaces the pending action, so only the
                // latest prompt's action runs on Yes.
                yes = onYes;
                text.text = "Are you sure you want to burn <color=#F5CC73><b>"
                    + itemName + "</b></color> into coal?\n"
                    + "<size=14><color=#999180>This kiln only takes plain Wood by "
                    + "itself (F7 › Smeltery › Kiln Plain Wood Only).</color></size>";
                root.SetActive(true);
                UI.UiFocus.Grab();
            }

            static void Close(bool ok)
            {
                if (root != null) root.SetActive(false);
                // The action is taken and cleared before it runs, so a second Close does nothing;
                // failures are logged as warnings instead of escaping the button callback.
                var y = yes; yes = null;
                if (ok) { try { y?.Invoke(); } catch (System.Exception e) { Plugin.Log.LogWarning("[Smeltery] kiln insert failed: " + e.Message); } }
            }

            // Opens over the kiln panel (sortingOrder 30020).
            static void Build()
            {
                root = new GameObject("HF_KilnConfirm",
                    typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler),
                    typeof(GraphicRaycaster));
                // Kept across scene loads, so root survives and Build runs only while root is
                // null.
                Object.DontDestroyOnLoad(root);
                var canvas = root.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 30020;
                var cs = root.GetComponent<CanvasScaler>();
                // Scales from a 1920 by 1080 reference, weighting width and height equally, so the
                // 560 by 250 window keeps its proportion at other resolutions.
                cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                cs.referenceResolution = new Vector2(1920f, 1080f);
                cs.matchWidthOrHeight = 0.5f;
                UI.HfCanvas.Register(cs);

                var win = Theme.Rect("Window", root.transform);
                Theme.Place(win, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                            Vector2.zero, new Vector2(560f, 250f));
                Gilded.WindowBg(win);

                var title = Theme.Rect("Title", win, new Vector2(0, 1), new Vector2(1, 1),
                    new Vector2(10, -58), new Vector2(-10, -10));
                Theme.TitleBarImg(title);
                // Dragging the title bar moves the whole window.
                title.gameObject.AddComponent<Draggable>().Target = win;
                var tl = Theme.Label(title, "BURN INTO COAL?", 24, Theme.Gold,
                    TextAlignmentOptions.Left, true);
                tl.rectTransform.offsetMin = new Vector2(16, 0);

                // Body fills the window minus 24 on each side, 76 at the bottom for the buttons
                // and 68 at the top for the title.
                text = Theme.Label(Theme.Rect("Body", win, Vector2.zero, Vector2.one,
                    new Vector2(24, 76), new Vector2(-24, -68)), "", 18, Theme.Text,
                    TextAlignmentOptions.Center, false);
                text.textWrappingMode = TextWrappingModes.Normal;

                var yesR = Theme.Rect("Yes", win);
                Theme.Place(yesR, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(-90, 20), new Vector2(150, 42));
                Widgets.Button(yesR, "Yes", () => Close(true), 17);
                var noR = Theme.Rect("No", win);
                Theme.Place(noR, new Vector2(0.5f, 0), new Vector2(0.5f, 0), new Vector2(90, 20), new Vector2(150, 42));
                Widgets.Button(noR, "No", () => Close(false), 17);

                root.AddComponent<Keys>();
                // Built hidden; Ask shows it.
                root.SetActive(false);
            }

            class Keys : MonoBehaviour
            {
                void Update()
                {
                    // Escape and a missing local player both cancel and never confirm; on Escape
                    // the current frame number is stored in SettingsPanel.SwallowEscapeFrame
                    // before closing.
                    if (Widgets.KeyDown(KeyCode.Escape))
                    {
                        SettingsPanel.SwallowEscapeFrame = Time.frameCount;
                        Close(false);
                    }
                    else if (Player.m_localPlayer == null) Close(false);
                }
            }
        }
    }
}
