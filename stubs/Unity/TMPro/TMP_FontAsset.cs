// Stand-in for TMPro.TMP_FontAsset (engine): atlas, material, fallbacks and the set of characters it holds; a font made from a file can add any character.
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        private readonly HashSet<char> characters = new HashSet<char>();
        private string sourceFile;   // set for a font made from a file: it can sample any character on demand

        public Material material;
        public Texture2D[] atlasTextures { get; set; }
        public Texture2D atlasTexture => atlasTextures != null && atlasTextures.Length > 0 ? atlasTextures[0] : null;
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; }

        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            if (!File.Exists(fontFilePath)) return null;
            var atlas = new Texture2D(atlasWidth, atlasHeight, TextureFormat.Alpha8, false);
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.sourceFile = fontFilePath;
            font.atlasTextures = new[] { atlas };
            font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { mainTexture = atlas };
            return font;
        }

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) =>
            Has(character, searchFallbacks, tryAddCharacter, new HashSet<TMP_FontAsset>());

        private bool Has(char c, bool fallbacks, bool add, HashSet<TMP_FontAsset> seen)
        {
            if (!seen.Add(this)) return false;
            if (characters.Contains(c)) return true;
            // Here any character is added once the font came from a file; TextMeshPro adds only
            // characters whose glyph the font file holds, and fails for the others.
            if (add && sourceFile != null) { characters.Add(c); return true; }
            if (!fallbacks) return false;
            if (fallbackFontAssetTable != null)
                foreach (var f in fallbackFontAssetTable) if (f != null && f.Has(c, true, add, seen)) return true;
            foreach (var f in TMP_Settings.fallbackFontAssets) if (f != null && f.Has(c, true, add, seen)) return true;
            return false;
        }

        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false)
        {
            var missing = new System.Text.StringBuilder();
            // Every character counts as added for a font made from a file, even one with no glyph
            // in it.
            foreach (char c in characters ?? "")
                if (sourceFile != null) this.characters.Add(c);
                else if (!this.characters.Contains(c)) missing.Append(c);
            missingCharacters = missing.ToString();
            return missing.Length == 0;
        }
    }
}
