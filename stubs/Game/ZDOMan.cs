// Stand-in for the game's ZDOMan (game): creates, finds and destroys ZDOs, keeps them by sector and syncs them to peers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDOMan
{
    private class ZDOPeer
    {
        public struct PeerZDOInfo
        {
            public uint m_dataRevision;
            public ushort m_ownerRevision;
            public float m_syncTime;

            public PeerZDOInfo(uint dataRevision, ushort ownerRevision, float syncTime)
            {
                m_dataRevision = dataRevision;
                m_ownerRevision = ownerRevision;
                m_syncTime = syncTime;
            }
        }

        public ZNetPeer m_peer;
        public Dictionary<ZDOID, PeerZDOInfo> m_zdos = new Dictionary<ZDOID, PeerZDOInfo>();
        public HashSet<ZDOID> m_forceSend = new HashSet<ZDOID>();
        public HashSet<ZDOID> m_invalidSector = new HashSet<ZDOID>();

        public bool ShouldSend(ZDO zdo)
            => !m_zdos.TryGetValue(zdo.m_uid, out PeerZDOInfo info)
               || zdo.OwnerRevision > info.m_ownerRevision || zdo.DataRevision > info.m_dataRevision;
    }

    public static ZDOMan instance;
    private static long s_sessionID;

    public Action<ZDO> m_onZDODestroyed;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2s, List<ZDO>> m_objectsBySector = new Dictionary<Vector2s, List<ZDO>>();
    private readonly Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();
    private readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();
    private readonly List<ZDO> m_tempToSync = new List<ZDO>();
    private readonly List<ZDO> m_tempToSyncDistant = new List<ZDO>();
    private readonly List<ZDO> m_tempSectorObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempNearObjects = new List<ZDO>();
    private readonly List<ZDOID> m_destroySendList = new List<ZDOID>();
    private int m_zdosSent;
    private int m_zdosRecv;
    private uint m_nextUid = 1u;
    private float m_sendTimer;
    private float m_releaseZDOTimer;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    internal void ShutDown()
    {
        foreach (ZDO zdo in new List<ZDO>(m_objectsByID.Values)) ZDOExtraData.Release(zdo.m_uid);
        m_objectsByID.Clear();
        m_objectsBySector.Clear();
        m_portalObjects.Clear();
        m_peers.Clear();
        if (instance == this) instance = null;
    }

    // --- creating, finding, destroying -------------------------------------------------------

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id;
        do { id = new ZDOID(s_sessionID, m_nextUid++); } while (m_objectsByID.ContainsKey(id));
        ZDO zdo = CreateNewZDO(id, position, prefabHash);
        zdo.SetOwnerInternal(s_sessionID);
        return zdo;
    }

    private ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash)
    {
        var zdo = new ZDO();
        zdo.Init(uid, position);
        if (prefabHash != 0) zdo.SetPrefab(prefabHash);
        m_objectsByID[uid] = zdo;
        AddToSector(zdo, zdo.GetSector());
        AddIfPortal(zdo, prefabHash);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        m_destroySendList.Add(zdo.m_uid);
        HandleDestroyedZDO(zdo.m_uid);
    }

    private void HandleDestroyedZDO(ZDOID uid)
    {
        ZDO zdo = GetZDO(uid);
        if (zdo == null) return;
        m_onZDODestroyed?.Invoke(zdo);
        RemoveFromSector(zdo, zdo.GetSector());
        foreach (List<ZDO> list in m_portalObjects.Values) list.Remove(zdo);
        m_objectsByID.Remove(uid);
        foreach (ZDOPeer peer in m_peers) peer.m_zdos.Remove(uid);
        ZDOExtraData.Release(uid);
    }

    /// <summary>
    /// Here index counts ZDOs in a fresh copy of the whole ID map, at most 400 per call, while the
    /// game steps through sectors and then through objects outside them.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        var all = new List<ZDO>(m_objectsByID.Values);
        int end = Math.Min(index + 400, all.Count);
        for (; index < end; index++)
            if (all[index].GetPrefab() == hash) zdos.Add(all[index]);
        return index >= all.Count;
    }

    // --- sectors -------------------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddToSector(ZDO zdo, Vector2s sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out List<ZDO> list))
            m_objectsBySector[sector] = list = new List<ZDO>();
        list.Add(zdo);
    }

    private void RemoveFromSector(ZDO zdo, Vector2s sector)
    {
        if (m_objectsBySector.TryGetValue(sector, out List<ZDO> list)) list.Remove(zdo);
    }

    internal void SectorChanged(ZDO zdo, Vector2s oldSector)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid)) return;
        RemoveFromSector(zdo, oldSector);
        AddToSector(zdo, zdo.GetSector());
        ZDOSectorInvalidated(zdo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ZDOSectorInvalidated(ZDO zdo)
    {
        foreach (ZDOPeer peer in m_peers) peer.m_invalidSector.Add(zdo.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddIfPortal(ZDO zdo, int prefabHash)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
        bool portal = prefab != null ? prefab.GetComponent<TeleportWorld>() != null
            : ZDOExtraData.GetConnectionType(zdo.m_uid) == ZDOExtraData.ConnectionType.Portal;
        if (!portal) return;
        var key = ZoneSystem.GetSectorIndex(zdo.GetPosition());
        if (!m_portalObjects.TryGetValue(key, out List<ZDO> list)) m_portalObjects[key] = list = new List<ZDO>();
        if (!list.Contains(zdo)) list.Add(zdo);
    }

    public void FindSectorObjects(Vector2s sector, SimulationDistance simulationDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int near = simulationDistance.NearSimulationDistance;
        int total = Math.Max(near, simulationDistance.TotalSimulationDistance);
        FindObjects(sector, near, sectorObjects, null);
        if (distantSectorObjects == null) return;
        for (int r = near + 1; r <= total; r++)
            for (int y = sector.y - r; y <= sector.y + r; y++)
                for (int x = sector.x - r; x <= sector.x + r; x++)
                    if (Math.Abs(x - sector.x) == r || Math.Abs(y - sector.y) == r)
                        FindObjects(new Vector2s(x, y), 0, null, distantSectorObjects);
    }

    private void FindObjects(Vector2s sector, int area, List<ZDO> all, List<ZDO> distantOnly)
    {
        for (int y = sector.y - area; y <= sector.y + area; y++)
            for (int x = sector.x - area; x <= sector.x + area; x++)
            {
                if (!m_objectsBySector.TryGetValue(new Vector2s(x, y), out List<ZDO> list)) continue;
                if (all != null) all.AddRange(list);
                if (distantOnly != null)
                    foreach (ZDO zdo in list)
                        if (zdo.Distant) distantOnly.Add(zdo);
            }
    }

    // --- ownership release -------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReleaseZDOS(float dt)
    {
        m_releaseZDOTimer += dt;
        if (m_releaseZDOTimer < 2f) return;
        m_releaseZDOTimer = 0f;
        ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), s_sessionID);
        foreach (ZDOPeer peer in m_peers)
            ReleaseNearbyZDOS(peer.m_peer.GetRefPos(), peer.m_peer.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        Vector2s zone = ZoneSystem.GetZone(refPosition);
        m_tempNearObjects.Clear();
        FindObjects(zone, ZNetScene.ActiveArea + 1, m_tempNearObjects, null);
        foreach (ZDO zdo in m_tempNearObjects)
        {
            if (!zdo.Persistent) continue;
            bool inArea = ZNetScene.InActiveArea(zdo.GetSector(), zone);
            if (zdo.GetOwner() == uid)
            {
                if (!inArea) zdo.SetOwner(0L);
            }
            else if (inArea && (!zdo.HasOwner() || !IsInPeerActiveArea(zdo.GetSector(), zdo.GetOwner())))
            {
                zdo.SetOwner(uid);
            }
        }
    }

    private bool IsInPeerActiveArea(Vector2s sector, long uid)
    {
        if (uid == s_sessionID) return ZNetScene.InActiveArea(sector, ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()));
        ZNetPeer peer = ZNet.instance.GetPeer(uid);
        return peer != null && ZNetScene.InActiveArea(sector, ZoneSystem.GetZone(peer.GetRefPos()));
    }

    // --- peers and sending -------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPeer(ZNetPeer netPeer)
    {
        var peer = new ZDOPeer { m_peer = netPeer };
        m_peers.Add(peer);
        netPeer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
        netPeer.m_rpc.Register<ZDOID>("DestroyZDO", RPC_DestroyZDO);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePeer(ZNetPeer netPeer)
    {
        ZDOPeer peer = FindPeer(netPeer.m_rpc);
        if (peer != null) m_peers.Remove(peer);
        if (ZNet.instance != null && ZNet.instance.IsServer())
            foreach (ZDO zdo in m_objectsByID.Values)
                if (zdo.GetOwner() == netPeer.m_uid) zdo.SetOwner(0L);
    }

    private ZDOPeer GetPeer(long netUID)
    {
        foreach (ZDOPeer peer in m_peers)
            if (peer.m_peer.m_uid == netUID) return peer;
        return null;
    }

    private ZDOPeer FindPeer(ZRpc rpc)
    {
        foreach (ZDOPeer peer in m_peers)
            if (peer.m_peer.m_rpc == rpc) return peer;
        return null;
    }

    internal void Update(float dt)
    {
        if (ZNet.instance == null) return;
        ReleaseZDOS(dt);
        SendZDOToPeers2(dt);
        SendDestroyed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SendZDOToPeers2(float dt)
    {
        m_sendTimer += dt;
        if (m_sendTimer < 0.05f) return;
        m_sendTimer = 0f;
        // Once 0.05 s have passed, every peer is served in the same update here, while the game
        // serves one peer per update, in turn, after that wait.
        foreach (ZDOPeer peer in new List<ZDOPeer>(m_peers)) SendZDOs(peer, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SendZDOs(ZDOPeer peer, bool flush)
    {
        int queue = peer.m_peer.m_socket != null ? peer.m_peer.m_socket.GetSendQueueSize() : 0;
        if (!flush && queue > 10240) return false;
        m_tempToSync.Clear();
        CreateSyncList(peer, m_tempToSync);
        if (m_tempToSync.Count == 0 && peer.m_invalidSector.Count == 0) return false;
        var pkg = new ZPackage();
        pkg.Write(peer.m_invalidSector.Count);
        foreach (ZDOID id in peer.m_invalidSector) pkg.Write(id);
        peer.m_invalidSector.Clear();
        float now = Time.time;
        foreach (ZDO zdo in m_tempToSync)
        {
            var state = new ZPackage();
            zdo.WriteState(state);
            pkg.Write(zdo.m_uid);
            pkg.Write(state);
            peer.m_zdos[zdo.m_uid] = new ZDOPeer.PeerZDOInfo(zdo.DataRevision, zdo.OwnerRevision, now);
            m_zdosSent++;
        }
        pkg.Write(ZDOID.None);
        peer.m_peer.m_rpc.Invoke("ZDOData", new object[] { pkg });
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateSyncList(ZDOPeer peer, List<ZDO> toSync)
    {
        if (ZNet.instance.IsServer())
        {
            Vector3 refPos = peer.m_peer.GetRefPos();
            Vector2s zone = ZoneSystem.GetZone(refPos);
            m_tempSectorObjects.Clear();
            m_tempToSyncDistant.Clear();
            FindSectorObjects(zone, peer.m_peer.m_simulationDistance, m_tempSectorObjects, m_tempToSyncDistant);
            foreach (ZDO zdo in m_tempSectorObjects)
                if (peer.ShouldSend(zdo)) toSync.Add(zdo);
            ServerSortSendZDOS(toSync, refPos, peer);
            if (toSync.Count < 10)
                foreach (ZDO zdo in m_tempToSyncDistant)
                    if (peer.ShouldSend(zdo) && !toSync.Contains(zdo)) toSync.Add(zdo);
        }
        else
        {
            // A client scans every ZDO it owns on each send round here, where the game walks its
            // queue of locally changed ZDOs.
            foreach (ZDO zdo in m_objectsByID.Values)
                if (zdo.IsOwner() && peer.ShouldSend(zdo)) toSync.Add(zdo);
        }
        AddForceSendZdos(peer, toSync);
    }

    private void ServerSortSendZDOS(List<ZDO> objects, Vector3 refPos, ZDOPeer peer)
    {
        foreach (ZDO zdo in objects)
            zdo.m_tempSortValue = (zdo.GetPosition() - refPos).sqrMagnitude;
        objects.Sort((x, y) => x.Type != y.Type ? ((int)y.Type).CompareTo((int)x.Type) : Utils.CompareFloats(x.m_tempSortValue, y.m_tempSortValue));
    }

    private void AddForceSendZdos(ZDOPeer peer, List<ZDO> syncList)
    {
        if (peer.m_forceSend.Count == 0) return;
        var forced = new List<ZDO>();
        foreach (ZDOID id in peer.m_forceSend)
        {
            ZDO zdo = GetZDO(id);
            if (zdo != null && peer.ShouldSend(zdo) && !syncList.Contains(zdo)) forced.Add(zdo);
        }
        syncList.InsertRange(0, forced);
        peer.m_forceSend.Clear();
    }

    private void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZDOPeer peer = FindPeer(rpc);
        float now = Time.time;
        // The ids of ZDOs whose sector changed are read and discarded here, unlike the game, which
        // invalidates the sector of each listed ZDO it holds.
        for (int n = pkg.ReadInt(); n > 0; n--) pkg.ReadZDOID();
        while (true)
        {
            ZDOID id = pkg.ReadZDOID();
            if (id.IsNone()) break;
            ZPackage state = pkg.ReadPackage();
            m_zdosRecv++;
            ZDO zdo = GetZDO(id);
            bool created = zdo == null;
            if (created) zdo = CreateNewZDO(id, Vector3.zero, 0);
            state.ReadLong();
            uint dataRevision = state.ReadUInt();
            ushort ownerRevision = (ushort)state.ReadInt();
            if (!created && dataRevision <= zdo.DataRevision && ownerRevision <= zdo.OwnerRevision) continue;
            state.SetPos(0);
            zdo.ReadState(state);
            AddIfPortal(zdo, zdo.GetPrefab());
            if (peer != null) peer.m_zdos[id] = new ZDOPeer.PeerZDOInfo(zdo.DataRevision, zdo.OwnerRevision, now);
        }
    }

    private void SendDestroyed()
    {
        if (m_destroySendList.Count == 0) return;
        foreach (ZDOPeer peer in m_peers)
            foreach (ZDOID id in m_destroySendList)
                peer.m_peer.m_rpc.Invoke("DestroyZDO", id);
        m_destroySendList.Clear();
    }

    private void RPC_DestroyZDO(ZRpc rpc, ZDOID id)
    {
        HandleDestroyedZDO(id);
    }

    // --- saving ------------------------------------------------------------------------------

    internal void SaveTo(ZPackage pkg)
    {
        var saved = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.Persistent) saved.Add(zdo);
        pkg.Write(m_nextUid);
        pkg.Write(saved.Count);
        foreach (ZDO zdo in saved)
        {
            var state = new ZPackage();
            zdo.WriteState(state);
            pkg.Write(zdo.m_uid);
            pkg.Write(state);
        }
    }

    internal void LoadFrom(ZPackage pkg)
    {
        m_nextUid = Math.Max(m_nextUid, pkg.ReadUInt());
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            ZDOID id = pkg.ReadZDOID();
            ZPackage state = pkg.ReadPackage();
            ZDO zdo = GetZDO(id) ?? CreateNewZDO(id, Vector3.zero, 0);
            zdo.ReadState(state);
            if (zdo.GetOwner() != 0L) zdo.SetOwnerInternal(0L);
            AddIfPortal(zdo, zdo.GetPrefab());
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareSave()
    {
        ZDOExtraData.PrepareSave();
    }
}
