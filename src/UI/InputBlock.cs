using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using HarmonyLib;
using Object = UnityEngine.Object;

namespace Ixrilio.UI
{
    // InputBlock: while ANY Ixrilio panel is open everything outside it freezes — the
    // game treats our panels as an open menu, the camera leaves the cursor free and the
    // pause menu stays shut.
    [HarmonyPatch]
    internal static class InputBlock
    {
        private static readonly AccessTools.FieldRef<GameObject> tooltipObj =
            AccessTools.StaticFieldRefAccess<GameObject>(AccessTools.Field(typeof(UITooltip), "m_tooltip"));

        private static bool Blocking
        {
            get
            {
                // Adding a new modal panel means adding its open flag here, or game input will not
                // freeze while it is shown.
                return SettingsPanel.IsOpen || Modules.Hud.HudModule.EditMode || ItemPicker.AnyOpen
                    || Modules.ZoneResetModule.DialogOpen || Modules.BackpackModule.PromptOpen
                    || Modules.DyeModule.PanelOpen
                    || Modules.FermenterModule.PanelOpen || Modules.HomesteadModule.BpWindow.IsOpen
                    || Modules.SignStyleModule.Editor.IsOpen || Modules.HomesteadModule.UnpackWindow.IsOpen
                    || Modules.HomesteadModule.PackSummary.IsOpen || Modules.KilnGuard.Confirm.IsOpen
                    || Modules.KeyBindingsModule.Window.IsOpen || Modules.TradeModule.TradeWindow.IsOpen
                    || Modules.LongshipHarborModule.HarborWindow.IsOpen
                    || StringEditor.IsOpen || ConfirmDialog.IsOpen
                    || Modules.ShipStyleModule.Picker.IsOpen || Modules.SocialModule.SocialWindow.IsOpen
                    || Modules.Sail.Ledger.IsOpen || Modules.TamerModule.StableWindow.IsOpen;
            }
        }

        internal static bool Any { get { return Blocking; } }

        // any of OUR panels counts as the game's "something's open"
        [HarmonyPostfix, HarmonyPatch(typeof(Menu), nameof(Menu.IsVisible))]
        private static void Visible(ref bool __result) { if (Blocking) __result = true; }

        [HarmonyPostfix, HarmonyPatch(typeof(Menu), nameof(Menu.IsActive))]
        private static void Active(ref bool __result) { if (Blocking) __result = true; }

        // Re-point the tooltip to the hovered element's root canvas at show time, keep it
        // on top, and let it never catch the pointer.
        [HarmonyPostfix, HarmonyPatch(typeof(UITooltip), "OnHoverStart")]
        private static void Reparent(UITooltip __instance)
        {
            // The tooltip is a static field on UITooltip, reached through a field reference.
            var tt = tooltipObj();
            if (tt == null) return;
            var canvas = __instance.GetComponentInParent<Canvas>();
            if (canvas == null) return;
            var root = canvas.rootCanvas.transform;
            // Parenting to the hovered element's root canvas keeps the tooltip in the same sort
            // layer as that element.
            if (tt.transform.parent != root) tt.transform.SetParent(root, false);
            tt.transform.SetAsLastSibling();
            var cg = tt.GetComponent<CanvasGroup>() ?? tt.AddComponent<CanvasGroup>();
            // The tooltip must not take raycasts, or it would steal hover from the element under
            // it and flicker.
            cg.blocksRaycasts = false;
            cg.interactable = false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static bool Cursor() { if (!Blocking) return true; if (EventSystem.current == null) UiFocus.Grab(); ZCursor.LockState = CursorLockMode.None; ZCursor.Show(); return false; }

        [HarmonyPrefix, HarmonyPatch(typeof(Menu), "Update")]
        private static bool NoPauseMenu() { return !Blocking && SettingsPanel.SwallowEscapeFrame != Time.frameCount; }
    }
}
