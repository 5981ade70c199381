using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    public partial class TamerModule
    {
        /// <summary>
        /// The saddle bag EnsureBag hangs under a tame: its container (worked through the animal's
        /// own view), what it weighs against what the mount carries, and BagKey to open it from the
        /// mount you ride or look at.
        /// </summary>
        internal class BagMarker : MonoBehaviour
        {
            public Container box;
            public Tameable tame;
            public Character ch;
            public ZNetView nv;
            public int slots;
            /// <summary>Carry capacity, slots x BagWeightPerSlot, fixed when the bag wakes.</summary>
            public float Capacity;

            private void Awake()
            {
                // EnsureBag fills slots before it activates the bag object.
                Capacity = SaddleRules.Capacity(slots, BagPerSlot != null ? BagPerSlot.Value : 25f);
            }

            /// <summary>Weight of what the bag holds; a bag without an inventory weighs nothing.</summary>
            public float Weight()
            {
                Inventory inv = box != null ? box.GetInventory() : null;
                return inv != null ? inv.GetTotalWeight() : 0f;
            }

            private void Update()
            {
                try
                {
                    if (BagKey == null || BagKey.Value == KeyCode.None || Instance == null || !Instance.Enabled.Value) return;
                    if (Util.Typing() || !UI.Widgets.KeyDown(BagKey.Value)) return;
                    Player p = Player.m_localPlayer;
                    if (p == null || p.IsDead() || box == null || tame == null || InventoryGui.instance == null) return;
                    bool riding = p.GetDoodadController() is Sadle s && s.GetTameable() == tame;
                    GameObject hover = riding ? null : p.GetHoverObject();
                    if (!riding && (hover == null || hover.GetComponentInParent<Tameable>() != tame)) return;
                    // The bag rides on the saddle: without one it stays shut.
                    if (!Saddled(tame)) { Tell("Saddle it first to reach its bags"); return; }
                    InventoryGui.instance.Show(box);
                }
                catch (System.Exception e) { Diag.Quiet("TamerBags:open", e); }
            }
        }

        // A tame gets its bag (and a wolf its saddle point) when it wakes tamed or is tamed; a
        // ridden mount is slowed by its bag's load; the bag is emptied when the animal dies or
        // loses its saddle.
        static partial class SaddlePatches
        {
            // Before the saddle wiring, which needs the wolf's saddle point.
            [HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake)), HarmonyPostfix, HarmonyPriority(Priority.High)]
            static void Bag(Tameable __instance) { MakeRideable(__instance); EnsureBag(__instance); }

            [HarmonyPatch(typeof(Tameable), "Tame"), HarmonyPostfix]
            static void Tamed(Tameable __instance) { MakeRideable(__instance); EnsureBag(__instance); }

            [HarmonyPatch(typeof(Sadle), "UpdateRiding"), HarmonyPostfix]
            static void Load(Sadle __instance)
            {
                try { ApplyWeight(__instance); }
                catch (System.Exception e) { Diag.Quiet("TamerBags:weight", e); }
            }

            [HarmonyPatch(typeof(Character), "OnDeath"), HarmonyPrefix]
            static void Died(Character __instance)
            {
                var t = __instance.GetComponent<Tameable>();
                if (t != null) DropBag(t, "it died");
            }

            [HarmonyPatch(typeof(Tameable), "DropSaddle"), HarmonyPostfix]
            static void Unsaddled(Tameable __instance) { DropBag(__instance, "its saddle came off"); }
        }
    }
}
