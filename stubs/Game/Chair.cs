// Stand-in for the game's Chair (game): a seat a player attaches to.
using UnityEngine;

public class Chair : MonoBehaviour, Interactable
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public bool m_inShip;

    // A player within reach sits down at the attach point.
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player) || player.IsAttached() || m_attachPoint == null) return false;
        if (Vector3.Distance(player.transform.position, transform.position) > m_useDistance) return false;
        player.AttachStart(m_attachPoint, null, false, false, m_inShip, "attach_chair", m_detachOffset);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
