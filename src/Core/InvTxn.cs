/*
 * Moves items between inventory grid cells by editing each inventory's private item list directly
 * through reflection. MoveToCell snapshots the source and destination before changing anything,
 * then places, splits, merges or swaps the item. Afterwards it compares the item name's total
 * count across both inventories with the count before, and checks that no item object sits in both
 * lists. Any mismatch or exception restores the snapshot, and only a successful move calls Touch.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ixrilio.Core;

/// Shared item move/transfer machinery. Works on the inventory's own item list, snapshots the
/// involved inventories first, checks that the item count is unchanged afterwards and rolls
/// back on any failure.
public sealed class InvTxn
{
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    private static readonly FieldInfo invField = typeof(Inventory).GetField("m_inventory", All);
    private static readonly MethodInfo changed = typeof(Inventory).GetMethod("Changed", All);
    private static System.Collections.Generic.List<ItemDrop.ItemData> itemsF(Inventory inv) => (System.Collections.Generic.List<ItemDrop.ItemData>)invField.GetValue(inv);
    public static System.Collections.Generic.List<ItemDrop.ItemData> Items(Inventory inv) => itemsF(inv);

    /// <summary>
    /// Items records which item objects the list held. State keeps each item's stack and cell,
    /// because moves change those fields in place on shared objects.
    /// </summary>
    private class Snap { public Inventory Inv; public System.Collections.Generic.List<ItemDrop.ItemData> Items; public System.Collections.Generic.List<(ItemDrop.ItemData item, int stack, Vector2i pos)> State; }
    private readonly System.Collections.Generic.List<Snap> snaps = new System.Collections.Generic.List<Snap>();
    public bool RolledBack { get; private set; }

    /// <summary>
    /// Null and repeated inventories are skipped, so a move within one inventory snapshots it only
    /// once.
    /// </summary>
    public InvTxn(params Inventory[] invs)
    {
        foreach (var inv in invs.Where(i => i != null).Distinct())
        {
            var l = itemsF(inv);
            snaps.Add(new Snap { Inv = inv, Items = l.ToList(), State = l.Select(i => (i, i.m_stack, i.m_gridPos)).ToList() });
        }
    }

    /// <summary>
    /// Restoring the list drops any clone added by a split. Resetting stack and cell puts changed
    /// items back to their old count and slot.
    /// </summary>
    public void Rollback()
    {
        foreach (var s in snaps)
        {
            var l = itemsF(s.Inv);
            l.Clear(); l.AddRange(s.Items);
            foreach (var (item, stack, pos) in s.State) { item.m_stack = stack; item.m_gridPos = pos; }
            Touch(s.Inv);
        }
        RolledBack = true;
    }

    public static void Touch(Inventory inv)
    {
        if (inv == null || changed == null) return;
        // Each parameter gets its declared default or null, so the call fits the method's
        // signature. Failures are caught and handed to Diag.Quiet.
        try { var ps = changed.GetParameters(); changed.Invoke(inv, ps.Select(x => x.HasDefaultValue ? x.DefaultValue : null).ToArray<object>()); }
        catch (System.Exception e) { Diag.Quiet("InvTxn:49", e); }
    }

    /// <summary>
    /// Matches on the shared name only, so stacks of different quality under one name count
    /// together.
    /// </summary>
    public static int Total(string name, params Inventory[] invs) =>
        invs.Where(i => i != null).Distinct().Sum(i => itemsF(i).Where(x => x.m_shared.m_name == name).Sum(x => x.m_stack));

    public enum Result { Moved, Merged, Swapped, Rejected }

    public static Result MoveToCell(Inventory from, Inventory to, ItemDrop.ItemData item, int amount, Vector2i pos, out string why)
    {
        why = null;
        if (from == null || to == null || item == null) { why = "nothing to move"; return Result.Rejected; }
        var src = itemsF(from);
        if (!src.Contains(item)) { why = "that item is no longer there"; return Result.Rejected; }
        // An out-of-range amount means the whole stack: with a stack of 12, an amount of 0 or 20
        // becomes 12.
        if (amount <= 0 || amount > item.m_stack) amount = item.m_stack;
        string name = item.m_shared.m_name;
        int before = Total(name, from, to);
        var dst = itemsF(to);
        var occupant = dst.FirstOrDefault(i => i.m_gridPos.x == pos.x && i.m_gridPos.y == pos.y);
        // Dropping an item on its own cell changes nothing, is reported as Moved, and skips the
        // snapshot.
        if (occupant == item) return Result.Moved;

        var tx = new InvTxn(from, to);
        Result res;
        try
        {
            if (occupant == null)
            {
                if (amount == item.m_stack)
                {
                    if (!src.Remove(item)) { why = "could not take it"; tx.Rollback(); return Result.Rejected; }
                    item.m_gridPos = pos; dst.Add(item);
                }
                else
                {
                    // Moving 3 from a stack of 10 leaves 7 in the old cell and adds a clone of 3
                    // at pos.
                    var split = item.Clone(); split.m_stack = amount; split.m_gridPos = pos;
                    item.m_stack -= amount; dst.Add(split);   // remainder keeps the old slot
                }
                res = Result.Moved;
            }
            else if (occupant.m_shared.m_name == name && occupant.m_quality == item.m_quality
                && occupant.m_worldLevel == item.m_worldLevel && occupant.m_shared.m_maxStackSize > 1)
            {
                // Only the free space moves. An occupant at 45 of 50 with an amount of 10 gives
                // room 5, leaving 5 in the source; a source item left at zero is removed.
                int room = System.Math.Min(amount, occupant.m_shared.m_maxStackSize - occupant.m_stack);
                if (room <= 0) { why = "that stack is full"; tx.Rollback(); return Result.Rejected; }
                item.m_stack -= room;
                if (item.m_stack <= 0 && !src.Remove(item)) { why = "could not take it"; tx.Rollback(); return Result.Rejected; }
                occupant.m_stack += room;
                res = Result.Merged;
            }
            else
            {
                // place without destroying the occupant: swap the two items, only within one inventory
                if (from != to) { why = "empty that slot first"; tx.Rollback(); return Result.Rejected; }
                if (amount != item.m_stack) { why = "can't swap part of a stack"; tx.Rollback(); return Result.Rejected; }
                var was = item.m_gridPos;
                item.m_gridPos = pos; occupant.m_gridPos = was;
                res = Result.Swapped;
            }

            int after = Total(name, from, to);
            // Catches one item object ending up in both lists, which the count check alone would
            // miss.
            bool dup = from != to && itemsF(from).Intersect(itemsF(to)).Any();
            if (after != before || dup) { why = "transfer check failed"; tx.Rollback(); return Result.Rejected; }
        }
        catch (System.Exception e) { why = e.Message; tx.Rollback(); return Result.Rejected; }
        Touch(from); if (to != from) Touch(to);
        return res;
    }
}
