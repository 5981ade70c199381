/*
 * Three HUD frames for the hearth cast and the guardian power, each built once in Build and
 * refreshed by Tick with the local player. HearthButton and PowerButton share the same 62-unit
 * slot with a darkening radial cooldown sweep and a timer laid out by CenterTimer. Both cache the
 * last shown minute, key and status effect so that text and tooltips are rewritten only when one
 * of those changes. CastBar draws HearthModule's cast progress with a seconds label, and clicking
 * the hearth slot calls HearthModule.TryCast.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Ixrilio.Core;
using Ixrilio.UI;

namespace Ixrilio.Modules.Hud
{
    public class HearthButton : HudElement
    {
        public override string Id => "HearthButton";
        public override string OpacityPanel => "Powers";
        public override string Title => "Hearth Button";
        public override Vector2 Anchor => new Vector2(0.5f, 0f);
        public override Vector2 DefaultPos => new Vector2(380f, 18f);

        HudSlot slot;
        Image sweep;
        bool iconSet;

        protected override void Build()
        {
            // Build clears the change caches so a rebuilt frame writes its key, timer and tooltip
            // on the first Tick; wasCasting starts true so that first Tick also writes the glow
            // color.
            iconSet = false;
            lastMinute = int.MinValue;
            lastKey = null;
            wasCasting = true;
            Root.sizeDelta = new Vector2(62f, 62f);
            slot = new HudSlot(Root, 62f, true, true);
            // A 65% black overlay filled radially from the top (origin 2 of Radial360),
            // counter-clockwise; Tick sets its fill to the share of cooldown left, so the shaded
            // part shrinks as the cooldown runs down.
            sweep = Theme.Img(Theme.Fill("Sweep", slot.Root, 5f), Theme.White, new Color(0f, 0f, 0f, 0.65f), false, false);
            sweep.type = Image.Type.Filled;
            sweep.fillMethod = Image.FillMethod.Radial360;
            sweep.fillOrigin = 2;
            sweep.fillClockwise = false;

            var hearth = Gilded.Hearth128;
            // With the hearth sprite present, the border is hidden, the icon grows 2 units past
            // each edge, and the sweep takes that sprite and the same bounds, so the shading
            // follows the art's shape.
            if (hearth != null)
            {
                slot.Border.enabled = false;
                var ir = slot.Icon.rectTransform;
                ir.offsetMin = new Vector2(-2f, -2f);
                ir.offsetMax = new Vector2(2f, 2f);
                sweep.sprite = hearth;
                var sr = sweep.rectTransform;
                sr.offsetMin = ir.offsetMin;
                sr.offsetMax = ir.offsetMax;
            }

            CenterTimer(slot);

            var btn = slot.Root.gameObject.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(HearthModule.TryCast);
        }

        protected override bool VisibleNow() => Plugin.Instance.Modules.IsEnabled<HearthModule>() && Player.m_localPlayer != null;

        /// <summary>
        /// Stretches the timer's parent over the slot 3 units in from each edge, raising the bottom
        /// above the key label when there is one: for a 62-unit slot that is ceil(16.12) + 3 = 20.
        /// Text auto-sizes from 10 to 20, and SetAsLastSibling draws it above the icon and sweep.
        /// PowerButton reuses this.
        /// </summary>
        internal static void CenterTimer(HudSlot s)
        {
            var pr = (RectTransform)s.Timer.transform.parent;
            float bottom = s.Key != null ? Mathf.Ceil(s.Root.sizeDelta.y * 0.26f) + 3f : 3f;
            pr.anchorMin = Vector2.zero;
            pr.anchorMax = Vector2.one;
            pr.offsetMin = new Vector2(3f, 3f);
            pr.offsetMax = new Vector2(-3f, -bottom);
            s.Timer.alignment = TextAlignmentOptions.Center;
            s.Timer.enableAutoSizing = true;
            s.Timer.fontSizeMin = 10f;
            s.Timer.fontSizeMax = 20f;
            s.Timer.color = new Color(1f, 0.92f, 0.6f);
            Theme.Outline(s.Timer, 0.30f, new Color32(0, 0, 0, 255));
            s.Timer.fontStyle = FontStyles.Bold;
            pr.SetAsLastSibling();
        }

        public override void Tick(Player p)
        {
            // The icon sprite is set on the first Tick after each Build, not in Build itself.
            if (!iconSet) 
            {
                slot.Icon.sprite = HearthstoneItem.Icon;
                iconSet = true;
            }

            string key = HearthModule.KeyLabel;
            float left = HearthModule.CooldownLeft;
            // Total is floored at 1 so the division never hits zero; 300 s left of 1200 gives a
            // fill of 0.25.
            float total = Mathf.Max(1f, HearthModule.CooldownTotal);

            sweep.fillAmount = left > 0 ? Mathf.Clamp01(left / total) : 0f;
            // Minutes left rounded up, or -1 when ready: 125 s gives 3, 119 s gives 2. The timer
            // text is rewritten only when this value or the key changes, so it refreshes at minute
            // boundaries.
            int minute = left > 0 ? Mathf.CeilToInt(left / 60f) : -1;

            // The key is compared by reference, so a new string with the same text still triggers
            // a rewrite.
            if (minute != lastMinute || (object)key != lastKey)
            {
                lastMinute = minute;
                lastKey = key;
                slot.Key.text = key;
                slot.Timer.text = left > 0 ? HearthModule.FormatTime(left) : "";
                slot.Durability.enabled = false;
                slot.SetTooltip("Hearthstone", HearthstoneItem.Tooltip());
            }

            bool casting = HearthModule.Casting;
            // While casting, the glow alpha pulses between 0.1 and 0.9; on the first tick after
            // the cast ends it is set once to 0, and later ticks skip the write.
            if (casting || wasCasting)
            {
                slot.Glow.color = new Color(1f, 0.80f, 0.30f, casting ? 0.5f + 0.4f * Mathf.Sin(Time.time * 6f) : 0f);
            }

            wasCasting = casting;
        }

        int lastMinute = int.MinValue;
        string lastKey;
        bool wasCasting = true;
    }

    public class PowerButton : HudElement
    {
        public override string Id => "PowerButton";
        public override string OpacityPanel => "Powers";
        public override string Title => "Forsaken Power";
        public override Vector2 Anchor => new Vector2(0.5f, 0f);
        public override Vector2 DefaultPos => new Vector2(-380f, 18f);
        /// <summary>
        /// Yields the game HUD's guardian power root as the transform this frame replaces; the base
        /// class yields none.
        /// </summary>
        public override System.Collections.Generic.IEnumerable<UnityEngine.Transform> Replaces(global::Hud h)
        {
            yield return h.m_gpRoot;
        }

        HudSlot slot;
        Image sweep;
        TextMeshProUGUI name;
        StatusEffect lastSe;

        protected override void Build()
        {
            lastSe = null;
            lastMinute = int.MinValue;
            Root.sizeDelta = new Vector2(62f, 62f);
            slot = new HudSlot(Root, 62f, true, true);
            sweep = Theme.Img(Theme.Fill("Sweep", slot.Root, 5f), Theme.White, new Color(0f, 0f, 0f, 0.65f), false, false);
            sweep.type = Image.Type.Filled;
            sweep.fillMethod = Image.FillMethod.Radial360;
            sweep.fillOrigin = 2;
            sweep.fillClockwise = false;
            HearthButton.CenterTimer(slot);
            var n = Theme.Rect("Name", Root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(-70f, 2f), new Vector2(70f, 20f));
            name = Theme.Label(n, "", 13f, Theme.Parchment, TextAlignmentOptions.Bottom);
        }

        /// <summary>
        /// The cached label for the "GP" binding, "F" until a lookup returns one; gpKeyAt is the
        /// earliest unscaled time the next lookup may run.
        /// </summary>
        string gpKey = "F";
        float gpKeyAt = -1f;

        /// <summary>
        /// Looks the binding up at most once every 2 seconds of unscaled time and localizes it when
        /// Localization exists; an empty result or an exception keeps the old label. It returns
        /// true only when the label text changed, which makes Tick rewrite the key and tooltip.
        /// </summary>
        bool RefreshGpKey()
        {
            if (Time.unscaledTime < gpKeyAt) return false;
            gpKeyAt = Time.unscaledTime + 2f;
            string nk = gpKey;
            try
            {
                var zi = ZInput.instance;
                if (zi != null)
                {
                    string raw = zi.GetBoundKeyString("GP", true);
                    if (!string.IsNullOrEmpty(raw)) nk = Localization.instance != null ? Localization.instance.Localize(raw) : raw;
                }
            }
            catch (System.Exception e) { Diag.Quiet("HearthFrames:95", e); }
            if (nk == gpKey) return false;
            gpKey = nk;
            return true;
        }

        /// <summary>
        /// Shown only while the local player has a guardian power; Tick returns early without it.
        /// </summary>
        protected override bool VisibleNow()
        {
            var p = Player.m_localPlayer;
            if (p == null) return false;
            p.GetGuardianPowerHUD(out StatusEffect se, out _);
            return se != null;
        }

        public override void Tick(Player p)
        {
            p.GetGuardianPowerHUD(out StatusEffect se, out float cd);
            if (se == null) return;
            // cd is the seconds left; the sweep and minute rule match HearthButton, with the
            // effect's full cooldown floored at 1.
            float total = Mathf.Max(1f, se.m_cooldown);
            sweep.fillAmount = cd > 0 ? Mathf.Clamp01(cd / total) : 0f;
            int minute = cd > 0 ? Mathf.CeilToInt(cd / 60f) : -1;
            bool keyChanged = RefreshGpKey();

            // Icon, name and durability change only with a new status effect object, and the key
            // only on a rebind. Tint, timer and tooltip follow any of the three changes: grey with
            // "Ready in" and the time while cooling, or white with the key when ready.
            if (se != lastSe || minute != lastMinute || keyChanged)
            {
                if (se != lastSe)
                {
                    slot.Icon.sprite = se.m_icon;
                    slot.Key.text = gpKey;
                    locName = Core.Util.Loc(se.m_name);
                    name.text = locName;
                    slot.Durability.enabled = false;
                }
                if (keyChanged)
                {
                    slot.Key.text = gpKey;
                }
                lastSe = se;
                lastMinute = minute;
                slot.Icon.color = cd > 0 ? new Color(0.6f, 0.6f, 0.6f) : Color.white;
                string txt = cd > 0 ? HearthModule.FormatTime(cd) : "";
                slot.Timer.text = txt;
                slot.SetTooltip(locName, cd > 0 ? "Ready in " + txt : "Ready · press " + gpKey);
            }
        }

        int lastMinute = int.MinValue;
        string locName = "";
    }

    public class CastBar : HudElement
    {
        public override string Id => "CastBar";
        public override string Title => "Cast Bar";
        public override Vector2 Anchor => new Vector2(0.5f, 0f);
        public override Vector2 DefaultPos => new Vector2(0f, 220f);

        HudBar bar;

        protected override void Build()
        {
            Root.sizeDelta = new Vector2(340f, 30f);
            var bg = Theme.Fill("Bg", Root, -4f);
            Theme.Shadow(Theme.Img(bg, Theme.Frame, Color.white, true, true), 4f);
            bar = new HudBar(Root, Theme.Gold, 22f, 15f);
            bar.Root.anchorMin = Vector2.zero;
            bar.Root.anchorMax = Vector2.one;
            bar.Root.offsetMin = new Vector2(4f, 4f);
            bar.Root.offsetMax = new Vector2(-4f, -4f);
            var caption = bar.Root.GetComponentInChildren<TextMeshProUGUI>(true);
            if (caption != null)
            {
                // Placing the plate at the caption's sibling index pushes the caption one place
                // later, so the caption draws on top of the plate.
                var plateRect = Theme.Rect("CaptionPlate", bar.Root);
                Theme.Place(plateRect, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(150f, 20f));
                Theme.Img(plateRect, Gilded.Input ?? Theme.Slot, new Color32(14, 10, 6, 204), true, false);
                plateRect.SetSiblingIndex(caption.transform.GetSiblingIndex());

                caption.alignment = TextAlignmentOptions.Center;
                caption.margin = Vector4.zero;
                caption.color = Theme.Parchment;
                Theme.Outline(caption, 0.32f, new Color32(10, 6, 2, 255));
                caption.fontSharedMaterial = Theme.UnderlayPreset(caption.fontSharedMaterial, new Color(0f, 0f, 0f, 0.85f), 0.6f, -0.6f, 0.35f, 0.15f);
            }
        }

        /// <summary>
        /// Shown only while HearthModule reports a cast.
        /// </summary>
        protected override bool VisibleNow() => HearthModule.Casting;

        /// <summary>
        /// Caches the remaining tenths of a second so the label string is rebuilt only when the
        /// shown value changes.
        /// </summary>
        int lastT10 = int.MinValue;
        string castLabel = "";

        public override void Tick(Player p)
        {
            // Remaining cast time in tenths, rounded up: progress 0.25 of a 10 s cast gives 75,
            // shown as "Hearth  7.5s".
            int t10 = Mathf.CeilToInt((1f - HearthModule.CastProgress) * HearthModule.CastDuration * 10f);
            if (t10 != lastT10)
            {
                lastT10 = t10;
                castLabel = "Hearth  " + (t10 / 10) + "." + (t10 % 10) + "s";
            }
            bar.Set(HearthModule.CastProgress, castLabel, 10f);
        }
    }
}
