using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules.Knarr
{
    /// <summary>
    /// The anchor badge beside the game's ship controls while the local player steers a Knarr
    /// (ShowAnchorStatus): anchored or under way, "dropping" while a dropped anchor still drags
    /// the hull to a stop, "weighing" just after it is raised, and the key that flips it.
    /// Display only; it never touches the anchor.
    /// </summary>
    internal static class KnarrAnchorChip
    {
        private const float Weighing = 2f;   // seconds "weighing anchor" shows after a raise
        private const float Still = 0.3f;    // m/s under which a dropped anchor holds the hull

        private static RectTransform root;
        private static TextMeshProUGUI title, hint;
        private static global::Hud forHud;
        private static Ship steered;
        private static float raisedAt = -99f;
        private static bool hooked;

        /// <summary>Follows the option and the anchor's flips; once per session, however often the module is enabled.</summary>
        internal static void HookOptions()
        {
            if (hooked) return;
            hooked = true;
            K.ShowAnchorStatus.Changed += on =>
            {
                if (!on) { DestroyAll(); return; }
                Player p = Player.m_localPlayer;
                if (p != null) OnStartSteering(p.GetControlledShip());
            };
            KnarrAnchor.Changed += (s, dropped) =>
            {
                if (s == null || s != steered) return;
                if (!dropped) raisedAt = Time.time;
                Refresh();
            };
        }

        internal static void OnStartSteering(Ship s)
        {
            steered = s != null && s.GetComponent<KnarrAnchor>() != null ? s : null;
            if (steered == null || !K.ShowAnchorStatus.Value || !K.AnchorEnabled.Value) { Hide(); return; }
            var hud = global::Hud.instance;
            if (hud == null || hud.m_shipHudRoot == null) return;
            // A new Hud means the old chip hangs off a hierarchy that is gone.
            if (root == null || forHud != hud) Build(hud);
            root.gameObject.SetActive(true);
            Refresh();
        }

        internal static void Hide()
        {
            steered = null;
            if (root != null) root.gameObject.SetActive(false);
        }

        internal static void DestroyAll()
        {
            steered = null;
            if (root != null) Object.Destroy(root.gameObject);
            root = null; forHud = null; title = hint = null;
        }

        private static void Build(global::Hud hud)
        {
            DestroyAll();
            forHud = hud;
            root = Theme.Rect("HF_AnchorChip", hud.m_shipHudRoot.transform);
            // To the right of the wind rose and sail controls.
            Theme.Place(root, new Vector2(0.5f, 0.5f), new Vector2(0f, 0.5f), new Vector2(150f, 0f), new Vector2(190f, 52f));
            Theme.Img(root, Theme.Slot, Color.white, true, false);
            title = Theme.Label(Theme.Rect("Title", root, new Vector2(0f, 0.5f), Vector2.one, new Vector2(10f, 0f), new Vector2(-10f, -4f)), "", 17, Theme.Gold, TextAlignmentOptions.Left, true);
            hint = Theme.Label(Theme.Rect("Hint", root, Vector2.zero, new Vector2(1f, 0.5f), new Vector2(10f, 4f), new Vector2(-10f, 0f)), "", 13, Theme.TextDim, TextAlignmentOptions.Left, false);
            root.gameObject.AddComponent<Ticker>();
        }

        private static void Refresh()
        {
            if (root == null || steered == null) return;
            bool dropped = KnarrAnchor.IsDropped(steered);
            var body = steered.GetComponent<Rigidbody>();
            Vector3 v = body != null ? body.linearVelocity : Vector3.zero;
            v.y = 0f;
            string state = dropped
                ? (v.magnitude > Still ? "hf_knarr_anchor_dropping" : "hf_knarr_anchored")
                : (Time.time - raisedAt < Weighing ? "hf_knarr_anchor_weighing" : "hf_knarr_underway");
            string key = K.AnchorKey.Value != KeyCode.None ? Theme.KeyName(K.AnchorKey.Value) : Util.Loc("$KEY_AltPlace + $KEY_Use");
            title.text = KnarrLoc.L(state);
            hint.text = string.Format(KnarrLoc.L(dropped ? "hf_knarr_anchor_hint_raise" : "hf_knarr_anchor_hint_drop"), key)
                + "  ·  " + KnarrLoc.L(dropped ? "hf_knarr_hint_holding" : "hf_knarr_hint_sailsfree");
        }

        // Keeps the settling states current while the chip shows; gone with the steering.
        private sealed class Ticker : MonoBehaviour
        {
            private float next;

            private void Update()
            {
                if (Time.time < next) return;
                next = Time.time + 0.25f;
                if (steered == null) { Hide(); return; }
                Refresh();
            }
        }
    }
}
