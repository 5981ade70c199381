// Stand-in for the game's MessageHud (game): ShowMessage records the shown messages (Shown, stand-in only) so tests can read them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public GameObject m_unlockMsgPrefab;
    private List<GameObject> m_unlockMessages = new List<GameObject>();
    private int m_unlockMsgCount;

    // Stand-in only: every message shown, oldest first, as (type, localized text).
    public readonly List<(MessageType type, string text)> Shown = new List<(MessageType, string)>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update() => UpdateUnlockMsg(Time.deltaTime);

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text);
        if (amount > 1) shown += " x" + amount;
        Shown.Add((type, shown));
    }

    public void ClearUnlockQueue() => m_unlockMsgCount = 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateUnlockMsg(float dt) { }
}
