// Stand-in for the game's PlayerController (game): the input component of the local player.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public static float m_takeInputDelay;

    public static void SetTakeInputDelay(float delayTime) { m_takeInputDelay = Mathf.Max(m_takeInputDelay, delayTime); }

    private void Update() { if (m_takeInputDelay > 0f) m_takeInputDelay = Mathf.Max(0f, m_takeInputDelay - Time.deltaTime); }
}
