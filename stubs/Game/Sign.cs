// Stand-in for the game's Sign (game): a sign whose text is kept in its ZDO and shown on its text widget.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Sign : MonoBehaviour, Interactable, Hoverable
{
    public TextMeshProUGUI m_textWidget;
    public string m_name = "Sign";
    public string m_defaultText = "Sign";
    public int m_characterLimit = 50;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        UpdateText();
        InvokeRepeating(nameof(UpdateText), 2f, 2f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, m_defaultText) : m_defaultText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid() || !PrivateArea.CheckAccess(transform.position)) return;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_text, text ?? "");
        UpdateText();
    }

    private void UpdateText()
    {
        string text = GetText();
        if (m_textWidget == null || m_textWidget.text == text) return;
        m_textWidget.text = text;
        OnCheckPermissionCompleted();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCheckPermissionCompleted() { }

    /// <summary>
    /// The game's Sign opens a text input for the player here. This stub only returns whether the
    /// spot may be edited and never asks for text.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold && PrivateArea.CheckAccess(transform.position);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string shown = m_textWidget != null ? m_textWidget.text ?? "" : GetText();
        string text = "\"" + StringExtensionMethods.RemoveRichTextTags(shown) + "\"";
        if (!PrivateArea.CheckAccess(transform.position, 0f, false)) return text;
        return text + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_write";
    }

    public string GetHoverName() => m_name;
}
