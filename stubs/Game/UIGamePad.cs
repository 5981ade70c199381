// Stand-in for the game's UIGamePad (game): a gamepad hint attached to a UI element.
using UnityEngine;

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}
