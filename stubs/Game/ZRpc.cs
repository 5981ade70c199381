// Stand-in for the game's ZRpc (game): one end of a peer connection; Invoke sends a call to the other end's handlers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class ZRpc
{
    private readonly ISocket m_socket;
    private ZPackage m_pkg = new ZPackage();
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();
    private ZRpc m_remote;

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    // Stand-in only: joins two ends in this process, so what one end invokes runs the other end's handlers.
    public static void Connect(ZRpc a, ZRpc b)
    {
        a.m_remote = b;
        b.m_remote = a;
    }

    // Stand-in only: the other end of this connection (null when none was joined).
    public ZRpc Remote => m_remote;

    public ISocket GetSocket() => m_socket;

    public bool IsConnected() => m_remote != null && (m_socket == null || m_socket.IsConnected());

    public void Register(string name, Action<ZRpc> f)
        => m_functions[name.GetStableHashCode()] = ZPackage.Handler(f);

    public void Register<T>(string name, Action<ZRpc, T> f)
        => m_functions[name.GetStableHashCode()] = ZPackage.Handler(f);

    public void Register<T, U>(string name, Action<ZRpc, T, U> f)
        => m_functions[name.GetStableHashCode()] = ZPackage.Handler(f);

    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f)
        => m_functions[name.GetStableHashCode()] = ZPackage.Handler(f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        m_pkg = new ZPackage();
        m_pkg.Write(method.GetStableHashCode());
        foreach (object p in parameters) m_pkg.WriteArg(p);
        m_remote.Receive(new ZPackage(m_pkg.GetArray()));
    }

    private void Receive(ZPackage pkg)
    {
        if (m_functions.TryGetValue(pkg.ReadInt(), out Action<ZRpc, ZPackage> f)) f(this, pkg);
    }
}
