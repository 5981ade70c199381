// Stand-in for the game's StationExtension (game): an upgrade placed near a crafting station.
using UnityEngine;

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
}
