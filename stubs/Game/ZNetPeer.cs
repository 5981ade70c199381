// Stand-in for the game's ZNetPeer (game): another player's connection - uid, name, rpc, socket, reference position.
using UnityEngine;

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public SimulationDistance m_simulationDistance;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0L;

    public Vector3 GetRefPos() => m_refPos;
}
