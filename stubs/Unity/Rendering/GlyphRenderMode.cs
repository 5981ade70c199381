// Stand-in for UnityEngine.TextCore.LowLevel.GlyphRenderMode (engine): how glyphs are rendered into a font atlas.
namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA }
}
