// Stand-in for the game's GuiBar (game): a UI fill bar with a colour to reset to.
using UnityEngine;
using UnityEngine.UI;

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;

    private Color m_originalColor = Color.white;

    public void ResetColor()
    {
        Image image = m_bar != null ? m_bar.GetComponent<Image>() : null;
        if (image != null) image.color = m_originalColor;
    }
}
