// Stand-in for the game's VisEquipment (game): a character's shown equipment and its hand item instances.
using System.Runtime.CompilerServices;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public Transform m_helmet;

    private GameObject m_leftItemInstance;
    private GameObject m_rightItemInstance;
    private int m_currentLeftItemHash;
    private int m_currentRightItemHash;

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

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetLeftHandEquipped(int hash, int variant)
    {
        if (m_currentLeftItemHash == hash) return false;
        m_currentLeftItemHash = hash;
        m_leftItemInstance = AttachItem(hash, m_leftItemInstance);
        return true;
    }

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
