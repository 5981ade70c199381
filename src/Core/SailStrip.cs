/*
 * Tests points and triangles against the oriented boxes in the Shields and Bosses tables, and
 * moves points by a boss row's rotation and offset. InBox is the single containment test.
 * ShieldBox and BossBox return the first row holding a point, and ShieldTri and BossTri, through
 * Tri, return the first row holding all three corners of a triangle. StripShields groups mesh
 * vertices into connected pieces and uses ShieldBox and ShieldTri to drop triangles of pieces that
 * lie wholly in shield boxes. Move and Turn read a boss row's rotation, pivot and translation, so
 * a box index from BossBox or BossTri selects the motion; no method here changes the tables.
 */
using System;
using System.Collections.Generic;

namespace Ixrilio.Core
{
    /// <summary>
    /// Oriented boxes around the shields and the boss parts of the hull. A box row is
    /// centre (0..2), three unit axes (3..11) and half extents (12..14); a boss row adds
    /// a rotation (15..18), its pivot (19..21) and a translation (22..24).
    /// </summary>
    public static class SailStrip
    {
        public const int BossTris = 84;
        /// <summary>
        /// Tolerance added to every half extent in InBox, so a box accepts points up to 0.006 units
        /// beyond each face; vertices lying on a face, or a rounding error past it, still count as
        /// inside.
        /// </summary>
        const float Eps = 0.006f;

        /// <summary>
        /// Projects the point's offset from the centre onto each of the row's three axes and
        /// rejects it as soon as one projection exceeds that axis's half extent plus Eps. The
        /// projection equals distance along the axis only because the axes are unit length; longer
        /// axes would shrink the box. Only indices 0..14 are read, so shield rows and boss rows
        /// both work here.
        /// </summary>
        public static bool InBox(float[] box, float x, float y, float z)
        {
            float dx = x - box[0];
            float dy = y - box[1];
            float dz = z - box[2];
            for (int axis = 0; axis < 3; axis++)
            {
                // Dot product of the offset with axis number axis, stored at 3+3*axis..5+3*axis:
                // axis 0 uses indices 3..5, axis 1 uses 6..8, axis 2 uses 9..11.
                float along = dx * box[3 + axis * 3] + dy * box[4 + axis * 3] + dz * box[5 + axis * 3];
                // Abs makes the test symmetric about the centre. Example: with half extent 0.5 on
                // an axis, a projection of -0.505 passes because 0.505 <= 0.506, while 0.507
                // fails.
                if (Math.Abs(along) > box[12 + axis] + Eps) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the index of the first shield row containing the point, or -1 when none does;
        /// where rows overlap, the lower index wins.
        /// </summary>
        public static int ShieldBox(float x, float y, float z)
        {
            for (int i = 0; i < Shields.Length; i++)
                if (InBox(Shields[i], x, y, z)) return i;
            return -1;
        }

        /// <summary>
        /// Same search over the boss rows; the index it returns is the one Move and Turn expect.
        /// </summary>
        public static int BossBox(float x, float y, float z)
        {
            for (int i = 0; i < Bosses.Length; i++)
                if (InBox(Bosses[i], x, y, z)) return i;
            return -1;
        }

        /// <summary>
        /// True when some single shield box holds all three corners. A triangle whose corners fall
        /// in different shield boxes gives false, even though each corner lies inside one.
        /// </summary>
        public static bool ShieldTri(float[] v0, float[] v1, float[] v2)
            => Tri(Shields, v0, v1, v2) >= 0;

        /// <summary>
        /// Returns the first boss row holding all three corners, or -1 when none does.
        /// </summary>
        public static int BossTri(float[] v0, float[] v1, float[] v2)
            => Tri(Bosses, v0, v1, v2);

        /// <summary>
        /// Removes from each submesh the triangles that lie in a shield box, unless
        /// their connected piece has a vertex outside every shield box.
        /// </summary>
        public static int[][] StripShields(float[][] points, int[][] subs)
        {
            // Every index in subs addresses points, so each must be below points.Length. The
            // union-find runs over all submeshes together, so one connected piece can span several
            // submeshes.
            int count = points.Length;
            int[] parent = new int[count];
            // Union-find root lookup with path halving: each step points x at its grandparent and
            // moves there, shortening later lookups. Example: for the chain 3→2→1→0, Find(3) sets
            // parent[3]=1, jumps to 1, sets parent[1]=0 and returns 0.
            int Find(int x)
            {
                while (parent[x] != x)
                {
                    int up = parent[parent[x]];
                    parent[x] = up;
                    x = up;
                }
                return x;
            }

            // Each vertex starts as its own piece; vertices used by no triangle stay alone.
            for (int i = 0; i < count; i++) parent[i] = i;
            foreach (int[] tris in subs)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    // Joining the first corner's root under the second's, then the second's under
                    // the third's, puts all three corners in one piece. Find only rewrites entries
                    // that are not roots, so the root picked on the left stays a root while the
                    // right side is evaluated. Only whole triples of indices are read, here and
                    // when copying.
                    parent[Find(tris[i])] = Find(tris[i + 1]);
                    parent[Find(tris[i + 1])] = Find(tris[i + 2]);
                }
            }

            // Marks a piece as outside when any of its vertices lies in no shield box. The flag is
            // stored on the root, which no longer changes because all unions are finished by this
            // point.
            bool[] outside = new bool[count];
            for (int i = 0; i < count; i++)
                if (ShieldBox(points[i][0], points[i][1], points[i][2]) < 0)
                    outside[Find(i)] = true;

            int[][] result = new int[subs.Length][];
            for (int s = 0; s < subs.Length; s++)
            {
                int[] tris = subs[s];
                var kept = new List<int>(tris.Length);
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    // A triangle survives when its piece has a vertex outside all shield boxes, or
                    // when no single shield box holds all three corners. Example: triangles
                    // (0,1,2) and (2,3,4) share vertex 2 and form one piece; if vertex 4 is in no
                    // box, (0,1,2) is kept even when it sits wholly inside a box.
                    if (outside[Find(tris[i])]
                        || !ShieldTri(points[tris[i]], points[tris[i + 1]], points[tris[i + 2]]))
                    {
                        kept.Add(tris[i]);
                        kept.Add(tris[i + 1]);
                        kept.Add(tris[i + 2]);
                    }
                }
                // The result has one array per input submesh, in the same order, with surviving
                // triangles in their original order; a submesh can come back empty.
                result[s] = kept.ToArray();
            }
            return result;
        }

