// Stand-in for the game's LineAttach (game): a line renderer attached between objects (type only).
using UnityEngine;

public class LineAttach : MonoBehaviour
{
}
