// Stand-in for the game's Fireplace (game): a fire whose fuel, lit state and last burn time are kept in its ZDO.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    public bool m_canRefill = true;
    public bool m_canTurnOff;
    public bool m_infiniteFuel;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public float m_halfThreshold = 0.5f;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectHigh;
    public GameObject m_enabledObjectLow;
    public GameObject m_fullObject;
    public GameObject m_halfObject;
    public GameObject m_emptyObject;
    public GameObject m_playerBaseObject;
    public SmokeSpawner m_smokeSpawner;

    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<float>("RPC_AddFuelAmount", RPC_AddFuelAmount);
        m_nview.Register<float>("RPC_SetFuelAmount", RPC_SetFuelAmount);
        m_nview.Register("RPC_ToggleOn", RPC_ToggleOn);
        InvokeRepeating("UpdateFireplace", 0f, 2f);
    }

    private bool Valid => m_nview != null && m_nview.IsValid();
    private float GetFuel() => Valid ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    private bool IsOn() => Valid && m_nview.GetZDO().GetInt(ZDOVars.s_state, 1) == 1;

    /// <summary>
    /// The game also stops a fire that is wet, from rain with no roof over it; this stub has no
    /// such check.
    /// </summary>
    public bool IsBurning() => IsOn() && (m_infiniteFuel || GetFuel() > 0f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !Valid) return false;
        float fuel = GetFuel();
        if (m_canTurnOff && !alt && fuel > 0f)
        {
            m_nview.InvokeRPC("RPC_ToggleOn");
            return true;
        }
        if (!m_canRefill || m_infiniteFuel || m_fuelItem == null || Mathf.CeilToInt(fuel) >= m_maxFuel) return false;
        Inventory inv = user.GetInventory();
        ItemDrop.ItemData item = inv.GetItem(m_fuelItem.m_itemData.m_shared.m_name, -1, false);
        if (item == null) return false;
        inv.RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFireplace()
    {
        if (!Valid) return;
        if (m_nview.IsOwner() && ZNet.instance != null)
        {
            ZDO zdo = m_nview.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            long last = zdo.GetLong(ZDOVars.s_lastTime, now);
            zdo.Set(ZDOVars.s_lastTime, now);
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            if (IsOn() && fuel > 0f && !m_infiniteFuel && m_secPerFuel > 0f)
                zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - (float)((now - last) / 1e7 / m_secPerFuel)));
        }
        UpdateState();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateState()
    {
        bool burning = IsBurning();
        float fuel = GetFuel();
        if (m_enabledObject != null) m_enabledObject.SetActive(burning);
        if (m_fullObject != null) m_fullObject.SetActive(fuel >= m_maxFuel * m_halfThreshold);
        if (m_halfObject != null) m_halfObject.SetActive(fuel > 0f && fuel < m_maxFuel * m_halfThreshold);
        if (m_emptyObject != null) m_emptyObject.SetActive(fuel <= 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(m_maxFuel, GetFuel() + 1f));
        UpdateState();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_AddFuelAmount(long sender, float amount)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(GetFuel() + amount, 0f, m_maxFuel));
        UpdateState();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetFuelAmount(long sender, float fuel)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));
        UpdateState();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ToggleOn(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_state, IsOn() ? 0 : 1);
        UpdateState();
    }
}
