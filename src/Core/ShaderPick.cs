using UnityEngine;

namespace Ixrilio.Core
{
    // Shaders this plugin draws with. Each requested name is tried in order, then a fixed
    // list of fallbacks; when none is found a warning is logged once and callers get null.
    public static class ShaderPick
    {
        private static readonly string[] Last = { "Sprites/Default", "UI/Default", "Unlit/Color", "Standard", "Legacy Shaders/Diffuse" };

        public static Shader Find(params string[] names)
        {
            if (names != null)
                foreach (string n in names)
                {
                    // Null or empty names are skipped instead of being passed to Shader.Find.
                    Shader s = string.IsNullOrEmpty(n) ? null : Shader.Find(n);
                    if (s != null) return s;
                }
            foreach (string n in Last)
            {
                Shader s = Shader.Find(n);
                if (s != null) return s;
            }
            // The warning is gated on the single key "ShaderPick", whichever names were asked for.
            if (Diag.First("ShaderPick"))
                Plugin.Log.LogWarning("[Ixrilio] no shader found (" + (names != null ? string.Join(", ", names) : "") + "); that effect is skipped");
            return null;
        }

        public static Material Mat(params string[] names)
        {
            Shader s = Find(names);
            // Each call makes a new Material. The result is null when no shader was found.
            return s != null ? new Material(s) : null;
        }
    }
}
