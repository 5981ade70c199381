// Stand-in for the game's ZCursor (game): the mouse cursor's lock state and visibility.
using UnityEngine;

public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static void Show() => Cursor.visible = true;
}
