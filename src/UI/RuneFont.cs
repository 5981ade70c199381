using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace Ixrilio.UI;

/// <summary>
/// The runic font fallback. The embedded TTF is written to BepInEx's cache folder,
/// TMP samples its glyphs into a dynamic atlas, and the asset is added to the global
/// fallback list and to the theme fonts' own fallback tables, so rune characters
/// render wherever text is drawn.
/// </summary>
public static class RuneFont
{
    public static TMP_FontAsset Font { get { Ensure(); return font; } }
    private static TMP_FontAsset font;
    private static bool tried;

    /// <summary>Idempotent, and safe to call from anywhere that needs the font first.</summary>
    public static void Ensure()
    {
        // The flag is set before any work, so a failure is not retried and Font stays null from
        // then on.
        if (tried) return;
        tried = true;
        try
        {
            string path = Path.Combine(Paths.CachePath, "Ixrilio-NotoSansRunic-Regular.ttf");
            using (Stream s = typeof(RuneFont).Assembly.GetManifestResourceStream("Ixrilio.assets.NotoSansRunic-Regular.ttf"))
            {
                if (s == null) { Plugin.Log.LogWarning("[Runes] rune font missing from the DLL"); return; }
                var data = new byte[s.Length];
                // A single Read may return fewer bytes than asked, so reading loops until full or
                // end of stream.
                for (int got = 0; got < data.Length;) { int n = s.Read(data, got, data.Length - got); if (n <= 0) break; got += n; }
                // The cache is rewritten only when it is absent or differs in length. A
                // same-length file is kept as it is.
                if (!File.Exists(path) || new FileInfo(path).Length != data.Length) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, data); }
            }

            // 64 px sampling, 6 px padding, 512x512 atlas.
            font = TMP_FontAsset.CreateFontAsset(path, 0, 64, 6, GlyphRenderMode.SDFAA, 512, 512);
            if (font == null) { Plugin.Log.LogWarning("[Runes] could not create the rune font"); return; }
            font.name = "HF_NotoSansRunic";

            var probe = new StringBuilder();
            // The whole range is below U+FFFF, so each code point fits in one char.
            for (int cp = 0x16A0; cp <= 0x16F8; cp++) probe.Append((char)cp);   // the runic block, U+16A0-U+16F8
            // This samples the runes into the atlas up front. `missing` collects characters the
            // font lacks.
            font.TryAddCharacters(probe.ToString(), out string missing, false);

            // Fallbacks: the global TMP list, and the theme fonts' own tables, which
            // labels using those fonts resolve through.
            if (TMP_Settings.fallbackFontAssets is List<TMP_FontAsset> l && !l.Contains(font)) l.Add(font);
            foreach (var t in new[] { Theme.Body, Theme.Norse })
                if (t != null)
                {
                    // The table is created if absent so the font can be added to it.
                    if (t.fallbackFontAssetTable == null) t.fallbackFontAssetTable = new List<TMP_FontAsset>();
                    if (!t.fallbackFontAssetTable.Contains(font)) t.fallbackFontAssetTable.Add(font);
                }

            Plugin.Log.LogInfo("[Runes] rune font ready (fallback for U+16A0-U+16F8)" + (string.IsNullOrEmpty(missing) ? "" : ", missing " + missing.Length));
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("[Runes] rune font: " + e.Message); }
    }
}
