// Stand-in for the game's TreeBase (game): a standing tree that takes hits.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TreeBase : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
    }
}
