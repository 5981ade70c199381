// Stand-in for the game's MineRock (game): a mineable rock (type only).
using UnityEngine;

public class MineRock : MonoBehaviour
{
}
