// Stand-in for the game's WearNTearUpdater (game): runs every building piece's wear each frame and their cover pass once a second.
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTearUpdater : MonoBehaviour
{
    private static readonly int s_ashlandsWearTexture = Shader.PropertyToID("_AshlandsWearTexture");

    private float m_sleepUntil;
    private float m_sleepUntilNext;
    private Texture3D m_ashlandsWearTexture;

    private void Update()
    {
        UpdateWearNTear(Time.deltaTime, Time.time);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWearNTear(float deltaTime, float time)
    {
        foreach (WearNTear piece in WearNTear.GetAllInstances().ToArray())
            if (piece != null) piece.WearUpdate(time);
        if (m_sleepUntilNext.Equals(m_sleepUntil))
        {
            m_sleepUntilNext = time + 1f;
            Shader.SetGlobalTexture(s_ashlandsWearTexture, m_ashlandsWearTexture);
            foreach (WearNTear piece in WearNTear.GetAllInstances().ToArray())
                if (piece != null && piece.enabled) piece.UpdateCover(deltaTime);
            foreach (WearNTear piece in WearNTear.GetAllInstances().ToArray())
                if (piece != null) piece.UpdateAshlandsMaterialValues(time);
        }
        if (time >= m_sleepUntilNext) m_sleepUntil = m_sleepUntilNext;
    }
}
