// Stand-in for the game's Container (game): a chest whose inventory of m_width x m_height is kept in its ZDO.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Public }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public ZNetView m_rootObjectOverride;
    public GameObject m_open;
    public GameObject m_closed;
    public int m_discoverStat;

    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private bool m_loading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_inventory != null && m_inventory.NrOfItems() == 0 ? m_name + " (empty)" : m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        // The privacy setting is never checked here, unlike the game, where only the owner can
        // open a private chest.
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true)) return false;
        // The chest opens in the inventory window.
        if (character == Player.m_localPlayer && InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // Every item the chest holds falls out around it.
    private void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in new System.Collections.Generic.List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
        m_inventory.RemoveAll();
    }

    private void OnContainerChanged()
    {
        if (m_loading || !IsOwner()) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, Convert.ToBase64String(pkg.GetArray()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Load()
    {
        string data = m_nview.GetZDO().GetString(ZDOVars.s_items, "");
        if (string.IsNullOrEmpty(data)) return false;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
        return true;
    }

    private void UpdateRows()
    {
        Inventory old = m_inventory;
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_loading = true;
        foreach (ItemDrop.ItemData item in old.GetAllItems().ToArray()) m_inventory.AddItem(item);
        m_loading = false;
        m_inventory.m_onChanged += OnContainerChanged;
        OnContainerChanged();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        if (!IsOwner()) return;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
            m_inventory.RemoveItem(item);
        }
    }
}
