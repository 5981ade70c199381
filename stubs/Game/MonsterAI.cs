// Stand-in for the game's MonsterAI (game): a creature's AI state (targets, follow target; plain).
using System.Runtime.CompilerServices;
using UnityEngine;

public class MonsterAI : BaseAI
{
    public float m_viewRange = 50f;
    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private GameObject m_follow;

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
    public bool IsAlerted() => false;
    public void LookTowards(Vector3 dir) { }
    public void StopMoving() { }
    public void ResetRandomMovement() { }

    private void SetTarget(Character attacker)
    {
        m_targetCreature = attacker;
        m_targetStatic = null;
    }

    /// <summary>
    /// Always true with nothing run; the game's version drives the creature's targeting and
    /// movement.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateAI(float dt) => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UpdateConsumeItem(Humanoid humanoid, float dt) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Sleep() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Wakeup() { }
}
