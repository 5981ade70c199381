// Stand-in for the game's Ladder (game): a climbable spot leading to a target (plain).
using UnityEngine;

public class Ladder : MonoBehaviour
{
    public string m_name = "";
    public Transform m_targetPos;
    public float m_useDistance = 2f;
}
