// Stand-in for the game's Chat (game): the chat window, a terminal with input focus.
using UnityEngine;

public class Chat : Terminal
{
    public static Chat instance;

    public RectTransform m_chatWindow;

    private bool m_focus;

    public bool HasFocus() => m_focus;
}
