/*
 * Shows the Forsaken (guardian) power on the HUD in place of vanilla's m_gpRoot. The power's icon,
 * key, cooldown sweep, centred timer and name are all read from Player.GetGuardianPowerHUD. Tick
 * updates the sweep every call. It rewrites the icon, name, key, timer and tooltip only when the
 * power changes, the cooldown minute changes, or the throttled key lookup in RefreshGpKey finds a
 * new binding.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Ixrilio.UI;
using Ixrilio.Core;

namespace Ixrilio.Modules.Hud
{
    /// <summary>
    /// Forsaken Power readout: the power's icon, its key, cooldown sweep, and its name.
    /// Replaces vanilla's <c>m_gpRoot</c>.
    /// </summary>
    public class PowerButton : HudElement
    {
        public override string Id { get { return "PowerButton"; } }
        public override string Title { get { return "Forsaken Power"; } }
        public override Vector2 Anchor { get { return new Vector2(0.5f, 0f); } }
        public override Vector2 DefaultPos { get { return new Vector2(-380f, 18f); } }
        /// <summary>
        /// Yields the vanilla guardian power root that this element stands in for.
        /// </summary>
        public override IEnumerable<Transform> Replaces(global::Hud h) { yield return h.m_gpRoot; }

        HudSlot slot;
        Image sweep;
        TextMeshProUGUI name;
        StatusEffect lastSe;
        int lastMinute = int.MinValue;
        string locName = "", gpKey = "F";
        /// <summary>
        /// A starting time of -1 lets the first RefreshGpKey read the binding at once.
        /// </summary>
        float gpKeyAt = -1f;

        protected override void Build()
        {
            lastSe = null; lastMinute = int.MinValue;
            Root.sizeDelta = new Vector2(62f, 62f);
            slot = new HudSlot(Root, 62f, background: true, frame: true);

            sweep = Theme.Img(Theme.Fill("Sweep", slot.Root, 5f), Theme.White,
                new Color(0f, 0f, 0f, 0.65f));
            sweep.type = Image.Type.Filled;
            sweep.fillMethod = Image.FillMethod.Radial360;
            sweep.fillOrigin = (int)Image.Origin360.Top;
            sweep.fillClockwise = false;

            // Timer centred over the slot, as on the hearth button.
            HearthButton.CenterTimer(slot);

            RectTransform nr = Theme.Rect("Name", Root, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(-70f, 2f), new Vector2(70f, 20f));
            name = Theme.Label(nr, "", 13f, Theme.Parchment, TextAlignmentOptions.CenterGeoAligned, bold: true);
        }

        /// <summary>Re-reads the bound key at most every 2 s; true only when it changed. Keeps
        /// 'F' until a binding is found.</summary>
        bool RefreshGpKey()
        {
            if (Time.unscaledTime < gpKeyAt) return false;
            // Lookups are throttled to one every 2 s of unscaled time, so pausing does not stall
            // them.
            gpKeyAt = Time.unscaledTime + 2f;
            string k = gpKey;
            try
            {
                ZInput inp = ZInput.instance;
                if (inp != null)
                {
                    // The binding named "GP" is localized when Localization exists.
                    string bound = inp.GetBoundKeyString("GP", true);
                    if (!string.IsNullOrEmpty(bound))
                        k = Localization.instance != null ? Localization.instance.Localize(bound) : bound;
                }
            }
            catch { }
            // An exception or an empty binding leaves k at the old key, so the method reports no
            // change.
            if (k == gpKey) return false;
            gpKey = k;
            return true;
        }

        protected override bool VisibleNow()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            p.GetGuardianPowerHUD(out StatusEffect se, out _);
            // The button is visible only while the player has a guardian power status effect.
            return se != null;
        }

        public override void Tick(Player p)
        {
            p.GetGuardianPowerHUD(out StatusEffect se, out float cd);
            // Returns early without a power, matching VisibleNow.
            if (se == null) return;

            // For example, 600 s left of a 1200 s cooldown fills half the sweep.
            float max = Mathf.Max(1f, se.m_cooldown);
            sweep.fillAmount = cd > 0f ? Mathf.Clamp01(cd / max) : 0f;

            // Whole minutes left, rounded up, or -1 when ready. Together with the checks below,
            // this limits the text rewrites to about one per minute.
            int t = cd > 0f ? Mathf.CeilToInt(cd / 60f) : -1;
            bool keyChanged = RefreshGpKey();
            if (se != lastSe || t != lastMinute || keyChanged)
            {
                // Only a different power resets the icon, key, name and durability display.
                if (se != lastSe)
                {
                    slot.Icon.sprite = se.m_icon;
                    slot.Key.text = gpKey;
                    locName = Util.Loc(se.m_name);
                    name.text = locName;
                    slot.Durability.enabled = false;
                }
                if (keyChanged) slot.Key.text = gpKey;
                lastSe = se; lastMinute = t;

                // The icon is greyed to 0.6 while the power cools down.
                slot.Icon.color = cd > 0f ? new Color(0.6f, 0.6f, 0.6f) : Color.white;
                string left = cd > 0f ? HearthModule.FormatTime(cd) : "";
                slot.Timer.text = left;
                // The tooltip shows the time left, or the key to press when the power is ready.
                slot.SetTooltip(locName, cd > 0f ? "Ready in " + left : "Ready · press " + gpKey);
            }

        }
    }
}
