// Stand-in for the game's RandEventSystem (game): the running raid, a forced one and the one shown to the local player.
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    private RandomEvent m_randomEvent;
    private RandomEvent m_forcedEvent;
    private RandomEvent m_activeEvent;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public RandomEvent GetActiveEvent() => m_activeEvent;
    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;

    // Stand-in only: starts (or with null ends) the world's raid; the player sees it as the active one.
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (ev != null) ev.m_pos = pos;
        m_randomEvent = ev;
        m_activeEvent = ev ?? m_forcedEvent;
    }
}
