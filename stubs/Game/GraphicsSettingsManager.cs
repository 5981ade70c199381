// Stand-in for the game's GraphicsSettingsManager (game): the applied graphics settings and their change event.
using System;
using System.Runtime.CompilerServices;

public class GraphicsSettingsManager
{
    public class GraphicsSettings
    {
        public int m_simulationDistance = 4;
        public bool m_sunShafts = true;
    }

    public static GraphicsSettingsManager Instance;
    public static event Action GraphicsSettingsChanged;

    public GraphicsSettings ActiveSettings = new GraphicsSettings();

    public SimulationDistance GetSimulationDistance() =>
        new SimulationDistance(ActiveSettings.m_simulationDistance, ActiveSettings.m_simulationDistance, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        Instance = this;
        ApplyQualitySettings();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyQualitySettings() { GraphicsSettingsChanged?.Invoke(); }
}
