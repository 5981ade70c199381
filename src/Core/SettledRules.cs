using System;
using System.Collections.Generic;

namespace Ixrilio.Core
{
    /// <summary>
    /// Pure decision rules behind the large-object optimisations, extracted so the acceptance
    /// tests hit the shipping code instead of a copy. Nothing here touches Unity or the game.
    /// </summary>
    public static class SettledRules
    {
        public const float Cell = 16f;       // horizontal settled-mesh cell
        public const float LodCell = 4f;     // fine cell behind the LOD transition
        public const int MaxVerts = 65000;   // one mesh must stay under 65536 indices

        // Packed cell key: the x cell in the high 32 bits, the z cell in the low 32 bits.
        public static long CellOf(float x, float z)
        {
            // z goes through uint so a negative z cell fills only the low 32 bits instead of
            // sign-extending over x. Example: x = 40, z = -20 gives cells 2 and -2, stored as
            // 0x00000002_FFFFFFFE.
            return ((long)(int)Math.Floor(x / Cell) << 32) | (uint)(int)Math.Floor(z / Cell);
        }
        public static void CellMin(long k, out float x, out float z)
        {
            // Undoes CellOf by reading each half back as a signed int. The key from (40, -20)
            // gives the corner (32, -32).
            x = (int)(k >> 32) * Cell; z = (int)(k & 0xffffffffL) * Cell;
        }
        public static long LodCellOf(float x, float z)
        {
            return ((long)(int)Math.Floor(x / LodCell) << 32) | (uint)(int)Math.Floor(z / LodCell);
        }

        // Property types that would make a prefab clone wrongly or carry work over. Light is here.
        public static readonly HashSet<string> BlockTypes = new HashSet<string>
        {
            "Rigidbody", "Animator", "Animation", "ParticleSystem", "ParticleSystemRenderer",
            "Light", "SkinnedMeshRenderer", "AudioSource", "Cloth", "LineRenderer",
            "TrailRenderer", "ReflectionProbe", "LightProbeGroup", "WindZone", "Joint",
            "HingeJoint", "FixedJoint", "ConfigurableJoint", "CharacterJoint", "SpringJoint",
            "Canvas", "TextMesh",
        };

        // Local scripts each visual-instance class may carry. The LOD-transition adapter is
        // allowed in both.
        public static readonly HashSet<string> PieceScripts =
            new HashSet<string> { "ZNetView", "Piece", "WearNTear", "MaterialManNotifier", "LODFadeInOut" };
        public static readonly HashSet<string> LocationScripts =
            new HashSet<string> { "Location", "LocationProxy", "Room", "DungeonGenerator", "RoomConnection", "MaterialManNotifier", "LODFadeInOut" };
        public static readonly HashSet<string> PlainTypes =
            new HashSet<string> { "Transform", "MeshFilter", "MeshRenderer", "LODGroup", "BoxCollider", "SphereCollider", "CapsuleCollider", "MeshCollider" };

        /// <summary>
        /// Item2 marks a script. Null names are ignored. A blocked type fails even as a script. A
        /// non-script passes when it is in PlainTypes or its name ends in "Collider". bad holds the
        /// first name that failed.
        /// </summary>
        public static bool TypesOk(IEnumerable<(string, bool)> types, HashSet<string> scripts, out string bad)
        {
            bad = null;
            foreach ((string, bool) t in types)
            {
                if (t.Item1 == null) continue;
                if (BlockTypes.Contains(t.Item1)) { bad = t.Item1; return false; }
                if (t.Item2)
                {
                    if (!scripts.Contains(t.Item1)) { bad = t.Item1; return false; }
                }
                else if (!PlainTypes.Contains(t.Item1)
                      && !t.Item1.EndsWith("Collider", StringComparison.Ordinal)) { bad = t.Item1; return false; }
            }
            return true;
        }

        // A Renderer stands in when it reads like geometry: enabled hierarchically, readable,
        // carrying a mesh, non-degenerate, and not a UI/IMGUI piece dressed up in a 3D component.
        // Called with precomputed facts so the acceptance test never needs a GameObject.
        public static bool RendererOk(bool enabled, bool active, bool readable, bool hasMesh,
                                      float determinant, bool shadowManaged, bool materialsOk,
                                      bool highlightBlock, bool foreignBlock)
        {
            // A determinant at or below 1e-6 fails, which rejects zero, near-zero and negative
            // (mirrored) scale.
            return enabled && active && readable && hasMesh && determinant > 1e-6f && !shadowManaged
                   && materialsOk && !highlightBlock && !foreignBlock;
        }

