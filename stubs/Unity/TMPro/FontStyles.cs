// Stand-in for TMPro.FontStyles (engine): style flags.
namespace TMPro
{
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
}
