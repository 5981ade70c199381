// Stand-in for the game's InventoryGrid (game): a grid view of one inventory; dropping an item moves it into that inventory.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_gridRoot;
    public RectTransform m_ensureVisible;
    private RectTransform m_tooltipAnchor;
    private Inventory m_inventory;
    private List<InventoryElement> m_elements = new List<InventoryElement>();

    public void ResetView() { }

    /// <summary>
    /// Does nothing in this stub; the game's grid redraws its cells from the inventory here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGui(Player player, ItemDrop.ItemData dragItem) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos) =>
        m_inventory != null && fromInventory != null && m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, item.m_shared.m_description, m_tooltipAnchor);
    }
}
