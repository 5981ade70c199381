// Stand-in for the game's StaticTarget (game): something creatures may attack; only the type is used.
using UnityEngine;

public class StaticTarget : MonoBehaviour { }
