using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ixrilio.Core;

// Build-material pieces render through StoreMesh: one merged mesh with a sub-mesh per part
// material, surfaced with vanilla materials where a look has one. A mesh and its material keys can
// be cached under the caller's key and shared by every piece that shows the same look.
public static class ArtMesh {
    static readonly Dictionary<string, Material> cache = new();
    static readonly Dictionary<string, Texture2D> baked = new();
    // cacheKey -> (mesh, the part-material keys in the mesh's submesh order)
    static readonly Dictionary<string, (Mesh mesh, List<string> keys)> meshes = new();

    // the material for an artwork key, built once and cached; vanilla surfaces where the look has
    // one, plain materials otherwise
    public static Material Mat(string key) {
        // A destroyed material tests false here, so it is rebuilt instead of being handed back
        // from the cache.
        if (cache.TryGetValue(key, out Material m) && m) return m;
        switch (key) {
            case "wood":
                m = PieceKit.VanillaMat(Color.white, new Color(.55f, .40f, .26f), "wood_beam", "wood_pole", "wood_floor", "wood_wall_half");
                break;
            case "dark":
                m = PieceKit.VanillaMat(new Color(.62f, .52f, .45f), new Color(.32f, .22f, .15f), "darkwood_beam", "darkwood_pole", "wood_beam");
                break;
            case "iron":
                m = PieceKit.VanillaMat(Color.white, new Color(.32f, .32f, .34f), "iron_wall_1x1", "iron_wall_2x2", "iron_floor_1x1");
                break;
            case "stone":
                m = PieceKit.VanillaMat(Color.white, new Color(.50f, .50f, .48f), "stone_pillar", "stone_wall_1x1", "stone_wall_2x1");
                break;
            case "rock":
                m = PieceKit.VanillaMat(new Color(.9f, .9f, .88f), new Color(.42f, .41f, .39f), "Rock_4", "Rock_3", "rock4_forest", "stone_floor_2x2");
                break;
            case "earth":
                m = PieceKit.Mat(new Color(.24f, .18f, .12f), default, 0f, .05f);
                break;
            case "grassblade":
                m = PieceKit.Mat(new Color(.24f, .33f, .11f), default, 0f, .15f);
                break;
            case "moss":
                m = PieceKit.Mat(new Color(.18f, .25f, .08f), default, 0f, .05f);
                break;
            case "runepaint":
                m = PieceKit.Mat(new Color(.3f, .20f, .16f), default, 0f, .08f);
                break;
            case "ochre":
                m = PieceKit.Mat(new Color(.50f, .12f, .06f), default, 0f, .1f);
                break;
            case "sandtiles" or "sandplait": {
                // limestone surface lit by a baked relief normal map (shingled tiles or a plait);
                // the map is installed once the vanilla material has been built
                bool tiles = key == "sandtiles";
                m = PieceKit.VanillaMat(new Color(1f, .93f, .8f), new Color(.62f, .56f, .46f),
                    "stone_pillar", "stone_wall_1x1", "stone_wall_2x1");
                var normal = Baked(key, tiles);
                PieceKit.AfterVanilla(m, x => {
                    // HasProperty keeps shaders without a bump slot untouched. The keyword
                    // switches on the normal-map variant so the assigned texture is actually
                    // sampled.
                    if (x.HasProperty("_BumpMap")) { x.SetTexture("_BumpMap", normal); x.SetTextureScale("_BumpMap", Vector2.one); x.EnableKeyword("_NORMALMAP"); }
                    if (x.HasProperty("_BumpScale")) x.SetFloat("_BumpScale", 1);
                    x.name = "HF_" + key;
                });
                break;
            }
            case "sandstone":
                m = PieceKit.VanillaMat(new Color(1f, .93f, .8f), new Color(.62f, .56f, .46f), "stone_pillar", "stone_wall_1x1", "stone_wall_2x1");
                break;
            case "greywood":
                m = PieceKit.VanillaMat(new Color(.78f, .86f, .98f), new Color(.50f, .50f, .49f), "wood_beam", "wood_pole", "wood_floor");
                break;
            case "lichen":
                m = PieceKit.Mat(new Color(.40f, .43f, .35f), default, 0f, .05f);
                break;
            default:
                m = PieceKit.Mat(new Color(.12f, .09f, .07f), default, 0f, .2f);
                break;
        }
        cache[key] = m;
        return m;
    }
    // the relief normal maps for the two relief textures, baked once per session from the height
    // fields; named "_n" so they are told apart from colour artwork
    static Texture2D Baked(string key, bool tiles) {
        if (baked.TryGetValue(key, out var t) && t) return t;
        // Pixels come out close to square in metres. Plait: .2457 m / 512 ≈ .00048 m across and
        // .075 m / 160 ≈ .00047 m down.
        int w = tiles ? 1024 : 512, h = tiles ? 1024 : 160;
        float[] heights = tiles ? ArtTex.Shingles(w, h) : ArtTex.Plait(w, h);
        float[] n = ArtTex.Normals(heights, w, h,
            tiles ? 1f : ArtTex.PlaitSpanU, tiles ? 1f : ArtTex.PlaitBand,
            strength: 1f);
        // The last argument marks the texture linear, so the packed normal vectors are not
        // colour-converted as sRGB. The fourth builds the mip chain filled by Apply.
        t = new Texture2D(w, h, TextureFormat.RGBA32, true, true) { name = "HF_" + key + "_n" };
        // Repeat matches the height fields, which wrap at every edge through modular lookups and
        // periodic noise.
        t.wrapMode = TextureWrapMode.Repeat;
        t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4;
        var px = new Color32[w * h];
        for (int i = 0; i < px.Length; i++)
            px[i] = new Color32((byte)(n[i * 3] * 255), (byte)(n[i * 3 + 1] * 255), (byte)(n[i * 3 + 2] * 255), 255);
        // Mips are generated from these pixels, then the CPU copy is released, so the pixels
        // cannot be read back afterwards.
        t.SetPixels32(px); t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        baked[key] = t;
        return t;
    }

