// Stand-in for the game's SceneLoader (game): the start-up scene that may show the logos before loading.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SceneLoader : MonoBehaviour
{
    private bool _showLogos = true;

    private void Start() { StartLoading(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartLoading() { }
}
