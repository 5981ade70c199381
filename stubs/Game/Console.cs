// Stand-in for the game's Console (game): the developer console, a terminal that can be shown.
using UnityEngine;

public class Console : Terminal
{
    public static Console instance;

    private bool m_visible;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Print(string text) { AddString(text); }
}
