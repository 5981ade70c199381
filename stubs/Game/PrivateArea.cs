// Stand-in for the game's PrivateArea (game): a ward; its on/off flag and permitted players are kept in its ZDO.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PrivateArea : MonoBehaviour, Interactable, Hoverable
{
    private static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "Guard stone";
    public float m_radius = 32f;
    public CircleProjector m_areaMarker;

    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
        if (m_areaMarker != null) m_areaMarker.m_radius = m_radius;
    }

    private void OnDestroy() { m_allAreas.Remove(this); }

    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    private bool IsEnabled() { ZDO z = Zdo; return z != null && z.GetBool("enabled", false); }

    private void SetEnabled(bool enabled) { Zdo?.Set("enabled", enabled); }

    private bool IsInside(Vector3 point, float radius)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        return d.magnitude < m_radius + radius;
    }

    private bool IsPermitted(long playerID)
    {
        ZDO z = Zdo;
        if (z == null) return false;
        for (int i = 0, n = z.GetInt(ZDOVars.s_permitted); i < n; i++)
            if (z.GetLong("pu_id" + i, 0L) == playerID) return true;
        return false;
    }

    private void AddPermitted(long playerID, string playerName)
    {
        ZDO z = Zdo;
        if (z == null || IsPermitted(playerID)) return;
        int n = z.GetInt(ZDOVars.s_permitted);
        z.Set("pu_id" + n, playerID);
        z.Set("pu_name" + n, playerName ?? "");
        z.Set(ZDOVars.s_permitted, n + 1);
    }

    private void RemovePermitted(long playerID)
    {
        ZDO z = Zdo;
        if (z == null) return;
        int n = z.GetInt(ZDOVars.s_permitted), keep = 0;
        for (int i = 0; i < n; i++)
        {
            long id = z.GetLong("pu_id" + i, 0L);
            if (id == playerID) continue;
            z.Set("pu_id" + keep, id);
            z.Set("pu_name" + keep, z.GetString("pu_name" + i, ""));
            keep++;
        }
        z.Set(ZDOVars.s_permitted, keep);
    }

    private bool HaveLocalAccess()
    {
        Player p = Player.m_localPlayer;
        return p != null && ((m_piece != null && m_piece.IsCreator()) || IsPermitted(p.GetPlayerID()));
    }

    // False when an enabled ward covering the point refuses the local player.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // The flash and wardCheck arguments are ignored in this stub, whereas the game's ward
        // flashes its shield when flash is set and it refuses access.
        foreach (PrivateArea area in m_allAreas)
            if (area != null && area.IsEnabled() && area.IsInside(point, radius) && !area.HaveLocalAccess()) return false;
        return true;
    }

    // The creator switches the ward on or off; anyone else adds or removes themselves while it is off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player) || Zdo == null) return false;
        if (m_piece != null && m_piece.IsCreator())
        {
            m_nview.ClaimOwnership();
            SetEnabled(!IsEnabled());
            return true;
        }
        if (IsEnabled()) return false;
        if (IsPermitted(player.GetPlayerID())) RemovePermitted(player.GetPlayerID());
        else AddPermitted(player.GetPlayerID(), player.GetPlayerName());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>
    /// Only the name and the active state are shown in this stub, while the game's hover text also
    /// names the owner and the permitted players and gives key hints.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + (IsEnabled() ? " ( $piece_guardstone_active )" : " ( $piece_guardstone_inactive )");

    public string GetHoverName() => m_name;
}
