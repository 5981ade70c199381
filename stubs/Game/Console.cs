// Stand-in for the game's Console (game): the developer console, a terminal that can be shown.
using UnityEngine;

public class Console : Terminal
{
    public static Console instance;

    private static bool s_visible;

    public static bool IsVisible() => s_visible;

    public void Print(string text) { AddString(text); }
}
