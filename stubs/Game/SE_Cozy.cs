// Stand-in for the game's SE_Cozy (game): resting near a fire; after m_delay seconds the rested effect starts.
using System.Runtime.CompilerServices;

public class SE_Cozy : SE_Stats
{
    public float m_delay = 10f;
    public string m_statusEffect = "Rested";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Setup(Character character) { base.Setup(character); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        SEMan seman = m_character != null ? m_character.GetSEMan() : null;
        if (m_time > m_delay && seman != null) seman.AddStatusEffect(m_statusEffect.GetStableHashCode(), true);
    }
}
