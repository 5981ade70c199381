// Stand-in for the game's UITooltip (game): a hover tooltip's topic and text; one tooltip shows at a time.
using System.Runtime.CompilerServices;
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    private static GameObject m_tooltip;

    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";

    private RectTransform m_anchor;

    public void Set(string topic, string text, RectTransform anchor = null)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoverStart(GameObject go)
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        if (m_tooltipPrefab != null) m_tooltip = Instantiate(m_tooltipPrefab, transform);
    }
}
