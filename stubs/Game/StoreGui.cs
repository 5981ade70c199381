// Stand-in for the game's StoreGui (game): the trader's shop window and its item list.
using System.Runtime.CompilerServices;
using UnityEngine;

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public GameObject m_rootPanel;
    public RectTransform m_listRoot;

    private Trader m_trader;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_rootPanel != null && instance.m_rootPanel.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Trader trader)
    {
        m_trader = trader;
        if (m_rootPanel != null) m_rootPanel.SetActive(true);
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        if (m_rootPanel != null) m_rootPanel.SetActive(false);
    }

    /// <summary>
    /// FillList is empty in this stub, so Show opens the panel with no rows, unlike the game, which
    /// lists the trader's goods.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FillList() { }
}
