using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Ixrilio.Core;
using Ixrilio.UI;

namespace Ixrilio.Modules
{
    public class LootingModule : Module
    {
        public override string Name => "LootFilter";
        public override string DisplayName => "Gatherer's Ward";
        public override string Description => "Never auto-pickup the items you choose (saved per character)";

        public static ModOption<KeyCode> OpenKey;

        const string DataKey = "ixrilio_lootblacklist";
        static readonly HashSet<string> list = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static Player loadedFor;
        static ItemPicker picker;

        protected override void BindOptions()
        {
            OpenKey = Options.Bind(Name, "OpenKey", KeyCode.F9, "Open the loot blacklist window");
            // One-time flag so the F8-to-F9 move runs once and a user who rebinds to F8 afterwards
            // keeps it.
            var keyMigrated = Options.Bind(Name, "OpenKeyDefault1144", false, "Internal: OpenKey moved off F8");
            WeightGuard = Options.Bind(Name, "OverweightGuard", true,
                "Auto-pickup skips anything that would push you over your carry limit (belts, food, Packbearer, Wanderer's Pack and all other modifiers count). Picking up by hand with E is unchanged, so you can still choose to overload");
            PartialStacks = Options.Bind(Name, "OverweightPartialStacks", true,
                "When a whole stack is too heavy, auto-pickup takes as many as fit under your carry limit and leaves the rest on the ground");
            WeightMargin = Options.Bind(Name, "OverweightMargin", 0f,
                "Stop auto-pickup this many weight units before the limit (0 = right up to it)", false, 0f, 100f);
            // F8 is now the HUD-unlock key; move the old F8 default over so nobody's
            // muscle memory fights HUD editing.
            if(!keyMigrated.Value)
            {
                if(OpenKey.Value == KeyCode.F8)
                {
                    OpenKey.Value = KeyCode.F9;
                    Plugin.Log.LogInfo("[Loot] loot filter key moved from F8 to F9 (F8 unlocks HUD frames)");
                }
                keyMigrated.Value = true;
            }
        }

        protected override void OnEnable()
        {
            // The Runner is attached to the plugin's object so it is removed in OnDisable.
            Plugin.Instance.gameObject.AddComponent<Runner>();
        }

        protected override void OnDisable()
        {
            var r = Plugin.Instance.GetComponent<Runner>();
            if(r) UnityEngine.Object.Destroy(r);
            picker?.Close();
        }

