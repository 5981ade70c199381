// Stand-in for the game's ArmorStand (game): a stand with equipment slots.
using System.Collections.Generic;
using UnityEngine;

public class ArmorStand : MonoBehaviour
{
    public class ArmorStandSlot
    {
        public VisSlot m_slot;
    }

    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
    public EffectList m_effects = new EffectList();

    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private bool CanAttach(ArmorStandSlot slot, ItemDrop.ItemData item) => slot != null && item != null && item.IsEquipable();

    private void UpdateSupports() { }
}
