// Stand-in for the game's CookingStation (game): a cooking station whose fuel and slot items are kept in its ZDO.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CookingStation : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public Switch m_addFuelSwitch;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public bool m_useFuel;
    public bool m_requireFire = true;
    public Transform[] m_slots = new Transform[0];

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        InvokeRepeating("UpdateCooking", 0f, 1f);
    }

    private float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    private bool IsFireLit()
    {
        if (!m_requireFire) return true;
        foreach (Fireplace f in FindObjectsOfType<Fireplace>())
            if (f != null && f.IsBurning() && Vector3.Distance(f.transform.position, transform.position) < 1.5f) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_useFuel || m_fuelItem == null || GetFuel() > m_maxFuel - 1) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel) return false;
        Inventory inv = user.GetInventory();
        ItemDrop.ItemData have = item ?? inv.GetItem(fuel, -1, false);
        if (have == null) return false;
        inv.RemoveItem(have, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(m_maxFuel, GetFuel() + 1f));
    }

    private void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (zdo.GetString("slot" + i, "") != "") continue;
            zdo.Set("slot" + i, itemName);
            return;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCooking() { }
}