        /// <summary>
        /// Tests rows in order; &amp;&amp; stops at the first corner outside a box, and the first
        /// row holding all three corners is returned, or -1 if none does.
        /// </summary>
        static int Tri(float[][] boxes, float[] v0, float[] v1, float[] v2)
        {
            for (int i = 0; i < boxes.Length; i++)
            {
                if (InBox(boxes[i], v0[0], v0[1], v0[2])
                    && InBox(boxes[i], v1[0], v1[1], v1[2])
                    && InBox(boxes[i], v2[0], v2[1], v2[2]))
                    return i;
            }
            return -1;
        }

        /// <summary>Rotates a point about the boss part's pivot and applies its translation.</summary>
        public static void Move(int i, float x, float y, float z, out float ox, out float oy, out float oz)
        {
            // Row i must be a boss row with all 25 values; indices 15..18 are read as a quaternion
            // in x, y, z, w order.
            float[] box = Bosses[i];
            float qx = box[15];
            float qy = box[16];
            float qz = box[17];
            float qw = box[18];
            float dx = x - box[19];
            float dy = y - box[20];
            float dz = z - box[21];
            // Rotates the offset from the pivot with the unit-quaternion form v + w·t + q×t, where
            // t = 2·(q×v); these three lines compute t.
            float tx = 2f * (qy * dz - qz * dy);
            float ty = 2f * (qz * dx - qx * dz);
            float tz = 2f * (qx * dy - qy * dx);
            // The pivot is not added back, so the result is the rotated offset plus the
            // translation at 22..24. Example: with rotation (0,0,0,1), pivot (1,0,0) and
            // translation (1,2,0), t is zero and the point (3,0,0) becomes (2,0,0)+(1,2,0) =
            // (3,2,0).
            ox = dx + qw * tx + (qy * tz - qz * ty) + box[22];
            oy = dy + qw * ty + (qz * tx - qx * tz) + box[23];
            oz = dz + qw * tz + (qx * ty - qy * tx) + box[24];
        }