    // the part-material keys of the cached mesh a built object carries; null when it carries none
    public static List<string> Keys(GameObject built) {
        if (!built) return null;
        // Matches by mesh reference. With no match, FirstOrDefault yields the default tuple, whose
        // keys are null.
        var hit = meshes.Values.FirstOrDefault(m => m.mesh == built.GetComponent<MeshFilter>()?.sharedMesh);
        return hit.keys;
    }

    // flatten a piece's parts and attach one object with a sub-mesh per part material; surfaces
    // resolve from the part keys through over() first and Mat() second; an optional cacheKey
    // shares one mesh across every piece that shows the same look
    public static GameObject Attach(Transform parent, string name, List<StoreArt.Part> parts,
        Func<string, Material> over = null, string cacheKey = null) {
        Mesh mesh; List<string> keys;
        // A cached mesh that has since been destroyed tests false and is rebuilt under the same
        // key.
        if (cacheKey != null && meshes.TryGetValue(cacheKey, out var cached) && cached.mesh) {
            mesh = cached.mesh; keys = cached.keys;
        } else {
            var data = StoreMesh.Build(new StoreArt.Look { Parts = parts });
            mesh = new Mesh { name = "HF_" + name,
                indexFormat = data.V.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
            mesh.SetVertices(data.V); mesh.SetNormals(data.N); mesh.SetUVs(0, data.UV);
            // Sub-mesh i holds the triangles of material key Mats[i]. The keys list keeps that
            // same order for the renderer below.
            mesh.subMeshCount = data.Mats.Count;
            for (int i = 0; i < data.Mats.Count; i++) mesh.SetTriangles(data.Tris[i], i);
            mesh.RecalculateBounds();
            // Tangents need the normals and UVs set above. If they fail, the failure is logged and
            // the mesh is still used without tangents.
            try { mesh.RecalculateTangents(); } catch (Exception e) { Diag.Quiet("ArtMesh:tangents", e); }
            keys = data.Mats;
            // Without a cacheKey every call builds and keeps its own mesh.
            if (cacheKey != null) meshes[cacheKey] = (mesh, keys);
        }
        // false keeps the object at its local identity under the parent instead of preserving its
        // world position.
        var go = new GameObject(name); go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        // One material per sub-mesh, in key order. A null from over() falls back to Mat().
        mr.sharedMaterials = keys.Select(k => over?.Invoke(k) ?? Mat(k)).ToArray();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; mr.receiveShadows = true;
        return go;
    }
}

// deterministic 2D maps for the relief materials
public static class ArtTex {
    public const float TileSpan = 1f;
    /// <summary>
    /// On the 1024-pixel map, one tile is 64 pixels wide and one row is 51.2 pixels tall.
    /// </summary>
    public const int TilesU = 16, RowsV = 20; // diamond tiles across and rows down per map
    public const float PlaitBand = .075f, PlaitPeriod = .12285f;
    /// <summary>
    /// PlaitSpanU is exactly twice PlaitPeriod, so the phase runs through 4π across the map and the
    /// plait meets itself at the wrap.
    /// </summary>
    public const float PlaitSpanU = .2457f;

