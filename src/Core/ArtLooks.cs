/*
 * Builds lists of StoreArt.Part records for six props: a wooden cross, a carved stone cross, a
 * rune-stone grave marker with a barrow, a crate, a pack and a stake. Nothing is drawn here; each
 * part holds only a shape kind, a material key, a pose and shape data. The public builders call
 * small factories (B, Cy, Hoop, Lathe, Slab, Rib, Stone, Mnd). Many pieces are built in local
 * space in a scratch list and then copied in with Place, which moves positions through
 * StoreArt.Rot and merges angles with Compose. Interlaced ornament runs from the strand generators
 * (PlaitStrands, RingChain, Trefoil) through Weave, which works out over and under lifts, to
 * Interlace, which emits one ribbon per strand; all scatter comes from Hs, a pure hash, so equal
 * seeds give identical plans on every call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Ixrilio.Core
{
    /// <summary>Build plans for <see cref="StoreArt"/>: crosses, a grave marker, a crate, a pack
    /// and stakes, each made of shaped parts carrying their own material.</summary>
    public static class ArtLooks
    {
        /// <summary>
        /// Material keys that go into Part.Mat. Some builders use literal keys instead ("wood",
        /// "dark", "iron", "stone", "thread"), and StoneCross spells out "runepaint", the same
        /// string as RunePaint.
        /// </summary>
        public const string Earth = "earth", RockM = "rock", Hide = "hide", Roll = "roll",
            Grass = "grassblade", Moss = "moss", Lichen = "lichen", RunePaint = "runepaint",
            GreyWood = "greywood", Sandstone = "sandstone", Ochre = "ochre",
            SandTiles = "sandtiles", SandPlait = "sandplait";
        /// <summary>
        /// Rune spacing, in units of rune height. RuneGap is the advance for ':' and for any
        /// character missing from RuneCuts, RuneSep is the gap after each rune, and RuneCut is the
        /// base stroke width. Runes advances by a literal 0.3·h for the same gaps, so the two must
        /// stay equal for RuneBand's centring to hold.
        /// </summary>
        const float RuneGap = 0.3f, RuneSep = 0.3f, RuneCut = 0.085f;
        /// <summary>
        /// Material key for the stake's finial.
        /// </summary>
        public const string Gilt = "gilt";

        /// <summary>
        /// Box factory. uo sets UvOff to (uo, 0.37·uo), so boards given different uo values get
        /// different offsets on both texture axes.
        /// </summary>
        static StoreArt.Part B(string m, Vector3 pos, Vector3 size, float bevel,
            Vector3 euler = default, float uo = 0f) =>
            new StoreArt.Part { Shape = StoreArt.Shape.Box, Mat = m, Pos = pos, Size = size,
                Bevel = bevel, Euler = euler, UvOff = new Vector2(uo, uo * 0.37f) };
        // A cylinder of diameter d and height h.
        static StoreArt.Part Cy(string m, Vector3 pos, float d, float h, Vector3 euler = default) =>
            new StoreArt.Part { Shape = StoreArt.Shape.Cyl, Mat = m, Pos = pos,
                Size = new Vector3(d, h, d), Euler = euler };
        // A band laid around a cylinder or post.
        static StoreArt.Part Hoop(string m, Vector3 pos, float d, float h, float wall,
            Vector3 euler = default) =>
            new StoreArt.Part { Shape = StoreArt.Shape.Ring, Mat = m, Pos = pos,
                Size = new Vector3(d, h, wall), Euler = euler };
        // A solid of revolution (profile in local x = radius, y = height).
        static StoreArt.Part Lathe(string m, Vector3 pos, Vector2[] prof,
            Vector3 scale = default, Vector3 euler = default, int seg = 0) =>
            new StoreArt.Part { Shape = StoreArt.Shape.Lathe, Mat = m, Pos = pos, Profile = prof,
                Size = scale == default ? Vector3.one : scale, Euler = euler, Seg = seg };
        // A solid of revolution with the bevel turned off.
        static StoreArt.Part Soft(string m, Vector3 pos, Vector2[] prof,
            Vector3 scale = default, int seg = 0)
        {
            // Lathe leaves Bevel at its default, so the -1 flag is written onto the returned part
            // afterwards.
            var p = Lathe(m, pos, prof, scale, seg: seg); p.Bevel = -1f; return p;
        }
        // A profile extruded along Z with a bevelled edge.
        static StoreArt.Part Slab(string m, Vector3 pos, Vector2[] outline, float depth,
            float bevel, Vector3 euler = default, float uo = 0f) =>
            new StoreArt.Part { Shape = StoreArt.Shape.Prism, Mat = m, Pos = pos, Profile = outline,
                Size = new Vector3(1f, 1f, depth), Bevel = bevel, Euler = euler, UvOff = new Vector2(uo, 0f) };
        /// <summary>
        /// A rock part. Its seed is carried in Seg, the field other shapes use for a segment count.
        /// </summary>
        static StoreArt.Part Stone(string m, Vector3 pos, Vector3 size, int seed,
            Vector3 euler = default) =>
            new StoreArt.Part { Shape = StoreArt.Shape.Rock, Mat = m, Pos = pos, Size = size,
                Seg = seed, Euler = euler };
        static Vector2 V(float x, float y) => new Vector2(x, y);
        /// <summary>
        /// Places n points evenly round an ellipse centred on (cx, cy). The first point is not
        /// repeated at the end, so the outline is closed only implicitly.
        /// </summary>
        static Vector2[] Ell(float cx, float cy, float rx, float ry, int n = 16)
        {
            var p = new Vector2[n];
            for (int i = 0; i < n; i++) { float a = Mathf.PI * 2f * i / n;
                p[i] = V(cx + rx * Mathf.Cos(a), cy + ry * Mathf.Sin(a)); } return p;
        }
        /// <summary>
        /// Reads a flat x, y list into points. With an odd count, the integer division drops the
        /// last value.
        /// </summary>
        static Vector2[] Pts(params float[] xy)
        {
            var p = new Vector2[xy.Length / 2];
            for (int i = 0; i < p.Length; i++) p[i] = V(xy[2 * i], xy[2 * i + 1]);
            return p;
        }
        // Turns artwork into a low relief: every silhouette becomes a sunk tablet, each stroke a
        // cut groove, all recessed a few millimetres below z.
        static void Relief(List<StoreArt.Part> l, string m,
            List<(Vector2[], int)> polys, List<Vector2[]> grooves, Vector2 c, float s, float z,
            float depth, List<Vector2[]> grooves1 = null)
        {
            // Each silhouette is moved into place as c + p·s. The slab's centre z − d/2 + 0.0004
            // and thickness d + 0.0008 make it span z − d to z + 0.0008, so it overlaps 0.8 mm
            // behind the plane z and reaches d towards −Z. Each layer id adds 0.7 mm: with depth
            // 0.0048, id 0 reaches z − 0.0048 and id 1 reaches z − 0.0055, so an id 1 shape stands
            // out from any id 0 shape it overlaps. The bevel is 55% of d.
            foreach (var (p, id) in polys)
            {
                var w = new Vector2[p.Length];
                for (int i = 0; i < p.Length; i++) w[i] = c + p[i] * s;
                float d = depth + 0.0007f * id;
                l.Add(Slab(m, new Vector3(0, 0, z - d / 2 + 0.0004f), w, d + 0.0008f, d * 0.55f));
            }
            // Pass 0 cuts grooves at z − depth, the face of the id 0 shapes. Pass 1 cuts grooves1
            // at z − depth − 0.0007, the face of the id 1 shapes, so each set lies on the surface
            // it marks instead of inside a taller shape. A null grooves1 becomes an empty list.
            // Groove width (1.3 mm) and crown (0.7 mm) are not scaled by s.
            for (int pass = 0; pass < 2; pass++)
            {
                var gs = (pass == 0 ? grooves : grooves1) ?? new List<Vector2[]>();
                foreach (var p in gs)
                {
                    var w = new Vector2[p.Length];
                    for (int i = 0; i < p.Length; i++) w[i] = c + p[i] * s;
                    // Rib stores its arguments as follows: Size = (width, crown, −1 for a groove
                    // or +1 for a raised rope), H = the per-point lifts, Bevel = the wrap radius
                    // and UvOff = (uo, 0.61·uo).
                    l.Add(Rib(m, w, null, 0.0013f, 0.0007f, true, 0f,
                        new Vector3(0, 0, z - depth - 0.0007f * pass)));
                }
            }
        }
        // Vidar and Fenrir, as a relief panel.
        static void VidarScene(List<StoreArt.Part> l, string m, Vector2 c, float s, float z,
            float depth)
        {
            // Shapes are in artwork units, with x within about ±0.45 and y from 0 up to about 1.6.
            // The tuple's int is the relief layer id Relief uses. At s = 0.08 that 1.6 height
            // becomes the 0.128 m StoneCross reserves when it centres a scene.
            var polys = new List<(Vector2[], int)>
            {
                (Pts(-0.438f, 0.885f, -0.413f, 1.095f, -0.35f, 1.19f, -0.25f, 1.17f, -0.233f, 1.055f,
                    -0.297f, 0.845f, -0.36f, 0.75f, -0.42f, 0.77f), 0),
                (Pts(-0.11f, 1.25f, -0.118f, 1.291f, -0.143f, 1.327f, -0.18f, 1.354f, -0.226f, 1.368f,
                    -0.274f, 1.368f, -0.32f, 1.354f, -0.357f, 1.327f, -0.382f, 1.291f, -0.39f, 1.25f,
                    -0.382f, 1.209f, -0.357f, 1.173f, -0.32f, 1.146f, -0.274f, 1.132f, -0.226f, 1.132f,
                    -0.18f, 1.146f, -0.143f, 1.173f, -0.118f, 1.209f), 0),
                (Pts(-0.31f, 1.33f, -0.23f, 1.35f, -0.34f, 1.45f), 0),
                (Pts(-0.085f, 1.33f, 0.045f, 1.35f, 0.118f, 1.345f, 0.133f, 1.315f, 0.075f, 1.272f,
                    -0.055f, 1.218f, -0.128f, 1.222f, -0.142f, 1.288f), 0),
                (Pts(-0.215f, 1.137f, -0.165f, 1.152f, -0.085f, 0.952f, 0.025f, 0.537f, 0.055f,
                    0.318f, 0.005f, 0.293f, -0.075f, 0.492f, -0.185f, 0.917f), 0),
                (Pts(0.25f, 1.31f, 0.35f, 1.31f, 0.413f, 1.188f, 0.438f, 0.943f, 0.443f, 0.78f,
                    0.427f, 0.7f, 0.348f, 0.66f, 0.203f, 0.66f, 0.138f, 0.7f, 0.152f, 0.78f, 0.17f,
                    0.943f, 0.19f, 1.188f), 0),
                (Pts(0.397f, 0.681f, 0.343f, 0.679f, 0.326f, 0.527f, 0.349f, 0.228f, 0.38f, 0.079f,
                    0.42f, 0.081f, 0.436f, 0.232f, 0.429f, 0.533f), 0),
                (Pts(0.315f, 0f, 0.405f, 0f, 0.45f, 0.02f, 0.45f, 0.06f, 0.42f, 0.085f, 0.36f, 0.095f,
                    0.315f, 0.075f, 0.285f, 0.025f), 0),
                (Pts(0.238f, 0.68f, 0.182f, 0.7f, 0.126f, 0.619f, 0.07f, 0.435f, 0.061f, 0.337f,
                    0.099f, 0.323f, 0.155f, 0.405f, 0.229f, 0.581f), 1),
                (Pts(-0.03f, 0.265f, 0.07f, 0.255f, 0.122f, 0.273f, 0.128f, 0.318f, 0.09f, 0.348f,
                    0.01f, 0.362f, -0.042f, 0.345f, -0.068f, 0.295f), 1),
                (Pts(0.39f, 1.42f, 0.385f, 1.454f, 0.369f, 1.484f, 0.345f, 1.507f, 0.316f, 1.518f,
                    0.284f, 1.518f, 0.255f, 1.507f, 0.231f, 1.484f, 0.215f, 1.454f, 0.21f, 1.42f,
                    0.215f, 1.386f, 0.231f, 1.356f, 0.255f, 1.333f, 0.284f, 1.322f, 0.316f, 1.322f,
                    0.345f, 1.333f, 0.369f, 1.356f, 0.385f, 1.386f), 1),
                (Pts(0.39f, 1.44f, 0.43f, 1.4f, 0.45f, 1.315f, 0.45f, 1.185f, 0.435f, 1.127f,
                    0.405f, 1.143f, 0.385f, 1.228f, 0.375f, 1.382f), 1),
                (Pts(0.24f, 1.24f, 0.26f, 1.28f, 0.234f, 1.316f, 0.163f, 1.348f, 0.118f, 1.347f,
                    0.102f, 1.313f, 0.127f, 1.277f, 0.196f, 1.239f), 1),
                (Pts(0.145f, 1.335f, 0.136f, 1.361f, 0.114f, 1.378f, 0.086f, 1.378f, 0.064f, 1.361f,
                    0.055f, 1.335f, 0.064f, 1.309f, 0.086f, 1.292f, 0.114f, 1.292f, 0.136f, 1.309f), 1),
            };
            // An open polyline is a single stroke. A polyline whose last point repeats its first,
            // like the first entry, is cut as a closed loop.
            var grooves = new List<Vector2[]>
            {
                Pts(-0.19f, 1.27f, -0.196f, 1.284f, -0.211f, 1.293f, -0.229f, 1.293f, -0.244f, 1.284f,
                    -0.25f, 1.27f, -0.244f, 1.256f, -0.229f, 1.247f, -0.211f, 1.247f, -0.196f, 1.256f,
                    -0.19f, 1.27f),
                Pts(-0.12f, 1.26f, -0.08f, 1.23f, -0.04f, 1.27f, 0f, 1.24f, 0.04f, 1.28f, 0.08f, 1.26f,
                    -0.12f, 1.26f),
                Pts(-0.16f, 1.08f, 0f, 0.36f),
                Pts(-0.3f, 0.82f, -0.36f, 1.1f),
                Pts(0.155f, 0.97f, 0.435f, 0.97f),
                Pts(0.14f, 0.74f, 0.44f, 0.74f),
                Pts(0.3f, 1.31f, 0.3f, 0.98f),
            };
            // Left empty, so this scene gets only pass-0 grooves.
            var grooves1 = new List<Vector2[]>();
            Relief(l, m, polys, grooves, c, s, z, depth, grooves1);
        }
        static void HeimdallScene(List<StoreArt.Part> l, string m, Vector2 c, float s, float z,
            float depth)
        {
            // Same layout as the Vidar panel: artwork units, the tuple int is the layer id, and
            // each outline is a closed ring of points.
            var polys = new List<(Vector2[], int)>
            {
                (Pts(-0.42f, 0f, -0.36f, 0f, -0.318f, 0.06f, -0.293f, 0.18f, -0.323f, 0.255f,
                    -0.408f, 0.285f, -0.45f, 0.225f, -0.45f, 0.075f), 0),
                (Pts(-0.22f, 0.32f, -0.227f, 0.351f, -0.246f, 0.378f, -0.275f, 0.398f, -0.311f, 0.409f,
                    -0.349f, 0.409f, -0.385f, 0.398f, -0.414f, 0.378f, -0.433f, 0.351f, -0.44f, 0.32f,
                    -0.433f, 0.289f, -0.414f, 0.262f, -0.385f, 0.242f, -0.349f, 0.231f, -0.311f, 0.231f,
                    -0.275f, 0.242f, -0.246f, 0.262f, -0.227f, 0.289f), 0),
                (Pts(-0.39f, 0.39f, -0.32f, 0.41f, -0.43f, 0.57f), 0),
                (Pts(-0.247f, 0.35f, -0.162f, 0.31f, -0.122f, 0.275f, -0.128f, 0.245f, -0.165f, 0.245f,
                    -0.235f, 0.275f, -0.275f, 0.31f, -0.285f, 0.35f), 0),
                (Pts(-0.27f, 0.223f, -0.19f, 0.148f, -0.157f, 0.098f, -0.173f, 0.072f, -0.223f, 0.098f,
                    -0.307f, 0.172f, -0.34f, 0.223f, -0.32f, 0.247f), 0),
                (Pts(0.098f, 1.26f, 0.213f, 1.26f, 0.285f, 1.14f, 0.315f, 0.9f, 0.325f, 0.74f, 0.315f,
                    0.66f, 0.227f, 0.62f, 0.062f, 0.62f, -0.015f, 0.66f, -0.005f, 0.74f, 0.01f, 0.9f,
                    0.03f, 1.14f), 0),
                (Pts(0.117f, 0.639f, 0.063f, 0.641f, 0.034f, 0.499f, 0.031f, 0.214f, 0.05f, 0.071f,
                    0.09f, 0.069f, 0.119f, 0.211f, 0.136f, 0.496f), 0),
                (Pts(0.257f, 0.641f, 0.203f, 0.639f, 0.184f, 0.496f, 0.201f, 0.211f, 0.23f, 0.069f,
                    0.27f, 0.071f, 0.289f, 0.214f, 0.286f, 0.499f), 0),
                (Pts(-0.02f, 0f, 0.08f, 0f, 0.128f, 0.018f, 0.122f, 0.053f, 0.09f, 0.075f, 0.03f, 0.085f,
                    -0.018f, 0.068f, -0.053f, 0.022f), 0),
                (Pts(0.153f, 0f, 0.258f, 0f, 0.307f, 0.018f, 0.302f, 0.053f, 0.267f, 0.075f, 0.203f,
                    0.085f, 0.152f, 0.068f, 0.118f, 0.022f), 0),
                (Pts(-0.257f, 0.142f, -0.213f, 0.138f, -0.13f, 1.319f, -0.17f, 1.321f), 1),
                (Pts(0.133f, 1.143f, 0.107f, 1.177f, 0.026f, 1.14f, -0.112f, 1.032f, -0.17f, 0.964f,
                    -0.15f, 0.936f, -0.068f, 0.973f, 0.074f, 1.075f), 1),
                (Pts(0.25f, 1.37f, 0.245f, 1.404f, 0.229f, 1.434f, 0.205f, 1.457f, 0.176f, 1.468f,
                    0.144f, 1.468f, 0.115f, 1.457f, 0.091f, 1.434f, 0.075f, 1.404f, 0.07f, 1.37f,
                    0.075f, 1.336f, 0.091f, 1.306f, 0.115f, 1.283f, 0.144f, 1.272f, 0.176f, 1.272f,
                    0.205f, 1.283f, 0.229f, 1.306f, 0.245f, 1.336f), 1),
                (Pts(0.247f, 1.39f, 0.282f, 1.35f, 0.302f, 1.268f, 0.307f, 1.143f, 0.295f, 1.085f,
                    0.265f, 1.095f, 0.245f, 1.177f, 0.235f, 1.333f), 1),
                (Pts(0.132f, 1.186f, 0.168f, 1.214f, 0.156f, 1.261f, 0.097f, 1.328f, 0.054f, 1.351f,
                    0.026f, 1.329f, 0.038f, 1.282f, 0.089f, 1.209f), 1),
                (Pts(0.06f, 1.39f, -0.08f, 1.45f, -0.22f, 1.52f, -0.34f, 1.6f, -0.44f, 1.48f, -0.3f,
                    1.44f, -0.14f, 1.38f, 0.04f, 1.33f), 1),
            };
            var grooves = new List<Vector2[]>
            {
                Pts(-0.284f, 0.34f, -0.289f, 0.353f, -0.302f, 0.361f, -0.318f, 0.361f, -0.331f, 0.353f,
                    -0.336f, 0.34f, -0.331f, 0.327f, -0.318f, 0.319f, -0.302f, 0.319f, -0.289f, 0.327f,
                    -0.284f, 0.34f),
                Pts(-0.01f, 0.98f, 0.32f, 0.98f),
                Pts(-0.005f, 0.72f, 0.325f, 0.72f),
            };
            // These strokes are cut at the id 1 face depth in Relief's second pass, so they stay
            // visible where they cross id 1 shapes.
            var grooves1 = new List<Vector2[]>
            {
                Pts(-0.09f, 1.455f, -0.07f, 1.39f),
                Pts(-0.23f, 1.53f, -0.2f, 1.42f),
                Pts(-0.36f, 1.6f, -0.41f, 1.47f),
            };
            Relief(l, m, polys, grooves, c, s, z, depth, grooves1);
        }
        static void CrucifixionScene(List<StoreArt.Part> l, string m, Vector2 c, float s, float z,
            float depth)
        {
            // Same conventions: artwork units with y from 0 to about 1.58, and id 1 shapes raised
            // 0.7 mm above id 0.
            var polys = new List<(Vector2[], int)>
            {
                (Pts(-0.45f, 1.353f, -0.45f, 1.297f, -0.225f, 1.27f, 0.225f, 1.27f, 0.45f, 1.297f,
                    0.45f, 1.353f, 0.225f, 1.38f, -0.225f, 1.38f), 0),
                (Pts(-0.115f, 1.26f, -0.105f, 0.98f, -0.05f, 0.84f, 0.05f, 0.84f, 0.105f, 0.98f,
                    0.115f, 1.26f, 0.06f, 1.4f, -0.06f, 1.4f), 0),
                (Pts(-0.143f, 0.925f, -0.147f, 0.775f, -0.075f, 0.7f, 0.075f, 0.7f, 0.147f, 0.775f,
                    0.143f, 0.925f, 0.07f, 1f, -0.07f, 1f), 0),
                (Pts(-0.072f, 0.675f, -0.058f, 0.585f, -0.025f, 0.54f, 0.025f, 0.54f, 0.058f, 0.585f,
                    0.072f, 0.675f, 0.04f, 0.72f, -0.04f, 0.72f), 0),
                (Pts(0.08f, 1.49f, 0.075f, 1.521f, 0.061f, 1.548f, 0.04f, 1.568f, 0.014f, 1.579f,
                    -0.014f, 1.579f, -0.04f, 1.568f, -0.061f, 1.548f, -0.075f, 1.521f, -0.08f, 1.49f,
                    -0.075f, 1.459f, -0.061f, 1.432f, -0.04f, 1.412f, -0.014f, 1.401f, 0.014f, 1.401f,
                    0.04f, 1.412f, 0.061f, 1.432f, 0.075f, 1.459f), 1),
                (Pts(-0.397f, 0.345f, -0.412f, 0.115f, -0.362f, 0f, -0.247f, 0f, -0.195f, 0.115f,
                    -0.205f, 0.345f, -0.255f, 0.46f, -0.345f, 0.46f), 0),
                (Pts(-0.24f, 0.54f, -0.244f, 0.564f, -0.254f, 0.585f, -0.27f, 0.601f, -0.29f, 0.609f,
                    -0.31f, 0.609f, -0.33f, 0.601f, -0.346f, 0.585f, -0.356f, 0.564f, -0.36f, 0.54f,
                    -0.356f, 0.516f, -0.346f, 0.495f, -0.33f, 0.479f, -0.31f, 0.471f, -0.29f, 0.471f,
                    -0.27f, 0.479f, -0.254f, 0.495f, -0.244f, 0.516f), 1),
                (Pts(-0.267f, 0.294f, -0.233f, 0.286f, -0.075f, 0.896f, -0.105f, 0.904f), 1),
                (Pts(-0.12f, 0.88f, -0.05f, 0.89f, -0.07f, 1f), 1),
                (Pts(0.185f, 0.345f, 0.135f, 0.115f, 0.195f, 0f, 0.365f, 0f, 0.435f, 0.115f, 0.405f,
                    0.345f, 0.345f, 0.46f, 0.255f, 0.46f), 0),
                (Pts(0.36f, 0.54f, 0.356f, 0.564f, 0.346f, 0.585f, 0.33f, 0.601f, 0.31f, 0.609f,
                    0.29f, 0.609f, 0.27f, 0.601f, 0.254f, 0.585f, 0.244f, 0.564f, 0.24f, 0.54f,
                    0.244f, 0.516f, 0.254f, 0.495f, 0.27f, 0.479f, 0.29f, 0.471f, 0.31f, 0.471f,
                    0.33f, 0.479f, 0.346f, 0.495f, 0.356f, 0.516f), 1),
                (Pts(0.357f, 0.45f, 0.393f, 0.27f, 0.42f, 0.185f, 0.44f, 0.195f, 0.432f, 0.28f,
                    0.398f, 0.44f, 0.37f, 0.525f, 0.35f, 0.535f), 1),
            };
            var grooves = new List<Vector2[]>
            {
                Pts(-0.13f, 0.86f, 0.13f, 0.86f),
                Pts(0.17f, 0.3f, 0.41f, 0.3f),
                Pts(-0.4f, 0.25f, -0.2f, 0.25f),
                Pts(0.07f, 1.1f, 0.08f, 0.9f),
            };
            var grooves1 = new List<Vector2[]>();
            Relief(l, m, polys, grooves, c, s, z, depth, grooves1);
        }
        /// <summary>
        /// A thin, irregular patch: 16 points round an ellipse, extruded 1.6 mm with a 0.6 mm
        /// bevel. Apart from choosing the plane below, size.z affects nothing.
        /// </summary>
        static StoreArt.Part LichenP(Vector3 pos, Vector3 size, int seed, Vector3 euler = default)
        {
            float l = size.x, w = size.y; var e2 = euler;
            // When size.x is strictly the smallest dimension, the patch lies in a plane facing ±X:
            // its length comes from size.z and a 90° yaw is composed inside euler. For example,
            // size (0.004, 0.010, 0.012) gives l = 0.012, w = 0.010 and a yawed patch. Ties keep
            // the XY plane.
            if (size.x < size.y && size.x < size.z)
            {
                l = size.z; e2 = Compose(euler, new Vector3(0, 90, 0));
            }
            var p = new Vector2[16];
            for (int i = 0; i < 16; i++)
            {
                float a = 6.2832f * i / 16;
                // Each radius is 0.5·(0.72 + 0.28·hash + 0.12·sin(5a + seed)), which ranges from
                // 0.30 to 0.56 of the size. A hash of 0.5 with the sine at 0 gives 0.43, so that
                // point sits 0.43·l out along x.
                float r = 0.5f * (0.72f + 0.28f * Hs(seed, i) + 0.12f * Mathf.Sin(a * 5 + seed));
                p[i] = V(Mathf.Cos(a) * l * r, Mathf.Sin(a) * w * r);
            }
            // The U offset Hs(seed, 99) also varies with the seed.
            return Slab(Lichen, pos, p, 0.0016f, 0.0006f, e2, Hs(seed, 99));
        }
        static StoreArt.Part Mnd(string m, Vector3 pos, Vector3 size, int seed) =>
            new StoreArt.Part
            { Shape = StoreArt.Shape.Mound, Mat = m, Pos = pos, Size = size, Seg = seed };
        /// <summary>
        /// An integer hash mapped to a float in [0, 1]. Each input is multiplied by a large odd
        /// constant (wrapping on overflow in the default unchecked context), the two are XORed,
        /// then mixed twice with unsigned right shifts so the sign bit is not smeared; the low 16
        /// bits are divided by 65535. Equal (a, b) always give the same value, so callers make
        /// separate streams by offsetting b, e.g. i + 100 for pebble angles and i + 110 for their
        /// radii.
        /// </summary>
        static float Hs(int a, int b)
        {
            int h = (a * 73856093) ^ (b * 19349663);
            int hh = (h ^ (int)((uint)h >> 13)) * 1540483477;
            return (uint)((hh ^ (int)((uint)hh >> 15)) & 65535) / 65535f;
        }
        // A green tuft: a clump of tapered blades radiating from a point, each its own length,
        // lean and fall.
        static void Tuft(List<StoreArt.Part> l, Vector3 at, int seed, float size = 1f)
        {
            // Blade count is 6 plus floor(5·hash): 6 to 10, and 11 only when the hash is exactly
            // 1.
            int n = 6 + (int)(Hs(seed, 1) * 5);
            for (int b = 0; b < n; b++)
            {
                // Before the size factor, blade length is 0.07 to 0.16, half-width 8 to 13 mm, and
                // tip offset 25% to 60% of the length. With size 1 and every hash at 0.5: len
                // 0.115, hw 0.0105, lean 0.049.
                float len = size * (0.07f + 0.09f * Hs(seed, b + 10));
                float hw = size * (0.008f + 0.005f * Hs(seed, b + 20));
                float lean = len * (0.25f + 0.35f * Hs(seed, b + 30));
                // The base spans ±hw at y 0 and the tip is at (lean, len). The two side points
                // near mid-height pull the edges in towards the tip, so the blade tapers and
                // bends.
                var p = new[] { V(-hw, 0f), V(hw, 0f), V(hw * 0.55f + lean * 0.35f, len * 0.55f),
                    V(lean, len), V(-hw * 0.45f + lean * 0.3f, len * 0.5f) };
                // Blades are spread round 360/n degrees apart, plus up to 47° of jitter. fall, the
                // X angle, runs from 8° to 30°.
                float yaw = 360f * b / n + 47f * Hs(seed, b + 40);
                float fall = 8f + 22f * Hs(seed, b + 50);
                l.Add(Slab(Grass, at, p, 0.0035f, 0f, new Vector3(fall, yaw, 0), 0f));
            }
        }
        // A heaped earth mound with pebbles on it, tufts round its edge and a few more on its slope.
        static void Grave(List<StoreArt.Part> l, Vector3 c, float rx, float h, float rz,
            int seed, int tufts, int pebbles)
        {
            // The mound has radii rx and rz and height h. Everything on it below is placed on the
            // curve h·(1 − t²)^1.6 of the radial fraction t, which is h at the centre and 0 at t =
            // 1.
            l.Add(Mnd(Earth, c, new Vector3(rx, h, rz), seed));
            for (int i = 0; i < pebbles; i++)
            {
                // Pebbles sit at radial fraction 0.25 to 0.85; for t = 0.5, q = h·0.75^1.6 ≈
                // 0.63·h. Sizes d run from 22 to 52 mm, flattened to 0.6·d tall. a·57 turns the
                // angle into roughly degrees for the yaw.
                float a = 6.283f * Hs(seed, i + 100);
                float t = 0.25f + 0.6f * Hs(seed, i + 110);
                float d = 0.022f + 0.03f * Hs(seed, i + 120);
                float q = h * Mathf.Pow(1f - t * t, 1.6f);
                l.Add(Stone(RockM,
                    c + new Vector3(Mathf.Cos(a) * rx * t, q, Mathf.Sin(a) * rz * t),
                    new Vector3(d * 1.2f, d * 0.6f, d), seed * 7 + i,
                    new Vector3(0, a * 57f, 0)));
            }
            // Tufts round the edge of the mound.
            for (int i = 0; i < tufts; i++)
            {
                // Edge tufts are evenly spaced with up to 0.6 of a step of jitter, at t from 0.86
                // to 1.08. Past t = 1 the term 1 − t² is negative, and Mathf.Pow of a negative
                // base with exponent 1.6 gives NaN, so those tufts are set at −0.004 instead.
                // Every edge tuft is sunk 4 mm so the blade bases are buried.
                float a = 6.283f * (i + 0.6f * Hs(seed, i + 200)) / tufts;
                float t = 0.86f + 0.22f * Hs(seed, i + 210);
                float q = t < 1f ? h * Mathf.Pow(1f - t * t, 1.6f) - 0.004f : -0.004f;
                Tuft(l, c + new Vector3(Mathf.Cos(a) * rx * t, q,
                    Mathf.Sin(a) * rz * t), seed * 13 + i, 0.9f + 0.7f * Hs(seed, i + 220));
            }
            // A few on the slope.
            for (int i = 0; i < tufts / 5; i++)
            {
                // The slope tuft count is tufts / 5 with integer division: 46 edge tufts give 9,
                // 38 give 7, 30 give 6. They sit at t 0.45 to 0.80 and use a smaller size, 0.6 to
                // 1.0.
                float a = 6.283f * Hs(seed, i + 300);
                float t = 0.45f + 0.35f * Hs(seed, i + 310);
                float q = h * Mathf.Pow(1f - t * t, 1.6f) - 0.004f;
                Tuft(l, c + new Vector3(Mathf.Cos(a) * rx * t, q,
                    Mathf.Sin(a) * rz * t), seed * 17 + i, 0.6f + 0.4f * Hs(seed, i + 320));
            }
        }
        // A plaited band along x0..x1 at height y, on the front or back face.
        static void Plait(List<StoreArt.Part> l, string m, float x0, float x1, float y, float z,
            float band, bool front)
        {
            // Strands are made along local y from 0 to len with width w = 0.78·band. Each point
            // (x, y) then becomes (x0 + y, y + x), so along the plait becomes X and across becomes
            // Y. Example, band 0.1: strand swing ±0.039, ribbon width 0.027, crown min(0.006,
            // 0.0075) = 0.006, point step max(0.0025, 0.0045) = 0.0045.
            float len = x1 - x0;
            float w = band * 0.78f;
            float wf = band * 0.27f;
            float bev = Mathf.Min(0.006f, band * 0.075f);
            var st0 = PlaitStrands(w, 0f, len, 2, Mathf.Max(0.0025f, band * 0.045f));
            // Mirrored on the back.
            var st = new List<Vector2[]>();
            foreach (var p in st0)
            {
                var q = new Vector2[p.Length];
                for (int i = 0; i < q.Length; i++)
                {
                    float u = x0 + p[i].y, v = y + p[i].x;
                    // For the back face X is negated here, and Interlace then yaws the ribbons
                    // 180°, which negates X again. The back plait therefore spans the same x0..x1
                    // as the front one.
                    q[i] = front ? V(u, v) : V(-u, v);
                }
                st.Add(q);
            }
            // The ±0.0005 offsets lift the ribbons half a millimetre off z on their own face's
            // side; the rims below sit 1.2 mm off.
            if (front) Interlace(l, m, st, wf, bev, 0f, null, new Vector3(0, 0, z - 0.0005f));
            else Interlace(l, m, st, wf, bev, 0f, null, new Vector3(0, 0, z + 0.0005f),
                new Vector3(0, 180, 0));
            // A raised rim along each edge.
            float cz = z + (front ? -0.0012f : 0.0012f);
            // Rims run the full length at y ± band/2. Each is 0.09·band tall and 3.5 mm deep.
            foreach (float e in new[] { -1f, 1f })
                l.Add(B(m, new Vector3((x0 + x1) / 2, y + e * band / 2, cz),
                    new Vector3(len, band * 0.09f, 0.0035f), 0.0012f));
        }
        // A raised rope or cut groove laid along a polyline in the XY plane. Pos/Euler set the
        // plane it lies in.
        static StoreArt.Part Rib(string m, Vector2[] pts, float[] lift, float width, float crown,
            bool groove, float wrapR = 0f, Vector3 pos = default, Vector3 euler = default,
            float uo = 0f) =>
            new StoreArt.Part
            { Shape = StoreArt.Shape.Ribbon, Mat = m, Pos = pos, Euler = euler, Profile = pts,
                H = lift, Size = new Vector3(width, crown, groove ? -1 : 1), Bevel = wrapR,
                UvOff = new Vector2(uo, uo * 0.61f) };
        // Finds every crossing of the bands (including a band with itself), two-colours the
        // crossings so that over and under alternate along each band, and returns per-point lifts:
        // a small rise where a band passes over, a dip where it passes under.
        static List<float[]> Weave(List<Vector2[]> st, float crown, float width)
        {
            // Arc length along each band, for ordering crossings.
            var cross = new List<(int, float, int, bool)>[st.Count];
            // arc[k][i] is the cumulative polyline length of band k at point i. cross[k] collects
            // (band, arc position of the crossing, crossing id, second-band flag) for every
            // crossing band k takes part in.
            var arc = new List<float[]>();
            for (int k = 0; k < st.Count; k++)
            {
                cross[k] = new List<(int, float, int, bool)>();
                var ln = new float[st[k].Length];
                for (int i = 1; i < ln.Length; i++) ln[i] = ln[i - 1] + (st[k][i] - st[k][i - 1]).magnitude;
                arc.Add(ln);
            }
            // nc counts crossings. Each id gets exactly two entries, one on each band involved, or
            // both on the same band for a self-crossing.
            int nc = 0;
            for (int i = 0; i < st.Count; i++)
                for (int j = i; j < st.Count; j++)
                {
                    var a = st[i]; var b = st[j];
                    for (int p = 0; p + 1 < a.Length; p++)
                    {
                        var A0 = a[p]; var A1 = a[p + 1];
                        // j starts at i, so each pair of bands is tested once and each band is
                        // tested against itself. In a self test q starts at p + 2, so a segment is
                        // never tested against itself or its neighbour, which shares an endpoint.
                        for (int q = i == j ? p + 2 : 0; q + 1 < b.Length; q++)
                        {
                            // On a closed band the first and last segments meet at the repeated
                            // seam point. They are skipped as a pair so that joint is not taken
                            // for a crossing.
                            if (i == j && p == 0 && q + 2 >= b.Length) continue; // a closed band's seam
                            var B0 = b[q]; var B1 = b[q + 1];
                            // Cheap bounding-box rejection before the exact test.
                            if (Mathf.Max(A0.x, A1.x) < Mathf.Min(B0.x, B1.x)
                                || Mathf.Max(B0.x, B1.x) < Mathf.Min(A0.x, A1.x)
                                || Mathf.Max(A0.y, A1.y) < Mathf.Min(B0.y, B1.y)
                                || Mathf.Max(B0.y, B1.y) < Mathf.Min(A0.y, A1.y)) continue;
                            // Solves A0 + t·d = B0 + u·e with 2D cross products, where den = d ×
                            // e; near-parallel segments (|den| < 1e-12) are skipped. Example: A
                            // from (0,0) to (2,0) and B from (1,−1) to (1,1) give d = (2,0), e =
                            // (0,2), den = 4, f = (1,−1), t = 2/4 = 0.5 and u = 2/4 = 0.5, a hit
                            // at (1,0).
                            var d = A1 - A0; var e = B1 - B0;
                            float den = d.x * e.y - d.y * e.x;
                            if (Mathf.Abs(den) < 1e-12f) continue;
                            var f = B0 - A0;
                            float t = (f.x * e.y - f.y * e.x) / den;
                            float u = (f.x * d.y - f.y * d.x) / den;
                            // The ranges are half-open, so a crossing exactly on a shared vertex
                            // counts for the segment starting there, not also for the one ending
                            // there.
                            if (t < 0f || t >= 1f || u < 0f || u >= 1f) continue;
                            float arcA = arc[i][p] + t * d.magnitude;
                            float arcB = arc[j][q] + u * e.magnitude;
                            // Self-crossings whose two passes lie less than 2·width apart along
                            // the band are ignored. Only loops that come back after some distance
                            // count.
                            if (i == j && Mathf.Abs(arcA - arcB) < width * 2f) continue;
                            // The first band of a pair is flagged false and the second true.
                            // Over/under is later read as coin XOR this flag, so the two bands at
                            // one crossing always get opposite answers.
                            cross[i].Add((i, arcA, nc, false));
                            cross[j].Add((j, arcB, nc, true));
                            nc++;
                        }
                    }
                }
            var cross0 = new List<(int, int)>[nc];
            for (int k = 0; k < nc; k++) cross0[k] = new List<(int, int)>();
            for (int k = 0; k < st.Count; k++)
            {
                // Crossings are sorted by arc position along each band, and each neighbouring pair
                // is linked with flip = 1 ^ aIn ^ bIn. A band is over at crossing c when coin[c] ^
                // flag is 1, so making over alternate between neighbours requires coin[b] =
                // coin[a] ^ flip. When both flags are false, flip is 1 and the two crossings get
                // opposite coins.
                cross[k].Sort((x, y) => x.Item2.CompareTo(y.Item2));
                for (int q = 0; q + 1 < cross[k].Count; q++)
                {
                    var (_, _, a, aIn) = cross[k][q];
                    var (_, _, b, bIn) = cross[k][q + 1];
                    int flip = 1 ^ (aIn ? 1 : 0) ^ (bIn ? 1 : 0);
                    cross0[a].Add((b, flip)); cross0[b].Add((a, flip));
                }
            }
            // Two-colour the crossings by breadth-first propagation of the flip parity.
            var coin = new int[nc]; for (int i = 0; i < nc; i++) coin[i] = -1;
            // Breadth-first colouring, one connected group at a time, each seeded with coin 1. A
            // value is fixed when its crossing is first reached. A link whose two ends are both
            // already set is not checked again.
            for (int start = 0; start < nc; start++)
            {
                if (coin[start] >= 0) continue;
                coin[start] = 1;
                var queue = new Queue<int>();
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    int u = queue.Dequeue();
                    foreach (var (v, flip) in cross0[u])
                        if (coin[v] < 0) { coin[v] = coin[u] ^ flip; queue.Enqueue(v); }
                }
            }
            // Each crossing affects points within reach = 1.35·width of arc length, weighted by a
            // raised cosine e that is 1 at the crossing and 0 at reach. Over adds 0.12·crown·e,
            // under subtracts 0.95·crown·e, and effects from nearby crossings add up. Example,
            // width 0.0046 and crown 0.0024: reach is 0.00621, and a point at the crossing drops
            // 2.28 mm if under or rises 0.29 mm if over; halfway out, e = 0.5.
            var res = new List<float[]>();
            for (int k = 0; k < st.Count; k++)
            {
                var lift = new float[st[k].Length];
                float reach = width * 1.35f;
                foreach (var (_, arcA, c, aIn) in cross[k])
                {
                    bool over = (coin[c] == 1) != aIn;
                    for (int i = 0; i < lift.Length; i++)
                    {
                        float d = Mathf.Abs(arc[k][i] - arcA) / reach;
                        if (d >= 1f) continue;
                        float e = 0.5f + 0.5f * Mathf.Cos(d * Mathf.PI);
                        lift[i] += over ? crown * 0.12f * e : -crown * 0.95f * e;
                    }
                }
                res.Add(lift);
            }
            return res;
        }
        // An interlaced weave: crowned bands whose crossings alternate over and under, optionally
        // wrapped round a cylinder of radius wrapR. liftAt adds an extra lift by height.
        static void Interlace(List<StoreArt.Part> l, string m, List<Vector2[]> st,
            float width, float crown, float wrapR = 0f, Func<float, float> liftAt = null,
            Vector3 pos = default, Vector3 euler = default)
        {
            // liftAt, called with each point's y, is added in place to Weave's lift arrays, which
            // are then handed to Rib. Strand k gets U offset 0.17·k.
            var liftSeg = Weave(st, crown, width);
            for (int k = 0; k < st.Count; k++)
            {
                var lift = liftSeg[k];
                if (liftAt != null) for (int i = 0; i < lift.Length; i++) lift[i] += liftAt(st[k][i].y);
                l.Add(Rib(m, st[k], lift, width, crown, false, wrapR, pos, euler,
                    0.17f * k));
            }
        }
        // The k strands of a plait along y0..y1: each a flattened sine of width w, phase-shifted
        // evenly so they cross one another.
        static List<Vector2[]> PlaitStrands(float w, float y0, float y1, int k, float step)
        {
            // Amplitude a is w/2, and the wavelength is span = 4·a·1.05 = 2.1·w. Each x is
            // a·asin(0.965·sin o)/asin(0.965): exactly ±a at the peaks, with sides straighter than
            // a sine. Phases are 2π·strand/k apart: k = 2 gives mirror images crossing twice per
            // wavelength, and k = 3 gives 120° shifts. Example: w = 0.066 and k = 3 give a = 0.033
            // and span ≈ 0.139.
            var outA = new List<Vector2[]>();
            float a = w * 0.5f, span = 4f * a * 1.05f;
            float flat = Mathf.Asin(0.965f);
            for (int strand = 0; strand < k; strand++)
            {
                var p = new List<Vector2>();
                float phase = 2 * Mathf.PI * strand / k;
                // Points are placed every step along y. The 1e-5 allowance keeps y1 when float
                // accumulation lands just past it.
                for (float y = y0; y <= y1 + 1e-5f; y += step)
                {
                    float o = 2 * Mathf.PI * (y - y0) / span + phase;
                    p.Add(V(a * Mathf.Asin(0.965f * Mathf.Sin(o)) / flat, y));
                }
                outA.Add(p.ToArray());
            }
            return outA;
        }
        // A ring chain along y0..y1: two opposed sine strands, plus a small closed ring at every
        // half-wave where they cross.
        static List<Vector2[]> RingChain(float w, float y0, float y1, float step)
        {
            var outA = new List<Vector2[]>();
            // Strand amplitude is 0.36·w and the wavelength is ring = 1.5·w. side ±1 makes two
            // mirrored sines that meet on x = 0 every half wavelength.
            float a = w * 0.36f, ring = w * 1.5f;
            foreach (float side in new[] { 1f, -1f })
            {
                var p = new List<Vector2>();
                for (float y = y0; y <= y1 + 1e-5f; y += step)
                    p.Add(V(side * a * Mathf.Sin(2 * Mathf.PI * (y - y0) / ring), y));
                outA.Add(p.ToArray());
            }
            // A ring of radius rr = 0.2·w is centred on each meeting point from y0 + ring/2
            // onwards, while its top stays below y1. Each ring has 25 points, the last equal to
            // the first, so Weave treats it as closed. Example, w = 0.074 on y 0.886..1.203: ring
            // is 0.111 and rr 0.0148, giving rings at 0.9415, 0.997, 1.0525, 1.108 and 1.1635; the
            // next, 1.219, fails the test.
            float rr = w * 0.2f;
            for (float y = y0 + ring * 0.5f; y < y1 - rr; y += ring * 0.5f)
            {
                var p = new Vector2[25];
                for (int i = 0; i < 25; i++)
                { float o = 2 * Mathf.PI * i / 24f;
                    p[i] = V(rr * Mathf.Cos(o), y + rr * Mathf.Sin(o)); }
                outA.Add(p);
            }
            return outA;
        }
        // A closed trefoil knot curve about c, r to the tip of a lobe.
        static Vector2[] Trefoil(Vector2 c, float r, int n = 72)
        {
            // The curve (sin t + 2 sin 2t, cos t − 2 cos 2t) has squared length 5 − 4 cos 3t, so
            // its distance from c runs from 1 to 3 times the scale r/3. The lobe tips are at r and
            // the inner turns at r/3. n + 1 points, the last equal to the first, give Weave a
            // closed band with three self-crossings.
            var p = new Vector2[n + 1];
            for (int i = 0; i <= n; i++)
            {
                float t = 2 * Mathf.PI * i / n;
                p[i] = c + V(Mathf.Sin(t) + 2 * Mathf.Sin(2 * t),
                             Mathf.Cos(t) - 2 * Mathf.Cos(2 * t)) * (r / 3f);
            }
            return p;
        }
        // A domed rivet head facing -Z (front) or +Z.
        static StoreArt.Part Rivet(string m, Vector3 pos, float d, bool front = true) =>
            Lathe(m, pos, new[] { V(d * 0.5f, 0), V(d * 0.47f, d * 0.12f), V(d * 0.3f, d * 0.3f),
                V(0, d * 0.36f) }, euler: new Vector3(front ? -90 : 90, 0, 0), seg: 10);
        // A rivet laid along the X axis.
        static StoreArt.Part RivetX(string m, Vector3 pos, float d, bool plusX) =>
            Lathe(m, pos, new[] { V(d * 0.5f, 0), V(d * 0.47f, d * 0.12f), V(d * 0.3f, d * 0.3f),
                V(0, d * 0.36f) }, euler: new Vector3(0, 0, plusX ? -90 : 90), seg: 10);
        // The width in metres of a rune text at height h.
        public static float RuneLen(string text, float h)
        {
            // ':' adds RuneGap·h; each known rune adds its width plus RuneSep; any other character
            // adds RuneGap + RuneSep. The final RuneSep is taken back. Example, "kat" at h = 1:
            // (0.42 + 0.3) + (0.38 + 0.3) + (0.46 + 0.3) − 0.3 = 1.86, so at h = 0.05 it is 0.093
            // m.
            float x = 0f;
            foreach (char c in text)
                if (c == ':') x += RuneGap * h;
                else x += ((RuneCuts.TryGetValue(c, out var g) ? g.Item1 : RuneGap) + RuneSep) * h;
            return x - RuneSep * h;
        }
        /// <summary>
        /// Cuts text as grooves from x0 along +X on baseline y, every stroke bw =
        /// RuneCut·h·1.35·bold wide. Returns the x after the last character, including that
        /// character's trailing 0.3·h gap.
        /// </summary>
        static float Runes(List<StoreArt.Part> l, string m, string text,
            float x0, float y, float z, float h, float bold = 1f)
        {
            float x = x0; float bw = RuneCut * h * 1.35f * bold;
            var at = new Vector3(0, 0, z);
            foreach (char c in text)
            {
                // ':' becomes two short horizontal grooves at 30% and 70% of the height, centred
                // 0.105·h in. It then advances 0.3·h, as RuneLen does.
                if (c == ':')
                {
                    foreach (float f in new[] { 0.3f, 0.7f })
                    {
                        var a = V(x + 0.3f * h * 0.35f, y + f * h);
                        l.Add(Rib(m, new[] { a - V(bw * 0.6f, 0), a + V(bw * 0.6f, 0) }, null,
                            bw * 1.2f, 0f, true, 0f, at));
                    }
                    x += 0.3f * h; continue;
                }
                // A character absent from RuneCuts leaves a 0.6·h blank, matching RuneGap +
                // RuneSep in RuneLen.
                if (!RuneCuts.TryGetValue(c, out var g)) { x += 0.6f * h; continue; }
                // Strokes are read four numbers at a time and scaled by h from the rune's origin.
                // A trailing incomplete group is ignored.
                for (int k = 0; k + 3 < g.Item2.Length; k += 4)
                {
                    var a = V(x + g.Item2[k] * h, y + g.Item2[k + 1] * h);
                    var b = V(x + g.Item2[k + 2] * h, y + g.Item2[k + 3] * h);
                    // A straight groove, slightly overlong so strokes meet.
                    var o = (b - a).normalized * (bw * 0.2f);
                    l.Add(Rib(m, new[] { a - o, b + o }, null, bw, 0f, true, 0f, at));
                }
                // The advance is the rune's width plus 0.3·h, so the zero-width 'i' still advances
                // 0.3·h.
                x += g.Item1 * h + 0.3f * h;
            }
            return x;
        }
        // Rune text centred at (cx, cy) between two horizontal rules frameLen long.
        static void RuneBand(List<StoreArt.Part> l, string m, string text,
            float cx, float cy, float z, float h, float frameLen)
        {
            // The text starts at cx − len/2 with baseline cy − h/2, so it is centred on (cx, cy).
            // The two rules sit at cy ± 0.78·h, just outside the rune tops and bottoms, and are
            // 1.2·RuneCut·h wide.
            float len = RuneLen(text, h);
            Runes(l, m, text, cx - len / 2, cy - h / 2, z, h);
            foreach (float d in new[] { -1f, 1f })
                l.Add(Rib(m, new[] { V(cx - frameLen / 2, cy + d * h * 0.78f),
                                     V(cx + frameLen / 2, cy + d * h * 0.78f) }, null,
                    RuneCut * h * 1.2f, 0f, true, 0f, new Vector3(0, 0, z)));
        }
        // Places a sub-plan (local space) into the main plan at a pose.
        static void Place(List<StoreArt.Part> dst, List<StoreArt.Part> src,
            Vector3 euler, Vector3 at)
        {
            // Each position is turned about the sub-plan's origin by StoreArt.Rot(euler, ·) and
            // then offset by at, so local (0,0,0) lands on at. Each part's own angles are nested
            // inside euler by Compose.
            foreach (var p in src)
            {
                var q = p; q.Pos = at + StoreArt.Rot(euler, p.Pos);
                q.Euler = Compose(euler, p.Euler); dst.Add(q);
            }
        }
        /// <summary>
        /// Recovers Euler angles in degrees from a frame's world X axis c0 and Z axis c2, with Y =
        /// c2 × c0; the inputs must be unit length and perpendicular. The formulas invert Unity's
        /// Euler order, where forward = (cos p·sin y, −sin p, cos p·cos y), right.y = cos p·sin r
        /// and up.y = cos p·cos r. The clamp keeps Asin defined if rounding pushes −c2.y past ±1.
        /// When c2 is vertical, yaw and roll can no longer be told apart.
        /// </summary>
        static Vector3 FromBasis(Vector3 c0, Vector3 c2)
        {
            var c1 = Vector3.Cross(c2, c0);
            float pitch = Mathf.Asin(Mathf.Clamp(-c2.y, -1f, 1f));
            float yaw = Mathf.Atan2(c2.x, c2.z);
            float roll = Mathf.Atan2(c0.y, c1.y);
            return new Vector3(pitch, yaw, roll) * Mathf.Rad2Deg;
        }
        /// <summary>
        /// Walks counter-clockwise round the centre (0, cy) through the directions right, up, left,
        /// down, starting each at a corner of the central w × w square; t is e turned −90°. Each
        /// side or top arm (armL or armU, measured from the centre) keeps half-width w/2 out to L −
        /// fl, goes to half-width wf/2 at L − rc, then rounds over seven points to the tip at L.
        /// The foot splays to 0.56·w at y = yFoot. The result is one closed outline whose last
        /// point joins the first.
        /// </summary>
        public static Vector2[] CrossOutline(float cy, float w, float wf, float rc,
            float armL, float armU, float yFoot, float fl)
        {
            var p = new List<Vector2>();
            var c = new Vector2(0, cy);
            var dirs = new[] { new Vector2(1, 0), new Vector2(0, 1),
                new Vector2(-1, 0), new Vector2(0, -1) };
            for (int d = 0; d < 4; d++)
            {
                var e = dirs[d]; var t = new Vector2(e.y, -e.x);
                p.Add(c + e * (w / 2) + t * (w / 2));
                if (d == 3) // foot: splayed
                {
                    float lf = cy - yFoot;
                    p.Add(c + e * lf + t * (w * 0.56f));
                    p.Add(c + e * lf - t * (w * 0.56f));
                }
                else
                {
                    float L = d == 1 ? armU : armL;
                    p.Add(c + e * (L - fl) + t * (w / 2));
                    p.Add(c + e * (L - rc) + t * (wf / 2));                 // shoulder corner
                    for (int i = 1; i < 8; i++)                              // its rounded end
                    {
                        // At a = π/2 the point is the arm tip e·L. cos a moves the side offset
                        // from +wf/2 through 0 towards −wf/2.
                        float a = Mathf.PI * i / 8;
                        p.Add(c + e * (L - rc) + t * (wf / 2 * Mathf.Cos(a))
                            + e * (rc * Mathf.Sin(a)));
                    }
                    p.Add(c + e * (L - rc) - t * (wf / 2));
                    p.Add(c + e * (L - fl) - t * (w / 2));
                }
            }
            return p.ToArray();
        }
        // A ring of n packing stones of radius rad round a low earth mound.
        static void Packing(List<StoreArt.Part> l, int n, float rad, int seed, float tilt = 0f)
        {
            // Stones are spaced 2π/n apart, shifted by 0.3·(seed mod 3) of a step plus 0.4 rad.
            // Heights cycle through 0.15, 0.20 and 0.25 by (7i + seed) mod 3, with centres set at
            // 0.18·h. Example, n = 4 and seed 7: heights 0.20, 0.25, 0.15, 0.20, and the first
            // angle is 0.3·π/2 + 0.4 ≈ 0.87 rad. Only stone 1 gets the tilt, as its X angle.
            for (int i = 0; i < n; i++)
            {
                float a = (i + 0.3f * (seed % 3)) * 2 * Mathf.PI / n + 0.4f;
                float h = 0.15f + 0.05f * ((i * 7 + seed) % 3);
                l.Add(Stone(RockM, new Vector3(Mathf.Cos(a) * rad, h * 0.18f,
                    Mathf.Sin(a) * rad), new Vector3(h * 1.15f, h * 0.75f, h),
                    seed * 31 + i, new Vector3(i == 1 ? tilt : 0, a * 57f, 0)));
            }
            // The central mound always has radii 0.24 × 0.22 and height 0.07, whatever rad is, and
            // uses seed + 50.
            l.Add(Mnd(Earth, Vector3.zero, new Vector3(0.24f, 0.07f, 0.22f), seed + 50));
        }
        // The outline of a beam from xS to xE, either end optionally rounded off.
        public static Vector2[] Beam(float xS, float xE, float w, float wf, float rc,
            float fl, bool termL, bool termR)
        {
            // Goes counter-clockwise: up the right end, back along the top, then down the left
            // end. A rounded end keeps half-width w/2 out to fl from the tip, steps to wf/2 at rc
            // from the tip, and closes with an 11-point half-ellipse reaching the tip; a square
            // end is just two corners. StoneCross's Beam(−0.02, 0.118, 0.05, 0.07, 0.014, 0.035,
            // false, true) is square at −0.02, 50 mm wide out to x 0.083, 70 mm at 0.104, and ends
            // at 0.118.
            var pts = new List<Vector2>();
            if (termR)
            {
                pts.Add(V(xE - fl, -w / 2)); pts.Add(V(xE - rc, -wf / 2));
                for (int i = 1; i < 12; i++)
                {
                    float a = Mathf.PI * i / 12;
                    pts.Add(V(xE - rc + rc * Mathf.Sin(a), -wf / 2 * Mathf.Cos(a)));
                }
                pts.Add(V(xE - rc, wf / 2)); pts.Add(V(xE - fl, w / 2));
            }
            else { pts.Add(V(xE, -w / 2)); pts.Add(V(xE, w / 2)); }
            if (termL)
            {
                pts.Add(V(xS + fl, w / 2)); pts.Add(V(xS + rc, wf / 2));
                for (int i = 1; i < 12; i++)
                {
                    float a = Mathf.PI * i / 12;
                    pts.Add(V(xS + rc - rc * Mathf.Sin(a), wf / 2 * Mathf.Cos(a)));
                }
                pts.Add(V(xS + rc, -wf / 2)); pts.Add(V(xS + fl, -w / 2));
            }
            else { pts.Add(V(xS, w / 2)); pts.Add(V(xS, -w / 2)); }
            return pts.ToArray();
        }
        // The wooden cross; `old` gives it grey weathered wood, lichen and a slight lean.
        public static List<StoreArt.Part> WoodCross(bool old)
        {
            // A rectangle from x0 to x1 with half-height hw, used for the capital's stacked bands.
            Vector2[] Box(float x0, float x1, float hw) => new[]
                { V(x0, -hw), V(x1, -hw), V(x1, hw), V(x0, hw) };
            var l = new List<StoreArt.Part>();
            // Grooves use the "dark" key; old crosses use the weathered wood key and a larger
            // bevel.
            string wd = old ? GreyWood : "wood"; const string cut = "dark";
            var raw = new List<StoreArt.Part>();
            float bev = old ? 0.017f : 0.011f, inc = 0.0032f;
            // A moulded cap at distance L along a beam, with cut lines round its neck.
            void Capital(List<StoreArt.Part> into, float L,
                float cv, float cw, Vector3 eu, Vector3 cx, float uo)
            {
                // Bands are stacked back from L along the beam's local X: a 6 mm lip at L, a 27 mm
                // block, an 8 mm step, a 36 mm flare whose half-height grows as cv·(0.5 +
                // 0.23·u²), and two thin fillets. Each is deeper than the beam (cw·1.1 to 1.32),
                // so it stands out on its faces. The set is built at the origin, then turned by eu
                // and moved to cx by Place.
                var p = new List<StoreArt.Part>();
                p.Add(Slab(wd, Vector3.zero, Box(L - 0.006f, L, cv * 0.74f),
                    cw * 1.22f, bev * 0.5f, uo: uo + 0.9f));
                p.Add(Slab(wd, Vector3.zero, Box(L - 0.032f, L - 0.005f, cv * 0.8f),
                    cw * 1.32f, bev * 0.7f, uo: uo));
                p.Add(Slab(wd, Vector3.zero, Box(L - 0.039f, L - 0.031f, cv * 0.75f),
                    cw * 1.22f, 0.003f, uo: uo + 0.1f));
                var flar = new List<Vector2>();
                for (int i = 0; i <= 8; i++) { float u = (float)i / 8;
                    flar.Add(V(L - 0.074f + 0.036f * u, -(cv * 0.5f + cv * 0.23f * u * u))); }
                for (int i = 8; i >= 0; i--) { float u = (float)i / 8;
                    flar.Add(V(L - 0.074f + 0.036f * u, cv * 0.5f + cv * 0.23f * u * u)); }
                p.Add(Slab(wd, Vector3.zero, flar.ToArray(), cw * 1.14f, bev * 0.55f,
                    uo: uo + 0.2f));
                p.Add(Slab(wd, Vector3.zero, Box(L - 0.084f, L - 0.075f, cv * 0.565f),
                    cw * 1.1f, 0.0035f, uo: uo + 0.4f));
                p.Add(Slab(wd, Vector3.zero, Box(L - 0.1f, L - 0.09f, cv * 0.565f),
                    cw * 1.1f, 0.0035f, uo: uo + 0.5f));
                for (int i = 0; i < 3; i++)
                {
                    float x = L - 0.15f + 0.012f * i;
                    foreach (float e in new[] { -1f, 1f })
                    {
                        p.Add(Rib(cut, new[] { V(x, -cv / 2 + bev), V(x, cv / 2 - bev) },
                            null, inc, 0f, true, 0f, new Vector3(0, 0, e * (cw / 2 + 5e-4f))));
                        p.Add(Rib(cut, new[] { V(x, -cw / 2 + bev), V(x, cw / 2 - bev) },
                            null, inc, 0f, true, 0f, new Vector3(0, e * (cv / 2 + 5e-4f), 0),
                            new Vector3(90, 0, 0)));
                    }
                }
                Place(into, p, eu, cx);
            }
            // A closed rectangular groove, five points with the first repeated, at depth zz.
            void Frame(float x0, float y0, float x1, float y1, float zz) =>
                raw.Add(Rib(cut, new[] { V(x0, y0), V(x1, y0), V(x1, y1), V(x0, y1), V(x0, y0) },
                    null, inc, 0f, true, 0f, new Vector3(0, 0, zz)));
            // --- The upright and its top cap
            raw.Add(Slab(wd, Vector3.zero, Beam(-0.12f, 1.31f, 0.12f, 0.12f, 0.01f, 0.01f, false, false),
                0.088f, bev, new Vector3(0, 0, 90), uo: old ? 0.31f : 0.07f));
            // The same 90° roll as the upright above puts this cap on top of it; its lip ends at
            // 1.34, above the beam's 1.31 end.
            Capital(raw, 1.34f, 0.12f, 0.088f, new Vector3(0, 0, 90), Vector3.zero, 0.5f);
            // --- The cross-bar and its two end caps
            raw.Add(Slab(wd, new Vector3(0, 1f, 0), Beam(-0.27f, 0.27f, 0.108f, 0.108f,
                0.01f, 0.01f, false, false), 0.084f, bev * 0.92f, uo: old ? 0.77f : 0.52f));
            // The cross-bar spans ±0.27 at height 1. The second cap reuses the same local plan
            // with a 180° yaw so it lands at −0.30.
            Capital(raw, 0.30f, 0.108f, 0.084f, Vector3.zero, new Vector3(0, 1f, 0), uo: 0.3f);
            Capital(raw, 0.30f, 0.108f, 0.084f, new Vector3(0, 180, 0),
                new Vector3(0, 1f, 0), uo: 0.6f);
            // --- Carving on front and back: ruled frames, knots, runes and the centre boss
            float limb = 0.043f; float hy0 = 0.2f, hy1 = 0.932f, cy = 1.068f, topShin = 0.164f;
            // e = −1 carves the −Z face (L true) and e = +1 the +Z face. zc = ±0.0445 is 0.5 mm
            // outside the upright's faces (depth 0.088); z2 = ±0.0425 is 0.5 mm outside the
            // cross-bar's (depth 0.084).
            foreach (float e in new[] { -1f, 1f })
            {
                bool L = e < 0; float zc = e * 0.0445f, z2 = e * 0.0425f;
                // Two short grooves at x = ±0.06 on the bar face, from 0.95 up to 1 − 0.9·limb ≈
                // 0.961.
                foreach (float x in new[] { -0.06f, 0.06f })
                    raw.Add(Rib(cut, new[] { V(x, 0.95f), V(x, 1f - limb * 0.9f) }, null, 0.003f, 0f,
                        true, 0f, new Vector3(0, 0, z2)));
                float w2 = 0.046f, frw = 0.041f;
                // Four frames: the lower upright panel (x ±0.046, y 0.2 to 0.932), the upper panel
                // (1.068 to 1.176), and two arm panels from x ±0.074 to ±0.136, each 41 mm above
                // and below the bar's centre line.
                Frame(-w2, hy0, w2, hy1, zc);
                Frame(-w2, cy, w2, 1.34f - topShin, zc);
                Frame(0.074f, 1 - frw, 0.300f - topShin, 1 + frw, z2);
                Frame(-(0.300f - topShin), 1 - frw, -0.074f, 1 + frw, z2);
                // Knots are centred mid upper panel at (0, 1.122) and in the arm panels at
                // (±0.105, 1). Arm knots have radius 0.78·frw ≈ 0.032, the upper one min(0.046,
                // 0.054)·0.8 ≈ 0.037. Each knot is built at −|z| and yawed 180° for the back,
                // which negates x; the arm centres are symmetric, so they still land in their
                // frames.
                foreach (var ctr in new[] { V(0, (cy + 1.34f - topShin) / 2), V((0.374f - topShin) / 2, 1f),
                    V(-(0.374f - topShin) / 2, 1f) })
                {
                    bool vert = Mathf.Abs(ctr.x) > 0.01f;
                    float zb = -Mathf.Abs(vert ? z2 : zc);
                    float rB = vert ? frw * 0.78f : Mathf.Min(w2, (1.34f - topShin - cy) / 2) * 0.8f;
                    var band = new List<StoreArt.Part>();      // a trefoil knot in each frame
                    Interlace(band, wd, new List<Vector2[]> { Trefoil(ctr, rB) },
                        0.0046f, 0.0024f, 0f, null, new Vector3(0, 0, zb));
                    Place(raw, band, new Vector3(0, e < 0 ? 0 : 180, 0),
                        Vector3.zero);
                }
                // h fits the text to 96% of span = 0.702 but never exceeds 0.05. The front text is
                // centred on the lower panel; the back text sits near the top, its centre
                // RuneLen/2 below 0.912.
                string txt = L ? "kYþ:almatikr:kæ:kYþlibar:uæl" : "maria";
                float span = hy1 - hy0 - 0.03f;
                float h = Mathf.Min(0.05f, span * 0.96f / RuneLen(txt, 1f));
                float yb = L ? (hy0 + hy1) / 2 : hy1 - 0.02f - RuneLen(txt, h) / 2;
                var ru = new List<StoreArt.Part>();
                // RuneBand lays the text along X, using cx = yb as its place along the upright,
                // and a ±90° roll then stands it up so X becomes height. The back text is first
                // built on the front plane at −zc, then yawed 180° so it reads from behind at +zc.
                RuneBand(ru, cut, txt, yb, 0f,
                             L ? zc : -zc, h, L ? span : RuneLen(txt, h) + 0.03f);
                if (!L) { var u = new List<StoreArt.Part>(); Place(u, ru,
                    new Vector3(0, 180, 0), Vector3.zero); ru = u; }
                Place(raw, ru, new Vector3(0, 0, L ? 90 : -90), Vector3.zero);
                var bw = new List<StoreArt.Part>();
                // The boss is a 10 mm dome of radius limb on the bar's −0.042 face, facing −Z. On
                // its top plane go a raised ring at radius limb − 5.5 mm, a groove along the
                // ring's crown, a trefoil of radius 0.72·limb ≈ 31 mm and a central rivet. The
                // whole group is yawed 180° for the back.
                float shf = -0.042f;   // the board's front face, with a small gap
                bw.Add(Lathe(wd, new Vector3(0, 1f, shf), new[] { V(limb, 0), V(limb - 0.001f, 0.006f), V(limb - 0.004f, 0.0098f), V(0, 0.010f) },
                    euler: new Vector3(-90, 0, 0), seg: 32));
                // 49 points, the last equal to the first, close the ring.
                var bosscir = new Vector2[49];
                for (int i = 0; i <= 48; i++) { float a = 2 * Mathf.PI * i / 48f; bosscir[i] = V((limb - 0.0055f) * Mathf.Cos(a), 1f + (limb - 0.0055f) * Mathf.Sin(a)); }
                bw.Add(Rib(wd, bosscir, null, 0.0058f, 0.0028f, false, 0f,
                    new Vector3(0, 0, shf - 0.0098f)));      // the raised ring
                bw.Add(Rib(cut, bosscir, null, 0.0012f, 0f, true, 0f,
                    new Vector3(0, 0, shf - 0.0099f - 0.0028f)));
                Interlace(bw, wd, new List<Vector2[]> { Trefoil(V(0, 1f), limb * 0.72f) },
                    0.0062f, 0.0030f, 0f, null, new Vector3(0, 0, shf - 0.0098f));
                bw.Add(Rivet(wd, new Vector3(0, 1f, shf - 0.0098f), 0.011f));
                Place(raw, bw, new Vector3(0, L ? 0 : 180, 0), Vector3.zero);
            }
            // ---- Moss about the foot of the upright ----
            var moss = old ? new[] {
                (0f, 0.07f, -0.05f, 0.1f, 0.12f), (0.062f, 0.1f, -0.012f, 0.03f, 0.16f),
                (-0.062f, 0.05f,  0.010f, 0.03f, 0.10f), (0.010f, 0.06f, 0.05f, 0.09f, 0.10f),
                (-0.025f, 0.21f, -0.050f, 0.05f, 0.06f), (0.062f, 0.27f, 0.020f, 0.025f, 0.06f),
            } : new[] {
                (0.01f, 0.05f, -0.05f, 0.07f, 0.07f), (-0.062f, 0.04f, 0f, 0.025f, 0.07f), (0f, 0.05f, 0.05f, 0.07f, 0.06f),
            };
            int mi = 0;
            // Tuples are (x, y, z, width, height). A patch beyond |x| = 0.055 is on a side of the
            // 0.12-wide upright, so its 16 mm thickness goes on X and its width on Z. The others
            // lie on the front or back, with thickness on Z. Seeds run 90, 91 and so on.
            foreach (var q in moss) {
                var dim = Mathf.Abs(q.Item1) > 0.055f ? new Vector3(0.016f, q.Item5, q.Item4) : new Vector3(q.Item4, q.Item5, 0.016f);
                raw.Add(Stone(Moss, new Vector3(q.Item1, q.Item2, q.Item3), dim, 90 + mi++, default));
            }
            if (old)
            {
                // Lichen clumps on the front face, then the whole cross leans a little.
                var tv = new[] { (-0.200f, 1.030f), (-0.235f, 0.972f), (0.030f, 1.220f),
                    (-0.044f, 0.600f), (0.045f, 0.420f), (0.215f, 1.032f), (-0.043f, 0.300f),
                    (0.240f, 0.970f) };
                int clump = 0;
                foreach (var q in tv) {
                    float sd = 0.012f + 0.010f * Hs(clump, 77);
                    // Clumps within 6 cm of the bar's height sit at −0.0428, 0.8 mm outside the
                    // bar's −0.042 face; the rest sit at −0.0448, outside the upright's −0.044
                    // face. sd runs from 12 to 22 mm.
                    float dd = Mathf.Abs(q.Item2 - 1f) < 0.06f ? -0.0428f : -0.0448f;
                    // There are three overlapping patches per clump, each jittered within
                    // ±0.175·sd. The seeds 700 + 3·clump + j never repeat.
                    for (int j = 0; j < 3; j++) { raw.Add(LichenP(
                        new Vector3(q.Item1 + sd * 0.35f * (Hs(clump, j) - 0.5f),
                            q.Item2 + sd * 0.35f * (Hs(clump, j + 5) - 0.5f), dd),
                        new Vector3(sd * (0.55f + 0.3f * Hs(clump, j + 9)),
                            sd * (0.5f + 0.3f * Hs(clump, j + 13)), 0.004f), 700 + clump * 3 + j)); }
                    clump++;
                }
                // Every part built so far is turned about the origin by 3° on X and 1.2° on Z. The
                // packing stones and grave are added afterwards, so they stay level.
                var lean = new Vector3(3, 0, 1.2f);
                foreach (var p in raw) { var r = p; r.Pos = StoreArt.Rot(lean, p.Pos);
                    r.Euler = Compose(lean, p.Euler); l.Add(r); }
            }
            else l.AddRange(raw);
            // Old crosses get 4 packing stones (seed 7, stone 1 tilted 10°) and new ones 5 (seed
            // 3). The grave is centred at z −0.42; on the old cross it is lower (0.075 against
            // 0.12) and has more tufts and pebbles.
            Packing(l, old ? 4 : 5, 0.16f, old ? 7 : 3, old ? 10f : 0f);
            Grave(l, new Vector3(0f, 0f, -0.42f), 0.36f, old ? 0.075f : 0.12f, 0.62f,
                old ? 21 : 9, old ? 46 : 38, old ? 9 : 6);
            return l;
        }
        // The Euler angles of a child rotation applied inside a parent rotation.
        public static Vector3 Compose(Vector3 parent, Vector3 child)
        {
            // Pushes each unit axis through the child rotation and then the parent, giving the
            // combined frame. It then reads that frame's angles with the same Unity-order formulas
            // as FromBasis.
            Vector3 X(Vector3 u) => StoreArt.Rot(parent, StoreArt.Rot(child, u));
            var c0 = X(Vector3.right); var c1 = X(Vector3.up); var c2 = X(Vector3.forward);
            float pitch = Mathf.Asin(Mathf.Clamp(-c2.y, -1f, 1f));
            float yaw = Mathf.Atan2(c2.x, c2.z);
            float roll = Mathf.Atan2(c0.y, c1.y);
            return new Vector3(pitch, yaw, roll) * Mathf.Rad2Deg;
        }
        // The carved stone cross; lod 1 drops the fine interlace, lod 2 also the panels and growth.
        public static List<StoreArt.Part> StoneCross(int lod = 0)
        {
            var l = new List<StoreArt.Part>();
            const string m = "stone", ru = "runepaint";
            // full holds only at lod 0 and adds the interlace, the shaft rune lines and the boss
            // ring and knot. solid holds below lod 2 and adds the panel rims, relief scenes,
            // hoops, inner head ring, arm rivets, moss and lichen. Lathes use 32 segments when
            // solid, otherwise 12; tufts are added at every level.
            bool full = lod == 0, solid = lod < 2;
            int seg = solid ? 32 : 12;
            // ---- The stepped plinth ------------
            l.Add(B(m, new Vector3(0, 0.045f, 0), new Vector3(0.400f, 0.090f, 0.340f),
                0.022f, new Vector3(0, 1.5f, 0), uo: 0.11f));
            // A 0.4 × 0.09 × 0.34 slab yawed 1.5° carries this 0.05-high step yawed −2°. The round
            // shaft starts at 0.14, the step's top.
            l.Add(B(m, new Vector3(0, 0.115f, 0), new Vector3(0.25f, 0.05f, 0.23f)
                , 0.014f, new Vector3(0, -2f, 0), uo: 0.43f));
            // ---- The round shaft, tapering with a slight swell
            var outB = new List<Vector2>();
            const float by0 = 0.140f, by1 = 0.862f;
            // 13 profile points from y 0.14 to 0.862 follow ShaftRadius; the axis point then
            // closes the top.
            for (int i = 0; i <= 12; i++) { float y = by0 + (by1 - by0) * i / 12;
                outB.Add(V(ShaftRadius(y), y)); }
            outB.Add(V(0, 0.862f));
            l.Add(Lathe(m, Vector3.zero, outB.ToArray(), seg: seg));
            // Two rune lines running up the shaft, bent round its surface.
            float dzS = ShaftRadius(0.45f);
            // Each rune line is laid out flat with RuneBand: the text runs along X from 0 to wd
            // and the rows along Y from 0 to 0.028. It is then mapped onto the shaft: X + 0.2
            // becomes height and the across offset becomes dz − (y − 0.014). The two lines
            // therefore sit 20 mm either side of x = 0 and read upward from 0.2.
            if (full)
            {
                foreach (var (txt, dz) in new[] { ("þurlibr:neaki:risþi:krus", 0.020f),
                    ("þono:aftir:fiak:sun:sin", -0.020f) })
                {
                    float wd = RuneLen(txt, 0.028f);
                    var rune = new List<StoreArt.Part>();
                    RuneBand(rune, ru, txt, wd / 2, 0.014f, 0f, 0.028f, wd + 0.03f);
                    foreach (var p in rune)
                    {
                        var q = p;          // each straight stroke subdivided so it follows the shaft
                        var curve = new List<Vector2>();
                        // Strokes are cut into pieces no longer than STEP = 4 mm, with at least
                        // SPLIT = 1 piece, so the wrapped ribbon bends with the shaft; a 10 mm
                        // stroke becomes 3 pieces. The last point is added once at the end.
                        for (int i = 0; i + 1 < q.Profile.Length; i++)
                        {
                            const int SPLIT = 1; const float STEP = 0.004f;
                            var d = q.Profile[i + 1] - q.Profile[i];
                            int n = Mathf.Max(SPLIT, Mathf.CeilToInt(d.magnitude / STEP));
                            for (int k = 0; k < n; k++) curve.Add(Vector2.Lerp(q.Profile[i],
                                q.Profile[i + 1], (float)k / n));
                        }
                        curve.Add(q.Profile[q.Profile.Length - 1]);
                        var np = new Vector2[curve.Count]; var nh = new float[np.Length];
                        for (int k = 0; k < np.Length; k++)
                        {
                            var c = curve[k];        // turned upright onto the shaft
                            np[k] = V(dz - (c.y - 0.014f), 0.2f + c.x);
                            // H lifts each point by the shaft's radius at its height minus dzS =
                            // ShaftRadius(0.45) ≈ 0.0595. Bevel, which Rib uses as the wrap
                            // radius, is set to dzS, so the strokes follow the taper above and
                            // below 0.45.
                            nh[k] = ShaftRadius(np[k].y) - dzS;
                        }
                        q.Profile = np; q.H = nh; q.Bevel = dzS;
                        q.Pos = Vector3.zero; l.Add(q);
                    }
                }
            }
            // ---- A ring-chain band round the top of the shaft, between two hoops ----------
            float yx = 0.79f; float rxy = ShaftRadius(yx);
            { float oval = 6.2831855f * rxy; int cshare = 6;
              // The chain circles the shaft at yx = 0.79, where rxy ≈ 0.0504 and the circumference
              // oval ≈ 0.317. RingChain's width amp = oval/9 gives a wavelength of 1.5·amp =
              // oval/6, so exactly six waves close the loop. Rings fall at multiples of oval/12,
              // from oval/12 to 11·oval/12.
              float amp = oval / (cshare * 1.5f);
              var strandsC = RingChain(amp, 0f, oval, 0.003f);
              var strandsW = new List<Vector2[]>();
              foreach (var p in strandsC)
              {
                  var q = new Vector2[p.Length];
                  // Along the chain (its y) becomes X, centred on 0; across becomes height about
                  // yx. Interlace then wraps X round radius rxy, and liftAt adds ShaftRadius(y) −
                  // rxy so the ribbons follow the taper.
                  for (int i = 0; i < p.Length; i++)
                      q[i] = V(p[i].y - oval / 2, yx + p[i].x);
                  strandsW.Add(q);
              }
              if (full) Interlace(l, m, strandsW, 0.0055f, 0.0028f, rxy, y => ShaftRadius(y) - rxy);
              // The hoops sit at yx ± 0.56·amp, outside the strands' ±0.36·amp swing. Each is 4 mm
              // wider than the shaft at its height.
              if (solid) foreach (float sg in new[] { -1f, 1f })
                l.Add(Hoop(m, new Vector3(0, yx + sg * amp * 0.56f, 0),
                    2f * ShaftRadius(yx + sg * amp * 0.56f) + 0.004f, 0.005f, 0.004f)); }
            // The collar on top of the round shaft.
            l.Add(Lathe(m, new Vector3(0, 0.85f, 0), new[] { V(ShaftRadius(0.862f) + 0.002f, 0), V(ShaftRadius(0.862f) + 0.008f, 0.008f), V(ShaftRadius(0.862f) + 0.008f, 0.016f), V(0.05f, 0.024f), V(0f, 0.024f) },
                seg: seg));
            // ---- The square upper shaft and its four carved panels ----------
            l.Add(B(m, new Vector3(0, 1.0445f, 0), new Vector3(0.094f, 0.341f, 0.094f), 0.006f, uo: 0.29f));
            // Each face is built on the −Z side of the 0.094 square upper shaft (face at z
            // −0.047), then yawed by face·90°. Rims are 4 mm thick at −0.0485, so they stand 3.5
            // mm proud. split = py0 + 0.47·(py1 − py0) ≈ 1.035 divides faces 1 and 3.
            for (int face = 0; face < 4; face++)
            {
                var here = new List<StoreArt.Part>();
                var at = new Vector3(0, 0, -0.047f);
                const float pw = 0.078f, py0 = 0.886f, py1 = 1.203f;
                if (solid)
                    foreach (float sx in new[] { -1f, 1f })
                        here.Add(B(m, new Vector3(sx * 0.0425f, 1.0445f, -0.0485f),
                            new Vector3(0.007f, 0.335f, 0.004f), 0.0015f, uo: 0.1f * face));
                if (solid)
                    foreach (float ry in new[] { 0.8795f, 1.2095f })
                        here.Add(B(m, new Vector3(0, ry, -0.0485f),
                            new Vector3(0.09f, 0.007f, 0.004f), 0.0015f, uo: 0.07f * face));
                List<Vector2[]> strands = null; float sw = 0f, sc = 0f;
                float split = py0 + (py1 - py0) * 0.47f;
                if (solid && (face == 1 || face == 3))
                    here.Add(B(m, new Vector3(0, split, -0.0485f),
                        new Vector3(0.09f, 0.007f, 0.004f), 0.0015f, uo: 0.13f * face));
                // Face 0 takes a full-height three-strand plait, face 2 a ring chain, face 1 a
                // relief scene below split with a four-strand plait above, and face 3 two scenes.
                // At lod 2 face 3 stays plain.
                if (face == 0)
                {
                    strands = PlaitStrands(pw - 0.012f, py0, py1, 3, 0.0035f); sw = 0.0105f; sc = 0.0042f;
                }
                else if (face == 2)
                {
                    strands = RingChain(pw - 0.004f, py0, py1, 0.003f); sw = 0.0075f; sc = 0.0038f;
                }
                else if (face == 1)
                {
                    strands = PlaitStrands(pw - 0.012f, split + 0.008f, py1, 4, 0.003f); sw = 0.0082f; sc = 0.0038f;
                    // At s = 0.08, 1.6 artwork units fill 0.128 of height, and c is the artwork
                    // origin. The lower band, from py0 to split − 0.0035, is 0.1455 high, leaving
                    // 0.0175 spare, so c.y = py0 + 0.00875 ≈ 0.8947 and the art ends near 1.023.
                    // The relief stands 4.8 mm out from z −0.047.
                    if (solid) CrucifixionScene(here, m, V(0, py0 + (split - 0.0035f - py0 - 0.128f) / 2),
                        0.08f, -0.047f, 0.0048f);
                }
                else if (solid)
                {
                    VidarScene(here, m, V(0, py0 + (split - 0.0035f - py0 - 0.128f) / 2),
                        0.08f, -0.047f, 0.0048f);
                    // The upper band, from split + 0.0035 to py1, is about 0.1645 high, so this
                    // scene's origin sits about 0.018 above the band's bottom.
                    HeimdallScene(here, m, V(0, split + 0.0035f + (py1 - split - 0.0035f - 0.128f) / 2),
                        0.08f, -0.047f, 0.0048f);
                }
                if (full && strands != null) Interlace(here, m, strands, sw, sc, 0f, null, at);
                Place(l, here, new Vector3(0, face * 90f, 0), Vector3.zero);
            }
            // ---- The cross head: three arms and the ring round the crossing --------------
            l.Add(Slab(m, new Vector3(0f, 1.292f, 0f), ArtLooks.Beam(-0.02f, 0.118f, 0.050f, 0.070f,
                0.014f, 0.035f, false, true), 0.055f, 0.008f, uo: 0.20f));
            // The head's arms are Beam outlines centred at height 1.292. The right arm (−0.02 to
            // 0.118) is above; this is the same outline rolled 180° for the left; a longer one
            // (−0.087 to 0.108) is rolled 90° upward. No arm points down, where the shaft is.
            l.Add(Slab(m, new Vector3(0f, 1.292f, 0f), ArtLooks.Beam(-0.02f, 0.118f, 0.050f, 0.070f,
                0.014f, 0.035f, false, true), 0.055f, 0.008f, new Vector3(0, 0, 180), uo: 0.47f));
            l.Add(Slab(m, new Vector3(0f, 1.292f, 0f), ArtLooks.Beam(-0.087f, 0.108f, 0.050f, 0.070f,
                0.014f, 0.035f, false, true), 0.054f, 0.008f, new Vector3(0, 0, 90), uo: 0.31f));

            // A ring of 172 mm diameter with a 17 mm wall and 36 mm height, pitched 90°. The 142
            // mm inner hoop is added only when solid.
            l.Add(Hoop(m, new Vector3(0, 1.292f, 0), 0.172f, 0.036f, 0.017f, new Vector3(90, 0, 0)));
            if (solid)
            {
                l.Add(Hoop(m, new Vector3(0, 1.292f, 0), 0.142f, 0.040f, 0.003f,
                    new Vector3(90, 0, 0)));
            }
            // The front pass builds on −Z, and the back is the same list yawed 180°. The boss dome
            // sits on the −0.0275 face (half of 55 mm) and rises 7.5 mm; its ring and trefoil lie
            // at −0.0349, on top of the dome.
            foreach (bool front in new[] { true, false })
            {
                var fc = new List<StoreArt.Part>();
                // The central boss on each face.
                fc.Add(Lathe(m, new Vector3(0f, 1.292f, -0.0275f), new[] { V(0.024f, 0f),
                    V(0.0235f, 0.004f), V(0.021f, 0.0072f), V(0f, 0.0075f) },
                    euler: new Vector3(-90, 0, 0), seg: solid ? 28 : 12));
                var ring = new Vector2[41];
                for (int i = 0; i <= 40; i++) { float a = 2 * Mathf.PI * i / 40;
                    ring[i] = V(0.0215f * Mathf.Cos(a), 1.292f + 0.0215f * Mathf.Sin(a)); }
                if (full) fc.Add(Rib(m, ring, null, 0.004f, 0.0022f, false, 0f,
                    new Vector3(0, 0, -0.0349f)));
                if (full) Interlace(fc, m, new List<Vector2[]> { Trefoil(V(0, 1.292f), 0.0165f) },
                    0.0036f, 0.0018f, 0f, null, new Vector3(0, 0, -0.0349f));
                // A plait and a boss along each of the three arms.
                if (solid) foreach (float r in new[] { 0f, 90f, 270f })
                {
                    // Arm decor is built pointing along +Y, rolled 0°, 90° or 270° about Z onto
                    // the three arms, and then moved to the crossing at 1.292. Rivets sit 4 mm
                    // short of dist: at 0.1 on the upper arm, whose tip is at 0.108, and at 0.108
                    // on the side arms, whose tips are at 0.118. Plaits run from 28 mm out to dist
                    // − 12 mm.
                    float dist = r == 0 ? 0.104f : 0.112f;
                    var here = new List<StoreArt.Part>();
                    if (full) Interlace(here, m, PlaitStrands(0.03f, 0.028f, dist - 0.012f,
                        2, 0.0025f), 0.0068f, 0.0028f, 0f, null, new Vector3(0, 0, -0.0275f));
                    here.Add(Rivet(m, new Vector3(0f, dist - 0.004f, -0.0275f), 0.012f));
                    Place(fc, here, new Vector3(0, 0, r), new Vector3(0, 1.292f, 0));
                }
                Place(l, fc, new Vector3(0, front ? 0 : 180, 0), Vector3.zero);
            }
            // Twenty tufts on a squarish loop: signed |cos|^0.4 and |sin|^0.4 push the points
            // towards the corners of a 0.44 × 0.38 box, just outside the 0.40 × 0.34 plinth.
            for (int i = 0; i < 20; i++) { float r = 6.283f * (i + 0.3f) / 20;
                Tuft(l, new Vector3(0.22f * Mathf.Sign(Mathf.Cos(r)) * Mathf.Pow(Mathf.Abs(Mathf.Cos(r)), 0.4f), -0.004f, 0.19f * Mathf.Sign(Mathf.Sin(r)) * Mathf.Pow(Mathf.Abs(Mathf.Sin(r)), 0.4f)), 80 + i); }
            // At lod 2 the build stops here, without moss or lichen.
            if (!solid) return l;
            // Moss on the plinth and lichen on plinth and shaft.
            l.Add(Stone(Moss, new Vector3(-0.10f, 0.090f, -0.11f),
                new Vector3(0.10f, 0.020f, 0.05f), 95));
            l.Add(Stone(Moss, new Vector3(0.12f, 0.090f, 0.08f),
                new Vector3(0.08f, 0.018f, 0.06f), 96));
            // Seven lichen patches 55 mm apart, with hashed jitter, on the plinth's −Z face at z
            // −0.171, 1 mm outside its −0.17 face.
            for (int i = 0; i < 7; i++) l.Add(LichenP(new Vector3(-0.17f + 0.055f * i + 0.02f * Hs(i, 6), 0.02f + 0.05f * Hs(i, 3), -0.171f), new Vector3(0.012f + 0.012f * Hs(i, 4), 0.010f + 0.01f * Hs(i, 5), 0.004f), 97 + i));
            for (int i = 0; i < 4; i++)
            {
                // Four patches climb the shaft 0.12 apart from y 0.30, at angles 2.2 to 3.7 rad
                // round Y. Each sits 0.8 mm off the surface and is yawed by −r in degrees.
                float r = 2.2f + 0.5f * i, y = 0.30f + 0.12f * i;
                float rr = ShaftRadius(y) + 0.0008f;
                l.Add(LichenP(new Vector3(Mathf.Sin(r) * rr, y, -Mathf.Cos(r) * rr),
                    new Vector3(0.009f, 0.008f, 0.002f), 120 + i,
                    new Vector3(0f, -r * Mathf.Rad2Deg, 0f)));
            }
            return l;
        }
        // A rune-stone grave marker: a mound ringed with stones, the inscribed stone at its head
        // and a stone barrow with carved ends laid along it.
        public static List<StoreArt.Part> Marker()
        {
            var l = new List<StoreArt.Part>();
            // The grave is centred at z −0.55. Ten more tufts surround it on an ellipse 0.5 by
            // 0.98.
            Grave(l, new Vector3(0, 0, -0.55f), 0.360f, 0.100f, 0.72f, 33, 30, 5);
            for (int i = 0; i < 10; i++) { float a = 6.283f * (i + 0.5f) / 10;
                Tuft(l, new Vector3(0.5f * Mathf.Sin(a), -0.004f, -0.55f + 0.98f * Mathf.Cos(a)), 300 + i, 1f); }
            // The kerb of stones round the mound, taller towards the ends.
            int stones = 16;
            // The loop starts at i = 1 because angle 0 would put a stone at z = −0.55 + 0.86 =
            // 0.31, where the inscribed stone stands. x = 0.43·sign(sin a)·|sin a|^1.25 and z =
            // −0.55 + 0.86·cos a. Height gains 0.16·|cos a|^4, so stones near the ends are up to
            // 16 cm taller. The stone at i = 8 (a = π, z −1.41) is a fixed 0.40 tall.
            for (int i = 1; i < stones; i++)
            {
                float a = i * 2 * Mathf.PI / stones;
                float sY = Mathf.Sin(a);
                float u = 0.43f * Mathf.Sign(sY) * Mathf.Pow(Mathf.Abs(sY), 5f / 4f);
                float wy = -0.55f + 0.86f * Mathf.Cos(a), ch = Mathf.Pow(Mathf.Abs(Mathf.Cos(a)), 4);
                var rock = i == stones / 2 ? new Vector3(0.13f, 0.40f, 0.12f)
                    : new Vector3(0.12f + 0.03f * (i % 3), 0.13f + 0.16f * ch + 0.03f * (i % 2), 0.11f);
                // Centres are set at 0.36 of each stone's height; a·57.3 is the angle in degrees
                // for the yaw.
                l.Add(Stone(RockM, new Vector3(u, rock.y * 0.36f, wy), rock, 40 + i, new Vector3(0, a * 57.3f, 0)));
            }
            // The inscribed stone: a slab with a rounded head.
            var outL = new List<Vector2>();
            // The slab's base is at y −0.08. The 11-point top arc runs from x 0.15 to −0.15, with
            // a small sin 3a wobble, and peaks at 0.4092 + 0.2508 = 0.66 at a = π/2.
            outL.Add(V(-0.141f, -0.080f));
            outL.Add(V(0.150f, -0.080f));
            outL.Add(V(0.156f, 0.363f));
            const int N = 10;
            for (int i = 0; i <= N; i++)
            {
                float a = Mathf.PI * i / N;
                outL.Add(V(0.15f * Mathf.Cos(a) + 0.01f * Mathf.Sin(a * 3f),
                           0.4092f + 0.2508f * Mathf.Sin(a) * (1f - 0.12f * Mathf.Cos(a))));
            }
            outL.Add(V(-0.150f, 0.33f));
            // The slab is 100 mm thick at z 0.31, so its faces are at 0.26 and 0.36; it has a 1.5°
            // roll. The carving below is given the same pose.
            l.Add(Slab("stone", new Vector3(0f, 0f, 0.31f), outL.ToArray(), 0.100f, 0.022f,
                new Vector3(0f, 0f, 1.5f), 0.37f));
            var em = new List<StoreArt.Part>();
            // Rune height fits the longer line into 0.40 m and is capped at 0.072.
            float h = Mathf.Min(0.072f, 0.40f / Mathf.Max(RuneLen("raknhiltr:sati", 1f), RuneLen("stin:þansi", 1f)));
            foreach (var (txt, yf) in new[] { ("raknhiltr:sati", -0.0525f), ("stin:þansi", 0.0525f) })
            {
                var p = new List<StoreArt.Part>();
                // Each row is laid along X from 0.15 with baseline −yf − h/2, then rolled 90° so
                // it climbs the stone. That puts the row centres at x = ±0.0525, midway between
                // the frame lines at 0 and ±0.105. Strokes are 1.55 times the usual width and cut
                // at local −0.05, the slab's −Z face.
                Runes(p, Ochre, txt, 0.15f, -yf - h / 2, -0.05f, h, 1.55f);
                Place(em, p, new Vector3(0, 0, 90), Vector3.zero);
            }
            // Three upright lines and an arch framing the rune rows.
            float s = RuneCut * h * 1.6f;
            // Three grooves from 0.11 to 0.58, plus an arch with a 0.08 rise on top of them, frame
            // the rows. All are 1.6·RuneCut·h wide.
            foreach (float ax in new[] { -0.105f, 0f, 0.105f })
                em.Add(Rib(Ochre, new[] { V(ax, 0.110f), V(ax, 0.580f) }, null, s, 0f, true,
                    0f, new Vector3(0f, 0f, -0.05f)));
            var fr = new Vector2[17];
            for (int i = 0; i <= 16; i++) { float a = Mathf.PI * i / 16;
                fr[i] = V(0.105f * Mathf.Cos(a), 0.580f + 0.080f * Mathf.Sin(a)); }
            em.Add(Rib(Ochre, fr, null, s, 0f, true, 0f, new Vector3(0f, 0f, -0.05f)));
            // em gets the slab's roll and position, so the grooves at local −0.05 land on its 0.26
            // face.
            Place(l, em, new Vector3(0, 0, 1.5f), new Vector3(0f, 0f, 0.31f));

            // Lichen on the stone's back, moss at its foot and packing stones round it.
            for (int i = 0; i < 6; i++) l.Add(LichenP(new Vector3(-0.120f + 0.050f * i, 0.08f + 0.5f * Hs(i, 21), 0.259f), new Vector3(0.018f + 0.020f * Hs(i, 22), 0.016f + 0.016f * Hs(i, 23), 0.004f), 860 + i));
            // The lichen above sits at z 0.259, 1 mm outside the 0.26 face; this moss at the
            // stone's foot sits at 0.256.
            l.Add(Stone(Moss, new Vector3(0.020f, 0f, 0.256f), new Vector3(0.24f, 0.07f, 0.03f), 870));
            var pc = new List<StoreArt.Part>();
            Packing(pc, 4, 0.17f, 5);
            // Packing builds about the origin; Place moves the ring to the inscribed stone at z
            // 0.31.
            Place(l, pc, Vector3.zero, new Vector3(0f, 0f, 0.31f));
            // ---- The stone barrow laid along the mound ---------------------------------------
            // Cross-section: half-width x, height y.
            var prof = new[] { V(-0.5f, 0f), V(0.5f, 0f), V(0.5f, 0.46f), V(0.44f, 0.62f),
                V(0.30f, 0.80f), V(0.14f, 0.93f), V(0f, 1.0f), V(-0.14f, 0.93f),
                V(-0.30f, 0.80f), V(-0.44f, 0.62f), V(-0.5f, 0.46f) };
            var hb = new List<StoreArt.Part>();
            // A point on one roof slope: x along the barrow, f from eaves (0) to ridge (1).
            (Vector3 pt, Vector3 nrm, Vector3 along) OnRoof(float x, float f, float side)
            {
                // f from 0 to 1 is split evenly over the four roof edges prof[2] to prof[6]. seg
                // is capped at 3 so f = 1 ends at w = 1 on the last edge instead of indexing past
                // it. Example: f = 0.6 gives t = 2.4, the edge prof[4]–prof[5], w = 0.4 and lat =
                // (0.236, 0.852).
                float t = f * 4f; int seg = Mathf.Min(3, (int)t); float w = t - seg;
                var e0 = prof[2 + seg]; var e1 = prof[3 + seg]; var lat = Vector2.Lerp(e0, e1, w);
                // RidgeY(x) = 0.4·(1 − 0.24·(2x)²) = 0.4 − 0.384·x²: 0.4 at mid-length and 0.304
                // at x = ±0.5. Its slope is −0.768·x, so sl·lat.y is the slope of the point's
                // height along the barrow.
                float half = RidgeY(x); float sl = -0.768f * x / 1f;
                // Heights scale by RidgeY and widths by the fixed 0.3, and side picks the slope.
                // The normal is the along-barrow tangent crossed with the up-slope edge, flipped
                // if needed to point up. The third value returned is the normalised along-barrow
                // tangent.
                var pos = new Vector3(x, half * lat.y, -side * 0.3f * lat.x);
                var along = new Vector3(0, half * (e1.y - e0.y), -side * 0.3f * (e1.x - e0.x));
                var td = new Vector3(1, sl * lat.y, 0);
                var n = Vector3.Cross(td, along).normalized;
                if (n.y < 0) n = -n;
                return (pos, n, td.normalized);
            }
            // The body is a Loft of prof sized 1 long, 0.4 high and 0.3 wide, matching the 0.4 in
            // RidgeY and the 0.3 in OnRoof.
            hb.Add(new StoreArt.Part { Shape = StoreArt.Shape.Loft, Mat = Sandstone,
                Pos = Vector3.zero, Size = new Vector3(1f, 0.4f, 0.3f),
                Profile = prof, Bevel = 0.24f, Seg = 28, UvOff = V(0.21f, 0.6f) });
            // A tiled sheet over each roof slope, 25 stations along by 9 up.
            foreach (float dz in new[] { -1f, 1f })
            {
                // Each slope's tiles form a 25 × 9 grid stored row-major (index r·25 + c): 25
                // stations from x −0.5 to 0.5 and 9 rows from f 0.02 to 0.98. Points are lifted
                // 1.2 mm along the normal. U is side·(x + 0.5), mirrored between the slopes; V is
                // the slope distance walked from the lowest row, so tiles keep one size on steep
                // and shallow parts.
                var grid = new Vector3[25 * 9]; var gridn = new Vector3[25 * 9]; var guv = new Vector2[25 * 9];
                for (int c = 0; c < 25; c++) { float x = -0.5f + 1.0f * c / 24;
                    float slen = 0f; var pose = default(Vector3);
                    for (int r = 0; r < 9; r++) { var (pt, nrm, _) = OnRoof(x, 0.02f + 0.96f * r / 8, dz);
                        if (r > 0) slen += (pt - pose).magnitude; pose = pt;
                        grid[r * 25 + c] = pt + nrm * 0.0012f;
                        gridn[r * 25 + c] = nrm; guv[r * 25 + c] = V(dz * (x + 0.5f) / 1f, slen / 1f); }}
                hb.Add(new StoreArt.Part { Shape = StoreArt.Shape.Sheet, Mat = SandTiles,
                    Grid = grid, GridN = gridn, Profile = guv, Seg = 25 });
            }
            // Ridge blocks following the roof's curve.
            for (int i = 0; i < 20; i++) {
                // Twenty ridge blocks, each centred on its 50 mm span, 6 mm above RidgeY and
                // pitched to the chord. For i = 0, RidgeY goes from 0.304 to 0.3222 over 0.05,
                // giving atan(0.3648) ≈ 20°.
                float x0 = -0.5f + 1.0f * i / 20, x1 = -0.5f + 1.0f * (i + 1) / 20, cxB = (x0 + x1) / 2;
                float ang = Mathf.Atan2(RidgeY(x1) - RidgeY(x0), x1 - x0) * Mathf.Rad2Deg;
                hb.Add(B(Sandstone, new Vector3(cxB, RidgeY(cxB) + 0.006f, 0), new Vector3(0.054f, 0.034f, 0.044f), 0.012f, new Vector3(0, 0, ang), uo: 0.05f * i));
            }
            // Each long side: a plaited panel, a ledge above it, lichen on the roof and moss below.
            foreach (float dq in new[] { -1f, 1f })
            {
                // face = ±0.15 is the body's side plane. The plait sheet is a 2 × 2 grid over x
                // ±0.27 and y 0.0625 to 0.1375, 1.2 mm outside that plane. Its U runs from 0 to
                // flat, reversed on the +Z side so the two panels mirror each other. A ledge 0.84
                // long follows at height 0.155.
                bool grip = dq < 0f;
                float face = dq * 0.30f * 0.5f, fzFront = face + dq * 0.0012f;
                const float fH = 0.0625f, fHr = 0.1375f, flat = 2.1978023f;
                var n = new Vector3(0, 0, dq);
                hb.Add(new StoreArt.Part { Shape = StoreArt.Shape.Sheet, Mat = SandPlait, Seg = 2,
                    Grid = new[] {
                        new Vector3(-0.27f, fH, fzFront), new Vector3(0.27f, fH, fzFront),
                        new Vector3(-0.27f, fHr, fzFront), new Vector3(0.27f, fHr, fzFront) },
                    GridN = new[] { n, n, n, n },
                    Profile = grip ? new[] { V(0, 0), V(flat, 0), V(0, 1), V(flat, 1) } : new[] { V(flat, 0), V(0, 0), V(flat, 1), V(0, 1) } });
                hb.Add(B(Sandstone, new Vector3(0f, 0.155f, face + dq * 0.002f),
                    new Vector3(0.84f, 0.012f, 0.006f), 0.002f));
                // Six lichen pairs per slope. OnRoof gives the spot; each patch sits 2.8 mm above
                // it along the normal, jittered ±6 mm along the barrow. FromBasis(along, −nrm)
                // points the patch's local Z into the roof. Seeds are 880 + 3k + j.
                for (int k = 0; k < 6; k++) {
                    var (pt, nrm, along) = OnRoof(-0.40f + 0.15f * k + 0.04f * Hs(k, 31), 0.15f + 0.6f * Hs(k, 32), dq);
                    for (int j = 0; j < 2; j++) hb.Add(LichenP(pt + nrm * 0.0028f + along * (0.012f * (Hs(k, j) - 0.5f)),
                        new Vector3(0.016f + 0.012f * Hs(k, j + 4), 0.014f + 0.010f * Hs(k, j + 8), 0.004f), 880 + k * 3 + j, FromBasis(along, -nrm)));
                }
                // Moss strips along the foot of each side, 6 mm out, with seeds that differ per
                // side.
                hb.Add(Stone(Moss, new Vector3(-0.15f, 0.015f, face + dq * 0.006f), new Vector3(0.36f, 0.05f, 0.03f),
                    grip ? 891 : 893));
                hb.Add(Stone(Moss, new Vector3(0.28f, 0.012f, face + dq * 0.006f), new Vector3(0.22f, 0.04f, 0.03f),
                    grip ? 892 : 894));
            }
            // The carved beast-head gable at each end, built from thin profile slabs.
            foreach (float e in new[] { -1f, 1f })
            {
                // Profiles are written for the +X end. e = −1 mirrors x, which reverses the
                // winding, so the points are reversed to keep the outline's direction. Each
                // becomes a Slab of thickness w centred at depth zc.
                void Piece(float[] xy, float zc, float w, float bev)
                {
                    var p = new Vector2[xy.Length / 2];
                    for (int i = 0; i < p.Length; i++) p[i] = V(xy[2 * i] * e, xy[2 * i + 1]);
                    if (e < 0) Array.Reverse(p);
                    hb.Add(Slab(Sandstone, new Vector3(0, 0, zc), p, w, bev, uo: 0.3f * e + zc));
                }
                // Layered slabs from the middle outward: a 0.30-deep end block from x 0.47 to
                // 0.555, a 0.16-deep piece above it, and two 0.168-deep uprights. Paired pieces
                // follow at ±0.046, ±0.077, ±0.155 and ±0.159, and small boxes at ±0.169.
                Piece(new[] { 0.47f, 0f, 0.535f, 0f, 0.555f, 0.07f, 0.555f, 0.17f, 0.54f, 0.24f,
                    0.515f, 0.29f, 0.485f, 0.315f, 0.47f, 0.31f }, 0f, 0.30f, 0.040f);
                Piece(new[] { 0.50f, 0.235f, 0.515f, 0.3f, 0.5f, 0.37f, 0.470f, 0.402f, 0.425f, 0.405f,
                    0.385f, 0.392f, 0.345f, 0.372f, 0.295f, 0.36f, 0.268f, 0.350f, 0.262f, 0.33f,
                    0.272f, 0.306f, 0.31f, 0.285f, 0.37f, 0.272f, 0.43f, 0.250f }, 0f, 0.16f, 0.024f);
                Piece(new[] { 0.318f, 0.28f, 0.338f, 0.278f, 0.338f, 0.374f, 0.318f, 0.37f }, 0f, 0.168f, 0.006f);
                Piece(new[] { 0.44f, 0.262f, 0.462f, 0.256f, 0.462f, 0.41f, 0.44f, 0.412f }, 0f, 0.168f, 0.006f);
                foreach (float side in new[] { -1f, 1f })
                {
                    Piece(new[] { 0.46f, 0.39f, 0.478f, 0.4f, 0.49f, 0.428f, 0.468f, 0.43f, 0.452f, 0.41f },
                        side * 0.046f, 0.030f, 0.008f);
                    Piece(new[] { 0.38f, 0.364f, 0.398f, 0.366f, 0.4f, 0.38f, 0.382f, 0.38f },
                        side * 0.077f, 0.008f, 0.003f);
                    Piece(new[] { 0.44f, 0f, 0.548f, 0f, 0.548f, 0.035f, 0.53f, 0.13f, 0.49f, 0.14f,
                        0.46f, 0.1f, 0.44f, 0.035f }, side * 0.155f, 0.020f, 0.008f);
                    Piece(new[] { 0.5f, 0.146f, 0.4f, 0.146f, 0.335f, 0.132f, 0.285f, 0.132f,
                        0.262f, 0.11f, 0.268f, 0.074f, 0.3f, 0.062f, 0.35f, 0.072f, 0.42f, 0.098f,
                        0.5f, 0.104f }, side * 0.159f, 0.024f, 0.009f);
                    // Three small boxes per side, stacked 17 mm apart from 0.079, the middle one 4
                    // mm further in, each tilted e·8°.
                    for (int k = 0; k < 3; k++)
                        hb.Add(B(Sandstone, new Vector3(e * (0.262f - (k == 1 ? 0.004f : 0f)), 0.079f + 0.017f * k, side * 0.169f),
                            new Vector3(0.024f, 0.0065f, 0.008f), 0.003f, new Vector3(0, 0, e * 8), uo: 0));
                }
            }
            // The barrow is yawed 90° so its length runs along Z, raised 35 mm and centred at z
            // −0.55 on the mound.
            Place(l, hb, new Vector3(0f, 90f, 0f), new Vector3(0f, 0.035f, -0.55f));
            return l;
        }
        // An iron-banded wooden crate with a lid, hasp and side handles.
        public static List<StoreArt.Part> Crate()
        {
            var l = new List<StoreArt.Part>();
            const string wd = "wood", dk = "dark", iron = "iron";
            // A dark inner box spans y 0.07 to 0.71 and fills the gaps between boards; it rests on
            // the 70 mm skids.
            l.Add(B(dk, new Vector3(0, 0.39f, 0), new Vector3(1.17f, 0.64f, 0.79f), 0f));
            // Skids.
            foreach (float x in new[] { -0.47f, 0.47f })
                l.Add(B(dk, new Vector3(x, 0.035f, 0), new Vector3(0.11f, 0.07f, 0.86f), 0.012f, uo: x));
            // Side and end boards.
            var rows = new[] { 0.175f, 0.39f, 0.605f };
            // Three rows of boards, 0.209 high at 0.175, 0.39 and 0.605, cover y 0.0705 to 0.7095.
            // Sides are at z ±0.41 and ends at x ±0.6, each 35 mm thick.
            for (int j = 0; j < 3; j++)
                foreach (float z in new[] { -0.41f, 0.41f })
                    l.Add(B(wd, new Vector3(0, rows[j], z), new Vector3(1.16f, 0.209f, 0.035f), 0.009f,
                        uo: j * 0.37f + z));
            for (int j = 0; j < 3; j++)
                foreach (float x in new[] { -0.6f, 0.6f })
                    l.Add(B(wd, new Vector3(x, rows[j], 0), new Vector3(0.035f, 0.209f, 0.76f), 0.009f,
                        uo: j * 0.29f + x));
            // Corner posts.
            foreach (float x in new[] { -0.6f, 0.6f })
                foreach (float z in new[] { -0.41f, 0.41f })
                    l.Add(B(wd, new Vector3(x, 0.39f, z), new Vector3(0.075f, 0.66f, 0.075f), 0.012f,
                        uo: x * z));
            // Lid planks and battens.
            for (int r = 0; r < 4; r++)
                l.Add(B(wd, new Vector3(0, 0.75f, -0.331f + r * 0.2207f), new Vector3(1.29f, 0.06f, 0.215f),
                    0.011f, uo: r * 0.53f));
            // The four lid planks above are 0.215 deep and 0.2207 apart from z −0.331, covering
            // about ±0.44 at y 0.72 to 0.78. These battens run across beneath them at 0.708.
            foreach (float x in new[] { -0.55f, 0.55f })
                l.Add(B(dk, new Vector3(x, 0.708f, 0), new Vector3(0.06f, 0.024f, 0.84f), 0.006f));
            // Two iron straps over the lid and down the sides, riveted.
            foreach (float t in new[] { -0.32f, 0.32f })
            {
                // Each strap is 55 mm wide at x ±0.32. The top piece lies on the planks (0.780 to
                // 0.788); the side pieces at z ±0.4318 lie 6 mm thick on the 0.4275 board faces.
                l.Add(B(iron, new Vector3(t, 0.784f, 0), new Vector3(0.055f, 0.008f, 0.9f), 0.002f));
                foreach (float z in new[] { -0.4318f, 0.4318f })
                    l.Add(B(iron, new Vector3(t, 0.43f, z), new Vector3(0.055f, 0.7f, 0.006f), 0.002f));
                // Rivets run every 0.11 from y 0.14, on both sides, at ±0.435 just outside the
                // strap; the y test drops any above 0.69. Seven domes per strap sit on top at
                // 0.788, 0.13 apart from −0.39.
                for (int v = 0; v < 6; v++)
                {
                    float y = 0.14f + v * 0.11f;
                    if (y > 0.69f) continue;
                    l.Add(Rivet(iron, new Vector3(t, y, -0.435f), 0.02f, true));
                    l.Add(Rivet(iron, new Vector3(t, y, 0.435f), 0.02f, false));
                }
                for (int k = 0; k < 7; k++)
                    l.Add(Lathe(iron, new Vector3(t, 0.788f, -0.39f + k * 0.13f), new[] { V(0.01f, 0f),
                        V(0.0094f, 0.0024f), V(0.006f, 0.006f), V(0f, 0.0072f) }, seg: 10));
            }
            // Corner brackets.
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    foreach (float y in new[] { 0.13f, 0.63f })
                    {
                        // Each corner gets a plate on the long face and another on the end, at two
                        // heights, each with a rivet. Rivet faces −Z when sz < 0 and RivetX faces
                        // +X when sx > 0, so the heads point away from the crate.
                        l.Add(B(iron, new Vector3(sx * 0.555f, y, sz * 0.4318f), new Vector3(0.12f, 0.085f, 0.006f), 0.002f));
                        l.Add(B(iron, new Vector3(sx * 0.6418f, y, sz * 0.37f), new Vector3(0.006f, 0.085f, 0.12f), 0.002f));
                        l.Add(Rivet(iron, new Vector3(sx * 0.53f, y, sz * 0.435f), 0.018f, sz < 0f));
                        l.Add(RivetX(iron, new Vector3(sx * 0.645f, y, sz * 0.345f), 0.018f, sx > 0f));
                    }
            // Hasp, lock plate with keyhole, and ring.
            l.Add(B(iron, new Vector3(0, 0.66f, -0.437f), new Vector3(0.07f, 0.17f, 0.007f), 0.002f));
            // The lock plate sits below the hasp, with a 2 mm dark keyhole slot in front of it and
            // a ring; four rivets at x ±0.055 hold the plate.
            l.Add(B(iron, new Vector3(0, 0.52f, -0.433f), new Vector3(0.15f, 0.12f, 0.007f), 0.003f));
            l.Add(B(dk, new Vector3(0, 0.505f, -0.4372f), new Vector3(0.012f, 0.035f, 0.002f), 0f));
            l.Add(Hoop(iron, new Vector3(0, 0.585f, -0.447f), 0.038f, 0.01f, 0.008f, new Vector3(90, 0, 0)));
            foreach (float x in new[] { -0.055f, 0.055f })
                foreach (float y in new[] { 0.48f, 0.56f })
                    l.Add(Rivet(iron, new Vector3(x, y, -0.4365f), 0.016f, true));
            // A ring handle on each end.
            foreach (float sx in new[] { -1f, 1f })
            {
                // Each end has a mounting plate at x ±0.6205 held by two rivets, with a ring
                // hanging below it at 0.485.
                l.Add(B(iron, new Vector3(sx * 0.6205f, 0.55f, 0), new Vector3(0.006f, 0.07f, 0.12f), 0.002f));
                l.Add(Hoop(iron, new Vector3(sx * 0.632f, 0.485f, 0), 0.13f, 0.016f, 0.014f, new Vector3(0, 0, 90)));
                foreach (float z in new[] { -0.04f, 0.04f })
                    l.Add(RivetX(iron, new Vector3(sx * 0.624f, 0.55f, z), 0.016f, sx > 0f));
            }
            return l;
        }
        // A leather pack with a wooden mouth frame, stitched flap, rolled bedding and shoulder straps.
        public static List<StoreArt.Part> Pack()
        {
            var l = new List<StoreArt.Part>();
            // A lathe from y −0.21 to 0.2, up to 0.172 in radius, squashed to 0.58 in Z, with
            // Bevel −1 from Soft.
            l.Add(Soft(Hide, Vector3.zero, new[] { V(0f, -0.21f), V(0.1f, -0.205f), V(0.155f, -0.17f),
                V(0.172f, -0.08f), V(0.168f, 0.04f), V(0.15f, 0.13f), V(0.115f, 0.185f),
                V(0.08f, 0.205f), V(0f, 0.2f) }, new Vector3(1f, 1f, 0.58f), 36));
            l.Add(Hoop("dark", new Vector3(0, 0.198f, 0), 0.17f, 0.024f, 0.014f));
            // The frame bars either side of the mouth.
            foreach (float f in new[] { -0.042f, 0.042f })
            {
                // g = ±1 is the outward side of each mouth bar at z ±0.042. The end discs get dark
                // caps 4.5 mm to either side, and the pegs at x ±0.14 lean ±30°.
                float g = f < 0f ? -1f : 1f;
                l.Add(B("wood", new Vector3(0, 0.226f, f), new Vector3(0.3f, 0.042f, 0.012f), 0.003f));
                foreach (float j in new[] { -0.152f, 0.152f })
                {
                    l.Add(Cy("wood", new Vector3(j, 0.238f, f), 0.054f, 0.012f, new Vector3(90, 0, 0)));
                    l.Add(Cy("dark", new Vector3(j, 0.238f, f + g * 0.0045f), 0.012f, 0.0035f, new Vector3(90, 0, 0)));
                    l.Add(Cy("dark", new Vector3(j, 0.238f, f - g * 0.0045f), 0.012f, 0.0035f, new Vector3(90, 0, 0)));
                    l.Add(B("wood", new Vector3(j * 0.92f, 0.254f, f), new Vector3(0.018f, 0.014f, 0.011f), 0.003f,
                        new Vector3(0, 0, j > 0f ? -30f : 30f)));
                }
                for (int k = -1; k <= 1; k++)
                    l.Add(B("dark", new Vector3(k * 0.085f, 0.214f, f + g * 0.0048f),
                        new Vector3(0.062f, 0.0065f, 0.003f), 0.001f));
                for (int k = -3; k <= 3; k++)
                    l.Add(B("wood", new Vector3(k * 0.032f, 0.247f, f), new Vector3(0.01f, 0.01f, 0.011f), 0.001f,
                        new Vector3(0, 0, 45)));
            }
            // Rods along Z at x ±0.152 join the two bars' end discs.
            foreach (float x in new[] { -0.152f, 0.152f })
                l.Add(Cy("dark", new Vector3(x, 0.238f, 0), 0.0085f, 0.1f, new Vector3(90, 0, 0)));
            // The flap: a drape over the sack's upper profile.
            var body = new[] { V(0.035f, 0.212f), V(0.06f, 0.21f), V(0.085f, 0.203f), V(0.115f, 0.185f),
                V(0.135f, 0.163f), V(0.15f, 0.13f), V(0.16f, 0.095f), V(0.167f, 0.055f), V(0.17f, 0.015f),
                V(0.171f, -0.02f), V(0.172f, -0.05f) };
            var fp = new Vector2[body.Length];
            // The front surface's z at height y.
            float SackZ(float y)
            {
                // body runs downward in y, so a row pair brackets y when body[i].y ≥ y ≥
                // body[i+1].y. x is interpolated, 12 mm is added, and the result is scaled by 0.58
                // like the sack and negated for the −Z front. Example, y = 0.15: t = 0.013/0.033 ≈
                // 0.39, x ≈ 0.1409, z ≈ −0.1529·0.58 ≈ −0.0887.
                for (int i = 0; i + 1 < body.Length; i++)
                    if (y <= body[i].y && y >= body[i + 1].y)
                    {
                        float t = (body[i].y - y) / (body[i].y - body[i + 1].y);
                        return -(Mathf.Lerp(body[i].x, body[i + 1].x, t) + 0.012f) * 0.58f;
                    }
                // Outside the range 0.212 down to −0.05, it returns −0.172·0.58: the lowest row's
                // radius without the 12 mm.
                return -0.09976f;
            }
            // The flap profile is the sack's upper profile moved 4 mm out, with its top point also
            // raised 4 mm.
            for (int n = 0; n < body.Length; n++)
                fp[n] = V(body[n].x + 0.004f, body[n].y + (n == 0 ? 0.004f : 0f));
            // Same 0.58 Z scale as the sack. Its Bevel, 0.125, is the same number On uses as the
            // flap's half-width.
            l.Add(new StoreArt.Part { Shape = StoreArt.Shape.Drape, Mat = "dark", Pos = Vector3.zero,
                Profile = fp, Size = new Vector3(1f, 1f, 0.58f), Bevel = 0.125f, Seg = 4 });
            // The closing strap down the front, toggle and loop.
            for (int p = 0; p < 4; p++)
            {
                // Four links cover y 0.15 down to −0.03 in 45 mm steps. Each box sits at the
                // midpoint of its chord on the sack front, 2 mm out, and is 14 mm longer than the
                // chord so the links overlap. It is pitched by atan2(Δz, Δy).
                float q = 0.15f - p * 0.045f, r = q - 0.045f;
                float s = SackZ(q), t = SackZ(r);
                float u = Mathf.Atan2(s - t, q - r) * Mathf.Rad2Deg;
                l.Add(B("dark", new Vector3(0, (q + r) / 2, (s + t) / 2 - 0.002f),
                    new Vector3(0.026f, Mathf.Sqrt((q - r) * (q - r) + (s - t) * (s - t)) + 0.014f, 0.006f),
                    0.0025f, new Vector3(u, 0, 0)));
            }
            // The toggle and its loop hang at y −0.06 and use the sack depth at −0.05, the lowest
            // profile row.
            l.Add(Cy(Roll, new Vector3(0, -0.06f, SackZ(-0.05f) - 0.016f), 0.016f, 0.06f, new Vector3(0, 0, 90)));
            l.Add(Hoop("dark", new Vector3(0, -0.06f, SackZ(-0.05f) - 0.01f), 0.032f, 0.009f, 0.006f,
                new Vector3(0, 0, 90)));
            // Stitches down both edges of the flap, narrowing towards its hem.
            int rows = fp.Length; const int taper = 4;
            // The stitch line is where the flap's circle of radius r reaches x = 0.125, at angle
            // asin(0.125/r). The 0.985 cap keeps Asin defined on the top rows, whose r (0.039 to
            // 0.119) is under 0.125. Over the last four rows the angle narrows by sqrt(1 − t²),
            // floored at 0.2. Stitches sit at 86% of the angle, 10.5 mm out, with Z squashed by
            // 0.58.
            Vector3 On(int i, float side)
            {
                float r = fp[i].x;
                float ang = Mathf.Asin(Mathf.Min(0.985f, 0.125f / r));
                if (i > rows - 1 - taper)
                {
                    float t = (float)(i - (rows - 1 - taper)) / taper;
                    ang *= Mathf.Sqrt(Mathf.Max(0.04f, 1f - t * t));
                }
                float a = ang * 0.86f * side;
                return new Vector3(Mathf.Sin(a) * (r + 0.0105f), fp[i].y, -Mathf.Cos(a) * (r + 0.0105f) * 0.58f);
            }
            // Stitches join rows 3 to 10 pairwise on both sides. Each thread box is oriented along
            // its gap and is at most 16 mm, or 55% of the gap, long.
            for (int y = 3; y < rows - 1; y++)
                foreach (float z in new[] { -1f, 1f })
                {
                    var p0 = On(y, z); var p1 = On(y + 1, z);
                    var mid = (p0 + p1) / 2; var d = p1 - p0;
                    l.Add(B("thread", mid, new Vector3(0.002f, Mathf.Min(0.016f, d.magnitude * 0.55f), 0.0014f), 0f,
                        new Vector3(-Mathf.Atan2(d.z, -d.y) * Mathf.Rad2Deg, 0, Mathf.Atan2(d.x, -d.y) * Mathf.Rad2Deg)));
                }
            // The hem is the flap's lowest row, rimR ≈ 0.176, stitched 12 mm above it at y −0.038.
            float rimR = fp[rows - 1].x, rimY = fp[rows - 1].y + 0.012f;
            // Stitches along the hem.
            for (int k = -3; k <= 3; k++)
            {
                // Seven hem stitches 0.09 rad apart across the front.
                float a = k * 0.09f;
                var at = new Vector3(Mathf.Sin(a) * (rimR + 0.0105f), rimY, -Mathf.Cos(a) * (rimR + 0.0105f) * 0.58f);
                l.Add(B("thread", at, new Vector3(0.015f, 0.002f, 0.0014f), 0f,
                    new Vector3(0, -a * Mathf.Rad2Deg * 0.58f, 0)));
            }
            // The bedding roll on top, with its ends and ties.
            l.Add(new StoreArt.Part { Shape = StoreArt.Shape.Lathe, Mat = Roll, Pos = new Vector3(0, 0.31f, -0.012f),
                Profile = new[] { V(0f, -0.195f), V(0.035f, -0.194f), V(0.05f, -0.189f), V(0.058f, -0.18f),
                    V(0.061f, -0.165f), V(0.062f, -0.1f), V(0.0605f, 0f), V(0.062f, 0.1f), V(0.061f, 0.165f),
                    V(0.058f, 0.18f), V(0.05f, 0.189f), V(0.035f, 0.194f), V(0f, 0.195f) },
                Size = Vector3.one, Euler = new Vector3(0, 0, 90), Seg = 36, Bevel = -1f });
            // The roll above is a lathe along local Y from −0.195 to 0.195, rolled 90° to lie
            // along X at y 0.31. These hoops sit at its ends; the dark ties at ±0.11 (diameter
            // 0.128) wrap its 0.062 radius.
            foreach (float x in new[] { -0.193f, 0.193f })
            {
                l.Add(Hoop(Roll, new Vector3(x * 1.005f, 0.31f, -0.012f), 0.075f, 0.003f, 0.006f, new Vector3(0, 0, 90)));
                l.Add(Hoop(Roll, new Vector3(x * 1.01f, 0.31f, -0.012f), 0.042f, 0.003f, 0.006f, new Vector3(0, 0, 90)));
            }
            foreach (float x in new[] { -0.11f, 0.11f })
                l.Add(Hoop("dark", new Vector3(x, 0.31f, -0.012f), 0.128f, 0.026f, 0.007f, new Vector3(0, 0, 90)));
            // Shoulder straps on the back.
            foreach (float x in new[] { -0.105f, 0.105f })
            {
                // Each strap is three boxes on the back, at z about 0.09 to 0.1: the top pitched
                // −28°, the middle upright and the bottom pitched 30°, all splayed ±3°, plus a
                // ring at 0.12.
                l.Add(B("dark", new Vector3(x, 0.135f, 0.088f), new Vector3(0.035f, 0.11f, 0.01f), 0.004f,
                    new Vector3(-28f, 0, x > 0f ? -3f : 3f)));
                l.Add(B("dark", new Vector3(x, -0.01f, 0.1f), new Vector3(0.035f, 0.19f, 0.01f), 0.004f,
                    new Vector3(0, 0, x > 0f ? -3f : 3f)));
                l.Add(B("dark", new Vector3(x, -0.15f, 0.086f), new Vector3(0.035f, 0.1f, 0.01f), 0.004f,
                    new Vector3(30f, 0, x > 0f ? -3f : 3f)));
                l.Add(Hoop("dark", new Vector3(x, 0.12f, 0.106f), 0.045f, 0.01f, 0.007f, new Vector3(90, 0, 0)));
            }
            return l;
        }
        // One wrapped, gilt-topped stake (or two leaning ones when unpacked) inside a ring of stones.
        public static List<StoreArt.Part> Stake(bool unpack)
        {
            var l = new List<StoreArt.Part>();
            int seed = unpack ? 41 : 29;
            const int n = 14;
            // Fourteen stones at radius 0.6 ± 0.0125, sized 0.07 to 0.11, with a tuft beside each
            // even-numbered one (seven in all).
            for (int d = 0; d < n; d++)
            {
                float a = 6.283f * (d + 0.3f * Hs(seed, d)) / n;
                float r = 0.6f + 0.025f * (Hs(seed, d + 30) - 0.5f);
                float s = 0.07f + 0.04f * Hs(seed, d + 60);
                l.Add(Stone(RockM, new Vector3(Mathf.Cos(a) * r, s * 0.18f, Mathf.Sin(a) * r),
                    new Vector3(s * 1.3f, s * 0.75f, s), seed * 5 + d, new Vector3(0, a * 57.3f + 90f, 0)));
                if (d % 2 == 0)
                    Tuft(l, new Vector3(Mathf.Cos(a + 0.2f) * (r + 0.03f), -0.004f, Mathf.Sin(a + 0.2f) * (r + 0.03f)),
                        seed * 11 + d, 0.75f + 0.4f * Hs(seed, d + 90));
            }
            // The centre mound is wider for the unpacked pair; five tufts surround it.
            l.Add(Mnd(Earth, new Vector3(0, 0, 0), new Vector3(unpack ? 0.2f : 0.12f, 0.022f, unpack ? 0.14f : 0.12f), seed));
            for (int i = 0; i < 5; i++)
                Tuft(l, new Vector3(Mathf.Cos(i * 1.3f + 0.4f) * (unpack ? 0.2f : 0.13f), -0.004f,
                    Mathf.Sin(i * 1.3f + 0.4f) * (unpack ? 0.15f : 0.13f)), seed * 3 + i, 0.7f);
            // Each stake has a wooden shaft up to len − 0.05, an 80 mm iron shoe, three dark
            // binding hoops from len − 0.115, two hide strips and three thin hoops at 0.2 to 0.26.
            // A gilt cap from len − 0.06 overlaps the shaft's top by 10 mm and reaches len +
            // 0.006.
            foreach (var (x, len, yaw) in unpack ? new[] { (-0.09f, 0.62f, 8f), (0.1f, 0.5f, -14f) }
                : new[] { (0f, 0.78f, 0f) })
            {
                l.Add(Lathe("wood", new Vector3(x, 0, 0), new[] { V(0.034f, 0f), V(0.036f, 0.08f),
                    V(0.031f, len - 0.05f), V(0f, len - 0.05f) }, euler: new Vector3(0, yaw, 0), seg: 8));
                l.Add(Lathe("iron", new Vector3(x, 0, 0), new[] { V(0.042f, 0f), V(0.041f, 0.07f),
                    V(0.035f, 0.08f), V(0f, 0.08f) }, seg: 16));
                for (int p = 0; p < 3; p++)
                    l.Add(Hoop("dark", new Vector3(x, len - 0.115f + p * 0.014f, 0), 0.068f, 0.011f, 0.008f));
                // Two hide strips hanging from the binding.
                float top = len - 0.12f;
                for (int q = 0; q < 2; q++)
                {
                    float ry = yaw + (q == 0 ? -35f : 25f);
                    float ln = 0.13f + 0.05f * q;
                    // Each strip hangs 35 mm from the axis in the direction of ry (the stake's yaw
                    // −35° or +25°). t = ry + 90° converts that yaw into the sin/cos angle of the
                    // point. The strip's centre is half its length below top.
                    float t = Mathf.Deg2Rad * (ry + 90f);
                    var at = new Vector3(x + Mathf.Sin(t) * 0.035f, top - ln * 0.5f, -Mathf.Cos(t) * 0.035f);
                    l.Add(B(Hide, at, new Vector3(0.014f, ln, 0.003f), 0f, new Vector3(4f - 6f * q, ry, 5f + 7f * q)));
                }
                for (int v = 0; v < 3; v++)
                    l.Add(Hoop("dark", new Vector3(x, 0.2f + v * 0.03f, 0), 0.0655f, 0.006f, 0.003f));
                l.Add(Lathe(Gilt, new Vector3(x, len - 0.06f, 0), new[] { V(0.04f, 0f), V(0.042f, 0.012f),
                    V(0.036f, 0.04f), V(0.022f, 0.06f), V(0f, 0.066f) }, seg: 20));
            }
            return l;
        }
        // Stroke table per rune: width, then stroke segments (x0, y0, x1, y1) in rune heights.
        static readonly Dictionary<char, (float, float[])> RuneCuts =
            new Dictionary<char, (float, float[])>
        {
            // For example, 'k' advances 0.42 and has a stem from (0,0) to (0,1) plus a branch from
            // (0,0.56) to (0.42,0.96). 'i' has width 0, so it takes only the 0.3 gap after it.
            ['f'] = (0.45f, new float[] { 0, 0, 0, 1, 0, 0.45f, 0.45f, 0.75f, 0, 0.72f, 0.45f, 1 }),
            ['u'] = (0.42f, new float[] { 0, 0, 0, 1, 0, 1, 0.42f, 0.66f, 0.42f, 0.66f, 0.42f, 0 }),
            ['þ'] = (0.36f, new float[] { 0, 0, 0, 1, 0, 0.76f, 0.36f, 0.55f, 0.36f, 0.55f, 0, 0.34f }),
            ['o'] = (0.42f, new float[] { 0.21f, 0, 0.21f, 1, 0, 0.86f, 0.42f, 0.62f, 0, 0.62f, 0.42f, 0.38f }),
            ['r'] = (0.40f, new float[] { 0, 0, 0, 1, 0, 1, 0.38f, 0.8f, 0.38f, 0.8f, 0, 0.58f, 0, 0.58f, 0.40f, 0 }),
            ['k'] = (0.42f, new float[] { 0, 0, 0, 1, 0, 0.56f, 0.42f, 0.96f }),
            ['h'] = (0.46f, new float[] { 0.23f, 0, 0.23f, 1, 0, 0.30f, 0.46f, 0.70f, 0, 0.7f, 0.46f, 0.30f }),
            ['n'] = (0.38f, new float[] { 0.19f, 0, 0.19f, 1, 0, 0.68f, 0.38f, 0.36f }),
            ['i'] = (0f, new float[] { 0, 0, 0, 1 }),
            ['a'] = (0.38f, new float[] { 0.19f, 0, 0.19f, 1, 0, 0.36f, 0.38f, 0.68f }),
            ['s'] = (0.36f, new float[] { 0, 1, 0, 0.45f, 0, 0.45f, 0.36f, 0.72f,
                0.36f, 0.72f, 0.36f, 0 }),
            ['t'] = (0.46f, new float[] { 0.23f, 0, 0.23f, 1, 0, 0.72f, 0.23f, 1,
                0.23f, 1, 0.46f, 0.72f }),
            ['b'] = (0.36f, new float[] { 0, 0, 0, 1, 0, 1, 0.36f, 0.76f,
                0.36f, 0.76f, 0, 0.50f, 0, 0.50f, 0.36f, 0.25f, 0.36f, 0.25f, 0, 0 }),
            ['m'] = (0.46f, new float[] { 0.23f, 0, 0.23f, 1, 0, 1, 0.23f, 0.70f,
                0.23f, 0.70f, 0.46f, 1 }),
            ['l'] = (0.38f, new float[] { 0, 0, 0, 1, 0, 1, 0.38f, 0.72f }),
            ['Y'] = (0.42f, new float[] { 0, 0, 0, 1, 0, 1, 0.42f, 0.66f, 0.42f, 0.66f, 0.42f, 0,
                0.21f, 0.36f, 0.21f, 0.44f }),
            ['æ'] = (0.38f, new float[] { 0.19f, 0, 0.19f, 1, 0, 0.36f, 0.38f, 0.68f,
                0.30f, 0.2f, 0.30f, 0.28f }),
            ['R'] = (0.46f, new float[] { 0.23f, 0, 0.23f, 1, 0, 0, 0.23f, 0.30f,
                0.23f, 0.30f, 0.46f, 0 }),
        };

        // The stone cross's round shaft radius at height y.
        internal static float ShaftRadius(float y)
        {
            // The radius falls linearly from 0.063 at y 0.14 to 0.048 at 0.862, plus a 3 mm sine
            // swell peaking half-way, and is held constant outside that range. For y = 0.79: u ≈
            // 0.900 and r ≈ 0.063 − 0.0135 + 0.0009 ≈ 0.0504.
            float u = Mathf.Clamp01((y - 0.14f) / 0.722f);
            return 0.063f - 0.015f * u + 0.003f * Mathf.Sin(Mathf.PI * u);
        }
        // The barrow's height scale at position x along it, lower towards the ends.
        internal static float RidgeY(float x)
        { float u = 2 * x / 1f; return 0.4f * (1f - 0.24f * u * u); }
    }
}
