// Stand-in for the game's TreeLog (game): a felled log that takes hits.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TreeLog : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
    }
}
