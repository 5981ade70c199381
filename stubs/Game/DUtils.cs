// Stand-in for the game's DUtils (game): small maths helpers of the world generator.
using UnityEngine;

public static class DUtils
{
    public static float Length(float x, float y) => Mathf.Sqrt(x * x + y * y);

    public static float PerlinNoise(float x, float y) => Mathf.PerlinNoise(x, y);
}
