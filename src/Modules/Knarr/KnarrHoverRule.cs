/*
 * Holds two separate helpers. One is a pure test that decides whether an outer hull piece lies
 * inside a box around the ship. The other swaps the HUD's full and half sail icons for Knarr
 * sprites while a Knarr is steered. It records each replaced image's original sprite and aspect
 * flag in a shared list, and Restore writes them back. OnSteer always restores before swapping, so
 * swaps never stack.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules.Knarr
{
    // Hides an outer hull piece inside the box around the ship, never deck
    // pieces and never our own.
    public static class KnarrHoverRule
    {
        /// <summary>
        /// Bounds are inclusive: x in ±halfX, y from -2 to 7.8, z padded by 3 past each end.
        /// Example: zAft = -10 and zFore = 12 accept z from -13 to 15.
        /// </summary>
        public static bool Hide(bool ext, bool ours, bool deck, float x, float y, float z, float halfX, float zAft, float zFore)
        {
            if (!ext || ours || deck) return false;
            bool wide = x >= -halfX && x <= halfX;
            bool above = y >= -2f && y <= 7.8f;
            bool along = z >= zAft - 3f && z <= zFore + 3f;
            return wide && above && along;
        }
    }

    // Swaps the HUD sail icons while a Knarr is steered and restores them afterwards.
    internal static class KnarrHudSail
    {
        private static Sprite s_full, s_half;
        private static bool s_logged;

        private static Sprite Load(string n)
        {
            var t = Looks.LoadAsset(n, false);
            // A texture that fails to load yields no sprite, and Swap then leaves that image
            // untouched.
            if (t == null) return null;
            t.filterMode = FilterMode.Trilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            // The sprite covers the whole texture, pivots at the centre and uses 100 pixels per
            // unit.
            return Sprite.Create(t, new Rect(0f, 0f, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Returns the first image whose sprite name contains "sail", in any case. Otherwise it
        /// returns the image with the largest rect area. Images without a sprite are skipped, and
        /// inactive children are included. bestArea starts at -1, so even a zero-area image can
        /// win.
        /// </summary>
        internal static Image Pick(GameObject g)
        {
            if (g == null) return null;
            Image best = null;
            float bestArea = -1f;
            foreach (var im in g.GetComponentsInChildren<Image>(true))
            {
                if (im.sprite == null) continue;
                if (im.sprite.name.ToLowerInvariant().Contains("sail")) return im;
                var r = im.rectTransform.rect;
                float a = r.width * r.height;
                if (a > bestArea) { bestArea = a; best = im; }
            }
            return best;
        }

        internal static void OnSteer(Ship s)
        {
            // Restore first: steering a non-Knarr ship must put the real sails back.
            Restore();
            if (s == null || s.GetComponent<KnarrAnchor>() == null) return;
            var hud = global::Hud.instance;
            if (hud == null) return;
            // Sprites are loaded once and cached; a failed load stays null and is retried on the
            // next steer.
            if (s_full == null) s_full = Load("g3_knarr_sail_full");
            if (s_half == null) s_half = Load("g3_knarr_sail_half");
            Swap(Pick(hud.m_fullSail), s_full);
            Swap(Pick(hud.m_halfSail), s_half);
            if (!s_logged)
            {
                s_logged = true;
                // The list was cleared by Restore, so this counts only the images swapped in this
                // call.
                K.Log.LogInfo(string.Format("[Knarr] HUD sail icon: {0} vanilla sail image(s) shown as the plain black sail while a Knarr is steered", s_saved.Count));
            }
        }

        private static void Swap(Image im, Sprite sp)
        {
            if (im == null || sp == null) return;
            // The original is saved before it is overwritten. Without the Restore in OnSteer, a
            // second swap would save the Knarr sprite as the original.
            s_saved.Add(new Saved { img = im, sprite = im.sprite, aspect = im.preserveAspect });
            im.sprite = sp;
            im.preserveAspect = true;
        }

        internal static void Restore()
        {
            foreach (var x in s_saved)
                if (x.img != null) { x.img.sprite = x.sprite; x.img.preserveAspect = x.aspect; }
            s_saved.Clear();
        }

        private static readonly System.Collections.Generic.List<Saved> s_saved = new System.Collections.Generic.List<Saved>();
        private struct Saved { public Image img; public Sprite sprite; public bool aspect; }
    }
}
