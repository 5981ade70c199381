// Stand-in for the game's ZSyncAnimation (game): syncs an animator's state through the ZDO each fixed step.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
    }
}