    static float Hash(int x, int y, int s) {
        unchecked {
            // unchecked lets the multiplies wrap instead of throwing in a checked build.
            uint h = (uint)((x * 73856093) ^ (y * 19349663) ^ (s * 83492791));
            h = (h ^ (h >> 13)) * 1540483477; h ^= h >> 15;
            // The low 16 bits map to 0..1.
            return (h & 0xFFFF) / 65535f;
        }
    }
    /// <summary>
    /// Smoothstep between a and b. With a &gt; b it runs reversed: Smooth(.5, .43, x) is 1 at .43
    /// and 0 at .5.
    /// </summary>
    static float Smooth(float a, float b, float x) { float t = Math.Max(0, Math.Min(1, (x - a) / (b - a))); return t * t * (3 - 2 * t); }
    // value noise with lattice x and y periods in points (0 = no wrap)
    static float Noise(float x, float y, int s, int wrapX, int wrapY) {
        // Wraps negatives too: W(-1, 4) is 3.
        static int W(int v, int m) => m <= 0 ? v : ((v % m) + m) % m;
        int ix = (int)Math.Floor(x), iy = (int)Math.Floor(y);
        float fx = x - ix, fy = y - iy;
        float h00 = Hash(W(ix, wrapX), W(iy, wrapY), s), h10 = Hash(W(ix + 1, wrapX), W(iy, wrapY), s);
        float h01 = Hash(W(ix, wrapX), W(iy + 1, wrapY), s), h11 = Hash(W(ix + 1, wrapX), W(iy + 1, wrapY), s);
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
        return h00 + (h10 - h00) * fx + (h01 - h00) * fy + (h00 - h10 - h01 + h11) * fx * fy;
    }
    static float Fbm(float u, float v, int freq, int s) {
        float sum = 0, amp = .5f; int f = freq;
        // Four octaves, each at double the frequency and half the amplitude, so the sum stays
        // within 0...9375. Each octave wraps at its own frequency, so the result tiles over u and
        // v in 0..1.
        for (int o = 0; o < 4; o++) { sum += amp * Noise(u * f, v * f, s + o, f, f); f *= 2; amp *= .5f; }
        return sum;
    }

