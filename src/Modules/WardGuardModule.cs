using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Ixrilio.Core;

namespace Ixrilio.Modules
{
    /// <summary>WardGuard - each ward gets a "Keep Mobs Out" flag, toggled with a
    /// quick Shift+E on the ward by its owner or a permitted player, and a per-ward
    /// radius (the ward's HF_keepoutR value), set by holding Shift+E on the ward and
    /// scrolling. While the flag is on, hostile mobs do not spawn inside the ward and
    /// hostiles already inside walk back out. Tames, passive animals and bosses are
    /// never affected. Player-placed pieces inside an enabled ward take no damage
    /// from hostile attackers.</summary>
    public class WardGuardModule : Core.Module
    {
        static readonly AccessTools.FieldRef<PrivateArea, ZNetView> paView = AccessTools.FieldRefAccess<PrivateArea, ZNetView>("m_nview");
        static readonly FieldInfo paAll = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        static readonly MethodInfo paEnabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled");
        /// <summary>
        /// Null when the delegate cannot be built; RefreshZones then uses paEnabled through
        /// reflection.
        /// </summary>
        static readonly Func<PrivateArea, bool> paEnabledD = Reflect.Del<Func<PrivateArea, bool>>(paEnabled);
        static readonly MethodInfo paPermitted = AccessTools.Method(typeof(PrivateArea), "IsPermitted", new[] { typeof(long) });
        static readonly MoveToFn moveTo = AccessTools.MethodDelegate<MoveToFn>(
            AccessTools.Method(typeof(BaseAI), "MoveTo"));
        static readonly MethodInfo setTarget = AccessTools.Method(typeof(MonsterAI), "SetTarget");
        struct Zone { public Vector3 P; public float R; }
        static readonly List<Zone> zones = new List<Zone>();   // keep-out zones: enabled wards with Keep Mobs Out on
        static readonly List<Zone> wards = new List<Zone>();   // enabled wards only (piece protection test)
        static readonly HashSet<BaseAI> leaving = new HashSet<BaseAI>();
        static readonly Dictionary<BaseAI, Vector3> exitPoint = new Dictionary<BaseAI, Vector3>();
        static readonly Dictionary<GameObject, bool> prefabHostile = new Dictionary<GameObject, bool>();
        const string ZKeep = "HF_keepout", ZRad = "HF_keepoutR", Rpc = "HF_WardGuard";
        static float nextZones;
        static float nextSweep;

        // The ward radius is a per-ward dial (ZRad), not a fixed number: default
        // 32 = vanilla, changed per ward by its owner or a permitted player (hold
        // Shift+E on the ward and scroll). The options supply the default for a ward
        // nobody has resized and mark the range players may set: never below 1x
        // vanilla, never above 3x.
        static ModOption<float> Radius, MinR, MaxR;
        const float VanillaR = 32f;
        const float HardMin = 32f, HardMax = 96f;
        static bool clamping;

        // Registered once per session, against the current ZRoutedRpc.
        static ZRoutedRpc regFor;

        public override string Name { get { return "WardGuard"; } }
        public override string DisplayName { get { return "Ward Guard"; } }
        public override string Description { get { return "Wards get a Shift+E 'Keep Mobs Out' toggle: no hostile spawns inside and hostiles walk back out (tames, passive animals and bosses unaffected)"; } }

