namespace Ixrilio.Core;

/// <summary>The storage-container variants: their definitions and the keyword heuristics that
/// decide which container an item goes in.</summary>
public static class StoreRules
{
    public enum Kind
    {
        None,
        TimberCrib,
        OreBin,
        MetalRack,
        Bunker,
        Brewer,
        Larder,
        /// <summary>The single-anchor wall shelf. Same storing rules as the Larder ("the pantry"),
        /// its own smaller box: a shelf and a pantry on the same wall are two different boxes.</summary>
        Pantry,
        HideRack,
        Fletcher,
        TrophyHall,
        Hoard,
    }

    /// <summary>Physical quality of the build. It decides the box's size, its build cost and the
    /// vanilla chest it is modelled on.</summary>
    public enum Tier { Wood, Barrel, Reinforced, BlackMetal }

    public sealed class Def
    {
        public Kind Kind;
        public string Key;
        public string Title;
        public string Prefab;
        public Tier Tier;
        public int Width, Rows;
        public bool Wall;
        public string Takes;
        /// <summary>The item the icon is taken from.</summary>
        public string IconItem;
        /// <summary>The vanilla chest it is modelled on.</summary>
        public string Source;

        /// <summary>The build cost, by tier.</summary>
        public string Cost =>
            Tier == Tier.Wood ? "Wood:10" :
            Tier == Tier.Barrel ? "Wood:10,BarrelRings:1" :
            Tier == Tier.Reinforced ? "FineWood:10,Iron:2" :
            "Wood:10,Tar:2,BlackMetal:6";
    }

    /// <summary>
    /// The arrays are indexed by (int)Tier, so they must stay in Tier's order. That gives Wood 5x2,
    /// Barrel 6x2, Reinforced 6x4 and BlackMetal 8x4. The prefab name is always "HF_Store_" plus
    /// the key.
    /// </summary>
    static Def D(Kind k, string key, string title, Tier t, string takes, string icon, bool wall = false)
    {
        int[] wx = { 5, 6, 6, 8 };
        int[] rows = { 2, 2, 4, 4 };
        string[] src = { "piece_chest_wood", "piece_chest_barrel", "piece_chest", "piece_chest_blackmetal" };
        int i = (int)t;
        return new Def { Kind = k, Key = key, Title = title, Prefab = "HF_Store_" + key,
            Tier = t, Width = wx[i], Rows = rows[i], Takes = takes, IconItem = icon, Source = src[i], Wall = wall };
    }

    /// <summary>
    /// Get, KindOfName and KindOfPrefab all scan this table. Kind.None has no entry, so
    /// Get(Kind.None) returns null. Titles and keys should stay unique, since lookups by them
    /// return a single kind.
    /// </summary>
    public static readonly Def[] All =
    {
        D(Kind.TimberCrib,  "TimberCrib",  "Timber Crib",       Tier.Wood,        "Wood",                 "Wood"),
        D(Kind.OreBin,      "OreBin",      "Ore Bin",           Tier.Reinforced,  "Ores & scrap",         "CopperOre"),
        D(Kind.MetalRack,   "MetalRack",   "Metal Rack",        Tier.Reinforced,  "Metal bars & nails",   "Iron"),
        D(Kind.Bunker,      "Bunker",      "Coal & Stone Bunker", Tier.Reinforced, "Coal, stone & minerals", "Coal"),
        D(Kind.Brewer,      "Brewer",      "Brewer's Cabinet",  Tier.Reinforced,  "Meads, potions & mead bases", "MeadHealthMinor"),
        D(Kind.Larder,      "Larder",      "Larder",            Tier.Reinforced,  "All food & ingredients", "CookedMeat"),
        D(Kind.Pantry,      "Pantry",      "Pantry Shelf",      Tier.Wood,        "All food & ingredients", "Raspberry", wall: true),
        D(Kind.HideRack,    "HideRack",    "Hide Rack",         Tier.Wood,        "Hides, pelts & leather", "DeerHide"),
        D(Kind.Fletcher,    "Fletcher",    "Fletcher's Barrels", Tier.Barrel,     "Arrows, bolts & bombs",  "ArrowWood"),
        D(Kind.TrophyHall,  "TrophyHall",  "Trophy Hall",       Tier.Reinforced,  "Trophies",               "TrophyDeer"),
        D(Kind.Hoard,       "Hoard",       "Treasure Hoard",    Tier.BlackMetal,  "Coins, gems & valuables","Coins"),
    };