        /// <summary>Rotates a direction by the boss part's rotation.</summary>
        public static void Turn(int i, float x, float y, float z, out float ox, out float oy, out float oz)
        {
            // Uses the same quaternion formula as Move but neither pivot nor translation, which
            // suits directions such as normals. A unit quaternion keeps the vector's length, and
            // rotation (0,0,0,1) returns the input unchanged.
            float[] box = Bosses[i];
            float qx = box[15];
            float qy = box[16];
            float qz = box[17];
            float qw = box[18];
            float tx = 2f * (qy * z - qz * y);
            float ty = 2f * (qz * x - qx * z);
            float tz = 2f * (qx * y - qy * x);
            ox = x + qw * tx + (qy * tz - qz * ty);
            oy = y + qw * ty + (qz * tx - qx * tz);
            oz = z + qw * tz + (qx * ty - qy * tx);
        }

        /// <summary>
        /// Each shield row holds only the 15 box values; InBox reads nothing past index 14, and
        /// Move and Turn are never called with these rows.
        /// </summary>
        public static readonly float[][] Shields = new float[][]
        {
            new float[] { -4.56895f, 4.55179f, -10.50901f, -0.22679f, -0.18964f, 0.9553f, -0f, -0.98086f, -0.19472f, 0.97394f, -0.04416f, 0.22245f, 0.61667f, 0.59452f, 0.07756f },
            new float[] { -4.60663f, 5.60248f, -10.49995f, 0.26362f, 0.96463f, -0.00011f, -0.96462f, 0.26362f, 0.00346f, 0.00337f, -0.00081f, 0.99999f, 0.55126f, 0.18696f, 0.02854f },
            new float[] { -4.68503f, 4.554f, -10.52049f, 0.29414f, 0.18321f, -0.93804f, -0f, 0.98146f, 0.19169f, 0.95576f, -0.05638f, 0.28868f, 0.17699f, 0.16679f, 0.08861f },
            new float[] { -5.6232f, 4.55149f, -7.50701f, -0.17504f, -0.20458f, 0.96307f, -0f, -0.97817f, -0.20779f, 0.98456f, -0.03637f, 0.17122f, 0.61029f, 0.59594f, 0.07784f },
            new float[] { -5.61604f, 5.35943f, -7.49989f, 0.65888f, 0.75224f, -0.00077f, -0.75224f, 0.65888f, 0.00261f, 0.00247f, -0.00114f, 1f, 0.29776f, 0.15586f, 0.02841f },
            new float[] { -5.74179f, 4.55347f, -7.51647f, -0.22909f, -0.20051f, 0.95253f, -0f, 0.97855f, 0.20599f, -0.9734f, 0.04719f, -0.22418f, 0.17471f, 0.16758f, 0.08875f },
            new float[] { -6.40284f, 4.55112f, -0.80002f, 0.02929f, 0.99947f, -0.01392f, -0f, -0.01392f, -0.9999f, -0.99957f, 0.02929f, -0.00041f, 0.60707f, 0.60594f, 0.07781f },
            new float[] { -6.26475f, 4.9495f, -0.8f, 0.97582f, -0.2186f, -0f, 0.2186f, 0.97582f, -1e-05f, 0f, 1e-05f, 1f, 0.20644f, 0.09483f, 0.028f },
            new float[] { -6.52716f, 4.55308f, -0.80004f, -0.03892f, -0.99918f, 0.01152f, -0f, 0.01153f, 0.99993f, -0.99924f, 0.03892f, -0.00045f, 0.15425f, 0.17599f, 0.08671f },
            new float[] { -6.355f, 4.55119f, 2.60146f, -0.04705f, -0.63201f, -0.77353f, 1e-05f, 0.77438f, -0.63272f, 0.99889f, -0.02978f, -0.03643f, 0.60505f, 0.60298f, 0.07765f },
            new float[] { -6.21866f, 4.99846f, 2.60001f, 0.99185f, -0.12743f, 0.0004f, 0.12743f, 0.99185f, 0.00084f, -0.0005f, -0.00078f, 1f, 0.1976f, 0.07307f, 0.02809f },
            new float[] { -6.47855f, 4.55311f, 2.60382f, 0.06259f, 0.63024f, 0.77388f, 1e-05f, -0.7754f, 0.63147f, 0.99804f, -0.03952f, -0.04853f, 0.16503f, 0.17383f, 0.08714f },
            new float[] { -6.03588f, 4.55137f, 5.6046f, 0.1148f, 0.28253f, 0.95236f, -0f, -0.9587f, 0.28441f, 0.99339f, -0.03265f, -0.11006f, 0.6101f, 0.60274f, 0.07874f },
            new float[] { -5.93973f, 5.2101f, 5.59997f, 0.97364f, 0.2281f, 0.00113f, 0.22809f, -0.97364f, 0.00156f, 0.00145f, -0.00126f, -1f, 0.20742f, 0.1134f, 0.02825f },
            new float[] { -6.15789f, 4.55328f, 5.61104f, 0.15107f, 0.28109f, 0.94772f, 0f, -0.95872f, 0.28436f, 0.98852f, -0.04296f, -0.14484f, 0.16994f, 0.17132f, 0.08839f },
            new float[] { -5.29763f, 4.55159f, 8.60671f, 0.16954f, 0.22783f, 0.95883f, -0f, -0.97291f, 0.23118f, 0.98552f, -0.0392f, -0.16495f, 0.61207f, 0.59839f, 0.07699f },
            new float[] { -5.31028f, 5.42941f, 8.59993f, 0.4353f, 0.90028f, 0.00029f, -0.90028f, 0.4353f, -0.00251f, -0.00238f, 0.00083f, 1f, 0.37723f, 0.17772f, 0.02839f },
            new float[] { -5.41585f, 4.55376f, 8.61576f, 0.21967f, 0.22634f, 0.94895f, 0f, -0.97271f, 0.23201f, 0.97557f, -0.05097f, -0.21368f, 0.17351f, 0.16893f, 0.08862f },
            new float[] { 4.56895f, 4.55179f, -10.50901f, 0.22679f, -0.18964f, 0.9553f, 0f, -0.98086f, -0.19472f, 0.97394f, 0.04416f, -0.22245f, 0.61667f, 0.59452f, 0.07756f },
            new float[] { 4.60663f, 5.60248f, -10.49995f, -0.26362f, 0.96463f, -0.00011f, -0.96462f, -0.26362f, -0.00346f, -0.00337f, -0.00081f, 0.99999f, 0.55126f, 0.18696f, 0.02854f },
            new float[] { 4.68503f, 4.554f, -10.52049f, -0.29414f, 0.18321f, -0.93804f, 0f, 0.98146f, 0.19169f, 0.95576f, 0.05638f, -0.28868f, 0.17699f, 0.16679f, 0.08861f },
            new float[] { 5.6232f, 4.55149f, -7.50701f, 0.17504f, -0.20458f, 0.96307f, 0f, -0.97817f, -0.20779f, 0.98456f, 0.03637f, -0.17122f, 0.61029f, 0.59594f, 0.07784f },
            new float[] { 5.61604f, 5.35943f, -7.49989f, -0.65888f, 0.75224f, -0.00077f, -0.75224f, -0.65888f, -0.00261f, -0.00247f, -0.00114f, 1f, 0.29776f, 0.15586f, 0.02841f },
            new float[] { 5.74179f, 4.55347f, -7.51647f, 0.22909f, -0.20051f, 0.95253f, 0f, 0.97855f, 0.20599f, -0.9734f, -0.04719f, 0.22418f, 0.17471f, 0.16758f, 0.08875f },
            new float[] { 6.40284f, 4.55112f, -0.80002f, -0.02929f, 0.99947f, -0.01392f, 0f, -0.01392f, -0.9999f, -0.99957f, -0.02929f, 0.00041f, 0.60707f, 0.60594f, 0.07781f },
            new float[] { 6.26475f, 4.9495f, -0.8f, -0.97582f, -0.2186f, -0f, -0.2186f, 0.97582f, -1e-05f, 0f, -1e-05f, -1f, 0.20644f, 0.09483f, 0.028f },
            new float[] { 6.52716f, 4.55308f, -0.80004f, 0.03892f, -0.99918f, 0.01152f, 0f, 0.01153f, 0.99993f, -0.99924f, -0.03892f, 0.00045f, 0.15425f, 0.17599f, 0.08671f },
            new float[] { 6.355f, 4.55119f, 2.60146f, -0.04705f, 0.63201f, 0.77353f, -1e-05f, 0.77438f, -0.63272f, -0.99889f, -0.02978f, -0.03643f, 0.60505f, 0.60298f, 0.07765f },
            new float[] { 6.21866f, 4.99846f, 2.60001f, -0.99185f, -0.12743f, 0.0004f, -0.12743f, 0.99185f, 0.00084f, -0.0005f, 0.00078f, -1f, 0.1976f, 0.07307f, 0.02809f },
            new float[] { 6.47855f, 4.55311f, 2.60382f, 0.06259f, -0.63024f, -0.77388f, -1e-05f, -0.7754f, 0.63147f, -0.99804f, -0.03952f, -0.04853f, 0.16503f, 0.17383f, 0.08714f },
            new float[] { 6.03588f, 4.55137f, 5.6046f, -0.1148f, 0.28253f, 0.95236f, 0f, -0.9587f, 0.28441f, 0.99339f, 0.03265f, 0.11006f, 0.6101f, 0.60274f, 0.07874f },
            new float[] { 5.93973f, 5.2101f, 5.59997f, -0.97364f, 0.2281f, 0.00113f, -0.22809f, -0.97364f, 0.00156f, 0.00145f, 0.00126f, 1f, 0.20742f, 0.1134f, 0.02825f },
            new float[] { 6.15789f, 4.55328f, 5.61104f, 0.15107f, -0.28109f, -0.94772f, -0f, -0.95872f, 0.28436f, -0.98852f, -0.04296f, -0.14484f, 0.16994f, 0.17132f, 0.08839f },
            new float[] { 5.29763f, 4.55159f, 8.60671f, -0.16954f, 0.22783f, 0.95883f, 0f, -0.97291f, 0.23118f, 0.98552f, 0.0392f, 0.16495f, 0.61207f, 0.59839f, 0.07699f },
            new float[] { 5.31028f, 5.42941f, 8.59993f, -0.4353f, 0.90028f, 0.00029f, -0.90028f, -0.4353f, 0.00251f, 0.00238f, 0.00083f, 1f, 0.37723f, 0.17772f, 0.02839f },
            new float[] { 5.41585f, 4.55376f, 8.61576f, 0.21967f, -0.22634f, -0.94895f, -0f, -0.97271f, 0.23201f, -0.97557f, -0.05097f, -0.21368f, 0.17351f, 0.16893f, 0.08862f },
            new float[] { -4.56866f, 4.55172f, -10.50868f, -0.22786f, -0.18889f, 0.9552f, -0f, -0.981f, -0.194f, 0.97369f, -0.04421f, 0.22353f, 0.61645f, 0.60176f, 0.07788f },
            new float[] { -5.62305f, 4.55148f, -7.50696f, -0.17551f, -0.20425f, 0.96306f, -0f, -0.97824f, -0.20747f, 0.98448f, -0.03641f, 0.17169f, 0.60713f, 0.60268f, 0.07798f },
            new float[] { -6.40284f, 4.55113f, -0.80002f, -0.02933f, -0.99947f, 0.01391f, -0f, -0.01391f, -0.9999f, 0.99957f, -0.02933f, 0.00041f, 0.58028f, 0.60594f, 0.07781f },
            new float[] { -6.35498f, 4.55121f, 2.60148f, 0.04711f, 0.63206f, 0.77348f, -0f, -0.77434f, 0.63277f, 0.99889f, -0.02981f, -0.03648f, 0.6071f, 0.58624f, 0.07766f },
            new float[] { -6.03583f, 4.55139f, 5.60468f, 0.11494f, 0.28253f, 0.95235f, -0f, -0.9587f, 0.28441f, 0.99337f, -0.03269f, -0.11019f, 0.58844f, 0.6058f, 0.07878f },
            new float[] { -5.29757f, 4.5516f, 8.60674f, 0.16973f, 0.22782f, 0.95879f, -0f, -0.97291f, 0.23118f, 0.98549f, -0.03924f, -0.16513f, 0.60332f, 0.60404f, 0.07705f },
            new float[] { 4.56866f, 4.55172f, -10.50868f, 0.22786f, -0.18889f, 0.9552f, 0f, -0.981f, -0.194f, 0.97369f, 0.04421f, -0.22353f, 0.61645f, 0.60176f, 0.07788f },
            new float[] { 5.62305f, 4.55148f, -7.50696f, 0.17551f, -0.20425f, 0.96306f, 0f, -0.97824f, -0.20747f, 0.98448f, 0.03641f, -0.17169f, 0.60713f, 0.60268f, 0.07798f },
            new float[] { 6.40284f, 4.55113f, -0.80002f, -0.02933f, 0.99947f, -0.01391f, -0f, 0.01391f, 0.9999f, 0.99957f, 0.02933f, -0.00041f, 0.58028f, 0.60594f, 0.07781f },
            new float[] { 6.35498f, 4.55121f, 2.60148f, -0.04711f, 0.63206f, 0.77348f, -0f, 0.77434f, -0.63277f, -0.99889f, -0.02981f, -0.03648f, 0.6071f, 0.58624f, 0.07766f },
            new float[] { 6.03583f, 4.55139f, 5.60468f, -0.11494f, 0.28253f, 0.95235f, -0f, 0.9587f, -0.28441f, -0.99337f, -0.03269f, -0.11019f, 0.58844f, 0.6058f, 0.07878f },
            new float[] { 5.29757f, 4.5516f, 8.60674f, -0.16973f, 0.22782f, 0.95879f, 0f, -0.97291f, 0.23118f, 0.98549f, 0.03924f, 0.16513f, 0.60332f, 0.60404f, 0.07705f },
            new float[] { -4.59952f, 4.55175f, -10.50877f, -0.22526f, -0.19077f, 0.95544f, -0f, -0.98064f, -0.1958f, 0.9743f, -0.04411f, 0.2209f, 0.60941f, 0.5743f, 0.04786f },
            new float[] { -5.65345f, 4.55149f, -7.50698f, -0.17428f, -0.20519f, 0.96308f, -0f, -0.97805f, -0.20838f, 0.9847f, -0.03632f, 0.17046f, 0.60175f, 0.57672f, 0.04807f },
            new float[] { -6.43284f, 4.55114f, -0.80002f, 0.02924f, 0.99948f, -0.01394f, 0f, 0.01394f, 0.9999f, 0.99957f, -0.02924f, 0.00041f, 0.52997f, 0.60594f, 0.04782f },
            new float[] { -6.38502f, 4.55116f, 2.60142f, 0.04697f, 0.63213f, 0.77344f, -0f, -0.7743f, 0.63282f, 0.9989f, -0.02972f, -0.03637f, 0.56773f, 0.59818f, 0.04766f },
            new float[] { -6.06593f, 4.55139f, 5.60467f, 0.11461f, 0.28253f, 0.95239f, -0f, -0.9587f, 0.28441f, 0.99341f, -0.0326f, -0.10988f, 0.585f, 0.58948f, 0.04889f },
            new float[] { -5.32772f, 4.5516f, 8.60675f, 0.16925f, 0.22785f, 0.95887f, -0f, -0.97291f, 0.23118f, 0.98557f, -0.03913f, -0.16466f, 0.59823f, 0.58089f, 0.04734f },
            new float[] { 4.59952f, 4.55175f, -10.50877f, 0.22526f, -0.19077f, 0.95544f, 0f, -0.98064f, -0.1958f, 0.9743f, 0.04411f, -0.2209f, 0.60941f, 0.5743f, 0.04786f },
            new float[] { 5.65345f, 4.55149f, -7.50698f, 0.17428f, -0.20519f, 0.96308f, 0f, -0.97805f, -0.20838f, 0.9847f, 0.03632f, -0.17046f, 0.60175f, 0.57672f, 0.04807f },
            new float[] { 6.43284f, 4.55114f, -0.80002f, 0.02924f, -0.99948f, 0.01394f, -0f, 0.01394f, 0.9999f, -0.99957f, -0.02924f, 0.00041f, 0.52997f, 0.60594f, 0.04782f },
            new float[] { 6.38502f, 4.55116f, 2.60142f, 0.04697f, -0.63213f, -0.77344f, -0f, 0.7743f, -0.63282f, 0.9989f, 0.02972f, 0.03637f, 0.56773f, 0.59818f, 0.04766f },
            new float[] { 6.06593f, 4.55139f, 5.60467f, -0.11461f, 0.28253f, 0.95239f, 0f, -0.9587f, 0.28441f, 0.99341f, 0.0326f, 0.10988f, 0.585f, 0.58948f, 0.04889f },
            new float[] { 5.32772f, 4.5516f, 8.60675f, -0.16925f, 0.22785f, 0.95887f, 0f, -0.97291f, 0.23118f, 0.98557f, 0.03913f, 0.16466f, 0.59823f, 0.58089f, 0.04734f },
        };

