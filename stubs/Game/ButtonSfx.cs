// Stand-in for the game's ButtonSfx (game): the sound a UI button plays when selected.
using UnityEngine;

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_selectSfxPrefab;
}