    public static bool MissIsReal(bool inWorld) => inWorld;

    public static Def Get(Kind k)
    {
        foreach (var d in All) if (d.Kind == k) return d;
        return null;
    }

    /// <summary>Title to kind, used to recognise an inventory by its name.</summary>
    static readonly System.Collections.Generic.Dictionary<string, Kind> byTitle = MakeTitles();

    static System.Collections.Generic.Dictionary<string, Kind> MakeTitles()
    {
        // Ordinal: the title must match exactly, including case.
        var m = new System.Collections.Generic.Dictionary<string, Kind>(System.StringComparer.Ordinal);
        // The indexer does not throw on a repeated title; the later entry silently wins.
        foreach (var d in All) m[d.Title] = d.Kind;
        return m;
    }

    /// <summary>A title maps to at most one kind; anything else is not one of ours and is
    /// Kind.None.</summary>
    public static Kind KindOfName(string inventoryName)
    {
        return inventoryName != null && byTitle.TryGetValue(inventoryName, out var k) ? k : Kind.None;
    }

    public static Kind KindOfPrefab(string prefab)
    {
        if (prefab == null) return Kind.None;
        foreach (var d in All) if (d.Prefab == prefab) return d.Kind;
        return Kind.None;
    }

    public struct Item
    {
        public string Prefab;
        public ItemDrop.ItemData.ItemType Type;
        public bool Food;
        public int Value;

        public Item(string prefab, ItemDrop.ItemData.ItemType type, bool food = false, int value = 0)
        {
            // Null becomes "", so the ToLowerInvariant calls in Category and BuiltIn never see
            // null.
            Prefab = prefab ?? "";
            Type = type;
            Food = food;
            Value = value;
        }
    }

    public static Item Of(ItemDrop.ItemData it)
    {
        // A null item or missing shared data gives a nameless Item of type None. Category puts
        // that in Misc, and only Kind.None accepts it.
        if (it?.m_shared == null) return new Item("", ItemDrop.ItemData.ItemType.None);
        var s = it.m_shared;
        // The drop prefab's name is preferred over the shared display name. Any positive health,
        // stamina or eitr value marks the item as food.
        return new Item(it.m_dropPrefab != null ? it.m_dropPrefab.name : s.m_name, s.m_itemType,
            s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f, s.m_value);
    }

    /// <summary>Food INGREDIENTS are included — raw meat, fish, berries, grain, honey, eggs,
    /// neck tail, entrails.</summary>
    static bool Food(Item i, string n)
    {
        // These exclusions run before the category check, so they win over it. For example,
        // "flax", "dragonegg" and "barleywine" hit Category's food keywords but are still kept out
        // of the Larder.
        if (n == "flax" || n.Contains("bait") || n == "dragonegg" || n.Contains("seed") ||
            n.Contains("meadbase") || n.Contains("barleywine")) return false;
        if (Category(i) == Cat.Food) return true;
        if (i.Type != ItemDrop.ItemData.ItemType.Material &&
            i.Type != ItemDrop.ItemData.ItemType.Consumable &&
            i.Type != ItemDrop.ItemData.ItemType.Misc) return false;
        // These names are food that Category files elsewhere. Carrot, turnip and onion land in
        // Seeds, so they are named here explicitly. Only material, consumable and misc types
        // qualify.
        return n == "carrot" || n == "turnip" || n == "onion" || n.Contains("dough") ||
            n.Contains("flour") || n.Contains("uncooked") || n.Contains("jotunpuffs") ||
            n.Contains("magecap") || n.Contains("royaljelly") || n.Contains("fiddlehead") ||
            n.Contains("vineberry") || n.Contains("smokepuff") || n.Contains("scalefruit") ||
            n == "sap";
    }

