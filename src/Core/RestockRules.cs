using System;
using System.Collections.Generic;

namespace Ixrilio.Core {
    /// <summary>Pure decisions for the v0.9.8 bottomless rule (arrows, food, mead),
    ///  kept free of game state so they can be unit tested: classification,
    ///  reach and inventory arithmetic.</summary>
    public static class RestockRules {
        /// <summary>The kinds the rule counts, classified ONCE at stock time.
        ///  <para>Duck probe for mead: a consumable without food values counts
        ///   only when it carries a status effect.</para></summary>
        public enum Kind { None, Ammo, Food, Mead }

        public static Kind Classify(ItemDrop.ItemData.ItemType type, float food,
                                    float foodStamina, float foodEitr, bool hasStatusEffect) {
            // Both ammo types count as Ammo.
            if (type == ItemDrop.ItemData.ItemType.Ammo ||
                type == ItemDrop.ItemData.ItemType.AmmoNonEquipable) return Kind.Ammo;
            if (type != ItemDrop.ItemData.ItemType.Consumable) return Kind.None;
            // Any food value makes the item Food, even if it also carries a status effect.
            if (food > 0f || foodStamina > 0f || foodEitr > 0f) return Kind.Food;
            return hasStatusEffect ? Kind.Mead : Kind.None;
        }

        /// <summary>The player's pickup reach, 5 m; the player's own value can
        ///  only tighten it.</summary>
        public const float VanillaReach = 5f;

        /// <summary>Extra distance allowed for the centre of the target over
        ///  the nearest point.</summary>
        public const float CentreBackstop = 2f;

        /// <summary>The whole action is a no-op beyond the PLAYER's reach, not
        ///  the world's longest collider.</summary>
        public static float Reach(float playerMaxInteract) {
            // NaN or a non-positive value gives 5 m, and anything larger is capped at 5 m.
            return float.IsNaN(playerMaxInteract) || playerMaxInteract <= 0f
                ? VanillaReach : Math.Min(VanillaReach, playerMaxInteract);
        }

        public static bool InReach(float nearestDist, float centreDist, float reach) {
            // For example, at reach 5 a nearest point 4.8 m away with its centre at 6.9 m passes,
            // but a centre at 7.1 m fails. NaN always fails.
            return !float.IsNaN(nearestDist) && !float.IsNaN(centreDist)
                && nearestDist <= reach && centreDist <= reach + CentreBackstop;
        }

        /// <summary>An equipped item is never destroyed, nor one in a locked
        ///  slot of the player's inventory.</summary>
        public static bool DestroyAllowed(bool equipped, bool inPlayerInventory, bool slotLocked) {
            // A locked slot protects an item only in the player's inventory.
            return !equipped && !(inPlayerInventory && slotLocked);
        }

        public static bool Wanted(Kind k, bool ammo, bool food, bool mead) {
            return (k == Kind.Ammo && ammo) || (k == Kind.Food && food) || (k == Kind.Mead && mead);
        }

        /// <summary>Missing stack space across the given stacks, each filled up
        ///  to <paramref name="max"/>; nothing when the item does not stack.</summary>
        public static int Gap(IEnumerable<int> stacks, int max) {
            // Non-stacking items (max 1 or less) never leave a gap.
            if (max <= 1) return 0;
            int gap = 0;
            // Full or overfull stacks add nothing. For example, stacks 10, 50, 45 with max 50 give
            // 45.
            foreach (var s in stacks) if (s < max) gap += max - s;
            return gap;
        }

        /// <summary>How much of each source (in order) one action removes, so the
        ///  removals total at most `need`.</summary>
        public static int[] Take(int need, IList<int> sources) {
            var take = new int[sources.Count];
            for (int i = 0; i < sources.Count && need > 0; i++) {
                // Negative sources give 0. Once need reaches 0, later sources stay 0.
                int t = sources[i] < need ? sources[i] : need;
                if (t < 0) t = 0;
                take[i] = t;
                need -= t;
            }
            return take;
        }

        /// <summary>How much of `amount` goes onto each stack (in order), filling
        ///  each up to <paramref name="max"/>.</summary>
        public static int[] Fill(IList<int> stacks, int max, int amount) {
            var fill = new int[stacks.Count];
            for (int i = 0; i < stacks.Count && amount > 0; i++) {
                // Full or overfull stacks are skipped. Any amount left over is not reported.
                int room = max - stacks[i];
                if (room > 0) {
                    int f = room < amount ? room : amount;
                    fill[i] = f;
                    amount -= f;
                }
            }
            return fill;
        }
    }
}
