// Stand-in for the game's Windmill (game): a wind-driven station; its power is the share it runs at.
using UnityEngine;

public class Windmill : MonoBehaviour
{
    public float GetPowerOutput() => 1f;
}
