using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Splatform;
using UnityEngine;
using Ixrilio.Modules.Hud;

namespace Ixrilio.Core
{
    public static class Util
    {
        /// <summary>
        /// Our own connection counts as admin when it is the server or an admin host. Any other
        /// sender can be judged only on the server, against either admin list.
        /// </summary>
        public static bool SenderIsAdmin(long sender)
        {
            ZNet zn = ZNet.instance;
            if (zn == null) return false;
            if (sender == ZDOMan.GetSessionID())                 // we are the sender
                return zn.IsServer() || zn.LocalPlayerIsAdminOrHost();
            if (!zn.IsServer()) return false;                    // only the server knows others' admin lists
            ZNetPeer peer = zn.GetPeer(sender);
            if (peer == null || peer.m_socket == null) return false;
            // The peer's host name serves as the user id for both the platform list and the config
            // list.
            string uid = peer.m_socket.GetHostName();
            try
            {
                // If this check throws, the config list below still decides instead of refusing
                // outright.
                if (zn.PlayerIsAdmin(new PlatformUserID(uid))) return true;   // platform admin list
            }
            catch (Exception e) { Diag.Quiet("Util:18", e); }
            try { return zn.IsAdmin(uid); }                      // the config-file list, which stays in force too
            catch (Exception e) { Diag.Quiet("Util:19", e); return false; }
        }

        /// <summary>Reflection handles on PrivateArea's non-public members.</summary>
        static class WardRefs
        {
            internal static readonly AccessTools.FieldRef<List<PrivateArea>> wardList = AccessTools.StaticFieldRefAccess<List<PrivateArea>>(AccessTools.Field(typeof(PrivateArea), "m_allAreas"));
            internal static readonly AccessTools.FieldRef<PrivateArea, Piece> wardPiece = AccessTools.FieldRefAccess<PrivateArea, Piece>("m_piece");
            internal static readonly Func<PrivateArea, Vector3, float, bool> wardInside = (Func<PrivateArea, Vector3, float, bool>)AccessTools.Method(typeof(PrivateArea), "IsInside").CreateDelegate(typeof(Func<PrivateArea, Vector3, float, bool>));
            internal static readonly Func<PrivateArea, bool> wardEnabled = (Func<PrivateArea, bool>)AccessTools.Method(typeof(PrivateArea), "IsEnabled").CreateDelegate(typeof(Func<PrivateArea, bool>));
            internal static readonly Func<PrivateArea, long, bool> wardPermitted = (Func<PrivateArea, long, bool>)AccessTools.Method(typeof(PrivateArea), "IsPermitted").CreateDelegate(typeof(Func<PrivateArea, long, bool>));
        }

        /// <summary>Whether a connection may act at a position: every enabled ward
        /// covering it was built by the sender's player or lists it as permitted.</summary>
        public static bool SenderHasWardAccess(long sender, Vector3 pos)
        {
            try
            {
                List<PrivateArea> list = WardRefs.wardList();
                // With no ward anywhere, every position is allowed.
                if (list == null || list.Count == 0) return true;         // no protection anywhere

                // pid stays 0 when no loaded player belongs to this connection.
                long pid = 0; bool found = false;
                foreach (Player pl in Player.GetAllPlayers())
                    if (pl != null && pl.GetZDOID().UserID == sender) { pid = pl.GetPlayerID(); found = true; break; }

                foreach (PrivateArea a in list)
                {
                    if (a == null || !WardRefs.wardEnabled(a)) continue;
                    if (!WardRefs.wardInside(a, pos, 0f)) continue;
                    // A sender without a player is refused only inside a ward. Outside every ward
                    // it is still allowed.
                    if (!found) return false;                             // no player for this connection
                    Piece pc = WardRefs.wardPiece(a);
                    if (pc != null && pc.GetCreator() == pid) continue;   // built this ward
                    if (!WardRefs.wardPermitted(a, pid)) return false;    // has a ward here; this sender has no access
                }
                return true;                                              // no covering ward refused the sender
            }
            catch (Exception e) { Diag.Quiet("Util:52", e); return true; }   // should the API vanish, never lock anyone out
        }

        public static ItemDrop Item(string prefab)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        /// <summary>
        /// Entries are split on ',' or ';', and "name:amount" defaults to 1. For example, "Wood:5,
        /// Stone;Resin:x" gives (Wood,5) and (Stone,1). A failed parse yields 0, so Resin is
        /// dropped along with any non-positive amount.
        /// </summary>
        public static List<(string, int)> ParseCost(string s)
        {
            var list = new List<(string, int)>();
            if (string.IsNullOrWhiteSpace(s)) return list;
            foreach (string part in s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = part.Split(':');
                int amt = 1;
                if (kv.Length > 1) int.TryParse(kv[1].Trim(), out amt);
                if (kv[0].Trim().Length > 0 && amt > 0) list.Add((kv[0].Trim(), amt));
            }
            return list;
        }

