// Stand-in for the game's SimulationDistance (game): how many zones around a player are simulated.
public struct SimulationDistance
{
    public int NearSimulationDistance;
    public int FarSimulationDistance;
    public int TotalSimulationDistance;
    public bool IsClassic;

    public SimulationDistance(int near, int far, bool isClassic)
    {
        NearSimulationDistance = near;
        FarSimulationDistance = far;
        TotalSimulationDistance = near + far;
        IsClassic = isClassic;
    }
}