    /// <summary>The grouping every built-in store is filled against.</summary>
    public enum Cat
    {
        /// <summary>Metal ore, scrap, bars, nails and coal.</summary>
        OresMetals,
        Wood,
        /// <summary>Stone and the non-metal minerals (Flint, Obsidian, Sulfur...).</summary>
        Stone,
        Food,
        Meads,
        Trophies,
        /// <summary>Leftover materials with no better home.</summary>
        Materials,
        /// <summary>Equipment: weapons, ammo, shields, armor, tools and trinkets.</summary>
        Gear,
        Seeds,
        Misc,
    }

    /// <summary>Display labels, indexed by Cat.</summary>
    public static readonly string[] CatLabel =
        { "Ores & Metals", "Wood", "Stone & Minerals", "Food", "Meads & Potions", "Trophies", "Materials", "Weapons, Armor & Tools", "Seeds & Farming", "Misc" };

    public static Cat Category(Item i)
    {
        string n = i.Prefab.ToLowerInvariant();
        // The type is checked before any name keyword, so "ArrowWood" (Ammo) is Gear, not Wood.
        // Consumables never reach the keyword tests.
        switch (i.Type)
        {
            case ItemDrop.ItemData.ItemType.Trophy: return Cat.Trophies;
            case ItemDrop.ItemData.ItemType.Consumable: return i.Food ? Cat.Food : Cat.Meads;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Hands:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
            case ItemDrop.ItemData.ItemType.Trinket: return Cat.Gear;
        }
        // The first matching group wins: seeds, then metals, wood, stone, food. Contains("ore")
        // also matches any name with those letters in the middle.
        if (n.Contains("seed") || n.EndsWith("cone") || n.Contains("sapling") ||
            n == "carrot" || n == "turnip" || n == "onion") return Cat.Seeds;
        if (n.Contains("ore") || n.Contains("scrap") || n == "copper" || n == "tin" || n == "iron" ||
            n == "silver" || n == "bronze" || n == "blackmetal" || n == "flametal" || n == "flametalnew" ||
            n.Contains("metal") || n == "coal" || n.Contains("nails")) return Cat.OresMetals;
        if (n.Contains("wood") || n.Contains("log") || n.Contains("bark")) return Cat.Wood;
        if (n.Contains("stone") || n.Contains("flint") || n.Contains("obsidian") || n.Contains("marble") ||
            n.Contains("grausten") || n.Contains("crystal") || n.Contains("sulfur")) return Cat.Stone;
        if (n.Contains("meat") || n.Contains("fish") || n.Contains("mushroom") || n.Contains("berr") ||
            n.Contains("honey") || n.Contains("egg") || n.Contains("barley") || n.Contains("flax") ||
            n.Contains("necktail") || n.Contains("entrails") || n.Contains("bloodbag") || n.Contains("thistle") ||
            n.Contains("dandelion")) return Cat.Food;
        // A non-material type that matched no keyword ends in Misc, not Materials.
        if (i.Type == ItemDrop.ItemData.ItemType.Material) return Cat.Materials;
        return Cat.Misc;
    }

    /// <summary>Equipment, trophies and consumables. Kept out of the materials stores.</summary>
    static bool Gearish(Item i)
    {
        var cat = Category(i);
        return cat == Cat.Gear || cat == Cat.Trophies ||
            i.Type == ItemDrop.ItemData.ItemType.Consumable; // potions/bait
    }