        // Identical only when the whole visible surface agrees.
        public static int LookMask(bool n, bool w, bool b, bool wet, bool s, bool sw, bool sb)
        {
            // Seven flags in bits 0 to 6, so the mask is 0 to 127. Two surfaces count as identical
            // only when their masks are equal.
            return (n ? 1 : 0) | (w ? 2 : 0) | (b ? 4 : 0) | (wet ? 8 : 0)
                 | (s ? 16 : 0) | (sw ? 32 : 0) | (sb ? 64 : 0);
        }

        // Cosmetic only.
        public static int HealthState(float pct)
        {
            // Exactly 0.75 gives 1 and exactly 0.25 gives 2.
            return pct > 0.75f ? 0 : (pct > 0.25f ? 1 : 2);
        }

        public static float HealthPct(float zdoHealth, float prefabHealth, int worldLevel, float levelMult)
        {
            float max = prefabHealth;
            // Each world level adds levelMult of the base. Prefab 1000, level 2, mult 0.5 gives
            // max 2000, and zdo 500 then reads 0.25.
            if (worldLevel > 0) max += worldLevel * levelMult * prefabHealth;
            // A non-positive max reads as full health instead of dividing by zero.
            if (max <= 0) return 1f;
            float p = zdoHealth / max;
            return p < 0 ? 0 : (p > 1 ? 1 : p);
        }

        // Screen-height switch distance for a LOD transition. Unity: height = size / (2 * tan(fov/2) * d)
        // and an object switches to lower detail once height drops below the transition value.
        // Solving for d gives size * bias / (2 * tan(fov/2) * transition).
        public static float SwitchDistance(float size, float transition, float fovDeg, float bias)
        {
            // A zero or negative transition never switches.
            if (transition <= 0f) return float.PositiveInfinity;
            // fov 60 and bias 1 with size 10 and transition 0.5 give 10 / (2 * 0.577 * 0.5), about
            // 17.3.
            return (size * bias) / (2f * (float)Math.Tan(fovDeg * Math.PI / 360.0) * transition);
        }

        // Signature of one blueprint's LOD setup, covering the count, the transitions, the fade
        // mode, the animation requirement and the world size. Never returns 0, because callers
        // use 0 as "nothing made yet".
        public static int LodSig(int count, float[] transitions, int fadeMode, bool animate, float worldSize)
        {
            // The arithmetic is allowed to wrap. Only equality matters, not magnitude.
            unchecked
            {
                int h = 17 + count * 31 + fadeMode * 7 + (animate ? 3 : 0)
                      + (int)Math.Round(worldSize * 100f) * 101;
                // Transitions are rounded to 1e-5 and world size to 0.01, so float noise below
                // that keeps the signature. A null array hashes the same as an empty one.
                if (transitions != null)
                    foreach (float t in transitions)
                        h = h * 397 ^ (int)Math.Round(t * 100000f);
                return h == 0 ? 1 : h;
            }
        }

        // Split a cell so no piece goes over the 16-bit index limit. Returns the number of
        // consecutive entries in each piece.
        public static List<int> Chunks(IList<int> verts, int max)
        {
            List<int> n = new List<int>();
            int run = 0, sum = 0;
            foreach (int v in verts)
            {
                // The run > 0 guard lets a single entry above max form its own piece instead of
                // looping. Example: [40000, 30000, 20000] with max 65000 gives [1, 2]. Empty input
                // gives an empty list.
                if (run > 0 && sum + v > max) { n.Add(run); run = 0; sum = 0; }
                run++; sum += v;
            }
            if (run > 0) n.Add(run);
            return n;
        }

        // A stand-in collider delivers a hit only where it forwards and the real object can take it.
        public static bool HitDelivered(bool colliderIsStandIn, bool standInForwards, bool realHasDestructible)
        {
            return colliderIsStandIn ? (standInForwards && realHasDestructible) : realHasDestructible;
        }

