// Stand-in for the game's CraftingStation (game): a crafting station and the in-range lookup for building.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";
    public bool m_upgrader;
    public float m_rangeBuild = 10f;
    public EffectList m_repairItemDoneEffects = new EffectList();

    private void Awake() { s_allStations.Add(this); }

    private void OnDestroy() { s_allStations.Remove(this); }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation s in s_allStations)
            if (s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild) return s;
        return null;
    }

    /// <summary>
    /// This stub checks only distance. The game also checks roof and fire needs and shows messages.
    /// </summary>
    public bool CheckUsable(Player player, bool showMessage) =>
        player != null && Vector3.Distance(player.transform.position, transform.position) < m_rangeBuild;
}
