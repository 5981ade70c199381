using System;

namespace Ixrilio.Core {
    /// <summary>Pure half of the saddle recolour (no Valheim types, testable):
    ///  classifies a horizontal position of the 256 px saddle atlas into its
    ///  colour band.</summary>
    public static class SaddleBands {
        /// <summary>No region (the unpainted gap) / the four bands.</summary>
        public const int None = -1, Main = 0, Cloth = 1, Metal = 2, Details = 3;

        /// <summary>The atlas width the band edges are measured in.</summary>
        public const int AtlasW = 256;

        /// <summary>Main ends here.</summary>
        const float MainEnd = 100f;
        /// <summary>Cloth ends here.</summary>
        const float ClothEnd = 152f;
        /// <summary>The unpainted gap ends here.</summary>
        const float FaintEnd = 168f;
        /// <summary>Details end here; Metal lies beyond.</summary>
        const float DetailsEnd = 232f;

        /// <summary>Region of horizontal pixel x (0..<paramref name="w"/>-1), measured
        ///  in atlas pixels: Main below 100, Cloth 100..151, None 152..167,
        ///  Details 168..231, Metal from 232.</summary>
        public static int Region(int x, int w) {
            // A non-positive width reads as Main.
            if (w <= 0) return Main;
            // The pixel centre is scaled to the 256 atlas. For example, with w=512, x=199 gives
            // 99.75 (Main) and x=200 gives 100.25 (Cloth).
            float cropX = (Math.Max(0, Math.Min(w - 1, x)) + 0.5f) * AtlasW / w;
            if (cropX < MainEnd) return Main;
            if (cropX < ClothEnd) return Cloth;
            if (cropX < FaintEnd) return None;
            if (cropX < DetailsEnd) return Details;
            return Metal;
        }

        /// <summary>With the metal mask, every painted region reads as Metal;
        ///  without it the band test above applies.</summary>
        public static int Region(int x, int w, bool metalMask) {
            int r = Region(x, w);
            // The unpainted gap stays None even with the mask.
            return r == None ? None : (metalMask ? Metal : r);
        }

        /// <summary>Share of each band, for attribution messages only.</summary>
        public static float Share(int region) {
            // Each share is band width / 256: Main 100, Cloth 52, Details 64 and Metal 24 pixels.
            // The 16-pixel gap is not counted.
            switch (region) {
                case Details: return 0.25f;
                case Metal: return 0.09375f;
                case Cloth: return 0.203125f;
                case Main: return 0.390625f;
                default: return 0f;
            }
        }
    }
}
