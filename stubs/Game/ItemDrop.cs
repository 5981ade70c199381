// Stand-in for the game's ItemDrop (game): a dropped item with its ItemData, shared item data, stacks and ZDO save/load.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_autoDestroy;
    private ZNetView m_nview;

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public bool m_cheated;
        public float m_lastAttackTime;
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
            AmmoNonEquipable, Trinket
        }

        public enum AiTarget { Enemy }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public string m_ammoType = "";
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public Attack m_attack;
            public Attack m_secondaryAttack;
            public AiTarget m_aiTargetType;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
            public PieceTable m_buildPieces;
            public EffectList m_equipEffect;
            public float m_movementModifier;
        }

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return c;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeight() => m_shared.m_weight * m_stack;

        /// <summary>
        /// Gives the base value for every quality in this stub, unlike the game, which adds a
        /// per-level durability bonus for each quality above 1.
        /// </summary>
        public float GetMaxDurability() => m_shared.m_maxDurability;

        public Sprite GetIcon() =>
            m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;

        public string GetTooltip(int stackOverride = -1) =>
            Localization.instance.Localize(m_shared.m_name + "\n" + m_shared.m_description) + "\n" + (stackOverride >= 0 ? stackOverride : m_stack);

        public bool IsWeapon() =>
            m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.Bow
            || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft;

        public bool IsTwoHanded() =>
            m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft;

        public bool IsEquipable() =>
            IsWeapon() || m_shared.m_itemType == ItemType.Tool || m_shared.m_itemType == ItemType.Torch || m_shared.m_itemType == ItemType.Shield
            || m_shared.m_itemType == ItemType.Helmet || m_shared.m_itemType == ItemType.Chest
            || m_shared.m_itemType == ItemType.Legs || m_shared.m_itemType == ItemType.Hands
            || m_shared.m_itemType == ItemType.Shoulder || m_shared.m_itemType == ItemType.Utility
            || m_shared.m_itemType == ItemType.Trinket || m_shared.m_itemType == ItemType.Ammo;

        public bool HavePrimaryAttack() => m_shared.m_attack != null && !string.IsNullOrEmpty(m_shared.m_attack.m_attackAnimation);
        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        // A placed copy gets its own item data; the shared data stays the prefab's.
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject.name));
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(Key("stack", -1), 0) > 0)
            LoadFromZDO(m_itemData, m_nview.GetZDO(), -1);
    }

    /// <summary>
    /// autoPickupDelay is ignored in this stub, unlike the game, which can refuse a pickup right
    /// after the drop spawns.
    /// </summary>
    public bool CanPickup(bool autoPickupDelay = true) => m_itemData != null;
    /// <summary>
    /// Always false in this stub; the game reports whether the drop is stuck in tar.
    /// </summary>
    public bool InTar() => false;
    public bool IsPiece() => GetComponent<Piece>() != null;

    private bool CanChange() => m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();

    private void Save()
    {
        if (m_nview != null && m_nview.IsValid()) SaveToZDO(m_itemData, m_nview.GetZDO(), -1);
    }

    public void SetStack(int stack)
    {
        if (!CanChange()) return;
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    public void SetQuality(int quality)
    {
        if (!CanChange()) return;
        m_itemData.m_quality = quality;
        Save();
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    private static int Key(string name, int index) => (index < 0 ? name : name + index).GetStableHashCode();

    /// <summary>
    /// Crafter ID and crafter name are not stored in this stub, unlike the game's SaveToZDO.
    /// </summary>
    public static void SaveToZDO(ItemData item, ZDO zdo, int index)
    {
        zdo.Set(Key("stack", index), item.m_stack);
        zdo.Set(Key("durability", index), item.m_durability);
        zdo.Set(Key("quality", index), item.m_quality);
        zdo.Set(Key("variant", index), item.m_variant);
        zdo.Set(Key("worldLevel", index), item.m_worldLevel);
        var data = item.m_customData ?? new Dictionary<string, string>();
        zdo.Set(Key("dataCount", index), data.Count);
        int k = 0;
        foreach (var kv in data)
        {
            zdo.Set(Key("dataKey" + k + "_", index), kv.Key);
            zdo.Set(Key("dataValue" + k + "_", index), kv.Value);
            k++;
        }
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo, int index)
    {
        item.m_stack = zdo.GetInt(Key("stack", index), item.m_stack);
        item.m_durability = zdo.GetFloat(Key("durability", index), item.m_durability);
        item.m_quality = zdo.GetInt(Key("quality", index), item.m_quality);
        item.m_variant = zdo.GetInt(Key("variant", index), item.m_variant);
        item.m_worldLevel = zdo.GetInt(Key("worldLevel", index), item.m_worldLevel);
        int n = zdo.GetInt(Key("dataCount", index), 0);
        if (n > 0) item.m_customData = new Dictionary<string, string>();
        for (int k = 0; k < n; k++)
            item.m_customData[zdo.GetString(Key("dataKey" + k + "_", index), "")] = zdo.GetString(Key("dataValue" + k + "_", index), "");
    }
}
