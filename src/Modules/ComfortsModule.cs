using System;
using System.Collections.Generic;
using System.Reflection;
using Ixrilio.Core;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Everyday comforts on the crafting panel.
    ///
    /// • One-click repair: the repair button fixes every worn item the station
    ///   can repair in ONE click instead of one per click (hold Shift for
    ///   vanilla single-item repair). Same per-item check and skill gain as
    ///   repairing one item at a time; it just loops.
    ///
    /// • Wear warning: a short note when an equipped item drops below the
    ///   configured durability, and when it breaks.
    ///
    /// • Shift + Craft amount: how many items one Shift + Craft makes. The
    ///   craft bar takes proportionally longer, so it is never faster per
    ///   item than vanilla.
    /// </summary>
    public class ComfortsModule : Core.Module
    {
        public override string Name => "Comforts";
        public override string DisplayName => "Comforts";
        public override string Description =>
            "Repair everything in one click, a heads-up when worn gear is about to break, and how many Shift + Craft makes";
        public override bool ClientOnly => true;

        // ---------------- Config ----------------

        private static ModOption<bool> RepairAll;
        private static ModOption<bool> WearWarn;
        private static ModOption<float> WearAt;
        private static ModOption<int> MultiCraft;

        protected override void BindOptions()
        {
            RepairAll = Options.Bind(Name, "RepairAll", true,
                "The repair button fixes every worn item the station can repair in one click (hold Shift to repair just one, as in vanilla). Same skill gain and rules as clicking once per item");

            WearWarn = Options.Bind(Name, "WearWarning", true,
                "Show a short note when an equipped item's durability drops below the level below, and when it breaks");
            WearAt = Options.Bind(Name, "WearWarningPercent", 10f,
                "Durability (percent) at which the wear note appears",
                false, 1f, 50f);

            MultiCraft = Options.Bind(Name, "ShiftCraftAmount", 5,
                "How many items Shift + Craft makes at once (5 = vanilla). The craft takes proportionally longer, so it's never faster per item, and costs/skill gain are vanilla's",
                false, 2f, 20f);
            // Only reapplies while the module is enabled; with no InventoryGui yet,
            // ApplyMultiCraft returns and the Awake postfix applies the value later.
            MultiCraft.Changed += _ => { if (on) ApplyMultiCraft(InventoryGui.instance); };
        }

        // Private InventoryGui members used by the batching and the repair.
        private static readonly AccessTools.FieldRef<InventoryGui, bool> multiCrafting =
            AccessTools.FieldRefAccess<InventoryGui, bool>("m_multiCrafting");
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> craftRecipe =
            AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
        private static readonly Action<InventoryGui, Player> doCrafting =
            AccessTools.MethodDelegate<Action<InventoryGui, Player>>(
                AccessTools.Method(typeof(InventoryGui), "DoCrafting", new[] { typeof(Player) }));
        private static readonly Func<InventoryGui, ItemDrop.ItemData, bool> canRepair =
            AccessTools.MethodDelegate<Func<InventoryGui, ItemDrop.ItemData, bool>>(
                AccessTools.Method(typeof(InventoryGui), "CanRepair", new[] { typeof(ItemDrop.ItemData) }));

        protected override void OnEnable()
        {
            // Emptied on enable so every wear and break note is armed again.
            warned.Clear();
            broken.Clear();
            on = true;
            ApplyMultiCraft(InventoryGui.instance);
        }

        protected override void OnDisable()
        {
            on = false;
            RestoreMultiCraft(InventoryGui.instance);
        }

        // Vanilla values captured at InventoryGui.Awake, so the multiplier
        // configures without depending on patch order.
        private const float AwakeUnknown = -1f;
        /// <summary>
        /// -1 means "vanilla values not captured yet"; ApplyMultiCraft and RestoreMultiCraft both
        /// test for a negative amount.
        /// </summary>
        private static int vAmount = (int)AwakeUnknown;
        private static float vDuration = AwakeUnknown;

        /// <summary>
        /// Pure formula, exposed for tests: the bar for a batch of n lasts
        /// vanilla's bar times n / vanilla's amount, so items per minute
        /// stay vanilla's.
        /// </summary>
        internal static float ScaledDuration(float vanillaDuration, int vanillaAmount, int amount)
        {
            // A non-positive vanilla amount would divide by zero, so the duration is left as it
            // is.
            if (vanillaAmount <= 0) return vanillaDuration;
            // Example: vanilla 5 items, configured 20, so the bar lasts 4 times vanilla's; a batch
            // below 1 counts as 1.
            return vanillaDuration * Math.Max(1, amount) / vanillaAmount;
        }

        private static void ApplyMultiCraft(InventoryGui g)
        {
            if (g == null || MultiCraft == null) return;
            // The module was enabled after Awake had run, so the live panel still holds vanilla's
            // values.
            if (vAmount < 0) // Awake hasn't run this session
            {
                vAmount = g.m_multiCraftAmount;
                vDuration = g.m_multiCraftDuration;
            }
            // Batching and scaling need a positive vanilla amount; otherwise the panel is left
            // untouched.
            if (vAmount <= 0) return;
            // Clamped to the option's own range even if the stored value lies outside it.
            int want = Mathf.Clamp(MultiCraft.Value, 2, 20);
            g.m_multiCraftAmount = want;
            g.m_multiCraftDuration = ScaledDuration(vDuration, vAmount, want);
        }

        private static void RestoreMultiCraft(InventoryGui g)
        {
            if (g == null) return;
            // Nothing captured means nothing was changed, so there is nothing to restore.
            if (vAmount < 0) return;
            g.m_multiCraftAmount = vAmount;
            g.m_multiCraftDuration = vDuration;
        }

        [HarmonyPatch]
        private static class MultiCraftPatch
        {
            [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "Awake")]
            static void Post(InventoryGui __instance)
            {
                try
                {
                    // Awake sets fresh vanilla values on each new panel, so they are captured
                    // again before the scaled ones are written over them.
                    vAmount = __instance.m_multiCraftAmount;
                    vDuration = __instance.m_multiCraftDuration;
                    if (on) ApplyMultiCraft(__instance);
                }
                catch (Exception e) { Diag.Once("Comforts:MultiCraft", e); }
            }

            /// <summary>
            /// A Shift + Craft above the vanilla amount is run as repeated
            /// vanilla crafts of at most the vanilla amount each; the item
            /// counts show whether a batch made anything, and the loop stops
            /// when one makes nothing (out of materials / full inventory) or
            /// everything was made. With the vanilla amount (5) not a single
            /// call is intercepted.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
            static bool Batches(InventoryGui __instance, Player player)
            {
                // inBatch is needed because the loop below calls DoCrafting itself; those inner
                // calls come back through this prefix and must run as vanilla.
                if (inBatch || !on || vAmount <= 0 || player == null) return true;
                // Only a Shift + Craft above the vanilla amount is split; anything else runs
                // unchanged.
                if (!multiCrafting(__instance) || __instance.m_multiCraftAmount <= vAmount) return true;

                Recipe recipe = craftRecipe(__instance);
                if (recipe == null || recipe.m_item == null || doCrafting == null) return true;

                int want = __instance.m_multiCraftAmount;
                inBatch = true;
                try
                {
                    string itemName = recipe.m_item.m_itemData.m_shared.m_name;
                    int remaining = want;
                    while (remaining > 0)
                    {
                        // Example: 12 wanted with a vanilla amount of 5 gives batches of 5, 5 and
                        // 2.
                        int batch = Math.Min(vAmount, remaining);
                        __instance.m_multiCraftAmount = batch;
                        // Counted by the item's shared name, so a batch that made nothing leaves
                        // the count unchanged.
                        int before = player.GetInventory().CountItems(itemName);
                        doCrafting(__instance, player);
                        int made = player.GetInventory().CountItems(itemName) - before;
                        if (made == 0) break; // failed (no materials, no room)
                        remaining -= batch;
                    }
                }
                catch (Exception e) { Diag.Once("Comforts:MultiCraftBatch", e); }
                finally
                {
                    // Runs even after an exception, so the panel keeps the configured amount for
                    // the next Shift + Craft.
                    __instance.m_multiCraftAmount = want;
                    inBatch = false;
                }
                // The batches above already crafted, so the original call is skipped.
                return false;
            }
        }

        [HarmonyPatch]
        private static class RepairPatch
        {
            [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "RepairOneItem")]
            static bool Prefix(InventoryGui __instance)
            {
                // Shift, a disabled option or a missing CanRepair hands the click to vanilla's
                // single-item repair.
                if (!RepairAll.Value || ShiftHeld() || canRepair == null) return true;
                // True from RepairEverything means the click was handled and vanilla is skipped;
                // false, or an exception, lets vanilla run.
                try { return !RepairEverything(__instance); }
                catch (Exception e) { Diag.Once("Comforts:RepairAll", e); return true; }
            }
        }

        [HarmonyPatch]
        private static class WearPatch
        {
            [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
            static void Postfix(Player __instance)
            {
                // Only the local player, and at most once per second, to keep the work out of
                // every frame.
                if (__instance != Player.m_localPlayer || Time.time < nextCheck) return;
                try { CheckWear(__instance); }
                catch (Exception e) { Diag.Quiet("Comforts:Wear", e); }
            }
        }

        // ---------------- Repair all ----------------

        private static readonly List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Reused across clicks; it only ever holds the first four repaired names.
        /// </summary>
        private static readonly System.Text.StringBuilder sb = new System.Text.StringBuilder(128);

        /// <summary>
        /// Repairs every worn item the station can repair at once, with
        /// vanilla's CanRepair check and crafting skill gain per item.
        /// Returns false when it can't run, so vanilla handles the click.
        /// </summary>
        internal static bool RepairEverything(InventoryGui gui)
        {
            Player p = Player.m_localPlayer;
            if (p == null || gui == null || canRepair == null) return false;
            var station = p.GetCurrentCraftingStation();
            // Needs a usable station, or the no-cost cheat with no station at all.
            if ((station == null && !p.NoCostCheat()) || (station && !station.CheckUsable(p, false)))
            {
                return true; // vanilla would do nothing either — swallow the click
            }

            // The shared list is emptied before and after use, so no item references are kept
            // between clicks.
            worn.Clear();
            p.GetInventory().GetWornItems(worn);
            int repaired = 0;
            sb.Length = 0;
            foreach (var item in worn)
            {
                if (item == null || !canRepair(gui, item)) continue;
                float max = item.GetMaxDurability();
                // Skips items without a positive maximum, which would divide by zero below.
                if (max <= 0f) continue;
                // The gain is the missing share of durability, e.g. an item at 30% raises Crafting
                // by 0.7.
                p.RaiseSkill(Skills.SkillType.Crafting,
                    1f - item.m_durability / max);
                item.m_durability = max;
                // Only four names are listed, e.g. six repairs read "A, B, C, D and 2 more".
                if (repaired < 4)
                {
                    if (repaired > 0) sb.Append(", ");
                    sb.Append(Localization.instance.Localize(item.m_shared.m_name));
                }
                repaired++;
            }
            worn.Clear();
            if (repaired == 0)
            {
                p.Message(MessageHud.MessageType.Center, "No more item to repair");
                return true;
            }
            // A Unity object test, so a destroyed station or no station (cheat) plays no effect.
            if (station)
                station.m_repairItemDoneEffects.Create(station.transform.position,
                    Quaternion.identity, null, 1f);
            // A single repair uses the game's localized message with the item's name.
            if (repaired == 1)
                p.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$msg_repaired", sb.ToString()));
            else
                p.Message(MessageHud.MessageType.Center,
                    "Repaired " + repaired + " items: " + sb +
                    (repaired > 4 ? " and " + (repaired - 4) + " more" : ""));
            return true;
        }

        private static bool ShiftHeld()
        {
            return Ixrilio.UI.Widgets.KeyHeld(KeyCode.LeftShift)
                || Ixrilio.UI.Widgets.KeyHeld(KeyCode.RightShift);
        }

        // ---------------- Durability warning ----------------
        // Each item is reported once per dip below the threshold; repairing
        // it back up re-arms the note.

        private static bool on;
        private static bool inBatch;
        private static float nextCheck;
        private static readonly HashSet<ItemDrop.ItemData> warned =
            new HashSet<ItemDrop.ItemData>();
        private static readonly HashSet<ItemDrop.ItemData> broken =
            new HashSet<ItemDrop.ItemData>();

        private static void CheckWear(Player p)
        {
            if (!WearWarn.Value || Time.time < nextCheck) return;
            // Scans the inventory at most once per second.
            nextCheck = Time.time + 1f;
            Inventory inv = p.GetInventory();
            if (inv == null) return;
            // Example: the default 10 becomes 0.1.
            float at = Mathf.Clamp(WearAt.Value, 1f, 50f) / 100f;
            foreach (var item in inv.GetAllItems())
            {
                if (item == null || !item.m_equipped || !item.m_shared.m_useDurability) continue;
                float max = item.GetMaxDurability();
                if (max <= 0f) continue;
                float frac = item.m_durability / max;
                // A broken item is reported once; it is also marked warned so the worn note does
                // not fire again for the same dip.
                if (frac <= 0f)
                {
                    if (broken.Add(item))
                        p.Message(MessageHud.MessageType.TopLeft,
                            "<color=#E06A4E>" + Localization.instance.Localize(item.m_shared.m_name) +
                            " is broken</color> — repair it at a crafting station");
                    warned.Add(item);
                }
                else if (frac < at)
                {
                    broken.Remove(item);
                    if (warned.Add(item))
                        p.Message(MessageHud.MessageType.TopLeft,
                            "<color=#F5CC73>" + Localization.instance.Localize(item.m_shared.m_name) +
                            " is badly worn (" + Mathf.CeilToInt(frac * 100f) + "%)</color>");
                }
                else if (frac >= at + 0.05f)
                {
                    warned.Remove(item);
                    broken.Remove(item);
                }
            }
            // Caps both sets at 64 entries; clearing re-arms every note, so items still below the
            // threshold are reported again on the next scan.
            if (warned.Count > 64) warned.Clear();
            if (broken.Count > 64) broken.Clear();
        }
    }
}
