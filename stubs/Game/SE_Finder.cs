// Stand-in for the game's SE_Finder (game): the wishbone effect that pings the nearest buried treasure.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SE_Finder : SE_Stats
{
    public EffectList m_pingEffect = new EffectList();
    public float m_pingInterval = 2f;

    private float m_pingTimer;

    // The ping (sound and pulse) goes off from the wearer once per interval.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_pingTimer -= dt;
        if (m_pingTimer > 0f || m_character == null) return;
        m_pingTimer = m_pingInterval;
        m_pingEffect.Create(m_character.transform.position, Quaternion.identity);
    }
}
