// Stand-in for the game's BaseAI (game): a creature's AI, alert state, movement and the enemy rule.
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private Character m_character;
    private bool m_alerted;

    protected virtual void Awake() { m_character = GetComponent<Character>(); }

    /// <summary>
    /// Only factions and taming count here; the game's rule also treats creatures of one group as
    /// friends.
    /// </summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool aPlayers = a.GetFaction() == Character.Faction.Players || a.GetFaction() == Character.Faction.PlayerSpawned || a.IsTamed();
        bool bPlayers = b.GetFaction() == Character.Faction.Players || b.GetFaction() == Character.Faction.PlayerSpawned || b.IsTamed();
        if (aPlayers && bPlayers) return false;
        if (a.GetFaction() == b.GetFaction()) return false;
        return aPlayers || bPlayers;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SetAlerted(bool alert)
    {
        if (m_alerted == alert) return;
        m_alerted = alert;
        if (alert) DoIdleSound();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoIdleSound() { }

    /// <summary>
    /// The game follows a computed path; this stub heads straight at the point and ignores dt.
    /// </summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (m_character == null) return false;
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.magnitude <= dist)
        {
            m_character.SetMoveDir(Vector3.zero);
            return true;
        }
        m_character.SetRun(run);
        m_character.SetMoveDir(to.normalized);
        return false;
    }
}
