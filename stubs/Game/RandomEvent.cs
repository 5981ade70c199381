// Stand-in for the game's RandomEvent (game): a raid with its centre and range.
using System;
using UnityEngine;

[Serializable]
public class RandomEvent
{
    public string m_name = "";
    public Vector3 m_pos = Vector3.zero;
    public float m_eventRange = 96f;
}
