// Stand-in for the game's ZRoutedRpc (game): calls addressed to a peer uid (0 = everybody) or to a ZDO's view, routed through the server and handled in this process.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class ZRoutedRpc
{
    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    private const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private bool m_server;
    private long m_id;
    private int m_rpcMsgID = 1;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server)
    {
        instance = this;
        m_server = server;
    }

    internal void SetUID(long uid) => m_id = uid;

    // The session's role may be switched by the host or a test after this was made.
    private void SyncRole()
    {
        if (ZNet.instance != null) m_server = ZNet.instance.IsServer();
    }

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    // --- handlers ------------------------------------------------------------------------------

    public void Register(string name, Action<long> f)
        => m_functions[name.GetStableHashCode()] = ZPackage.Handler(f);

    public void Register<T>(string name, Action<long, T> f)
        => m_functions[name.GetStableHashCode()] = ZPackage.Handler(f);

    public void Register<T, U>(string name, Action<long, T, U> f)
        => m_functions[name.GetStableHashCode()] = ZPackage.Handler(f);

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
        => m_functions[name.GetStableHashCode()] = ZPackage.Handler(f);

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f)
        => m_functions[name.GetStableHashCode()] = ZPackage.Handler(f);

    // --- sending -------------------------------------------------------------------------------

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
        => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        SyncRole();
        RoutedRPCData data = Pack(m_id, targetPeerID, targetZDO, methodName, parameters);
        if (targetPeerID == m_id || targetPeerID == Everybody)
        {
            HandleRoutedRPC(data);
            data.m_parameters.SetPos(0);
        }
        if (targetPeerID != m_id) RouteRPC(data);
    }

    private RoutedRPCData Pack(long sender, long target, ZDOID targetZDO, string methodName, object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = sender,
            m_targetPeerID = target,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode()
        };
        foreach (object p in parameters) data.m_parameters.WriteArg(p);
        data.m_parameters.SetPos(0);
        return data;
    }

    private long GetServerPeerID()
    {
        SyncRole();
        if (m_server) return m_id;
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_server) return peer.m_uid;
        return m_peers.Count > 0 ? m_peers[0].m_uid : m_id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RouteRPC(RoutedRPCData rpcData)
    {
        var pkg = new ZPackage();
        rpcData.Serialize(pkg);
        if (m_server)
        {
            if (rpcData.m_targetPeerID != Everybody)
            {
                foreach (ZNetPeer peer in m_peers)
                    if (peer.m_uid == rpcData.m_targetPeerID && peer.IsReady())
                    {
                        peer.m_rpc.Invoke("RoutedRPC", pkg);
                        return;
                    }
                return;
            }
            foreach (ZNetPeer peer in m_peers)
                if (peer.m_uid != rpcData.m_senderPeerID && peer.IsReady())
                    peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
        else
        {
            foreach (ZNetPeer peer in m_peers)
                if (peer.IsReady()) peer.m_rpc.Invoke("RoutedRPC", pkg);
        }
    }

    // --- receiving -----------------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        SyncRole();
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody)
        {
            HandleRoutedRPC(data);
            data.m_parameters.SetPos(0);
        }
        if (m_server && data.m_targetPeerID != m_id) RouteRPC(data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleRoutedRPC(RoutedRPCData data)
    {
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out Action<long, ZPackage> f)) f(data.m_senderPeerID, data.m_parameters);
            return;
        }
        ZDO zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
        if (zdo == null || ZNetScene.instance == null) return;
        ZNetView view = ZNetScene.instance.FindInstance(zdo);
        if (view != null) view.HandleRoutedRPC(data);
    }

    // Stand-in only: a routed call arriving over the connection `from` (a peer's m_rpc) that claims to come
    // from `claimedSender`, addressed to this peer, to `target`, or to the view of `targetZDO` (its owner); it
    // goes through RPC_RoutedRPC as a network frame would, so the guards patched onto RPC_RoutedRPC see it.
    public void Deliver(ZRpc from, long claimedSender, string method, params object[] args)
        => Deliver(from, claimedSender, m_id, ZDOID.None, method, args);

    public void Deliver(ZRpc from, long claimedSender, long target, string method, params object[] args)
        => Deliver(from, claimedSender, target, ZDOID.None, method, args);

    public void Deliver(ZRpc from, long claimedSender, ZDOID targetZDO, string method, params object[] args)
        => Deliver(from, claimedSender, ZDOMan.instance?.GetZDO(targetZDO)?.GetOwner() ?? m_id, targetZDO, method, args);

    private void Deliver(ZRpc from, long claimedSender, long target, ZDOID targetZDO, string method, object[] args)
    {
        var pkg = new ZPackage();
        Pack(claimedSender, target, targetZDO, method, args).Serialize(pkg);
        pkg.SetPos(0);
        RPC_RoutedRPC(from, pkg);
    }
}
