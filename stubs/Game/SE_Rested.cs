// Stand-in for the game's SE_Rested (game): the rested buff whose duration is set when it starts or is refreshed.
using System.Runtime.CompilerServices;

public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Setup(Character character)
    {
        base.Setup(character);
        UpdateTTL();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTTL()
    {
        if (m_ttl - m_time < m_baseTTL) { m_ttl = m_baseTTL; m_time = 0f; }
    }
}