        protected override void BindOptions()
        {
            // Read before the options are bound, so the loop below can compare the text in the
            // file with the value each option ends up holding.
            var saved = SavedValues();   // raw values, before clamping
            Radius = Options.Bind<float>(Name, "DefaultRadius", VanillaR,
                "Radius in metres for wards nobody has resized yet (32 = vanilla). It is the ward's real area (building permission) and its protection. Resize a ward: hold Shift+E on it and scroll. 32-96 m (1x-3x vanilla)",
                true, HardMin, HardMax);
            MinR = Options.Bind<float>(Name, "MinRadius", VanillaR,
                "Smallest radius a ward can be scrolled to (metres, 32-96)", true, HardMin, HardMax);
            MaxR = Options.Bind<float>(Name, "MaxRadius", HardMax,
                "Largest radius a ward can be scrolled to (metres, hard cap 96 = 3x vanilla)", true, HardMin, HardMax);
            // Any option change sets nextZones to 0, so the next zone query rebuilds with the new
            // default and range.
            Radius.Changed += delegate { nextZones = 0f; ClampOpts(); };
            MinR.Changed += delegate { nextZones = 0f; ClampOpts(); };
            MaxR.Changed += delegate { nextZones = 0f; ClampOpts(); };
            // Clamping is expected - say so in the log when a hand-edited value moved,
            // instead of silently applying a different radius than the config shows.
            foreach (var o in new[] { Radius, MinR, MaxR })
            {
                string raw; float v;
                if (saved.TryGetValue(o.Key, out raw)
                    && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                    && Mathf.Abs(v - o.Value) > 0.01f)
                    Plugin.Log.LogWarning("[WardGuard] saved " + o.Key + " " + v.ToString("0")
                        + " m is outside 1x-3x the vanilla ward radius (32-96 m); now " + o.Value.ToString("0") + " m");
            }
            // Runs after all three options exist; the null checks inside ClampOpts cover calls
            // made while binding is still in progress.
            ClampOpts(); // enforce the limits now, not on first use
        }

        // The [WardGuard] section exactly as written, before any clamping.
        static Dictionary<string, string> SavedValues()
        {
            var raw = new Dictionary<string, string>();
            try
            {
                string path = Options.Cfg?.ConfigFilePath;
                if (path == null || !File.Exists(path)) return raw;
                bool mine = false;
                foreach (var ln in File.ReadAllLines(path))
                {
                    string t = ln.Trim();
                    // A section header switches collection on only for [WardGuard]; keys from
                    // every other section are ignored.
                    if (t.StartsWith("["))
                        mine = (t == "[WardGuard]");
                    else
                    {
                        int eq = t.IndexOf('=');
                        // eq > 0 skips lines with no key or a leading '='; commented lines never
                        // count as values.
                        if (mine && eq > 0 && !t.StartsWith("#"))
                            raw[t.Substring(0, eq).Trim()] = t.Substring(eq + 1).Trim();
                    }
                }
            }
            catch { }
            return raw;
        }

        // Keep the radius options inside the allowed 1x-3x range: every option
        // floors at vanilla and caps at 3x. Sliders already stop at range; this
        // catches a hand-edited config file.
        static void ClampOpts()
        {
            // Writing o.Value below raises Changed, and Changed calls ClampOpts again; this flag
            // stops that re-entry from recursing.
            if (clamping) return;
            clamping = true;
            try
            {
                foreach (var o in new[] { Radius, MinR, MaxR })
                {
                    if (o == null) continue;
                    float c = Mathf.Clamp(o.Value, HardMin, HardMax);
                    if (c != o.Value)
                    {
                        Plugin.Log.LogWarning("[WardGuard] " + o.Key + " " + o.Value.ToString("0")
                            + " m is outside 1x-3x the vanilla ward radius; clamped to " + c.ToString("0") + " m");
                        o.Value = c;
                    }
                }
            }
            finally { clamping = false; }
        }

        protected override void OnDisable()
        {
            EndAdjust();
            prefabHostile.Clear();
            zones.Clear();
            leaving.Clear();
            exitPoint.Clear();
            nextZones = 0f;
        }

        // ---- what counts as a hostile mob ----
        static bool HostileKind(Character c)
        {
            // Bosses are excluded both by the flag and by the Boss faction, so a boss with either
            // marker is spared.
            return c != null && !(c is Player)
                && !c.m_boss
                && c.m_faction != Character.Faction.Players
                && c.m_faction != Character.Faction.AnimalsVeg
                && c.m_faction != Character.Faction.Dverger
                && c.m_faction != Character.Faction.PlayerSpawned
                && c.m_faction != Character.Faction.TrainingDummy
                && c.m_faction != Character.Faction.Boss;
        }

        // Spawned character on this peer that the ward's logic acts on.
        static bool Hostile(Character c)
        {
            if (!HostileKind(c)) return false;
            var nv = c.GetComponent<ZNetView>();
            // A character without a valid net view has no ZDO to act on and is left alone.
            if (nv == null || !nv.IsValid()) return false;
            return !c.IsTamed();
        }

