/*
 * Holds the static state shared by the networking module: caches and scratch collections grouped
 * by name prefix (b, bb, cl, fe/lod/srv, i, own/fire/sm, fs, td/tc), plus reflection handles into
 * private members of the game's networking, terrain and crafting classes. Every handle is resolved
 * once, in a static field initializer. Most lookups go through Try, Ref or Del with a label. The
 * lookups that depend on the inner ZDOPeer or PeerZDOInfo types are never attempted and stay null
 * when that type wasn't found, so code using them has to tolerate null. The collections are static
 * and reused rather than allocated per call, so their contents persist between uses until cleared.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Ixrilio.Core;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Modules {

    public partial class NetModule : Core.Module {
        private static bool bFpsFirst = true;
        private static readonly Dictionary<long, BStat> bStats = new();
        private static readonly Dictionary<ZDOID, BRec> bRecs = new();
        private static readonly Dictionary<int, bool> bPrefab = new();
        private static readonly List<ZDO> bTmp = new();
        private static readonly HashSet<ZDO> bSeen = new();
        private static readonly List<ZDO> bWork = new();
        private static readonly List<BestPcRules.Cand> bCands = new();
        private static readonly List<(long, Vector3)> bPeers = new();
        private static readonly Queue<float> bMoveTimes = new();
        /// <summary>
        /// Delegate that reads the private m_forcedEvent field of a RandEventSystem. If the field
        /// isn't found, the delegate itself is null. The field is resolved once and captured by the
        /// lambda, so each call costs only a GetValue. A stored value that isn't a RandomEvent
        /// reads as null because of the as cast.
        /// </summary>
        private static readonly System.Func<RandEventSystem, RandomEvent> forcedEvent = Try(() => {
            var f = AccessTools.Field(typeof(RandEventSystem), "m_forcedEvent");
            return f == null ? null : (System.Func<RandEventSystem, RandomEvent>)(r => f.GetValue(r) as RandomEvent);
        }, "RandEventSystem.m_forcedEvent");

        /// <summary>
        /// bbPeers and bbByZPeer are two separate indexes onto BbPeer records, one keyed by a long
        /// and one by an object. Adding or removing a peer has to update both to keep them
        /// consistent.
        /// </summary>
        private static readonly Dictionary<long, BbPeer> bbPeers = new();
        private static readonly Dictionary<object, BbPeer> bbByZPeer = new();
        /// <summary>
        /// Value tuple per ZDO. Changing rev, dbKept or seen means writing the whole tuple back
        /// into the dictionary, because the indexer returns a copy.
        /// </summary>
        private static readonly Dictionary<ZDOID, (uint rev, float dbKept, float seen)> bbRev = new();
        private static readonly Dictionary<int, int> bbPrefab = new();
        private static readonly Dictionary<int, float> bbPrefabHp = new();
        /// <summary>
        /// Static stopwatch shared by every use. Like the other stopwatches here, it must be reset
        /// or restarted before timing a new interval, or it adds to the earlier reading.
        /// </summary>
        private static readonly Stopwatch bbSw = new();
        private static readonly Dictionary<long, List<ZDO>> bbCells = new();
        private static readonly HashSet<long> bbFull = new();
        private static readonly HashSet<long> bbOwners = new();
        /// <summary>
        /// Starts at -1, which is distinct from any zero-based mode, so the not-yet-set state can
        /// be detected.
        /// </summary>
        private static int bbHelloMode = -1;
        private static readonly HashSet<int> bbReported = new();
        private static readonly List<long> bbWakeQ = new();

        private static readonly Stopwatch clSw = new();
        private static readonly Dictionary<int, int> clByPrefab = new();
        private static readonly Dictionary<long, int> clByZone = new();
        private static readonly HashSet<long> clPieceCells = new();
        /// <summary>
        /// Stable hash of the ZDO key "spawntime", computed once. GetStableHashCode gives the same
        /// value on every run and machine, unlike string.GetHashCode, so it can match keys written
        /// by other peers.
        /// </summary>
        private static readonly int HashSpawn = "spawntime".GetStableHashCode();
        private static readonly int HashPlaced = "piece".GetStableHashCode();
        private static readonly List<(ZDOID Id, Vector3 Pos, int Prefab)> clItemCand = new();
        private static readonly Dictionary<CleanupRules.Cat, List<ZDOID>> clFound = new();
        /// <summary>
        /// Keeps a count and a single position per prefab hash, so only one sample location
        /// survives however many instances are counted.
        /// </summary>
        private static readonly Dictionary<int, (int Count, Vector3 Where)> clUnknown = new();
        /// <summary>
        /// Per-prefab memo of three flags, so a prefab only has to be classified once.
        /// </summary>
        private static readonly Dictionary<int, (bool item, bool on, bool con)> clKind = new();
        private static float clScanDone = -1f;
        private static readonly Dictionary<int, int> clDelByPrefab = new();
        private static readonly List<Vector3> clPlayers = new();

        /// <summary>
        /// Ref yields a typed field reference, which gives direct read and write access to the
        /// private m_heights list without going through FieldInfo on each access.
        /// </summary>
        private static readonly AccessTools.FieldRef<Heightmap, List<float>> hmHeights =
            Ref<Heightmap, List<float>>("m_heights");
        private static readonly AccessTools.FieldRef<Heightmap, Texture2D> hmPaint =
            Ref<Heightmap, Texture2D>("m_paintMask");
        private static int feAskVer = 2;
        private static int feGenPatched = -1;
        /// <summary>
        /// lodSeen, lodLast and lodDirty are keyed by Heightmap instances. A heightmap that has
        /// been destroyed stays a key until it is explicitly removed.
        /// </summary>
        private static readonly Dictionary<Heightmap, Vector3> lodSeen = new();
        private static readonly Dictionary<Heightmap, float> lodLast = new();
        private static readonly HashSet<Heightmap> lodDirty = new();
        private static readonly List<Vector2> feChanged = new();
        private static readonly Dictionary<long, ZDO> srvIdx = new();
        /// <summary>
        /// Per-ZDO cache holding the revision it was built from, heights as short[] and paint as
        /// byte[]. Comparing the stored rev against a ZDO's current one tells whether the entry is
        /// stale.
        /// </summary>
        private static readonly Dictionary<ZDOID, (uint rev, short[] hs, byte[] paint)> srvCache = new();
        private static readonly Dictionary<long, float> srvLastReq = new();
        /// <summary>
        /// Not readonly and starts empty, so the buffer can be replaced by a larger array when more
        /// room is needed.
        /// </summary>
        private static float[] fpBuf = new float[0];

        private static readonly string[] InterpMods = { "smoothnet", "netinterpolation", "networkinterpolation",
                                                        "smoothmovement", "valheimraft" };
        private static readonly Dictionary<Character, IState> iStates = new();
        private static readonly List<Applied> iApplied = new();
        /// <summary>
        /// Position and rotation pair per GameObject, stored together as one value tuple.
        /// </summary>
        private static readonly Dictionary<GameObject, (Vector3 p, Quaternion r)> iRender = new();
        private static readonly List<Character> iTmp = new();
        private static readonly List<(Character ch, IState st)> iWithParent = new();
        private static readonly AccessTools.FieldRef<Character, GameObject> fVisual = Try(() =>
            AccessTools.FieldRefAccess<Character, GameObject>("m_visual"), "Character.m_visual");
        private static readonly AccessTools.FieldRef<Character, ZNetView> fCharView = Try(() =>
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview"), "Character.m_nview");
        /// <summary>
        /// These are the names of methods and RPCs: "Step" and "SetTrigger" are plain method names,
        /// the rest are RPC names.
        /// </summary>
        private static readonly string[] fxNames = { "Step", "SetTrigger", "RPC_DamageText",
            "RPC_ResetCloth", "RPC_FreezeFrame", "RPC_CreateFragments", "RPC_Shake", "FlashShield" };
        /// <summary>
        /// Precomputed stable hash of "RPC_DamageText", the same string as the third fxNames entry.
        /// It lets hashed RPC ids be compared without rehashing the name.
        /// </summary>
        private static readonly int dmgTextHash = "RPC_DamageText".GetStableHashCode();

        private static readonly AccessTools.FieldRef<ZRoutedRpc, List<ZNetPeer>> rrPeers = Try(() =>
            AccessTools.FieldRefAccess<ZRoutedRpc, List<ZNetPeer>>("m_peers"), "ZRoutedRpc.m_peers");
        private static readonly AccessTools.FieldRef<ZRoutedRpc, bool> rrServer = Try(() =>
            AccessTools.FieldRefAccess<ZRoutedRpc, bool>("m_server"), "ZRoutedRpc.m_server");
        /// <summary>
        /// Field reference to the ZPackage held inside a ZRpc.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZRpc, ZPackage> rpcPkg = Try(() =>
            AccessTools.FieldRefAccess<ZRpc, ZPackage>("m_pkg"), "ZRpc.m_pkg");
        private static readonly System.Type zdoPeerT = Try(() =>
            AccessTools.Inner(typeof(ZDOMan), "ZDOPeer"), "ZDOMan.ZDOPeer");
        /// <summary>
        /// Static initializers in one file run in textual order. zdoPeerT must stay declared above
        /// these dependents: moved below them, it would still be null here and every dependent
        /// would silently become null.
        /// </summary>
        private static readonly FieldInfo fPeerPeer = zdoPeerT == null ? null : Try(() =>
            AccessTools.Field(zdoPeerT, "m_peer"), "ZDOPeer.m_peer");
        private static readonly FieldInfo fPeerZdos = zdoPeerT == null ? null : Try(() =>
            AccessTools.Field(zdoPeerT, "m_zdos"), "ZDOPeer.m_zdos");
        /// <summary>
        /// Two-level lookup: PeerZDOInfo is searched for as an inner type of ZDOPeer, so it is null
        /// whenever zdoPeerT is.
        /// </summary>
        private static readonly System.Type infoT = zdoPeerT == null ? null : Try(() =>
            AccessTools.Inner(zdoPeerT, "PeerZDOInfo"), "ZDOPeer.PeerZDOInfo");
        private static readonly FieldInfo fInfoData = infoT == null ? null : Try(() =>
            AccessTools.Field(infoT, "m_dataRevision"), "PeerZDOInfo.m_dataRevision");
        private static readonly FieldInfo fInfoOwner = infoT == null ? null : Try(() =>
            AccessTools.Field(infoT, "m_ownerRevision"), "PeerZDOInfo.m_ownerRevision");
        /// <summary>
        /// Handles to ZDOMan's private m_zdosSent field and the m_temp* collections. Only FieldInfo
        /// is kept, so each read goes through GetValue with a ZDOMan instance.
        /// </summary>
        private static readonly FieldInfo fZdosSent = Try(() =>
            AccessTools.Field(typeof(ZDOMan), "m_zdosSent"), "ZDOMan.m_zdosSent");
        private static readonly FieldInfo fToSync = Try(() =>
            AccessTools.Field(typeof(ZDOMan), "m_tempToSync"), "ZDOMan.m_tempToSync");
        private static readonly FieldInfo fSector = Try(() =>
            AccessTools.Field(typeof(ZDOMan), "m_tempSectorObjects"), "ZDOMan.m_tempSectorObjects");
        private static readonly FieldInfo fDistant = Try(() =>
            AccessTools.Field(typeof(ZDOMan), "m_tempToSyncDistant"), "ZDOMan.m_tempToSyncDistant");
        private static readonly FieldInfo fById = Try(() =>
            AccessTools.Field(typeof(ZDOMan), "m_objectsByID"), "ZDOMan.m_objectsByID");
        private static readonly FieldInfo fInstances = Try(() =>
            AccessTools.Field(typeof(ZNetScene), "m_instances"), "ZNetScene.m_instances");
        /// <summary>
        /// Per-connection statistics keyed by ZRpc instance.
        /// </summary>
        private static readonly Dictionary<ZRpc, PeerNet> peers = new();
        /// <summary>
        /// A double accumulates byte totals well past int's 2,147,483,647 limit and stays exact up
        /// to 2^53.
        /// </summary>
        private static readonly Dictionary<string, double> rpcBytes = new();
        private static readonly Dictionary<int, int> chattyPrefab = new();
        private static readonly Dictionary<ZDOID, int> chattyZdo = new();
        private static readonly Dictionary<int, string> names = new();
        /// <summary>
        /// Not readonly, so the totals can be replaced wholesale with a new Totals.
        /// </summary>
        private static Totals tot = new();
        private static readonly List<byte> roundClass = new();
        private static readonly Stopwatch sw = new();
        private static readonly Stopwatch swSync = new();
        /// <summary>
        /// Starts at -999. At a clock reading of 0, the difference from this value is already 999,
        /// which reads as long ago.
        /// </summary>
        private static float lastLoadingAt = -999f;
        private static readonly Dictionary<long, float> lastReq = new();

        private static readonly string[] OwnMods = { "networkperformancesystem", "vbnettweaks", "ghettonetwork",
                                                     "dedicatedsimulation", "dedicatedserversimulation", "serversidesimulation" };
        private static readonly Dictionary<int, bool> staticPrefab = new();
        private static readonly Dictionary<ZDOID, float> recentData = new();
        private static readonly Dictionary<ZDOID, OwnerHist> ownerHist = new();
        /// <summary>
        /// Names of game component types.
        /// </summary>
        private static readonly string[] Live = {
            "Ship", "Vagon", "Door", "Container", "CraftingStation", "StationExtension",
            "Fireplace", "Smelter", "CookingStation", "Fermenter", "Beehive", "Bed",
            "ItemStand", "ArmorStand", "Sign", "TeleportWorld", "PrivateArea", "Windmill", "SapCollector",
            "Turret", "Trap", "ShieldGenerator", "Incinerator", "MapTable", "Chair", "Ladder",
            "Talker", "Character", "BaseAI", "ZSyncTransform", "ZSyncAnimation",
            "Destructible", "Pickable", "PickableItem", "ItemDrop", "Plant", "SpawnArea", "CreatureSpawner",
            "Aoe", "EffectArea", "Floating", "Catapult", "Tameable", "Projectile",
            "Trader", "Leviathan", "LiquidVolume", "Interactable", "Switch", "OfferingBowl", "Vegvisir", "RuneStone",
        };
        /// <summary>
        /// Names of RPC methods.
        /// </summary>
        private static readonly string[] ownerRpcNames = {
            "RPC_Damage", "RPC_Remove", "RPC_Repair", "RPC_SetSnow", "RPC_ClearCachedSupport"
        };
        private static readonly AccessTools.FieldRef<ZRoutedRpc, long> rrId = Try(() =>
            AccessTools.FieldRefAccess<ZRoutedRpc, long>("m_id"), "ZRoutedRpc.m_id");
        /// <summary>
        /// Open-instance delegate to the private HandleRoutedRPC. The first argument is the
        /// ZRoutedRpc to run on and the second is the routed message, so one delegate serves every
        /// instance.
        /// </summary>
        private static readonly System.Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData> rrHandle = Try(() =>
            AccessTools.MethodDelegate<System.Action<ZRoutedRpc, ZRoutedRpc.RoutedRPCData>>(
                AccessTools.Method(typeof(ZRoutedRpc), "HandleRoutedRPC")), "ZRoutedRpc.HandleRoutedRPC");
        private static readonly Dictionary<long, OwnTrack> ownTrack = new();
        private static float ownSince = -1f;
        private static readonly Dictionary<int, long> ownWalkPrefab = new();
        /// <summary>
        /// Counter per caller string.
        /// </summary>
        private static readonly Dictionary<string, long> ownCallers = new();
        private static readonly HashSet<ZDOID> ownStickyIds = new();
        private static readonly HashSet<ZDOID> ownSlackIds = new();
        /// <summary>
        /// Starting balance of 50. Not readonly, so it is drawn down and refilled in place.
        /// </summary>
        private static float callerTokens = 50f;
        private static readonly Dictionary<int, NetRules.FireMem> fireMem = new();
        private static readonly HashSet<int> smeltSeen = new();
        private static readonly AccessTools.FieldRef<Fireplace, ZNetView> fireNv =
            Ref<Fireplace, ZNetView>("m_nview");
        /// <summary>
        /// Del binds the private UpdateState as a delegate taking the Fireplace as its argument.
        /// This avoids a reflective Invoke per call.
        /// </summary>
        private static readonly System.Action<Fireplace> fireState =
            Del<System.Action<Fireplace>>(typeof(Fireplace), "UpdateState");
        private static readonly AccessTools.FieldRef<Smelter, ZNetView> smNv =
            Ref<Smelter, ZNetView>("m_nview");
        /// <summary>
        /// Writable field references, so the private m_haveRoof and m_blockedSmoke flags can be set
        /// as well as read.
        /// </summary>
        private static readonly AccessTools.FieldRef<Smelter, bool> smRoof =
            Ref<Smelter, bool>("m_haveRoof");
        private static readonly AccessTools.FieldRef<Smelter, bool> smSmoke =
            Ref<Smelter, bool>("m_blockedSmoke");
        private static readonly System.Action<Smelter> smState =
            Del<System.Action<Smelter>>(typeof(Smelter), "UpdateState");
        private static readonly System.Action<Smelter> smUpdateRoof =
            Del<System.Action<Smelter>>(typeof(Smelter), "UpdateRoof");
        private static readonly System.Action<Smelter> smUpdateSmoke =
            Del<System.Action<Smelter>>(typeof(Smelter), "UpdateSmoke");
        /// <summary>
        /// Kept as a MethodInfo rather than a delegate, unlike the other Smelter methods here.
        /// </summary>
        private static readonly MethodInfo smUpdate = Try(() =>
            AccessTools.Method(typeof(Smelter), "UpdateSmelter"), "Smelter.UpdateSmelter");
        private static readonly System.Func<Smelter, float> smFuel = Del<System.Func<Smelter, float>>(typeof(Smelter), "GetFuel");
        private static readonly System.Func<Smelter, int> smQueue = Del<System.Func<Smelter, int>>(typeof(Smelter), "GetQueueSize");
        private static readonly System.Func<Smelter, float> smBake = Del<System.Func<Smelter, float>>(typeof(Smelter), "GetBakeTimer");
        private static readonly FieldInfo snowVar = Try(() =>
            AccessTools.Field(typeof(ZDOVars), "s_snow"), "ZDOVars.s_snow");
        /// <summary>
        /// Set is overloaded, so the explicit parameter types pick the (int, float) version. The
        /// same applies to GetFloat below.
        /// </summary>
        private static readonly MethodInfo zdoSetFloat = Try(() =>
            AccessTools.Method(typeof(ZDO), "Set", new[] { typeof(int), typeof(float) }), "ZDO.Set(int,float)");
        private static readonly MethodInfo zdoGetFloat = Try(() =>
            AccessTools.Method(typeof(ZDO), "GetFloat", new[] { typeof(int), typeof(float) }), "ZDO.GetFloat(int,float)");
        /// <summary>
        /// Per ZDO, a pair of float values held as a KeyValuePair.
        /// </summary>
        private static readonly Dictionary<ZDO, KeyValuePair<float, float>> snowPending = new();

        private static readonly string[] SendMods = { "betternetworking", "networkperformancesystem",
                                                      "vbnettweaks", "ghettonetwork", "valheimperformanceoverhaul",
                                                      "networktweaks", "serversidesimulation", "dedicatedserversimulation",
                                                      "dedicatedsimulation", "compressednetwork", "netcompression" };
        private static readonly FieldInfo fZmPeers = Try(() =>
            AccessTools.Field(typeof(ZDOMan), "m_peers"), "ZDOMan.m_peers");
        private static readonly MethodInfo mSendZdos = Try(() =>
            AccessTools.Method(typeof(ZDOMan), "SendZDOs"), "ZDOMan.SendZDOs");
        /// <summary>
        /// Open-instance delegate to the private RPC_ZDOData, taking the ZDOMan, the sending ZRpc
        /// and the package in that order.
        /// </summary>
        private static readonly System.Action<ZDOMan, ZRpc, ZPackage> zdoData = Try(() =>
            AccessTools.MethodDelegate<System.Action<ZDOMan, ZRpc, ZPackage>>(
                AccessTools.Method(typeof(ZDOMan), "RPC_ZDOData")), "ZDOMan.RPC_ZDOData");
        private static readonly Dictionary<ZRpc, int> zCaps = new();
        /// <summary>
        /// Keyed by object, so entries can be instances of the reflected peer type that can't be
        /// named at compile time. The same holds for bbByZPeer and scans.
        /// </summary>
        private static readonly Dictionary<object, float> lastSend = new();
        private static readonly List<int> dueIdx = new();
        private static readonly Stopwatch sendSw = new();

        /// <summary>
        /// Some entries are stems rather than whole words, such as "meshcombin" and "buildoptimi".
        /// Entries also recur across lists, e.g. "vbnettweaks" appears in OwnMods, SendMods and
        /// ScanMods.
        /// </summary>
        private static readonly string[] MergeMods = { "easybake", "piecebatch", "meshcombin", "staticbatch",
                                                       "valheimperformanceoptimization", "pieceupdatepatch", "buildoptimi" };

        private static readonly string[] ScanMods = { "valheimperformanceoverhaul", "valheimperformanceoptimi",
                                                      "vbnettweaks", "networkperformancesystem" };
        /// <summary>
        /// A reader is only built when PeerZDOInfo exists and is a struct. The code creates
        /// PeerInfoOf&lt;infoT&gt; and a real Dictionary&lt;ZDOID, infoT&gt; holding one default
        /// entry under ZDOID.None. It then calls Get on that entry, and keeps the reader only if
        /// Get returns true; otherwise peerInfo is null. This checks the reader works against the
        /// real type before any live data is read with it.
        /// </summary>
        private static readonly IPeerInfo peerInfo = Try<IPeerInfo>(() => {
            if (infoT == null || infoT.IsValueType == false)
                return null;
            var r = (IPeerInfo)System.Activator.CreateInstance(typeof(PeerInfoOf<>).MakeGenericType(infoT));
            var dict = (System.Collections.IDictionary)System.Activator.CreateInstance(
                typeof(Dictionary<,>).MakeGenericType(typeof(ZDOID), infoT));
            dict[ZDOID.None] = System.Activator.CreateInstance(infoT);
            return r.Get(dict, ZDOID.None, out _, out _) ? r : null;
        }, "ZDOPeer.PeerZDOInfo reader");
        /// <summary>
        /// Like the other ZDOPeer members, this is only looked up when zdoPeerT was found.
        /// </summary>
        private static readonly FieldInfo fForceSend = zdoPeerT == null ? null : Try(() =>
            AccessTools.Field(zdoPeerT, "m_forceSend"), "ZDOPeer.m_forceSend");
        private static readonly FieldInfo fZdoPeers = Try(() =>
            AccessTools.Field(typeof(ZDOMan), "m_peers"), "ZDOMan.m_peers");
        private static readonly MethodInfo mSort = Try(() =>
            AccessTools.Method(typeof(ZDOMan), "ServerSortSendZDOS"), "ZDOMan.ServerSortSendZDOS");
        private static readonly MethodInfo mForce = Try(() =>
            AccessTools.Method(typeof(ZDOMan), "AddForceSendZdos"), "ZDOMan.AddForceSendZdos");
        private static readonly FieldInfo fPortals = Try(() =>
            AccessTools.Field(typeof(ZDOMan), "m_portalObjects"), "ZDOMan.m_portalObjects");
        /// <summary>
        /// Properties compile to get_ methods, so the OutsideZones getter is bound by the name
        /// get_OutsideZones as an open delegate over ZDO.
        /// </summary>
        private static readonly System.Func<ZDO, bool> outsideZones = Try(() =>
            AccessTools.MethodDelegate<System.Func<ZDO, bool>>(
                AccessTools.Method(typeof(ZDO), "get_OutsideZones")), "ZDO.OutsideZones");
        /// <summary>
        /// Fixed-length argument arrays of 3 and 2, shared and reused. Values from a previous call
        /// stay in them until overwritten.
        /// </summary>
        private static readonly object[] s_sortArgs = new object[3];
        private static readonly object[] s_forceArgs = new object[2];
        private static readonly List<ZDO> s_vNear = new();
        private static readonly Dictionary<object, PeerScan> scans = new();

        /// <summary>
        /// fsNear, fsDistant and fsMissed are ordered scratch lists. fsNeeded is a set, so
        /// membership checks and duplicate rejection are constant time.
        /// </summary>
        private static readonly List<ZDO> fsNear = new();
        private static readonly List<ZDO> fsDistant = new();
        private static readonly List<ZDO> fsMissed = new();
        private static readonly HashSet<ZDO> fsNeeded = new();

        private static readonly AccessTools.FieldRef<TerrainComp, ZNetView> tcNv =
            Ref<TerrainComp, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<TerrainComp, int> tcOps =
            Ref<TerrainComp, int>("m_operations");
        private static readonly AccessTools.FieldRef<TerrainComp, Heightmap> tcHmap =
            Ref<TerrainComp, Heightmap>("m_hmap");
        private static readonly System.Action<TerrainComp, bool> tcSave =
            Del<System.Action<TerrainComp, bool>>(typeof(TerrainComp), "Save");
        /// <summary>
        /// Delegate to the private InternalDoOperation taking the TerrainComp, two Vector3 values
        /// and the operation settings.
        /// </summary>
        private static readonly System.Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings> tcOp =
            Del<System.Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings>>(typeof(TerrainComp), "InternalDoOperation");
        /// <summary>
        /// Per-TerrainComp maps. Entries stay until removed, even after the component is destroyed.
        /// </summary>
        private static readonly Dictionary<TerrainComp, Pend> tdPend = new();
        private static readonly Dictionary<TerrainComp, List<TOp>> tdPrev = new();
        private static readonly Dictionary<TerrainComp, int> tdFull = new();
        private static readonly Dictionary<TerrainComp, float> tdAdopted = new();
        private static readonly HashSet<TerrainComp> tdReapply = new();
        private static readonly HashSet<long> hfPeers = new();
        /// <summary>
        /// Per ZDO, a previous owner id with an until time, stored together.
        /// </summary>
        private static readonly Dictionary<ZDOID, (long prev, float until)> tcPrevOwner = new();
        private static readonly Dictionary<int, bool> tcPrefab = new();
        /// <summary>
        /// Per-id token count paired with a time t.
        /// </summary>
        private static readonly Dictionary<long, (float tokens, float t)> tdBucket = new();
        /// <summary>
        /// Stable hashes of the two "voxelterrain_" keys, computed once like the other key hashes.
        /// </summary>
        private static readonly int VoxField = "voxelterrain_field".GetStableHashCode();
        private static readonly int VoxChunk = "voxelterrain_chunk".GetStableHashCode();
    }
}
