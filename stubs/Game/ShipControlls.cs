// Stand-in for the game's ShipControlls (game): the helm a player sits at to steer a ship.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShipControlls : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public Ship m_ship;
    public string m_hoverText = "";
    public float m_hoverOffset;
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player) || m_ship == null) return false;
        if (Vector3.Distance(player.transform.position, transform.position) > m_maxUseRange) return false;
        // The game's helm asks the ship's owner by RPC before it grants control. This stub grants
        // control at once, even while another player is steering.
        if (player.GetDoodadController() == (IDoodadController)this) { player.StopDoodadControl(); return true; }
        player.StartDoodadControl(this);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_hoverText;

    public string GetHoverName() => m_hoverText;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
