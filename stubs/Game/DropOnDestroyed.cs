// Stand-in for the game's DropOnDestroyed (game): drops items when its object is destroyed.
using UnityEngine;

public class DropOnDestroyed : MonoBehaviour
{
}
