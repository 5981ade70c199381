/*
 * When a container wakes, registers a handler for its discovered RPC. The handler marks the
 * received key on the container's ZDO only if AuditRules.DiscoverKeyOk accepts that key hash for
 * the name of the sending player.
 */
namespace Ixrilio.Core;

using System;
using HarmonyLib;

[HarmonyPatch]
internal static class ContainerRpcFix
{
    [HarmonyPostfix, HarmonyPatch(typeof(Container), "Awake")]
    private static void Register(Container __instance)
    {
        try
        {
            var nv = __instance != null ? __instance.GetComponent<ZNetView>() : null;
            // Containers without a valid network view, or with this one discover stat value, get
            // no handler.
            if (nv == null || !nv.IsValid() || (int)__instance.m_discoverStat == 206)
            {
                return;
            }

            nv.Register<int>("discovered", (sender, keyHash) =>
            {
                if (nv != null && nv.IsValid() && KeyOk(keyHash, SenderName(sender)))
                {
                    nv.GetZDO().Set(keyHash, true);
                }

                return;
            });
        }
        catch (Exception e) { Diag.Quiet("ContainerRpcFix:24", e); }
    }

    private static bool KeyOk(int keyHash, string senderName) => AuditRules.DiscoverKeyOk(keyHash, senderName, StringExtensionMethods.GetStableHashCode);

    /// <summary>
    /// Finds the sender by matching it against the owner of each player's ZDO; returns null when no
    /// loaded player matches.
    /// </summary>
    private static string SenderName(long sender)
    {
        foreach (var p in Player.GetAllPlayers())
        {
            if (p == null) { continue; }
            var nv = p.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && nv.GetZDO().GetOwner() == sender)
            {
                return p.GetPlayerName();
            }
        }
        return null;
    }
}
