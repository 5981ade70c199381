/*
 * Builds, for each storage kind, a cached description of one piece of storage furniture: geometry
 * parts in the furniture's local space, item slots, and a box given by ColCenter and ColSize. Get
 * is the entry point. On the first request for a kind it runs Make, which lays out coarse boxes,
 * cylinders and slot grids. It then runs Craft, which splits large wood and stone pieces into
 * jittered boards, ashlar blocks or staves, turns thin iron cylinders into hoops and adds nail
 * heads. Craft's generator is seeded by the kind, so the result repeats, and StyleFor separately
 * decides how one item sits in one slot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Ixrilio.Core;

/// <summary>
/// Crafted furniture geometry per storage kind: plank boards, stone ashlar,
/// barrel staves, iron bands with nail heads, plus the anchor grid where
/// stored items are placed.
/// </summary>
public static class StoreArt
{
    /// <summary>Item placement style — lying, standing, hanging, natural drop or mounted.</summary>
    public enum Style { Lay, Upright, Hang, Natural, Mount }

    /// <summary>
    /// Within this class only Box, Cyl and Ring parts are ever produced: B makes boxes and C makes
    /// cylinders. Craft turns some iron cylinders into rings, and Boards, Blocks and Staves all
    /// emit boxes.
    /// </summary>
    public enum Shape { Box, Cyl, Ring, Lathe, Prism, Rock, Mound, Drape, Loft, Ribbon, Sheet }

    /// <summary>One crafted detail piece. Pos/Euler are local to the furniture root.</summary>
    public struct Part
    {
        public Shape Shape;
        public string Mat;
        public Vector3 Pos;
        /// <summary>
        /// Full extents centred on Pos. Boxes use all three axes; cylinders from C carry the
        /// diameter in x and z and the height in y, and for rings Craft overwrites z with 0.012.
        /// </summary>
        public Vector3 Size;
        /// <summary>
        /// Degrees, applied in the order Rot implements. Boards and Blocks carry tilt through Rot,
        /// while staves, hoops and nail heads are only made for unrotated parts.
        /// </summary>
        public Vector3 Euler;
        /// <summary>
        /// Set by Craft, each capped at 30% of the thinner side. Iron gets up to 3mm, wood up to
        /// 12mm (10mm on boards), other kept boxes up to 15mm (16mm on stone blocks), and staves a
        /// fixed 6mm.
        /// </summary>
        public float Bevel;
        /// <summary>
        /// Random texture offset in [0, 1) on each axis, drawn from Craft's seeded generator so it
        /// is the same every time for a kind.
        /// </summary>
        public Vector2 UvOff;
        public Vector2[] Profile;
        public int Seg;
        public float[] H;
        public Vector3[] Grid;
        public Vector3[] GridN;
    }

    /// <summary>One item slot: position, cell size, yaw and placement style.</summary>
    public struct Anchor
    {
        /// <summary>
        /// Resting point of the slot; the designs put it on the top face of the shelf or floor
        /// beneath it. For example, MetalRack shelves sit at y 0.12 and are 5cm thick, so their
        /// slots are at 0.145.
        /// </summary>
        public Vector3 Pos;
        public Vector3 Cell;
        /// <summary>
        /// Every anchor made in this class keeps yaw 0, because A is never called with a yaw
        /// argument.
        /// </summary>
        public float Yaw;
        public Style Style;
    }

    /// <summary>Crafted geometry per root, cached with the placement graph.</summary>
    public sealed class Look
    {
        /// <summary>
        /// Replaced by Craft's output in Get, so a cached Look holds the crafted list, not the
        /// coarse one Make built.
        /// </summary>
        public List<StoreArt.Part> Parts = new();
        public List<StoreArt.Anchor> Anchors = new();
        /// <summary>
        /// Box in local space roughly enclosing the parts. For example, TimberCrib's centre y 0.45
        /// with height 0.9 spans from the floor to just above its 0.89 leg caps.
        /// </summary>
        public Vector3 ColCenter, ColSize;
    }

    /// <summary>
    /// Keyed by kind, filled lazily in Get and never cleared. Every caller for a kind shares one
    /// Look instance, so any change to its lists is seen by all later callers.
    /// </summary>
    private static readonly Dictionary<StoreRules.Kind, StoreArt.Look> cache = new();

    /// <summary>
    /// Material keys. Craft compares part materials against these values: Wood and Dark count as
    /// wood, and Iron, Black and Gold count as iron. Stone gets blocks, and anything else, such as
    /// Inner, only gets the generic bevel.
    /// </summary>
    public const string Wood = "wood", Dark = "dark", Iron = "iron", Stone = "stone",
                        Black = "black", Gold = "gold", Inner = "inner";

    /// <summary>
    /// Box helper: Pos is the centre, sx/sy/sz are full extents, and the optional Euler angles are
    /// in degrees.
    /// </summary>
    private static Part B(string m, float x, float y, float z, float sx, float sy, float sz,
                          float ex = 0, float ey = 0, float ez = 0)
        => new() { Shape = Shape.Box, Mat = m, Pos = new(x, y, z), Size = new(sx, sy, sz), Euler = new(ex, ey, ez) };

    /// <summary>
    /// Cylinder helper: d becomes both x and z of Size and h the y extent, so the axis runs along
    /// local y before rotation. HideRack's ez 90 turns that axis to lie along x.
    /// </summary>
    private static Part C(string m, float x, float y, float z, float d, float h,
                          float ex = 0, float ey = 0, float ez = 0)
        => new() { Shape = Shape.Cyl, Mat = m, Pos = new(x, y, z), Size = new(d, h, d), Euler = new(ex, ey, ez) };

    /// <summary>
    /// Slot helper; cx/cy/cz fill Cell and the style defaults to Lay.
    /// </summary>
    private static Anchor A(float x, float y, float z, float cx, float cy, float cz, Style st = Style.Lay, float yaw = 0)
        => new() { Pos = new(x, y, z), Cell = new(cx, cy, cz), Style = st, Yaw = yaw };

    /// <summary>xs x zs placement grid at height y; anchors are added row by row in zs order.</summary>
    private static void Grid(StoreArt.Look l, float[] xs, float[] zs, float y, Vector3 cell, Style st = Style.Lay)
    {
        // z is the outer loop. For xs {-0.5, 0.5} and zs {-0.2, 0.2} the order is (-0.5,-0.2),
        // (0.5,-0.2), (-0.5,0.2), (0.5,0.2), and all slots share one cell and style.
        foreach (float z in zs) foreach (float x in xs) l.Anchors.Add(A(x, y, z, cell.x, cell.y, cell.z, st));
    }

    /// <summary>
    /// Combines the item's type with the slot's style. The checks run in a fixed order, so earlier
    /// rules win: trophies always mount, then any Hang slot hangs the item, then the type cases,
    /// then category fallbacks. For example, a Bow stays Upright in a Fletcher slot but lies flat
    /// in a TimberCrib Lay slot.
    /// </summary>
    public static Style StyleFor(Anchor a, StoreRules.Item it)
    {
        if (it.Type == ItemDrop.ItemData.ItemType.Trophy) return Style.Mount;
        if (a.Style == Style.Hang) return Style.Hang;                  // racks hang everything
        switch (it.Type)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                // Long items stand only in Upright slots; in Lay, Natural or Mount slots they lie
                // flat.
                return a.Style == Style.Upright ? Style.Upright : Style.Lay;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Hands:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket:
                // Wearables and shields lie flat in any slot that got this far; Hang slots were
                // already handled above.
                return Style.Lay;
            case ItemDrop.ItemData.ItemType.Fish: return Style.Natural;
            case ItemDrop.ItemData.ItemType.Consumable:     // food lies naturally, drinks stand
                return it.Food ? Style.Natural : Style.Upright;
            default:
                // Types not listed fall back to the item's category from StoreRules.
                var cat = StoreRules.Category(it);
                if (cat == StoreRules.Cat.Food) return Style.Natural;
                if (cat == StoreRules.Cat.Meads) return Style.Upright;
                if (cat == StoreRules.Cat.Wood || cat == StoreRules.Cat.Materials || cat == StoreRules.Cat.Stone)
                    return a.Style == Style.Upright ? Style.Upright : Style.Lay;
                if (a.Style == Style.Mount) return Style.Natural;  // only trophies get mounted
                // Anything left takes the slot's own style, for example Natural in a Larder slot
                // or Upright in a Brewer slot.
                return a.Style;
        }
    }

    /// <summary>Rotates v by euler degrees: roll (z) first, then pitch (x),
    /// then yaw (y).</summary>
    public static Vector3 Rot(Vector3 euler, Vector3 v)
    {
        // Zero angles return v unchanged, skipping the trigonometry and the float-to-double round
        // trip.
        if (euler.x == 0 && euler.y == 0 && euler.z == 0) return v;
        // Degrees become radians in double. The rotation is three successive planar turns, and
        // each turn keeps the new first coordinate in t until the second coordinate has been
        // computed from the old value.
        double px = euler.x * Math.PI / 180, sy = euler.y * Math.PI / 180, rz = euler.z * Math.PI / 180;
        double x = v.x, y = v.y, z = v.z;
        double ca = Math.Cos(rz), sn = Math.Sin(rz);                     // roll (z)
        double t = ca * x - sn * y; y = sn * x + ca * y; x = t;
        ca = Math.Cos(px); sn = Math.Sin(px);                            // pitch (x)
        t = ca * y - sn * z; z = sn * y + ca * z; y = t;
        ca = Math.Cos(sy); sn = Math.Sin(sy);                            // yaw (y)
        // With euler (0, 90, 0) and v (1, 0, 0), x = cos90·1 + sin90·0 = 0 and z = −sin90·1 = −1,
        // so (1,0,0) maps to (0,0,−1). Local +z maps to (sin a, 0, cos a), the direction Staves
        // uses to push each stave outward.
        t = ca * x + sn * z; z = -sn * x + ca * z; x = t;
        return new Vector3((float)x, (float)y, (float)z);
    }

    /// <summary>X / Y / Z local axes.</summary>
    private static Vector3 Ax(int i) => i == 0 ? new(1, 0, 0) : i == 1 ? new Vector3(0, 1, 0) : new(0, 0, 1);

    // --- craft pass ----------------------------------------------------------

    private static List<Part> Craft(List<Part> raw, int seed)
    {
        // Walks the coarse parts in order and writes the crafted parts to o. The single generator
        // is consumed in list order, so reordering or inserting a part in Make changes the random
        // look of every later part of that kind.
        var o = new List<Part>();
        // The seed derives from the kind, so each kind gets its own sequence that repeats on every
        // build.
        var rnd = new Rng(seed * 7919 + 17);
        var nails = new List<Part>();                       // nail heads, appended after all parts
        foreach (var src in raw)
        {
            Part p = src;
            // Drawn for every source part, even ones that Staves, Boards or Blocks replace and
            // whose value is then discarded; the draw still advances the sequence.
            p.UvOff = new Vector2(rnd.R(0, 1), rnd.R(0, 1));
            bool isWood = p.Mat == Wood || p.Mat == Dark;
            bool isIron = p.Mat == Iron || p.Mat == Black || p.Mat == Gold;
            if (p.Shape == Shape.Cyl)
            {
                // When staves are made the original cylinder is not added; the 16 staves replace
                // it. A Fletcher barrel body (0.46 across, wood, unrotated) takes this path.
                if (isWood && p.Size.x >= 0.3f && p.Euler == Vector3.zero) Staves(o, p, rnd);
                else if (isIron && p.Size.x >= 0.3f && p.Size.y <= 0.06f && p.Euler == Vector3.zero)
                {
                    // Fletcher's iron bands (0.476 across, 0.035 to 0.04 tall) meet these limits
                    // and become rings. The 0.4 Inner disc is not iron and stays a cylinder.
                    p.Shape = Shape.Ring;                    // barrel hoop
                    p.Size = new Vector3(p.Size.x, p.Size.y, 0.012f);
                    o.Add(p);
                }
                else o.Add(p);
            }
            else
            {
                // Thinnest extent, used for the bevel cap and to find a strap's flat axis.
                float thin = Mathf.Min(p.Size.x, Mathf.Min(p.Size.y, p.Size.z));
                // L is the longest axis, with ties going to x and then y; A and B are the other
                // two, swapped so A is the larger. For OreBin's floor (1.64, 0.04, 0.74), L = 0, A
                // = 2 and B = 1.
                int L = p.Size.x >= p.Size.y && p.Size.x >= p.Size.z ? 0 : p.Size.y >= p.Size.z ? 1 : 2;
                int A = -1, B = -1;
                for (int i = 0; i < 3; i++) if (i != L) { if (A < 0) A = i; else B = i; }
                if (p.Size[B] > p.Size[A]) (A, B) = (B, A);  // A = bigger, B = smaller
                // Narrow pieces stay whole. TimberCrib's slats (1.66, 0.03, 0.15) have A = 0.15,
                // below 0.2, so each stays one box with bevel min(0.012, 0.03·0.3) = 0.009.
                if (isWood && p.Size[L] >= 0.45f && p.Size[A] >= 0.2f) Boards(o, p, L, A, B, rnd);
                else if (p.Mat == Stone && p.Size[L] >= 0.3f && p.Size[A] >= 0.2f) Blocks(o, p, L, A, B, rnd);
                else
                {
                    p.Bevel = isIron ? Mathf.Min(0.003f, thin * 0.3f)
                                     : Mathf.Min(isWood ? 0.012f : 0.015f, thin * 0.3f);
                    o.Add(p);
                    // Thin iron straps get a row of nail heads along their
                    // length on the outward face; tilted straps get none.
                    if (isIron && thin <= 0.02f && p.Size[L] >= 0.3f
                        && nails.Count < 120)
                    {
                        // M is the strap's thin axis, found by exact match in x, y, z order.
                        int M = p.Size.x == thin ? 0 : p.Size.y == thin ? 1 : 2;
                        if (M != L)
                        {
                            // Heads go on the face pointing away from the root origin along M.
                            // OreBin's front band at z −0.456 gets side −1, and its back band at
                            // +0.456 gets side +1.
                            float side = p.Pos[M] >= 0 ? 1 : -1;
                            if (M == 1) side = 1;                // flat straps: heads on top
                            // The head count is length / 0.22 rounded, with at least 2. A 1.82
                            // band gets round(8.27) = 8 heads, placed at ((k + 0.5)/8 −
                            // 0.5)·1.82·0.96 along L and set thin/2 + 2mm out along M. The 120
                            // limit is checked once per strap, before its heads are added.
                            for (int i = Mathf.Max(2, Mathf.RoundToInt(p.Size[L] / 0.22f)), k = 0; k < i; k++)
                            {
                                // Turns the head cylinder so its axis, local y, points along M: 90
                                // about x for z, and 90 about z for x.
                                Vector3 dot = M == 2 ? new Vector3(90, 0, 0)        // round head out
                                            : M == 0 ? new Vector3(0, 0, 90)
                                            : Vector3.zero;
                                Vector3 sp = p.Euler == Vector3.zero ? dot : Vector3.zero;
                                if (p.Euler != Vector3.zero) break;
                                // Black straps receive Iron heads; only Gold straps keep their own
                                // material.
                                nails.Add(new Part {
                                    Shape = Shape.Cyl, Mat = p.Mat == Gold ? Gold : Iron,
                                    Pos = p.Pos + Ax(L) * (((k + .5f) / i - .5f) * p.Size[L] * .96f)
                                                + Ax(M) * (side * (thin / 2 + .002f)),
                                    Size = new Vector3(.018f, .006f, .018f), Euler = sp }); // knob
                            }
                        }
                    }
                }
            }
        }
        // Nail heads follow all body parts in the output, in the order their straps appeared.
        o.AddRange(nails);
        return o;
    }

    /// <summary>Splits a wood slab across A into 2–8 boards with ±18% width
    /// jitter, 5mm gaps, and each board sunk up to 4mm on B.</summary>
    private static void Boards(List<Part> o, Part p, int L, int A, int B, Rng rnd)
    {
        // The board count is width / 0.15, clamped to 2..8. OreBin's 0.74 floor gives round(4.93)
        // = 5; Brewer's 1.42 backboard gives 9, clamped to 8; and each 0.27 Larder plank gives 2.
        int n = Mathf.Clamp(Mathf.RoundToInt(p.Size[A] / .15f), 2, 8);
        float[] w = new float[n]; float sum = 0;
        // Random weights in [0.82, 1.18]. Dividing each by their sum below makes the board widths
        // add up exactly to Size[A].
        for (int j = 0; j < n; j++) { w[j] = rnd.R(.82f, 1.18f); sum += w[j]; }
        // c tracks the running edge along A, starting at the slab's −A edge and advancing by each
        // board's share.
        float c = -p.Size[A] / 2;
        for (int i = 0; i < n; i++)
        {
            float s = w[i] / sum * p.Size[A];
            float tj = rnd.R(0, Mathf.Min(.004f, p.Size[B] * .2f));
            // Shrinking B by tj while shifting the centre by +tj/2 keeps the +B face flush and
            // pulls in only the −B face. The 5mm taken from each width opens the gaps, with 4mm as
            // the minimum for very narrow boards.
            Vector3 sz = p.Size; sz[A] = Mathf.Max(.004f, s - .005f); sz[B] = p.Size[B] - tj;
            // The offset is built in the slab's unrotated frame and turned by p.Euler, so tilted
            // slabs such as Hoard's lid (−75 about x) split along their own axes.
            Vector3 off = Ax(A) * (c + s / 2) + Ax(B) * (tj / 2);
            o.Add(new Part { Shape = Shape.Box, Mat = p.Mat, Pos = p.Pos + Rot(p.Euler, off), Size = sz,
                Euler = p.Euler, Bevel = Mathf.Min(.01f, Mathf.Min(sz[A], sz[B]) * .3f),
                UvOff = new Vector2(rnd.R(0, 1), rnd.R(0, 1)) });
            c += s;
        }
    }

    /// <summary>Stacked ashlar for Stone: courses along A (~20cm), each
    /// course cut into blocks along L (~36cm target) with joints jittered
    /// ±3cm; odd courses start half a block in. Joints closer than 8cm to the
    /// previous one or to the end are dropped. Each block sinks up to 6mm on
    /// B, with 8mm seams between blocks.</summary>
    private static void Blocks(List<Part> o, Part p, int L, int A, int B, Rng rnd)
    {
        // Courses are round(Size[A]/0.2), at least 1. Mathf.RoundToInt rounds halves to even, so
        // Bunker's 0.7 back wall gives round(3.5) = 4 courses of 0.175.
        int n = Mathf.Max(1, Mathf.RoundToInt(p.Size[A] / .2f));
        float dA = p.Size[A] / n;
        for (int i = 0; i < n; i++)
        {
            float tgt = .36f;
            // m and dL are the same for every course, so all courses share one nominal block
            // length; the 1.86 wall gives m = 5 and dL = 0.372.
            int m = Mathf.Max(1, Mathf.RoundToInt(p.Size[L] / tgt));
            float dL = p.Size[L] / m;
            var cuts = new List<float> { -p.Size[L] / 2 };
            // Odd courses shift their joints back half a block and try one extra joint. On the
            // 1.86 wall, even courses get 4 interior joints (5 blocks), and odd courses get 5
            // joints from about −0.744 to 0.744, leaving 0.186 half-blocks at both ends.
            float off = (i & 1) == 1 ? dL / 2 : 0;
            for (int j = 1; j < m + ((i & 1) == 1 ? 1 : 0); j++)
            {
                float x = -p.Size[L] / 2 + j * dL - off + rnd.R(-.03f, .03f);
                // A joint is kept only if it lies more than 8cm past the last kept joint and more
                // than 8cm short of the far end. Otherwise it is skipped and its neighbours merge
                // into one longer block.
                if (x > cuts[^1] + .08f && x < p.Size[L] / 2 - .08f) cuts.Add(x);
            }
            cuts.Add(p.Size[L] / 2);
            for (int j = 0; j + 1 < cuts.Count; j++)
            {
                float a = cuts[j], e = cuts[j + 1];
                float tj = rnd.R(0, Mathf.Min(.006f, p.Size[B] * .2f));
                // The 8mm taken off L and A forms the seams; B shrinks by tj as in Boards, keeping
                // the +B face flush.
                Vector3 sz = p.Size; sz[L] = e - a - .008f; sz[A] = dA - .008f; sz[B] = p.Size[B] - tj;
                Vector3 off2 = Ax(L) * ((a + e) / 2) + Ax(A) * (-p.Size[A] / 2 + (i + .5f) * dA) + Ax(B) * (tj / 2);
                o.Add(new Part { Shape = Shape.Box, Mat = p.Mat, Pos = p.Pos + Rot(p.Euler, off2), Size = sz,
                    Euler = p.Euler, Bevel = Mathf.Min(.016f, Mathf.Min(sz[A], sz[B]) * .3f),
                    UvOff = new Vector2(rnd.R(0, 1), rnd.R(0, 1)) });
            }
        }
    }

    /// <summary>16 stave boards around a Wood cylinder, each turned to its
    /// side's yaw (i*360/16) and 2% wider than an even split of the
    /// circumference so the seams close.</summary>
    private static void Staves(List<Part> o, Part c, Rng rnd)
    {
        // th is a fixed 3cm stave thickness. Centres sit at r − th/2, so the outer faces lie on
        // the cylinder's radius.
        float r = c.Size.x / 2, th = .03f;
        // For a Fletcher barrel, r = 0.23 gives w = 2π·0.23/16·1.02 ≈ 0.092.
        float w = (float)(2 * Math.PI * r / 16) * 1.02f;
        for (int i = 0; i < 16; i++)
        {
            float yaw = i * 360f / 16, a = yaw * Mathf.Deg2Rad;
            // The position uses (sin, 0, cos) of the yaw, which matches Rot's turn of local +z, so
            // each stave's thin z side faces outward. Height and centre y come from the cylinder
            // unchanged.
            o.Add(new Part
            {
                Shape = Shape.Box, Mat = c.Mat,
                Pos = c.Pos + new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a)) * (r - th / 2),
                Size = new Vector3(w, c.Size.y, th), Euler = new Vector3(0, yaw, 0),
                Bevel = .006f,
                UvOff = new Vector2(rnd.R(0, 1), rnd.R(0, 1))
            });
        }
    }

    /// <summary>
    /// Xorshift generator. The constructor scales and offsets the seed and forces the low bit to 1,
    /// so the state never starts at zero, and a xorshift step never reaches zero from a nonzero
    /// state.
    /// </summary>
    private sealed class Rng
    {
        private uint s;
        public Rng(int seed) => s = (uint)(seed * 2654435761L + 12345) | 1;
        /// <summary>
        /// Returns the low 24 bits divided by 2^24, a value in [0, 1).
        /// </summary>
        public float Next() { s ^= s << 13; s ^= s >> 17; s ^= s << 5; return (s & 0xFFFFFF) / 16777216f; }
        /// <summary>
        /// Maps the draw into [a, b); with a &gt; b the range simply runs backwards.
        /// </summary>
        public float R(float a, float b) => a + (b - a) * Next();
    }

    // --- per-kind designs ----------------------------------------------------

    private static Look Make(StoreRules.Kind k)
    {
        // Builds the uncrafted design for one kind in local space with y up, plus its slots and
        // box. A kind with no case here returns an empty Look with a zero box, and Craft then
        // returns an empty list.
        var l = new Look();
        var parts = l.Parts;
        switch (k)
        {
            case StoreRules.Kind.TimberCrib:
            {
                parts.Add(B(Dark, 0, .05f, -.3f, 1.8f, .1f, .14f));
                parts.Add(B(Dark, 0, .05f, .3f, 1.8f, .1f, .14f));
                // Five slats at 0.18 spacing from z −0.36 to 0.36, resting on the two dark bearers
                // whose tops are at 0.1.
                for (int i = 0; i < 5; i++)
                    parts.Add(B(Wood, 0, .115f, -.36f + i * .18f, 1.66f, .03f, .15f));
                foreach (float x in new[] { -.84f, .84f })
                    foreach (float z in new[] { -.39f, .39f })
                {
                    parts.Add(B(Dark, x, .43f, z, .12f, .86f, .12f));                // leg
                    parts.Add(B(Iron, x, .875f, z, .14f, .03f, .14f));               // studded cap
                    parts.Add(B(Iron, x, .66f, z, .135f, .05f, .135f));              // leg bands
                    parts.Add(B(Iron, x, .22f, z, .135f, .05f, .135f));
                }
                foreach (float y in new[] { .36f, .66f })
                {
                    parts.Add(B(Wood, 0, y, .41f, 1.56f, .1f, .05f));                // ends
                    parts.Add(B(Wood, -.84f, y, 0, .05f, .1f, .66f));                // sides
                    parts.Add(B(Wood, .84f, y, 0, .05f, .1f, .66f));
                }
                // The front rail exists only at 0.3, one layer below the ends and sides at 0.36
                // and 0.66.
                parts.Add(B(Wood, 0, .3f, -.41f, 1.56f, .1f, .05f));
                var cell = new Vector3(.5f, .17f, .32f);
                // Four layers of 3×2 slots, 24 in all, at y 0.13, 0.305, 0.48 and 0.655.
                for (int row = 0; row < 4; row++)
                    Grid(l, new float[] { -.52f, 0, .52f }, new float[] { -.17f, .17f },
                        .13f + row * .175f, cell);
                l.ColCenter = new Vector3(0, .45f, 0); l.ColSize = new Vector3(1.82f, .9f, .92f);
                break;
            }

            case StoreRules.Kind.OreBin:
            {
                parts.Add(B(Dark, 0, .04f, 0, 1.8f, .08f, .9f));
                parts.Add(B(Wood, 0, .1f, 0, 1.64f, .04f, .74f));
                parts.Add(B(Wood, 0, .4f, .41f, 1.8f, .64f, .08f));
                parts.Add(B(Wood, -.86f, .39f, 0, .08f, .62f, .74f));
                parts.Add(B(Wood, .86f, .39f, 0, .08f, .62f, .74f));
                parts.Add(B(Wood, 0, .27f, -.41f, 1.8f, .38f, .08f));
                // These 0.012-thin bands are at least 0.3 long, so Craft adds nail heads to them.
                parts.Add(B(Iron, 0, .2f, -.456f, 1.82f, .05f, .012f));
                parts.Add(B(Iron, 0, .4f, -.456f, 1.82f, .04f, .012f));
                parts.Add(B(Iron, 0, .25f, .456f, 1.82f, .05f, .012f));
                parts.Add(B(Iron, 0, .6f, .456f, 1.82f, .05f, .012f));
                foreach (float z in new[] { -.906f, .906f })
                {
                    parts.Add(B(Iron, z, .25f, 0, .012f, .05f, .92f));
                    parts.Add(B(Iron, z, .56f, 0, .012f, .05f, .92f));
                }
                // corner stakes
                foreach (float x in new[] { -.9f, .9f })
                { parts.Add(B(Iron, x, .27f, -.45f, .05f, .46f, .05f));
                  parts.Add(B(Iron, x, .375f, .45f, .05f, .67f, .05f)); }
                var v = new Vector3(.36f, .14f, .24f);
                // The three grids step the pile up and back: 12 slots at 0.12, 8 at 0.26 and 4 at
                // 0.4, 24 in all.
                Grid(l, new float[] { -.6f, -.2f, .2f, .6f }, new float[] { -.25f, 0, .25f }, .12f, v);
                Grid(l, new float[] { -.6f, -.2f, .2f, .6f }, new float[] { -.12f, .12f }, .26f, v);
                Grid(l, new float[] { -.6f, -.2f, .2f, .6f }, new float[] { .05f }, .4f, v);
                l.ColCenter = new Vector3(0, .36f, 0); l.ColSize = new Vector3(1.82f, .72f, .92f);
                break;
            }

            case StoreRules.Kind.MetalRack:
            {
                foreach (float x in new[] { -.76f, .76f })
                    foreach (float z in new[] { -.26f, .26f })
                {
                    parts.Add(B(Dark, x, .65f, z, .08f, 1.3f, .08f));
                    parts.Add(B(Iron, x, 1.345f, z, .1f, .03f, .1f));    // studded cap
                }
                foreach (float y in new[] { .12f, .55f, .98f })
                {
                    parts.Add(B(Wood, 0, y, 0, 1.44f, .05f, .56f));
                    parts.Add(B(Iron, 0, y + .045f, -.287f, 1.44f, .04f, .014f)); // strap
                }
                parts.Add(B(Dark, 0, 1.31f, 0, 1.62f, .05f, .62f));
                // Tilted ±33 about z, so Craft gives these stays no nail heads.
                parts.Add(B(Iron, 0, .765f, .285f, 1.78f, .035f, .012f, 0, 0, 33)); // crossed back stays
                parts.Add(B(Iron, 0, .765f, .285f, 1.78f, .035f, .012f, 0, 0, -33));
                var cell = new Vector3(.3f, .12f, .2f);
                // Slot heights equal the shelf tops, centre plus half the 0.05 thickness: 0.12
                // becomes 0.145.
                foreach (float y in new[] { .145f, .575f, 1.005f })
                    Grid(l, new float[] { -.54f, -.18f, .18f, .54f }, new float[] { -.12f, .12f }, y, cell);
                l.ColCenter = new Vector3(0, .68f, 0); l.ColSize = new Vector3(1.62f, 1.36f, .62f);
                break;
            }

            case StoreRules.Kind.Bunker:
            {
                // Stone pieces of at least 0.3 by 0.2 become ashlar in Craft; the iron caps and
                // dark posts here stay whole.
                parts.Add(B(Stone, 0, .05f, 0, 1.86f, .1f, .98f));      // plinth
                parts.Add(B(Stone, 0, .45f, .42f, 1.86f, .7f, .14f));   // back wall
                parts.Add(B(Stone, -.86f, .42f, -.07f, .14f, .64f, .84f)); // side walls
                parts.Add(B(Stone, .86f, .42f, -.07f, .14f, .64f, .84f));
                parts.Add(B(Stone, 0, .35f, -.03f, .1f, .5f, .76f));       // middle divider
                foreach (float y in new[] { .16f, .27f, .38f })             // front planks
                    parts.Add(B(Wood, 0, y, -.45f, 1.58f, .1f, .05f));
                parts.Add(B(Dark, -.76f, .25f, -.45f, .06f, .42f, .07f));
                parts.Add(B(Dark, .76f, .25f, -.45f, .06f, .42f, .07f));
                parts.Add(B(Dark, 0, .25f, -.45f, .06f, .42f, .07f));
                parts.Add(B(Iron, 0, .8125f, .42f, 1.88f, .025f, .16f));    // caps on the walls
                parts.Add(B(Iron, -.86f, .7525f, -.07f, .16f, .025f, .86f));
                parts.Add(B(Iron, .86f, .7525f, -.07f, .16f, .025f, .86f));
                var v = new Vector3(.3f, .14f, .22f);
                // The pile steps up from 12 to 8 to 4 slots.
                Grid(l, new float[] { -.58f, -.25f, .25f, .58f }, new float[] { -.27f, -.02f, .23f }, .1f, v);
                Grid(l, new float[] { -.58f, -.25f, .25f, .58f }, new float[] { -.12f, .12f }, .24f, v);
                Grid(l, new float[] { -.58f, -.25f, .25f, .58f }, new float[] { .12f }, .38f, v);
                l.ColCenter = new Vector3(0, .41f, 0f); l.ColSize = new Vector3(1.88f, .82f, 1f);
                break;
            }

            case StoreRules.Kind.Brewer:
            {
                parts.Add(B(Dark, 0, .04f, 0, 1.56f, .08f, .6f));        // base
                // Dark counts as wood, so this 1.42 by 1.7 board is split into the maximum of 8
                // boards.
                parts.Add(B(Dark, 0, .93f, .255f, 1.42f, 1.7f, .04f));   // backboard
                parts.Add(B(Wood, -.73f, .94f, 0, .05f, 1.72f, .55f));   // sides
                parts.Add(B(Wood, .73f, .94f, 0, .05f, 1.72f, .55f));
                parts.Add(B(Dark, 0, 1.83f, 0, 1.6f, .06f, .62f));       // roof
                parts.Add(B(Dark, 0, 1.885f, .02f, 1.5f, .05f, .52f));
                foreach (float y in new[] { .12f, .55f, .98f, 1.41f })   // shelves with front lips
                { parts.Add(B(Wood, 0, y, 0, 1.41f, .04f, .5f));
                  parts.Add(B(Wood, 0, y + .035f, -.24f, 1.41f, .03f, .02f)); }
                parts.Add(B(Iron, -.735f, .94f, -.281f, .065f, 1.72f, .012f));
                parts.Add(B(Iron, .735f, .94f, -.281f, .065f, 1.72f, .012f));
                parts.Add(B(Iron, 0, 1.83f, -.316f, 1.6f, .03f, .012f));
                var v = new Vector3(.2f, .36f, .2f);
                // Slot heights match the tops of the 0.04 shelves (0.12 + 0.02 = 0.14), with six
                // Upright slots per shelf, 24 in all.
                foreach (float y in new[] { .14f, .57f, 1f, 1.43f })
                    Grid(l, new float[] { -.58f, -.35f, -.12f, .12f, .35f, .58f }, new float[] { -.02f }, y, v, Style.Upright);
                l.ColCenter = new Vector3(0, .95f, 0f); l.ColSize = new Vector3(1.6f, 1.9f, .62f);
                break;
            }

            case StoreRules.Kind.Larder:
            {
                foreach (float x in new[] { -.86f, .86f })
                    foreach (float z in new[] { -.31f, .31f })
                {
                    parts.Add(B(Dark, x, .95f, z, .09f, 1.9f, .09f));    // posts
                }
                foreach (float x in new[] { -.86f, .86f })
                    foreach (float y in new[] { .3f, 1.2f })
                        parts.Add(B(Dark, x, y, 0, .06f, .07f, .54f));
                // back wall planks
                for (int i = 0; i < 6; i++)
                    parts.Add(B(Wood, -.7f + i * .28f, .98f, .33f, .27f, 1.84f, .03f));
                foreach (float y in new[] { .1f, .55f, 1f, 1.45f })
                { parts.Add(B(Wood, 0, y, 0, 1.63f, .045f, .6f));          // shelves
                  parts.Add(B(Iron, -.86f, y + .06f, -.31f, .105f, .03f, .105f));
                  parts.Add(B(Iron, .86f, y + .06f, -.31f, .105f, .03f, .105f)); }
                parts.Add(B(Dark, 0, 1.92f, 0, 1.86f, .06f, .72f));      // roof
                var v = new Vector3(.48f, .3f, .24f);
                // Heights are the shelf tops (for example 0.1 + 0.0225), with 6 Natural slots per
                // shelf.
                foreach (float y in new[] { .1225f, .5725f, 1.0225f, 1.4725f })
                    Grid(l, new float[] { -.54f, 0, .54f }, new float[] { -.15f, .13f }, y, v, Style.Natural);
                l.ColCenter = new Vector3(0, .97f, 0f); l.ColSize = new Vector3(1.82f, 1.95f, .72f);
                break;
            }

            case StoreRules.Kind.Pantry:
            {
                // Parts are centred on the origin in y, with the shelf brackets reaching below y
                // 0, and the shelves extend toward −z from the backboard.
                parts.Add(B(Wood, 0, 0, -.015f, 1.5f, .52f, .03f));       // backboard
                foreach (float y in new[] { -.22f, .22f })
                {
                    parts.Add(B(Wood, 0, y, -.175f, 1.5f, .04f, .32f));    // shelf
                    parts.Add(B(Wood, 0, y + .035f, -.325f, 1.5f, .03f, .02f)); // front lip
                    parts.Add(B(Iron, -.756f, y + .01f, -.175f, .012f, .06f, .33f)); // side rails
                    parts.Add(B(Iron, .756f, y + .01f, -.175f, .012f, .06f, .33f));
                    foreach (float x in new[] { -.6f, .6f })
                    {
                        parts.Add(B(Dark, x, y - .1f, -.045f, .045f, .16f, .03f));
                        // Diagonal brace tilted 45 about x under each shelf end; as dark wood
                        // shorter than 0.45 it stays one box.
                        parts.Add(B(Dark, x, y - .075f, -.12f, .04f, .2f, .035f, 45));
                    }
                }
                var v = new Vector3(.24f, .25f, .24f);
                var w = new Vector3(.24f, .3f, .24f);
                // Slots sit at the shelf tops (−0.22 + 0.02 and 0.22 + 0.02); the upper row's cell
                // is taller.
                Grid(l, new float[] { -.56f, -.28f, 0, .28f, .56f }, new float[] { -.18f }, -.2f, v, Style.Natural);
                Grid(l, new float[] { -.56f, -.28f, 0, .28f, .56f }, new float[] { -.18f }, .24f, w, Style.Natural);
                l.ColCenter = new Vector3(0, .07f, -.17f); l.ColSize = new Vector3(1.52f, .96f, .34f);
                break;
            }

            case StoreRules.Kind.HideRack:
            {
                foreach (float x in new[] { -.8f, .8f })
                {
                    foreach (float z in new[] { -.3f, .3f })
                        parts.Add(B(Dark, x, .75f, z, .07f, 1.5f, .07f));  // posts
                    foreach (float y in new[] { .32f, .82f, 1.46f })
                        parts.Add(B(Dark, x, y, 0, .06f, .06f, .6f));      // side rails
                    parts.Add(B(Iron, x, 1.5f, -.3f, .085f, .03f, .085f)); // post caps
                    parts.Add(B(Iron, x, 1.5f, .3f, .085f, .03f, .085f));
                }
                foreach (float y in new[] { .36f, .86f })                  // slatted shelves
                    for (int i = 0; i < 4; i++)
                        parts.Add(B(Wood, 0, y, -.21f + i * .14f, 1.54f, .03f, .11f));
                // Wood cylinders only 0.06 across are below the 0.3 stave limit, so the poles stay
                // cylinders.
                parts.Add(C(Wood, 0, 1.46f, -.15f, .06f, 1.66f, 0, 0, 90)); // hanging poles
                parts.Add(C(Wood, 0, 1.46f, .15f, .06f, 1.66f, 0, 0, 90));
                var rb = new Vector3(.44f, .22f, .44f);
                foreach (float y in new[] { .375f, .875f })
                    Grid(l, new float[] { -.48f, 0, .48f }, new float[] { 0 }, y, rb);
                // Four Hang slots just below the front pole (y 1.43 against the pole at 1.46);
                // StyleFor hangs any non-trophy item placed there.
                foreach (float x in new[] { -.54f, -.18f, .18f, .54f })
                    l.Anchors.Add(A(x, 1.43f, -.15f, .32f, .3f, .1f, Style.Hang));
                l.ColCenter = new Vector3(0, .76f, 0); l.ColSize = new Vector3(1.7f, 1.52f, .68f);
                break;
            }

            // Three banded barrels on a base, four upright slots in each mouth.
            case StoreRules.Kind.Fletcher:
                parts.Add(B(Dark, 0, .04f, 0, 1.62f, .08f, .58f)); // base
                foreach (float sx in new[] { -.53f, 0f, .53f })
                {
                    parts.Add(C(Wood, sx, .44f, 0f, .46f, .72f));     // barrel body
                    parts.Add(C(Iron, sx, .2f, 0f, .476f, .035f));    // hoops
                    parts.Add(C(Iron, sx, .62f, 0f, .476f, .035f));
                    parts.Add(C(Iron, sx, .785f, 0f, .476f, .04f));
                    parts.Add(C(Inner, sx, .802f, 0f, .4f, .006f));
                    // Four Upright slots around each barrel mouth, 12 in all, set at 0.805, the
                    // top of the Inner disc (0.802 + 0.003).
                    foreach (var (dx, dz) in new[] { (-.075f, -.075f), (.075f, .075f), (.075f, -.075f), (-.075f, .075f) })
                        l.Anchors.Add(A(sx + dx, .805f, dz, .09f, .62f, .09f, Style.Upright));
                }
                l.ColCenter = new Vector3(0, .41f, 0); l.ColSize = new Vector3(1.62f, .82f, .58f);
                break;

            // Three stepped beams in front of a framed backboard.
            case StoreRules.Kind.TrophyHall:
            {
                parts.Add(B(Wood, 0, .15f, -.03f, 1.8f, .3f, .74f));    // bottom beam (top .30)
                parts.Add(B(Wood, 0, .45f, .105f, 1.8f, .3f, .47f));    // middle beam (top .60)
                parts.Add(B(Wood, 0, .75f, .23f, 1.8f, .3f, .22f));     // top beam (top .90)
                foreach (var (y, z) in new[] { (.28f, -.406f), (.58f, -.136f), (.88f, .114f) })
                    parts.Add(B(Iron, 0, y, z, 1.8f, .03f, .012f)); // bands on the beam fronts
                parts.Add(B(Dark, 0, .85f, .37f, 1.8f, 1.4f, .06f));       // backboard
                parts.Add(B(Dark, -.93f, .85f, .35f, .1f, 1.7f, .1f));     // posts
                parts.Add(B(Dark, .93f, .85f, .35f, .1f, 1.7f, .1f));
                parts.Add(B(Dark, 0, 1.66f, .35f, 2f, .1f, .15f));          // lintel
                parts.Add(B(Dark, 0, 1.73f, .35f, 1.7f, .04f, .1f));
                parts.Add(B(Iron, -.93f, 1.72f, .35f, .12f, .03f, .12f));  // post caps
                parts.Add(B(Iron, .93f, 1.72f, .35f, .12f, .03f, .12f));
                var v = new Vector3(.3f, .35f, .24f);
                // Five slots per beam at the beam tops (0.3, 0.6, 0.9), each row set back with its
                // beam. Trophies placed in these Natural slots still mount through StyleFor.
                Grid(l, new float[] { -.68f, -.34f, 0, .34f, .68f }, new float[] { -.27f }, .3f, v, Style.Natural);
                Grid(l, new float[] { -.68f, -.34f, 0, .34f, .68f }, new float[] { -.01f }, .6f, v, Style.Natural);
                Grid(l, new float[] { -.68f, -.34f, 0, .34f, .68f }, new float[] { .23f }, .9f, new Vector3(.3f, .35f, .2f), Style.Natural);
                l.ColCenter = new Vector3(0, .88f, 0); l.ColSize = new Vector3(2f, 1.76f, .82f);
                break;
            }

            // Walled chest with gold-capped walls and an open lid tilted back;
            // the pile steps up in shrinking rows.
            case StoreRules.Kind.Hoard:
            {
                parts.Add(B(Black, 0, .05f, 0, 1.7f, .1f, .9f));             // plinth
                parts.Add(B(Dark, 0, .34f, -.42f, 1.58f, .48f, .06f));       // front wall
                parts.Add(B(Dark, 0, .34f, .42f, 1.58f, .48f, .06f));        // back wall
                parts.Add(B(Dark, -.82f, .34f, 0, .06f, .48f, .78f));        // side walls
                parts.Add(B(Dark, .82f, .34f, 0, .06f, .48f, .78f));
                foreach (float x in new[] { -.82f, .82f })
                    foreach (float z in new[] { -.42f, .42f })
                    {
                        parts.Add(B(Black, x, .34f, z, .09f, .58f, .09f));   // corner posts
                    }
                parts.Add(B(Black, 0, .22f, -.456f, 1.58f, .06f, .012f));    // bands
                parts.Add(B(Black, 0, .22f, .456f, 1.58f, .06f, .012f));
                parts.Add(B(Gold, 0, .59f, -.42f, 1.6f, .025f, .08f));       // gold wall caps
                parts.Add(B(Gold, 0, .59f, .42f, 1.6f, .025f, .08f));
                parts.Add(B(Gold, -.82f, .59f, 0, .08f, .025f, .8f));
                parts.Add(B(Gold, .82f, .59f, 0, .08f, .025f, .8f));
                parts.Add(B(Gold, 0, .42f, -.458f, .16f, .14f, .012f));      // lock plate
                // open lid tilted back
                parts.Add(B(Dark, 0, 1.005f, .564f, 1.7f, .06f, .88f, -75f));
                // Lid and trim share the −75 tilt. The dark lid is split into boards along its own
                // axes via Rot, and the trim is too thick for nail heads.
                parts.Add(B(Black, 0, 1.005f, .57f, 1.72f, .07f, .06f, -75f, 0, 0));
                var cell = new Vector3(.28f, .12f, .24f);
                // The rows shrink 15, 8, 3, 2 as the pile rises from 0.1 to 0.46, 28 slots in all.
                Grid(l, new float[] { -.6f, -.3f, 0, .3f, .6f }, new float[] { -.25f, 0, .25f }, .1f, cell);
                Grid(l, new float[] { -.45f, -.15f, .15f, .45f }, new float[] { -.12f, .12f }, .22f, cell);
                Grid(l, new float[] { -.3f, 0, .3f }, new float[] { 0 }, .34f, cell);
                Grid(l, new float[] { -.15f, .15f }, new float[] { 0 }, .46f, cell);
                // The box is pushed back in z and made taller to cover the opened lid.
                l.ColCenter = new Vector3(0, .725f, 0.12f); l.ColSize = new Vector3(1.76f, 1.45f, 1.18f);
                break;
            }
        }
        return l;
    }

    /// <summary>Look cached per kind (geometry + placement anchors).</summary>
    public static Look Get(StoreRules.Kind k)
    {
        // The coarse list from Make is swapped for Craft's output, seeded with the kind's numeric
        // value, before caching. Repeated calls return the same instance without rebuilding.
        if (!cache.TryGetValue(k, out Look l)) { l = Make(k); l.Parts = Craft(l.Parts, (int)k); cache[k] = l; }
        return l;
    }
}
