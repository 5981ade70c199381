// Stand-in for the game's Fish (game): a swimming fish, listed while it lives.
using System.Collections.Generic;
using UnityEngine;

public class Fish : MonoBehaviour
{
    public static readonly List<Fish> Instances = new List<Fish>();

    private void Awake() { Instances.Add(this); }

    private void OnDestroy() { Instances.Remove(this); }
}
