// Stand-in for the game's Bed (game): a bed the player can interact with.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Bed : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt) => !repeat && human != null;
}
