using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Ixrilio.Core;

namespace Ixrilio.Modules
{
    public partial class NetModule
    {
        // settled builds: skipped pieces drawn as stand-ins, merged meshes per
        // cell, stand-in -> piece support lookup
        internal static partial class SettledBuilds
        {
            private static void SkipClearAll()
            {
                // The count is taken before clearing so the log reports how many records were
                // handed back.
                int n = skipped.Count;
                // The loop walks a copy of the values, so it stays valid even if Forget edits
                // skipped.
                foreach (var r in new List<SkipRec>(skipped.Values)) Forget(r);
                skipped.Clear(); wakeQ.Clear(); hostiles.Clear();
                if (n > 0) Plugin.Log.LogInfo($"[Net] settled builds: {n} skipped piece(s) handed back to the game (created in its normal pass)");
            }

            // stand-in -> real piece
            internal static WearNTear WakeFor(HFStandIn s, SettledRules.Wake why)
            {
                return (UnityEngine.Object)s == (UnityEngine.Object)null ? null : Wake(s.Rec, why);
            }

            // the piece a component belongs to; a local stand-in is woken into its real piece
            public static WearNTear SupportLookup(Component c)
            {
                WearNTear w = c.GetComponentInParent<WearNTear>();
                if (w != (UnityEngine.Object)null || (skippedAny == 0 && remote.Count == 0)) return w;
                HFStandIn s = c.GetComponentInParent<HFStandIn>();
                if ((UnityEngine.Object)s == (UnityEngine.Object)null) return null;
                if (s.Rec != null && s.Rec.Remote)
                {
                    // a remote stand-in: ask for a wake, no local piece to hand back
                    RemoteSupport++;
                    RemoteWakeRec(s.Rec, SettledRules.Wake.Support);
                    return null;
                }
                WearNTear target = Wake(s.Rec, SettledRules.Wake.Support);
                // SupportResolved counts only the lookups where Wake produced a real piece.
                if ((UnityEngine.Object)target != (UnityEngine.Object)null) SupportResolved++;
                return target;
            }

            private static int skippedAny => (skipped.Count > 0 || lastWakeFrame == Time.frameCount) ? 1 : 0;

            // ---- skip maintenance + wake triggers ----

            private static void SkipTick(float now)
            {
                int spent = 0; // per-frame wake budget
                while (wakeQ.Count > 0 && spent < 40)
                {
                    SkipRec rec = wakeQ.Dequeue();
                    rec.Queued = false;
                    // Records already woken or forgotten are dropped without using the budget of
                    // 40.
                    if (rec.Done) continue;
                    Wake(rec, rec.Why);
                    spent++;
                }
                // Distance and state checks run at most every 0.25 s, and only while pieces are
                // skipped.
                if (now < nextSkip || skipped.Count == 0) return;
                nextSkip = now + 0.25f;
                Hostiles();
                foreach (SkipRec rec in new List<SkipRec>(skipped.Values))
                {
                    ZDO z = rec.Z;
                    // A missing ZDO, or one whose id no longer matches, means the slot now holds
                    // another object, so the record is forgotten.
                    if (z == null || z.m_uid != rec.Id) { Forget(rec); continue; }
                    // Within SetWakeNear of the player, a piece wakes at once as Hover.
                    if (PlayerDist(rec.Pos) <= SetWakeNear.Value) { Wake(rec, SettledRules.Wake.Hover); continue; }
                    SettledRules.Wake hit = SettledRules.CheckWake(
                        z.IsOwner(), !z.HasOwner(), rec.Rev, z.DataRevision,
                        BuildDist(rec.Pos), SetWakeBuild.Value,
                        HostileDist(rec.Pos), SetWakeHostile.Value, RaidAt(rec.Pos));
                    // Owner and Changed wake at once. Other triggers are queued once; the Queued
                    // flag stops duplicates, and the queue drains at up to 40 a frame.
                    if (hit == SettledRules.Wake.Owner || hit == SettledRules.Wake.Changed) Wake(rec, hit);
                    else if (hit != SettledRules.Wake.None && !rec.Queued)
                    {
                        rec.Queued = true; rec.Why = hit; wakeQ.Enqueue(rec); // budgeted: one bad frame cannot stall
                    }
                }
                // every 2 s: drop visit marks of pieces that are gone
                if (now >= nextVisit)
                {
                    nextVisit = now + 2f;
                    ZDOMan zm = ZDOMan.instance;
                    if (zm == null) return;
                    // A visit mark is dropped when its ZDO cannot be found or is no longer
                    // created.
                    wokenVisit.RemoveWhere(id => { ZDO z = zm.GetZDO(id); return z == null || !z.Created; }); // dead pieces
                }
            }

            // ---- game hooks ------------------------------------------