        static void Load(Player p)
        {
            // Reloads only when the character changes, so repeated calls per frame cost nothing;
            // switching characters discards the previous list.
            if(loadedFor == p) return;
            loadedFor = p;
            list.Clear();
            // Entries are comma-joined prefab names; empty pieces are dropped and whitespace
            // trimmed. Matching ignores case because of the set's comparer.
            foreach(var s in Util.PlayerData(p, DataKey, "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                list.Add(s.Trim());
        }

        static void Save()
        {
            // Nothing is written until a character has been loaded, so edits can't land on the
            // wrong player.
            if(loadedFor != null)
                Util.SetPlayerData(loadedFor, DataKey, string.Join(",", list));
        }

        public static void OpenWindow()
        {
            var p = Player.m_localPlayer;
            if(p == null) { Util.Msg("Load a character to edit your loot filter", true); return; }
            Load(p);
            if(picker == null)
            {
                picker = ItemPicker.Create("LootFilter");
                picker.Title = "Loot Filter";
                picker.SelectedHeader = "Never auto-pickup";
                picker.IsSelected = d => list.Contains(d.name);
                picker.OnClick = d =>
                {
                    // Toggles: a name that was absent gets added.
                    if(!list.Remove(d.name)) list.Add(d.name);
                    Save();
                };
                picker.ExtraButtons.Add(("Clear all", () => { list.Clear(); Save(); }));
            }
            picker.Toggle();
        }

        class Runner : MonoBehaviour
        {
            void Update()
            {
                try
                {
                    var p = Player.m_localPlayer;
                    // First time a character is seen: guarantee auto-pickup is ON for
                    // whoever is actually playing and reset the tracker to match. Without
                    // this, relogging after an overweight death could keep it off, or fire
                    // a misleading "auto-pickup OFF" of its own.
                    if(p != null && p != autoFor)
                    {
                        autoFor = p;
                        // autoPickupOn is a reference to the game's static field, so assigning
                        // through it changes the real toggle.
                        if(!autoPickupOn())
                        {
                            autoPickupOn() = true;
                            Plugin.Log.LogInfo("[Loot] auto-pickup was off; switched back on for this character");
                        }
                        // Reset even when already on, so a state carried from the previous
                        // character never triggers the OFF message.
                        lastAuto = true;
                    }
                    // Tell the player when auto-pickup gets switched off, while they can still
                    // react. Going back ON stays silent - toggling it is normally a
                    // deliberate choice.
                    if(p != null && autoPickupOn() != lastAuto)
                    {
                        lastAuto = autoPickupOn();
                        if(!lastAuto)
                            p.Message(MessageHud.MessageType.Center,
                                "Auto-pickup OFF - press " + AutoPickupKey() + " to turn it back on");
                    }
                }
                catch { }
                // Ignored while the console, chat or a text field has focus, so typing the key
                // doesn't open the window.
                if(OpenKey.Value != KeyCode.None && ZInput.GetKeyDown(OpenKey.Value) &&
                   !Console.IsVisible() && !(Chat.instance && Chat.instance.HasFocus()) &&
                   !TextInput.IsVisible())
                {
                    OpenWindow();
                }
            }
        }

        // ---- overweight guard ------------------------------------------------
        // Auto-pickup should never be the thing that overloads you. The game's own
        // max-carry calculation already counts every modifier, so all of it is
        // respected automatically. We also subtract the weight of drops about to be
        // gathered, so a cluster of ore never sails past the limit in one pass.
        static ModOption<bool> WeightGuard;
        static ModOption<bool> PartialStacks;
        static ModOption<float> WeightMargin;

        static readonly Collider[] hits = new Collider[128];
        static float nextHeavyMsg;

        // Drops switched off this pass; restored in a finalizer so AutoPickup's
        // changes never leave an autoPickup flag off.
        static readonly List<ItemDrop> suppressed = new List<ItemDrop>();

        // The game's built-in auto-pickup toggle.
        static readonly AccessTools.FieldRef<bool> autoPickupOn =
            AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(typeof(Player), "m_enableAutoPickup"));

        static Player autoFor;

        // Last known state of the auto-pickup toggle, polled each frame so the switch
        // can be announced however it was flipped.
        static bool lastAuto = true;

        // The player's binding for the auto-pickup toggle, for the on-screen reminder.
        static string AutoPickupKey()
        {
            try
            {
                if(ZInput.instance != null)
                {
                    var k = ZInput.instance.GetBoundKeyString("AutoPickup", true);
                    if(!string.IsNullOrEmpty(k))
                        return Localization.instance != null ? Localization.instance.Localize(k) : k;
                }
            }
            catch { }
            // Fallback text when no binding can be read or the lookup throws.
            return "your auto-pickup key";
        }

        [HarmonyPatch]
        static class Patches
        {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Player), nameof(Player.AutoPickup))]
            static void Pre(Player __instance)
            {
                // Clears leftovers from a pass where the prefix ran but the finalizer saw nothing,
                // before any early return.
                suppressed.Clear();
                // Only the local player is handled; don't touch anyone else.
                if(__instance != Player.m_localPlayer) return;
                Load(__instance);
                // WeightGuard is null until BindOptions has run.
                bool guard = WeightGuard != null && WeightGuard.Value;
                if(list.Count == 0 && !guard) return;

                // Spare capacity = max carry minus margin minus carried weight, reduced
                // further by drops about to be collected and partial stacks taken.
                float budget = 0f;
                if(guard)
                    budget = __instance.GetMaxCarryWeight() - WeightMargin.Value - __instance.GetInventory().GetTotalWeight();

                bool tooHeavy = false;
                // Searches 2 units beyond the pickup range so drops about to enter it are caught;
                // results past 128 colliders are ignored.
                int n = Physics.OverlapSphereNonAlloc(
                    __instance.transform.position + Vector3.up, __instance.m_autoPickupRange + 2f, hits,
                    LayerMask.GetMask("item"));
                for(int i = 0; i < n; i++)
                {
                    var drop = hits[i].attachedRigidbody ? hits[i].attachedRigidbody.GetComponent<ItemDrop>() : null;
                    if(drop == null || !drop.m_autoPickup) continue;

                    if(list.Count > 0 && list.Contains(Util.PrefabName(drop.gameObject)))
                    {
                        // Cleared only for this pass; the finalizer turns the flag back on, so the
                        // blacklist and guard never change a drop's saved state.
                        drop.m_autoPickup = false;
                        suppressed.Add(drop);
                        continue;
                    }

                    if(!guard || drop.m_itemData == null) continue;
                    float w = drop.m_itemData.GetWeight();

                    // Near-weightless items are never blocked, so float noise in the budget cannot
                    // stop them.
                    if(w > 0.001f && w > budget)
                    {
                        if(PartialStacks.Value)
                            budget -= TakePart(__instance, drop, budget);
                        drop.m_autoPickup = false;
                        suppressed.Add(drop);
                        tooHeavy = true;
                    }
                    else if((drop.transform.position - __instance.transform.position).sqrMagnitude < 2.25f)
                    {
                        // About to be collected for real (within its pickup reach):
                        // count it before examining the next drop.
                        budget -= w;
                    }
                    // Drops further away cost nothing yet and are re-checked next pass.
                }
                // Throttles the warning to once every 6 seconds, since AutoPickup runs every
                // frame.
                if(tooHeavy && Time.time >= nextHeavyMsg)
                {
                    nextHeavyMsg = Time.time + 6f;
                    __instance.Message(MessageHud.MessageType.TopLeft, "Too heavy to auto-pick up");
                }
            }

