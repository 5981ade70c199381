// Stand-in for the game's FootStep (game): footstep effects of a character.
using System.Runtime.CompilerServices;
using UnityEngine;

public class FootStep : MonoBehaviour
{
    private Character m_character;

    private void Awake() { m_character = GetComponent<Character>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEffectCreator(GameObject go) { }
}