            // skipped pieces whose ZDO is gone or lacks this frame's removal
            // earmark are handed back to the game
            internal static void AfterRemove()
            {
                if (skipped.Count == 0) return;
                // The earmark is a byte, so the frame is compared modulo 256. For example, frame
                // 1000 gives 232.
                byte frame = (byte)(Time.frameCount & 255);
                List<SkipRec> stuck = null;
                foreach (SkipRec rec in skipped.Values)
                {
                    // Records whose ZDO is missing, reused or not earmarked for this frame are
                    // collected first and forgotten after the loop, so skipped is not changed
                    // while it is enumerated.
                    if (rec.Z == null || rec.Z.m_uid != rec.Id || rec.Z.TempRemoveEarmark != frame)
                    {
                        (stuck ?? (stuck = new List<SkipRec>())).Add(rec);
                    }
                }
                if (stuck == null) return;
                foreach (SkipRec rec in stuck)
                {
                    Forget(rec);
                    wakes[(int)SettledRules.Wake.Desync]++;
                }
            }

            internal static void ZdoDestroyed(ZDO z)
            {
                SkipRec rec;
                // Only destroyed ZDOs that belong to a skipped piece are acted on.
                if (z == null || skipped.Count == 0 || !skipped.TryGetValue(z.m_uid, out rec)) return;
                Forget(rec);
                wakes[(int)SettledRules.Wake.Destroyed]++;
            }

            internal static void Rpc(ZDOID target)
            {
                SkipRec rec;
                // A target of none, or one that is not skipped, is ignored.
                if (skipped.Count == 0 || target.IsNone() || !skipped.TryGetValue(target, out rec)) return;
                Wake(rec, SettledRules.Wake.Rpc);
            }

            // ---- an area edit wakes skipped pieces in the zones around it ----

            internal static void AreaNotReady(Vector3 point)
            {
                if (skipped.Count == 0) return;
                Vector2s cz = ZoneSystem.GetZone(point);
                foreach (SkipRec rec in new List<SkipRec>(skipped.Values))
                {
                    Vector2s z = ZoneSystem.GetZone(rec.Pos);
                    // Pieces in the 3×3 block of zones around the edit are woken. For an edit in
                    // zone (5,7), that covers x 4 to 6 and y 6 to 8.
                    if (Math.Abs(z.x - cz.x) <= 1 && Math.Abs(z.y - cz.y) <= 1) Wake(rec, SettledRules.Wake.Area);
                }
            }

            private static readonly Dictionary<ZDOID, SkipRec> remote = new Dictionary<ZDOID, SkipRec>();
            private static readonly Dictionary<long, HashSet<SkipRec>> remoteCells = new Dictionary<long, HashSet<SkipRec>>();
            private static readonly Dictionary<long, float> wakeAsked = new Dictionary<long, float>();
            /// <summary>
            /// Sized to the number of Wake values and indexed by (int)Wake, like wakes below.
            /// </summary>
            private static readonly int[] remoteWakes = new int[Enum.GetValues(typeof(SettledRules.Wake)).Length];
            private static readonly AccessTools.FieldRef<LocationProxy, GameObject> lpInst = Ref<LocationProxy, GameObject>("m_instance");
            private static readonly Func<ZNetScene, ZDO, GameObject> createObj = Del<Func<ZNetScene, ZDO, GameObject>>(typeof(ZNetScene), "CreateObject");
            private static readonly Type pcType = Try(() => AccessTools.Inner(typeof(MaterialMan), "PropertyContainer"), "MaterialMan.PropertyContainer");
            /// <summary>
            /// pcRenderers and pcProps stay null when the PropertyContainer type itself was not
            /// found.
            /// </summary>
            private static readonly FieldInfo pcRenderers = pcType == null ? null : Try(() => AccessTools.Field(pcType, "m_assignedRenderers"), "PropertyContainer.m_assignedRenderers");
            private static readonly FieldInfo pcProps = pcType == null ? null : Try(() => AccessTools.Field(pcType, "m_shaderProperties"), "PropertyContainer.m_shaderProperties");
            private static readonly FieldInfo mmBlocks = Try(() => AccessTools.Field(typeof(MaterialMan), "m_blocks"), "MaterialMan.m_blocks");
            internal static int supportPatched = -1;
            /// <summary>
            /// Shader property ids are resolved once and reused.
            /// </summary>
            private static readonly int idColor = Shader.PropertyToID("_Color");
            private static readonly int idEmission = Shader.PropertyToID("_EmissionColor");
            private static readonly int idSnow = Shader.PropertyToID("_SnowLevel");
            private static readonly int idAsh = Shader.PropertyToID("_TakingAshlandsDamage");
            private static readonly Dictionary<long, Cell> cells = new Dictionary<long, Cell>();
            private static readonly Dictionary<WearNTear, long> pieceCell = new Dictionary<WearNTear, long>();
            private static readonly Dictionary<WearNTear, int> mergedLook = new Dictionary<WearNTear, int>();
            private static readonly Dictionary<Renderer, Cell> mergedR = new Dictionary<Renderer, Cell>();
            private static readonly Dictionary<int, bool> prefabOk = new Dictionary<int, bool>();
            private static readonly Dictionary<string, int> rejected = new Dictionary<string, int>();
            private static readonly Queue<Cell> ready = new Queue<Cell>();
            private static readonly System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            internal static readonly int BosParentHash = "ShipBuild_ParentUUID".GetStableHashCode();
            /// <summary>
            /// Shared buffers are reused between calls instead of being allocated each time.
            /// </summary>
            private static readonly List<Component> compBuf = new List<Component>();
            private static readonly List<(string, bool)> typeBuf = new List<(string, bool)>();
            private static readonly List<MeshRenderer> mrBuf = new List<MeshRenderer>();
            private static readonly List<Job> jobs = new List<Job>();

