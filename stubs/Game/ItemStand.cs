// Stand-in for the game's ItemStand (game): a stand that holds one item (plain).
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemStand : MonoBehaviour, Interactable
{
    public bool m_autoAttach;
    public bool m_canBeRemoved = true;
    public StatusEffect m_guardianPower;
    public ZNetView m_netViewOverride;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = m_netViewOverride != null ? m_netViewOverride : GetComponentInParent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_canBeRemoved) return false;
        DropItem();
        return true;
    }

    /// <summary>
    /// Never attaches anything in this stub, unlike the game, where a fitting item is placed on the
    /// stand.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DropItem() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroyed() => DropItem();

    private void UpdateVisual() { }
}
