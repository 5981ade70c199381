using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Ixrilio.Core;

// pure: the effective-limit coin purse (CoinPurse feature): coins act like one
// oversized stack.
public static class CoinPurseLogic
{
    public const string Coins = "$item_coins";

    // the stamp key written on a coins item at save time: the true amount,
    // read back at load to restore it across a restart
    public const string PurseKey = "HF_purse";
    static int coinsHash;
    /// <summary>
    /// MemberwiseClone is a shallow copy: reference fields stay shared with the original, and only
    /// the two value fields set in Unlimited differ.
    /// </summary>
    static readonly MethodInfo clone = typeof(object).GetMethod("MemberwiseClone",
        BindingFlags.Instance | BindingFlags.NonPublic);

    // a parallel unlimited, optionally weightless copy of a coins shared data
    // (the original stays untouched)
    public static ItemDrop.ItemData.SharedData Unlimited(ItemDrop.ItemData.SharedData shared, bool weightless)
    {
        var shared2 = (ItemDrop.ItemData.SharedData)clone.Invoke(shared, null);
        shared2.m_maxStackSize = int.MaxValue;
        if (weightless) shared2.m_weight = 0f;
        return shared2;
    }

    public static bool IsCoins(ItemDrop.ItemData it) =>
        it?.m_shared != null && it.m_shared.m_name == Coins;

    // add `amount` coins; at the reserved slot (x,y) merge into the
    // existing coins stack, else place a clone there.
    // false when the slot holds something else or the stack would overflow.
    public static bool Route(Inventory inv, ItemDrop.ItemData template, int amount,
                             Vector2i purse, ItemDrop.ItemData.SharedData unlimited)
    {
        // A negative purse.x means there is no reserved purse slot.
        if (inv == null || template == null || amount <= 0 || purse.x < 0) return false;
        var items = InvTxn.Items(inv);
        var slot = items.FirstOrDefault(i => i.m_gridPos.x == purse.x && i.m_gridPos.y == purse.y);
        if (slot != null)
        {
            if (!IsCoins(slot)) return false; // reserved slot occupied by something else
            // The shared data is switched to unlimited before adding, so a stack at the stock cap
            // can grow. It stays switched even when the overflow check below returns false.
            slot.m_shared = unlimited;
            if ((long)slot.m_stack + amount > int.MaxValue) return false;
            slot.m_stack += amount;
        }
        else
        {
            // A new stack is never equipped, even when the template was.
            var clone = template.Clone();
            clone.m_shared = unlimited;
            clone.m_stack = amount;
            clone.m_gridPos = purse;
            clone.m_equipped = false;
            items.Add(clone);
        }
        InvTxn.Touch(inv);
        return true;
    }

    // heal coins stacks above the stock limit: route each excess into the
    // purse, else split it into normal stacks in free slots. Returns the
    // amount moved. Untouched when nothing exceeds the cap.
    public static int Normalize(Inventory inv, Vector2i purse,
                                ItemDrop.ItemData.SharedData unlimited,
                                ItemDrop.ItemData.SharedData normal)
    {
        if (inv == null || normal == null) return 0;
        var items = InvTxn.Items(inv);
        int moved = 0;
        // A stock limit of zero or less is treated as 1.
        int cap = Math.Max(1, normal.m_maxStackSize);
        var slot = purse.x >= 0
            ? items.FirstOrDefault(i => i.m_gridPos.x == purse.x && i.m_gridPos.y == purse.y)
            : null;
        // The purse slot keeps unlimited shared data and is left out of the scan below.
        if (slot != null && IsCoins(slot) && unlimited != null) slot.m_shared = unlimited;
        var over = items.Where(i => IsCoins(i) && i != slot).ToList();
        foreach (var it in over)
        {
            // Any coins stack outside the purse goes back to normal limits.
            if (it.m_shared == unlimited || it.m_shared.m_maxStackSize > cap)
                it.m_shared = normal; // back to the normal shared data
            int excess = it.m_stack - cap;
            if (excess <= 0) continue;
            // pull the excess into the purse
            if (unlimited != null && Route(inv, it, excess, purse, unlimited))
            {
                it.m_stack -= excess;
                moved += excess;
                continue;
            }
            // ...or split it into chunks up to the limit in free slots
            while (it.m_stack > cap)
            {
                // Without a purse, every row is searched. With one, only player rows 1..3 are
                // searched.
                var free = Free(inv, purse.x < 0);
                // With no free slot the loop stops and the stack stays above cap.
                if (free.x < 0) break;
                // Stack 250, cap 100: first chunk 100 (150 left), then 50, which leaves exactly
                // 100.
                int chunk = Math.Min(cap, it.m_stack - cap); // keep exactly cap in `it`
                var p = it.Clone();
                p.m_shared = normal;
                p.m_stack = chunk;
                p.m_gridPos = free;
                items.Add(p);
                it.m_stack -= chunk;
                moved += chunk;
            }
        }
        if (moved > 0) InvTxn.Touch(inv);
        return moved;
    }

    // coins tracked by stable name hash (localization-safe)
    public static int CoinsHash => coinsHash != 0 ? coinsHash : coinsHash = "Coins".GetStableHashCode();

    // the true amount for a possibly-stamped coins stack: the m_customData[PurseKey] int
    // when it is readable and greater than m_stack. The low-16-bit guard requires the
    // stamp to agree with the stored stack, so a stale stamp never inflates a balance.
    public static int TrueAmount(ItemDrop.ItemData raw)
    {
        if (raw == null) return 0;
        long best = raw.m_stack;
        if (raw.m_customData != null &&
            raw.m_customData.TryGetValue(PurseKey, out var s) &&
            long.TryParse(s, out var stamped) &&
            stamped > best && stamped <= int.MaxValue &&
            (stamped & 0xFFFF) == (best & 0xFFFF))
            best = stamped;
        return (int)System.Math.Max(0L, System.Math.Min(best, (long)int.MaxValue));
    }

