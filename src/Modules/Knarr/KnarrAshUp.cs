using System.Collections.Generic;
using Ixrilio.Core;
using UnityEngine;
namespace Ixrilio.Modules.Knarr
{
    /// <summary>Hull upgrade for boiling-sea immunity, built near a black forge.
    /// Peer-safe: build cost is paid by the interacting player, the flag is set on the owner via RPC and kept in the ZDO.</summary>
    public static class KnarrAshUp
    {
        public const string Rpc = "HF_KnarrAshUp";
        /// <summary>
        /// Stable hash so every peer and every save maps the flag to the same ZDO key.
        /// </summary>
        public static readonly int s_key = "hf_knarr_ashup".GetStableHashCode();
        public const string Station = "$piece_blackforge";
        public const string DefaultCost = "CeramicPlate:20, Tar:20, YggdrasilWood:20, IronNails:50";

        // ---- pure decisions ----
        public static bool Upgraded(Ship s)
        {
            var nv = s ? s.GetComponent<ZNetView>() : null;
            var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            return z != null && z.GetBool(s_key);
        }
        public static bool Immune(bool allImmuneOption, bool upgraded) => allImmuneOption || upgraded;
        /// <summary>True where the ashlands ocean gradient is non-negative.</summary>
        public static bool InBoilingSea(float ashlandsOceanGradient) => ashlandsOceanGradient >= 0f;
        // ---- peer sync ----
        public static void Register(ZNetView nv)
        {
            if (nv == null || !nv.IsValid()) return;
            nv.Register(Rpc, (long sender) =>
            {
                // Only the owner writes the ZDO, since the RPC goes to everybody; the flag check
                // keeps repeated builds from logging twice.
                if (nv.IsValid() && nv.IsOwner() && !nv.GetZDO().GetBool(s_key)) { nv.GetZDO().Set(s_key, true); K.Log.LogInfo($"[Knarr] Ashlands hull upgrade built (by peer {sender})"); }
            });
        }
        // ---- availability / build ----
        static List<(string name, int amount, string prefab)> Cost()
        {
            var r = new List<(string, int, string)>();
            foreach (var (item, n) in Util.ParseCost(K.AshUpCost.Value))
            {
                var p = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null;
                var d = p ? p.GetComponent<ItemDrop>() : null;
                // TryBuild counts and removes by this name, so it is the shared item name when the
                // prefab resolves, else the raw config entry.
                r.Add((d != null ? d.m_itemData.m_shared.m_name : item, n, item));
            }
            return r;
        }
        public static bool Available(Ship s, Player p)
            => s != null && p != null && !K.AshlandsReady.Value && !Upgraded(s) && CraftingStation.HaveBuildStationInRange(Station, p.transform.position) != null;
        /// <summary>Extra hover line with the cost preview; null when the upgrade is not available.</summary>
        public static string HoverLine(Ship s, Player p)
        {
            if (!Available(s, p)) return null;
            var parts = new List<string>();
            foreach (var c in Cost()) parts.Add($"{c.amount} {c.name}");
            return $"\n[<color=yellow><b>$hf_knarr_crouch + $KEY_Use</b></color>] $hf_knarr_ashup ({string.Join(", ", parts)})";
        }
        /// <summary>true = handled (cost missing → message shown).</summary>
        public static bool TryBuild(Ship s, Player p)
        {
            if (!Available(s, p)) return false;
            var inv = p.GetInventory(); var cost = Cost();
            // Every requirement is checked before anything is removed, so a missing item spends
            // nothing.
            foreach (var c in cost)
                if (inv.CountItems(c.name) < c.amount) { p.Message(MessageHud.MessageType.Center, $"$msg_missingrequirement: {c.name}"); return true; }
            foreach (var c in cost) inv.RemoveItem(c.name, c.amount);
            s.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, Rpc);
            p.Message(MessageHud.MessageType.Center, "$hf_knarr_ashup_done");
            return true;
        }
    }
}
