/*
 * Shared helpers: deciding on the server whether an RPC sender is an admin or may act inside a
 * ward, parsing, showing and paying item costs, localising text, reading and writing per-player
 * custom data, and a few UI and prefab conveniences. Non-public game members are reached through
 * static Harmony field refs and method delegates, built when Util or its nested W class is first
 * used. SenderHasWardAccess, cost text and localisation all depend on them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Core {
  public static class Util {
    /// <summary>
    /// Created lazily by PrefabRoot.
    /// </summary>
    static GameObject prefabRoot;
    static readonly AccessTools.FieldRef<Localization> locInstance =
      AccessTools.StaticFieldRefAccess<Localization>(AccessTools.Field(typeof(Localization), "m_instance"));

    /// Whether the sender of an RPC is an admin; the host counts as one.
    public static bool SenderIsAdmin(long sender) {
      ZNet z = ZNet.instance;
      if (z == null) return false;
      // The local session counts as admin when it is the server, or when the game already grants
      // it admin or host rights.
      if (sender == ZDOMan.GetSessionID())
        return z.IsServer() || z.LocalPlayerIsAdminOrHost(); // the host themselves
      // Only the server can judge other peers.
      if (!z.IsServer()) return false;
      var peer = z.GetPeer(sender);
      if (peer?.m_socket is null) return false;
      string host = peer.m_socket.GetHostName();
      // Two lookups are tried, first by platform user id and then by the raw host string, and each
      // one falls through quietly on an exception.
      try { if (z.PlayerIsAdmin(new PlatformUserID(host))) return true; } catch { }
      try { if (z.IsAdmin(host)) return true; } catch { }
      return false;
    }

    /// True if no ward (private area) covers pos, or the sender is allowed in it.
    public static bool SenderHasWardAccess(long sender, Vector3 pos) {
      // Any exception while checking grants access rather than blocking.
      try {
        // No wards at all means access is free everywhere.
        var areas = W.wardList();
        if (areas is null || areas.Count == 0) return true;
        long uid = 0;
        bool known = false;
        // The sender's session id is mapped to a player id through the loaded Player objects; a
        // sender with no loaded player stays unknown.
        foreach (Player p in Player.GetAllPlayers())
          if (p != null && p.GetZDOID().UserID == sender) { uid = p.GetPlayerID(); known = true; break; }
        foreach (PrivateArea a in areas) {
          if (a == null || !W.wardEnabled(a) || !W.wardInside(a, pos, 0f)) continue;
          // An unknown sender is refused only inside an enabled ward that covers pos.
          if (!known) return false;
          var piece = W.wardPiece(a);
          if (piece != null && piece.GetCreator() == uid) continue; // owner
          if (!W.wardPermitted(a, uid)) return false;
        }
        return true;
      } catch { return true; }
    }

    /// <summary>
    /// Delegates bound once to PrivateArea's non-public area list, piece field and methods.
    /// </summary>
    static class W {
      internal static readonly AccessTools.FieldRef<List<PrivateArea>> wardList =
        AccessTools.StaticFieldRefAccess<List<PrivateArea>>(AccessTools.Field(typeof(PrivateArea), "m_allAreas"));
      internal static readonly AccessTools.FieldRef<PrivateArea, Piece> wardPiece =
        AccessTools.FieldRefAccess<PrivateArea, Piece>("m_piece");
      internal static readonly Func<PrivateArea, Vector3, float, bool> wardInside =
        AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(
          AccessTools.Method(typeof(PrivateArea), "IsInside"));
      internal static readonly Func<PrivateArea, bool> wardEnabled =
        AccessTools.MethodDelegate<Func<PrivateArea, bool>>(
          AccessTools.Method(typeof(PrivateArea), "IsEnabled"));
      internal static readonly Func<PrivateArea, long, bool> wardPermitted =
        AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(
          AccessTools.Method(typeof(PrivateArea), "IsPermitted"));
    }

    public static ItemDrop Item(string prefab) {
      var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
      return go != null ? go.GetComponent<ItemDrop>() : null;
    }

    /// <summary>
    /// Entries are split on commas or semicolons, each written as name or name:amount. Example:
    /// "Wood:5; Stone" gives (Wood, 5) and (Stone, 1). An amount that fails to parse becomes 0, and
    /// like any non-positive amount or empty name, it drops the entry.
    /// </summary>
    public static List<(string, int)> ParseCost(string s) {
      var list = new List<(string, int)>();
      if (string.IsNullOrWhiteSpace(s)) return list;
      foreach (string part in s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)) {
        var kv = part.Split(':');
        int amt = 1;
        if (kv.Length > 1) int.TryParse(kv[1].Trim(), out amt);
        if (kv[0].Trim().Length > 0 && amt > 0) list.Add((kv[0].Trim(), amt));
      }
      return list;
    }

    /// <summary>
    /// Uses the localised item name when the prefab exists, else the raw prefab name; an empty cost
    /// reads "free".
    /// </summary>
    public static string CostText(List<(string, int)> cost) {
      var parts = new List<string>();
      foreach (var c in cost) {
        var d = Item(c.Item1);
        parts.Add($"{c.Item2}× {(d != null ? Loc(d.m_itemData.m_shared.m_name) : c.Item1)}");
      }
      return parts.Count > 0 ? string.Join(", ", parts) : "free";
    }

    public static bool CanPay(Player p, List<(string, int)> cost) {
      foreach (var c in cost) {
        var d = Item(c.Item1);
        // An unknown prefab makes the cost unpayable. Items are counted by their shared name.
        if (d == null || p.GetInventory().CountItems(d.m_itemData.m_shared.m_name) < c.Item2) return false;
      }
      return true;
    }

    public static bool Pay(Player p, List<(string, int)> cost) {
      // The whole cost is checked first, so nothing is removed unless everything can be paid.
      if (!CanPay(p, cost)) return false;
      foreach (var c in cost) p.GetInventory().RemoveItem(Item(c.Item1).m_itemData.m_shared.m_name, c.Item2);
      return true;
    }

    /// <summary>
    /// Does nothing when there is no local player.
    /// </summary>
    public static void Msg(string text, bool center = true) {
      if (Player.m_localPlayer != null)
        Player.m_localPlayer.Message(center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, text);
    }

    /// Localization.m_instance, or null while the game's strings aren't loaded.
    public static Localization LocOrNull { get { try { return locInstance(); } catch { return null; } } }
    public static string Loc(string text) {
      // The text comes back unchanged when it is null or empty, or while the game's strings are
      // not loaded.
      if (string.IsNullOrEmpty(text)) return text;
      var l = LocOrNull;
      return l != null ? l.Localize(text) : text;
    }

    public static long UnixNow => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// A missing player or key gives def.
    /// </summary>
    public static string PlayerData(Player p, string key, string def = "") =>
      p != null && p.m_customData.TryGetValue(key, out var v) ? v : def;

    public static void SetPlayerData(Player p, string key, string value) {
      if (p == null) return;
      // A null or empty value deletes the key rather than storing an empty string.
      if (string.IsNullOrEmpty(value)) p.m_customData.Remove(key);
      else p.m_customData[key] = value;
    }

    /// Inactive root kept across scene loads that prefab copies live under.
    public static Transform PrefabRoot {
      get {
        if (prefabRoot == null) {
          // The root is inactive, so children under it do not run, and it survives scene loads; it
          // is created again if Unity has destroyed it.
          prefabRoot = new GameObject("Ixrilio_Prefabs");
          prefabRoot.SetActive(false);
          UnityEngine.Object.DontDestroyOnLoad(prefabRoot);
        }
        return prefabRoot.transform;
      }
    }

    /// Object name without a "(Clone)"-style suffix.
    public static string PrefabName(GameObject go) {
      string n = go.name;
      int i = n.IndexOf('(');
      // Cuts at the first '(' past position 0 and trims, so "Wolf(Clone)" gives "Wolf"; a name
      // that starts with '(' is only trimmed.
      return (i > 0 ? n.Substring(0, i) : n).Trim();
    }

    /// One definition of "is the player typing".
    public static bool Typing() => Console.IsVisible()
      || (Chat.instance != null && Chat.instance.HasFocus()) || TextInput.IsVisible() || Minimap.InTextInput()
      || UI.SettingsPanel.IsOpen || UI.ItemPicker.AnyOpen || Modules.Hud.CraftFilter.Focused;
  }
}
