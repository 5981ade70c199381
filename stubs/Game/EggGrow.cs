// Stand-in for the game's EggGrow (game): an egg that hatches over time.
using UnityEngine;

public class EggGrow : MonoBehaviour
{
}
