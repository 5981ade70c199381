using System;

namespace Ixrilio.Core {

    public static class QualityRules {

        // Each option only raises the game's own value; 0 (or anything not above
        // the game's value) keeps the game's setting.
        public static int Cascades(int option, int game) {
            // Takes the larger of the two when the option is positive. For example, game 2 with
            // option 4 gives 4, and option 1 gives 2.
            return option <= 0 || option <= game ? game : option;
        }
        public static int Resolution(int option, int gameIndex) {
            // The option is 1-based and the game's index is 0-based. Option 3 means index 2 and
            // wins only above the game's index.
            return option > 0 && option - 1 > gameIndex ? option - 1 : gameIndex;
        }
        public static float Distance(float option, float game) {
            return option > 0f && option > game ? option : game;
        }
        public static int Reflection(int option, int game) {
            return option > 0 && option > game ? option : game;
        }

        /// <summary>World-setting fogginess (clamped to 0.05..2) scales the haziness cap
        ///  (the cap had no fogginess term): cap = game * f. Below 1 the
        ///  water value is bounded by game * f * f; at 1 and above it is the game's own.</summary>
        public static int FogBankCap(int game, float fogginess) {
            // For example, game 100 gives 50 at fogginess 0.5 and 200 at 2. Values outside the
            // range are clamped first.
            float f = Clamp(fogginess, 0.05f, 2f);
            return Math.Max(0, (int)Math.Round(game * f));
        }
        public static float FogBankWater(float game, float fogginess) {
            float f = Clamp(fogginess, 0.05f, 2f);
            // For example, game 1 at fogginess 0.5 gives 0.25.
            return f >= 1f ? game : Math.Max(0f, game * f * f);
        }
        static float Clamp(float v, float lo, float hi) {
            return v < lo ? lo : (v > hi ? hi : v);
        }

        /// <summary>The cheap probe is the one explicitly approved cheapening of game
        ///  activity; the OTHER candidates (probe occlusion, shadow toggle) were
        ///  quantified off and are not built.</summary>
        public static int ProbeMask(bool cheapOptIn, int game, int cheap) {
            // The cheap mask and zero probe shadow apply only with the opt-in.
            return cheapOptIn ? cheap : game;
        }
        public static float ProbeShadow(bool cheapOptIn, float game) {
            return cheapOptIn ? 0f : game;
        }

        /// <summary>The fps numbers, applied through the same ownership machinery. 0 is
        ///  the owner-only sentinel (the view renders every frame); 1 for LiveLodBias is
        ///  already the engine default, so both values are no-ops on a fresh install. The
        ///  portal shadow distance is a FLOOR, raise-only: it must never shorten the game's
        ///  own shadows in the portal picture.</summary>
        public static readonly (string key, float def, float shown, string hint)[] Defaults = {
            ("Graphics.ShadowCascades", 0, 0,
                "0 = the game's cascades"),
            ("Graphics.ShadowResolution", 0, 0,
                "0 = the game's shadow map size"),
            ("Graphics.ShadowDistance", 0, 0,
                "0 = the game's shadow distance"),
            ("Graphics.RainParticles", 100, 100,
                "100 = every rain/snow/ash particle"),
            ("Graphics.ReflectionResolution", 512, 512,
                "the game's reflection probes at 512 (0 = the game's own)"),
            ("Graphics.ReflectionCheapProbe", 0, 0,
                "off = the game's probe culling mask and probe shadows (b30r7 code audit M2)"),
            ("PortalView.LiveFps", 0, 0,
                "0 = a live window renders every frame like your own view (b30r7)"),
            ("PortalView.LiveRange", 0, 0,
                "0 = a live window draws as far as your own view (b30r7)"),
            ("Graphics.Haziness", 1, 1,
                "1 = the game's horizon haze"),
            ("Graphics.FogDensityScale", 1, 1,
                "1 = the game's fog"),
            ("Graphics.WaterFoam", 1, 1,
                "1 = the game's shoreline foam"),
            ("PortalView.LiveLodBias", 1, 1,
                "1 = full detail in the portal picture"),
            ("PortalView.LiveShadowDistance", 500, 500,
                "500 = the game's shadow distance is never shortened in the portal picture"),
        };
    }
}
