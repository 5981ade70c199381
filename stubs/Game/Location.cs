// Stand-in for the game's Location (game): a placed world location (plain).
using UnityEngine;

public class Location : MonoBehaviour
{
    public static bool IsInsideNoBuildLocation(Vector3 point) => false;
}
