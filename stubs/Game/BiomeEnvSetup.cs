// Stand-in for the game's BiomeEnvSetup (game): the environments a biome can have.
using System.Collections.Generic;

public class BiomeEnvSetup
{
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}
