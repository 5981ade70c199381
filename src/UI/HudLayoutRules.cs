using UnityEngine;

namespace Ixrilio.UI
{
    /// Pure placement lane decisions for HUD frames, so the no-overlap rules are
    /// testable without Unity
    public static class HudLayoutRules
    {
        /// How far a frame must move DOWN so its bottom edge lands `gap` screen
        /// pixels above the top edge of the content docked beneath it - 0 when it
        /// already clears, or when the x ranges do not overlap.
        public static float ShipShift(
            float frameBottom, float frameX0, float frameX1,
            float contentTop, float contentX0, float contentX1, float gap)
        {
            // float.MinValue marks "no content beneath"; x ranges that only touch at an edge still
            // count as overlapping.
            if (contentTop == float.MinValue || contentX1 < frameX0 || contentX0 > frameX1)
                return 0f;

            // frameBottom 100, gap 8, contentTop 120 gives -28; anything at or above zero returns
            // 0.
            float shift = frameBottom - gap - contentTop;

            return shift < 0.0f ? shift : 0.0f;
        }
    }
}
