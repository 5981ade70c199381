// Stand-in for the game's Vegvisir (game): only needs to exist (components found by type).
using UnityEngine;

public class Vegvisir : MonoBehaviour
{
}
