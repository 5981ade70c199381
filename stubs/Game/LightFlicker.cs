// Stand-in for the game's LightFlicker (game): a flickering light's settings (plain).
using UnityEngine;

public class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity = 0.1f;
    public float m_flickerSpeed = 10f;
    public float m_movement = 0.1f;
    public float m_ttl;
    public float m_fadeInDuration = 0.2f;
}
