using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules.Knarr
{
    // Load count and filigree for the hold strip shown over a Knarr's chest.
    //
    // The component is added to the inventory window's container the first time a Knarr chest opens, and it
    // is rebound on every showing after that. While it is bound to a Knarr chest, it follows that inventory's
    // changes. Once the strip ("HF_Strip") exists, it builds a sigil plate, an italic subtitle and a
    // right-aligned count beside the strip's title. While it is bound to anything else, it hides these and
    // restores the title's plain layout.
    public class KnarrChestStrip : MonoBehaviour
    {
        /// <summary>
        /// Amber is #F5B84C and Dim is #999180 as bytes, so the colour tags in Recount match these
        /// tones.
        /// </summary>
        private static readonly Color Gold = new Color(0.961f, 0.8f, 0.451f);
        private static readonly Color Dim = new Color(0.6f, 0.569f, 0.502f);
        private static readonly Color Cream = new Color(0.949f, 0.89f, 0.741f);
        private static readonly Color Amber = new Color(0.961f, 0.722f, 0.298f);


        // ---------------------------------------------------------------- belonging

        private InventoryGui gui;
        private Container target;
        private Inventory inv;
        private System.Action onChanged;
        private int shownUsed = -1;     // NrOfItems() shown: the text is only rebuilt on change.
        private int shownSize = -1;     // its capacity. Both, not just used, so a changed grid never shows a
        //                                 stale count.

        public KnarrChestStrip()
        {
        }

        // The cached numerals, filled as they are first needed.
        private static readonly string[] Nums = new string[65];

        // The bundled sigil sprites, one per asset name.
        private static readonly System.Collections.Generic.Dictionary<string, Sprite> s_sigils = new System.Collections.Generic.Dictionary<string, Sprite>();
        private static bool s_loggedSigil;

        /// <summary>
        /// Called on every showing. The component is added only for a Knarr chest. Once it exists,
        /// any other chest rebinds it with null so the additions hide again.
        /// </summary>
        internal static void OnShow(InventoryGui g, Container c)
        {
            if (g == null || g.m_container == null)
            {
                return;
            }
            // The chest counts as a Knarr's if a KnarrTag sits anywhere above it, not only on its
            // own object.
            bool knarr = c != null && c.GetComponentInParent<KnarrTag>() != null;
            KnarrChestStrip strip = g.m_container.GetComponent<KnarrChestStrip>();
            if (strip == null)
            {
                if (!knarr)
                {
                    return;
                }
                strip = g.m_container.gameObject.AddComponent<KnarrChestStrip>();
                strip.gui = g;
                // Kept in a field so subscribing and unsubscribing use the one delegate.
                strip.onChanged = strip.Recount;
            }
            strip.Bind(knarr ? c : null);
        }

        // Null for a chest that is not ours: unsubscribe, hide the additions and stop updating.
        private void Bind(Container c)
        {
            // Unsubscribe first, so a rebind never leaves the previous inventory still calling
            // Recount.
            Unsub();
            target = c;
            if (c == null)
            {
                SetVariant(false);
                enabled = false;
                return;
            }
            inv = c.GetInventory();
            if (inv != null)
            {
                inv.m_onChanged += onChanged;
            }
            // Restarts the frame budget for finding the strip on each showing.
            pending = 30;
            enabled = true;
        }

        private void Unsub()
        {
            if (inv != null)
            {
                inv.m_onChanged -= onChanged;
            }
            inv = null;
        }

        /// <summary>
        /// Update disables this component after each build while the window stays active, and the
        /// subscription must survive that. It is dropped only when the window itself goes inactive.
        /// </summary>
        private void OnDisable()
        {
            if (!gameObject.activeInHierarchy)
            {
                Unsub();
                target = null;
            }
        }


        // ---------------------------------------------------------------- load counter + filigree cluster

        // Waits up to 30 frames for the strip to appear, then builds once and stops.
        private void Update()
        {
            // Decrement before testing. With pending 30, the strip is searched for on 30 frames
            // and the search gives up on the 31st.
            if (target == null || --pending < 0)
            {
                enabled = false;
                return;
            }
            // Only a direct child with this exact name counts.
            RectTransform st = transform.Find("HF_Strip") as RectTransform;
            if (st == null)
            {
                return;
            }
            // Disabled before building, so a build that throws is logged once rather than retried
            // every frame.
            enabled = false;
            try
            {
                // Ensure creates the parts, SetVariant decides which of them show, and Recount
                // fills the count. FitCheck goes last because it measures that text and the
                // subtitle's active state.
                Ensure(st);
                SetVariant(true);
                Recount();
                FitCheck();
            }
            catch (System.Exception e)
            {
                K.Log.LogWarning("[Knarr] chest strip: " + e.Message);
            }
        }

        // Builds the plate, subtitle and count on the strip, again only when the strip or the style changed.
        private void Ensure(RectTransform st)
        {
            // Rebuild when the strip object was replaced or the style preference changed since the
            // last build.
            if (built && strip == st && builtGilded == Gilded.Pref)
            {
                return;
            }
            // Coin, sub and count are always created together, so coin stands in for all three.
            if (built && coin != null)
            {
                Destroy(coin.gameObject);
                Destroy(sub.gameObject);
                Destroy(count.gameObject);
            }
            strip = st;
            built = true;
            builtGilded = Gilded.Pref;
            title = null;
            // The title is the first text found, inactive ones included, whose parent is the strip
            // itself.
            foreach (TextMeshProUGUI t in st.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                if (t.transform.parent == st)
                {
                    title = t;
                    break;
                }
            }
            if (Gilded.Pref)
            {
                coin = Theme.Rect("HF_KnarrSigil", st);
                Theme.Place(coin, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(6f, 0f), new Vector2(28f, 28f));
                Theme.Img(coin, Theme.Circle, new Color(0.071f, 0.039f, 0.012f, 0.92f), false, false);
                Theme.Img(Theme.Fill("Rim", coin, 1f), Theme.Circle, new Color(0.859f, 0.6f, 0.239f), false, false);
                Theme.Img(Theme.Fill("Fill", coin, 2.5f), Theme.Circle, new Color(0.075f, 0.067f, 0.055f, 1f), false, false);
                RectTransform sigil = Theme.Rect("Sigil", coin);
                Theme.Place(sigil, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(22f, 22f));
                Canvas canvas = st.GetComponentInParent<Canvas>();
                // The sprite is picked for the plate's real pixel size. For example, a root scale
                // of 2 makes 22 units into 44 px and selects knarr_sigil_44.
                float scale = canvas != null ? canvas.rootCanvas.scaleFactor : 1f;
                Theme.Img(sigil, Sigil(22f * scale), Cream, false, false);
                // Anchored to the left edge; FitCheck sets the horizontal offsets afterwards.
                RectTransform subRect = Theme.Rect("HF_KnarrSub", st, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(200f, 0f));
                sub = Theme.Label(subRect, KnarrLoc.L("hf_knarr"), 12f, Dim, TextAlignmentOptions.MidlineLeft, false);
                sub.fontStyle = FontStyles.Italic;
                sub.raycastTarget = false;
            }
            else
            {
                // The plain style still creates a hidden plate and subtitle, so SetVariant and
                // FitCheck find them inactive rather than missing.
                coin = Theme.Rect("HF_KnarrSigil", st);
                coin.gameObject.SetActive(false);
                RectTransform subRect = Theme.Rect("HF_KnarrSub", st);
                sub = Theme.Label(subRect, "", 12f, Dim, TextAlignmentOptions.MidlineLeft, false);
                sub.gameObject.SetActive(false);
            }
            // Pinned to the right edge, from 168 to 78 units in from it. FitCheck's 78 is this
            // right inset.
            RectTransform countRect = Theme.Rect("HF_KnarrCount", st, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-168f, 0f), new Vector2(-78f, 0f));
            count = Theme.Label(countRect, "", 13f, Gilded.Pref ? Cream : Theme.Text, TextAlignmentOptions.MidlineRight, false);
            count.richText = true;
            count.raycastTarget = false;
            // Forces the next Recount to write into the new label.
            shownUsed = -1;
            shownSize = -1;
        }

        // Shows the additions only on the gilded style and widens the title past the plate when they show.
        private void SetVariant(bool on)
        {
            if (!built)
            {
                return;
            }
            // The count too is shown only in the gilded style.
            bool gilded = on && builtGilded;
            if (coin)
            {
                coin.gameObject.SetActive(gilded);
            }
            if (sub)
            {
                sub.gameObject.SetActive(gilded);
            }
            if (count)
            {
                count.gameObject.SetActive(gilded);
            }
            if (title)
            {
                Vector2 min = title.rectTransform.offsetMin;
                // 40 clears the plate, which spans 6 to 34 from the left edge. 12 is the plain
                // inset.
                min.x = gilded ? 40 : 12;
                title.rectTransform.offsetMin = min;
                title.textWrappingMode = TextWrappingModes.NoWrap;
                // Long names end in an ellipsis only while bound to a Knarr chest.
                title.overflowMode = on ? TextOverflowModes.Ellipsis : TextOverflowModes.Overflow;
            }
        }

        private void Recount()
        {
            // Inventory events can arrive before the first build; the Recount in Update fills the
            // count later.
            if (inv == null || count == null)
            {
                return;
            }
            int used = inv.NrOfItems();
            int size = inv.GetWidth() * inv.GetHeight();
            if (used == shownUsed && size == shownSize)
            {
                return;
            }
            shownUsed = used;
            shownSize = size;
            // Numbers 0 to 64 come from the cache. Negative or larger counts are formatted on each
            // change.
            string u = used < 0 || used >= Nums.Length ? used.ToString() : Nums[used] ?? (Nums[used] = used.ToString());
            // A grid of size 0 always reads as full.
            bool full = used >= size;
            count.text = full
                ? "<color=#F5B84C><b>" + u + "</b> / " + size + "</color>"
                : "<b>" + u + "</b><color=#999180> / " + size + "</color>";
        }

        // Logged once per session.
        private static bool s_loggedFit;

        // Built components. The count's bounds are what the fit check measures, so the subtitle can't cross
        // into it.
        private RectTransform strip, coin;
        private TextMeshProUGUI title, sub, count;
        private bool built, builtGilded;

        // Places the subtitle after the title and hides it if it would run into the count. The first time, it
        // also logs whether the strip and the window fit on screen.
        private int pending;   // frames left to wait for the strip
        private void FitCheck()
        {
            if (title == null)
            {
                return;
            }
            // Layout is forced so the widths and preferred sizes below reflect this frame.
            Canvas.ForceUpdateCanvases();
            float stripW = strip.rect.width;
            float titleX = title.rectTransform.offsetMin.x;
            // The title is set to the chest's own localized name first, so its measured width is
            // the one shown.
            string showing = target != null ? Util.Loc(target.m_name) : title.text;
            if (title.text != showing)
            {
                title.text = showing;
            }
            float titleW = title.GetPreferredValues(showing).x;
            // The count's left edge is the strip width minus the 78 inset minus the text width.
            // For example, 400 − 78 − 40 = 282.
            float countX = stripW - 78f - count.GetPreferredValues(count.text).x;
            if (sub != null && sub.gameObject.activeSelf)
            {
                // The subtitle starts 10 after the title and is hidden if it ends within 10 of the
                // count. With a title at 40 and 120 wide, it starts at 170. If it is 90 wide it
                // ends at 260, which is under 272, so it stays.
                float subX = titleX + titleW + 10f;
                float subW = sub.GetPreferredValues(sub.text).x;
                RectTransform r = sub.rectTransform;
                r.offsetMin = new Vector2(subX, 0f);
                r.offsetMax = new Vector2(subX + subW + 2f, 0f);
                if (subX + subW > countX - 10f)
                {
                    sub.gameObject.SetActive(false);
                }
            }
            // Static, so this logs for the first strip in the session only.
            if (!s_loggedFit)
            {
                s_loggedFit = true;
                Vector3[] sc = new Vector3[4], wc = new Vector3[4];
                strip.GetWorldCorners(sc);
                ((RectTransform)transform).GetWorldCorners(wc);
                bool fits = sc[1].y <= Screen.height && sc[0].y >= 0f
                    && wc[0].y >= 0f && sc[0].x >= 0f && sc[2].x <= Screen.width;
                K.Log.LogInfo(string.Format(
                    "[Knarr] UI check: hold chest {0} at {1}x{2}: strip top {3:0}, window bottom {4:0}, x {5:0}..{6:0} -> {7}; title {8:0} pt, count left {9:0} pt, subtitle {10}",
                    inv != null ? inv.GetWidth() + "x" + inv.GetHeight() : "?",
                    Screen.width, Screen.height, sc[1].y, wc[0].y, sc[0].x, sc[2].x,
                    fits ? "fits" : "DOES NOT FIT (strip or rows off screen)", titleW, countX,
                    sub != null && sub.gameObject.activeSelf ? "shown" : "hidden"));
            }
        }
        private static Sprite Sigil(float px)
        {
            // Pre-sized sprites are used when the slot is within 1.5 px of 22/44 or 24/48; any
            // other size gets the generic one.
            string name = Near(px, 44f) || Near(px, 22f) ? "knarr_sigil_44"
                : Near(px, 48f) || Near(px, 24f) ? "knarr_sigil_48" : "knarr_sigil";
            Sprite sp;
            // The truth test also rejects a cached sprite that Unity has already destroyed.
            if (s_sigils.TryGetValue(name, out sp) && sp)
            {
                return sp;
            }
            Texture2D tex = Looks.LoadAsset(name, false) ?? Looks.LoadAsset("knarr_sigil", false);
            if (tex == null)
            {
                return null;
            }
            bool pre = name != "knarr_sigil";   // the pre-sized ones
            // Pre-sized art is drawn near its native size, so bilinear is used; the generic art is
            // scaled, so it gets trilinear.
            tex.filterMode = pre ? FilterMode.Bilinear : FilterMode.Trilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.anisoLevel = 0;
            sp = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 200f);
            s_sigils[name] = sp;
            if (!s_loggedSigil)
            {
                s_loggedSigil = true;
                K.Log.LogInfo(string.Format("[Knarr] UI check: chest sigil slot {0:0.#} px -> {1} ({2} px)",
                    px, name, tex.width));
            }
            return sp;
        }

        private static bool Near(float a, float b)
        {
            return Mathf.Abs(a - b) <= 1.5f;
        }
    }
}
