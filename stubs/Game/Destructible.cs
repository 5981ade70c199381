// Stand-in for the game's Destructible (game): a breakable object that takes hits through its network view.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 1f;

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit) { RPC_Damage(0L, hit); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || m_health <= 0f) return;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Destroy(gameObject);
    }
}