        // Prefab-level check for spawn blocking, cached per prefab.
        static bool KeepOutPrefab(GameObject prefab)
        {
            if (prefab == null) return false;
            bool hostile;
            if (prefabHostile.TryGetValue(prefab, out hostile)) return hostile;
            // A prefab with no Character component gives false, so non-creature spawns are never
            // blocked; the result is cached either way.
            hostile = HostileKind(prefab.GetComponent<Character>());
            prefabHostile[prefab] = hostile;
            return hostile;
        }

        // ---- zone set: enabled wards, and those of them with Keep Mobs Out on ----
        static void RefreshZones()
        {
            if (Time.time < nextZones) return;
            // The zone lists are rebuilt at most every 2 s; setting nextZones to 0 forces the next
            // caller to rebuild.
            nextZones = Time.time + 2f;
            zones.Clear();
            wards.Clear();
            var all = paAll?.GetValue(null) as List<PrivateArea>;
            if (all == null) return;
            foreach (var p in all)
            {
                if (p == null) continue;
                var nv = paView.Invoke(p);
                var z = nv != null ? nv.GetZDO() : null;
                if (z == null) continue;
                float r = RadiusOf(z);
                // Writes the per-ward radius into the vanilla area, so building permission and the
                // drawn circle match the protection radius.
                if (p.m_radius != r)
                {
                    p.m_radius = r; // keep the vanilla circle in step with the real ward
                    if (p.m_areaMarker != null) p.m_areaMarker.m_radius = r;
                }
                // Uses the compiled delegate when it could be built, and otherwise falls back to
                // the slower reflective call.
                if (paEnabledD != null ? paEnabledD(p) : (bool)paEnabled.Invoke(p, null))
                {
                    wards.Add(new Zone { P = p.transform.position, R = r });
                    // Default true: a ward whose flag was never toggled counts as Keep Mobs Out
                    // on.
                    if (z.GetBool(ZKeep, true))
                        zones.Add(new Zone { P = p.transform.position, R = r });
                }
            }
        }

        // True when p is inside any keep-out zone, plus an optional margin (extra radius).
        internal static bool Protected(Vector3 p, float margin = 0f)
        {
            // Radius is null until BindOptions has run; until then nothing is protected.
            if (Radius == null) return false; // disabled / registration order
            RefreshZones();
            for (int i = 0; i < zones.Count; i++)
                if (Utils.DistanceXZ(p, zones[i].P) < zones[i].R + margin) return true;
            return false;
        }

        // True when p is inside any enabled ward, whatever its Keep Mobs Out flag.
        static bool InWard(Vector3 p)
        {
            if (Radius == null) return false;
            RefreshZones();
            for (int i = 0; i < wards.Count; i++)
                if (Utils.DistanceXZ(p, wards[i].P) < wards[i].R) return true;
            return false;
        }

        static bool zonesAny()
        {
            if (Radius == null) return false;
            RefreshZones();
            return zones.Count > 0;
        }

        // A point just outside the zone p is inside: straight out along the radius.
        static Vector3 Exit(Vector3 p)
        {
            for (int i = 0; i < zones.Count; i++)
            {
                var z = zones[i];
                Vector3 d = p - z.P; d.y = 0f;
                // The first zone that contains p wins. With overlapping zones the exit may land
                // inside another zone; the next sweep computes a new exit from there.
                if (d.magnitude >= z.R) continue;
                // A creature exactly at the ward centre has no outward direction, so forward is
                // used instead of normalising a zero vector.
                if (d.sqrMagnitude < 0.01f) d = Vector3.forward;
                // The exit lies 6 m past the edge. Example: a zone of R 32 at the origin and a
                // creature at (10,0,0) give an exit at (38,0,0).
                return z.P + d.normalized * (z.R + 6f);
            }
            return p;
        }

        // Allowed radius range, sanitised (a bad config can't invert it).
        static float Lo { get { return Mathf.Clamp(Mathf.Min(MinR.Value, MaxR.Value), HardMin, HardMax); } }
        static float Hi { get { return Mathf.Clamp(Mathf.Max(MinR.Value, MaxR.Value), HardMin, HardMax); } }
        /// <summary>
        /// Rounds to whole metres before clamping. Example: 40.6 becomes 41 when the range is
        /// 32–96.
        /// </summary>
        static float Clamp(float r) { return Mathf.Clamp(Mathf.Round(r), Lo, Hi); }

