// Stand-in for the game's VisEquipment (game): a character's shown equipment: its hand item and worn armour instances.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public Transform m_helmet;

    private GameObject m_leftItemInstance;
    private GameObject m_rightItemInstance;
    private int m_currentLeftItemHash;
    private int m_currentRightItemHash;
    private GameObject m_helmetItemInstance;
    private List<GameObject> m_chestItemInstances;
    private List<GameObject> m_legItemInstances;
    private List<GameObject> m_shoulderItemInstances;
    private readonly int[] m_armourHashes = new int[4];

    private static readonly ItemDrop.ItemData.ItemType[] s_armour =
        { ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shoulder };

    // The hand items the character holds now, shown as instances of their prefabs.
    internal void SetHandItems(int right, int left)
    {
        SetRightHandEquipped(right);
        SetLeftHandEquipped(left, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetRightHandEquipped(int hash)
    {
        if (m_currentRightItemHash == hash) return false;
        m_currentRightItemHash = hash;
        m_rightItemInstance = AttachItem(hash, m_rightItemInstance);
        return true;
    }

    /// <summary>
    /// The variant argument is ignored in this stub. The game's equipment uses it to pick the style
    /// of the left-hand item.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetLeftHandEquipped(int hash, int variant)
    {
        if (m_currentLeftItemHash == hash) return false;
        m_currentLeftItemHash = hash;
        m_leftItemInstance = AttachItem(hash, m_leftItemInstance);
        return true;
    }

    // The worn helmet, chest, legs and shoulder item as the character's equipment changes.
    private void Update()
    {
        Humanoid h = GetComponent<Humanoid>();
        if (h == null || h.GetInventory() == null) return;
        int[] hashes = new int[4];
        foreach (ItemDrop.ItemData item in h.GetInventory().GetEquippedItems())
        {
            int slot = System.Array.IndexOf(s_armour, item.m_shared.m_itemType);
            if (slot >= 0 && item.m_dropPrefab != null) hashes[slot] = item.m_dropPrefab.name.GetStableHashCode();
        }
        for (int slot = 0; slot < 4; slot++)
        {
            if (m_armourHashes[slot] == hashes[slot]) continue;
            m_armourHashes[slot] = hashes[slot];
            if (slot == 0) m_helmetItemInstance = AttachArmour(hashes[0], m_helmetItemInstance);
            if (slot == 1) m_chestItemInstances = AttachArmour(hashes[1], m_chestItemInstances);
            if (slot == 2) m_legItemInstances = AttachArmour(hashes[2], m_legItemInstances);
            if (slot == 3) m_shoulderItemInstances = AttachArmour(hashes[3], m_shoulderItemInstances);
        }
    }

    // An armour instance holds copies of its prefab's parts, with their renderers and materials.
    private GameObject AttachArmour(int hash, GameObject old)
    {
        GameObject go = AttachItem(hash, old);
        if (go != null) foreach (Transform part in ObjectDB.instance.GetItemPrefab(hash).transform) Instantiate(part.gameObject, go.transform, false);
        return go;
    }

    private List<GameObject> AttachArmour(int hash, List<GameObject> old)
    {
        GameObject go = AttachArmour(hash, old != null && old.Count > 0 ? old[0] : null);
        return go != null ? new List<GameObject> { go } : null;
    }

    /// <summary>
    /// The stub adds only an empty object named after the prefab under this transform, with none of
    /// the item's model. The game's equipment instantiates the item's attach part on the
    /// character's bone.
    /// </summary>
    private GameObject AttachItem(int hash, GameObject old)
    {
        if (old != null) Destroy(old);
        GameObject prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        if (prefab == null) return null;
        GameObject go = new GameObject(prefab.name);
        go.transform.SetParent(transform, false);
        return go;
    }
}
