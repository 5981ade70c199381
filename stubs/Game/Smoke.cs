// Stand-in for the game's Smoke (game): a drifting smoke puff, listed while it exists.
using System.Collections.Generic;
using UnityEngine;

public class Smoke : MonoBehaviour
{
    public static readonly List<MonoBehaviour> Instances = new List<MonoBehaviour>();

    public Vector3 m_vel = Vector3.up;

    private void Awake() { Instances.Add(this); }
    private void OnDestroy() { Instances.Remove(this); }
    private void Update() { transform.position += m_vel * Time.deltaTime; }
}
