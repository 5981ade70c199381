/*
 * Swaps the local player's worn gear with an armor stand's contents when the shortcut is pressed
 * while hovering the stand. A postfix on Player.Update checks the guards and starts the Swap
 * coroutine. Swap takes ownership of the stand's network object, checks range and access again,
 * and then calls Do. Do pairs each stand slot with the matching worn item and moves items between
 * the inventory and the stand inside an InvTxn. It checks that item totals are unchanged, and only
 * then writes the stand's ZDO and broadcasts the new visuals. The static busy flag allows only one
 * swap at a time, and on gates everything on the module being enabled.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Ixrilio.Core;

namespace Ixrilio.Modules
{
    public class ArmorStandSwapModule : Core.Module
    {
        /// <summary>
        /// Reflection handles into private game fields and methods, resolved once; the Humanoid
        /// refs read the player's currently equipped item for each slot.
        /// </summary>
        static readonly AccessTools.FieldRef<ArmorStand, ZNetView> nview =
            AccessTools.FieldRefAccess<ArmorStand, ZNetView>("m_nview");
        static readonly MethodInfo canAttach = AccessTools.Method(typeof(ArmorStand), "CanAttach");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> right = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> left = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> chest = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> legs = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> helmet = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> shoulder = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> utility = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");
        static readonly MethodInfo updateSupports = AccessTools.Method(typeof(ArmorStand), "UpdateSupports");
        static ModOption<KeyboardShortcut> Key;
        /// <summary>
        /// on follows OnEnable and OnDisable; busy stays set for the whole life of a Swap
        /// coroutine, so the key handler cannot start a second one.
        /// </summary>
        static bool on, busy;

        public override string Name => "ArmorStandSwap";
        public override string DisplayName => "Armor Stand Swap";
        public override string Description => "Press Shift+S while looking at an armor stand: swap everything you wear with what the stand wears, slot for slot";

        protected override void BindOptions()
        {
            Key = KeyMigrate.Shortcut(Name, "SwapShortcut", new KeyboardShortcut(KeyCode.S, KeyCode.LeftShift),
                "SwapKey", KeyCode.S,
                "While looking at an armor stand, this key combination swaps your worn gear with the stand's (default Shift+S; S alone does nothing)");
        }

        protected override void OnEnable() => on = true;
        protected override void OnDisable() => on = false;

        /// <summary>
        /// Per-slot ZDO keys are the slot index joined with a suffix and hashed, so slot 2 uses
        /// "2_item" and "2_variant"; StandItem and WriteSlot must build the same keys.
        /// </summary>
        static int ItemHash(int i) => (i + "_item").GetStableHashCode();
        static int VariantHash(int i) => (i + "_variant").GetStableHashCode();

        static ArmorStand Hovered(Player p)
        {
            GameObject h = p.GetHoverObject();
            // Hover can land on a child object, so the stand is searched for upward through the
            // parents; nothing hovered gives null.
            return h ? h.GetComponentInParent<ArmorStand>() : null;
        }

        static ItemDrop.ItemData Worn(Player p, ArmorStand.ArmorStandSlot s)
        {
            switch (s.m_slot)
            {
                case VisSlot.Helmet: return helmet(p);
                case VisSlot.Chest: return chest(p);
                case VisSlot.Legs: return legs(p);
                case VisSlot.Shoulder: return shoulder(p);
                case VisSlot.Utility: return utility(p);
                // Each hand slot and its back slot map to the same held item, so one right-hand
                // weapon is returned for both HandRight and BackRight.
                case VisSlot.HandRight:
                case VisSlot.BackRight: return right(p);
                case VisSlot.HandLeft:
                case VisSlot.BackLeft: return left(p);
                // Slots of any other kind never receive worn gear.
                default: return null;
            }
        }

        static bool Fits(ArmorStand st, ArmorStand.ArmorStandSlot s, ItemDrop.ItemData it)
        {
            // An item without a drop prefab cannot be stored, because WriteSlot saves the prefab
            // name's hash.
            if (it == null || !it.m_dropPrefab) return false;
            // The stand's private CanAttach decides first; any exception from the reflected call
            // counts as not fitting.
            try { if (!(bool)canAttach.Invoke(st, new object[] { s, it })) return false; }
            catch { return false; }
            var t = it.m_shared.m_itemType;
            // Legs and chest pass at once; every other type must have a child transform named
            // attach or attach_skin on its drop prefab.
            if (t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Chest) return true;
            foreach (Transform c in it.m_dropPrefab.transform)
                if (c.name == "attach" || c.name == "attach_skin") return true;
            return false;
        }

        static ItemDrop.ItemData StandItem(ZDO z, int i)
        {
            int h = z.GetInt(ItemHash(i), 0);
            // Hash 0 marks an empty slot, the same value WriteSlot stores when it clears one.
            if (h == 0) return null;
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(h) : null;
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) return null;
            // The prefab's item data is cloned so the template stays untouched, then filled from
            // the per-slot ZDO data.
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            ItemDrop.LoadFromZDO(item, z, i);
            // Stack is forced to 1 again after loading, so a stand slot yields a single item
            // whatever the ZDO held.
            item.m_stack = 1;
            return item;
        }

        static void WriteSlot(ArmorStand st, ZDO z, int i, ItemDrop.ItemData it)
        {
            // A null item clears the slot: hash 0 goes into the ZDO, and an RPC with hash and
            // variant 0 goes to every client.
            if (it == null)
            {
                z.Set(ItemHash(i), 0);
                nview(st).InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", new object[] { i, 0, 0 });
                return;
            }
            // The stored copy is a single, unequipped item, so the wearer's equipped state is not
            // saved onto the stand.
            var copy = it.Clone();
            copy.m_stack = 1;
            copy.m_equipped = false;
            int hash = it.m_dropPrefab.name.GetStableHashCode();
            z.Set(ItemHash(i), hash);
            z.Set(VariantHash(i), copy.m_variant);
            ItemDrop.SaveToZDO(copy, z, i);
            // The RPC carries the same hash and variant just stored, so every client shows what
            // the ZDO now holds.
            nview(st).InvokeRPC(ZNetView.Everybody, "RPC_SetVisualItem", new object[] { i, hash, copy.m_variant });
        }

        /// <summary>
        /// Items are grouped by shared name and quality; for example, two quality-3 items with the
        /// same name both count under name|3.
        /// </summary>
        static string TallyKey(ItemDrop.ItemData i) => i.m_shared.m_name + "|" + i.m_quality;

        internal static void Tally(System.Collections.Generic.Dictionary<string, int> d, ItemDrop.ItemData it)
        {
            if (it == null) return;
            // A missing key leaves p at 0, so the first item starts the count at its own stack.
            d.TryGetValue(TallyKey(it), out int p);
            d[TallyKey(it)] = p + it.m_stack;
        }

        static System.Collections.IEnumerator Swap(Player p, ArmorStand st)
        {
            // busy is cleared in finally, which also runs when the coroutine ends early through
            // yield break.
            busy = true;
            try
            {
                ZNetView nv = nview(st);
                // Without a valid network view there is no ZDO to write, so the swap ends quietly.
                if (!nv || !nv.IsValid()) yield break;
                if (!nv.IsOwner())
                {
                    nv.InvokeRPC("RPC_RequestOwn");
                    // Ownership is polled once per frame for up to 2 seconds; the wait also stops
                    // if the stand is destroyed or its view becomes invalid.
                    float until = Time.time + 2f;
                    while (st && nv.IsValid() && !nv.IsOwner() && Time.time < until) yield return null;
                    if (!st || !nv.IsValid() || !nv.IsOwner())
                    {
                        Util.Msg("Someone else is using this armor stand", true);
                        yield break;
                    }
                }
                // Frames may have passed while waiting, so the player is checked again. Because &&
                // binds tighter than ||, only being away from the stand by more than 4 units while
                // no longer hovering it ends the swap.
                if (!p || p.IsDead() || Hovered(p) != st && Vector3.Distance(p.transform.position, st.transform.position) > 4f) yield break;
                // Access is checked again because it may have changed during the ownership wait.
                if (!PrivateArea.CheckAccess(st.transform.position, 0f, true)) yield break;
                Do(p, st, nv.GetZDO());
            }
            finally { busy = false; }
        }

        static void Do(Player p, ArmorStand st, ZDO z)
        {
            var inv = p.GetInventory();
            int n = st.m_slots.Count;
            var give = new ItemDrop.ItemData[n];
            var take = new ItemDrop.ItemData[n];
            var used = new System.Collections.Generic.HashSet<ItemDrop.ItemData>();
            for (int i = 0; i < n; i++)
            {
                var s = st.m_slots[i];
                take[i] = StandItem(z, i);
                var w = Worn(p, s);
                // Because of the shared hand mapping, used keeps a held item to the first slot
                // that accepts it; an item is given only if the slot fits it and the inventory
                // holds it.
                if (w != null && !used.Contains(w) && Fits(st, s, w) && inv.ContainsItem(w))
                {
                    give[i] = w;
                    used.Add(w);
                }
            }

            int g = give.Count(x => x != null), k = take.Count(x => x != null);
            if (g == 0 && k == 0) { Util.Msg("Nothing to swap", true); return; }
            // Giving frees slots and taking fills them, so only the difference must fit: taking 3
            // and giving 1 needs 2 empty slots.
            if (k - g > inv.GetEmptySlots()) { Util.Msg("Your inventory is full", true); return; }

            // before counts the inventory, which still holds the worn items, plus what the stand
            // will hand over. after counts the inventory plus the given items, so a correct swap
            // gives identical tallies.
            var before = new System.Collections.Generic.Dictionary<string, int>();
            foreach (var it in inv.GetAllItems()) Tally(before, it);
            foreach (var it in take) Tally(before, it);
            // Equipped items are snapshotted so a failed swap can re-equip them after the
            // rollback.
            var eq = inv.GetEquippedItems().ToList();
            var txn = new InvTxn(new[] { inv });
            var taken = new System.Collections.Generic.List<ItemDrop.ItemData>();
            bool ok = true;
            string why = "";
            try
            {
                // Worn items are unequipped before they are removed from the inventory.
                foreach (var w in give) if (w != null) p.UnequipItem(w, false);
                foreach (var w in give) if (w != null && !inv.RemoveItem(w)) { ok = false; why = "could not take " + w.m_shared.m_name; break; }
                if (ok)
                    foreach (var it in take)
                    {
                        if (it == null) continue;
                        // A failed add stops the loop; the adds made before it are undone by the
                        // rollback.
                        if (!inv.AddItem(it)) { ok = false; why = "no room for " + it.m_shared.m_name; break; }
                        taken.Add(it); // clones added to the inventory are now ours to equip
                    }

                if (ok)
                {
                    var after = new System.Collections.Generic.Dictionary<string, int>();
                    foreach (var it in inv.GetAllItems()) Tally(after, it);
                    foreach (var it in give) Tally(after, it); // worn items aren't in the inventory right now
                    // Every key must match with the same count, and neither side may have extra
                    // keys, so any item lost or duplicated by the moves cancels the swap.
                    ok = after.Count == before.Count && before.All(kv => after.TryGetValue(kv.Key, out int v) && v == kv.Value);
                    if (!ok) why = "totals didn't add up";
                }
            }
            catch (System.Exception ex) { ok = false; why = ex.Message; }

            if (!ok)
            {
                txn.Rollback();
                // Rollback can leave a just-unequipped item in place; put the wearer back
                // to exactly the gear they had.
                foreach (var it in eq)
                    if (inv.ContainsItem(it) && !p.IsItemEquiped(it)) p.EquipItem(it, false);
                Plugin.Log.LogWarning("[ArmorStand] swap cancelled, nothing changed: " + why);
                // Only a lack of room gets its own message; every other reason goes to the log
                // alone.
                Util.Msg("Swap cancelled: " + (why.StartsWith("no room") ? "your inventory is full" : "nothing was changed"), true);
                return;
            }

            // The stand is written only after the inventory passed its checks. A slot whose item
            // was taken but got nothing back is cleared through WriteSlot with null, and slots
            // empty on both sides are left alone.
            for (int i = 0; i < n; i++)
                if (give[i] != null || take[i] != null) WriteSlot(st, z, i, give[i]);
            // Taken items are equipped last, once they are in the inventory.
            foreach (var it in taken) p.EquipItem(it, true);
            // A missing UpdateSupports method or a failure inside it does not undo the finished
            // swap.
            try { updateSupports?.Invoke(st, null); } catch { }
            InvTxn.Touch(inv);
            st.m_effects.Create(st.transform.position, Quaternion.identity);
            // {0:F0} prints the stand's position with whole-number components.
            Plugin.Log.LogInfo(string.Format("[ArmorStand] swapped at {0:F0}: gave {1}, took {2}", st.transform.position, g, k));
            Util.Msg("Gear swapped", true);
        }

        [HarmonyPatch]
        static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
            static void Keys(Player __instance)
            {
                // Runs each frame for every Player; only the local player reacts, and nothing new
                // starts while a swap is running.
                if (!on || busy || __instance != Player.m_localPlayer) return;
                // A shortcut with no main key turns the feature off, here and in the hover hint.
                if (Key.Value.MainKey == KeyCode.None) return;
                if (!KeyMigrate.Down(Key.Value) || Util.Typing() || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()) return;
                if (__instance.InPlaceMode() || __instance.IsDead() || __instance.IsAttached() || __instance.InCutscene()) return;
                ArmorStand st = Hovered(__instance);
                if (!st) return;
                if (!PrivateArea.CheckAccess(st.transform.position, 0f, true)) return;
                // Swap runs as a coroutine on the player because gaining ownership can take
                // several frames.
                __instance.StartCoroutine(Swap(__instance, st));
            }

            [HarmonyPostfix, HarmonyPatch(typeof(Switch), "GetHoverText")]
            static void Hint(Switch __instance, ref string __result)
            {
                // Adds the shortcut hint to the hover text of a Switch that belongs to an armor
                // stand, but only when the access check passes.
                if (!on || Key.Value.MainKey == KeyCode.None || __result == null) return;
                ArmorStand st = __instance.GetComponentInParent<ArmorStand>();
                if (!st) return;
                if (!PrivateArea.CheckAccess(st.transform.position, 0f, false)) return;
                __result += "\n[<color=yellow><b>" + KeyMigrate.Name(Key.Value) + "</b></color>] Swap gear";
            }
        }
    }
}