        // The protection radius of a ward. Read from the ZDO so the rule holds
        // even on a client whose cached area object hasn't synced the value yet.
        static float RadiusOf(ZDO z)
        {
            // 0 (unset) means nobody has resized this ward, so the DefaultRadius option applies.
            float v = z.GetFloat(ZRad, 0f);
            return Clamp(v > 0f ? v : Radius.Value);
        }

        // ---- Shift+E radius adjustment ----
        //
        // Shift+E on a ward arms the gesture instead of the vanilla toggle. Holding
        // past a quarter second shows the radius ring and lets the scroll wheel dial
        // 1 m per notch (5 m with Ctrl); releasing E sends the new radius to the
        // server. A quick Shift+E (no hold) toggles Keep Mobs Out. The ward area and
        // building permission follow the radius.
        static float nextFailLog;
        static PrivateArea pend;                      // ward being configured (Shift+E pressed)
        static float pressT;
        static float curR;
        static bool adjusting;
        static GameObject ring;                       // local visual: the area circle scaled out

        static bool UseHeld() { return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"); }

        static void EndAdjust()
        {
            pend = null;
            adjusting = false;
            if (ring != null) UnityEngine.Object.Destroy(ring);
            ring = null;
        }

        static void ShowRing(PrivateArea a, float r)
        {
            // Copy the area marker - already the right circle material and projector.
            if (ring == null && a.m_areaMarker != null)
            {
                ring = UnityEngine.Object.Instantiate(a.m_areaMarker.gameObject, a.transform.position, Quaternion.identity);
                ring.SetActive(true);
            }
            var cp = ring != null ? ring.GetComponent<CircleProjector>() : null;
            if (cp == null) return;
            cp.m_radius = r;
            // One segment per roughly 2 m of circumference. Example: r 32 gives 2π·32/2 ≈ 100.5,
            // which rounds to 101. The count is kept between 12 and 400.
            cp.m_nrOfSegments = Mathf.Clamp(Mathf.RoundToInt(2f * Mathf.PI * r / 2f), 12, 400);
        }

        static void Tick(Player pl)
        {
            // No ward is pending but a ring is still shown, so the leftover visual is removed.
            if (pend == null) { if (ring != null) EndAdjust(); return; }
            // The ward was destroyed or unloaded during the gesture, so the gesture is abandoned.
            if (paView.Invoke(pend)?.GetZDO() == null) { EndAdjust(); return; }
            bool use = UseHeld();
            // The slider opens only after E has been held longer than 0.25 s; a shorter press ends
            // as a toggle.
            if (!adjusting && use && Time.time - pressT > 0.25f)
            {
                adjusting = true;
                curR = RadiusOf(paView.Invoke(pend).GetZDO());
                ShowRing(pend, curR);
                pl.Message(MessageHud.MessageType.Center, "Protection radius: " + curR.ToString("0") + " m (scroll to change)", 0, null);
            }
            if (adjusting && use)
            {
                float scroll = 0f;
                try { var mo = Mouse.current; if (mo != null) scroll = mo.scroll.ReadValue().y; }
                catch { } // no mouse device: scroll simply isn't read
                if (scroll != 0f)
                {
                    bool ctrl = ZInput.GetKey(KeyCode.LeftControl, false) || ZInput.GetKey(KeyCode.RightControl, false);
                    // Only the sign of the scroll is used, so each frame with scroll input moves
                    // the radius one step whatever the wheel delta.
                    float nr = Clamp(curR + Mathf.Sign(scroll) * (ctrl ? 5f : 1f));
                    if (nr != curR) { curR = nr; ShowRing(pend, curR); }
                    pl.Message(MessageHud.MessageType.Center,
                        "Protection radius: " + curR.ToString("0") + " m"
                        + (curR <= Lo ? " (min)" : curR >= Hi ? " (max)" : ""), 0, null);
                }
                if (ring != null) ring.transform.position = pend.transform.position;
            }
            if (!use)
            {
                // pend and curR are captured before EndAdjust clears them.
                var a = pend; bool was = adjusting; float r = curR;
                EndAdjust();
                if (!was) Send(a, 0, 0f); // quick Shift+E: toggle the flag
                else if (r != RadiusOf(paView.Invoke(a).GetZDO())) Send(a, 1, r);
                else { pl.Message(MessageHud.MessageType.Center, "Protection radius: " + r.ToString("0") + " m (unchanged)", 0, null); }
            }
        }

        static void Fail(string what, Exception e)
        {
            // One shared 60 s throttle for all failure kinds, so repeated per-frame exceptions do
            // not flood the log.
            if (Time.time < nextFailLog) return;
            nextFailLog = Time.time + 60f;
            Plugin.Log.LogWarning("[WardGuard] " + what + " failed, vanilla behaviour kept: " + e.GetType().Name + ": " + e.Message);
        }

        static void Register()
        {
            var r = ZRoutedRpc.instance;
            // A new session creates a new ZRoutedRpc, so the handler is registered again; the same
            // instance is never registered twice.
            if (r == null || r == regFor) return;
            regFor = r;
            r.Register<ZDOID, int, float>(Rpc, Srv);
        }

        // Server side: validate (known ward, sender is its creator or a permitted
        // player) then set the flag or radius on the ward's ZDO. op 0 toggles the
        // flag, op 1 sets the radius (a NaN radius is ignored).
        static void Srv(long sender, ZDOID id, int op, float radius)
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer() || Radius == null) return;
            var z = ZDOMan.instance.GetZDO(id);
            var prefab = z != null ? ZNetScene.instance?.GetPrefab(z.GetPrefab()) : null;
            if (prefab == null || prefab.GetComponent<PrivateArea>() == null) return; // not a ward
            long player = 0;
            // The host's own RPC arrives with its own id as sender, and no peer exists for it, so
            // the local player's id is used.
            if (sender == ZDOMan.GetSessionID() || sender == ZNet.GetUID()) // host's own RPC loops back
                player = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
            else
            {
                var peer = net.GetPeer(sender);
                var cz = peer != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                if (cz != null) player = cz.GetLong(ZDOVars.s_playerID, 0L);
            }
            // Player id 0 (peer or character not found) is never accepted, even if a ZDO field
            // also reads 0.
            bool ok = player != 0 && z.GetLong(ZDOVars.s_creator, 0L) == player;
            // Permitted players are stored as pu_id0 … pu_id(n-1); the loop stops at the first
            // match.
            for (int i = 0, n = z.GetInt(ZDOVars.s_permitted); !ok && i < n; i++)
                ok = z.GetLong("pu_id" + i, 0L) == player;
            string msg;
            if (!ok) msg = "Only the ward's owner or permitted players can change this";
            else if (op == 0)
            {
                // The same default true as elsewhere, so the first toggle on an untouched ward
                // turns protection off.
                bool keep = !z.GetBool(ZKeep, true);
                z.Set(ZKeep, keep);
                msg = "Keep Mobs Out " + (keep ? "ON" : "off");
            }
            else if (op == 1 && !float.IsNaN(radius))
            {
                // The server clamps again, so a client cannot store a radius outside the
                // configured range.
                float r = Clamp(radius);
                z.Set(ZRad, r);
                msg = "Protection radius: " + r.ToString("0") + " m (saved)";
            }
            else return;
            // Rebuilds the server's own zone cache at once instead of waiting up to 2 s.
            nextZones = 0f;
            Plugin.Log.LogInfo("[WardGuard] " + (ok ? "" : "refused: ") + "player " + player + " ward " + id + " op " + op + ": " + msg);
            // Per-player message through the status RPC the game already has; no mod RPC back.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ShowMessage", 2, msg);
        }

