namespace Ixrilio.Core {
    /// <summary>Quartermaster foundation rules, pure so they can be tested
    ///  without the game. The v0.6.1 release gate failed on two things,
    ///  both failing open: an unknown station state read as a valid one, and a worldLevel-
    ///  based recipe had cost accounted at every tier for a target that consumed one.</summary>
    public static class QmRules {
        /// <summary>Does an owned inventory item count against a recipe cost bucket.
        ///  <param name="wantQuality">-1 for any quality, or the item's tier level
        ///   for a worldLevel ladder step.</param>
        ///  <param name="itemWorldLevel">The item's worldLevel, which only counts when it is
        ///   AT OR ABOVE the game's world level for a worldLevel-based recipe: counting
        ///   lower items consumed requirements the target cannot consume.</param></summary>
        public static bool CountsForConsume(int itemQuality, int itemWorldLevel,
                                            int wantQuality, bool worldLevelBased,
                                            int gameWorldLevel) {
            // A negative wantQuality matches any quality.
            if (wantQuality >= 0 && itemQuality != wantQuality) return false;
            // Equal world levels count. Recipes that are not worldLevel-based ignore the item's
            // level.
            if (worldLevelBased && itemWorldLevel < gameWorldLevel) return false;
            return true;
        }

        /// <summary>Is an item a valid quality pool to charge a recipe against: confirmed
        ///  reads only. An unknown station state is NEVER a valid pool (the v0.6.1 fail-open).</summary>
        public static bool ClaimForPlacement(bool statusValid) => statusValid;
    }
}
