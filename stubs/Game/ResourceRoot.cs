// Stand-in for the game's ResourceRoot (game): a sap root whose level regrows over time.
using UnityEngine;

public class ResourceRoot : MonoBehaviour
{
    public float m_maxLevel = 100f;
    public float m_regenPerSec = 1f;
    public MeshRenderer[] m_meshes = new MeshRenderer[0];
}
