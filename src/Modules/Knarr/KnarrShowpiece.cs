/*
 * Builds and tunes materials for decorative ship pieces. Cutout turns a piece material clone into
 * an alpha-tested decal material, or builds a new built-in Standard cutout material when the clone
 * has no _Cutoff. Embers makes a material glow from an HfmMaterial's emission colour and a texture
 * picked from the supplied array. LogPieceShader only reads and reports what a piece shader
 * declares. Each path writes its diagnostic log at most once per run, gated by its own static
 * flag.
 */
using System.Collections.Generic;
using Ixrilio.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Ixrilio.Modules.Knarr
{
    /// <summary>
    /// Knarr showpiece helpers: decal cutout materials, piece shader introspection and ember emission.
    /// </summary>
    internal static class KnarrShowpiece
    {
        /// <summary>
        /// Unity's built-in AlphaTest queue value; Cutout assigns it to the material it returns in
        /// every branch.
        /// </summary>
        public const int AlphaTestQueue = 2450;

        /// <summary>
        /// Scans the shader's declared keyword names one by one. A null shader, or an exception
        /// while reading the keyword space, counts as not declared, and the exception goes to
        /// Diag.Quiet.
        /// </summary>
        private static bool HasKeyword(Shader sh, string kw)
        {
            if (sh == null) return false;
            try { foreach (var n in sh.keywordSpace.keywordNames) if (n == kw) return true; }
            catch (System.Exception e) { Diag.Quiet("Showpiece:17", e); }
            return false;
        }

        /// <summary>
        /// Alpha-cutout material for a transparent-PNG decal: if the piece clone exposes _Cutoff,
        /// the clone itself is used (with _ALPHATEST_ON when the shader declares it); otherwise a
        /// built-in Standard cutout material is made as a fallback.
        /// </summary>
        internal static Material Cutout(Material pieceClone, HfmMaterial x)
        {
            // Keeps the threshold strictly inside 0..1, so an authored 0 becomes 0.01 and 1.5
            // becomes 0.99.
            float cutoff = Mathf.Clamp(x.Cutoff, 0.01f, 0.99f);
            var sh = pieceClone.shader;
            string fb;
            // The caller's clone is changed in place unless the Standard branch below replaces it.
            Material chosen = pieceClone;
            bool expose = pieceClone.HasProperty("_Cutoff");
            bool keyword = HasKeyword(sh, "_ALPHATEST_ON");
            if (expose)
            {
                chosen.SetFloat("_Cutoff", cutoff);
                if (keyword) chosen.EnableKeyword("_ALPHATEST_ON");
                fb = $"'{sh.name}' clone: _Cutoff exposed" + (keyword ? " + _ALPHATEST_ON keyword"
                    : " (no _ALPHATEST_ON keyword: the shader clips on _Cutoff itself)");
            }
            else
            {
                // Shader.Find returns null when Standard is not in the build. In that case chosen
                // stays the clone with no cutoff set, and only the steps after this block apply.
                var std = Shader.Find("Standard");
                if (std != null)
                {
                    chosen = new Material(std) { name = pieceClone.name + "_cutout" };
                    if (pieceClone.HasProperty("_MainTex")) chosen.SetTexture("_MainTex", pieceClone.GetTexture("_MainTex"));
                    chosen.SetColor("_Color", pieceClone.HasProperty("_Color") ? pieceClone.GetColor("_Color") : Color.white);
                    // These values reproduce the Standard shader's Cutout mode: opaque One/Zero
                    // blending, depth writes, alpha test on and both blend keywords off. Setting
                    // _Mode alone does not change rendering, so each dependent value is written as
                    // well.
                    chosen.SetFloat("_Mode", 1f);
                    chosen.SetFloat("_SrcBlend", (float)BlendMode.One);
                    chosen.SetFloat("_DstBlend", (float)BlendMode.Zero);
                    chosen.SetFloat("_ZWrite", 1f);
                    chosen.SetFloat("_Cutoff", cutoff);
                    chosen.EnableKeyword("_ALPHATEST_ON");
                    chosen.DisableKeyword("_ALPHABLEND_ON");
                    chosen.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    chosen.SetFloat("_Metallic", x.Metallic);
                    chosen.SetFloat("_Glossiness", x.Smoothness);
                    fb = $"'{sh.name}' exposes no _Cutoff -> built-in 'Standard' Cutout (_Mode 1, _ALPHATEST_ON)";
                }
                else fb = $"'{sh.name}' exposes no _Cutoff and 'Standard' isn't in the build: decals stay OPAQUE (squares)";
            }
            // Runs for whichever material was chosen, so in the exposed branch the caller's clone
            // also loses its normal map.
            if (chosen.HasProperty("_BumpMap")) { chosen.SetTexture("_BumpMap", null); chosen.DisableKeyword("_NORMALMAP"); }
            chosen.SetOverrideTag("RenderType", "TransparentCutout");
            chosen.renderQueue = AlphaTestQueue;
            if (!s_cutLogged)
            {
                s_cutLogged = true;
                string msg = $"[Knarr] decal cutout material '{x.Name}': {fb}; _Cutoff {cutoff:0.00}, renderQueue {chosen.renderQueue}, ShadowCaster off on its renderers, one shared material "
                    + $"(Custom/Piece: _Cutoff {(expose ? "yes" : "no")}, _ALPHATEST_ON {(keyword ? "yes" : "no")}). IN-GAME CHECK: the hull decal cards show clipped edges, never squares";
                // Logs at info level when a cutout path was found, and as a warning when the clone
                // was returned without _Cutoff.
                if (expose || chosen != pieceClone) K.Log.LogInfo(msg); else K.Log.LogWarning(msg);
            }
            return chosen;
        }

        private static bool s_cutLogged;

        private static bool s_shaderLogged;

        // read-only introspection, logged once: LOD-fade keyword and metallic-map property/keyword.
        // Nothing is written to the shared shader.
        internal static void LogPieceShader(Material baseSrc)
        {
            // The flag is set before the try block, so a shader that throws is reported once and
            // never inspected again.
            if (s_shaderLogged || baseSrc == null) return;
            s_shaderLogged = true;
            try
            {
                var sh = baseSrc.shader;
                var texProps = new List<string>(); var metalProps = new List<string>();
                int n = sh.GetPropertyCount();
                for (int i = 0; i < n; i++)
                {
                    string nm = sh.GetPropertyName(i);
                    if (sh.GetPropertyType(i) == ShaderPropertyType.Texture) texProps.Add(nm);
                    string lo = nm.ToLowerInvariant();
                    if (lo.Contains("metal") || lo.Contains("gloss") || lo.Contains("smooth") || lo.Contains("rough")) metalProps.Add(nm);
                }
                // Keyword reading has its own guard: if it throws, the property lists are still
                // logged with an empty keyword list.
                var kw = new List<string>(); try { foreach (var k in sh.keywordSpace.keywordNames) kw.Add(k); } catch (System.Exception e) { Diag.Quiet("Showpiece:79", e); }
                bool fade = kw.Contains("LOD_FADE_CROSSFADE"); bool metKw = kw.Contains("_METALLICGLOSSMAP");
                bool metMap = baseSrc.HasProperty("_MetallicGlossMap") || baseSrc.HasProperty("_MetallicTex");
                K.Log.LogInfo($"[Knarr] Custom/Piece check (read-only): shader '{sh.name}' from '{baseSrc.name}', {n} properties, {kw.Count} keywords. "
                    + $"LOD cross-fade: LOD_FADE_CROSSFADE {(fade ? "DECLARED (the LODGroup's animated cross-fade dithers the swap)" : "NOT declared (CrossFade draws both LODs overlapped ~0.5 s: a hard switch, fadeMode None, would be cleaner)")}; "
                    + $"metallic map: {(metMap ? "reads " + (baseSrc.HasProperty("_MetallicGlossMap") ? "_MetallicGlossMap" : "_MetallicTex") : "NO metallic map property (Hull/Trim/iron/gold MS maps do nothing)")}, "
                    + $"_METALLICGLOSSMAP keyword {(metKw ? "declared" : "not declared")}; metal/gloss props [{string.Join(",", metalProps)}]; texture props [{string.Join(",", texProps)}]");
            }
            catch (System.Exception e) { K.Log.LogWarning("[Knarr] Custom/Piece check failed: " + e.Message); }
        }

        /// <summary>
        /// Multiplying by 3 scales all four channels, giving (3, 1.35, 0.36) with alpha 3. This HDR
        /// tint replaces grey or white emission.
        /// </summary>
        private static readonly Color WarmEmber = new Color(1.00f, 0.45f, 0.12f) * 3f;

        private static bool s_emLogged;

        internal static void Embers(Material mat, HfmMaterial x, Texture2D[] texs)
        {
            var authored = new Color(x.Emission[0], x.Emission[1], x.Emission[2]);
            float maxc = Mathf.Max(authored.r, Mathf.Max(authored.g, authored.b));
            float minc = Mathf.Min(authored.r, Mathf.Min(authored.g, authored.b));
            // Treats the colour as grey when the channel spread is at most 5% of the brightest
            // channel. Authored (2, 2, 1.95) has a spread of 0.05, which is within 0.1, so it
            // becomes WarmEmber. (1, 0.5, 0.2) has a spread of 0.8 and is kept. Black (maxc 0) is
            // replaced too.
            bool achromatic = maxc <= 0f || maxc - minc <= 0.05f * maxc;
            var colorTint = achromatic ? WarmEmber : authored;

            // Uses the emission map index first, then the albedo index. A negative or out-of-range
            // index means no texture, and the result is null when both miss.
            var emTex = x.EmissionMap >= 0 && x.EmissionMap < texs.Length ? texs[x.EmissionMap]
                      : x.Albedo >= 0 && x.Albedo < texs.Length ? texs[x.Albedo] : null;

            bool hasEmissionColor = mat.HasProperty("_EmissionColor");
            bool hasEmissionMap = mat.HasProperty("_EmissionMap");
            if (hasEmissionColor) mat.SetColor("_EmissionColor", colorTint);
            if (hasEmissionMap && emTex != null) mat.SetTexture("_EmissionMap", emTex);
            // The keyword and the GI flags are set even when the shader exposes neither emission
            // property. GI flag None keeps this emission out of global illumination.
            mat.EnableKeyword("_EMISSION");
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;

            if (emTex != null) mat.SetColor("_Color", Color.white);
            else
            {
                // Without a texture, the base colour takes the tint's hue scaled so its brightest
                // channel is 1: (3, 1.35, 0.36) becomes (1, 0.45, 0.12). The 0.0001 floor avoids
                // dividing by zero for black.
                float mc = Mathf.Max(0.0001f, Mathf.Max(colorTint.r, Mathf.Max(colorTint.g, colorTint.b)));
                mat.SetColor("_Color", new Color(colorTint.r / mc, colorTint.g / mc, colorTint.b / mc));
            }

            if (!s_emLogged)
            {
                s_emLogged = true;
                K.Log.LogInfo($"[Knarr] embers emission '{x.Name}': _EmissionColor {(hasEmissionColor ? $"({colorTint.r:0.00}, {colorTint.g:0.00}, {colorTint.b:0.00})" : "NOT exposed")} "
                    + $"({(achromatic ? $"authored ({authored.r:0.#}, {authored.g:0.#}, {authored.b:0.#}) is flat white -> warm (1.00, 0.45, 0.12) x 3" : "authored colour kept")}), "
                    + $"_EmissionMap {(!hasEmissionMap ? "NOT exposed (uniform glow)" : emTex != null ? $"= albedo '{emTex.name}'" : "none (no albedo)")}, _EMISSION on, "
                    + $"shader '{mat.shader.name}' declares _EMISSION {(HasKeyword(mat.shader, "_EMISSION") ? "yes" : "no")}");
            }
        }
    }
}