        /// <summary>
        /// Boss rows carry all 25 values. Rows 0 and 1, 2 and 3, and 4 and 5 have identical
        /// rotation, pivot and translation, so Move gives a point the same motion whichever row of
        /// a pair contains it.
        /// </summary>
        public static readonly float[][] Bosses = new float[][]
        {
            new float[] { -3.28313f, 5.50155f, -13.01172f, 0.166f, 0.96579f, -0.19923f, -0.58503f, 0.25909f, 0.76851f, 0.79384f, -0.01101f, 0.60802f, 0.17628f, 0.16135f, 0.02134f, -0.01098f, 0.07823f, 0.02055f, 0.99666f, -3.28771f, 5.49965f, -13.00798f, -3.25172f, 5.19965f, -13.00798f },
            new float[] { -3.28138f, 5.50038f, -13.01477f, -0.15759f, -0.96902f, 0.19018f, -0.58441f, 0.24675f, 0.77303f, -0.79601f, 0.01068f, -0.60519f, 0.1259f, 0.11528f, 0.00968f, -0.01098f, 0.07823f, 0.02055f, 0.99666f, -3.28771f, 5.49965f, -13.00798f, -3.25172f, 5.19965f, -13.00798f },
            new float[] { 2.71876f, 5.5747f, -14.51824f, 0.48189f, -0.77765f, 0.40378f, -0.60887f, -0.62857f, -0.48393f, 0.63013f, -0.01265f, -0.77639f, 0.17017f, 0.17578f, 0.0175f, 0.00735f, -0.1652f, 0.00866f, 0.98619f, 2.73214f, 5.57485f, -14.50932f, 2.31035f, 5.27485f, -14.50932f },
            new float[] { 2.7197f, 5.57468f, -14.51941f, -0.77583f, -0.05134f, -0.62884f, 0.03191f, -0.9986f, 0.04216f, -0.63013f, 0.01264f, 0.77639f, 0.12584f, 0.12188f, 0.006f, 0.00735f, -0.1652f, 0.00866f, 0.98619f, 2.73214f, 5.57485f, -14.50932f, 2.31035f, 5.27485f, -14.50932f },
            new float[] { 3.28313f, 5.50155f, -13.01172f, 0.166f, -0.96579f, 0.19923f, 0.58503f, 0.25909f, 0.76851f, -0.79384f, -0.01101f, 0.60802f, 0.17628f, 0.16135f, 0.02134f, -0.00819f, -0.0538f, -0.0151f, 0.9984f, 3.28776f, 5.49965f, -13.00798f, 3.25167f, 5.19965f, -13.00798f },
            new float[] { 3.28138f, 5.50038f, -13.01477f, 0.15759f, -0.96902f, 0.19018f, 0.58441f, 0.24675f, 0.77303f, -0.79601f, -0.01068f, 0.60519f, 0.1259f, 0.11528f, 0.00968f, -0.00819f, -0.0538f, -0.0151f, 0.9984f, 3.28776f, 5.49965f, -13.00798f, 3.25167f, 5.19965f, -13.00798f },
        };

        public static readonly int[] ShieldTris = new int[] { 1176, 360, 72 };
    }
}
