using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using UnityEngine;

namespace Ixrilio.Modules
{
    /// <summary>
    /// The Wanderer's Pack (HF_WanderersPack, made at the workbench and worn on the back). Worn, it adds
    /// <see cref="PackRows"/> rows to the bag: the inventory grid grows, and BagGuard sizes it before a
    /// load so the pack rows come back where they were saved. The pack also has a pocket of its own
    /// (<see cref="Pack"/>), kept in the character's data, so it keeps its contents when you die; it opens
    /// beside the inventory while the pack is worn. The first time the pack is put on, a short prompt
    /// tells where to find it.
    /// </summary>
    public class BackpackModule : Core.Module
    {
        public override string Name => "Backpacks";
        public override string DisplayName => "Wanderer's Pack";
        public override string Description => "The Wanderer's Pack, made at the workbench: worn, it adds two rows to your bag, and its own pocket keeps its contents when you die";

        internal const string PackPrefab = "HF_WanderersPack";
        private const string PackSource = "CapeDeerHide";
        private const string PackCost = "LeatherScraps:8,DeerHide:4";
        private const string PocketData = "HF_WanderersPack";
        private const string PromptData = "HF_PackKeyPrompt";

        /// <summary>The bag's own rows, and the rows the worn pack adds below them.</summary>
        internal const int VanillaRows = 4, PackRows = 2;
        private const int PocketW = 8, PocketH = 2;

        private static readonly AccessTools.FieldRef<Inventory, int> invHeight = AccessTools.FieldRefAccess<Inventory, int>("m_height");
        private static readonly MethodInfo clone = AccessTools.Method(typeof(object), "MemberwiseClone");

        private static bool on;
        private static Player owner;
        private static RectTransform win;
        private static GearWindow.Cell[] cells;
        private static GameObject prompt;

        /// <summary>The pack's pocket: the local character's, null before one is loaded.</summary>
        public static Inventory Pack { get; private set; }

        /// <summary>The first-wear prompt is on screen.</summary>
        public static bool PromptOpen => prompt != null && prompt.activeSelf;

        protected override void BindOptions()
        {
            PieceKit.AddItem(new PieceKit.ItemDef { Prefab = PackPrefab, Build = BuildPack });
            PieceKit.RecipeHooks += AddRecipe;
        }

        protected override void OnEnable() { on = true; ApplyHeight(Player.m_localPlayer); }
        protected override void OnDisable()
        {
            on = false;
            if (win != null) win.parent.gameObject.SetActive(false);
            if (prompt != null) prompt.SetActive(false);
            ApplyHeight(Player.m_localPlayer);
        }

        // The deer hide cape, renamed and emptied of its own effects: the pack's look and its drop.
        private static GameObject BuildPack()
        {
            GameObject src = PieceKit.Find(PackSource);
            if (src == null || src.GetComponent<ItemDrop>() == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(src, Util.PrefabRoot, false);
            ItemDrop drop = go.GetComponent<ItemDrop>();
            drop.m_itemData = drop.m_itemData.Clone();
            var shared = (ItemDrop.ItemData.SharedData)clone.Invoke(drop.m_itemData.m_shared, null);
            shared.m_name = "Wanderer's Pack";
            shared.m_description = "Worn on the back: two more rows in your bag, and a pocket that keeps its contents when you die.";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Shoulder;
            drop.m_itemData.m_shared = shared;
            return go;
        }

        private static void AddRecipe(ObjectDB db)
        {
            string name = "Recipe_" + PackPrefab;
            ItemDrop pack = Util.Item(PackPrefab);
            if (pack == null || db.m_recipes.Any(r => r != null && r.name == name)) return;
            var cost = Util.ParseCost(PackCost).Select(c => (item: Util.Item(c.Item1), c.Item2)).ToList();
            if (cost.Any(c => c.item == null)) return;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = name;
            recipe.m_item = pack;
            recipe.m_craftingStation = PieceKit.Find("piece_workbench")?.GetComponent<CraftingStation>();
            recipe.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = c.item, m_amount = c.Item2 }).ToArray();
            db.m_recipes.Add(recipe);
        }

        private static bool IsPack(ItemDrop.ItemData it) => it?.m_dropPrefab != null && it.m_dropPrefab.name == PackPrefab;

        /// <summary>The player wears the pack (and the module is on).</summary>
        internal static bool Worn(Player p) =>
            on && p != null && p.GetInventory() != null && p.GetInventory().GetAllItems().Any(i => i.m_equipped && IsPack(i));

        /// <summary>The rows new items may fill: the bag, and the pack's while it is worn.</summary>
        internal static int BagRows(Player p) => VanillaRows + (Worn(p) ? PackRows : 0);

        /// <summary>Before Player.Load places the saved items: room for every row a save can hold (bag,
        /// pack and the gear row), so nothing is moved or lost; ApplyHeight trims it afterwards.</summary>
        public static void EnsureLoadHeight(Player p)
        {
            Inventory inv = p?.GetInventory();
            if (inv != null && inv.GetHeight() < EquipmentPanelModule.GearRow + 1) invHeight(inv) = EquipmentPanelModule.GearRow + 1;
        }

