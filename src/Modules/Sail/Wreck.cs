/*
 * Turns a destroyed Knarr's cargo into floating crates that only its crew can open for a while. It
 * registers a network-only crate prefab cloned from `CargoCrate`. A prefix on
 * `Container.OnDestroyed` runs on the owner of a Knarr that holds items: it marks the ZDO as
 * wrecked, builds a crew list, spawns crates in a spiral at the water surface, stamps each with
 * seal time, crew and ship name, and moves the items in. Prefixes on `Interact` and a postfix on
 * `GetHoverText` read those ZDO values back to refuse opening and to show origin and remaining
 * time. The patches share the `cview` and `cinv` field refs for the container's private view and
 * inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;
#pragma warning disable CS8618, CS8602, CS8603, CS8600, CS8625

namespace Ixrilio.Modules.Sail
{
    // The "Shipwreck" module:
    //
    //  • When a Knarr with cargo is destroyed, the owner moves every item it
    //    held into crates floating on the water around the wreck.
    //  • A "crew seal": those crates carry the Knarr's crew and a playtime
    //    window; others get a message and a hover hint instead of the lid.
    internal static class Wreck
    {
        internal const string CratePrefab = "HF_SailCrate";

        /// <summary>
        /// An inactive, persistent parent, so a template instantiated under it stays inactive in
        /// the hierarchy and survives scene loads.
        /// </summary>
        private static GameObject holder;

        internal static void Register()
        {
            PieceKit.AddItem(new PieceKit.ItemDef { Prefab = CratePrefab, Build = Build, NetOnly = true });
        }

        /// <summary>
        /// Returns null when `ZNetScene` or `CargoCrate` is not available or the clone has no
        /// `Container`; in the last case the clone is destroyed first.
        /// </summary>
        private static GameObject Build()
        {
            var src = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("CargoCrate") : null;
            if (src == null) return null;
            if (holder == null) { holder = new GameObject("hf_sailcrate_hold"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder); }
            var crate = GameObject.Instantiate(src, holder.transform, false);
            crate.name = CratePrefab;
            var c = crate.GetComponentInChildren<Container>(true);
            if (c == null) { UnityEngine.Object.Destroy(crate); return null; }
            // 6 × 4 gives each crate 24 slots.
            c.m_width = 6; c.m_height = 4; c.m_name = "Wreck Crate";
            return crate;
        }

        // ------------------------------------------------------------------
        private static readonly AccessTools.FieldRef<Container, ZNetView> cview = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        /// <summary>
        /// Both refs read private `Container` fields that the patches need on any container
        /// instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, Inventory> cinv = AccessTools.FieldRefAccess<Container, Inventory>("m_inventory");
        // ------------------------------------------------------------------
        [HarmonyPatch]
        internal static class Patches
        {
            // Recover the hold before vanilla destroys it.
            [HarmonyPrefix, HarmonyPatch(typeof(Container), nameof(Container.OnDestroyed))]
            private static bool OnDestroyed(Container __instance)
            {
                // Any early `return true` leaves vanilla destruction to run as it normally would.
                try
                {
                    if (!SeafaringModule.Feature(SeafaringModule.WreckCrates)) return true;
                    var nv = cview(__instance);
                    var inv = cinv(__instance);
                    // Only the owner relocates items, so peers do not each spawn crates; an empty
                    // hold is skipped.
                    if (nv == null || !nv.IsValid() || !nv.IsOwner() || inv == null || inv.NrOfItems() == 0) return true;
                    var ship = nv.GetComponent<Ship>();
                    if (ship == null || !SeafaringModule.IsKnarr(ship)) return true;
                    var zdo = nv.GetZDO();
                    // The synced wrecked flag makes a later call for the same ship a no-op.
                    if (zdo.GetBool(SeafaringModule.ZWrecked)) return true;  // a second destruction path
                    zdo.Set(SeafaringModule.ZWrecked, true);

                    // Crew roster: whoever built the ship and anyone aboard or close by right now.
                    var crewIds = new List<long> { zdo.GetLong(ZDOVars.s_creator, 0L) };
                    // A player counts if `AboardKnarr` accepts their position in ship-local space,
                    // or if they stand within 14 units of the hull.
                    foreach (var p in Player.GetAllPlayers())
                    {
                        var lp = ship.transform.InverseTransformPoint(p.transform.position);
                        if (SailRules.AboardKnarr(lp.x, lp.y, lp.z) || Vector3.Distance(p.transform.position, ship.transform.position) < 14f)
                            crewIds.Add(p.GetPlayerID());
                    }
                    var crew = SailRules.CrewCsv(crewIds);
                    // Seal expiry is stored in milliseconds: with Now = 1000 s and a 10-minute
                    // setting, (1000 + 600) × 1000 = 1,600,000.
                    var sealUntil = (long)((SeaNet.Now + SeafaringModule.CrateSealMinutes.Value * 60d) * 1000d);
                    var shipName = zdo.GetString(SeafaringModule.ZName, "");

                    // Spawn sealed crates and fill them with the cargo.
                    var prefab = ZNetScene.instance?.GetPrefab(CratePrefab) ?? ZNetScene.instance?.GetPrefab("CargoCrate");
                    // Falls back to the vanilla crate when the custom prefab is not registered;
                    // with neither present, vanilla handles the hold.
                    if (prefab == null) return true;
                    var items = inv.GetAllItems().ToList();
                    int made = 0; Inventory current = null;
                    // Crates spiral outward from the wreck at the water surface.
                    var liquid = Floating.GetLiquidLevel(ship.transform.position, 1f, LiquidType.All);
                    // A liquid level below −1000 means no surface was found, so the zone water
                    // level, or 30 without a zone system, is used.
                    if (liquid < -1000f) liquid = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                    var water = new Vector3(ship.transform.position.x, liquid + 0.6f, ship.transform.position.z);
                    var moved = new List<ItemDrop.ItemData>();
                    foreach (var item in items)
                    {
                        // Each stack gets up to eight tries; a failed add closes the current crate
                        // and the next try spawns a fresh one.
                        for (int n = 0; n < 8 && item.m_stack > 0; n++)
                        {
                            if (current == null)
                            {
                                // 2.39996 rad is the golden angle, so crates never line up: crate
                                // 0 sits at angle 0, radius 2.2, and crate 1 at about 137.5°,
                                // radius 3.3.
                                float a = made * 2.39996f;
                                var pos = water + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (2.2f + made * 1.1f);
                                var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                                var nv2 = go.GetComponent<ZNetView>();
                                var z = nv2 != null ? nv2.GetZDO() : null;
                                if (z != null)
                                {
                                    z.Set(SeafaringModule.ZSeal, sealUntil);
                                    z.Set(SeafaringModule.ZCrew, crew);
                                    if (!string.IsNullOrEmpty(shipName)) z.Set(SeafaringModule.ZFrom, shipName);
                                }
                                var cont = go.GetComponentInChildren<Container>();
                                // A crate without a `Container` ends the attempts for this item,
                                // which then stays in the hold.
                                if (cont == null) break;
                                current = cont.GetInventory();
                                made++;
                            }
                            // A successful add moves on to the next item; a failure clears
                            // `current` so another crate is made.
                            if (current.AddItem(item)) { moved.Add(item); break; }
                            current = null;
                        }
                    }
                    // Remove what was successfully relocated.
                    foreach (var item in moved) inv.RemoveItem(item);
                    Plugin.Log.LogInfo($"[Seafaring] Knarr {zdo.m_uid} '{shipName}' wrecked: {moved.Count} cargo stacks in {made} sealed crate(s), crew {crew}");
                    // If anything could not be moved, let vanilla handle what's left.
                    return inv.NrOfItems() > 0;
                }
                catch (Exception e) { Diag.Quiet("Seafaring:wreck", e); return true; }
            }

            // The seal: the lid only opens for those the seal allows.
            [HarmonyPrefix, HarmonyPatch(typeof(Container), nameof(Container.Interact))]
            private static bool Interact(Container __instance, Humanoid character, bool hold, ref bool __result)
            {
                // Hold interactions, non-players and remote players fall through to vanilla.
                if (hold || !(character is Player player) || player != Player.m_localPlayer) return true;
                var nv = cview(__instance);
                var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                // A seal value of 0 marks an ordinary, unsealed container.
                if (z == null || z.GetLong(SeafaringModule.ZSeal) == 0) return true;
                // Converts the stored milliseconds back to seconds to compare with `SeaNet.Now`.
                var until = z.GetLong(SeafaringModule.ZSeal) / 1000d;
                double now = SeaNet.Now;
                if (SailRules.MayOpen(now, until, player.GetPlayerID(),
                        SailRules.ParseCrew(z.GetString(SeafaringModule.ZCrew, ""))))
                    return true;
                var from = z.GetString(SeafaringModule.ZFrom, "");
                player.Message(MessageHud.MessageType.Center,
                    $"Sealed for the crew of {(string.IsNullOrEmpty(from) ? "a lost Knarr" : from)} ({Math.Ceiling((until - now) / 60d)} min)");
                // Setting the result false and returning false skip vanilla, so the lid stays
                // shut.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch]
        internal static class Hover
        {
            /// <summary>
            /// The wreck origin line appears only when a ship name was stored, and the seal line
            /// only while time remains; for example 61 seconds left shows 2 min.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
            private static void Text(Container __instance, ref string __result)
            {
                var nv = cview(__instance);
                var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                if (z == null || z.GetLong(SeafaringModule.ZSeal) == 0) return;
                var left = (z.GetLong(SeafaringModule.ZSeal) / 1000d) - SeaNet.Now;
                var from = z.GetString(SeafaringModule.ZFrom, "");
                var line = string.IsNullOrEmpty(from) ? "" : $"\n<color=#C9B27A>From the wreck of {from}</color>";
                if (left > 0) line += $"\n<color=#999180>Sealed for her crew: {Math.Ceiling(left / 60d)} min</color>";
                __result += line;
            }
        }
    }
}
