// Stand-in for UnityEngine.JsonUtility (engine): JSON of the fields the engine serializes (public or [SerializeField]);
// object references are written as their instance id.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            var o = Activator.CreateInstance(type, true);
            FromJsonOverwrite(json, o);
            return o;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            int i = 0;
            if (Parse(json, ref i) is Dictionary<string, object> d) Apply(d, objectToOverwrite);
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly && (engine || f.IsPublic || f.IsDefined(typeof(SerializeField), true))
                        && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        yield return f;
            }
        }

        static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (var f in Fields(obj.GetType()))
            {
                if (!Writable(f.FieldType)) continue;
                if (!first) sb.Append(',');
                first = false;
                if (pretty) sb.Append('\n').Append(' ', (depth + 1) * 4);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, depth + 1);
            }
            if (pretty && !first) sb.Append('\n').Append(' ', depth * 4);
            sb.Append('}');
        }
        static bool Writable(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsArray || t.IsValueType
            || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) || t.IsDefined(typeof(SerializableAttribute), false) && !typeof(IEnumerable).IsAssignableFrom(t);

        static void WriteValue(StringBuilder sb, object v, Type t, bool pretty, int depth)
        {
            var c = CultureInfo.InvariantCulture;
            if (typeof(Object).IsAssignableFrom(t)) { sb.Append("{\"instanceID\":").Append(v is Object o && o ? o.GetInstanceID() : 0).Append('}'); return; }
            if (v == null) { sb.Append(t == typeof(string) ? "\"\"" : "null"); return; }
            switch (v)
            {
                case string s: WriteString(sb, s); return;
                case bool b: sb.Append(b ? "true" : "false"); return;
                case float f: sb.Append(f.ToString("R", c)); return;
                case double d: sb.Append(d.ToString("R", c)); return;
                case Enum e: sb.Append(Convert.ToInt64(e, c).ToString(c)); return;
            }
            if (t.IsPrimitive) { sb.Append(Convert.ToString(v, c)); return; }
            if (v is IList list && (t.IsArray || t.IsGenericType))
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                sb.Append('[');
                for (int i = 0; i < list.Count; i++) { if (i > 0) sb.Append(','); WriteValue(sb, list[i], et, pretty, depth + 1); }
                sb.Append(']');
                return;
            }
            WriteObject(sb, v, pretty, depth);
        }
        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 32) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            sb.Append('"');
        }

        static void Apply(Dictionary<string, object> d, object target)
        {
            foreach (var f in Fields(target.GetType()))
                if (d.TryGetValue(f.Name, out var raw) && TryConvert(raw, f.FieldType, f.GetValue(target), out var v)) f.SetValue(target, v);
        }
        static bool TryConvert(object raw, Type t, object current, out object result)
        {
            var c = CultureInfo.InvariantCulture;
            result = null;
            if (typeof(Object).IsAssignableFrom(t))
            {
                int id = raw is Dictionary<string, object> r && r.TryGetValue("instanceID", out var idv) && idv is double dd ? (int)dd : 0;
                result = id == 0 ? null : Object.AllObjects().FirstOrDefault(o => o.GetInstanceID() == id);
                return true;
            }
            if (t == typeof(string)) { result = raw as string ?? ""; return true; }
            if (t == typeof(bool)) { result = raw is bool b && b; return raw is bool; }
            if (t.IsEnum) { if (!(raw is double e)) return false; result = Enum.ToObject(t, (long)e); return true; }
            if (t.IsPrimitive) { if (!(raw is double n)) return false; result = Convert.ChangeType(n, t, c); return true; }
            if (raw is List<object> items && (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))))
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var values = new List<object>();
                foreach (var it in items) values.Add(TryConvert(it, et, null, out var ev) ? ev : null);
                if (t.IsArray)
                {
                    var a = Array.CreateInstance(et, values.Count);
                    for (int i = 0; i < values.Count; i++) a.SetValue(values[i], i);
                    result = a;
                }
                else
                {
                    var l = (IList)Activator.CreateInstance(t);
                    foreach (var v in values) l.Add(v);
                    result = l;
                }
                return true;
            }
            if (raw is Dictionary<string, object> dict)
            {
                var o = current ?? Activator.CreateInstance(t, true);
                Apply(dict, o);
                result = o;
                return true;
            }
            return false;
        }

        static object Parse(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) return null;
            char ch = s[i];
            if (ch == '{')
            {
                var d = new Dictionary<string, object>();
                i++;
                while (true)
                {
                    Skip(s, ref i);
                    if (i >= s.Length) return d;
                    if (s[i] == '}') { i++; return d; }
                    if (s[i] == ',') { i++; continue; }
                    string key = ParseString(s, ref i);
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ':') i++;
                    d[key] = Parse(s, ref i);
                }
            }
            if (ch == '[')
            {
                var l = new List<object>();
                i++;
                while (true)
                {
                    Skip(s, ref i);
                    if (i >= s.Length) return l;
                    if (s[i] == ']') { i++; return l; }
                    if (s[i] == ',') { i++; continue; }
                    l.Add(Parse(s, ref i));
                }
            }
            if (ch == '"') return ParseString(s, ref i);
            int start = i;
            while (i < s.Length && ",}] \t\r\n".IndexOf(s[i]) < 0) i++;
            string tok = s.Substring(start, i - start);
            if (tok == "true") return true;
            if (tok == "false") return false;
            if (tok == "null") return null;
            return double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out double num) ? (object)num : null;
        }
        static string ParseString(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (i < s.Length && s[i] != '"')
            {
                char ch = s[i++];
                if (ch != '\\' || i >= s.Length) { sb.Append(ch); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                    default: sb.Append(e); break;
                }
            }
            i++;
            return sb.ToString();
        }
        static void Skip(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
    }
}
