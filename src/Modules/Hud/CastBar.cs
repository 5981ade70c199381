/*
 * Shows the hearth cast as a HUD element. Build lays out a framed 340×30 root that holds a gold
 * HudBar, with a dark plate behind the bar's label. VisibleNow keeps the element shown only while
 * HearthModule reports a cast. Tick fills the bar from the cast progress and labels it with the
 * remaining time in tenths of a second.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Ixrilio.UI;
using Ixrilio.Core;

namespace Ixrilio.Modules.Hud
{
    /// <summary>The hearth cast bar: a framed progress bar with the remaining cast time.</summary>
    public class CastBar : HudElement
    {
        public override string Id { get { return "CastBar"; } }
        public override string Title { get { return "Cast Bar"; } }
        public override Vector2 Anchor { get { return new Vector2(0.5f, 0f); } }
        public override Vector2 DefaultPos { get { return new Vector2(0f, 220f); } }

        HudBar bar;
        /// <summary>
        /// int.MinValue matches no real tenth count, so the first Tick always builds the label.
        /// </summary>
        int lastT10 = int.MinValue;
        string castLabel = "";

        protected override void Build()
        {
            Root.sizeDelta = new Vector2(340f, 30f);
            RectTransform bg = Theme.Fill("Bg", Root, -4f);      // backing frame
            Theme.Shadow(Theme.Img(bg, Theme.Frame, new Color(1f, 1f, 1f, 1f), true, true), 4f);

            bar = new HudBar(Root, Theme.Gold, 22f, 15f);
            bar.Root.anchorMin = Vector2.zero; bar.Root.anchorMax = Vector2.one;
            // Insets the bar 4 px on every side, so the 30 px root leaves 22 px of height, the
            // height the bar was created with.
            bar.Root.offsetMin = new Vector2(4f, 4f); bar.Root.offsetMax = new Vector2(-4f, -4f);

            // A dark caption plate behind the bar's label keeps the text readable.
            TextMeshProUGUI lbl = bar.Root.GetComponentInChildren<TextMeshProUGUI>(true);
            if (lbl != null)
            {
                RectTransform pl = Theme.Rect("CaptionPlate", bar.Root);
                Theme.Place(pl, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(124f, 18f));
                // Falls back to the plain slot sprite when the gilded input art is missing.
                Theme.Img(pl, Gilded.Input ?? Theme.Slot,
                    new Color32(14, 10, 6, 179), true, false);
                // Giving the plate the label's sibling index moves the label one place later, so
                // the plate is drawn behind the text.
                pl.SetSiblingIndex(lbl.transform.GetSiblingIndex());
            }
        }

        protected override bool VisibleNow() { return HearthModule.Casting; }

        public override void Tick(Player p)
        {
            // Remaining time in whole tenths of a second, rounded up. For example, progress 0.25
            // of a 10 s cast gives 7.5 s, so t10 is 75 and the label reads "Hearth  7.5s".
            int t10 = Mathf.CeilToInt((1f - HearthModule.CastProgress) * HearthModule.CastDuration * 10f);
            // The label string is rebuilt only when the tenth count changes, not on every frame.
            if (t10 != lastT10) { lastT10 = t10; castLabel = "Hearth  " + (t10 / 10) + "." + (t10 % 10) + "s"; }
            bar.Set(HearthModule.CastProgress, castLabel, 10f);
        }
    }
}