            /// <summary>
            /// Snapshot of one source renderer: its mesh, materials, matrix, render settings, LOD
            /// data and snow/ash values.
            /// </summary>
            internal sealed class Src { public Renderer R; public Mesh Mesh; public Material[] Mats; public Matrix4x4 M; public bool Off; public ShadowCastingMode Shadow; public bool Recv; public int Layer; public LightProbeUsage LP; public ReflectionProbeUsage RP; public uint RLayer; public MotionVectorGenerationMode MV; public int LodSig; public int Levels; public Vector3 LodRef; public float LodSize; public float[] LodT; public float[] LodW; public LODFadeMode Fade; public bool Anim; public float Snow; public float Ash; public bool HasSnow; public bool HasAsh; }

            /// <summary>
            /// One merge cell. It tracks its pieces, locations, merged meshes, live sources,
            /// skipped records and any merge job in progress.
            /// </summary>
            internal sealed class Cell { public long Key; public GameObject Root; public readonly HashSet<WearNTear> Pieces = new HashSet<WearNTear>(); public readonly HashSet<LocationProxy> Locs = new HashSet<LocationProxy>(); public SettledRules.CellState St = new SettledRules.CellState(); public readonly List<Mesh> Meshes = new List<Mesh>(); public readonly List<Src> Live = new List<Src>(); public readonly HashSet<SkipRec> Skips = new HashSet<SkipRec>(); public bool SkipDirty; public bool LiveMerged; public Job Job; }

            internal sealed class Group { public Material Mat; public Src Proto; public readonly List<CombineInstance> Parts = new List<CombineInstance>(); public readonly List<Mesh> Out = new List<Mesh>(); }

            internal sealed class Job { public Cell C; public List<Src> Live, All; public GameObject Root; public List<Group> Groups; public List<int> Chunks; public int Ci; public int At; public int Gi = -1; public bool Combined; public readonly List<Mesh> Made = new List<Mesh>(); }

            private static readonly List<CombineInstance> chunk = new List<CombineInstance>();
            private static readonly List<Cell> mergedList = new List<Cell>();
            private static readonly HashSet<Cell> queued = new HashSet<Cell>();
            private static readonly Dictionary<ZDOID, SkipRec> skipped = new Dictionary<ZDOID, SkipRec>();
            private static readonly Dictionary<int, PrefabInfo> skipPrefab = new Dictionary<int, PrefabInfo>();
            private static readonly HashSet<ZDOID> wokenVisit = new HashSet<ZDOID>();
            private static readonly HashSet<long> settledCells = new HashSet<long>();
            private static readonly Queue<SkipRec> wakeQ = new Queue<SkipRec>();
            private static readonly int[] wakes = new int[Enum.GetValues(typeof(SettledRules.Wake)).Length];
            private sealed class PrefabInfo { public bool Ok; public string Why; public WearNTear W; public List<Src>[] Vis = new List<Src>[3]; public List<(Collider, Matrix4x4, int)> Cols; public float Health; }
            /// <summary>
            /// Record for one skipped piece. Queued prevents double enqueueing, and Done marks
            /// records the queue should drop.
            /// </summary>
            internal sealed class SkipRec { public ZDO Z; public ZDOID Id; public int Prefab; public Vector3 Pos; public Quaternion Rot; public uint Rev; public int State; public GameObject StandIn; public Cell C; public bool Queued; public SettledRules.Wake Why; public WearNTear Woken; public bool Done; public bool Remote; public float ReleaseAt; }
            private static readonly List<Vector3> hostiles = new List<Vector3>();
            /// <summary>
            /// Starts at -1, which never equals a frame count, so skippedAny depends only on
            /// skipped until the first wake.
            /// </summary>
            private static int lastWakeFrame = -1;
        }
    }
}
