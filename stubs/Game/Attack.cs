// Stand-in for the game's Attack (game): an item's attack data and the start and hit steps the plug-in patches.
using System.Runtime.CompilerServices;

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public float m_attackRange = 1.5f;
    public float m_lastChainDamageMultiplier = 2f;
    public DestructibleType m_resetChainIfHit = DestructibleType.Default | DestructibleType.Tree;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private int m_currentAttackCainLevel;

    /// <summary>
    /// The game's Start also checks stamina and starts the animation; this stub only stores both
    /// and steps the chain.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (character == null || weapon == null) return false;
        m_character = character;
        m_weapon = weapon;
        OnAttackTrigger();
        if (m_attackChainLevels > 1) m_currentAttackCainLevel = (m_currentAttackCainLevel + 1) % m_attackChainLevels;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAttackTrigger() { }
}
