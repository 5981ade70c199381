// Stand-in for the game's ShieldGenerator (game): a shield dome whose fuel is kept in its ZDO.
using System.Collections.Generic;
using UnityEngine;

public class ShieldGenerator : MonoBehaviour
{
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_maxFuel = 10;

    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;
}
