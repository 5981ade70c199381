// Stand-in for the game's TeleportWorld (game): a portal whose tag lives in its ZDO and whose link is a ZDO connection.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    public bool m_allowAllItems;
    public GameObject m_target_found;

    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_SetTag", RPC_SetTag);
    }

    private string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag) : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetTag(long sender, string tag)
    {
        if (m_nview.IsValid() && m_nview.IsOwner() && GetText() != tag) m_nview.GetZDO().Set(ZDOVars.s_tag, tag);
    }

    private bool HaveTarget()
        => m_nview != null && m_nview.IsValid() && !m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        if (!HaveTarget() || (!m_allowAllItems && !player.IsTeleportable())) return;
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        if (target == null) return;
        // This stub moves the transform at once, unlike the game, which hands the target position
        // and rotation to the player's TeleportTo.
        player.transform.position = target.GetPosition() + target.GetRotation() * Vector3.forward;
    }
}
