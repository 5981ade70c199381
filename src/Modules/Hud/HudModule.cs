using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Ixrilio.Core;
using Ixrilio.UI;
using Object = UnityEngine.Object;

namespace Ixrilio.Modules.Hud
{
    /// <summary>
    /// The frame HUD. Builds every frame on one canvas, ticks and lays them out each frame, keeps
    /// the game's parts they replace switched off, and with Unlock Frames lets them be dragged to
    /// a new spot, which is saved to the frame's PosX/PosY.
    /// </summary>
    public class HudModule : Core.Module
    {
        public override string Name => "WarbandHUD";
        public override string DisplayName => "Warband HUD";
        public override string Description => "Player, target, party, buff and action-bar frames, cast bar, Hearth and power buttons, bag strips and map frames in place of the game's HUD";
        public override bool ClientOnly => true;

        public static ModOption<KeyCode> UnlockFramesKey;
        public static ModOption<bool> HideWithInventory;
        public static ModOption<bool> HideVanillaFrames;

        /// <summary>Unlock Frames: every movable frame shows its handle and can be dragged.</summary>
        public static bool EditMode { get; private set; }
        /// <summary>The frame under the pointer while a drag is under way, else null.</summary>
        public static HudElement Dragging { get; private set; }

        // Creation order is drawing order: later frames sit on top and are grabbed first.
        static readonly List<HudElement> elements = new();
        static GameObject canvas;
        static Canvas hf;

        protected override void BindOptions()
        {
            UnlockFramesKey = Options.Bind(Name, "UnlockFramesKey", KeyCode.F8,
                "Unlock the HUD frames and the game's windows to drag them into place; press again to lock them", false);
            HideWithInventory = Options.Bind(Name, "HideFramesWithInventory", true,
                "Hide the HUD frames while the inventory is open", false);
            HideVanillaFrames = Options.Bind(Name, "HideVanillaFrames", true,
                "Hide the game's own health, stamina, eitr, buff, hotbar and power elements where a frame takes their place", false);
            if (elements.Count == 0)
                elements.AddRange(new HudElement[]
                {
                    new PlayerFrame(), new TargetFrame(), new PartyFrames(), new BuffFrame(), new ActionBarFrame(),
                    new CastBar(), new HearthButton(), new PowerButton(), new TooltipStyle(), new BagFrames(),
                    new MinimapFrame(), new WorldMapFrame(),
                });
            foreach (var e in elements) e.BindOptions();
            VanillaFrames.Bind();
        }

        public override IEnumerable<Type> PatchClasses()
        {
            foreach (var t in base.PatchClasses()) yield return t;
            yield return typeof(CraftFilter.Patches);
        }

        protected override void OnEnable()
        {
            hf = ZoneResetModule.MakeCanvas("HF_Hud", 0, out canvas);
            // One frame that fails to build is left out; the others still come up.
            foreach (var e in elements)
                try { e.Create(canvas.transform); }
                catch (Exception ex) { Log.LogWarning($"[{Name}] {e.Title} could not be built: {ex.Message}"); }
            canvas.AddComponent<Runner>();
        }

        protected override void OnDisable()
        {
            SetEditMode(false);
            ShowReplaced();
            VanillaFrames.Restore();
            BagFrames.Restore();
            var gui = InventoryGui.instance;
            var bar = gui != null && gui.m_crafting != null ? gui.m_crafting.Find("HF_CraftFilter") : null;
            if (bar != null) Object.Destroy(bar.gameObject);
            if (canvas != null) Object.Destroy(canvas);
            canvas = null;
            hf = null;
        }

