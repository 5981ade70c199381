// Stand-in for the game's LightLod (game): a light's distance culling settings (plain).
using UnityEngine;

public class LightLod : MonoBehaviour
{
    public bool m_lightLod = true;
    public float m_lightDistance = 40f;
    public bool m_shadowLod = true;
    public float m_shadowDistance = 20f;
}
