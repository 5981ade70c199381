// Stand-in for the game's StealthSystem (game): how lit a point is, for sneaking.
using System.Runtime.CompilerServices;
using UnityEngine;

public class StealthSystem : MonoBehaviour
{
    public static StealthSystem instance;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetLightLevel(Vector3 point) => 1f;
}
