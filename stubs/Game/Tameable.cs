// Stand-in for the game's Tameable (game): a creature that is fed, tamed, commanded and saddled; its state lives in its ZDO.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Tameable : MonoBehaviour
{
    private static readonly int s_haveSaddle = "HaveSaddle".GetStableHashCode();
    private static readonly int s_tamedName = "TamedName".GetStableHashCode();

    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_startsTamed;
    public bool m_commandable;
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    public bool m_dropSaddleOnDeath = true;
    public Vector3 m_dropSaddleOffset = new Vector3(0f, 1f, 0f);

    private ZNetView m_nview;
    private Character m_character;
    private MonsterAI m_monsterAI;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<ZDOID, bool>("Command", RPC_Command);
        m_nview.Register<string>("SetName", RPC_SetName);
        m_nview.Register("AddSaddle", RPC_AddSaddle);
        m_nview.Register<bool>("SetSaddle", RPC_SetSaddle);
        if (m_startsTamed && m_nview.IsOwner() && !IsTamed()) SetTamed(true);
        InvokeRepeating(nameof(TamingUpdate), 3f, 3f);
    }

    // --- taming ------------------------------------------------------------------------------------

    public bool IsTamed()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
        return m_character != null && m_character.IsTamed();
    }

    private void SetTamed(bool tamed)
    {
        m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
        if (m_character != null) m_character.SetTamed(tamed);
    }

    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return false;
        var fed = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding));
        return (ZNet.instance.GetTime() - fed).TotalSeconds > m_fedDuration;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TamingUpdate()
    {
        // Unlike the game, this stub counts taming down without checking whether the creature is
        // alerted, so the countdown never pauses for nearby fighting.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsTamed() || IsHungry()) return;
        ZDO zdo = m_nview.GetZDO();
        float left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) - 3f;
        zdo.Set(ZDOVars.s_tameTimeLeft, left);
        if (left <= 0f) Tame();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Tame()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsTamed()) return;
        // This stub only sets the flag, unlike the game's Tame, which also plays the tamed effect
        // and tells nearby players the creature was tamed.
        SetTamed(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnConsumedItem(ItemDrop item)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null) return;
        m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
    }

    // --- hover, naming, commands -------------------------------------------------------------------

    public string GetHoverName()
    {
        string name = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_tamedName) : "";
        if (name.Length > 0) return name;
        return m_character != null ? m_character.GetHoverName() : gameObject.name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid()) return "";
        string text = GetHoverName();
        // These labels are fixed English text in this stub, unlike the game, which uses
        // localization tokens and also shows taming progress.
        if (IsTamed()) return text + (IsHungry() ? " (Hungry)" : " (Happy)");
        return text + (IsHungry() ? " (Hungry)" : " (Taming)");
    }

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("SetName", text);
    }

    private void RPC_SetName(long sender, string name)
    {
        if (m_nview.IsOwner() && IsTamed()) m_nview.GetZDO().Set(s_tamedName, name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid() || !IsTamed()) return false;
        if (alt && HaveSaddle()) return DropSaddle(user.transform.position);
        if (!m_commandable) return false;
        Command(user);
        return true;
    }

    public void Command(Humanoid user, bool message = true)
    {
        m_nview.InvokeRPC("Command", user.GetZDOID(), message);
    }

    private void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        // The message flag is ignored in this stub, unlike the game, where it decides whether the
        // commanding player is told that the creature follows or stays.
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        Player player = null;
        foreach (Player p in Player.GetAllPlayers())
            if (p.GetZDOID() == characterID) { player = p; break; }
        bool following = zdo.GetString(ZDOVars.s_follow).Length > 0;
        zdo.Set(ZDOVars.s_follow, following || player == null ? "" : player.GetPlayerName());
        if (m_monsterAI != null) m_monsterAI.SetFollowTarget(following || player == null ? null : player.gameObject);
    }

    // --- saddle ------------------------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_saddleItem == null || m_nview == null || !m_nview.IsValid() || !IsTamed()) return false;
        if (item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name || HaveSaddle()) return false;
        m_nview.InvokeRPC("AddSaddle");
        user.GetInventory().RemoveOneItem(item);
        return true;
    }

    private bool HaveSaddle()
        => m_saddle != null && m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_haveSaddle);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_AddSaddle(long sender)
    {
        if (m_nview.IsOwner() && !HaveSaddle()) m_nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);
    }

    private void RPC_SetSaddle(long sender, bool enabled)
    {
        if (m_saddle == null) return;
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(s_haveSaddle, enabled);
        m_saddle.gameObject.SetActive(enabled);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool DropSaddle(Vector3 userPoint)
    {
        if (!HaveSaddle()) return false;
        m_nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", false);
        SpawnSaddle((transform.position - userPoint).normalized);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnSaddle(Vector3 flyDirection)
    {
        if (m_saddleItem == null) return;
        Instantiate(m_saddleItem.gameObject, transform.TransformPoint(m_dropSaddleOffset), Quaternion.LookRotation(flyDirection));
    }
}
