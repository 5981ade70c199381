// Stand-in for the game's BiomeSector (game): the biome at a world position.
public struct BiomeSector
{
    public Heightmap.Biome Biome;
}
