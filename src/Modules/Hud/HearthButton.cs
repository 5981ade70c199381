/*
 * Drives the hearth cast button on the HUD. Build makes a 62 px slot with a radial cooldown sweep
 * and a centred timer, and adds a Button whose click calls HearthModule.TryCast. Tick reads the
 * cooldown, key label and cast state from HearthModule each frame. The sweep is updated on every
 * call, while the key, timer, tooltip and cast glow are rewritten only when their inputs change.
 * CenterTimer is also used by PowerButton to style its timer the same way.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Ixrilio.UI;
using Ixrilio.Core;

namespace Ixrilio.Modules.Hud
{
    /// <summary>
    /// The hearth cast button: icon, hotkey, cooldown sweep and timer; clicking it casts.
    /// </summary>
    public class HearthButton : HudElement
    {
        public override string Id { get { return "HearthButton"; } }
        public override string Title { get { return "Hearth Button"; } }
        public override Vector2 Anchor { get { return new Vector2(0.5f, 0f); } }
        public override Vector2 DefaultPos { get { return new Vector2(380f, 18f); } }

        HudSlot slot;
        Image sweep;
        bool iconSet;
        int lastMinute = int.MinValue;
        string lastKey;

        protected override void Build()
        {
            // Resetting the cached values makes the first Tick after a rebuild rewrite the icon,
            // key, timer and tooltip. wasCasting = true forces one glow write, which clears the
            // glow.
            iconSet = false; lastMinute = int.MinValue; lastKey = null; wasCasting = true;
            Root.sizeDelta = new Vector2(62f, 62f);
            slot = new HudSlot(Root, 62f, background: true, frame: true);

            // Cooldown sweep drawn inside the slot.
            sweep = Theme.Img(Theme.Fill("Sweep", slot.Root, 5f), Theme.White,
                new Color(0f, 0f, 0f, 0.65f));
            sweep.type = Image.Type.Filled;
            sweep.fillMethod = Image.FillMethod.Radial360;
            sweep.fillOrigin = (int)Image.Origin360.Top;
            // The slot is fully covered at fillAmount 1, and the covered area unwinds from the top
            // as the cooldown runs out.
            sweep.fillClockwise = false;

            // With the gilded hearth art: hide the slot border, inset the icon, and give the
            // sweep that art's sprite and the icon's rect.
            var hearthSpr = Gilded.Hearth128;
            if (hearthSpr != null)
            {
                slot.Border.enabled = false;
                RectTransform ir = slot.Icon.rectTransform;
                ir.offsetMin = new Vector2(-2f, -2f); ir.offsetMax = new Vector2(2f, 2f);
                sweep.sprite = hearthSpr;
                RectTransform sr = sweep.rectTransform;
                // The sweep takes the icon's enlarged rect, so the dark overlay lines up with the
                // art it shades.
                sr.offsetMin = ir.offsetMin; sr.offsetMax = ir.offsetMax;
            }

            // Cooldown timer centred over the slot.
            CenterTimer(slot);

            var b = slot.Root.gameObject.AddComponent<Button>();
            // Transition None means the button adds no tint on hover or press, and it only routes
            // clicks to TryCast.
            b.transition = Selectable.Transition.None;
            b.onClick.AddListener(HearthModule.TryCast);
        }

        protected override bool VisibleNow()
        {
            // Unlike the cast bar, the button stays visible whenever the hearth module is enabled
            // and a local player exists.
            return Plugin.Instance.Modules.IsEnabled<HearthModule>() && Player.m_localPlayer != null;
        }

        /// <summary>Centres the timer label over the whole slot: bold, auto-sized, outlined,
        /// and drawn above the border.</summary>
        internal static void CenterTimer(HudSlot s)
        {
            // The timer's parent rect is stretched over the whole slot with a 3 px inset.
            RectTransform lab = (RectTransform)s.Timer.transform.parent;
            lab.anchorMin = Vector2.zero; lab.anchorMax = Vector2.one;
            lab.offsetMin = new Vector2(3f, 3f); lab.offsetMax = new Vector2(-3f, -3f);
            s.Timer.alignment = TextAlignmentOptions.Center;
            s.Timer.enableAutoSizing = true;
            s.Timer.fontSizeMin = 10f; s.Timer.fontSizeMax = 20f;
            s.Timer.color = new Color(1f, 0.92f, 0.6f);
            Theme.Outline(s.Timer, 0.3f, new Color32(0, 0, 0, 255));
            s.Timer.fontStyle = FontStyles.Bold;
            lab.SetAsLastSibling();    // draw above the border
        }

        public override void Tick(Player p)
        {
            // The icon sprite is set once per Build, on the first Tick.
            if (!iconSet) { slot.Icon.sprite = HearthstoneItem.Icon; iconSet = true; }

            string key = HearthModule.KeyLabel;
            float cd = HearthModule.CooldownLeft;
            // The divisor is floored at 1, so a zero or tiny total cannot blow up the ratio.
            float cdMax = Mathf.Max(1f, HearthModule.CooldownTotal);
            // For example, 300 s left of a 1200 s cooldown fills 0.25 of the sweep.
            sweep.fillAmount = cd > 0f ? Mathf.Clamp01(cd / cdMax) : 0f;

            // Remaining whole minutes, rounded up, with -1 when the button is ready. For example,
            // 61 s gives 2. The timer text therefore refreshes only when this bucket changes.
            int t = cd > 0f ? Mathf.CeilToInt(cd / 60f) : -1;
            // ReferenceEquals compares string instances, so a new key string with the same text
            // still triggers a rewrite.
            if (t != lastMinute || !ReferenceEquals(key, lastKey))
            {
                lastMinute = t; lastKey = key;
                slot.Key.text = key;
                slot.Timer.text = cd > 0f ? HearthModule.FormatTime(cd) : "";
                slot.Durability.enabled = false;
                slot.SetTooltip("Hearthstone", HearthstoneItem.Tooltip());
            }

            bool casting = HearthModule.Casting;
            // The glow is written while casting and on one more tick after the cast ends, which
            // sets its alpha to 0; after that, the write is skipped.
            if (casting || wasCasting)
            {
                // The alpha pulses between 0.1 and 0.9 on scaled time.
                slot.Glow.color = new Color(1f, 0.8f, 0.3f,
                    casting ? 0.5f + 0.4f * Mathf.Sin(Time.time * 6f) : 0f);
            }
            wasCasting = casting;
        }

        bool wasCasting = true;
    }
}
