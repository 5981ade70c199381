// Stand-in for the game's SpawnArea (game): a creature spawner area; only the type is used.
using UnityEngine;

public class SpawnArea : MonoBehaviour { }
