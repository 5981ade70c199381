// Stand-in for the game's Demister (game): a mist-clearing force field.
using UnityEngine;

public class Demister : MonoBehaviour
{
    public float m_disableForcefieldDelay;
}