    // scalar heights of the two relief textures
    public static float[] Shingles(int W, int H) {
        var h = new float[W * H];
        for (int py = 0; py < H; py++)
        for (int px = 0; px < W; px++) {
            float U = (px + .5f) / W, V = (py + .5f) / H;
            float x = U * TilesU, y = V * RowsV;                      // unit-diamond coordinates
            int r0 = (int)Math.Floor(y);                              // row index
            // nearest tile: centres staggered half a unit on alternate rows
            float swell = -1, t = 0;
            // Tests this row, then the one above, because a tile overhangs onto the row beneath
            // it.
            for (int r = r0; r >= r0 - 1; r--) {
                // The double modulo keeps the stagger right for negative rows as well.
                float off = ((r % 2 + 2) % 2) * .5f;
                float dx = x + off; dx = dx - (float)Math.Floor(dx) - .5f;
                // The top edge is 0 at a tile's centre line and .42 at its side (dx = ±.5).
                float top = .42f * (1 - (float)Math.Sqrt(Math.Max(0, 1 - 4 * dx * dx)));  // diamond tops drain to both sides
                t = y - r - top; if (t < 0) continue;                                     // overlap onto the row below
                float overlay = Smooth(0, .07f, t);
                float hemE = Smooth(.5f, .43f, Math.Abs(dx));
                swell = (1 - .55f * Math.Min(1.4f, t)) * overlay * (.55f + .45f * hemE);
                break;
            }
            float wash = Fbm(U, V, 48, 7) - .5f;                      // surface wash
            float blotch = Fbm(U, V, 192, 19);
            // Heights are in metres: a tile swells up to 4.2 mm, the wash adds about ±.5 mm, and
            // blotches dent by .6 mm.
            h[py * W + px] = Math.Max(0, swell) * .0042f + wash * .0011f - Smooth(.68f, .82f, blotch) * .0006f;
        }
        return h;
    }
    public static float[] Plait(int W, int H) {
        var h = new float[W * H];
        // Half-widths: aw = .02925 m of strand sway and axial = .010125 m of strand radius.
        float band = PlaitBand, aw = band * .78f * .5f, axial = band * .27f * .5f;
        // Dividing by asin(.965) makes the sway peak at exactly ±aw.
        float kappa = (float)Math.Asin(.965f);
        for (int py = 0; py < H; py++)
        for (int px = 0; px < W; px++) {
            float U = (px + .5f) / W, V = (py + .5f) / H;
            float u = U * PlaitSpanU, dy = (V - .5f) * band;
            float v = 0;
            float shadow = Math.Abs(dy) / (band * .5f); v = Smooth(.86f, .9f, shadow) * (1 - Smooth(.97f, 1, shadow)) * .0028f;
            for (int b = 0; b < 2; b++) {
                float ph = 2 * (float)Math.PI * u / PlaitPeriod + (float)Math.PI * b;
                float lat = aw * (float)Math.Asin(.965f * Math.Sin(ph)) / kappa;       // across-band offset, metres
                // .9312249 is .965 squared, the derivative of the asin term above. k is the strand
                // slope, used to tilt the distance below.
                float k = aw * .965f * (float)Math.Cos(ph) / (float)Math.Sqrt(Math.Max(1e-4, 1 - .9312249f * Math.Sin(ph) * Math.Sin(ph))) / kappa * 2 * (float)Math.PI / PlaitPeriod;  // |dlat/du|
                // Distance from the point to the strand centre measured across the slanted strand,
                // not straight down.
                float s = Math.Abs(dy - lat) / (float)Math.Sqrt(1 + k * k);            // strand-local axial metres
                if (s >= axial) continue;
                float rel = (float)Math.Sqrt(1 - (s / axial) * (s / axial));
                float rib = 2 * (float)Math.PI * u / PlaitPeriod; int rn = (int)Math.Round(rib / Math.PI);
                float rd = Math.Abs(rib - rn * (float)Math.PI) * PlaitPeriod / (2 * (float)Math.PI), fold = rd < axial * 2.7f ? .5f + .5f * (float)Math.Cos(rd / (axial * 2.7f) * Math.PI) : 0;
                // Alternates at each crossing which strand passes over, so the over and under
                // strands swap along the band.
                bool encirc = ((rn % 2 + 2) % 2 == 0) == (b == 0);
                float hh = .0042f * rel + (encirc ? .0006f : -.0036f) * fold;
                hh -= .0007f * Smooth(.28f, 0, s / axial);
                v = Math.Max(v, hh);
            }
            float wash = Fbm(U, V, TilesU, 31) - .5f;
            h[py * W + px] = v + wash * .0008f;
        }
        return h;
    }

    // tangent-space normal map from the heights; spanU/spanV are metres per map width and height,
    // strength amplifies the local slope
    public static float[] Normals(float[] h, int W, int H, float spanU, float spanV, float strength = 1f) {
        var n = new float[W * H * 3];
        float du = spanU / W, dv = spanV / H;
        for (int py = 0; py < H; py++)
        for (int px = 0; px < W; px++) {
            // Central differences with wrapped neighbours. du and dv convert pixel steps into
            // metres, so the slopes are true gradients.
            float gx = (h[py * W + (px + 1) % W] - h[py * W + (px + W - 1) % W]) / (2 * du) * strength,
                  gz = (h[((py + 1) % H) * W + px] - h[((py + H - 1) % H) * W + px]) / (2 * dv) * strength;
            float x = -gx, y = -gz, z = 1; float l = (float)Math.Sqrt(x * x + y * y + z * z);
            int i = (py * W + px) * 3;
            // Maps the unit normal from -1..1 into 0..1 per channel.
            n[i] = .5f + .5f * x / l; n[i + 1] = .5f + .5f * y / l; n[i + 2] = .5f + .5f * z / l;
        }
        return n;
    }

    // cavity occlusion: how far the surface dips below its local r-point box mean, centred on .5
    public static float[] Cavity(float[] h, int W, int H, int r) {
        var o = new float[W * H];
        for (int py = 0; py < H; py++)
        for (int px = 0; px < W; px++) {
            float s = 0; int n = 0;
            // Samples every max(1, r/3) points. r = 9 gives a step of 3 and 7×7 samples, and r = 0
            // gives one sample, so the result is .5.
            for (int dy = -r; dy <= r; dy += Math.Max(1, r / 3))
            for (int dx = -r; dx <= r; dx += Math.Max(1, r / 3)) {
                s += h[((py + dy + H) % H) * W + ((px + dx + W) % W)]; n++;
            }
            // A point 1 mm below the local mean reads .5 - .4 = .1. Points above the mean read
            // brighter.
            o[py * W + px] = Math.Max(0, Math.Min(1, .5f + (h[py * W + px] - s / n) * 400));
        }
        return o;
    }
}
