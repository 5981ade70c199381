// Stand-in for the game's Achievements (game): the cheat checks that gate platform achievements.
using System.Runtime.CompilerServices;

public static class Achievements
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsCheatedAtAll() => Game.isModded || IsWorldCheated();

    public static bool IsWorldCheated() => false;
}
