// Stand-in for the game's Chat (game): the chat window, a terminal with input focus.
using UnityEngine;

public class Chat : Terminal
{
    public static Chat instance;

    public RectTransform m_chatWindow;

    private bool m_focus;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() => m_focus;
}
