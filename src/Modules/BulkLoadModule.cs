/*
 * When the alternate interact (Shift+E) is pressed on a smelter, cooking station, fireplace,
 * shield generator or turret, the station is filled in one press instead of taking a single item.
 * A Harmony prefix on Player.Interact hands the press to Bulk, which checks the station types in a
 * fixed order and works out how much room is left. Feed then moves items one unit at a time,
 * sending one RPC per unit and counting them per item name, and Report shows the result. The
 * static flags on and broken decide whether the prefix acts at all; after any exception, broken
 * makes every later press fall through to the normal interact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Ixrilio.Core;

namespace Ixrilio.Modules
{
    public class BulkLoadModule : Core.Module
    {
        public override string Name => "BulkLoad";
        public override string DisplayName => "Bulk Load";
        public override string Description => "Shift+E on a smelter, kiln, oven, fire or other loading station fills it in one go";

        /// <summary>
        /// These field refs read each station's private m_nview, whose ZDO and RPCs carry the
        /// actual changes; they are resolved once, when the type loads.
        /// </summary>
        private static readonly AccessTools.FieldRef<Smelter, ZNetView> smNv = AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<CookingStation, ZNetView> csNv = AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Fireplace, ZNetView> fpNv = AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<ShieldGenerator, ZNetView> sgNv = AccessTools.FieldRefAccess<ShieldGenerator, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Turret, ZNetView> tuNv = AccessTools.FieldRefAccess<Turret, ZNetView>("m_nview");
        /// <summary>
        /// Open-instance delegates to private game methods, so the current queue, fuel and fire
        /// state can be read without reflection on every call.
        /// </summary>
        private static readonly Func<Smelter, int> smQueue = AccessTools.MethodDelegate<Func<Smelter, int>>(AccessTools.Method(typeof(Smelter), "GetQueueSize"));
        private static readonly Func<Smelter, float> smFuel = AccessTools.MethodDelegate<Func<Smelter, float>>(AccessTools.Method(typeof(Smelter), "GetFuel"));
        private static readonly Func<CookingStation, float> csFuel = AccessTools.MethodDelegate<Func<CookingStation, float>>(AccessTools.Method(typeof(CookingStation), "GetFuel"));
        private static readonly Func<CookingStation, bool> csFire = AccessTools.MethodDelegate<Func<CookingStation, bool>>(AccessTools.Method(typeof(CookingStation), "IsFireLit"));
        private static readonly Func<ShieldGenerator, float> sgFuel = AccessTools.MethodDelegate<Func<ShieldGenerator, float>>(AccessTools.Method(typeof(ShieldGenerator), "GetFuel"));
        /// <summary>
        /// May be null if the method is not found, which is why it is called with ?. later.
        /// </summary>
        private static readonly MethodInfo interactAnim = AccessTools.Method(typeof(Humanoid), "DoInteractAnimation", new[] { typeof(GameObject) });

        /// <summary>
        /// Mirrors the module's enabled state so the static patch, which has no module instance,
        /// can read it.
        /// </summary>
        private static bool on;
        private static bool broken;

        protected override void BindOptions() { }
        protected override void OnEnable() => on = true;
        protected override void OnDisable() => on = false;

        /// <summary>
        /// Works through each distinct name in order, taking one unit per loop until room units
        /// have gone in. When the inventory runs out and chests is true, BulkPull is asked to bring
        /// that item over before trying again. Returns the total sent for all names; for example,
        /// room 5 with 3 copper and 4 tin gives 3 copper, then 2 tin, and returns 5.
        /// </summary>
        private static int Feed(Player p, GameObject station, IEnumerable<string> names, int room, QuartermasterModule.Kind kind, bool chests, Action<ItemDrop.ItemData> send, Dictionary<string, int> tally)
        {
            int done = 0;
            var inv = p.GetInventory();
            foreach (var name in names.Distinct())
            {
                while (done < room)
                {
                    var item = inv.GetItem(name, -1, false);
                    if (item == null)
                    {
                        // Leaving the inner loop moves on to the next name.
                        if (!chests) break;
                        if (!QuartermasterModule.BulkPull(p, kind, station, i => i.m_shared.m_name == name)) break;
                    }
                    // If a pull just happened, the item has to be fetched again because it has
                    // only now arrived.
                    item = item ?? inv.GetItem(name, -1, false);
                    // Every send callback uses the prefab name, so an item without a drop prefab
                    // ends this name.
                    if (item == null || item.m_dropPrefab == null) break;
                    send(item);
                    inv.RemoveItem(item, 1);
                    done++;
                    // The tally is keyed by the shared name token, which Report localizes.
                    tally[name] = tally.TryGetValue(name, out var n) ? n + 1 : 1;
                }
                // Once room is used up, the remaining names are skipped.
                if (done >= room) break;
            }
            return done;
        }

        // The object's owner applies the change, so take it ourselves when nobody has.
        private static bool Owned(ZNetView nv)
        {
            // A false result makes the caller hand the press back to the normal interact.
            if (nv == null || !nv.IsValid()) return false;
            if (!nv.HasOwner()) nv.ClaimOwnership();
            return true;
        }

        /// <summary>
        /// Returns true when the press was handled (something was added, or the station was already
        /// full) and false to let the normal interact run. Only the first station type found in the
        /// parents is handled, in the order smelter, cooking station, fireplace, shield generator,
        /// turret.
        /// </summary>
        private static bool Bulk(Player p, GameObject go)
        {
            var tally = new Dictionary<string, int>();
            bool full = false;

            var sm = go.GetComponentInParent<Smelter>();
            if (sm != null)
            {
                var nv = smNv(sm);
                if (!Owned(nv)) return false;
                // The "add ore" / "add fuel" switch on the object decides what a click does;
                // without a switch both ore and fuel are loaded.
                var sw = go.GetComponentInParent<Switch>();
                // The empty-ore switch keeps its normal behaviour.
                if (sw != null && sw == sm.m_emptyOreSwitch) return false;
                // Pressing the wood switch gives wantOre false and wantWood true; pressing the ore
                // switch gives the opposite.
                bool wantOre = sw == null || sw != sm.m_addWoodSwitch;
                bool wantWood = sw == null || sw != sm.m_addOreSwitch;

                if (wantOre && sm.m_maxOre > 0)
                {
                    // Example: m_maxOre 10 with 7 queued leaves room for 3.
                    int room = sm.m_maxOre - smQueue(sm);
                    if (room <= 0) full = true;
                    else
                    {
                        var accepted = sm.m_conversion.Where(c => c != null && c.m_from != null).Select(c => c.m_from.m_itemData.m_shared.m_name).ToList();
                        // Queuing ore starts the smelt without asking, so anything the guard
                        // would ask about is left out and offered on its own.
                        var risky = accepted.Where(n => !KilnGuard.AllowAutoName(sm, n)).ToList();
                        // Only items the guard allows are loaded, and they may be pulled from
                        // chests.
                        var n = Feed(p, sm.gameObject, accepted.Except(risky), room, QuartermasterModule.Kind.Smelter, true,
                            it => nv.InvokeRPC("RPC_AddOre", it.m_dropPrefab.name, it.m_cheated), tally);
                        // The confirmation is offered only if nothing safe went in, and only for
                        // the first risky item the player carries. The callback checks the room
                        // again because the station may have changed while the prompt was open. It
                        // loads only that item and never pulls from chests.
                        var only = n == 0 ? risky.Select(name => p.GetInventory().GetItem(name, -1, false)).FirstOrDefault(i => i != null) : null;
                        if (only != null)
                        {
                            var nm = only.m_shared.m_name;
                            KilnGuard.Confirm.Ask(only, () =>
                            {
                                if (sm == null || p == null || !nv.IsValid()) return;
                                int r = sm.m_maxOre - smQueue(sm);
                                if (r <= 0) return;
                                var t = new Dictionary<string, int>();
                                Feed(p, sm.gameObject, new[] { nm }, r, QuartermasterModule.Kind.Smelter, false,
                                    it => nv.InvokeRPC("RPC_AddOre", it.m_dropPrefab.name, it.m_cheated), t);
                                Report(p, t, false);
                            });
                            // Returning here means fuel is not loaded on the same press that shows
                            // the prompt.
                            return true;
                        }
                    }
                }
                if (wantWood && sm.m_maxFuel > 0 && sm.m_fuelItem != null)
                {
                    // Fuel room is floored: m_maxFuel 20 with 17.5 loaded gives 2.
                    int room = Mathf.FloorToInt(sm.m_maxFuel - smFuel(sm));
                    // Full fuel counts as "already full" only when no ore was added on this press.
                    if (room <= 0) full |= tally.Count == 0;
                    else Feed(p, sm.gameObject, new[] { sm.m_fuelItem.m_itemData.m_shared.m_name }, room, QuartermasterModule.Kind.Fuel, true,
                        it => nv.InvokeRPC("RPC_AddFuel"), tally);
                }
                return Report(p, tally, full);
            }

            var cs = go.GetComponentInParent<CookingStation>();
            if (cs != null)
            {
                var nv = csNv(cs);
                if (!Owned(nv)) return false;
                var sw = go.GetComponentInParent<Switch>();
                // On the fuel switch, only fuel is loaded.
                bool fuelMode = sw != null && sw == cs.m_addFuelSwitch;
                // Fuel is loaded when the fuel switch was pressed, or when the station has no
                // separate fuel switch.
                if (cs.m_useFuel && cs.m_fuelItem != null && (fuelMode || cs.m_addFuelSwitch == null))
                {
                    int room = Mathf.FloorToInt(cs.m_maxFuel - csFuel(cs));
                    if (room > 0) Feed(p, cs.gameObject, new[] { cs.m_fuelItem.m_itemData.m_shared.m_name }, room, QuartermasterModule.Kind.CookingStation, true,
                        it => nv.InvokeRPC("RPC_AddFuel"), tally);
                    else full = true;
                }
                if (!fuelMode)
                {
                    // Returning false hands the press back to the game's own handling.
                    if (cs.m_requireFire && !csFire(cs)) return false;
                    int free = 0; var z = nv.GetZDO();
                    // A slot is free when its ZDO entry "slot" plus index holds an empty string.
                    for (int i = 0; i < cs.m_slots.Length; i++) if (z.GetString("slot" + i, "") == "") free++;
                    if (free <= 0) return false;
                    // Food comes only from the inventory, never from chests, one item per free
                    // slot.
                    Feed(p, cs.gameObject, cs.m_conversion.Where(c => c != null && c.m_from != null).Select(c => c.m_from.m_itemData.m_shared.m_name), free, QuartermasterModule.Kind.CookingStation, false,
                        it => nv.InvokeRPC("RPC_AddItem", it.m_dropPrefab.name, it.m_cheated), tally);
                }
                return Report(p, tally, full);
            }

            var fp = go.GetComponentInParent<Fireplace>();
            if (fp != null)
            {
                if (!fp.m_canRefill || fp.m_infiniteFuel || fp.m_fuelItem == null) return false;
                var nv = fpNv(fp);
                if (!Owned(nv)) return false;
                // Stored fuel is rounded up before being subtracted: m_maxFuel 10 with 3.2 stored
                // gives 10 - 4 = 6.
                int room = (int)fp.m_maxFuel - Mathf.CeilToInt(nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
                if (room > 0) Feed(p, fp.gameObject, new[] { fp.m_fuelItem.m_itemData.m_shared.m_name }, room, QuartermasterModule.Kind.Fuel, true,
                    it => nv.InvokeRPC("RPC_AddFuel"), tally);
                else full = true;
                return Report(p, tally, full);
            }

            var sg = go.GetComponentInParent<ShieldGenerator>();
            // Generators with no fuel item list fall through to the turret check.
            if (sg != null && sg.m_fuelItems != null && sg.m_fuelItems.Count > 0)
            {
                var nv = sgNv(sg);
                if (!Owned(nv)) return false;
                int room = Mathf.FloorToInt(sg.m_maxFuel - sgFuel(sg));
                // Any listed fuel item may be used, but only from the inventory.
                if (room > 0) Feed(p, sg.gameObject, sg.m_fuelItems.Where(f => f != null).Select(f => f.m_itemData.m_shared.m_name), room, QuartermasterModule.Kind.Fuel, false,
                    it => nv.InvokeRPC("RPC_AddFuel"), tally);
                else full = true;
                return Report(p, tally, full);
            }

            var tu = go.GetComponentInParent<Turret>();
            if (tu != null && tu.m_maxAmmo > 0)
            {
                var nv = tuNv(tu);
                if (!Owned(nv)) return false;
                int room = tu.m_maxAmmo - tu.GetAmmo();
                // A turret with full ammo reports "Already full" without loading anything.
                if (room <= 0) return Report(p, tally, true);
                var types = tu.m_allowedAmmo.Where(a => a.m_ammo != null).Select(a => a.m_ammo).ToList();
                // The loaded type is only known when ammo is present; it is compared with the ammo
                // prefab's name.
                string loaded = tu.GetAmmo() > 0 ? tu.GetAmmoType() : null;
                var inv = p.GetInventory();
                // Picks the first allowed ammo the player carries that matches the ammo already
                // loaded, or any allowed ammo if the turret is empty, so a single load never mixes
                // types.
                var ammo = types.FirstOrDefault(a => (loaded == null || a.name == loaded) && inv.GetItem(a.m_itemData.m_shared.m_name, -1, false) != null);
                if (ammo == null) return false;
                Feed(p, tu.gameObject, new[] { ammo.m_itemData.m_shared.m_name }, room, QuartermasterModule.Kind.None, false,
                    it => nv.InvokeRPC("RPC_AddAmmo", it.m_dropPrefab.name), tally);
                return Report(p, tally, false);
            }

            return false;
        }

        /// <summary>
        /// Shows, for example, "Added 3 Copper ore, 2 Tin ore". Returns true when something was
        /// added or the station was full, so the caller skips the normal interact.
        /// </summary>
        private static bool Report(Player p, Dictionary<string, int> tally, bool full)
        {
            if (tally.Count > 0)
            {
                Util.Msg("Added " + string.Join(", ", tally.Select(kv => $"{kv.Value} {Util.Loc(kv.Key)}")), true);
                return true;
            }
            if (full) { Util.Msg("Already full", true); return true; }
            return false;
        }

        [HarmonyPatch]
        private static class Patches
        {
            // Replaces the single interact with a bulk fill on Shift+E.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Player), "Interact", typeof(GameObject), typeof(bool), typeof(bool))]
            private static bool Pre(Player __instance, GameObject go, bool hold, bool alt)
            {
                // Anything other than an alternate press by the local player on a real object goes
                // through unchanged.
                if (!on || broken || !alt || go == null || __instance != Player.m_localPlayer) return true;
                if (__instance.InAttack() || __instance.InDodge()) return true;
                try
                {
                    // For a held press, the original interact is skipped on any of these stations
                    // and runs on anything else.
                    if (hold)
                        return go.GetComponentInParent<Smelter>() == null && go.GetComponentInParent<CookingStation>() == null
                            && go.GetComponentInParent<Fireplace>() == null && go.GetComponentInParent<ShieldGenerator>() == null
                            && go.GetComponentInParent<Turret>() == null;
                    if (!Bulk(__instance, go)) return true;
                    // Play the interact animation as a normal press would.
                    try { interactAnim?.Invoke(__instance, new object[] { go }); } catch { }
                    // Returning false skips the original Player.Interact, since the station has
                    // already been handled.
                    return false;
                }
                catch (Exception e) { broken = true; Plugin.Log.LogWarning("[BulkLoad] off after error: " + e.Message); return true; }
            }
        }
    }
}
