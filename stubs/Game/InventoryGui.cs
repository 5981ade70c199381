// Stand-in for the game's InventoryGui (game): the inventory/crafting window's state, with crafting and repair on the player's inventory.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public RectTransform m_recipeListRoot;
    public TMP_Text m_containerName;
    public Button m_dropButton;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public int m_multiCraftAmount = 5;
    public float m_multiCraftDuration = 0.5f;
    private InventoryGrid m_containerGrid;
    private Container m_currentContainer;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private bool m_multiCrafting;
    private bool m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!m_visible) return;
        UpdateContainer(Player.m_localPlayer);
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>
    /// activeGroup is ignored and only visibility and the container are set in this stub, unlike
    /// the game's Show.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        SetupDragItem(null, null, 1);
    }

    public bool IsContainerOpen() => m_currentContainer != null;

    // Writes the open container's name into the header (one text write).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null || m_containerName == null) return;
        Inventory inv = m_currentContainer.GetInventory();
        m_containerName.text = Localization.instance.Localize(inv != null ? inv.GetName() : "");
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
    }

    private void UpdateCraftingPanel(bool focusView = false)
    {
        var recipes = new List<Recipe>();
        if (ObjectDB.instance != null) recipes.AddRange(ObjectDB.instance.m_recipes);
        UpdateRecipeList(recipes);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (var r in recipes) AddRecipeToList(Player.m_localPlayer, r, null, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft) { }

    /// <summary>
    /// Only compares counts in this stub: elementRoot and craft are ignored and quality does not
    /// scale req.m_amount, unlike the game, which fills the requirement's UI element and uses the
    /// amount needed for that quality.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality) =>
        req != null && req.m_resItem != null && player != null
        && player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) >= req.m_amount;

    // Crafts the selected recipe once (or m_multiCraftAmount times when multi-crafting) while the
    // player holds the resources and has room.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || m_craftRecipe.m_item == null || player == null) return;
        Inventory inv = player.GetInventory();
        int times = m_multiCrafting ? Mathf.Max(1, m_multiCraftAmount) : 1;
        for (int n = 0; n < times; n++)
        {
            if (!player.HaveRequirementItems(m_craftRecipe, false, 1)) return;
            if (!inv.AddItem(m_craftRecipe.m_item.gameObject, 1)) return;
            player.ConsumeResources(m_craftRecipe.m_resources, 1);
        }
    }

    private bool CanRepair(ItemDrop.ItemData item) =>
        item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();

    /// <summary>
    /// Repairs the first worn item with no crafting-station check, unlike the game, which repairs
    /// only items the current station can repair.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RepairOneItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (var item in player.GetInventory().GetAllItems())
            if (CanRepair(item)) { item.m_durability = item.GetMaxDurability(); return; }
    }
}
