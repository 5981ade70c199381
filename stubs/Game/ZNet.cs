// Stand-in for the game's ZNet (game): the session - server or client, peers in this process, admin and ban lists, net time, world save.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Splatform;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorDisconnected
    }

    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
    }

    // The game's synced id list (admins, bans), read and edited by name.
    private class SyncedList
    {
        private readonly List<string> m_list = new List<string>();

        public List<string> GetList() => new List<string>(m_list);
        public bool Contains(string s) => m_list.Contains(s);
        public void Add(string s) { if (!string.IsNullOrEmpty(s) && !m_list.Contains(s)) m_list.Add(s); }
        public void Remove(string s) => m_list.Remove(s);
    }

    // Stand-in only: a socket for a peer in this process, with the host name (platform user id) it reports.
    public class LocalSocket : ISocket
    {
        public string m_hostName;
        public bool m_connected = true;
        public int m_sendQueueSize;
        public int m_ping = 20;

        public LocalSocket(string hostName) { m_hostName = hostName; }

        public bool IsConnected() => m_connected;
        public string GetHostName() => m_hostName;
        public int GetSendQueueSize() => m_sendQueueSize;

        public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
        {
            localQuality = remoteQuality = 1f;
            ping = m_ping;
            outByteSec = inByteSec = 0f;
        }
    }

    public static ZNet instance;

    // The session's role, set by the host or a test before the ZNet wakes (and read live after).
    public static bool m_isServer = true;
    public static bool m_isDedicated;
    // Whether other players may join; a server that is not open is single player.
    public static bool m_openServer;

    public static World World;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly SyncedList m_adminList = new SyncedList();
    private readonly SyncedList m_bannedList = new SyncedList();
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private Vector3 m_referencePosition = Vector3.zero;
    private double m_netTimeOffset;
    private bool m_saving;

    public static bool IsSinglePlayer => m_isServer && !m_isDedicated && !m_openServer;

    public List<string> Banned => m_bannedList.GetList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        long uid = 0L;
        var random = new System.Random();
        while (uid == 0L) uid = ((long)random.Next() << 31) | (uint)random.Next();
        m_zdoMan = new ZDOMan(uid);
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (m_isServer) LoadWorld();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!m_isDedicated && Player.m_localPlayer != null) SetReferencePosition(Player.m_localPlayer.transform.position);
        m_zdoMan.Update(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        m_zdoMan.ShutDown();
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        if (save && m_isServer) SaveWorld(true);
        foreach (ZNetPeer peer in new List<ZNetPeer>(m_peers)) Disconnect(peer);
        ZNetScene.instance?.Shutdown();
    }

    // --- identity, role, time --------------------------------------------------------------------

    public static long GetUID() => ZDOMan.GetSessionID();

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_isDedicated;

    public static ConnectionStatus GetConnectionStatus()
    {
        if (instance == null) return ConnectionStatus.None;
        if (m_isServer) return ConnectionStatus.Connected;
        ZNetPeer server = instance.GetServerPeer();
        return server == null ? ConnectionStatus.Connecting
            : server.m_socket == null || server.m_socket.IsConnected() ? ConnectionStatus.Connected : ConnectionStatus.ErrorDisconnected;
    }

    public double GetTimeSeconds() => m_netTimeOffset + Time.time;

    public DateTime GetTime() => new DateTime((long)(GetTimeSeconds() * TimeSpan.TicksPerSecond));

    // Stand-in only: sets the world's net time (seconds) from now on.
    public void SetNetTime(double seconds) => m_netTimeOffset = seconds - Time.time;

    public string GetWorldName() => World != null ? World.m_name : "";

    public long GetWorldUID() => World != null ? World.m_uid : 0L;

    public Vector3 GetReferencePosition() => m_referencePosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;

    public SimulationDistance GetSyncedSimulationDistance()
        => ZoneSystem.instance != null ? ZoneSystem.instance.m_simulationDistance : new SimulationDistance(2, 0, true);

    // --- peers -----------------------------------------------------------------------------------

    public List<ZNetPeer> GetPeers() => m_peers;

    public List<ZNetPeer> GetConnectedPeers() => m_peers.FindAll(p => p.IsReady());

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_uid == uid) return peer;
        return null;
    }

    private ZNetPeer GetPeer(ZRpc rpc)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_rpc == rpc) return peer;
        return null;
    }

    public ZNetPeer GetServerPeer()
    {
        if (m_isServer) return null;
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_server) return peer;
        return null;
    }

    // Stand-in only: another player (or, on a client, the server) joins over a connection in this process.
    // The returned peer's m_rpc.Remote is the far end, where a test registers what the other side handles.
    public ZNetPeer Connect(long uid, string playerName, string hostName)
    {
        var peer = new ZNetPeer(new LocalSocket(hostName), !m_isServer);
        m_peers.Add(peer);
        ZRpc.Connect(peer.m_rpc, new ZRpc(new LocalSocket(hostName)));
        OnNewConnection(peer);
        var info = new ZPackage();
        info.Write(uid);
        info.Write(playerName ?? "");
        info.Write(peer.m_refPos);
        info.SetPos(0);
        RPC_PeerInfo(peer.m_rpc, info);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_refPos = pkg.ReadVector3();
        peer.m_simulationDistance = GetSyncedSimulationDistance();
        m_zdoMan.AddPeer(peer);
        m_routedRpc.AddPeer(peer);
        if (m_isServer) SendAdminList();
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        m_zdoMan.RemovePeer(peer);
        m_routedRpc.RemovePeer(peer);
        if (peer.m_socket is LocalSocket socket) socket.m_connected = false;
    }

    private void SendServerSyncPlayerData(ZNetPeer peer)
    {
        var pkg = new ZPackage();
        pkg.Write(m_referencePosition);
        pkg.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None);
        peer.m_rpc.Invoke("ServerSyncedPlayerData", pkg);
    }

    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (!m_isDedicated && Player.m_localPlayer != null)
            list.Add(new PlayerInfo { m_name = Player.m_localPlayer.GetPlayerName(), m_host = UserInfo.GetLocalUser().UserId.ToString(), m_characterID = Player.m_localPlayer.GetZDOID() });
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady() && !peer.m_server)
                list.Add(new PlayerInfo { m_name = peer.m_playerName, m_host = peer.m_socket?.GetHostName(), m_characterID = peer.m_characterID });
        return list;
    }

    public List<ZDO> GetAllCharacterZDOS()
    {
        var list = new List<ZDO>();
        if (Player.m_localPlayer != null)
        {
            ZDO own = m_zdoMan.GetZDO(Player.m_localPlayer.GetZDOID());
            if (own != null) list.Add(own);
        }
        foreach (ZNetPeer peer in m_peers)
        {
            ZDO zdo = m_zdoMan.GetZDO(peer.m_characterID);
            if (zdo != null) list.Add(zdo);
        }
        return list;
    }

    // --- admins, kicks, bans -----------------------------------------------------------------------

    public List<string> GetAdminList() => m_adminList.GetList();

    // Stand-in only: puts a platform user id (a peer's host name) on the admin list or takes it off.
    public void SetAdmin(string id, bool admin)
    {
        if (admin) m_adminList.Add(id);
        else m_adminList.Remove(id);
    }

    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    public bool PlayerIsAdmin(PlatformUserID networkUserId) => m_adminList.Contains(networkUserId.ToString());

    public bool LocalPlayerIsAdminOrHost() => m_isServer || IsAdmin(UserInfo.GetLocalUser().UserId.ToString());

    private void SendAdminList()
    {
        var pkg = new ZPackage();
        List<string> admins = m_adminList.GetList();
        pkg.Write(admins.Count);
        foreach (string admin in admins) pkg.Write(admin);
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady()) peer.m_rpc.Invoke("AdminList", pkg);
    }

    private ZNetPeer FindPeer(string user)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_playerName == user || peer.m_socket?.GetHostName() == user || peer.m_uid.ToString() == user) return peer;
        return null;
    }

    public void Kick(string user)
    {
        // On a client this stub does nothing, while the game's ZNet sends the kick to the server.
        if (!m_isServer) return;
        ZNetPeer peer = FindPeer(user);
        if (peer != null) Disconnect(peer);
    }

    public void Ban(string user)
    {
        // A client's ban is likewise dropped here instead of being sent to the server.
        if (!m_isServer) return;
        ZNetPeer peer = FindPeer(user);
        m_bannedList.Add(peer != null ? peer.m_socket?.GetHostName() ?? user : user);
        if (peer != null) Disconnect(peer);
    }

    public void Unban(string user)
    {
        if (m_isServer) m_bannedList.Remove(user);
    }

    // --- world save ------------------------------------------------------------------------------

    public bool IsSaving() => m_saving;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool doSync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        if (m_isServer && World != null) SaveWorld(doSync);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveWorld(bool sync)
    {
        if (World == null) return;
        m_saving = true;
        try
        {
            m_zdoMan.PrepareSave();
            var pkg = new ZPackage();
            pkg.Write(GetTimeSeconds());
            m_zdoMan.SaveTo(pkg);
            List<string> paths = World.GetSavePaths();
            Directory.CreateDirectory(Path.GetDirectoryName(paths[0]));
            File.WriteAllBytes(paths[0], pkg.GetArray());
            File.WriteAllText(paths[1], World.m_name + "\n" + World.m_seedName + "\n" + World.m_uid + "\n");
        }
        finally
        {
            m_saving = false;
        }
    }

    private void LoadWorld()
    {
        if (World == null) return;
        string db = World.GetSavePaths()[0];
        if (File.Exists(db))
        {
            var pkg = new ZPackage(File.ReadAllBytes(db));
            SetNetTime(pkg.ReadDouble());
            m_zdoMan.LoadFrom(pkg);
        }
        OnWorldSaveLoaded();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWorldSaveLoaded()
    {
    }
}
