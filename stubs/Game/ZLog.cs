// Stand-in for the game's ZLog (game): the game's log, written through the engine's Debug.Log.
using UnityEngine;

public static class ZLog
{
    public static void Log(object o) => Debug.Log(o);
}
