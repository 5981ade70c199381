// Stand-in for UnityEngine.Material (engine): shader, keywords and a table of property values.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Material : Object
    {
        internal Dictionary<int, object> m_Values = new Dictionary<int, object>();
        internal HashSet<string> m_Keywords = new HashSet<string>();
        internal Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        Shader m_Shader;
        int m_RenderQueue = -1;

        public Material(Shader shader) { m_Shader = shader; m_Name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            m_Name = source.m_Name;
            m_Shader = source.m_Shader;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : m_Shader != null ? m_Shader.renderQueue : 2000; set => m_RenderQueue = value; }
        public string[] shaderKeywords { get => m_Keywords.ToArray(); set => m_Keywords = new HashSet<string>(value ?? new string[0]); }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public int passCount => 1;
        public bool enableInstancing { get; set; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_Values = new Dictionary<int, object>(mat.m_Values);
            m_Keywords = new HashSet<string>(mat.m_Keywords);
            m_Tags = new Dictionary<string, string>(mat.m_Tags);
            m_RenderQueue = mat.m_RenderQueue;
            globalIlluminationFlags = mat.globalIlluminationFlags;
        }
        internal override void CopiedFrom(Object original) => CopyPropertiesFromMaterial((Material)original);

        public void EnableKeyword(string keyword)
        {
            m_Keywords.Add(keyword);
            if (m_Shader != null && !m_Shader.m_Keywords.Contains(keyword)) m_Shader.m_Keywords.Add(keyword);
        }
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string val) => m_Tags[tag] = val;
        public string GetTag(string tag, bool searchFallbacks) => m_Tags.TryGetValue(tag, out var v) ? v : "";
        public int FindPass(string passName) => -1;
        public bool SetPass(int pass) => pass == 0;

        // A property exists once a value was set on this material or on another with the same shader.
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => m_Values.ContainsKey(nameID) || (m_Shader != null && m_Shader.m_Properties.Contains(nameID));

        void Set(int id, object v)
        {
            m_Values[id] = v;
            if (m_Shader == null) return;
            if (!m_Shader.m_Properties.Contains(id)) m_Shader.m_Properties.Add(id);
            m_Shader.m_PropertyTypes[id] = v is Color ? Rendering.ShaderPropertyType.Color : v is Vector4 ? Rendering.ShaderPropertyType.Vector
                : v is float ? Rendering.ShaderPropertyType.Float : Rendering.ShaderPropertyType.Texture;
        }
        T Get<T>(int id, T fallback) => m_Values.TryGetValue(id, out var v) && v is T t ? t : fallback;

        public void SetFloat(string name, float value) => Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Set(nameID, value);
        public void SetInt(string name, int value) => Set(Shader.PropertyToID(name), (float)value);
        public void SetInt(int nameID, int value) => Set(nameID, (float)value);
        public void SetColor(string name, Color value) => Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Set(nameID, value);
        public void SetVector(string name, Vector4 value) => Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Set(nameID, value);
        public void SetTexture(string name, Texture value) => Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Set(nameID, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Get(nameID, 0f);
        public int GetInt(string name) => (int)GetFloat(name);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_Values.TryGetValue(nameID, out var v) && v is Color c ? c : m_Values.ContainsKey(nameID) ? Color.clear : Color.white;
        public Vector4 GetVector(string name) => Get(Shader.PropertyToID(name), Vector4.zero);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Get<Texture>(nameID, null);
        public string[] GetTexturePropertyNames() =>
            m_Values.Where(p => p.Value is Texture || p.Value == null).Select(p => Shader.IDToName(p.Key)).Where(n => n != null).ToArray();

        public Vector2 GetTextureOffset(string name) { var v = Get(Shader.PropertyToID(name + "_ST"), new Vector4(1f, 1f, 0f, 0f)); return new Vector2(v.z, v.w); }
        public Vector2 GetTextureScale(string name) { var v = Get(Shader.PropertyToID(name + "_ST"), new Vector4(1f, 1f, 0f, 0f)); return new Vector2(v.x, v.y); }
        public void SetTextureOffset(string name, Vector2 value)
        {
            var s = GetTextureScale(name);
            Set(Shader.PropertyToID(name + "_ST"), new Vector4(s.x, s.y, value.x, value.y));
        }
        public void SetTextureScale(string name, Vector2 value)
        {
            var o = GetTextureOffset(name);
            Set(Shader.PropertyToID(name + "_ST"), new Vector4(value.x, value.y, o.x, o.y));
        }
    }
}
