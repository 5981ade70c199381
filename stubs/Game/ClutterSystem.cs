// Stand-in for the game's ClutterSystem (game): the grass and clutter singleton.
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void ResetGrass(Vector3 center, float radius) { }
}
