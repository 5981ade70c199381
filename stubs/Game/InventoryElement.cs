// Stand-in for the game's InventoryElement (game): one cell of an inventory grid (plain UI holder).
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public Image m_equiped;
    public GuiBar m_durability;
}
