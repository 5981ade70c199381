// Stand-in for the game's Vagon (game): only needs to exist (components found by type).
using UnityEngine;

public class Vagon : MonoBehaviour
{
}
