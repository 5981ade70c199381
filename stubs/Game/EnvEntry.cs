// Stand-in for the game's EnvEntry (game): a biome's entry naming one environment.
public class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
}
