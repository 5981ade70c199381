using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Ixrilio.Modules
{
    /// <summary>World renew. Of this module only its registration and, among the Notices panels, the
    /// "world-renew warning" are left: what renews the world, when, and what raises the warning are not. So it
    /// holds the warning alone: a banner across the top of the screen, faded with the Notices panel.</summary>
    public class WorldRenewModule : Core.Module
    {
        public override string Name => "WorldRenew";

        static GameObject go;
        static TextMeshProUGUI text;

        protected override void BindOptions() { }
        protected override void OnDisable() => Warn(null);

        /// <summary>Shows the world-renew warning with this text; an empty text takes it down.</summary>
        public static void Warn(string message)
        {
            if (string.IsNullOrEmpty(message)) { if (go != null) go.SetActive(false); return; }
            if (go == null) Build();
            text.text = message;
            go.SetActive(true);
        }

        static void Build()
        {
            go = new GameObject("HF_ResetZoneHud", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            Object.DontDestroyOnLoad(go);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 29000;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            HfCanvas.Register(scaler);

            var bar = Theme.Rect("Warning", go.transform);
            Theme.Place(bar, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -90f), new Vector2(760f, 56f));
            Theme.Img(bar, Theme.Frame, Color.white, true, false);
            PanelOpacity.Attach(bar.gameObject, "Notices", false);
            text = Theme.Label(bar, "", 18f, Theme.BadWorld, TextAlignmentOptions.Center, true);
            GildedUIModule.TypeNow(go);
        }
    }
}
