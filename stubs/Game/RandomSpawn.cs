// Stand-in for the game's RandomSpawn (game): an object that may or may not appear; only the type is used.
using UnityEngine;

public class RandomSpawn : MonoBehaviour { }
