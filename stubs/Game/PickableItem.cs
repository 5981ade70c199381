// Stand-in for the game's PickableItem (game): a random item lying in the world; only the type is used.
using UnityEngine;

public class PickableItem : MonoBehaviour { }
