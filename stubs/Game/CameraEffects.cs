// Stand-in for the game's CameraEffects (game): the camera's post effects, applied from the graphics settings.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CameraEffects : MonoBehaviour
{
    public static CameraEffects instance;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplySettings() { }
}
