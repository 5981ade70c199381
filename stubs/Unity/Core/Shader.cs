// Stand-in for UnityEngine.Shader (engine): shaders by name, property ids and global values.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_IdNames = new List<string>();
        internal static readonly Dictionary<int, object> s_Globals = new Dictionary<int, object>();

        internal readonly List<int> m_Properties = new List<int>();
        internal readonly List<string> m_Keywords = new List<string>();
        internal readonly Dictionary<int, Rendering.ShaderPropertyType> m_PropertyTypes = new Dictionary<int, Rendering.ShaderPropertyType>();

        Shader() { }

        public bool isSupported => true;
        public int renderQueue { get; set; } = 2000;

        // Every name gives a shader (the engine's shader set is not known here); the same name gives the same object.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_Shaders.TryGetValue(name, out var s) || !s) s_Shaders[name] = s = new Shader { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            return s;
        }

        public Rendering.LocalKeywordSpace keywordSpace => new Rendering.LocalKeywordSpace(m_Keywords.ToArray());
        public int GetPropertyCount() => m_Properties.Count;
        public string GetPropertyName(int propertyIndex) => IDToName(m_Properties[propertyIndex]);
        public Rendering.ShaderPropertyType GetPropertyType(int propertyIndex) => m_PropertyTypes.TryGetValue(m_Properties[propertyIndex], out var t) ? t : Rendering.ShaderPropertyType.Float;

        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id))
            {
                id = s_IdNames.Count + 1;
                s_Ids[name] = id;
                s_IdNames.Add(name);
            }
            return id;
        }
        internal static string IDToName(int id) => id > 0 && id <= s_IdNames.Count ? s_IdNames[id - 1] : null;

        public static void SetGlobalFloat(string name, float value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => s_Globals[nameID] = value;
        public static void SetGlobalColor(string name, Color value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalColor(int nameID, Color value) => s_Globals[nameID] = value;
        public static void SetGlobalVector(string name, Vector4 value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals[nameID] = value;
        public static void SetGlobalTexture(string name, Texture value) => s_Globals[PropertyToID(name)] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => s_Globals[nameID] = value;
        public static void SetGlobalMatrixArray(string name, Matrix4x4[] values) => s_Globals[PropertyToID(name)] = values;
        public static void SetGlobalMatrixArray(int nameID, Matrix4x4[] values) => s_Globals[nameID] = values;
        public static float GetGlobalFloat(string name) => s_Globals.TryGetValue(PropertyToID(name), out var v) && v is float f ? f : 0f;
        public static Color GetGlobalColor(string name) => GetGlobalColor(PropertyToID(name));
        public static Color GetGlobalColor(int nameID) => s_Globals.TryGetValue(nameID, out var v) && v is Color c ? c : Color.clear;
    }
}
