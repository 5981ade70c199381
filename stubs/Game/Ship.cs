// Stand-in for the game's Ship (game): a boat with its speed setting, passengers, sail and steering tuning.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Ship : MonoBehaviour
{
    /// <summary>
    /// The game's Ship lists Stop before Back. Here Back comes first, so the ++ and -- in the RPCs
    /// and the Speed.Half comparison step through Back, Stop, Slow, Half, Full in that order.
    /// </summary>
    public enum Speed { Back, Stop, Slow, Half, Full }

    internal static readonly List<Ship> s_ships = new List<Ship>();

    public GameObject m_sailObject;
    public GameObject m_mastObject;
    public GameObject m_rudderObject;
    public ShipControlls m_shipControlls;
    public Transform m_controlGuiPos;
    public BoxCollider m_floatCollider;
    public float m_waterLevelOffset;
    public float m_forceDistance = 1f;
    public float m_force = 0.5f;
    public float m_damping = 0.05f;
    public float m_dampingSideway = 0.05f;
    public float m_dampingForward = 0.01f;
    public float m_angularDamping = 0.01f;
    public float m_disableLevel = -0.5f;
    public float m_sailForceOffset;
    public float m_sailForceFactor = 0.1f;
    public float m_rudderSpeed = 0.5f;
    public float m_stearForceOffset = -10f;
    public float m_stearForce = 0.5f;
    public float m_stearVelForceFactor = 0.1f;
    public float m_backwardForce = 50f;
    public float m_rudderRotationMax = 30f;
    public bool m_hasSail = true;
    public Transform m_sailBottomTransform;
    public Transform m_sailFurledPosition;
    public Transform m_sailMidfurledPosition;
    public Transform m_sailUnfurledPosition;
    public bool m_ashlandsReady;
    public EffectList m_ashdamageEffects = new EffectList();
    public EffectList m_changeSailPosEffect = new EffectList();

    private Component m_sailCloth;
    private Speed m_speed = Speed.Stop;
    private float m_rudderValue;
    internal List<Player> m_players = new List<Player>();
    private ZNetView m_nview;
    private Rigidbody m_body;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_ships.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register("Forward", RPC_Forward);
            m_nview.Register("Backward", RPC_Backward);
        }
    }

    private void OnDestroy() { s_ships.Remove(this); }

    private void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }

    public static Ship GetLocalShip()
    {
        Player p = Player.m_localPlayer;
        return p == null ? null : p.GetControlledShip() ?? p.GetStandingOnShip();
    }

    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    // The owner drives the hull: rowing speeds push with m_backwardForce, sailing speeds with the sail factor
    // and the wind, and the forward damping slows it down.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        // Unlike the game's Ship, which also floats the hull against the water level through
        // m_floatCollider and turns it with the rudder, this stub only adds thrust and forward
        // damping. The buoyancy, rudder and other damping fields are never read.
        if (!IsOwner() || m_body == null) return;
        float force;
        switch (m_speed)
        {
            case Speed.Back: force = -m_backwardForce; break;
            case Speed.Slow: force = m_backwardForce; break;
            case Speed.Half: force = m_sailForceFactor * 0.5f * 1000f; break;
            case Speed.Full: force = m_sailForceFactor * 1000f; break;
            default: force = 0f; break;
        }
        // The sail pulls fully with the wind behind, half across it and not at all against it.
        if (m_speed >= Speed.Half && EnvMan.instance != null)
            force *= Mathf.Clamp01(Vector3.Dot(EnvMan.instance.GetWindDir(), transform.forward) * 0.5f + 0.5f);
        Vector3 vel = m_body.linearVelocity + transform.forward * (force / Mathf.Max(1f, m_body.mass)) * fixedDeltaTime;
        m_body.linearVelocity = vel * Mathf.Clamp01(1f - m_dampingForward * fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider collider)
    {
        Player p = collider != null ? collider.GetComponent<Player>() : null;
        if (p != null && !m_players.Contains(p)) m_players.Add(p);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerExit(Collider collider)
    {
        Player p = collider != null ? collider.GetComponent<Player>() : null;
        if (p != null) m_players.Remove(p);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Forward(long sender)
    {
        if (!IsOwner()) return;
        if (m_speed < Speed.Full) m_speed++;
        if (m_speed == Speed.Half && !m_hasSail) m_speed = Speed.Slow;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Backward(long sender)
    {
        if (!IsOwner()) return;
        if (m_speed > Speed.Back) m_speed--;
    }

    // Ash water burns a hull that is not made ready for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TakeAshlandsDamage()
    {
        if (m_ashlandsReady) return;
        m_ashdamageEffects?.Create(transform.position, transform.rotation);
    }

    public Speed GetSpeedSetting() => m_speed;
    public float GetRudderValue() => m_rudderValue;
    // The wind's bearing in the ship's own frame, in degrees: 0 blows from astern, 180 from dead ahead.
    public float GetWindAngle()
    {
        if (EnvMan.instance == null) return 0f;
        Vector3 wind = Quaternion.Inverse(transform.rotation) * EnvMan.instance.GetWindDir();
        return Mathf.Atan2(wind.x, wind.z) * Mathf.Rad2Deg;
    }
    public bool HasPlayerOnboard() => m_players.Count > 0;
    public bool CanBeRemoved() => m_players.Count == 0;

    private bool HaveControllingPlayer()
    {
        foreach (Player p in m_players)
            if (p != null && p.GetControlledShip() == this) return true;
        return false;
    }
}
