// Stand-in for the game's Door (game): a door piece.
using UnityEngine;

public class Door : MonoBehaviour
{
}
