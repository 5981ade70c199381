// Stand-in for the game's LevelEffects (game): a creature's star-level visuals (plain).
using UnityEngine;

public class LevelEffects : MonoBehaviour
{
    private Character m_character;

    private void Awake() => m_character = GetComponentInParent<Character>();
}
