/*
 * Lets a fermenter hold a queue of mead bases that start one after another. A patch on
 * Fermenter.Awake attaches a Brew component to each fermenter. Brew registers the add RPC and,
 * every two seconds, calls FollowOn, which acts only on the fermenter's owner. The window's button
 * takes one base from the local player's bag and sends its prefab name by RPC. The owner's Enqueue
 * appends that name to a comma-joined string in the fermenter's ZDO. While the window is open, the
 * local player's Update redraws it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using TMPro;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// Brewmaster: a fermenter takes a queue. Shift+E on a fermenter opens its window, where mead bases
    /// from your bag join the queue (HF_FermAdd); the queue is kept in the fermenter's ZDO (HF_FQ) and,
    /// as soon as the fermenter is emptied, its owner starts the next batch, so queued batches follow on
    /// (also after the time OfflineProgress credits).
    /// </summary>
    public class FermenterModule : Core.Module
    {
        public override string Name => "Brewmaster";
        public override string DisplayName => "Brewmaster";
        public override string Description => "Fermenters take a queue: Shift+E on a fermenter opens the Brewmaster window; queued mead bases start one after another as the fermenter is emptied";

        /// <summary>
        /// The queue is stored as prefab names joined by commas, for example "A,B", with the head
        /// first.
        /// </summary>
        private const string QueueKey = "HF_FQ";
        private const string AddRpc = "HF_FermAdd";
        /// <summary>
        /// The cap is checked twice: in Add on the clicking client before anything leaves the bag,
        /// and in Enqueue on the owner, which reads the ZDO copy it writes.
        /// </summary>
        private const int MaxQueue = 10;

        private static readonly AccessTools.FieldRef<Fermenter, ZNetView> fNview = AccessTools.FieldRefAccess<Fermenter, ZNetView>("m_nview");

        private static bool on;
        private static Fermenter current;
        private static TextMeshProUGUI status;

        /// <summary>The Brewmaster window.</summary>
        public static RectTransform PanelWindow;

        /// <summary>
        /// Open and Close toggle the window's parent object, so that object's active state tells
        /// whether the window is open.
        /// </summary>
        public static bool PanelOpen => PanelWindow != null && PanelWindow.parent.gameObject.activeSelf;

        protected override void BindOptions() { }
        protected override void OnEnable() { on = true; }
        protected override void OnDisable() { on = false; Close(); }

        private static List<string> Queue(ZDO zdo)
        {
            string q = zdo.GetString(QueueKey, "");
            // An empty string becomes an empty list. Splitting "" would instead give one empty
            // entry.
            return q.Length == 0 ? new List<string>() : q.Split(',').ToList();
        }

        // The mead base the fermenter turns into something, by prefab name.
        private static Fermenter.ItemConversion Conversion(Fermenter f, string prefab) =>
            f.m_conversion.FirstOrDefault(c => c?.m_from != null && c.m_from.gameObject.name == prefab);

        // On the fermenter's owner: one more batch waits in the queue.
        private static void Enqueue(Fermenter f, string prefab)
        {
            ZNetView nv = fNview(f);
            // Only the owner writes the ZDO. A prefab this fermenter does not convert is dropped
            // without a message.
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || Conversion(f, prefab) == null) return;
            List<string> q = Queue(nv.GetZDO());
            if (q.Count >= MaxQueue) return;
            q.Add(prefab);
            nv.GetZDO().Set(QueueKey, string.Join(",", q));
        }

        /// <summary>On the owner, an empty fermenter starts the first queued batch.</summary>
        internal static bool FollowOn(Fermenter f)
        {
            ZNetView nv = fNview(f);
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return false;
            ZDO zdo = nv.GetZDO();
            // A content value of zero means the fermenter is empty. Any other value is a batch
            // inside, so nothing starts.
            if (zdo.GetInt(ZDOVars.s_content, 0) != 0) return false;
            List<string> q = Queue(zdo);
            if (q.Count == 0) return false;
            string next = q[0];
            q.RemoveAt(0);
            // The head is removed and saved before the conversion check. A name with no conversion
            // is therefore dropped, and the next entry waits for the following call, two seconds
            // later through Brew.
            zdo.Set(QueueKey, string.Join(",", q));
            if (Conversion(f, next) == null) return false;
            // Content is the stable hash of the prefab name, the same value Refresh matches
            // against. The start time is the network time in ticks.
            zdo.Set(ZDOVars.s_content, next.GetStableHashCode());
            zdo.Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
            Plugin.Log.LogInfo($"[Brewmaster] next batch started: {next} ({q.Count} still queued)");
            return true;
        }

        /// <summary>One mead base this fermenter takes goes from the player's bag into its queue.</summary>
        internal static bool Add(Player p, Fermenter f)
        {
            ZNetView nv = fNview(f);
            if (p == null || nv == null || !nv.IsValid()) return false;
            // This reads the local copy of the ZDO, so a full queue stops the click before an item
            // is removed.
            if (Queue(nv.GetZDO()).Count >= MaxQueue) { Util.Msg($"The queue holds {MaxQueue} batches"); return false; }
            Inventory inv = p.GetInventory();
            // The first conversion in list order whose base the player carries wins. If the bag
            // holds two usable bases, the one listed earlier in m_conversion is taken, one unit at
            // a time.
            foreach (Fermenter.ItemConversion c in f.m_conversion)
            {
                if (c?.m_from == null) continue;
                ItemDrop.ItemData it = inv.GetItem(c.m_from.m_itemData.m_shared.m_name);
                if (it == null) continue;
                inv.RemoveItem(it, 1);
                // The prefab name travels to the handler that Brew.Init registered, and that
                // handler enqueues only on the owner.
                nv.InvokeRPC(AddRpc, c.m_from.gameObject.name);
                return true;
            }
            Util.Msg("You carry no mead base for this fermenter");
            return false;
        }

        private static void Open(Fermenter f)
        {
            current = f;
            // The window is built once and reused. Later opens only point current at the new
            // fermenter.
            if (PanelWindow == null)
            {
                PanelWindow = PlainWindow.Make("HF_FermenterPanel", "BREWMASTER", "Brewmaster", new Vector2(460f, 330f), 30006, Close);
                status = GearWindow.Text(PanelWindow, "Status", 30f, 70f, 400f, 180f, 16f, Theme.Text);
                GearWindow.Btn(PanelWindow, "HF_FermAdd", "Add a batch", 30f, 266f, 190f, 42f, () => { if (current != null) Add(Player.m_localPlayer, current); });
            }
            PanelWindow.parent.gameObject.SetActive(true);
            UiTween.PanelOpened();
            UiFocus.Grab();
        }

        private static void Close()
        {
            current = null;
            if (PanelWindow != null) PanelWindow.parent.gameObject.SetActive(false);
        }

        private static string ItemName(string prefab)
        {
            ItemDrop d = Util.Item(prefab);
            return d != null ? Util.Loc(d.m_itemData.m_shared.m_name) : prefab;
        }

        private static void Refresh()
        {
            ZNetView nv = current != null ? fNview(current) : null;
            // If the fermenter is gone or its view is no longer valid, the window closes itself.
            if (nv == null || !nv.IsValid()) { Close(); return; }
            ZDO zdo = nv.GetZDO();
            int content = zdo.GetInt(ZDOVars.s_content, 0);
            // The stored hash is compared with each conversion's prefab hash. When none matches,
            // the text falls back to "a batch".
            Fermenter.ItemConversion now = current.m_conversion.FirstOrDefault(c => c?.m_from != null && c.m_from.gameObject.name.GetStableHashCode() == content);
            List<string> q = Queue(zdo);
            status.text = "Fermenting: " + (content == 0 ? "nothing" : now != null ? Util.Loc(now.m_from.m_itemData.m_shared.m_name) : "a batch")
                + $"\n\nQueued ({q.Count}/{MaxQueue}):\n" + (q.Count == 0 ? "none" : string.Join("\n", q.Select(ItemName)));
        }

        /// <summary>Sits on every fermenter: carries the queue's RPC and starts the next batch on the owner.</summary>
        private class Brew : MonoBehaviour
        {
            private Fermenter f;
            private float next;

            internal void Init(Fermenter fermenter)
            {
                f = fermenter;
                ZNetView nv = fNview(f);
                // The handler is registered per fermenter instance, and the sender id is ignored.
                if (nv != null && nv.IsValid()) nv.Register<string>(AddRpc, (long sender, string prefab) => Enqueue(f, prefab));
            }

            private void Update()
            {
                // This throttles the check to one FollowOn call per fermenter every two seconds.
                if (!on || Time.time < next || f == null) return;
                next = Time.time + 2f;
                try { FollowOn(f); }
                catch (Exception e) { Diag.Quiet("Brewmaster.FollowOn", e); }
            }
        }

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(Fermenter), "Awake")]
            private static void Wire(Fermenter __instance)
            {
                // The component check keeps a second Awake from adding a second Brew and a second
                // RPC registration.
                try { if (__instance.GetComponent<Brew>() == null) __instance.gameObject.AddComponent<Brew>().Init(__instance); }
                catch (Exception e) { Diag.Quiet("Brewmaster.Wire", e); }
            }

            // Shift+E opens the window; plain E stays the game's (add a mead base, tap a finished batch).
            [HarmonyPrefix, HarmonyPatch(typeof(Fermenter), "Interact")]
            private static bool Use(Fermenter __instance, bool hold, bool alt, ref bool __result)
            {
                // Plain E and held presses return true, so the game's own Interact runs. Only a
                // single alt press opens the window, and __result reports it as handled.
                if (!on || hold || !alt) return true;
                Open(__instance);
                __result = true;
                return false;
            }

            [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
            private static void Tick(Player __instance)
            {
                // Player.Update runs for every player object, so only the local player's tick
                // redraws the open window.
                if (__instance != Player.m_localPlayer || !PanelOpen) return;
                try { Refresh(); }
                catch (Exception e) { Diag.Quiet("Brewmaster.Refresh", e); }
            }
        }
    }
}
