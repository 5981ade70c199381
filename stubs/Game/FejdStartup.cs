// Stand-in for the game's FejdStartup (game): the main menu, with the startup and new-world steps the plug-in hooks.
using System.Runtime.CompilerServices;
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public Animator m_menuAnimator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { if (m_menuAnimator != null) m_menuAnimator.SetBool("FirstStartup", true); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewWorldDone() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewWorldBack() { }
}