        static void Send(PrivateArea a, int op, float r)
        {
            Register();
            var nv = a != null ? paView.Invoke(a) : null;
            var z = nv != null ? nv.GetZDO() : null;
            if (z == null || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(Rpc, z.m_uid, op, r);
        }

        [HarmonyPatch]
        static class KeepOutPatches
        {
            /// <summary>
            /// The hover text is rebuilt only when the flag, the radius or the bound key changes,
            /// not on every hover frame.
            /// </summary>
            static string hoverTail;      // built once per state, not per hover frame
            static string hoverKey;       // which bound key string was baked into hoverTail
            static bool hoverKeep;
            static float hoverKeyAt;      // when the key string was last refreshed
            static int hoverR = -1;

            // Adds the Keep Mobs Out and radius lines to the ward's hover text.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(PrivateArea), "GetHoverText")]
            static void Hover(PrivateArea __instance, ref string __result)
            {
                var z = paView.Invoke(__instance)?.GetZDO();
                if (z == null) return;
                bool keep = z.GetBool(ZKeep, true);
                int r = Mathf.RoundToInt(RadiusOf(z));
                // The bound key can change without this object changing (rebind), so
                // the cache is validated against a cheap once-per-2s key lookup.
                if (Time.unscaledTime >= hoverKeyAt)
                {
                    hoverKeyAt = Time.unscaledTime + 2f;
                    string key = "";
                    try { key = ZInput.instance != null ? ZInput.instance.GetBoundKeyString("Use", true) : ""; } catch { }
                    if (key != hoverKey) { hoverKey = key; hoverTail = null; }
                }
                if (hoverTail == null || keep != hoverKeep || r != hoverR)
                {
                    hoverKeep = keep;
                    hoverR = r;
                    hoverTail = Localization.instance.Localize(
                        "\n[<color=yellow><b>Shift + $KEY_Use</b></color>] Keep Mobs Out: " + (keep ? "<color=#5CCC57>on</color>" : "off")
                        + string.Format("\n[<color=yellow><b>Hold Shift + $KEY_Use</b></color> + scroll] Protection radius: {0} m", r));
                }
                __result += hoverTail;
            }

            // Shift+E: replaces the vanilla interaction, and permitted (not just creator) players may use it.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(PrivateArea), "Interact")]
            static bool Toggle(PrivateArea __instance, Humanoid human, bool hold, bool alt, ref bool __result)
            {
                // Only a non-held Shift interaction is taken over; a plain E and a hold reach the
                // vanilla Interact.
                if (!alt || hold) return true;
                var pl = human as Player;
                var nv = paView.Invoke(__instance);
                if (pl == null || nv == null || !nv.IsValid()) return true;
                // __result is set to true even when the player is refused, so the interaction
                // counts as handled and vanilla does not run.
                __result = true;
                // The creator or any permitted player may use the gesture; the server repeats this
                // check in Srv.
                bool ok = __instance.GetComponent<Piece>()?.IsCreator() == true
                          || (bool)paPermitted.Invoke(__instance, new object[] { pl.GetPlayerID() });
                if (!ok)
                {
                    pl.Message(MessageHud.MessageType.Center, "Only the ward's owner or permitted players can change this", 0, null);
                    return false;
                }
                // Arm the radius slider: a quick Shift+E release toggles Keep Mobs
                // Out (resolved in Tick); holding it past 0.25 s opens the ring
                // and the scroll wheel instead.
                pend = __instance;
                pressT = Time.time;
                adjusting = false;
                return false;
            }

            // Drives the hold/scroll gesture, on the local player only.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "Update")]
            static void PlayerTick(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                // Tick also runs with no pending ward while a ring exists, so that ring gets
                // cleaned up.
                if (pend != null || ring != null) Tick(__instance);
            }

            // Keeps the scroll wheel from vanilla use while the radius is being dialled.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
            static bool NoScroll(ref float __result)
            {
                // While the radius is being dialled, vanilla scroll reads get 0, so the wheel does
                // not also act in the game; the gesture reads Mouse.current directly.
                if (!adjusting) return true;
                __result = 0f;
                return false;
            }

            // Register as soon as ZRoutedRpc exists (every peer, including the host).
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Game), "Start")]
            static void GameStart() { Register(); }

            /// <summary>
            /// Registering from both Game.Start and ZNet.Start is harmless, because Register is a
            /// no-op for an instance it already holds.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNet), "Start")]
            static void NetStart() { Register(); }

            // A spawn point is bad for a hostile prefab when it is inside, or within
            // 4 m of, any keep-out zone.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
            static void Spawn(SpawnSystem.SpawnData spawn, ref Vector3 spawnPoint, ref bool __result)
            {
                try
                {
                    // This only turns a good spot into a bad one, never the reverse. The 4 m
                    // margin keeps spawns from appearing right at the edge.
                    if (__result && spawn != null && zonesAny() && KeepOutPrefab(spawn.m_prefab)
                        && Protected(spawnPoint, 4f)) __result = false;
                }
                catch (Exception e) { Fail("spawn check", e); }
            }

            // Fixed spawners inside a zone never spawn hostiles; friendly ones still
            // spawn through their vanilla path.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
            static bool Fixed(CreatureSpawner __instance, ref ZNetView __result)
            {
                try
                {
                    // Uses a 2 m margin around the spawner. Returning a null result skips the
                    // vanilla spawn.
                    if (!zonesAny() || !KeepOutPrefab(__instance.m_creaturePrefab)
                        || !Protected(__instance.transform.position, 2f)) return true;
                }
                catch (Exception e) { Fail("spawner check", e); return true; }
                __result = null;
                return false;
            }

            // Hostiles already inside a keep-out zone are pointed back out by their owning peer.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNet), "Update")]
            static void Sweep()
            {
                if (Time.time < nextSweep) return;
                nextSweep = Time.time + 0.5f;
                RefreshZones();
                // leaving is rebuilt on every sweep, so a creature that has walked out goes back
                // to vanilla AI within 0.5 s.
                leaving.Clear();
                if (zones.Count == 0) return;
                try
                {
                    foreach (var c in Character.GetAllCharacters())
                    {
                        // Only the owning peer runs a creature's AI, so the others skip it; the
                        // cheap position test comes first.
                        if (c == null || !Protected(c.transform.position) || !Hostile(c) || !c.IsOwner()) continue;
                        // Only MonsterAI is collected, because the walk-out patch hooks
                        // MonsterAI.UpdateAI.
                        var ai = c.GetBaseAI() as MonsterAI;
                        if (ai == null) continue;
                        leaving.Add(ai);
                        exitPoint[ai] = Exit(c.transform.position);
                    }
                }
                catch (Exception e) { leaving.Clear(); Fail("sweep", e); }

                // exitPoint only needs the creatures seen this sweep; drop stale
                // keys whenever the dictionary outgrows 64 entries.
                if (exitPoint.Count > 64)
                {
                    var fresh = new Dictionary<BaseAI, Vector3>();
                    foreach (var k in leaving) fresh[k] = exitPoint[k];
                    exitPoint.Clear();
                    foreach (var kv in fresh) exitPoint[kv.Key] = kv.Value;
                }
            }

            // Player-placed pieces inside an enabled ward take no damage from
            // attackers that are neither players nor tamed.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
            static bool PieceHit(WearNTear __instance, HitData hit)
            {
                try
                {
                    if (hit == null || __instance == null) return true;
                    var piece = __instance.GetComponent<Piece>();
                    if (piece == null || !piece.IsPlacedByPlayer()) return true;
                    Character attacker = hit.GetAttacker();
                    // Damage with no attacker, from players, or from tames passes through to
                    // vanilla.
                    if (attacker == null || attacker.IsPlayer() || attacker.IsTamed()) return true;
                    // InWard uses every enabled ward, so pieces are shielded even when Keep Mobs
                    // Out is off.
                    if (!InWard(__instance.transform.position)) return true;
                    return false;
                }
                catch (Exception e) { Fail("piece protection", e); return true; }
            }

            // Drop the target and walk out (BaseAI.MoveTo called through a delegate).
            // Bosses are excluded by HostileKind, so they are never in `leaving`.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
            static bool Leave(MonsterAI __instance, float dt, ref bool __result)
            {
                if (leaving.Count == 0 || !leaving.Contains(__instance)) return true;
                try
                {
                    // Clears the target through reflection; a failure here is swallowed so the
                    // walk-out still happens.
                    try { setTarget?.Invoke(__instance, nullArg); } catch { }
                    Vector3 exit;
                    // A creature with no exit point is dropped from leaving and runs vanilla AI
                    // this frame.
                    if (!exitPoint.TryGetValue(__instance, out exit)) { leaving.Remove(__instance); return true; }
                    // Arguments: stop within 1 m of the exit, and run.
                    moveTo(__instance, dt, exit, 1f, true);
                    __result = true; // handled; skip vanilla attack/patrol this frame
                    return false;
                }
                catch (Exception e) { leaving.Remove(__instance); Fail("walk-out", e); return true; }
            }
            /// <summary>
            /// A shared one-element array holding null, passed as SetTarget's argument.
            /// </summary>
            static readonly object[] nullArg = new object[1];
        }

        /// <summary>
        /// Its parameters must match BaseAI.MoveTo for AccessTools.MethodDelegate to bind it; the
        /// instance comes first.
        /// </summary>
        delegate bool MoveToFn(BaseAI ai, float dt, Vector3 p, float dist, bool run);
    }
}
