using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Two buttons on the inventory. Quick Stack puts what you carry into the chests around you that
    /// already hold the same item. Ward Organize sorts every chest inside the ward you stand in: their
    /// contents are gathered, ordered by kind and name, and laid back chest by chest. While a chest is
    /// being organized it carries a lock (HF_orgLock, the net time it runs out) that Quartermaster and
    /// this module's own Quick Stack read through <see cref="Locked"/>.
    /// </summary>
    public class StorageModule : Core.Module
    {
        public override string Name => "Storage";
        public override string DisplayName => "Storage";
        public override string Description => "Quick Stack puts what you carry into nearby chests that already hold it; Ward Organize sorts the chests inside your ward (two buttons on the inventory)";

        private const string LockKey = "HF_orgLock";
        // A lock left by a peer that went away runs out on its own.
        private const double LockSeconds = 30;
        // Quick Stack reaches the chests within this distance of the player.
        private const float Range = 10f;

        private static readonly AccessTools.FieldRef<Container, ZNetView> cNview = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Container, Piece> cPiece = AccessTools.FieldRefAccess<Container, Piece>("m_piece");

        private static bool on, organizing;
        private static GameObject buttons;

        protected override void BindOptions() { }
        protected override void OnEnable() { on = true; }
        protected override void OnDisable()
        {
            on = false;
            if (buttons != null) buttons.SetActive(false);
        }

        /// <summary>True while the chest is being organized: its lock has not run out yet.</summary>
        public static bool Locked(ZDO zdo)
        {
            return zdo != null && ZNet.instance != null && zdo.GetLong(LockKey, 0L) > ZNet.instance.GetTime().Ticks;
        }

        private static void Lock(ZDO zdo, bool locked)
        {
            zdo.Set(LockKey, locked ? ZNet.instance.GetTime().AddSeconds(LockSeconds).Ticks : 0L);
        }

        // A player-built chest nobody has open, not locked, that the player may use; taken over so its
        // inventory writes land in its ZDO.
        private static bool Claim(Container c)
        {
            ZNetView nv = c != null ? cNview(c) : null;
            if (nv == null || !nv.IsValid() || c.GetInventory() == null) return false;
            if (c.GetComponentInParent<Player>() != null || c.GetComponent<TombStone>() != null) return false;
            Piece piece = cPiece(c) ?? c.GetComponentInParent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer()) return false;
            if (c.IsInUse() || Locked(nv.GetZDO()) || !PrivateArea.CheckAccess(c.transform.position, 0f, false)) return false;
            nv.ClaimOwnership();
            return nv.IsOwner();
        }

        private static List<Container> Near(Vector3 pos, float range)
        {
            return UnityEngine.Object.FindObjectsOfType<Container>()
                .Where(c => c != null && (c.transform.position - pos).sqrMagnitude <= range * range)
                .OrderBy(c => (c.transform.position - pos).sqrMagnitude).ToList();
        }

        /// <summary>Moves every stack of the bag (not the hotbar row, not worn gear) into a nearby chest
        /// that already holds that item. Returns the number of stacks moved.</summary>
        internal static int QuickStack(Player p)
        {
            Inventory inv = p.GetInventory();
            int moved = 0, chests = 0;
            foreach (Container c in Near(p.transform.position, Range))
            {
                if (!Claim(c)) continue;
                Inventory box = c.GetInventory();
                int before = moved;
                foreach (ItemDrop.ItemData it in inv.GetAllItems().ToList())
                {
                    if (it.m_gridPos.y == 0 || it.m_equipped || !box.HaveItem(it.m_shared.m_name)) continue;
                    if (!box.CanAddItem(it)) continue;
                    box.MoveItemToThis(inv, it);
                    if (!inv.ContainsItem(it)) moved++;
                }
                if (moved > before) chests++;
            }
            Util.Msg(moved > 0 ? $"Quick Stack: {moved} stack(s) into {chests} chest(s)" : "Quick Stack: no nearby chest holds what you carry", false);
            Plugin.Log.LogInfo($"[Storage] quick stack: {moved} stack(s) into {chests} chest(s)");
            return moved;
        }

        /// <summary>The enabled ward the player stands in and may use, else null.</summary>
        private static PrivateArea WardAt(Vector3 pos)
        {
            foreach (PrivateArea a in UnityEngine.Object.FindObjectsOfType<PrivateArea>())
            {
                if (a == null || (a.transform.position - pos).sqrMagnitude > a.m_radius * a.m_radius) continue;
                ZNetView nv = a.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.GetZDO().GetBool("enabled", false)) return a;
            }
            return null;
        }

        /// <summary>Sorts the chests inside the ward the player stands in. They are locked first, then
        /// emptied and filled back in order one chest a frame, and unlocked at the end.</summary>
        internal static bool Organize(Player p)
        {
            if (organizing) { Util.Msg("Ward Organize is already at work"); return false; }
            PrivateArea ward = WardAt(p.transform.position);
            if (ward == null || !PrivateArea.CheckAccess(p.transform.position, 0f, true)) { Util.Msg("Stand inside your own ward to organize its chests"); return false; }
            List<Container> chests = Near(ward.transform.position, ward.m_radius).Where(Claim).ToList();
            if (chests.Count == 0) { Util.Msg("No chest in this ward can be organized now"); return false; }
            foreach (Container c in chests) Lock(cNview(c).GetZDO(), true);
            organizing = true;
            Plugin.Instance.StartCoroutine(Sort(chests));
            return true;
        }

        private static IEnumerator Sort(List<Container> chests)
        {
            yield return null;
            var items = new List<(ItemDrop.ItemData it, Container from)>();
            try
            {
                foreach (Container c in chests)
                {
                    if (c == null) continue;
                    foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems().ToList())
                    {
                        c.GetInventory().RemoveItem(it);
                        items.Add((it, c));
                    }
                }
                // Kind first, then name and quality, so like items end up side by side.
                items = items.OrderBy(x => x.it.m_shared.m_itemType).ThenBy(x => Util.Loc(x.it.m_shared.m_name))
                    .ThenByDescending(x => x.it.m_quality).ToList();
            }
            catch (Exception e) { Diag.Quiet("Storage.Gather", e); }

            int next = 0;
            foreach (Container c in chests)
            {
                try
                {
                    if (c == null) continue;
                    Inventory box = c.GetInventory();
                    while (next < items.Count && box.CanAddItem(items[next].it) && box.AddItem(items[next].it)) next++;
                }
                catch (Exception e) { Diag.Quiet("Storage.Fill", e); }
                yield return null;
            }
            // Whatever found no room goes back to the chest it came from; nothing is ever lost.
            for (; next < items.Count; next++)
            {
                var (it, from) = items[next];
                if (from == null || !from.GetInventory().AddItem(it)) Player.m_localPlayer?.GetInventory().AddItem(it);
            }
            foreach (Container c in chests)
            {
                ZNetView nv = c != null ? cNview(c) : null;
                if (nv != null && nv.IsValid()) Lock(nv.GetZDO(), false);
            }
            organizing = false;
            Util.Msg($"Ward Organize: {items.Count} stack(s) sorted across {chests.Count} chest(s)", false);
            Plugin.Log.LogInfo($"[Storage] ward organize: {items.Count} stack(s) across {chests.Count} chest(s)");
        }

        // The two buttons under the player's inventory panel.
        private static void Build(RectTransform parent)
        {
            if (buttons != null) UnityEngine.Object.Destroy(buttons);
            RectTransform root = Theme.Rect("HF_StorageButtons", parent);
            root.anchorMin = root.anchorMax = new Vector2(0f, 0f);
            root.pivot = new Vector2(0f, 1f);
            root.anchoredPosition = new Vector2(0f, -6f);
            root.sizeDelta = new Vector2(330f, 34f);
            buttons = root.gameObject;
            RectTransform qs = Theme.Rect("HF_QuickStack", root);
            Theme.Place(qs, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(160f, 34f));
            Widgets.Button(qs, "Quick Stack", () => { if (Player.m_localPlayer != null) QuickStack(Player.m_localPlayer); }, 15f);
            RectTransform wo = Theme.Rect("HF_WardOrganize", root);
            Theme.Place(wo, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(170f, 0f), new Vector2(160f, 34f));
            Widgets.Button(wo, "Ward Organize", () => { if (Player.m_localPlayer != null) Organize(Player.m_localPlayer); }, 15f);
        }

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "Update")]
            private static void Tick(InventoryGui __instance)
            {
                try
                {
                    bool show = on && InventoryGui.IsVisible() && __instance.m_player != null;
                    if (!show) { if (buttons != null && buttons.activeSelf) buttons.SetActive(false); return; }
                    if (buttons == null || buttons.transform.parent != __instance.m_player) Build(__instance.m_player);
                    if (!buttons.activeSelf) buttons.SetActive(true);
                }
                catch (Exception e) { Diag.Quiet("Storage.Tick", e); }
            }
        }
    }
}
