// Stand-in for the game's Humanoid (game): a character with an inventory and equipment slots, attacks and item drops.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];

    private Inventory m_inventory;
    private Attack m_currentAttack;
    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_leftItem;
    private ItemDrop.ItemData m_chestItem;
    private ItemDrop.ItemData m_legItem;
    private ItemDrop.ItemData m_helmetItem;
    private ItemDrop.ItemData m_shoulderItem;
    private ItemDrop.ItemData m_utilityItem;
    private bool m_handsHidden;

    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
    public virtual GameObject GetHoverObject() => null;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: Swap(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Chest: Swap(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: Swap(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Swap(ref m_shoulderItem, item); break;
            case ItemDrop.ItemData.ItemType.Utility: Swap(ref m_utilityItem, item); break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, false);
                Swap(ref m_leftItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false);
                Swap(ref m_leftItem, item);
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, false);
                Swap(ref m_rightItem, item);
                break;
            // The game keeps ammo in a slot of its own; here any type not named above goes to the
            // right hand.
            default:
                if (m_leftItem != null && m_leftItem.IsTwoHanded()) UnequipItem(m_leftItem, false);
                Swap(ref m_rightItem, item);
                break;
        }
        item.m_equipped = true;
        UpdateEquipment();
        if (this is Player player && item.m_shared.m_buildPieces != null) player.UpdateAvailablePiecesList();
        return true;
    }

    private void Swap(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null && slot != item) slot.m_equipped = false;
        slot = item;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
        UpdateEquipment();
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) =>
        item != null && (m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item
            || m_helmetItem == item || m_shoulderItem == item || m_utilityItem == item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipment()
    {
        if (IsSwimming() && !IsOnGround()) HideHandItems();
        VisEquipment vis = GetComponent<VisEquipment>();
        if (vis != null) vis.SetHandItems(HandHash(m_rightItem), HandHash(m_leftItem));
    }

    private static int HandHash(ItemDrop.ItemData item) => item?.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    /// <summary>
    /// The game unequips the hand items and keeps them to show again later; here they stay equipped
    /// and only m_handsHidden is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HideHandItems()
    {
        if (m_leftItem == null && m_rightItem == null) return false;
        m_handsHidden = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || m_handsHidden) return false;
        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null || !attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        return true;
    }

    /// <summary>
    /// Quest items are not refused here, unlike the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || item == null || inventory == null || !inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) UnequipItem(item, false);
        amount = Mathf.Min(amount, item.m_stack);
        Vector3 pos = transform.position + transform.forward + Vector3.up;
        ItemDrop.ItemData dropped = item.Clone();
        dropped.m_stack = amount;
        if (amount >= item.m_stack) inventory.RemoveItem(item); else inventory.RemoveItem(item, amount);
        ItemDrop.DropItem(dropped, amount, pos, transform.rotation);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void DropInvalidItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            if (item.m_gridPos.x >= m_inventory.GetWidth() || item.m_gridPos.y >= m_inventory.GetHeight())
                DropItem(m_inventory, item, item.m_stack);
    }

    private void DoInteractAnimation(GameObject target) { }
}
