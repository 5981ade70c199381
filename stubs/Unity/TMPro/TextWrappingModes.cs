// Stand-in for TMPro.TextWrappingModes (engine): wrapping modes.
namespace TMPro
{
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
}