        /// <summary>The grid as tall as the bag and the worn pack (and the gear row while the gear panel is
        /// on), never shorter than the lowest row that holds an item.</summary>
        public static void ApplyHeight(Player p)
        {
            Inventory inv = p?.GetInventory();
            if (inv == null) return;
            int want = BagRows(p);
            if (EquipmentPanelModule.Active) want = Math.Max(want, EquipmentPanelModule.GearRow + 1);
            foreach (ItemDrop.ItemData it in inv.GetAllItems()) want = Math.Max(want, it.m_gridPos.y + 1);
            if (inv.GetHeight() == want) return;
            Plugin.Log.LogInfo($"[Bags] grid {inv.GetWidth()}x{inv.GetHeight()} -> {inv.GetWidth()}x{want}{(Worn(p) ? " (Wanderer's Pack worn)" : "")}");
            invHeight(inv) = want;
        }

        // The pocket of the local character, read from and written back to its data.
        private static void LoadPocket(Player p)
        {
            owner = p;
            Pack = new Inventory("Wanderer's Pack", null, PocketW, PocketH);
            string data = Util.PlayerData(p, PocketData);
            if (data.Length > 0)
                try { Pack.Load(new ZPackage(data)); }
                catch (Exception e) { Plugin.Log.LogWarning("[Bags] Wanderer's Pack pocket not read: " + e.Message); }
            Pack.m_onChanged += SavePocket;
        }

        private static void SavePocket()
        {
            if (owner == null || Pack == null) return;
            var pkg = new ZPackage();
            Pack.Save(pkg);
            Util.SetPlayerData(owner, PocketData, Pack.NrOfItems() > 0 ? Convert.ToBase64String(pkg.GetArray()) : "");
        }

        // A click on a pocket cell: the item on the cursor goes in (coins as 999 stacks); with nothing held
        // the cell's item goes back to the bag.
        private static void CellClick(int x, int y)
        {
            Player p = Player.m_localPlayer;
            if (p == null || Pack == null) return;
            ItemDrop.ItemData held = GearWindow.Dragged(out Inventory from);
            if (held != null)
            {
                if (IsPack(held)) { Util.Msg("The pack does not go into its own pocket"); return; }
                bool ok = held.m_shared.m_name == "$item_coins" && CoinPurseModule.On
                    ? CoinPurseModule.PutCoinsInPack(from, Pack, held)
                    : Pack.MoveItemToThis(from, held, held.m_stack, x, y);
                if (ok) GearWindow.ClearDrag();
                return;
            }
            ItemDrop.ItemData it = Pack.GetItemAt(x, y);
            if (it != null) p.GetInventory().MoveItemToThis(Pack, it);
        }

        private static void Build()
        {
            win = PlainWindow.Make("HF_PackCanvas", "WANDERER'S PACK", "Backpack", new Vector2(PocketW * 62f + 40f, PocketH * 62f + 90f), 29005, null);
            Theme.Place(win, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 40f), win.sizeDelta);
            cells = new GearWindow.Cell[PocketW * PocketH];
            for (int y = 0; y < PocketH; y++)
                for (int x = 0; x < PocketW; x++)
                {
                    int cx = x, cy = y;
                    cells[y * PocketW + x] = GearWindow.MakeCell(win, "Cell" + x + "_" + y, 20f + x * 62f, 66f + y * 62f, 58f, () => CellClick(cx, cy));
                }
        }

        private static void ShowPrompt()
        {
            if (prompt == null)
            {
                RectTransform w = PlainWindow.Make("HF_PackKeyPrompt", "WANDERER'S PACK", "Notices", new Vector2(560f, 230f), 30020, null);
                prompt = w.parent.gameObject;
                GearWindow.Text(w, "Body", 30f, 70f, 500f, 90f, 17f, Theme.Text).text =
                    "Your bag has two more rows while you wear the pack. Its pocket opens beside your inventory (Tab) and keeps what it holds when you die.";
                GearWindow.Btn(w, "Ok", "Got it", 195f, 170f, 170f, 42f, () =>
                {
                    Util.SetPlayerData(Player.m_localPlayer, PromptData, "1");
                    prompt.SetActive(false);
                });
            }
            prompt.SetActive(true);
            UiFocus.Grab();
        }

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
            private static void Spawned(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                try { LoadPocket(__instance); }
                catch (Exception e) { Diag.Quiet("Backpack.Spawned", e); }
            }

            // Putting the pack on or taking it off resizes the grid at once.
            [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), "UpdateEquipment")]
            private static void Equipment(Humanoid __instance)
            {
                if (!(__instance is Player p) || p != Player.m_localPlayer) return;
                try
                {
                    ApplyHeight(p);
                    if (Worn(p) && Util.PlayerData(p, PromptData).Length == 0 && !PromptOpen) ShowPrompt();
                }
                catch (Exception e) { Diag.Quiet("Backpack.Equipment", e); }
            }

            [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "Update")]
            private static void Tick()
            {
                try
                {
                    Player p = Player.m_localPlayer;
                    bool want = on && Pack != null && InventoryGui.IsVisible() && Worn(p);
                    if (!want) { if (win != null && win.parent.gameObject.activeSelf) win.parent.gameObject.SetActive(false); return; }
                    if (win == null) Build();
                    if (!win.parent.gameObject.activeSelf) win.parent.gameObject.SetActive(true);
                    for (int y = 0; y < PocketH; y++)
                        for (int x = 0; x < PocketW; x++) cells[y * PocketW + x].Show(Pack.GetItemAt(x, y));
                }
                catch (Exception e) { Diag.Quiet("Backpack.Tick", e); }
            }
        }
    }
}
