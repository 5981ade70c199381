// Stand-in for the game's Localize (game): a component that localizes its text (type only).
using UnityEngine;

public class Localize : MonoBehaviour
{
}