            // Grabs as many of a whole stack as fit under the remaining room and leaves
            // the rest on the ground. Returns the weight granted; 0 means the drop is
            // left exactly as it was for the suppress-and-retry path.
            // Deliberately declines to split: quest items, items with no inventory icons,
            // drops mid-tar, and anything whose clone/add/setstack doesn't round-trip.
            static float TakePart(Player p, ItemDrop drop, float room)
            {
                try
                {
                    var data = drop.m_itemData;
                    if(data == null || data.m_shared == null || data.m_stack < 2) return 0f;
                    var nv = drop.GetComponent<ZNetView>();
                    // Only the owner of the network object may change its stack; otherwise the
                    // drop is left alone.
                    if(nv == null || !nv.IsValid() || !nv.IsOwner()) return 0f;
                    if(!drop.CanPickup(true) || drop.InTar() || drop.IsPiece()) return 0f;
                    // Measured from one unit above the player, the same origin the overlap sphere
                    // uses.
                    if(Vector3.Distance(drop.transform.position, p.transform.position + Vector3.up) > p.m_autoPickupRange)
                        return 0f;
                    if(data.m_shared.m_questItem || data.m_shared.m_icons == null || data.m_shared.m_icons.Length == 0)
                        return 0f;

                    float perItem = data.m_shared.m_weight;
                    if(perItem <= 0.0001f) return 0f;
                    int total = data.m_stack;
                    // Always leaves at least one on the ground so the drop survives to be
                    // suppressed; the epsilon absorbs float error. Example: room 10, perItem 2.5,
                    // stack 8 gives min(7, floor(4.0001)) = 4.
                    int count = Mathf.Min(total - 1, Mathf.FloorToInt(room / perItem + 0.0001f));
                    if(count < 1) return 0f;

                    var take = data.Clone();
                    take.m_stack = count;
                    var inv = p.GetInventory();
                    if(!inv.CanAddItem(take)) return 0f;

                    drop.SetStack(total - count);
                    // SetStack may leave the drop's stack unchanged, so the result is checked and
                    // the original count put back before anything is added to the inventory. The
                    // item must never exist both on the ground and in the bag.
                    if(drop.m_itemData.m_stack != total - count) { drop.SetStack(total); return 0f; }
                    // If the inventory refuses the clone after the ground stack shrank, the stack
                    // is restored so no items vanish.
                    if(!inv.AddItem(take)) { drop.SetStack(total); return 0f; }

                    p.Message(MessageHud.MessageType.TopLeft,
                        "$msg_added " + data.m_shared.m_name, count, data.GetIcon());
                    return count * perItem;
                }
                catch(Exception e)
                {
                    Plugin.Log.LogWarning("[Loot] partial pickup skipped: " + e.Message);
                    return 0f;
                }
            }

            /// <summary>
            /// A finalizer runs even if AutoPickup or another patch throws, so suppressed drops
            /// always get m_autoPickup back.
            /// </summary>
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Player), nameof(Player.AutoPickup))]
            static void Post()
            {
                foreach(var d in suppressed)
                    if(d != null) d.m_autoPickup = true;
                suppressed.Clear();
            }
        }
    }
}
