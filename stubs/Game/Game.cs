// Stand-in for the game's Game (game): the world session singleton with its world settings, profile and resource-unload checks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static bool isModded;
    public static int m_worldLevel;
    public static float m_enemyDamageRate = 1f;
    public static float m_playerDamageRate = 1f;
    public static float m_staminaRegenRate = 1f;
    public static float m_enemySpeedSize = 1f;
    private static bool s_paused;

    public float m_worldLevelEnemyMoveSpeedMultiplier = 0.1f;
    public float m_worldLevelPieceHPMultiplier = 1f;
    public List<int> PortalPrefabHash = new List<int>();

    private PlayerProfile m_playerProfile;
    private DateTime m_lastCollectResources = DateTime.Now;
    private bool m_inIntro;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    private void Update()
    {
        CollectResourcesCheck();
        CollectResourcesCheckPeriodic();
    }

    public static bool IsPaused() => s_paused;

    public PlayerProfile GetPlayerProfile() => m_playerProfile ?? (m_playerProfile = new PlayerProfile());
    // The character and its profile live in memory here; there is no profile file to write.
    public void SavePlayerProfile(bool setLogoutPoint) { }
    public bool InIntro(bool includeFirstSpawn) => m_inIntro;
    public void SkipIntro() { m_inIntro = false; }
    public void ConnectPortals() { }

    /// <summary>
    /// The game unloads unused assets and collects garbage here; this stub only restarts the timer
    /// that both checks read.
    /// </summary>
    public void CollectResources(bool displayMessage = false)
    {
        m_lastCollectResources = DateTime.Now;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CollectResourcesCheck()
    {
        if (DateTime.Now - TimeSpan.FromSeconds(1200) > m_lastCollectResources) CollectResources();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CollectResourcesCheckPeriodic()
    {
        if (DateTime.Now - TimeSpan.FromSeconds(3599) > m_lastCollectResources) CollectResources();
    }

    /// <summary>
    /// Does nothing here; the game saves and leaves the world.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout() { }
}