        /// <summary>Makes sure clicks reach UI: adds an event system when the scene has none.</summary>
        public static void EnsureEventSystem()
        {
            if (EventSystem.current != null) return;
            Object.DontDestroyOnLoad(new GameObject("HF_EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule)));
        }

        static void SetEditMode(bool on)
        {
            if (!on && Dragging != null) Drop();
            if (EditMode == on) return;
            EditMode = on;
            Util.Msg(on ? "Frames unlocked: drag them into place (Shift = no snapping), " + UnlockFramesKey.Value + " locks them" : "Frames locked");
        }

        sealed class Runner : MonoBehaviour
        {
            void Update()
            {
                var p = Player.m_localPlayer;
                // Frames are placed only in a world; leaving it locks them.
                if (p == null) SetEditMode(false);
                else if (UnlockFramesKey.Value != KeyCode.None && ZInput.GetKeyDown(UnlockFramesKey.Value, false) && !Util.Typing())
                    SetEditMode(!EditMode);

                var hud = global::Hud.instance;
                bool shown = p != null && hud != null && !hud.m_userHidden;
                foreach (var e in elements)
                {
                    if (e.Root == null) continue;
                    try
                    {
                        if (p != null && e.Enabled.Value) e.Tick(p);
                        e.Layout(shown);
                    }
                    catch (Exception ex) { Diag.Quiet("HudModule:" + e.Id, ex); }
                }
                // Ours first: a click on a frame's handle is not also a pick-up of a game window.
                if (EditMode) Drag();
                try { VanillaFrames.Tick(hf, EditMode); } catch (Exception ex) { Diag.Quiet("HudModule:vanilla", ex); }
                try { BuildInfoDock.Tick(elements); } catch (Exception ex) { Diag.Quiet("HudModule:dock", ex); }
                try { if (InventoryGui.instance != null) CraftFilter.Ensure(InventoryGui.instance); }
                catch (Exception ex) { Diag.Quiet("HudModule:craft", ex); }
            }
        }

        static Vector2 grabLocal, grabPos;

        // A press on a handle picks its frame up, the frame follows the pointer on an 8-unit grid
        // (Shift = free) and the release saves where it landed.
        static void Drag()
        {
            Vector2 mouse = ZInput.pointerPosition;
            if (Dragging == null && ZInput.GetKeyDown(KeyCode.Mouse0, false))
                for (int i = elements.Count - 1; i >= 0; i--)
                {
                    var e = elements[i];
                    var h = e.Handle;
                    if (h == null || !h.gameObject.activeInHierarchy) continue;
                    if (!RectTransformUtility.RectangleContainsScreenPoint(h, mouse, null)) continue;
                    if (!Local(e, mouse, out grabLocal)) continue;
                    Dragging = e;
                    grabPos = e.Root.anchoredPosition;
                    break;
                }
            if (Dragging == null) return;
            if (!ZInput.GetKey(KeyCode.Mouse0, false) || Dragging.Root == null) { Drop(); return; }
            if (!Local(Dragging, mouse, out var here)) return;
            var pos = grabPos + (here - grabLocal);
            if (!ZInput.GetKey(KeyCode.LeftShift, false))
                pos = new Vector2(Mathf.Round(pos.x / 8f) * 8f, Mathf.Round(pos.y / 8f) * 8f);
            Dragging.Root.anchoredPosition = pos;
        }

        static void Drop()
        {
            var e = Dragging;
            Dragging = null;
            if (e == null || e.Root == null) return;
            var pos = e.Root.anchoredPosition;
            if (e.PosX.Value != pos.x) e.PosX.Value = pos.x;
            if (e.PosY.Value != pos.y) e.PosY.Value = pos.y;
            Plugin.Log.LogInfo($"[HUD] {e.Title} moved to {e.PosX.Value:0},{e.PosY.Value:0}");
        }

        // The pointer in the frame's parent space, the space anchoredPosition is in.
        static bool Local(HudElement e, Vector2 screen, out Vector2 local)
        {
            local = default;
            var parent = e.Root != null ? e.Root.parent as RectTransform : null;
            return parent != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, null, out local);
        }

        // The game's parts a frame takes the place of, and the ones switched off for it.
        static readonly HashSet<Transform> replaced = new(), off = new();

        static void HideReplaced(global::Hud hud)
        {
            replaced.Clear();
            if (HideVanillaFrames.Value)
                foreach (var e in elements)
                    if (e.Root != null && e.Enabled.Value)
                        foreach (var t in e.Replaces(hud))
                            if (t != null) replaced.Add(t);
            foreach (var t in replaced)
                if (t.gameObject.activeSelf) t.gameObject.SetActive(false);
            // A part no frame replaces any more (its frame or the option turned off) comes back.
            foreach (var t in off)
                if (t != null && !replaced.Contains(t)) t.gameObject.SetActive(true);
            off.Clear();
            off.UnionWith(replaced);
        }

        static void ShowReplaced()
        {
            foreach (var t in off)
                if (t != null) t.gameObject.SetActive(true);
            off.Clear();
        }

        [HarmonyPatch]
        static class Patches
        {
            // The game keeps switching its own parts back on as it updates, so the replaced ones
            // are switched off again after each of its updates.
            [HarmonyPostfix, HarmonyPatch(typeof(global::Hud), "Update")]
            static void AfterHud(global::Hud __instance)
            {
                try { HideReplaced(__instance); }
                catch (Exception e) { Diag.Quiet("HudModule:replaced", e); }
            }

            [HarmonyPostfix, HarmonyPatch(typeof(UITooltip), "OnHoverStart")]
            static void Tip()
            {
                try { TooltipStyle.Skin(); }
                catch (Exception e) { Diag.Quiet("HudModule:tip", e); }
            }
        }

        // The item tooltip with the equipped item to compare; false leaves the game's own out.
        [HarmonyPatch]
        static class ItemTips
        {
            [HarmonyPrefix, HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
            static bool Tip(InventoryGrid __instance, ItemDrop.ItemData item, UITooltip tooltip) =>
                TooltipStyle.CreateTooltip(__instance, item, tooltip);
        }
    }
}