    /// <summary>The keyword heuristics that decide where an item belongs when no list is pinned.
    /// An exported list always supersedes this for that container, so the built-ins are a starting
    /// point, never a cage.</summary>
    public static bool BuiltIn(Kind k, Item i)
    {
        string n = i.Prefab.ToLowerInvariant();
        switch (k)
        {
            // Kind.None is a plain chest and takes everything.
            case Kind.None: return true;
            case Kind.TimberCrib: return Category(i) == Cat.Wood;
            // Ore + scrap only.
            case Kind.OreBin: return !Gearish(i) && (n.EndsWith("ore") && !n.EndsWith("core") || n.EndsWith("scrap") || n == "flametalorenew");
            // Derived from the others: whatever the Ore Bin wouldn't take, coal goes to the
            // Bunker and a bar goes to the Metal Rack.
            case Kind.MetalRack: return Category(i) == Cat.OresMetals && !BuiltIn(Kind.OreBin, i) &&
                n != "coal" && !n.EndsWith("core") && !n.EndsWith("ore");
            // Coal is in Cat.OresMetals but is stored here by name.
            case Kind.Bunker: return Category(i) == Cat.Stone || n == "coal";
            // Cat.Meads means the non-food consumables. Mead bases and barleywine reach this store
            // by name; Food excludes them, so they do not double up with the Larder.
            case Kind.Brewer: return Category(i) == Cat.Meads || (!Gearish(i) && (n.Contains("mead") || n.Contains("barleywine")));
            case Kind.Larder:
            // The Larder and the Pantry share one rule; only their boxes differ.
            case Kind.Pantry: return Food(i, n);
            case Kind.HideRack: return !Gearish(i) && (n.Contains("hide") || n.Contains("pelt") || n.Contains("leather"));
            // Bait is refused by name before the type test. Names starting with arrow, bolt or
            // bomb are taken whatever their type.
            case Kind.Fletcher: return !n.Contains("bait") && (i.Type == ItemDrop.ItemData.ItemType.Ammo || i.Type == ItemDrop.ItemData.ItemType.AmmoNonEquipable || n.StartsWith("arrow") || n.StartsWith("bolt") || n.StartsWith("bomb"));
            case Kind.TrophyHall: return i.Type == ItemDrop.ItemData.ItemType.Trophy;
            // Any item with a positive value qualifies regardless of its name, unless it is gear,
            // a trophy or a consumable.
            case Kind.Hoard: return !Gearish(i) && (n == "coins" || i.Value > 0 || n.Contains("gemstone"));
            default: return false;
        }
    }

