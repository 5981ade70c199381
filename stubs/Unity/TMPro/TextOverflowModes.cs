// Stand-in for TMPro.TextOverflowModes (engine): overflow modes.
namespace TMPro
{
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
}
