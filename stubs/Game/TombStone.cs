// Stand-in for the game's TombStone (game): only needs to exist (components found by type).
using UnityEngine;

public class TombStone : MonoBehaviour
{
}