    // save-time stamp/unstamp. Stamp writes the true amount as a string into
    // m_customData[PurseKey] for every coins stack holding more than cap and returns
    // the stamped items so Unstamp can clear them after the write.
    public static List<ItemDrop.ItemData> Stamp(Inventory inv, int cap)
    {
        List<ItemDrop.ItemData> stamped = null;
        if (inv == null) return null;
        foreach (var it in InvTxn.Items(inv))
            if (IsCoins(it) && it.m_stack > cap && it.m_customData != null)
            {
                it.m_customData[PurseKey] = it.m_stack.ToString();
                (stamped ??= new List<ItemDrop.ItemData>()).Add(it);
            }
        // Null when nothing was stamped. Unstamp accepts null.
        return stamped;
    }

    public static void Unstamp(List<ItemDrop.ItemData> l)
    {
        if (l != null) foreach (var it in l) it.m_customData?.Remove(PurseKey);
    }

    // load-time: the loaded coins stack may have been clamped; add back the
    // difference up to the raw data's true amount. Returns the amount added.
    public static int RestoreLoaded(Inventory inv, ItemDrop.ItemData raw)
    {
        if (inv == null || raw == null) return 0;
        var e = inv.GetItemAt(raw.m_gridPos.x, raw.m_gridPos.y);
        if (!IsCoins(e)) return 0;
        int t = TrueAmount(raw);
        // The stamp is removed from the live item even when nothing is added.
        e.m_customData?.Remove(PurseKey);
        // The amount the loaded stack is taken to hold. Raw 4464 with stock max 999 gives 999, so
        // a true 70000 adds 69001.
        int cap = System.Math.Min(raw.m_stack, System.Math.Max(1, e.m_shared.m_maxStackSize));
        long add = (long)t - cap;
        if (add <= 0) return 0;
        // The addition is capped at the stack's remaining int headroom.
        add = System.Math.Min(add, (long)int.MaxValue - e.m_stack);
        if (add <= 0) return 0;
        e.m_stack += (int)add;
        return (int)add;
    }

    // a full transfer of a coins holder into `to` as normal stacks: merges
    // into existing coins stacks, puts the remainder into free slots; removes
    // `it` when empty, else leaves it holding the remainder. Returns the
    // amount moved; verifies the totals or rolls back via InvTxn.
    public static int MoveAsNormal(Inventory from, Inventory to, ItemDrop.ItemData it,
                                   ItemDrop.ItemData.SharedData normal)
    {
        if (from == null || to == null || it == null || normal == null
            || !IsCoins(it) || !InvTxn.Items(from).Contains(it)) return 0;
        int cap = Math.Max(1, normal.m_maxStackSize);
        // Coin total across both inventories, used to check afterwards that no coins were created
        // or lost.
        int totalBefore = InvTxn.Total(Coins, from, to);
        var tx = new InvTxn(from, to);
        int remaining = it.m_stack;
        int moved = 0;
        bool verified;
        try
        {
            var items = InvTxn.Items(to);
            // The moving holder itself is never a merge target.
            var stacks = items.Where(i => IsCoins(i) && i != it).ToList();
            foreach (var st in stacks)
            {
                if (remaining <= 0) break;
                // An oversized destination stack is demoted to normal before its free room is
                // measured.
                if (st.m_shared.m_maxStackSize > cap) st.m_shared = normal;
                int room = cap - st.m_stack;
                if (room <= 0) continue;
                int give = Math.Min(room, remaining);
                st.m_stack += give;
                remaining -= give;
                moved += give;
            }
            while (remaining > 0)
            {
                // All rows of `to` are searched, as for a chest.
                var free = Free(to, true);
                if (free.x < 0) break;
                var p = it.Clone();
                p.m_shared = normal;
                p.m_stack = Math.Min(cap, remaining);
                p.m_gridPos = free;
                p.m_equipped = false;
                items.Add(p);
                remaining -= p.m_stack;
                moved += p.m_stack;
            }
            if (remaining <= 0) InvTxn.Items(from).Remove(it);
            else it.m_stack = remaining;
            // Success needs at least one coin moved, an unchanged total, and no item object
            // present in both inventories.
            verified = moved > 0
                && InvTxn.Total(Coins, from, to) == totalBefore
                && !InvTxn.Items(from).Intersect(InvTxn.Items(to)).Any();
        }
        catch (Exception e) { Diag.Quiet("CoinPurseLogic:140", e); verified = false; }
        // Any failed check or exception undoes the move through tx, returns 0 and touches neither
        // inventory.
        if (!verified) { tx.Rollback(); return 0; }
        InvTxn.Touch(from);
        InvTxn.Touch(to);
        return moved;
    }

    // free slot: player backpack rows 1..3 (chests all rows); none = (-1,-1)
    static Vector2i Free(Inventory inv, bool chest)
    {
        var items = InvTxn.Items(inv);
        // Player inventories skip row 0 and stop at row 3. A height of 4 gives rows 1, 2 and 3.
        for (int y = chest ? 0 : 1; y < (chest ? inv.GetHeight() : Math.Min(inv.GetHeight(), 4)); y++)
            for (int x = 0; x < inv.GetWidth(); x++)
                if (!items.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y))
                    return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
}
