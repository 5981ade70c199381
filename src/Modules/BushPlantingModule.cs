/*
 * Lets players plant cloned wild berry bushes, fiddleheads and smoke puffs with the cultivator,
 * and optionally makes berry bushes immune to damage. On enable, each entry in Kinds registers a
 * piece whose builder copies a suitable wild pickable prefab, adds a Piece to it and makes its
 * network view persistent. Harmony prefixes cancel damage to objects that Protected classifies as
 * berry bushes. A second group of patches works only while Player.RemovePiece runs: it limits
 * removal to the planter or players with access to a ward, and it replaces the normal resource
 * drop with a full refund into the inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Ixrilio.Core;

namespace Ixrilio.Modules {
    // Plant the berry bushes, fiddleheads and smoke puffs anywhere with the cultivator
    // (existing Pickable components on pieces, so wild ones keep working exactly as the game
    // intends); berry bushes can also be made invulnerable.
    public class BushPlantingModule : Module {
        public override string Name        => "GreenhandBushes";
        public override string DisplayName => "Greenhand · Bushes";
        public override string Description => "Plant berry bushes, fiddleheads and smoke puffs anywhere with the cultivator";

        static ModOption<bool> Invulnerable;

        protected override void BindOptions() {
            // Bound with a default of true. Protected reads the value on every call, so switching
            // it off takes effect at once, even for bushes already cached.
            Invulnerable = Options.Bind(Name, "BerryBushesInvulnerable", true,
                "Berry bushes (raspberry, blueberry, cloudberry, lingonberry; wild and planted) take no damage from anything. " +
                "Picking works as normal; planted ones can still be removed with the cultivator/hammer");
            foreach (var k in Kinds) {
                var item = k.Item;
                // Each kind gets its own cost option, from 1 to 200 with a default of 50. The
                // piece cost lambda reads it later, not here.
                k.Cost = Options.Bind(Name, item + "Cost", 50, item + " needed to plant one " + k.Label + " (applies on next spawn)", true, 1, 200);
            }
        }

        static readonly HashSet<string> BerryItems = new HashSet<string>{ "Raspberry","Blueberries","Cloudberry","Lingonberries" };
        static readonly Dictionary<int, bool> isBush = new Dictionary<int, bool>();

        /// <summary>
        /// Decides whether an object counts as a berry bush. It is one if its own or a child
        /// Pickable yields a listed berry item, or failing that if its prefab name contains
        /// "berrybush" or "berry_bush".
        /// </summary>
        static bool Protected(Component c) {
            // Invulnerable is null until BindOptions has run, so nothing is protected before then.
            if (!c || Invulnerable == null || !Invulnerable.Value) return false;
            var id = c.gameObject.GetInstanceID();
            // The result is cached per object instance ID, so each object is classified only once.
            if (isBush.TryGetValue(id, out var yes)) return yes;
            var pk = c.GetComponent<Pickable>() ?? c.GetComponentInChildren<Pickable>();
            yes = pk && pk.m_itemPrefab && BerryItems.Contains(pk.m_itemPrefab.name);
            if (!yes) { var n = Util.PrefabName(c.gameObject).ToLowerInvariant();
                yes = n.Contains("berrybush") || n.Contains("berry_bush"); }
            // The whole cache is dropped once it holds more than 4096 entries, which keeps it
            // bounded; entries are then rebuilt on demand.
            if (isBush.Count > 4096) isBush.Clear();
            isBush[id] = yes;
            return yes;
        }

        // ---- berry bushes: no damage when invulnerable ----

        [HarmonyPatch]
        static class BushGuard {
            [HarmonyPrefix, HarmonyPatch(typeof(Destructible), "RPC_Damage")]
            static bool DestructibleDamage(Destructible __instance) => !Protected(__instance);

            [HarmonyPrefix, HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
            static bool WearDamage(WearNTear __instance) => !Protected(__instance);

            [HarmonyPrefix, HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
            static bool WearApply(WearNTear __instance, ref bool __result) {
                if (!Protected(__instance)) return true;
                __result = false;
                return false;
            }
        }

        class Kind {
            public string Item, Label;
            public string[] Hints;
            public ModOption<int> Cost;
        }
        static readonly Kind[] Kinds = {
            new Kind{ Item="Raspberry",     Label="Raspberry Bush",  Hints=new[]{"RaspberryBush","Pickable_Raspberry"} },
            new Kind{ Item="Blueberries",   Label="Blueberry Bush",  Hints=new[]{"BlueberryBush","Pickable_Blueberry"} },
            new Kind{ Item="Cloudberry",    Label="Cloudberry Bush", Hints=new[]{"CloudberryBush","Pickable_Cloudberry"} },
            new Kind{ Item="Lingonberries", Label="Lingonberry Bush",Hints=new[]{"LingonberryBush","Pickable_Lingonberry"} },
            new Kind{ Item="Fiddleheadfern",Label="Fiddlehead",      Hints=new[]{"Pickable_Fiddlehead"} },
            new Kind{ Item="SmokePuff",     Label="Smoke Puff",      Hints=new[]{"Pickable_SmokePuff"} },
        };

        /// <summary>
        /// True from OnEnable until OnDisable.
        /// </summary>
        public static bool Owns;

        protected override void OnDisable() { Owns = false; }

        protected override void OnEnable() {
            Owns = true;
            // Each piece's lambdas capture their own kind, kk.
            foreach (var k in Kinds) { var kk = k;
                // The prefab name "HF_Plant_" plus the item is also the prefix IsPlanted uses to
                // recognise planted bushes.
                PieceKit.Add(new PieceKit.Def {
                    Prefab = "HF_Plant_" + k.Item,
                    Build  = () => Build(kk),
                    Cost   = () => kk.Item + ":" + kk.Cost.Value,
                    Station = "", Tool = "Cultivator", IconItem = k.Item,
                    Enabled = () => Enabled.Value,
                });
            }
        }

        // A pickable yielding the item that is not itself a piece; the vanilla name hints
        // win, otherwise the one with the longest regrow time.
        static GameObject FindPickable(Kind k) {
            var all = ZNetScene.instance?.m_prefabs;
            if (all == null) return null;
            // Objects that already have a Piece are excluded, so the planted clones (which get one
            // in Build) and other buildables are never used as a source.
            var set = all.Where(g => g && g.GetComponent<Pickable>() is Pickable p && p.m_itemPrefab
                                     && p.m_itemPrefab.name == k.Item && !g.GetComponent<Piece>()).ToList();
            // For example, with no name hint matching and two candidates regrowing in 120 and 300
            // minutes, the 300-minute one is chosen.
            var go = set.FirstOrDefault(g => k.Hints.Contains(g.name)) ?? set.OrderByDescending(g => g.GetComponent<Pickable>().m_respawnTimeMinutes).FirstOrDefault();
            // A missing source is logged only once per item, while the chosen source is logged on
            // every build.
            if (!go) { if (missingLogged.Add(k.Item)) Plugin.Log.LogInfo("Greenhand · Bushes: no pickable yielding " + k.Item + " found (that bush is skipped)"); }
            else Plugin.Log.LogInfo($"Greenhand · Bushes: {k.Label} uses {go.name} (regrows every {go.GetComponent<Pickable>().m_respawnTimeMinutes:0} min)");
            return go;
        }
        static readonly HashSet<string> missingLogged = new HashSet<string>();

        static GameObject Build(Kind k) {
            var src = FindPickable(k); if (!src) return null;
            // The copy is parented under Util.PrefabRoot with local transform values kept.
            var go = UnityEngine.Object.Instantiate(src, Util.PrefabRoot, false);
            var piece = go.AddComponent<Piece>();
            piece.m_name = k.Label;
            piece.m_description = "A cultivated " + k.Label.ToLowerInvariant() + ". Grows anywhere and regrows after picking.";
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_groundOnly = true;
            piece.m_cultivatedGroundOnly = false;
            piece.m_onlyInBiome = Heightmap.Biome.None;
            piece.m_canBeRemoved = true;
            piece.m_noInWater = true;
            // Making the view persistent keeps planted bushes across saves.
            var z = go.GetComponent<ZNetView>(); if (z) z.m_persistent = true;
            var pk = go.GetComponent<Pickable>();
            // A regrow time of zero or less becomes 300 minutes.
            if (pk.m_respawnTimeMinutes <= 0) pk.m_respawnTimeMinutes = 300f;   // 5h, normal bush cadence
            return go;
        }

        // ---- who may remove / refund ----

        static readonly AccessTools.FieldRef<Piece, ZNetView> pieceView = AccessTools.FieldRefAccess<Piece, ZNetView>("m_nview");
        /// <summary>
        /// Set only for the duration of Player.RemovePiece, so the removal and refund patches leave
        /// other calls to CanBeRemoved and DropResources unchanged.
        /// </summary>
        static bool removing;

        static readonly System.Reflection.FieldInfo wardAll = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        static readonly System.Reflection.MethodInfo wardOn = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
        static readonly System.Reflection.MethodInfo wardMine = AccessTools.Method(typeof(PrivateArea), "HaveLocalAccess");

        static bool IsPlanted(Piece p) => p && Util.PrefabName(p.gameObject).StartsWith("HF_Plant_");

        // own, enabled ward covering the spot, with the local player on its permitted list
        static bool PermittedWardAt(Vector3 pos) {
            // If the field is missing or is not a list of PrivateArea, no ward grants access.
            if (wardAll?.GetValue(null) is not List<PrivateArea> all) return false;
            foreach (var a in all)
                if (a && Utils.DistanceXZ(a.transform.position, pos) < a.m_radius
                      && (bool)wardOn.Invoke(a, null) && (bool)wardMine.Invoke(a, null)) return true;
            return false;
        }

        static bool MayRemove(Piece p, out string why) {
            why = null;
            // The creator ID is read from the piece's ZDO; a missing view or ZDO yields 0.
            var creator = pieceView.Invoke(p)?.GetZDO()?.GetLong(ZDOVars.s_creator, 0) ?? 0;
            // A creator of 0 is treated as a wild bush, and a reason is shown to the player.
            if (creator == 0) { why = "Wild bushes can't be dug up for a refund"; return false; }
            var me = Player.m_localPlayer;
            // Without a local player, removal is refused with no message, because why stays null.
            if (!me) return false;
            if (creator == me.GetPlayerID()) return true;
            // For anyone other than the planter, a covering ward that is enabled and grants local
            // access allows removal.
            if (PermittedWardAt(p.transform.position)) return true;
            why = "Only the one who planted this bush, or players permitted on its ward, can remove it";
            return false;
        }

        // ---- planted bushes: removeable + full refund (Homestead-style) ----

        [HarmonyPatch]
        static class RemovalPatches {
            [HarmonyPrefix, HarmonyPatch(typeof(Player), "RemovePiece")]
            static void Pre() => removing = true;
            [HarmonyFinalizer, HarmonyPatch(typeof(Player), "RemovePiece")]
            static void Post() => removing = false;

            [HarmonyPostfix, HarmonyPatch(typeof(Piece), "CanBeRemoved")]
            static void Check(Piece __instance, ref bool __result) {
                // This can only turn an allowed removal into a refusal; it never allows one the
                // game refused.
                if (!__result || !removing || !IsPlanted(__instance)) return;
                if (!MayRemove(__instance, out var why)) {
                    __result = false;
                    if (why != null) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, why);
                }
            }

            [HarmonyPrefix, HarmonyPatch(typeof(Piece), "DropResources")]
            static bool Refund(Piece __instance) {
                if (!removing || !IsPlanted(__instance)) return true;
                var me = Player.m_localPlayer; if (!me) return true;
                // When the no-build-cost key is set, nothing is dropped or refunded.
                if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost)) return false;
                var inv = me.GetInventory();
                var total = 0; var requested = 0;
                foreach (var req in __instance.m_resources) {
                    // Requirements that are not recoverable or have no amount are skipped.
                    if (!req.m_resItem || !req.m_recover || req.m_amount <= 0) continue;
                    var clone = req.m_resItem.m_itemData.Clone();
                    clone.m_dropPrefab = req.m_resItem.gameObject;
                    clone.m_stack = req.m_amount;
                    var name = clone.m_shared.m_name;
                    // The stack total is measured before and after adding, so the count that
                    // actually landed is known regardless of what AddInto reports.
                    var before = InvTxn.Total(name, inv);
                    var reported = HomesteadLogic.AddInto(inv, clone, req.m_amount);
                    var actual = InvTxn.Total(name, inv) - before;
                    if (actual != reported) Plugin.Log.LogWarning($"[Bushes] refund count mismatch for {name}: reported {reported}, inventory +{actual}");
                    // Whatever did not fit is dropped half a unit in front of the player and one
                    // unit up. For example, with 50 due and 38 added, 12 are dropped.
                    var spill = req.m_amount - actual;
                    requested += req.m_amount;
                    total += actual;
                    if (spill > 0) ItemDrop.DropItem(clone, spill, me.transform.position + me.transform.forward * 0.5f + Vector3.up, Quaternion.identity);
                    InvTxn.Touch(inv);
                }
                Plugin.Log.LogInfo($"[Bushes] removed {Util.PrefabName(__instance.gameObject)}: refunded {requested} ({total} to inventory, {requested - total} dropped)");
                // Skipping the original DropResources prevents resources from being handed out a
                // second time.
                return false;
            }
        }
    }
}
