// Stand-in for the game's Trader (game): a merchant the player talks to.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Trader : MonoBehaviour
{
    public string m_name = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold;
}
