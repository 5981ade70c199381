// Stand-in for the game's BuildUi (game): the build menu window.
using System.Runtime.CompilerServices;
using UnityEngine;

public class BuildUi : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenBuildMenu() { gameObject.SetActive(true); }

    public void Close() { gameObject.SetActive(false); }
}
