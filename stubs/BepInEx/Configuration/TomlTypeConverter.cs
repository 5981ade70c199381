// Stand-in for the loader's value converter (loader): setting values to and from .cfg text for the types the plug-in binds.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    internal static class TomlTypeConverter
    {
        internal static bool CanConvert(Type t) =>
            t == typeof(string) || t.IsEnum || t.IsPrimitive || t == typeof(decimal) || t == typeof(KeyboardShortcut);

        internal static string ConvertToString(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (type.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Throws on text that is no value of <paramref name="type"/>.</summary>
        internal static object ConvertToValue(string text, Type type)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            // The loader also escapes quotes and other control characters such as \0, \b, \v and
            // \f; this stub handles only backslash, \n, \r and \t.
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
            return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }

        // One value stays on one line of the file.
        static string Escape(string s) =>
            s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
