/*
 * Provides rollback over inventories and a checked single-item move between grid cells. The item
 * list of each inventory comes from Inventory's private m_inventory field through reflection. An
 * InvTxn copies each list, along with the stack size and grid cell of each item, and Rollback
 * writes those copies back into the live lists. MoveToCell opens a transaction before changing
 * anything and performs a move, split, merge or same-inventory swap. It then checks that the
 * combined stack total of that item name is unchanged and that no item sits in both inventories.
 * Any failed check or exception rolls everything back. Touch calls the inventory's private Changed
 * method: MoveToCell calls it only on success, and Rollback calls it on each restored inventory.
 */
namespace Ixrilio.Core;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>Snapshot-based transaction over one or more inventories: rollback restores each
/// inventory's list, plus every item's stack count and grid position.</summary>
public sealed class InvTxn
{
    public bool RolledBack { get; private set; }

    private const BindingFlags All = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;
    private static System.Collections.Generic.List<ItemDrop.ItemData> itemsF(Inventory inv) =>
        (System.Collections.Generic.List<ItemDrop.ItemData>)invField.GetValue(inv);

    /// <summary>An inventory's live item list, read from its private field.</summary>
    public static System.Collections.Generic.List<ItemDrop.ItemData> Items(Inventory inv) => itemsF(inv);

    private class Snap
    {
        public Inventory Inv;
        public List<ItemDrop.ItemData> Items;
        /// <summary>
        /// These tuples refer to the same item objects, so Rollback writes the saved stack and cell
        /// back onto items that may have been changed since.
        /// </summary>
        public List<(ItemDrop.ItemData item, int stack, Vector2i pos)> State;
    }
    private readonly List<Snap> snaps = new();

    public InvTxn(params Inventory[] invs)
    {
        // Null and repeated inventories are skipped, so from == to is captured only once.
        foreach (var inv in invs.Where(i => i != null).Distinct())
        {
            var items = itemsF(inv);
            // ToList makes a separate copy, so later adds and removes on the live list leave the
            // snapshot unchanged.
            snaps.Add(new Snap { Inv = inv, Items = items.ToList(),
                State = items.Select(i => (i, i.m_stack, i.m_gridPos)).ToList() });
        }
    }

    public void Rollback()
    {
        foreach (var s in snaps)
        {
            var items = itemsF(s.Inv);
            // The list is refilled in place, so the Inventory keeps the same list object; any item
            // added since, such as a split clone, is dropped.
            items.Clear(); items.AddRange(s.Items);
            foreach (var (item, stack, pos) in s.State) { item.m_stack = stack; item.m_gridPos = pos; }
            Touch(s.Inv);
        }
        RolledBack = true;
    }

    private static readonly FieldInfo invField = typeof(Inventory).GetField("m_inventory", All);
    private static readonly MethodInfo changed = typeof(Inventory).GetMethod("Changed", All);
    public static void Touch(Inventory inv)
    {
        if (inv == null || changed == null) return;
        // Each parameter of Changed gets its declared default or null, and any exception from the
        // call is discarded.
        try { var ps = changed.GetParameters(); changed.Invoke(inv, ps.Select(x => x.HasDefaultValue ? x.DefaultValue : null).ToArray()); } catch { }
    }

    /// <summary>
    /// Sums m_stack for the matching name; Distinct keeps from == to from being counted twice, e.g.
    /// stacks 5 and 3 total 8, not 16.
    /// </summary>
    public static int Total(string name, params Inventory[] invs) =>
        invs.Where(i => i != null).Distinct().Sum(i => itemsF(i).Where(x => x.m_shared.m_name == name).Sum(x => x.m_stack));

    public enum Result { Moved, Merged, Swapped, Rejected }

    /// <summary>Move/merge/swap of exactly one item across inventories with verification.
    /// Returns Rejected (and leaves state untouched) when anything doesn't fit or fails checks.</summary>
    public static Result MoveToCell(Inventory from, Inventory to, ItemDrop.ItemData item, int amount, Vector2i pos, out string why)
    {
        why = null;
        if (from == null || to == null || item == null) { why = "nothing to move"; return Result.Rejected; }
        var fromItems = itemsF(from);
        if (!fromItems.Contains(item)) { why = "that item is no longer there"; return Result.Rejected; }
        // An amount of zero, a negative amount or more than the stack means the whole stack, e.g.
        // amount 0 on a stack of 7 moves 7.
        if (amount <= 0 || amount > item.m_stack) amount = item.m_stack;
        var name = item.m_shared.m_name;
        var totalBefore = Total(name, from, to);
        var toItems = itemsF(to);
        var target = toItems.FirstOrDefault(i => i.m_gridPos.x == pos.x && i.m_gridPos.y == pos.y);
        // Dropping an item on its own cell returns Moved without any change or Touch.
        if (target == item) return Result.Moved; // clicked back where it already is

        var txn = new InvTxn(from, to);
        Result result;
        try
        {
            if (target == null)
            {
                // A whole stack moves the same object; a partial amount clones it, e.g. stack 10
                // with amount 4 leaves 6 behind and puts 4 in the cell.
                if (amount == item.m_stack)
                {
                    if (!fromItems.Remove(item)) { why = "could not take it"; txn.Rollback(); return Result.Rejected; }
                    item.m_gridPos = pos; toItems.Add(item);
                }
                else
                {
                    var part = item.Clone(); part.m_stack = amount; part.m_gridPos = pos;
                    item.m_stack -= amount; toItems.Add(part);
                }
                result = Result.Moved;
            }
            else if (target.m_shared.m_name == name && target.m_quality == item.m_quality && target.m_worldLevel == item.m_worldLevel
                     && target.m_shared.m_maxStackSize > 1)
            {
                // Only what fits is moved, e.g. max 50, target 45 and amount 10 give add 5, and
                // the source keeps the rest.
                var room = target.m_shared.m_maxStackSize - target.m_stack;
                var add = System.Math.Min(amount, room);
                if (add <= 0) { why = "that stack is full"; txn.Rollback(); return Result.Rejected; }
                item.m_stack -= add;
                // The source item is removed only when its stack reaches zero.
                if (item.m_stack <= 0 && !fromItems.Remove(item)) { why = "could not take it"; txn.Rollback(); return Result.Rejected; }
                target.m_stack += add;
                result = Result.Merged;
            }
            else
            {
                // A swap needs both items in one inventory and a whole stack; both items simply
                // exchange grid cells.
                if (from != to) { why = "empty that slot first"; txn.Rollback(); return Result.Rejected; } // no cross-inventory swap
                if (amount != item.m_stack) { why = "can't swap part of a stack"; txn.Rollback(); return Result.Rejected; }
                var from2 = item.m_gridPos;
                item.m_gridPos = pos; target.m_gridPos = from2;
                result = Result.Swapped;
            }

            var totalAfter = Total(name, from, to);
            // The overlap check applies only across two different inventories, where one item
            // object in both lists would duplicate it.
            var overlap = from != to && itemsF(from).Intersect(itemsF(to)).Any();
            if (totalAfter != totalBefore || overlap)
            { why = "transfer check failed"; txn.Rollback(); return Result.Rejected; }
        }
        catch (System.Exception e) { why = e.Message; txn.Rollback(); return Result.Rejected; }

        Touch(from); if (to != from) Touch(to);
        return result;
    }
}
