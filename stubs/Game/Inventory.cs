// Stand-in for the game's Inventory (game): a real width x height grid with stacking, counting, moves and ZPackage save/load.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    private string m_name;
    private int m_width;
    private int m_height;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The background sprite argument is not stored in this stub, unlike the game's Inventory,
    /// which keeps it for the grid view.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public bool AnyCheatedItem() => m_inventory.Any(i => i.m_cheated);
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();

    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (var i in m_inventory)
            if (i.m_shared.m_useDurability && i.m_durability < i.GetMaxDurability()) worn.Add(i);
    }

    public bool IsTeleportable(bool allowAllItems = false) => allowAllItems || m_inventory.All(i => i.m_shared.m_teleportable);

    private static bool Matches(ItemDrop.ItemData i, string name, int quality, bool matchWorldLevel) =>
        i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)
        && (!matchWorldLevel || i.m_worldLevel >= Game.m_worldLevel);

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.FirstOrDefault(i => isPrefabName
            ? i.m_dropPrefab != null && i.m_dropPrefab.name == name && (quality < 0 || i.m_quality == quality)
            : Matches(i, name, quality, false));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => Matches(i, name, quality, matchWorldLevel)).Sum(i => i.m_stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => Matches(i, name, -1, matchWorldLevel));

    public bool ItemCheated(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Any(i => i.m_cheated && Matches(i, name, quality, matchWorldLevel));

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    private static int MaxStack(ItemDrop.ItemData i) => Math.Max(1, i.m_shared.m_maxStackSize);

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        long room = (long)GetEmptySlots() * MaxStack(item);
        foreach (var i in m_inventory)
            if (i != item && SameKind(i, item)) room += Math.Max(0, MaxStack(i) - i.m_stack);
        return room >= stack;
    }

    // Fills stacks of the same kind first, then empty cells; all or nothing by CanAddItem.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        bool all = false;
        foreach (var i in m_inventory.ToList())
        {
            int n = Math.Min(MaxStack(i) - i.m_stack, item.m_stack);
            if (i == item || n <= 0 || !SameKind(i, item) || !AddItem(item, n, i.m_gridPos.x, i.m_gridPos.y, true)) continue;
            item.m_stack -= n;
            if (item.m_stack <= 0) { all = true; break; }
        }
        while (!all)
        {
            var slot = FindEmptySlot();
            int n = Math.Min(MaxStack(item), item.m_stack);
            if (slot.x < 0 || !AddItem(item, n, slot.x, slot.y, true)) break;
            if (n == item.m_stack) all = true;
            else item.m_stack -= n;
        }
        Changed();
        return all;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y, false);

    // Adds amount of item at cell (x, y): into an empty cell (the item itself when the whole
    // stack moves in, else a copy) or onto a stack of the same kind with room.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool silent)
    {
        if (item == null || amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var at = GetItemAt(x, y);
        if (at == null)
        {
            var placed = amount == item.m_stack && !m_inventory.Contains(item) ? item : item.Clone();
            placed.m_stack = amount;
            placed.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(placed);
        }
        else if (at != item && SameKind(at, item) && at.m_stack + amount <= MaxStack(at)) at.m_stack += amount;
        else return false;
        if (!silent) Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_worldLevel = Game.m_worldLevel;
        return AddItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool cheated = false, bool worldLevelBased = false) =>
        AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), cheated, worldLevelBased, false);

    /// <summary>
    /// crafterID and crafterName are ignored in this stub, so the new item keeps the prefab's
    /// crafter fields, unlike the game, which stamps the item with them.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool cheated, bool worldLevelBased, bool silent)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_cheated = cheated;
        item.m_worldLevel = worldLevelBased ? Game.m_worldLevel : 0;
        item.m_durability = item.GetMaxDurability();
        bool ok = position.x >= 0 ? AddItem(item, item.m_stack, position.x, position.y, silent) : AddItem(item);
        if (!ok) return null;
        return m_inventory.Contains(item) ? item : m_inventory.FirstOrDefault(i => SameKind(i, item));
    }

    // One saved item: looked up by prefab hash, rebuilt from its prefab, its stack clamped to
    // the prefab's stack size, put back at its saved cell.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(int prefabHash, ItemDrop.ItemData itemData, bool silent)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabHash) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || itemData == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(itemData.m_stack, MaxStack(item));
        item.m_durability = itemData.m_durability;
        item.m_equipped = itemData.m_equipped;
        item.m_quality = itemData.m_quality;
        item.m_variant = itemData.m_variant;
        item.m_worldLevel = itemData.m_worldLevel;
        item.m_cheated = itemData.m_cheated;
        item.m_customData = new Dictionary<string, string>(itemData.m_customData ?? new Dictionary<string, string>());
        var pos = itemData.m_gridPos;
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) pos = FindEmptySlot();
        if (pos.x < 0) return null;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        if (!silent) Changed();
        return item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        if (amount >= item.m_stack) m_inventory.Remove(item);
        else item.m_stack -= amount;
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.Where(i => Matches(i, name, itemQuality, worldLevelBased)).ToList())
        {
            if (amount <= 0) break;
            int n = Math.Min(amount, i.m_stack);
            i.m_stack -= n;
            amount -= n;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }

    public void RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == this || item == null || !fromInventory.ContainsItem(item)) return;
        if (AddItem(item)) { fromInventory.m_inventory.Remove(item); fromInventory.Changed(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || !fromInventory.ContainsItem(item)) return false;
        if (amount <= 0 || amount > item.m_stack) amount = item.m_stack;
        if (fromInventory == this && amount == item.m_stack && GetItemAt(x, y) == null)
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
            item.m_gridPos = new Vector2i(x, y);
            Changed();
            return true;
        }
        bool inHere = m_inventory.Contains(item);
        if (!AddItem(item, amount, x, y, true)) return false;
        if (!inHere && m_inventory.Contains(item)) fromInventory.m_inventory.Remove(item);
        else if (amount >= item.m_stack) fromInventory.m_inventory.Remove(item);
        else item.m_stack -= amount;
        fromInventory.Changed();
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        if (fromInventory == this) return;
        foreach (var item in fromInventory.m_inventory.ToList())
        {
            foreach (var i in m_inventory.ToList())
            {
                int n = Math.Min(MaxStack(i) - i.m_stack, item.m_stack);
                if (n <= 0 || !SameKind(i, item) || !AddItem(item, n, i.m_gridPos.x, i.m_gridPos.y, true)) continue;
                item.m_stack -= n;
                if (item.m_stack <= 0) { fromInventory.m_inventory.Remove(item); break; }
            }
            if (item.m_stack <= 0) continue;
            var slot = FindEmptySlot();
            if (slot.x >= 0 && AddItem(item, item.m_stack, slot.x, slot.y, true)) fromInventory.m_inventory.Remove(item);
        }
        fromInventory.Changed();
        Changed();
    }

    private void Changed() => m_onChanged?.Invoke();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        // Crafter ID and crafter name are not written here, unlike the game's save, which stores
        // them with each item; after Load the items carry the prefab's crafter values instead.
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (var i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : "");
            pkg.Write(i.m_stack);
            pkg.Write(i.m_durability);
            pkg.Write(i.m_gridPos.x);
            pkg.Write(i.m_gridPos.y);
            pkg.Write(i.m_equipped);
            pkg.Write(i.m_quality);
            pkg.Write(i.m_variant);
            pkg.Write(i.m_worldLevel);
            pkg.Write(i.m_cheated);
            var data = i.m_customData ?? new Dictionary<string, string>();
            pkg.Write(data.Count);
            foreach (var kv in data) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg) => Load(pkg, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg, bool silent)
    {
        m_inventory.Clear();
        pkg.ReadInt();
        int n = pkg.ReadInt();
        for (int k = 0; k < n; k++)
        {
            string prefab = pkg.ReadString();
            var raw = new ItemDrop.ItemData { m_stack = pkg.ReadInt(), m_durability = pkg.ReadSingle() };
            raw.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            raw.m_equipped = pkg.ReadBool();
            raw.m_quality = pkg.ReadInt();
            raw.m_variant = pkg.ReadInt();
            raw.m_worldLevel = pkg.ReadInt();
            raw.m_cheated = pkg.ReadBool();
            int c = pkg.ReadInt();
            for (int j = 0; j < c; j++) { string key = pkg.ReadString(); raw.m_customData[key] = pkg.ReadString(); }
            if (prefab != "") AddItem(prefab.GetStableHashCode(), raw, true);
        }
        if (!silent) Changed();
    }
}
