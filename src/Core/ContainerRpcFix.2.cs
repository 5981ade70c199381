using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Core;

/// <summary>
/// Gives each container a receiver for the routed "discovered" RPC, which records the
/// sender's own discovered key on the container's ZDO.
/// </summary>
[HarmonyPatch]
internal static class ContainerRpcFix
{
    private const int VaultStat = 206;

    [HarmonyPostfix, HarmonyPatch(typeof(Container), "Awake")]
    static void Register(Container __instance)
    {
        // No exception may escape into the container's Awake.
        try
        {
            var nv = __instance != null ? __instance.GetComponent<ZNetView>() : null;
            // Private, server-authoritative stash: left alone.
            if (nv == null || !nv.IsValid() || (int)__instance.m_discoverStat == VaultStat) return;
            // Only the sender's own discovered key is written.
            nv.Register<int>("discovered", (sender, keyHash) =>
            {
                if (nv != null && nv.IsValid() && AuditRules.DiscoverKeyOk(keyHash, SenderName(sender), StringExtensionMethods.GetStableHashCode))
                    nv.GetZDO().Set(keyHash, true);
            });
        }
        catch
        {
            // Preserve vanilla behavior if a future or modified container lacks the expected shape.
        }
    }

    // The name of the live player whose ZDO the sender owns, or null.
    static string SenderName(long sender)
    {
        foreach (var p in Player.GetAllPlayers())
        {
            var pv = p != null ? p.GetComponent<ZNetView>() : null;
            if (pv != null && pv.IsValid() && pv.GetZDO().GetOwner() == sender) return p.GetPlayerName();
        }
        return null;
    }
}
