// Stand-in for the game's EffectArea (game): an area with effects such as heat, fire or a player base.
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type { Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    public Type m_type;
}