        /// <summary>
        /// An empty cost reads "free". An unknown prefab is shown by its raw name.
        /// </summary>
        public static string CostText(List<(string, int)> cost)
        {
            var parts = new List<string>();
            foreach (var (p, a) in cost)
            {
                var it = Item(p);
                parts.Add($"{a}× {(it != null ? Loc(it.m_itemData.m_shared.m_name) : p)}");
            }
            return parts.Count > 0 ? string.Join(", ", parts) : "free";
        }

        /// <summary>
        /// An empty cost is always payable. A single unknown prefab makes the whole cost unpayable.
        /// p must not be null.
        /// </summary>
        public static bool CanPay(Player p, List<(string, int)> cost)
        {
            foreach (var (pref, amt) in cost)
            {
                var it = Item(pref);
                if (it == null || p.GetInventory().CountItems(it.m_itemData.m_shared.m_name) < amt) return false;
            }
            return true;
        }

        public static bool Pay(Player p, List<(string, int)> cost)
        {
            // Everything is checked first, so removal never stops halfway. CanPay also guarantees
            // that Item(pref) below is not null.
            if (!CanPay(p, cost)) return false;
            foreach (var (pref, amt) in cost)
                p.GetInventory().RemoveItem(Item(pref).m_itemData.m_shared.m_name, amt);   // primary name, same as CountItems
            return true;
        }

        public static void Msg(string text, bool center = true)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            p.Message(center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, text);
        }

        // Localization's instance, read on every call so a label built before it is
        // set does not stay raw.
        static readonly AccessTools.FieldRef<Localization> locInstance =
            AccessTools.StaticFieldRefAccess<Localization>(AccessTools.Field(typeof(Localization), "m_instance"));

        public static Localization LocOrNull
        {
            get
            {
                try { return locInstance(); }
                catch (Exception e) { Diag.Quiet("Util:114", e); return null; }
            }
        }
        public static string Loc(string text)
        {
            // Null or empty text is returned as it is, without looking up the localizer.
            if (string.IsNullOrEmpty(text)) return text;
            Localization l = LocOrNull;
            return l == null ? text : l.Localize(text);
        }

        public static long UnixNow => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>A value from Player.m_customData, or <paramref name="def"/>.</summary>
        public static string PlayerData(Player p, string key, string def = "")
        {
            string v;
            // A null player or a missing key both return def.
            return p != null && p.m_customData.TryGetValue(key, out v) ? v : def;
        }

        public static void SetPlayerData(Player p, string key, string value)
        {
            if (p == null) return;
            // An empty value deletes the key, so PlayerData returns the default afterwards.
            if (string.IsNullOrEmpty(value)) p.m_customData.Remove(key);
            else p.m_customData[key] = value;
        }

        /// <summary>A prefab's name with the "(Clone)" decoration Instantiate adds stripped.</summary>
        public static string PrefabName(GameObject go)
        {
            string n = go.name;
            // Everything from the first '(' is cut. "Sword (Clone)" becomes "Sword", and so does
            // "Sword(A)(Clone)". A name that starts with '(' is kept whole because i must be above
            // 0.
            int i = n.IndexOf('(');
            return (i > 0 ? n.Substring(0, i) : n).Trim();
        }

        // --- Prefab holding area ---
        // An inactive, persistent parent for prefab copies.
        const string HoldingAreaName = "Ixrilio_Prefabs";
        static GameObject prefabRoot;

        public static Transform PrefabRoot
        {
            get
            {
                // Unity's null test is also true for a destroyed object, so the holder is rebuilt
                // if it is destroyed.
                if (prefabRoot == null)
                {
                    prefabRoot = new GameObject(HoldingAreaName);
                    // Children placed under an inactive parent stay inactive, and
                    // DontDestroyOnLoad keeps the holder across scene loads.
                    prefabRoot.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(prefabRoot);
                }
                return prefabRoot.transform;
            }
        }

        /// <summary>True while any text-entry surface owns the keyboard, so game hotkeys (zoom,
        /// minimap, emotes, hotbar) stand down instead of firing mid-typing. Checks real
        /// keyboard focus, not mere panel visibility: chat is usually open while you play, so
        /// a visibility-only test would leave zoom and the minimap dead all game.</summary>
        public static bool Typing()
        {
            if (Console.IsVisible()) return true;                    // in-game console is open
            if (Chat.instance != null && Chat.instance.HasFocus()) return true; // player is typing into chat
            if (TextInput.IsVisible()) return true;                  // a native text window is open
            if (Minimap.InTextInput()) return true;                  // minimap search box has focus
            // Our own settings window owns the keyboard while a value is being typed in it;
            // without this the same keystrokes that zoom the world also edit that value.
            if (UI.SettingsPanel.IsOpen) return true;
            if (UI.ItemPicker.AnyOpen) return true;                    // its search field owns the keyboard
            return CraftFilter.Focused;                              // our own inventory filter field
        }
    }
}
