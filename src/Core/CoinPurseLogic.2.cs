/*
 * Coin stacks can go beyond the game's normal stack size. One purse cell holds a coin stack whose
 * shared data is a private clone with the cap lifted, and every other coin stack is held to the
 * normal cap. Route and Normalize send overflow into the purse or into split stacks. MoveAsNormal
 * transfers coins inside an InvTxn and rolls back when the combined coin total changes. Stamp
 * copies each over-cap coin stack's size into its custom data, TrueAmount and RestoreLoaded read
 * that value back to top up a loaded stack, and Unstamp removes the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ixrilio.Core
{
    public static class CoinPurseLogic
    {
        public const string Coins = "$item_coins";
        public const string PurseKey = "HF_purse";
        private static int coinsHash;
        /// <summary>
        /// MemberwiseClone is protected, so it is reached through reflection. It makes a shallow
        /// copy, so Unlimited can change the cap without touching the item type's original shared
        /// data.
        /// </summary>
        private static readonly MethodInfo clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // a copy of the shared data with no stack limit (and optionally no weight)
        public static ItemDrop.ItemData.SharedData Unlimited(ItemDrop.ItemData.SharedData shared, bool weightless)
        {
            // Because the copy is shallow, reference-type fields in the copy still point at the
            // same objects as the original.
            var copy = (ItemDrop.ItemData.SharedData)clone.Invoke(shared, null);
            copy.m_maxStackSize = int.MaxValue;
            if (weightless) copy.m_weight = 0f;
            return copy;
        }

        /// <summary>
        /// A null item or null shared data counts as not coins. The match is on the shared name
        /// token only.
        /// </summary>
        public static bool IsCoins(ItemDrop.ItemData it)
        {
            return it?.m_shared != null && it.m_shared.m_name == Coins;
        }

        // adds the amount to the purse cell, creating the purse stack when the cell is empty
        public static bool Route(Inventory inv, ItemDrop.ItemData template, int amount, Vector2i purse, ItemDrop.ItemData.SharedData unlimited)
        {
            // A purse.x below zero means there is no purse cell. A zero or negative amount is
            // refused outright.
            if (inv == null || template == null || amount <= 0 || purse.x < 0) return false;
            List<ItemDrop.ItemData> items = InvTxn.Items(inv);
            ItemDrop.ItemData held = items.FirstOrDefault(i => i.m_gridPos.x == purse.x && i.m_gridPos.y == purse.y);
            if (held != null)
            {
                // A non-coin item sitting in the purse cell blocks routing completely.
                if (!IsCoins(held)) return false;
                held.m_shared = unlimited;
                // The sum is checked in long so it cannot wrap negative. For example,
                // 2,147,483,000 plus 1,000 exceeds int.MaxValue and is refused.
                if ((long)held.m_stack + amount > int.MaxValue) return false;
                held.m_stack += amount;
            }
            else
            {
                // The new purse stack copies the template's fields, then takes the unlimited data,
                // the amount and the purse cell, and is never equipped.
                ItemDrop.ItemData made = template.Clone();
                made.m_shared = unlimited;
                made.m_stack = amount;
                made.m_gridPos = purse;
                made.m_equipped = false;
                items.Add(made);
            }
            InvTxn.Touch(inv);
            return true;
        }

        // every coin stack outside the purse back to the normal cap; the excess goes to the purse, else to free cells
        public static int Normalize(Inventory inv, Vector2i purse, ItemDrop.ItemData.SharedData unlimited, ItemDrop.ItemData.SharedData normal)
        {
            if (inv == null || normal == null) return 0;
            List<ItemDrop.ItemData> items = InvTxn.Items(inv);
            int moved = 0;
            // Flooring the cap at 1 keeps the split loop below making progress even if the shared
            // data reports 0.
            int max = Math.Max(1, normal.m_maxStackSize);
            // The purse stack is refreshed to the unlimited data and excluded from the cap loop.
            ItemDrop.ItemData held = purse.x >= 0 ? items.FirstOrDefault(i => i.m_gridPos.x == purse.x && i.m_gridPos.y == purse.y) : null;
            if (held != null && IsCoins(held) && unlimited != null) held.m_shared = unlimited;
            // ToList takes a snapshot, because the loop adds split stacks to the same list.
            foreach (ItemDrop.ItemData it in items.Where(i => IsCoins(i) && i != held).ToList())
            {
                // Coin stacks outside the purse go back to the normal data if they carry the
                // unlimited data or any cap above normal.
                if (it.m_shared == unlimited || it.m_shared.m_maxStackSize > max) it.m_shared = normal;
                int excess = it.m_stack - max;
                if (excess <= 0) continue;
                // Route takes the whole excess at once. On success the source stack drops to
                // exactly the cap.
                if (unlimited != null && Route(inv, it, excess, purse, unlimited))
                {
                    it.m_stack -= excess;
                    moved += excess;
                    continue;
                }
                // Example with a cap of 100, a stack of 350 and no Route: the parts are 100, 100
                // and 50, and the source ends at 100.
                while (it.m_stack > max)
                {
                    // With no purse cell the whole grid is searched. With a purse cell only rows 1
                    // to 3 are searched.
                    Vector2i cell = Free(inv, purse.x < 0);
                    // When no cell is free, the remainder stays above the cap in the original
                    // stack.
                    if (cell.x < 0) break;
                    int part = Math.Min(max, it.m_stack - max);
                    ItemDrop.ItemData split = it.Clone();
                    split.m_shared = normal;
                    split.m_stack = part;
                    split.m_gridPos = cell;
                    items.Add(split);
                    it.m_stack -= part;
                    moved += part;
                }
            }
            if (moved > 0) InvTxn.Touch(inv);
            return moved;
        }

        public static int CoinsHash
        {
            get
            {
                // The hash is computed on first access and cached, with 0 meaning not yet
                // computed.
                if (coinsHash == 0) return coinsHash = StringExtensionMethods.GetStableHashCode("Coins");
                return coinsHash;
            }
        }

        // the stamped purse amount when it matches the saved stack, else the stack itself
        public static int TrueAmount(ItemDrop.ItemData raw)
        {
            if (raw == null) return 0;
            long amount = raw.m_stack;
            // The stamp is used only if it is larger than the stack, fits in an int, and shares
            // the stack's low 16 bits. For example, a stamp of 70000 with a stack of 4464 matches,
            // because 70000 minus 65536 is 4464, so 70000 is returned.
            if (raw.m_customData != null && raw.m_customData.TryGetValue(PurseKey, out string text) && long.TryParse(text, out long stamped)
                && stamped > amount && stamped <= int.MaxValue && (stamped & 0xFFFF) == (amount & 0xFFFF))
                amount = stamped;
            // The result is clamped to the range 0 to int.MaxValue.
            return (int)Math.Max(0L, Math.Min(amount, int.MaxValue));
        }

        /// <summary>
        /// Only coin stacks above cap that already have a custom data dictionary are stamped. The
        /// result is null when nothing is stamped or inv is null, and it is the list Unstamp
        /// expects.
        /// </summary>
        public static List<ItemDrop.ItemData> Stamp(Inventory inv, int cap)
        {
            List<ItemDrop.ItemData> stamped = null;
            if (inv == null) return null;
            foreach (ItemDrop.ItemData it in InvTxn.Items(inv))
            {
                if (IsCoins(it) && it.m_stack > cap && it.m_customData != null)
                {
                    it.m_customData[PurseKey] = it.m_stack.ToString();
                    if (stamped == null) stamped = new List<ItemDrop.ItemData>();
                    stamped.Add(it);
                }
            }
            return stamped;
        }

        public static void Unstamp(List<ItemDrop.ItemData> l)
        {
            if (l == null) return;
            foreach (ItemDrop.ItemData it in l) it.m_customData?.Remove(PurseKey);
        }

        public static int RestoreLoaded(Inventory inv, ItemDrop.ItemData raw)
        {
            if (inv == null || raw == null) return 0;
            // The loaded item is looked up at the raw item's grid cell, and anything other than
            // coins there is left alone.
            ItemDrop.ItemData loaded = inv.GetItemAt(raw.m_gridPos.x, raw.m_gridPos.y);
            if (!IsCoins(loaded)) return 0;
            int trueAmount = TrueAmount(raw);
            loaded.m_customData?.Remove(PurseKey);
            // kept is the part the load could preserve: the raw stack, up to the loaded item's
            // cap. For example, with a true amount of 70000, a raw stack of 4464 and a cap of 100,
            // kept is 100 and 69900 is added.
            int kept = Math.Min(raw.m_stack, Math.Max(1, loaded.m_shared.m_maxStackSize));
            long missing = (long)trueAmount - kept;
            if (missing <= 0L) return 0;
            // The addition is clamped so that the loaded stack cannot exceed int.MaxValue.
            missing = Math.Min(missing, int.MaxValue - (long)loaded.m_stack);
            if (missing <= 0L) return 0;
            loaded.m_stack += (int)missing;
            return (int)missing;
        }

        // moves a coin stack into normal-sized stacks of the target; rolls back unless the coin total is unchanged
        public static int MoveAsNormal(Inventory from, Inventory to, ItemDrop.ItemData it, ItemDrop.ItemData.SharedData normal)
        {
            // The stack must actually be in the source list, otherwise nothing moves.
            if (from == null || to == null || it == null || normal == null || !IsCoins(it) || !InvTxn.Items(from).Contains(it)) return 0;
            int max = Math.Max(1, normal.m_maxStackSize);
            // The coin total across both inventories is taken before any change and compared again
            // at the end.
            int total = InvTxn.Total(Coins, new Inventory[] { from, to });
            InvTxn txn = new InvTxn(new Inventory[] { from, to });
            int left = it.m_stack;
            int moved = 0;
            bool ok;
            try
            {
                List<ItemDrop.ItemData> target = InvTxn.Items(to);
                // Existing coin stacks in the target are topped up to the cap first. Oversized
                // ones drop to the normal data, and any whose room is zero or negative are
                // skipped.
                foreach (ItemDrop.ItemData stack in target.Where(i => IsCoins(i) && i != it).ToList())
                {
                    if (left <= 0) break;
                    if (stack.m_shared.m_maxStackSize > max) stack.m_shared = normal;
                    int room = max - stack.m_stack;
                    if (room > 0)
                    {
                        int add = Math.Min(room, left);
                        stack.m_stack += add;
                        left -= add;
                        moved += add;
                    }
                }
                while (left > 0)
                {
                    // The target is searched across its full height with no row skipped.
                    Vector2i cell = Free(to, true);
                    if (cell.x < 0) break;
                    ItemDrop.ItemData made = it.Clone();
                    made.m_shared = normal;
                    made.m_stack = Math.Min(max, left);
                    made.m_gridPos = cell;
                    made.m_equipped = false;
                    target.Add(made);
                    left -= made.m_stack;
                    moved += made.m_stack;
                }
                // A fully moved stack is removed from the source. Otherwise the part that found no
                // room stays there.
                if (left <= 0) InvTxn.Items(from).Remove(it);
                else it.m_stack = left;
                // Success needs something moved, an unchanged coin total, and no item object
                // present in both lists.
                ok = moved > 0 && InvTxn.Total(Coins, new Inventory[] { from, to }) == total
                    && !InvTxn.Items(from).Intersect(InvTxn.Items(to)).Any();
            }
            catch { ok = false; }
            if (!ok)
            {
                txn.Rollback();
                return 0;
            }
            InvTxn.Touch(from);
            InvTxn.Touch(to);
            return moved;
        }

        // first empty cell; outside a chest the top row is skipped and only the first four rows count
        private static Vector2i Free(Inventory inv, bool chest)
        {
            List<ItemDrop.ItemData> items = InvTxn.Items(inv);
            // Rows are scanned top down and left to right. Outside a chest with a height of 6,
            // only rows 1, 2 and 3 are tried.
            for (int y = chest ? 0 : 1; y < (chest ? inv.GetHeight() : Math.Min(inv.GetHeight(), 4)); y++)
                for (int x = 0; x < inv.GetWidth(); x++)
                    if (!items.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
            return new Vector2i(-1, -1);
        }
    }
}
