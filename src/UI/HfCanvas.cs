using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Ixrilio.Core;

namespace Ixrilio.UI
{
    // One place decides what followed canvases render at — the game's GUI scale
    // (smallest-dimension fit), or the old fixed 1920x1080 fit. The scaler's match
    // is snapshotted on register and restored when following is off. Default ON.
    public static class HfCanvas
    {
        public static ModOption<bool> Follow;      // Follow game GUI scale
        private static readonly List<Entry> list = new List<Entry>();
        private static float lastFactor = -1f;
        /// <summary>
        /// guiAt is the time after which the cached GUI scale may be re-read; -1 forces a read on
        /// first use.
        /// </summary>
        private static float guiCached = 1f, guiAt = -1f;
        private static float nextCheck;
        private static int lastW = -1, lastH = -1;
        private static bool lastOn;

        internal static void Bind()
        {
            Follow = Options.Bind<bool>("UI", "FollowGameGuiScale", true,
                "Ixrilio windows and HUD follow the game's GUI scale (Settings › Accessibility › GUI scale), so they match vanilla's size on every screen shape. At 16:9 and 100 % nothing changes. Off = the old fixed 1920x1080 scaling",
                false);
            // Resetting lastFactor makes the next Tick treat the factor as changed too.
            Follow.Changed += _ => { lastFactor = -1f; ApplyAll(); };
        }

        internal static event Action Changed;      // fires after a re-apply — the HUD recentres on it

        public static void Register(CanvasScaler sc)
        {
            if (sc == null) return;
            // Duplicates are ignored so the original match value is not overwritten by one this
            // class already changed.
            for (int i = 0; i < list.Count; i++) if (list[i].S == sc) return;    // already registered
            var e = new Entry { S = sc, Match = sc.matchWidthOrHeight };
            list.Add(e);
            Apply(e, Factor());
        }

        private static float GameGuiScale()
        {
            if (Time.unscaledTime < guiAt) return guiCached;
            guiAt = Time.unscaledTime + 0.5f;
            // The preference is clamped to 0.5..3, and any failure reading it falls back to 1.
            try { guiCached = Mathf.Clamp(PlatformPrefs.GetFloat("GuiScale", 1f), 0.5f, 3f); }
            catch { guiCached = 1f; }
            return guiCached;
        }

        private static float Factor()
        {
            // Fits the smaller of the two axis ratios, then multiplies by the game's scale:
            // 2560x1080 at 1.25 gives min(1.333, 1) * 1.25 = 1.25. The 0.1 floor keeps a
            // zero-sized screen from collapsing the canvas.
            return Mathf.Max(0.1f,
                Mathf.Min(Screen.width / 1920f, Screen.height / 1080f) * GameGuiScale());
        }

        private static bool On { get { return Follow == null || Follow.Value; } }

        // For code-positioned overlays that can't rely on a CanvasScaler: the game's
        // GUI scale while following, 1 otherwise.
        public static float GuiScaleIfFollowing { get { return !On ? 1f : GameGuiScale(); } }

        private static void Apply(Entry e, float f)
        {
            var sc = e.S;
            if (sc == null) return;    // tracker drops it
            if (On)
            {
                if (sc.uiScaleMode != CanvasScaler.ScaleMode.ConstantPixelSize) sc.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                // The small tolerance avoids re-setting an unchanged factor and dirtying the
                // canvas layout.
                if (Mathf.Abs(sc.scaleFactor - f) > 0.0001f) sc.scaleFactor = f;
            }
            else if (sc.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize)
            {
                sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                sc.referenceResolution = new Vector2(1920f, 1080f);
                sc.matchWidthOrHeight = e.Match;
            }
        }

        private static void ApplyAll()
        {
            float f = Factor();
            // Walks backwards so removing destroyed scalers does not skip entries.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i].S == null) { list.RemoveAt(i); continue; }
                Apply(list[i], f);
            }
            lastFactor = f; lastW = Screen.width; lastH = Screen.height; lastOn = On;
            // Listener exceptions are swallowed so one failing subscriber cannot stop the re-apply
            // bookkeeping above.
            try { if (Changed != null) Changed(); } catch { }
        }

        // chokepoint re-apply (display switch / any missed caller); cheap 1 Hz gate
        internal static void Tick()
        {
            // Checks at most once a second, and not at all until a canvas is registered.
            if (list.Count == 0 || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 1f;
            if (Screen.width != lastW || Screen.height != lastH || On != lastOn ||
                Mathf.Abs(Factor() - lastFactor) > 0.0001f) ApplyAll();
        }

        private sealed class Entry
        {
            public CanvasScaler S;
            public float Match;
        }
    }
}
