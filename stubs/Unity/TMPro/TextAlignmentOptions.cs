// Stand-in for TMPro.TextAlignmentOptions (engine): the alignments the plug-in sets.
namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight,
        BaselineLeft, MidlineLeft, Midline, MidlineRight, CenterGeoAligned
    }
}
