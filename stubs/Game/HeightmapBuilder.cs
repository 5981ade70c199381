// Stand-in for the game's HeightmapBuilder (game): builds terrain heights; the stand-in builds them at once.
using UnityEngine;

public class HeightmapBuilder
{
    public static HeightmapBuilder instance = new HeightmapBuilder();

    public bool IsTerrainReady(Vector3 center, int width, float scale, bool isDistantLod, WorldGenerator worldGen) => true;
}
