// Stand-in for TMPro.TMP_Settings (engine): the global fallback fonts and default sprite asset.
using System.Collections.Generic;

namespace TMPro
{
    public class TMP_Settings
    {
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new List<TMP_FontAsset>();
        public static TMP_SpriteAsset defaultSpriteAsset { get; set; }
    }
}
