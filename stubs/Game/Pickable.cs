// Stand-in for the game's Pickable (game): a bush or plant to pick; picked state and time are kept in its ZDO and it regrows.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;

    private ZNetView m_nview;
    private bool m_picked;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked, false);
        if (m_respawnTimeMinutes > 0f) InvokeRepeating(nameof(UpdateRespawn), 5f, 5f);
    }

    // A picked plant becomes pickable again once m_respawnTimeMinutes have passed since s_pickedTime.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRespawn()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !m_picked || ZNet.instance == null) return;
        DateTime now = ZNet.instance.GetTime();
        long picked = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
        if ((now - new DateTime(picked)).TotalMinutes > m_respawnTimeMinutes) SetPicked(false);
    }

    private void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
        if (picked && ZNet.instance != null) m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_picked || m_nview == null || !m_nview.IsValid()) return false;
        // The items go straight into the inventory here; the game's Pickable instead spawns them
        // as drops beside the plant through a networked pick call.
        if (m_itemPrefab != null) character.GetInventory().AddItem(m_itemPrefab, m_amount);
        m_nview.ClaimOwnership();
        SetPicked(true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return m_overrideName;
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_picked ? "" : GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
}
