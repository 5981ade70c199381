using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Ixrilio.Core;
using Ixrilio.UI;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Deconstructing a ship with the hammer takes the whole ship apart: its build cost comes back as materials
    /// together with everything in its storage, all packed into large floating crates (HF_SalvageCrate: 8 x 8)
    /// dropped at the ship's spot. Nothing is refunded when the piece's free-build key is set.
    ///
    /// A ship is only salvaged when it looks derelict: nobody aboard, nobody within its bounds, nobody at its
    /// storage and no other pieces built on it. The check runs before the confirm dialog, again when the player
    /// confirms, and once more on the ship's owner when the request arrives.
    /// </summary>
    public class ShipSalvageModule : Core.Module
    {
        public override string Name        => "ShipSalvage";
        public override string DisplayName => "Ship Salvage";
        public override string Description => "Deconstruct ships with the hammer (with a confirmation). The "
            + "ship's full recipe and all its cargo come back in one large floating Salvage Crate at the ship's spot, never "
            + "loose in the water. Not while anyone is aboard";

        // RPC the player sends to the ship when he confirms; the ship's owner carries out the salvage.
        private const string Rpc = "HF_ShipSalvage";
        private const string CratePrefab = "CargoCrate";

        // The crate a salvage leaves behind, built once from the vanilla crate and widened to 8 x 8.
        private const string BigCrate = "HF_SalvageCrate";
        private static GameObject holder;
        private const int BigW = 8, BigH = 8;

        private static readonly MethodInfo canRemoveStation = AccessTools.Method(typeof(Player), "CheckCanRemovePiece");
        private static readonly MethodInfo wntDestroy       = AccessTools.Method(typeof(WearNTear), "Destroy", new[] { typeof(HitData), typeof(bool) });
        private static readonly AccessTools.FieldRef<Player, int>       removeMask = AccessTools.FieldRefAccess<Player, int>("m_removeRayMask");
        private static readonly AccessTools.FieldRef<Player, Transform> eye        = AccessTools.FieldRefAccess<Player, Transform>("m_eye");

        private static bool on;
        protected override void OnEnable()  { on = true; }
        protected override void OnDisable() { on = false; }

        protected override void BindOptions()
        {
            PieceKit.AddItem(new PieceKit.ItemDef { Prefab = BigCrate, Build = BuildBigCrate, NetOnly = true });
        }

        /// <summary>CargoCrate, scaled up, widened and renamed. Used as the carrier when a ship is salvaged.</summary>
        private static GameObject BuildBigCrate()
        {
            GameObject crate = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(CratePrefab) : null;
            if (crate == null) return null;

            // Cloned under an inactive holder so the copy stays dormant as a prefab.
            if (holder == null)
            {
                holder = new GameObject("hf_salvagecrate_hold");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            // Instantiated under the inactive holder without keeping its world position.
            GameObject go = UnityEngine.Object.Instantiate(crate, holder.transform, false);
            go.name = BigCrate;
            go.transform.localScale = crate.transform.localScale * 1.35f;
            var container = go.GetComponentInChildren<Container>(true);
            if (container == null)
            {
                UnityEngine.Object.Destroy(go);
                Plugin.Log.LogWarning($"[ShipSalvage] {CratePrefab} has no Container; using the game's small crates");
                return null;
            }
            // 8 x 8 gives 64 slots, which matches the fallback capacity in CratesNeeded.
            container.m_width = BigW;
            container.m_height = BigH;
            container.m_name = "Salvage Crate";
            return go;
        }

        /// <summary>What a salvage drops stuff into: the widened crate, or the vanilla crate if it is missing.</summary>
        private static GameObject CrateFor()
        {
            if (ZNetScene.instance == null) return null;
            // When the widened crate was not built, the vanilla crate and its own size are used.
            return ZNetScene.instance.GetPrefab(BigCrate) ?? ZNetScene.instance.GetPrefab(CratePrefab);
        }

        private static string ShipName(Piece piece) =>
            Util.Loc(string.IsNullOrEmpty(piece.m_name) ? Util.PrefabName(piece.gameObject) : piece.m_name);

        /// <summary>
        /// Why a hammer must not take this boat apart, or null when it may. Run before the confirm dialog, again
        /// when the player confirms, and on the owner when the request arrives.
        /// </summary>
        private static string Blocker(Ship ship, Piece piece)
        {
            if (ship == null || piece == null) return "$msg_cantremovenow";
            ZNetView nview = ship.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return "$msg_cantremovenow";
            if (ship.GetComponent<WearNTear>() == null) return "This ship can't be salvaged";
            if (!ship.CanBeRemoved() || ship.HasPlayerOnboard()) return "Everyone must leave the ship first";

            // Everyone on or around the boat, within its widened collider bounds.
            Bounds deck = Bounds(ship);
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                if (deck.Contains(player.transform.position)
                    || player.transform.IsChildOf(ship.transform)
                    || (player == Player.m_localPlayer && player.IsAttachedToShip() && Ship.GetLocalShip() == ship))
                    return "Everyone must leave the ship first";
            }

            // Anyone at its storage: the chest's own in-use state or the in-use flag on its network object.
            foreach (Container chest in ship.GetComponentsInChildren<Container>(true))
            {
                // A chest without its own network object reads the ship's in-use flag instead.
                ZNetView cview = chest.GetComponent<ZNetView>() ?? nview;
                bool inUse = chest.IsInUse()
                    || (cview.IsValid() && cview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1);
                if (inUse) return "Someone has a chest on this ship open";
            }
            // Other networked pieces built on the ship.
            foreach (Piece child in ship.GetComponentsInChildren<Piece>(true))
            {
                if (child == piece) continue;
                var cnview = child.GetComponent<ZNetView>();
                // Children that share the ship's network object are part of the ship; a piece with
                // its own object was built on it separately.
                if (cnview != null && cnview != nview) return "Remove the pieces built on this ship first";
            }

            // Checked last so that reasons about people and pieces are shown first. Without a
            // crate, the cargo would have nowhere to go.
            if (CrateFor() == null) return "Cargo crate prefab missing; salvage unavailable";
            return null;
        }

        private static Bounds Bounds(Ship ship)
        {
            Bounds b = new Bounds(ship.transform.position, Vector3.one);
            bool first = false;
            foreach (Collider col in ship.GetComponentsInChildren<Collider>())
            {
                if (col.isTrigger || !col.enabled) continue;
                // The 1 m box around the ship's position is used only when no enabled, non-trigger
                // collider is found.
                if (!first) { b = col.bounds; first = true; } else b.Encapsulate(col.bounds);
            }
            // Widened, and taller than wide, so someone close to the hull is not called clear.
            b.Expand(new Vector3(1f, 3f, 1f));
            return b;
        }

        // ---- Refund math ----

        /// <summary>Items that come back for the ship, one entry per recoverable requirement. Nothing comes back
        /// when the piece's free-build key is set.</summary>
        private static List<(GameObject prefab, int amount)> RefundList(Piece piece)
        {
            var refund = new List<(GameObject, int)>();
            // With the free-build key set, the list is empty, and the dialog and log report no
            // materials.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return refund;
            foreach (Piece.Requirement req in piece.m_resources)
            {
                // Skips requirements that are not recoverable, have no item, or have no positive
                // amount.
                if (req.m_resItem == null || !req.m_recover || req.m_amount <= 0) continue;
                // Looked up by prefab name in the object database, so the refund spawns the
                // registered item.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(req.m_resItem.name)) : null;
                if (prefab == null || prefab.GetComponent<ItemDrop>() == null) continue;
                refund.Add((prefab, req.m_amount));
            }
            return refund;
        }

        private static List<string> Refund(Piece piece) =>
            RefundList(piece).Select(x => $"{x.amount}× {Util.Loc(x.prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)}").ToList();

        /// <summary>
        /// Ceiling division per requirement. For example, 120 wood with a stack size of 50 gives
        /// (120 + 49) / 50 = 3 stacks; a zero stack size counts as 1.
        /// </summary>
        private static int RefundStacks(Piece piece) => RefundList(piece).Sum(
            x => (x.amount + Mathf.Max(1, x.prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize) - 1)
                 / Mathf.Max(1, x.prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize));

        /// <summary>How many crates the given number of stacks fills, at least one. Falls back to 64 slots per
        /// crate when the crate's size cannot be read.</summary>
        private static int CratesNeeded(int stacks)
        {
            GameObject crate = CrateFor();
            var container = crate != null ? crate.GetComponentInChildren<Container>(true) : null;
            int capacity = container != null ? Mathf.Max(1, container.m_width * container.m_height) : 64;
            // At least one crate, even with no stacks. With 64 slots, 70 stacks give (70 + 63) /
            // 64 = 2 crates.
            return Mathf.Max(1, (stacks + capacity - 1) / capacity);
        }

        /// <summary>Item stacks the ship's storage holds right now.</summary>
        private static int CargoStacks(Ship ship)
        {
            int n = 0;
            foreach (Container chest in ship.GetComponentsInChildren<Container>(true))
            {
                Inventory inv = chest.GetInventory();
                // Counts stacks, not individual items; this matches how the crates' slots fill up.
                if (inv != null) n += inv.NrOfItems();
            }
            return n;
        }

        // ---- The dialog and the act ----

        private static void Ask(Player player, Ship ship, Piece piece)
        {
            string refusal = Blocker(ship, piece);
            if (refusal != null) { player.Message(MessageHud.MessageType.Center, refusal); return; }

            List<string> items = Refund(piece);
            int cargo = CargoStacks(ship);
            string name = ShipName(piece);

            // An estimate for the dialog only; the crates actually spawned are counted in Fill.
            int crates = CratesNeeded(RefundStacks(piece) + cargo);
            string where = crates == 1 ? "one large floating Salvage Crate" : $"{crates} large floating Salvage Crates";

            string text = $"Take apart <color=#F5CC73><b>{name}</b></color>?\n"
                + $"<size=15>{(items.Count > 0 ? "Comes back in full, in" : "Cargo comes back in")} {where} "
                + $"here:\n<color=#E8DCC0>{(items.Count > 0 ? string.Join(", ", items) : "no materials (free build)")}</color>"
                + (cargo > 0 ? $"\n<color=#E8DCC0>+ {cargo} stack{(cargo == 1 ? "" : "s")} of cargo from its storage</color>" : "") + "</size>";

            // Only the ID is kept; the callback looks the ship up again, because it may be gone by
            // the time the player confirms.
            ZDOID id = ship.GetComponent<ZNetView>().GetZDO().m_uid;
            Ixrilio.UI.ConfirmDialog.Ask("Salvage ship", text, "Salvage", () =>
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                var live = go != null ? go.GetComponent<Ship>() : null;
                var now = go != null ? go.GetComponent<Piece>() : null;
                if (live == null || now == null) { Util.Msg("The ship is gone", true); return; }
                // Someone may have come aboard while the dialog was open; the owner re-checks too.
                if (!PrivateArea.CheckAccess(live.transform.position)) return;
                string still = Blocker(live, now);
                if (still != null) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, still); return; }
                live.GetComponent<ZNetView>().InvokeRPC(Rpc);
            });
        }

        /// <summary>The owner's side of it: re-check, empty the storage, take the boat apart and pack the refund and
        /// the cargo into crates. A refusal is logged.</summary>
        private static void OnSalvage(Ship ship, long sender)
        {
            try
            {
                // With the module disabled, requests that still arrive are ignored.
                if (!on || ship == null) return;
                var nview = ship.GetComponent<ZNetView>();
                // Only the ship's owner acts on the request.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                var piece = ship.GetComponent<Piece>();
                var wnt = ship.GetComponent<WearNTear>();
                // The world can change between the dialog and this.
                string still = Blocker(ship, piece);
                if (still != null || wnt == null || wntDestroy == null)
                {
                    Plugin.Log.LogInfo($"[ShipSalvage] refused for {sender}: {still ?? "no WearNTear"}");
                    return;
                }
                GameObject crateSource = CrateFor();
                ZDO zdo = nview.GetZDO();
                // The cheated mark is applied only to the refund stacks built below; the cargo
                // keeps whatever flags it already has.
                bool cheated = zdo.GetInt(ZDOVars.s_cheated, 0) == 2 && !PlayerProfile.s_bypassCheatChecks;
                var refund = RefundList(piece);
                string items = string.Join(", ", Refund(piece));
                // Crates appear at least 1 m above the ship's origin, even when the piece's own
                // offset is smaller.
                Vector3 where = ship.transform.position + Vector3.up * Mathf.Max(1f, piece.m_returnResourceHeightOffset);
                long creator = zdo.GetLong(ZDOVars.s_creator, 0);

                // Everything out of the ship's storage.
                var cargo = new List<ItemDrop.ItemData>();
                foreach (Container chest in ship.GetComponentsInChildren<Container>(true))
                {
                    Inventory inv = chest.GetInventory();
                    if (inv == null || inv.NrOfItems() == 0) continue;
                    cargo.AddRange(inv.GetAllItems().ToList());
                    // The items were copied into the list first; once removed here they exist only
                    // in that list until they are packed into crates.
                    inv.RemoveAll();
                }

                // Take it apart.
                try { wntDestroy.Invoke(wnt, new object[] { null, true }); }
                catch (Exception e) { Plugin.Log.LogWarning($"[ShipSalvage] destroy failed: {(e.InnerException ?? e).Message}"); }

                // The ship only counts as removed once its network object is gone.
                bool removed = nview.GetZDO() == null;

                // The recipe first and the cargo behind it, packed into as many crates as needed.
                var all = new List<ItemDrop.ItemData>();
                // The recipe comes back only when the ship is gone. The cargo is packed either
                // way, because the storage has already been emptied.
                if (removed)
                {
                    foreach ((GameObject prefab, int amount) in refund)
                    {
                        int left = amount;
                        while (left > 0)
                        {
                            ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                            data.m_dropPrefab = prefab;
                            // Splits the amount into full stacks. For example, 120 wood with a
                            // stack size of 50 gives 50, 50 and 20.
                            data.m_stack = Mathf.Min(left, Mathf.Max(1, data.m_shared.m_maxStackSize));
                            left -= data.m_stack;
                            if (cheated) data.m_cheated = true;
                            all.Add(data);
                        }
                    }
                }
                all.AddRange(cargo);

                int boxes = Fill(crateSource, where, all);

                Plugin.Log.LogInfo($"[ShipSalvage] {ShipName(piece)} salvaged (asked by {sender}, " +
                    $"creator {(creator == 0 ? "none" : creator.ToString())}{(cheated ? ", cheated" : "")}): " +
                    (removed ? (items.Length > 0 ? items : "no materials (free build)") : "ship NOT removed, no refund") +
                    $"; cargo stacks {cargo.Count}; {boxes} {Util.PrefabName(crateSource)} crate(s)");
            }
            catch (Exception e)
            {
                // Any failure ends the salvage with only a log entry; the requester gets no reply.
                Plugin.Log.LogWarning($"[ShipSalvage] failed: {e.Message}");
            }
        }

        /// <summary>Loads items into crates, spawning a new crate beside the last one whenever the current one is
        /// full. Returns how many crates were spawned.</summary>
        private static int Fill(GameObject prefab, Vector3 at, List<ItemDrop.ItemData> items)
        {
            if (items.Count == 0 || prefab == null) return 0;
            int crates = 0;
            Inventory into = null;
            foreach (ItemDrop.ItemData data in items)
            {
                // Caps the tries per item at 64. An item that no fresh crate accepts ends the loop
                // instead of spawning crates forever.
                for (int guard = 0; guard < 64; guard++)
                {
                    if (into == null)
                    {
                        // Each new crate is placed 1.6 m further along world x. For example, the
                        // third crate sits 3.2 m from the first.
                        GameObject crate = UnityEngine.Object.Instantiate(prefab, at + new Vector3(crates * 1.6f, 0f, 0f), Quaternion.identity);
                        var mine = crate.GetComponentInChildren<Container>();
                        if (mine == null) return crates;           // a crate with no Container cannot be filled
                        into = mine.GetInventory();
                        crates++;
                    }
                    if (into.AddItem(data)) break;                  // placed
                    into = null;                                    // crate full, next one opens
                }
            }
            return crates;
        }

        [HarmonyPatch]
        private static class Patches
        {
            /// <summary>Registers the salvage RPC on every ship that has a network object.</summary>
            [HarmonyPostfix, HarmonyPatch(typeof(Ship), "Awake")]
            private static void Register(Ship __instance)
            {
                var nview = __instance.GetComponent<ZNetView>();
                // Ships without a live network object get no handler.
                if (nview == null || nview.GetZDO() == null) return;
                var ship = __instance;
                // The ship reference is captured per instance, so each handler salvages its own
                // ship.
                nview.Register(Rpc, (long sender) => OnSalvage(ship, sender));
            }

            /// <summary>
            /// When the local player removes a ship's own piece with the hammer, run the no-build, private-area and
            /// vanilla removal checks, then ask for confirmation instead of removing it. Anything else, or a failure,
            /// keeps the game's own behaviour.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(Player), "RemovePiece")]
            private static bool Remove(Player __instance, ref bool __result)
            {
                // Only the local player's removals are intercepted; every other call runs the
                // game's code unchanged.
                if (!on || __instance != Player.m_localPlayer || GameCamera.instance == null) return true;
                // While a confirm dialog is open the game's own handling runs, so a second dialog
                // is never stacked on the first.
                if (ConfirmDialog.IsOpen) return true;
                try
                {
                    Transform cam = GameCamera.instance.transform;
                    // Targets the same way as the hammer: a 50 m ray on the player's removal mask,
                    // then a reach limit measured from the eye.
                    if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, removeMask(__instance))) return true;
                    if (Vector3.Distance(hit.point, eye(__instance).position) >= __instance.m_maxPlaceDistance) return true;

                    var ship = hit.collider.GetComponentInParent<Ship>();
                    if (ship == null) return true;
                    var piece = ship.GetComponent<Piece>();
                    if (piece == null) return true;
                    // Only the ship's own piece; anything else built on it keeps the game's handling.
                    if (hit.collider.GetComponentInParent<Piece>() != piece) return true;

                    // Set before any refusal, so every path that skips the game's RemovePiece
                    // reports that nothing was removed.
                    __result = false;
                    if (Location.IsInsideNoBuildLocation(ship.transform.position))
                    {
                        __instance.Message(MessageHud.MessageType.Center, "$msg_nobuildzone");
                        return false;
                    }
                    if (!PrivateArea.CheckAccess(ship.transform.position))
                    {
                        __instance.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                        return false;
                    }
                    // The hammer's own removal check.
                    if (canRemoveStation != null && !(bool)canRemoveStation.Invoke(__instance, new object[] { piece })) return false;
                    Ask(__instance, ship, piece);
                    return false;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[ShipSalvage] {e.Message}");
                    return true; // on a failure the game's own behaviour
                }
            }
        }
    }
}
