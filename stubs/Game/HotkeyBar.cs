// Stand-in for the game's HotkeyBar (game): the hotbar and its slot elements.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HotkeyBar : MonoBehaviour
{
    private class ElementData
    {
        public GameObject m_go;
    }

    private List<ElementData> m_elements = new List<ElementData>();

    private void Update()
    {
        if (Player.m_localPlayer != null) UpdateIcons(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateIcons(Player player)
    {
        // One slot element per hotbar key (the inventory's first row), made once.
        while (m_elements.Count < 8)
        {
            var go = new GameObject("ElementData", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            m_elements.Add(new ElementData { m_go = go });
        }
    }
}
