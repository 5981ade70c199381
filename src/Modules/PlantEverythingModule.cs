/*
 * Turns a fixed list of the game's own plant prefabs into Cultivator build pieces, each costing a
 * multiple of its own produce. Setup needs ZNetScene and ObjectDB loaded, so it runs on enable and
 * again after each player spawn. It edits each prefab's Piece component in place and appends the
 * prefab to the Cultivator's shared piece table. Pieces it adds are remembered in a static list so
 * OnDisable can take them back out of that table. Berry bushes are taken out of the table whenever
 * BushPlantingModule.Owns is set.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    // Plant essentially everything with the Cultivator. It turns the game's own plant
    // prefabs into cultivator pieces, so berry bushes, wild shrubs and mushrooms can be
    // placed like any other planting. Generic on purpose: adding a plant is one line.
    // The vanilla berry bushes are left to BushPlantingModule when it owns them, so the
    // two never show duplicate bush entries.
    public class PlantEverythingModule : Module
    {
        public override string Name { get { return "PlantEverything"; } }
        public override string DisplayName { get { return "Greenhand · Wilds"; } }
        public override string Description { get { return "Plant berry bushes, mushrooms and wild plants with the Cultivator"; } }

        // {prefab, seed-drop item, seeds required, menu label}
        private static readonly (string prefab, string item, int amount, string label)[] Plants =
        {
            ("RaspberryBush", "Raspberry", 10, "Raspberry bush"),
            ("BlueberryBush", "Blueberries", 10, "Blueberry bush"),
            ("CloudberryBush", "Cloudberry", 10, "Cloudberry bush"),
            ("LingonberryBush", "Lingonberries", 10, "Lingonberry bush"),
            ("Pickable_Mushroom", "Mushroom", 5, "Red mushroom"),
            ("Pickable_Mushroom_yellow", "MushroomYellow", 5, "Yellow mushroom"),
            ("Pickable_Mushroom_blue", "MushroomBlue", 5, "Blue mushroom"),
            ("Pickable_Thistle", "Thistle", 5, "Thistle"),
            ("Pickable_Dandelion", "Dandelion", 5, "Dandelion"),
            ("Pickable_Flax_Wild", "Flax", 8, "Wild flax"),
            ("Pickable_Barley_Wild", "Barley", 8, "Wild barley"),
        };

        private static ModOption<int> CostMult;
        private static ModOption<bool> Removable;
        /// <summary>
        /// Prefab names already reported as skipped, so the repeated Setup calls on every spawn log
        /// each one only once.
        /// </summary>
        private static readonly HashSet<string> skipLogged = new HashSet<string>();
        /// <summary>
        /// Pieces this module put into the Cultivator table. OnDisable removes them from the table
        /// only, and the list itself is kept.
        /// </summary>
        private static readonly List<Piece> added = new List<Piece>();

        protected override void BindOptions()
        {
            // A whole-number option from 1 to 5. It scales every entry's amount each time Setup
            // runs.
            CostMult = Options.Bind(Name, "CostMultiplier", 1, "Multiplier on how much produce each planting costs", true, min: 1f, max: 5f);
            Removable = Options.Bind(Name, "PlayerPlantedRemovable", true, "Plants you placed can be removed with the cultivator/hammer (resources returned)", true);
        }

        protected override void OnEnable() { Setup(); }

        protected override void OnDisable()
        {
            // Entries whose piece is null, or a missing table, are simply skipped.
            var table = CultivatorTable();
            foreach (var piece in added)
                if (piece != null && table != null) table.m_pieces.Remove(piece.gameObject);
        }

        private static PieceTable CultivatorTable()
        {
            // Null when ObjectDB is not loaded or has no Cultivator item. Otherwise it returns the
            // piece table held in the item's shared data.
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Cultivator") : null;
            return item != null ? item.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces : null;
        }

        private static void Setup()
        {
            // Returns quietly while the scene or item database is not loaded yet; the spawn
            // postfix calls Setup again later.
            if (ZNetScene.instance == null || ObjectDB.instance == null) return;
            var table = CultivatorTable();
            if (table == null) return;

            // Inherit category/icons/effects from an existing cultivator piece.
            var template = table.m_pieces.Select(g => g != null ? g.GetComponent<Piece>() : null).FirstOrDefault(p => p != null);

            foreach (var (prefab, item, amount, label) in Plants)
            {
                var go = ZNetScene.instance.GetPrefab(prefab);
                var drop = Util.Item(item);
                // A prefab or produce item missing from this game build skips only that entry.
                if (go == null || drop == null)
                {
                    if (skipLogged.Add(prefab)) Plugin.Log.LogInfo($"[PlantEverything] skipping {prefab} (missing prefab or {item} in this game build)");
                    continue;
                }

                // Reuses a Piece already on the prefab or adds one. Either way the prefab itself
                // is changed, so later instances share these values.
                var piece = go.GetComponent<Piece>() ?? go.AddComponent<Piece>();
                piece.m_name = label;
                piece.m_description = "Plant a " + label.ToLower() + ".";
                piece.m_icon = drop.m_itemData.GetIcon();
                piece.m_groundOnly = true;
                piece.m_groundPiece = false;
                piece.m_cultivatedGroundOnly = false;   // we can plant on normal ground, not just cultivated
                piece.m_canBeRemoved = Removable.Value;
                piece.m_randomInitBuildRotation = true;
                // Cost example: Raspberry bush with amount 10 and CostMultiplier 3 needs 30
                // Raspberry. m_recover gives them back when the planting is removed.
                piece.m_resources = new[] { new Piece.Requirement { m_resItem = drop, m_amount = amount * CostMult.Value, m_recover = true } };
                if (template != null)
                {
                    piece.m_category = template.m_category;
                    piece.m_usage = template.m_usage;
                    piece.m_placeEffect = template.m_placeEffect;
                }

                // Let the dedicated bush planting module own the vanilla berry bush.
                if (prefab.EndsWith("berryBush") && BushPlantingModule.Owns) { table.m_pieces.Remove(go); continue; }
                // The Contains checks keep repeated Setup calls from adding duplicate table
                // entries or list items.
                if (!table.m_pieces.Contains(go)) table.m_pieces.Add(go);
                if (!added.Contains(piece)) added.Add(piece);
            }
        }

        [HarmonyPatch]
        private static class Patches
        {
            /// <summary>
            /// Because every field is assigned again on each run, option changes take effect on the
            /// next spawn.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
            private static void Spawned() => Setup();
        }
    }
}