        // Whether a cell may be merged now.
        public static bool Ready(CellState s, float now, float settle, int renderers, int minRenderers, bool buildNear)
        {
            // A null state is never ready. settle is counted from the last change, and the hold is
            // checked separately.
            return s != null && !s.Merged && renderers >= minRenderers && !buildNear
                   && (now - s.LastChange) >= settle && now >= s.HoldUntil;
        }

        // Sets the cell's change stamp, leaves it unmerged and returns whether it was merged.
        // A change other than Added that arrives while the cell is merged is a break, and three
        // breaks inside five minutes extend the hold so a structure being replanned does not pay
        // a split and a remerge on every adjustment.
        public static bool OnChange(CellState s, float now, Change c)
        {
            bool wasMerged = s.Merged;
            s.LastChange = now;
            s.Merged = false;
            // Added does not count as a break, because growth should not delay merging. s must not
            // be null.
            if (wasMerged && c != Change.Added)
            {
                // A break more than 300 s after the window opened starts a new window. Example:
                // breaks at 1000, 1100 and 1200 set HoldUntil to 1500.
                if (now - s.SplitWindow > 300f) { s.SplitWindow = now; s.RecentSplits = 0; }
                if (++s.RecentSplits >= 3) { s.HoldUntil = now + 300f; s.RecentSplits = 0; s.SplitWindow = now; }
            }
            return wasMerged;
        }

        // The single hard gate. Every question that can say no answers here, so each exclusion
        // is one named field in one reason instead of a dozen early returns.
        public static bool ShouldSkip(SkipIn s)
        {
            // True means skip. A default SkipIn never skips, because Enabled is false.
            return s.Enabled && !s.IsServer && !s.Dedicated && s.SupportReady && s.PrefabOk
                   && s.HasOwner && !s.IsOwner && !s.Ashlands && !s.Snow && !s.BuildNear
                   && !s.HostileNear && !s.RaidNear && !s.WokenThisVisit;
        }

        public sealed class CellState
        {
            /// <summary>
            /// Negative infinity lets a fresh cell pass the settle check at once.
            /// </summary>
            public float LastChange = float.NegativeInfinity;   // when something last changed in the cell
            public bool Merged;
            public float HoldUntil;    // no merging before this
            public int RecentSplits;
            public float SplitWindow;
        }
        public enum Change { Added, Removed, Look, Highlight, Material, Moved, Gone, Reset, Woken }

        public struct SkipIn
        {
            public bool Enabled, IsServer, Dedicated;
            public bool HasOwner, IsOwner;
            public bool PrefabOk;
            public bool Ashlands, Snow;          // climate-driven looks
            public bool BuildNear, HostileNear, RaidNear;
            public bool WokenThisVisit;
            public bool SupportReady;
        }

        public enum Wake { None, Owner, Changed, BuildTool, Hostile, Raid, Hover, Hit, Rpc, Support, Leave, Destroyed, Off, Area, Desync }

        // The revision query answers "what changed here"; the proximity checks answer
        // "is anything about to act here".
        public static Wake CheckWake(bool ownerIsMe, bool noOwner, uint revAtSkip, uint revNow,
                                     float buildDist, float buildRange, float hostileDist, float hostileRange, bool raid)
        {
            // Checked in priority order, so ownership outranks everything and a raid is reported
            // only when nothing nearer applies.
            if (ownerIsMe || noOwner) return Wake.Owner;
            // The revision is compared for inequality only, so a counter that wraps still reads as
            // a change.
            if (revNow != revAtSkip) return Wake.Changed;
            if (buildDist <= buildRange) return Wake.BuildTool;
            if (hostileDist <= hostileRange) return Wake.Hostile;
            if (raid) return Wake.Raid;
            return Wake.None;
        }

        // Terrain has no support value. A stand-in without a piece takes the piece's value only
        // when it resolves.
        public static float SupportOf(bool isTerrain, bool hasPiece, bool isStandIn, bool resolvesStandIn, float pieceSupport)
        {
            // -1 means no support value.
            if (isTerrain) return -1;
            if (hasPiece) return pieceSupport;
            return (isStandIn && resolvesStandIn) ? pieceSupport : -1;
        }
    }
}
