// Stand-in for the game's Turret (game): a ballista whose loaded ammo is kept in its ZDO.
using System.Collections.Generic;
using UnityEngine;

public class Turret : MonoBehaviour
{
    public class AmmoType
    {
        public ItemDrop m_ammo;
    }

    private static readonly int s_ammo = "ammo".GetStableHashCode();
    private static readonly int s_ammoType = "ammoType".GetStableHashCode();

    public int m_maxAmmo;
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.Register<string>("RPC_AddAmmo", RPC_AddAmmo);
    }

    public int GetAmmo() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(s_ammo) : 0;

    public string GetAmmoType() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_ammoType) : "";

    private void RPC_AddAmmo(long sender, string name)
    {
        if (!m_nview.IsOwner() || GetAmmo() >= m_maxAmmo) return;
        // The stub never checks the name against m_allowedAmmo, so any item name can be loaded as
        // long as the ammo type matches or the turret is empty. The game's turret refuses ammo
        // that is not on its allowed list.
        if (GetAmmo() > 0 && GetAmmoType() != name) return;
        m_nview.GetZDO().Set(s_ammo, GetAmmo() + 1);
        m_nview.GetZDO().Set(s_ammoType, name);
    }
}
