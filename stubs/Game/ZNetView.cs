// Stand-in for the game's ZNetView (game): ties a GameObject to its ZDO and dispatches the RPCs addressed to it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public static long Everybody = 0L;

    // Set while building prefabs or copies that must not join the network (their Awake makes no ZDO).
    public static bool m_forceDisableInit;

    private static ZDO s_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;

    private ZDO m_zdo;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    internal static void StartInit(ZDO zdo) => s_initZDO = zdo;

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            s_initZDO = null;
            return;
        }
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
            if (m_syncInitialScale)
            {
                Vector3 scale = m_zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
                if (scale != Vector3.zero) transform.localScale = scale;
            }
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        }
        m_zdo.Created = true;
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo == null) return;
        m_zdo.Created = false;
        if (ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();

    public void ClaimOwnership()
    {
        if (!IsOwner()) m_zdo?.SetOwner(ZDOMan.GetSessionID());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetZDO()
    {
        if (m_zdo != null) m_zdo.Created = false;
        m_zdo = null;
    }

    // --- RPCs addressed to this object ---------------------------------------------------------

    public void Register(string name, Action<long> f)
        => m_functions[name.GetStableHashCode()] = ZPackage.Handler(f);

    public void Register<T>(string name, Action<long, T> f)
        => m_functions[name.GetStableHashCode()] = ZPackage.Handler(f);

    public void Register<T, U>(string name, Action<long, T, U> f)
        => m_functions[name.GetStableHashCode()] = ZPackage.Handler(f);

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
        => m_functions[name.GetStableHashCode()] = ZPackage.Handler(f);

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        // With no ZRoutedRpc the call runs this view's own handler at once; the game always hands
        // it to ZRoutedRpc.instance.
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
            return;
        }
        var data = new ZRoutedRpc.RoutedRPCData { m_senderPeerID = ZDOMan.GetSessionID(), m_targetPeerID = targetID, m_targetZDO = m_zdo.m_uid, m_methodHash = method.GetStableHashCode() };
        foreach (object p in parameters) data.m_parameters.WriteArg(p);
        data.m_parameters.SetPos(0);
        HandleRoutedRPC(data);
    }

    internal void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData rpcData)
    {
        if (m_functions.TryGetValue(rpcData.m_methodHash, out Action<long, ZPackage> f)) f(rpcData.m_senderPeerID, rpcData.m_parameters);
    }
}
