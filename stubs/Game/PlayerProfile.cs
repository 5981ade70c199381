// Stand-in for the game's PlayerProfile (game): the character's id, custom spawn point and cheat flag.
using UnityEngine;

/// <summary>
/// Nothing here is read from or written to a save file, unlike the game's profile.
/// </summary>
public class PlayerProfile
{
    public static bool s_bypassCheatChecks;

    public bool m_usedCheats;

    private long m_playerID;
    private bool m_haveCustomSpawnPoint;
    private Vector3 m_customSpawnPoint;

    public PlayerProfile(long playerID = 0L)
    {
        m_playerID = playerID != 0L ? playerID : System.Math.Abs(System.DateTime.UtcNow.Ticks ^ System.Environment.TickCount);
    }

    public long GetPlayerID() => m_playerID;
    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;
    public void SetCustomSpawnPoint(Vector3 point) { m_customSpawnPoint = point; m_haveCustomSpawnPoint = true; }
    public void ClearCustomSpawnPoint() { m_haveCustomSpawnPoint = false; }
}
