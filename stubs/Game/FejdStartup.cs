// Stand-in for the game's FejdStartup (game): the main menu, with the startup and new-world steps the plug-in hooks.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public Animator m_menuAnimator;
    public TMP_InputField m_newWorldName;
    public TMP_InputField m_newWorldSeed;

    // The new-world panel's name and seed fields, which the menu scene holds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        var panel = new GameObject("NewWorld", typeof(RectTransform));
        panel.transform.SetParent(transform, false);
        m_newWorldName = new GameObject("Name", typeof(RectTransform)).AddComponent<TMP_InputField>();
        m_newWorldName.transform.SetParent(panel.transform, false);
        m_newWorldSeed = new GameObject("Seed", typeof(RectTransform)).AddComponent<TMP_InputField>();
        m_newWorldSeed.transform.SetParent(panel.transform, false);
        m_newWorldSeed.text = World.GenerateSeed();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { if (m_menuAnimator != null) m_menuAnimator.SetBool("FirstStartup", true); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewWorldDone() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewWorldBack() { }
}
