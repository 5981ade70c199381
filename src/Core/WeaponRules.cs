using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;


namespace Ixrilio.Core
{
    /// <summary>Which items a weapon-enchanting feature will touch. Magic, staffs
    /// and pickaxes are excluded.</summary>
    public static class WeaponRules
    {
        // Staffs and wands are recognized by name.
        public static bool IsMagicName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.ToLowerInvariant();
            // This is a substring match, so any name containing "staff" or "wand", localization
            // tokens included, is excluded.
            return n.Contains("staff") || n.Contains("wand") || n.Contains("$item_staff") || n.Contains("$item_wand");
        }

        public static bool TypeOk(ItemDrop.ItemData.ItemType t, bool allowShield)
        {
            switch (t)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
                case ItemDrop.ItemData.ItemType.Shield:
                    return allowShield;
                default:
                    // anything else is excluded outright, which keeps the ammunition,
                    // torch and misc slots out.
                    return false;
            }
        }

        /// <summary>
        /// For non-bow, non-shield items: physical 0 with element 0 passes, physical 0 with element
        /// 20 fails, and physical 10 with element 20 passes.
        /// </summary>
        public static bool Eligible(ItemDrop.ItemData.ItemType type, Skills.SkillType skill,
                                    string name, float phys, float elem, bool allowShield)
        {
            if (!TypeOk(type, allowShield)) return false;
            // These skills are excluded even when the item type is accepted.
            if (skill == Skills.SkillType.Pickaxes || skill == Skills.SkillType.ElementalMagic
                || skill == Skills.SkillType.BloodMagic) return false;
            if (IsMagicName(name)) return false;
            // Bows and shields qualify without a damage check.
            if (type == ItemDrop.ItemData.ItemType.Bow || type == ItemDrop.ItemData.ItemType.Shield) return true;
            // NaN compares false everywhere, so it is refused outright.
            if (float.IsNaN(phys) || float.IsNaN(elem)) return false;
            // An element only rules an item out when it is above zero and there is no
            // physical damage.
            return phys > 0f || elem <= 0f;
        }

        static bool Of(ItemDrop.ItemData it, bool shield)
        {
            var sh = it?.m_shared;
            if (sh == null) return false;
            var d = sh.m_damages;
            // Physical sums blunt, slash and pierce, and elemental sums five kinds. Damage of any
            // other kind counts in neither sum.
            return Eligible(sh.m_itemType, sh.m_skillType, sh.m_name,
                            d.m_blunt + d.m_slash + d.m_pierce,
                            d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit, shield);
        }

        /// <summary>
        /// Shields are excluded here.
        /// </summary>
        public static bool CanImbue(ItemDrop.ItemData it) { return Of(it, false); }
        /// <summary>Same rule, with shields allowed.</summary>
        public static bool CanDye(ItemDrop.ItemData it) { return Of(it, true); }
    }
}
