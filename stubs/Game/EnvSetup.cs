// Stand-in for the game's EnvSetup (game): one weather environment's colours, fog and particle systems.
using UnityEngine;

public class EnvSetup
{
    public string m_name = "";
    public GameObject[] m_psystems = new GameObject[0];
    public Color m_ambColorDay = Color.white;
    public Color m_ambColorNight = Color.black;
    public Color m_fogColorDay = Color.white;
    public Color m_fogColorEvening = Color.white;
    public Color m_fogColorMorning = Color.white;
    public Color m_fogColorNight = Color.black;
    public float m_fogDensityDay = 0.001f;
    public float m_fogDensityEvening = 0.001f;
    public float m_fogDensityMorning = 0.001f;
    public float m_fogDensityNight = 0.001f;
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight;
    public Color m_sunColorDay = Color.white;
    public Color m_sunColorEvening = Color.white;
    public Color m_sunColorMorning = Color.white;
    public Color m_sunColorNight = Color.black;
}
