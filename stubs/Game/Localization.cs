// Stand-in for the game's Localization (game): a word table the code adds to; Localize resolves $tokens from it and passes the rest through.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

public class Localization
{
    private static Localization m_instance;
    private static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)");
    private Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
                m_instance.SetupLanguage("English");
            }
            return m_instance;
        }
    }

    // Loads a language: the word table starts empty again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_translations.Clear();
        return true;
    }

    private void AddWord(string key, string text) => m_translations[key] = text;

    public string Localize(string text) =>
        text == null ? null : s_token.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out var w) ? w : m.Value);

    public string Localize(string text, params string[] words)
    {
        string s = Localize(text);
        for (int i = 0; i < words.Length; i++) s = s.Replace("{" + i + "}", Localize(words[i]));
        return s;
    }
}