    /// <summary>A server list (comma / semicolon / whitespace separated prefab names),
    /// case-insensitive.</summary>
    public static System.Collections.Generic.HashSet<string> ParseList(string s)
    {
        var set = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(s)) return set;
        // RemoveEmptyEntries drops runs of separators. Repeated names collapse into the set,
        // ignoring case.
        foreach (var t in s.Split(new[] { ',', ';', ' ', '\t', '\n', '\r' }, System.StringSplitOptions.RemoveEmptyEntries))
            set.Add(t.Trim());
        return set;
    }

    public static bool Accepts(Kind k, Item i, System.Collections.Generic.HashSet<string> extra)
    {
        // The extra list can only widen what the built-in rule takes. A null list means built-ins
        // only.
        return k == Kind.None || BuiltIn(k, i) || (extra != null && extra.Contains(i.Prefab));
    }

    /// <summary>Five faces: nothing is absent, anything is "some". Any used slot shows as at
    /// least face 1; full only when every slot is taken. (0,total) and (used,0) give 0.</summary>
    public static int FillLevel(int usedCells, int totalCells)
    {
        // Examples with 40 slots: 12 used gives ceil(1.5) = 2, and 32 used gives ceil(4.0) = 4.
        if (usedCells <= 0 || totalCells <= 0) return 0;
        if (usedCells >= totalCells) return 5;
        int raw = (int)System.Math.Ceiling(usedCells * 5.0 / totalCells);
        return System.Math.Max(1, System.Math.Min(4, raw));
    }

    /// <summary>The hover line: used and total slots with a full / empty / percent note.</summary>
    public static string FullText(int used, int total)
    {
        // Math.Round rounds halves to even, so 1 of 8 (12.5%) shows "12%". A non-positive total
        // gives an empty line.
        return total > 0
            ? used + " / " + total + " slots" +
                (used >= total ? " (full)" :
                 used == 0 ? " (empty)" : " (" + (int)System.Math.Round(used * 100.0 / total) + "%)")
            : "";
    }

    /// <summary>Spreads `shown` anchors over the positive totals in proportion (largest first, at
    /// least one each, remainders by largest fraction) and returns the total's index for every
    /// anchor, in that order.</summary>
    public static System.Collections.Generic.List<int> Plan(System.Collections.Generic.IList<long> totals, int shown)
    {
        var result = new System.Collections.Generic.List<int>();
        int count = totals?.Count ?? 0;
        if (count == 0 || shown <= 0) return result;
        var order = new System.Collections.Generic.List<int>();
        for (int j = 0; j < count; j++) if (totals[j] > 0) order.Add(j);
        // Largest total first, with ties broken by lower index, so the same input always gives the
        // same plan.
        order.Sort((x, y) => { int c = totals[y].CompareTo(totals[x]); return c != 0 ? c : x.CompareTo(y); });
        if (order.Count == 0) return result;
        // With more positive totals than anchors, only the largest `shown` of them get any anchor.
        if (order.Count > shown) order.RemoveRange(shown, order.Count - shown);
        long sum = 0;
        foreach (int j in order) sum += totals[j];
        var take = new int[order.Count];
        var rest = new double[order.Count];
        int given = 0;
        for (int m = 0; m < order.Count; m++)
        {
            double exact = (double)totals[order[m]] * shown / sum;
            // Example: totals {5,3,2} and shown 4 give exact values 2.0, 1.2 and 0.8, so takes of
            // 2, 1 and max(1,0) = 1. The minimum of one can push `given` over `shown`.
            take[m] = System.Math.Max(1, (int)System.Math.Floor(exact));
            rest[m] = exact - System.Math.Floor(exact);
            given += take[m];
        }
        // Trims the biggest take, lowest position on ties. Because at most `shown` totals remain,
        // some take is above one, so no total drops to zero.
        for (; given > shown; given--)
        {
            int big = 0;
            for (int p = 1; p < take.Length; p++) if (take[p] > take[big]) big = p;
            take[big]--;
        }
        // Each total gets at most one extra per round (its fraction is set to -1). Once all are
        // used, fractions reset to 0 and the next extra goes to the largest total.
        while (given < shown)
        {
            int best = 0;
            for (int p = 1; p < rest.Length; p++) if (rest[p] > rest[best]) best = p;
            take[best]++;
            rest[best] = -1;
            given++;
            if (System.Array.TrueForAll(rest, r => r < 0))
                for (int p = 0; p < rest.Length; p++) rest[p] = 0;
        }
        // The result is grouped by total, largest first. Example: totals {0,30,10} with shown 4
        // give [1,1,1,2].
        for (int m = 0; m < order.Count; m++)
            for (int v = 0; v < take[m]; v++) result.Add(order[m]);
        return result;
    }

    /// <summary>How many of `anchors` are shown at a fill level: none at 0, all at 5, otherwise
    /// the rounded share and at least one.</summary>
    public static int Shown(int level, int anchors)
    {
        // Example: 8 anchors at level 2 give round(3.2) = 3. 2 anchors at level 1 round to 0 and
        // are lifted to 1.
        return level > 0 && anchors > 0
            ? (level < 5 ? System.Math.Max(1, (int)System.Math.Round(anchors * level / 5.0)) : anchors)
            : 0;
    }

    /// <summary>The row count: the configured rows (at least one), grown to hold the highest
    /// occupied row.</summary>
    public static int Rows(int configured, int maxOccupiedY)
    {
        // With no occupied row, pass -1 so the configured count stands. Configured 2 and highest
        // row 4 give 5 rows.
        return System.Math.Max(System.Math.Max(1, configured), maxOccupiedY + 1);
    }
}
