// Stand-in for the game's Cover (game): the roof check over a point.
using UnityEngine;

public static class Cover
{
    public static bool IsUnderRoof(Vector3 startPos) => Physics.Raycast(startPos + Vector3.up * 0.1f, Vector3.up, 30f);
}
