// Stand-in for the game's BossStone (game): a boss altar that sets a world key.
using UnityEngine;

public class BossStone : MonoBehaviour
{
    public string m_setsWorldKey = "";
}
