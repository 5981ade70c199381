// Stand-in for the game's StringExtensionMethods (game): a fixed deterministic string hash of our own and rich-text stripping.
using System.Text.RegularExpressions;

public static class StringExtensionMethods
{
    private static readonly Regex s_tags = new Regex("<[^<>]*>");

    // FNV-1a over the UTF-16 code units: the same string gives the same int on every machine and run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            if (str != null)
                foreach (char c in str)
                {
                    hash = (hash ^ (uint)(c & 0xFF)) * 16777619u;
                    hash = (hash ^ (uint)(c >> 8)) * 16777619u;
                }
            return (int)hash;
        }
    }

    public static string RemoveRichTextTags(this string input) => input == null ? null : s_tags.Replace(input, "");
}
