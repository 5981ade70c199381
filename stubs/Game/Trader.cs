// Stand-in for the game's Trader (game): a merchant the player talks to, which opens the store.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Trader : MonoBehaviour
{
    public string m_name = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    // Talking to the trader opens the store.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (StoreGui.instance != null) StoreGui.instance.Show(this);
        return true;
    }
}
