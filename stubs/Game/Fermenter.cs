// Stand-in for the game's Fermenter (game): a fermenter whose content and start time are kept in its ZDO.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fermenter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Unlike the game, which adds by RPC and also taps ready content, this only fills an empty
        // fermenter its caller owns.
        if (hold || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return false;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetInt(ZDOVars.s_content, 0) != 0) return false;
        Inventory inv = user.GetInventory();
        foreach (ItemConversion c in m_conversion)
        {
            if (c == null || c.m_from == null) continue;
            ItemDrop.ItemData item = inv.GetItem(c.m_from.m_itemData.m_shared.m_name, -1, false);
            if (item == null) continue;
            inv.RemoveItem(item, 1);
            zdo.Set(ZDOVars.s_content, c.m_from.gameObject.name.GetStableHashCode());
            zdo.Set(ZDOVars.s_startTime, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
            return true;
        }
        return false;
    }
}
