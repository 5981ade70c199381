// Stand-in for the game's SE_Finder (game): the wishbone effect that pings the nearest buried treasure.
using System.Runtime.CompilerServices;

public class SE_Finder : SE_Stats
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt) { base.UpdateStatusEffect(dt); }
}
