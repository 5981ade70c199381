// Stand-in for the game's Smelter (game): smelter, kiln and furnace; the ore queue, fuel, bake timer and clock live in its ZDO.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    public bool m_requiresRoof;
    public Transform m_roofCheckPoint;
    public Windmill m_windmill;
    public SmokeSpawner m_smokeSpawner;
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public Switch m_emptyOreSwitch;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;
    private bool m_haveRoof;
    private bool m_blockedSmoke;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        // m_emptyOreSwitch gets no handler here, unlike the game's Smelter, where using it hands
        // out the finished output. This stub instead drops each product into the world as soon as
        // it is done.
        if (m_addOreSwitch != null) { m_addOreSwitch.m_onUse = OnAddOre; m_addOreSwitch.m_onHover = OnHoverAddOre; }
        if (m_addWoodSwitch != null) { m_addWoodSwitch.m_onUse = OnAddFuel; m_addWoodSwitch.m_onHover = OnHoverAddFuel; }
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        InvokeRepeating(nameof(UpdateSmelter), 1f, 1f);
    }

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    // ---------------------------------------------------------------- ZDO state

    private int GetQueueSize() => Zdo?.GetInt("queued") ?? 0;
    private string GetQueuedOre() => GetQueueSize() > 0 ? Zdo.GetString("item0") : "";
    private float GetFuel() => Zdo?.GetFloat(ZDOVars.s_fuel) ?? 0f;
    private void SetFuel(float fuel) { Zdo?.Set(ZDOVars.s_fuel, fuel); }
    private float GetBakeTimer() => Zdo?.GetFloat("bakeTimer") ?? 0f;
    private void SetBakeTimer(float t) { Zdo?.Set("bakeTimer", t); }

    private void QueueOre(string name)
    {
        int n = GetQueueSize();
        Zdo.Set("item" + n, name);
        Zdo.Set("queued", n + 1);
    }

    private void RemoveOneOre()
    {
        int n = GetQueueSize();
        for (int i = 1; i < n; i++) Zdo.Set("item" + (i - 1), Zdo.GetString("item" + i));
        if (n > 0) Zdo.Set("queued", n - 1);
    }

    private bool IsItemAllowed(string itemName)
    {
        foreach (ItemConversion c in m_conversion)
            if (c != null && c.m_from != null && c.m_from.gameObject.name == itemName) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        foreach (ItemConversion c in m_conversion)
        {
            if (c == null || c.m_from == null) continue;
            ItemDrop.ItemData item = inventory.GetItem(c.m_from.m_itemData.m_shared.m_name);
            if (item != null) return item;
        }
        return null;
    }

    // ---------------------------------------------------------------- loading

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            item = FindCookableItem(user.GetInventory());
            if (item == null) { user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems"); return false; }
        }
        string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
        if (!IsItemAllowed(prefab)) { user.Message(MessageHud.MessageType.Center, "$msg_wontwork"); return false; }
        if (GetQueueSize() >= m_maxOre) { user.Message(MessageHud.MessageType.Center, "$msg_itsfull"); return false; }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", prefab, item.m_cheated);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null) return false;
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel) { user.Message(MessageHud.MessageType.Center, "$msg_wrongitem"); return false; }
        if (GetFuel() > m_maxFuel - 1) { user.Message(MessageHud.MessageType.Center, "$msg_itsfull"); return false; }
        if (!user.GetInventory().HaveItem(fuel)) { user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuel); return false; }
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (Zdo == null || !m_nview.IsOwner() || !IsItemAllowed(name) || GetQueueSize() >= m_maxOre) return;
        QueueOre(name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_AddFuel(long sender)
    {
        if (Zdo == null || !m_nview.IsOwner()) return;
        SetFuel(Mathf.Min(m_maxFuel, GetFuel() + 1f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string OnHoverAddOre() => $"{m_name} ({GetQueueSize()}/{m_maxOre})";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private string OnHoverAddFuel() => $"{m_name} ({Mathf.CeilToInt(GetFuel())}/{m_maxFuel})";

    // ---------------------------------------------------------------- smelting

    // The owner moves the clock stored in s_startTime to now, adds the elapsed seconds to s_accTime and smelts
    // whole seconds from it, at the windmill's power when there is one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSmelter()
    {
        ZDO z = Zdo;
        if (z == null || !m_nview.IsOwner() || ZNet.instance == null) return;
        UpdateRoof();
        UpdateSmoke();
        DateTime now = ZNet.instance.GetTime();
        long start = z.GetLong(ZDOVars.s_startTime, 0L);
        z.Set(ZDOVars.s_startTime, now.Ticks);
        double elapsed = start == 0L ? 0d : Math.Max(0d, (now.Ticks - start) / (double)TimeSpan.TicksPerSecond);
        float acc = z.GetFloat(ZDOVars.s_accTime, 0f) + (float)elapsed;
        float power = m_windmill != null ? m_windmill.GetPowerOutput() : 1f;
        bool canWork = (!m_requiresRoof || m_haveRoof) && !m_blockedSmoke;
        while (acc >= 1f)
        {
            acc -= 1f;
            if (canWork) Smelt(power);
        }
        z.Set(ZDOVars.s_accTime, acc);
        UpdateState();
    }

    private void Smelt(float dt)
    {
        if (GetQueueSize() == 0 || (m_maxFuel > 0 && GetFuel() <= 0f)) return;
        float bake = GetBakeTimer() + dt;
        if (bake >= m_secPerProduct)
        {
            bake = 0f;
            string ore = GetQueuedOre();
            RemoveOneOre();
            if (m_maxFuel > 0) SetFuel(Mathf.Max(0f, GetFuel() - m_fuelPerProduct));
            foreach (ItemConversion c in m_conversion)
                if (c != null && c.m_from != null && c.m_to != null && c.m_from.gameObject.name == ore)
                {
                    Instantiate(c.m_to.gameObject, transform.position + Vector3.up, Quaternion.identity);
                    break;
                }
        }
        SetBakeTimer(bake);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRoof() { m_haveRoof = !m_requiresRoof || (m_roofCheckPoint != null && Cover.IsUnderRoof(m_roofCheckPoint.position)); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSmoke() { m_blockedSmoke = m_smokeSpawner != null && m_smokeSpawner.IsBlocked(); }

    /// <summary>
    /// This is empty here, whereas the game's Smelter switches its working, fuel and ore visuals at
    /// this point.
    /// </summary>
    private void UpdateState() { }
}
