// Stand-in for the game's ZSyncTransform (game): moves a remote object toward its synced position, extrapolating a little.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    private static readonly int s_velHash = "vel".GetStableHashCode();

    private ZNetView m_nview;
    private uint m_posRevision = uint.MaxValue;
    private Vector3 m_targetPos;
    private float m_targetPosTimer;
    private float m_useGravityTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner()) return;
        SyncPosition(m_nview.GetZDO(), Time.fixedDeltaTime);
    }

    /// <summary>
    /// Only the position is synced here, extrapolated along the ZDO's velocity for at most 2 s; the
    /// game's class also syncs rotation.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SyncPosition(ZDO zdo, float dt)
    {
        if (zdo.DataRevision != m_posRevision)
        {
            m_posRevision = zdo.DataRevision;
            m_targetPosTimer = 0f;
        }
        m_targetPosTimer += dt;
        m_targetPosTimer = Mathf.Min(m_targetPosTimer, 2f);
        Vector3 velocity = zdo.GetVec3(s_velHash, Vector3.zero);
        m_targetPos = zdo.GetPosition() + velocity * m_targetPosTimer;
        m_useGravityTimer += dt;
        m_useGravityTimer = Mathf.Min(m_useGravityTimer, 2f);
        transform.position = Vector3.Lerp(transform.position, m_targetPos, Mathf.Clamp01(dt * 10f));
    }
}
