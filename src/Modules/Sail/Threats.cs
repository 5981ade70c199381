/*
 * Runs the sea threats that can strike crewed Knarr ships: a kraken grip on the hull, or a draugr
 * longship that comes hunting. On the server, ServerTick keeps every active grip going every two
 * seconds. Every sixty seconds it also scans the Knarrs once a boss key is set, and SailRules
 * decides whether to start a threat and which one. Grips live in the shared grips dictionary, and
 * the "cut" action takes arm damage from clients' KrakenArm reports and clears bits in each grip's
 * Mask. The longship is a VikingShip clone whose hull and crew carry ghost ZDO keys, and GhostHelm
 * and GhostCrew remove them once their expiry passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Ixrilio.Core;

namespace Ixrilio.Modules.Sail
{
    internal static class Threats
    {
        internal static readonly int ZKrak = StringExtensionMethods.GetStableHashCode("hf_sf_krak");     // int: arms present, bitmask
        internal static readonly int ZGhost = StringExtensionMethods.GetStableHashCode("hf_sf_ghost");   // bool
        /// <summary>
        /// Expiry in milliseconds of SeaNet.Now time, compared by GhostHelm and GhostCrew against
        /// SeaNet.Now * 1000.
        /// </summary>
        internal static readonly int ZGhostUntil = StringExtensionMethods.GetStableHashCode("hf_sf_ghostt");
        /// <summary>
        /// ZDOID of the ship the longship hunts, re-read by GhostHelm every two seconds.
        /// </summary>
        internal static readonly KeyValuePair<int, int> ZGhostTarget = ZDO.GetHashZDOID("hf_sf_ghostz");
        internal const string GhostPrefab = "HF_SailDraugrShip";

        // ----------------------------------------------------------------- registry

        private static readonly Dictionary<ZDOID, Grip> grips = new Dictionary<ZDOID, Grip>();
        /// <summary>
        /// Each arm is one bit of Mask and of the ZKrak value, so four arms give the full mask 15
        /// (binary 1111).
        /// </summary>
        internal const int Arms = 4;
        /// <summary>
        /// One active kraken hold, keyed in grips by the ship's ZDOID: Hp holds per-arm health and
        /// Until is the Time.unscaledTime at which it lets go.
        /// </summary>
        private class Grip
        {
            public ZDOID Ship;
            public float[] Hp;
            public float Until;
            public float NextSend;
            public List<long> Crew;

            // Each severed arm lets go of its own hold: the drag falls and the
            // remaining arms settle their grip. It is beaten, not switched off.
            public int Mask = 15;
        }
        /// <summary>
        /// Ship id to the Time.unscaledTime until which the scan skips that ship, set 420 seconds
        /// ahead after a draugr encounter.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> ghosts = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Player id to the SeaNet.Now time that player last met a threat, feeding the per-crew
        /// cooldown.
        /// </summary>
        private static readonly Dictionary<long, double> lastMet = new Dictionary<long, double>();
        /// <summary>
        /// Peer to the Time.unscaledTime of its last applied cut; Check rejects cuts from that peer
        /// within 0.5 seconds.
        /// </summary>
        private static readonly Dictionary<long, float> lastCut = new Dictionary<long, float>();
        /// <summary>
        /// Threat positions and SeaNet.Now times, pruned after 600 seconds, keeping nearby seas
        /// quiet for a while.
        /// </summary>
        private static readonly List<(Vector3 pos, double at)> recent = new List<(Vector3, double)>();
        /// <summary>
        /// Finds the latest threat within 600 m in the last 600 seconds and lets
        /// SailRules.AreaQuiet judge it. For example, a threat 300 m away 200 seconds ago gives
        /// last = now - 200. With none, last stays 0.
        /// </summary>
        private static bool Quiet(Vector3 pos, double now)
        {
            recent.RemoveAll(r => now - r.at > 600);
            double last = 0;
            foreach (var r in recent) if ((r.pos - pos).sqrMagnitude < 600f * 600f) last = Math.Max(last, r.at);
            return SailRules.AreaQuiet(now, last);
        }
        private static readonly System.Random rng = new System.Random();
        /// <summary>
        /// Clears all shared state and holds off the first scan for sixty seconds.
        /// </summary>
        internal static void Reset()
        {
            SeaIndex.Reset();
            grips.Clear(); ghosts.Clear(); lastMet.Clear(); lastCut.Clear(); recent.Clear();
            nextScan = Time.unscaledTime + 60;
        }

        // ------------------------------------------------ server: decisions

        private static float nextScan, nextGrip;

        /// <summary>
        /// Grips are kept on a two-second clock even between scans, so KeepGrips runs before the
        /// sixty-second scan check returns early.
        /// </summary>
        internal static void ServerTick()
        {
            // Turning the feature off ends every grip at once. Longships check the same feature
            // themselves in GhostHelm.
            if (!SeafaringModule.Feature(SeafaringModule.SeaThreats)) { if (grips.Count > 0) EndAll(); return; }
            float now = Time.unscaledTime;

            if (now >= nextGrip) { nextGrip = now + 2f; KeepGrips(); }
            if (now < nextScan) return;
            nextScan = now + 60;

            // The sea stays empty until something has come up out of it to fear.
            var gks = ZoneSystem.instance;
            if (gks == null) return;
            bool dragon = gks.GetGlobalKey("defeated_dragon");
            bool mass = gks.GetGlobalKey("defeated_bonemass");
            // Either boss key enables the scan. Which threats can be picked depends on which keys
            // are set, passed on to SailRules.Pick.
            if (!dragon && !mass) return;

            List<Vector3> bases = null;
            foreach (var z in SeaIndex.All(SeaIndexRules.Kind.Knarr))
            {
                // A ship already gripped, or still inside its draugr window, is never given a
                // second threat.
                if (grips.ContainsKey(z.m_uid)) continue;
                if (ghosts.TryGetValue(z.m_uid, out float gone) && now < gone) continue;
                var crew = ShipActions.AboardPlayerIds(z);
                if (crew.Count == 0) continue;
                // Base positions are gathered once per scan, and only when some Knarr has people
                // aboard.
                bases ??= Bases();
                Vector3 pos = z.GetPosition();
                // Compares squared distances, so SafeHarbor is a radius in metres: a value of 100
                // means within 10000 squared metres of a base.
                bool nearHome = bases.Any(b => (b - pos).sqrMagnitude < SeafaringModule.SafeHarbor.Value * SeafaringModule.SafeHarbor.Value);
                // Nothing comes for a ship that is anchored or for crews
                // who were met recently.
                double nowS = SeaNet.Now;
                // True only if every crew member has cooled down. A player never met counts as met
                // at time 0.
                bool resting = crew.All(id => SailRules.CooledDown(nowS, lastMet.TryGetValue(id, out double m) ? m : 0, SeafaringModule.ThreatCooldownMin.Value * 60));
                bool huntable = SailRules.Huntable(crew.Count, z.GetBool(SeafaringModule.ZAnchor, false), nearHome, Depth(pos), SeafaringModule.ThreatDepth.Value, resting);
                if (huntable && Quiet(pos, nowS))
                {
                    // Fog only counts once bonemass is defeated. The random roll and both chance
                    // settings go to SailRules.Pick.
                    var threat = SailRules.Pick(rng.NextDouble(), dragon, mass, mass && Foggy(pos), SeafaringModule.KrakenChance.Value, SeafaringModule.DraugrChance.Value);
                    if (threat != SailRules.Threat.None)
                    {
                        // Stamps every crew member so their cooldown starts from this encounter.
                        foreach (long id in crew) lastMet[id] = nowS;
                        // Word gets about: the sea around here goes quiet for a while.
                        recent.Add((pos, nowS));
                        if (threat == SailRules.Threat.Kraken)
                        {
                            // Every arm starts with the same health, scaled by crew size through
                            // SailRules.ArmHp, and the hold lasts GripSeconds (150 s).
                            grips[z.m_uid] = new Grip { Ship = z.m_uid, Until = now + GripSeconds, Crew = crew,
                                Hp = Enumerable.Repeat(SailRules.ArmHp(crew.Count), Arms).ToArray() };
                            // Asks the ship's owner to raise all four arms (mask 15).
                            SeaNet.ToOwner(z, 0, "krak", d => d.GetInt(ZKrak) != 0, 15);
                            foreach (var p in ShipActions.AboardPeers(z)) SeaNet.Tell(p, "Something vast has the keel! Cut the arms");
                        }
                        else
                        {
                            // The server blocks new threats for this ship for 420 seconds. The
                            // owner gets the matching expiry as milliseconds of SeaNet.Now.
                            ghosts[z.m_uid] = now + 420;
                            SeaNet.ToOwner(z, 0, "ghost", null, (long)((SeaNet.Now + 420) * 1000.0));
                            foreach (var p in ShipActions.AboardPeers(z)) SeaNet.Tell(p, "Oars in the fog... a draugr longship");
                        }
                        Plugin.Log.LogInfo($"[Seafaring] threat {threat} at Knarr {z.m_uid} ({crew.Count} aboard, depth {Depth(pos):0} m)");
                    }
                }
            }
        }

        /// <summary>
        /// Positions of every indexed Base entry, used for the safe-harbour test.
        /// </summary>
        private static List<Vector3> Bases()
        {
            var list = new List<Vector3>();
            SeaIndex.Each(SeaIndexRules.Kind.Base, z => list.Add(z.GetPosition()));
            return list;
        }
        /// <summary>
        /// Water level minus terrain height, so deeper water gives a larger number: water 30 over
        /// ground at -20 gives 50 m. Returns NaN when no world generator exists.
        /// </summary>
        private static float Depth(Vector3 p)
        {
            var wg = WorldGenerator.instance;
            float w = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            return wg != null ? w - wg.GetHeight(p.x, p.z) : float.NaN;
        }

        // Vanilla's environment draw takes the UnityEngine.Random state INSIDE the
        // call, so one draw per client keeps every player on the same fog; we give
        // the roll the same treatment and then restore the state.
        private static readonly MethodInfo selectEnv = AccessTools.Method(typeof(EnvMan), "SelectWeightedEnvironment");
        // Same sky for everyone at their own spot (biomes change the fog): we mirror
        // EnvMan's roll: the tick's environment behind this coast, right now.
        private static bool Foggy(Vector3 pos)
        {
            try
            {
                var em = EnvMan.instance; var wg = WorldGenerator.instance;
                if (em == null || wg == null || ZNet.instance == null || selectEnv == null) return false;
                // Index of the current environment period. For example, 2500 game seconds with a
                // 666-second duration gives 3. Math.Max keeps a zero duration from dividing by
                // zero.
                long env = (long)ZNet.instance.GetTimeSeconds() / Math.Max(1L, em.m_environmentDuration);
                var pool = em.GetAvailableEnvironments(wg.GetBiomeSector(pos, false));
                if (pool == null || pool.Count == 0) return false;
                // Saves Unity's random state and seeds it with the period index, so the same
                // period always yields the same environment. The finally block restores the state
                // so other random draws are not shifted.
                var st = UnityEngine.Random.state;
                UnityEngine.Random.InitState((int)env);
                try { var sel = selectEnv.Invoke(em, new object[] { pool }) as EnvSetup; return sel != null && SailRules.Foggy(sel.m_name, sel.m_fogDensityDay, SeafaringModule.FogThreshold.Value); }
                finally { UnityEngine.Random.state = st; }
            }
            catch (Exception e) { Diag.Quiet("Seafaring:fog", e); return false; }
        }

        /// <summary>
        /// Works over a copy because End removes entries from grips during the loop.
        /// </summary>
        private static void KeepGrips()
        {
            float now = Time.unscaledTime;
            foreach (var g in grips.Values.ToList())
            {
                var z = ZDOMan.instance?.GetZDO(g.Ship);
                // The first reason that matches wins, checked in this order: ship gone, all arms
                // cut, time up, no crew aboard, near a base.
                string gone = z == null ? "ship gone" : g.Mask == 0 ? "arms cut" : now > g.Until ? "it let go"
                    : ShipActions.AboardPlayerIds(z).Count == 0 ? "crew gone"
                    : Bases().Any(b => (b - z.GetPosition()).sqrMagnitude < SeafaringModule.SafeHarbor.Value * SeafaringModule.SafeHarbor.Value) ? "reached a base"
                    : null;
                if (gone != null) { End(g, z, gone); continue; }
                // Counts the set bits of Mask: mask 11 (binary 1011) gives 3 live arms.
                int live = Enumerable.Range(0, Arms).Count(i => (g.Mask & (1 << i)) != 0);
                // Drag and crush scale with live arms out of four and are resent every two-second
                // pass.
                SeaNet.ToOwner(z, 0, "grip", null, SailRules.GripDrag(live, Threats.Arms, 0.55f), 3f, SailRules.GripCrush(live, Threats.Arms));
                // Resends the mask whenever the ship's ZDO disagrees, so the owner catches up
                // after a missed update.
                if (z.GetInt(ZKrak) != g.Mask) SeaNet.ToOwner(z, 0, "krak", null, g.Mask);
            }
        }

        /// <summary>
        /// Removes the grip first. Then, only if the ship still exists, it drops the arms, zeroes
        /// drag and crush, and tells everyone aboard.
        /// </summary>
        private static void End(Grip g, ZDO z, string why)
        {
            grips.Remove(g.Ship);
            if (z != null)
            {
                SeaNet.ToOwner(z, 0, "krak", d => d.GetInt(ZKrak) == 0, 0);   // the arms slide back down
                SeaNet.ToOwner(z, 0, "grip", null, 0f, 0f, 0f);
                foreach (var p in ShipActions.AboardPeers(z)) SeaNet.Tell(p, why == "arms cut" ? "The last arm slides back into the deep" : "The grip slackens");
            }
            Plugin.Log.LogInfo($"[Seafaring] kraken grip on {g.Ship} ended: {why}");
        }

        private static void EndAll()
        {
            foreach (var g in grips.Values.ToList()) End(g, ZDOMan.instance?.GetZDO(g.Ship), "switched off");
        }

        // ------------------------------------------------ server: cutting the arms
        internal static void AddActions()
        {
            // Check rejects a request by returning an empty first element and passes it by
            // returning all nulls.
            SeaNet.Add(new SeaNet.Action
            {
                Id = "cut",
                Check = (w, z, a) =>
                {
                    if (!SeafaringModule.Feature(SeafaringModule.SeaThreats) || !grips.TryGetValue(z.m_uid, out var g)) return ("", null, null);
                    // The argument must be "arm:damage", and the arm must be within 0 to 3 and
                    // still set in Mask.
                    var p = (a ?? "").Split(':');
                    if (p.Length != 2 || !int.TryParse(p[0], out int arm) || arm < 0 || arm >= Arms || (g.Mask & (1 << arm)) == 0) return ("", null, null);
                    // The cutter must be within 22 m of the ship.
                    if (Vector3.Distance(w.Pos, z.GetPosition()) > 22f) return ("", null, null);
                    if (lastCut.TryGetValue(w.Peer, out float at) && Time.unscaledTime - at < 0.5f) return ("", null, null);
                    return (null, null, null);
                },
                Apply = (w, z, a) =>
                {
                    // The grip may have ended since Check ran, so it is looked up again.
                    if (!grips.TryGetValue(z.m_uid, out var g)) return;
                    var p = a.Split(':');
                    int arm = int.Parse(p[0]);
                    // A caller's number is not trusted: NaN survives every comparison and would leave the arm alive forever.
                    float raw = float.TryParse(p[1],
                            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var rawHit)
                        && !float.IsNaN(rawHit) ? rawHit : 0f;
                    // Clamped so a hit never heals and never exceeds MaxHit: "2:250" removes 110.
                    float dmg = Mathf.Clamp(raw, 0, MaxHit);
                    // Stamps the cutter's time here, so only applied cuts start the half-second
                    // throttle.
                    lastCut[w.Peer] = Time.unscaledTime;
                    g.Hp[arm] -= dmg;
                    if (g.Hp[arm] <= 0f)
                    {
                        // Clears the arm's bit: cutting arm 2 from mask 15 leaves 11. A mask of 0
                        // makes KeepGrips end the grip.
                        g.Mask &= ~(1 << arm);
                        SeaNet.ToOwner(z, 0, "krak", d => d.GetInt(Threats.ZKrak) == g.Mask, g.Mask);
                        SeaNet.Tell(w.Peer, "The arm is severed");
                    }
                },
            });
        }

        // ------------------------------------------------ the ghost ship
        private const float MaxHit = 110f;
        private const float GripSeconds = 150f;
        private const float GhostMinutes = 7f;
        internal static void Register()
        {
            // Registers the longship prefab as network-only, built by BuildGhost.
            PieceKit.AddItem(new PieceKit.ItemDef { Prefab = GhostPrefab, Build = BuildGhost, NetOnly = true });
        }

        /// <summary>
        /// An inactive parent kept across scene loads, so the cloned prefab stays inactive under
        /// it.
        /// </summary>
        private static GameObject holder;
        /// <summary>
        /// Clones the VikingShip prefab, returning null when the scene or that prefab is not ready.
        /// </summary>
        private static GameObject BuildGhost()
        {
            var src = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("VikingShip") : null;
            if (src == null) return null;
            if (holder == null) { holder = new GameObject("hf_sailghost_hold"); holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(holder); }
            var go = UnityEngine.Object.Instantiate(src, holder.transform, false);
            go.name = GhostPrefab;
            // Strips every ShipControlls and Container component, so the clone has no helm and no
            // storage.
            foreach (var s in go.GetComponentsInChildren<ShipControlls>(true)) UnityEngine.Object.DestroyImmediate(s);
            foreach (var c in go.GetComponentsInChildren<Container>(true)) UnityEngine.Object.DestroyImmediate(c);
            var p = go.GetComponent<Piece>();
            // Leaves nothing to salvage, and players cannot remove it.
            if (p != null) { p.m_resources = new Piece.Requirement[0]; p.m_canBeRemoved = false; p.m_name = "Draugr Longship"; }
            var sh = go.GetComponent<Ship>();
            if (sh != null && sh.m_sailObject != null)
                foreach (var r in sh.m_sailObject.GetComponentsInChildren<Renderer>(true))
                    r.sharedMaterials = r.sharedMaterials.Select(m =>
                    {
                        if (m == null) return m;
                        // Copies each sail material so the shared VikingShip materials keep their
                        // look. It then tints the copy dark green-grey and keeps its alpha.
                        var c = new Material(m) { name = m.name + "_hf_draugr" };
                        if (c.HasProperty("_Color")) c.color = new Color(0.22f, 0.24f, 0.21f, c.color.a);
                        return c;
                    }).ToArray();
            go.AddComponent<GhostHelm>();
            return go;
        }

        internal static void SpawnGhost(SeaShip s, long untilMs)
        {
            var prefab = ZNetScene.instance?.GetPrefab(GhostPrefab);
            if (prefab == null || s == null) return;
            // Comes in from upwind, up to sixty degrees off either side.
            var dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-60f, 60f), 0f) * -EnvMan.instance.GetWindDir();
            // Falls back to the ship's right side when the flattened wind direction is near zero.
            dir.y = 0; if (dir.sqrMagnitude < 0.01f) dir = s.transform.right; dir.Normalize();
            var pos = s.transform.position + dir * 110f;
            pos.y = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Requires at least 8 m of water at the spawn point 110 m out.
            if (Depth(pos) < 8f) { Plugin.Log.LogInfo("[Seafaring] draugr longship: no open water there"); return; }
            // Spawns facing back towards the target ship.
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-dir));
            var z = go.GetComponent<ZNetView>()?.GetZDO(); if (z == null) return;
            z.Set(ZGhost, true); z.Set(ZGhostUntil, untilMs); z.Set(ZGhostTarget, s.Z.m_uid);
            // Crew names and deck offsets are paired by index, four each.
            var crew = new[] { "Draugr_Ranged", "Draugr_Ranged", "Draugr", "Draugr_Elite" };
            var places = new[] { new Vector3(-1f, 1.1f, 2.5f), new Vector3(1f, 1.1f, -1.5f), new Vector3(0.6f, 1.1f, 4.5f), new Vector3(-0.6f, 1.1f, -4f) };
            for (int i = 0; i < crew.Length; i++)
            {
                var cp = ZNetScene.instance.GetPrefab(crew[i]); if (cp == null) continue;
                var m = UnityEngine.Object.Instantiate(cp, go.transform.TransformPoint(places[i]), go.transform.rotation);
                var mz = m.GetComponent<ZNetView>()?.GetZDO();
                // Crew carry the ghost flag and expiry but no target, which is enough for
                // GhostCrew.
                if (mz != null) { mz.Set(ZGhost, true); mz.Set(ZGhostUntil, untilMs); }
                m.AddComponent<GhostCrew>();
            }
        }

        // Rowing at her target, then circling alongside.
        internal class GhostHelm : MonoBehaviour
        {
            private ZNetView nv; private Rigidbody rb; float nextCheck; ZDO target;
            void Awake() { nv = GetComponent<ZNetView>(); rb = GetComponent<Rigidbody>(); }
            void FixedUpdate()
            {
                // Only the owning client steers, so one client drives the physics.
                if (nv == null || !nv.IsValid() || !nv.IsOwner() || rb == null) return;
                var z = nv.GetZDO(); if (!z.GetBool(ZGhost)) return;
                // Every two seconds it re-reads the target and withdraws when the feature is off,
                // the target is gone, the expiry has passed or nobody is aboard the target.
                if (Time.time >= nextCheck)
                {
                    nextCheck = Time.time + 2;
                    target = ZDOMan.instance.GetZDO(z.GetZDOID(ZGhostTarget));
                    if (!SeafaringModule.Feature(SeafaringModule.SeaThreats) || target == null || SeaNet.Now * 1000.0 > z.GetLong(ZGhostUntil) || ShipActions.AboardPlayerIds(target).Count == 0)
                    { Plugin.Log.LogInfo("[Seafaring] draugr longship withdraws"); ZNetScene.instance.Destroy(gameObject); return; }
                }
                if (target == null) return;
                Vector3 to = target.GetPosition() - transform.position; to.y = 0;
                float dist = to.magnitude; if (dist < 0.1f) return;
                // Beyond 26 m it heads straight at the target. Closer in, it steers at right
                // angles to the target, which makes it circle.
                Vector3 want = dist > 26f ? to / dist : Vector3.Cross(Vector3.up, to / dist);
                float err = Vector3.SignedAngle(transform.forward, want, Vector3.up);
                // Turn strength grows with the heading error up to 45 degrees, where it reaches
                // full 0.6, and is damped by the current spin.
                rb.AddTorque(Vector3.up * (Mathf.Clamp(err / 45f, -1f, 1f) * 0.6f) - new Vector3(0f, rb.angularVelocity.y * 0.8f, 0f), ForceMode.Acceleration);
                // Feather the throttle: slower once alongside.
                Vector3 flat = rb.velocity; flat.y = 0f;
                // Forward push applies only while forward speed is below the cap: 6.5 when
                // approaching, 3 when alongside.
                float cap = dist > 26f ? 6.5f : 3f;
                if (Vector3.Dot(flat, transform.forward) < cap)
                    rb.AddForce(transform.forward * 1.6f, ForceMode.Acceleration);
            }
        }
        // A draugr outliving its ship's time folds back into the mist
        // rather than haunting the shore.
        internal class GhostCrew : MonoBehaviour
        {
            private ZNetView nv; float next;
            void Awake() { nv = GetComponent<ZNetView>(); }
            void Update()
            {
                // Checks every five seconds.
                if (Time.time < next) return; next = Time.time + 5;
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                var z = nv.GetZDO();
                // Gives 30000 ms (30 s) of grace past the expiry. A missing expiry reads as 0.
                if (z.GetBool(ZGhost) && SeaNet.Now * 1000.0 > z.GetLong(ZGhostUntil, 0) + 30000) ZNetScene.instance.Destroy(gameObject);
            }
        }
        /// <summary>
        /// Re-adds GhostCrew whenever a character whose ZDO carries the ghost flag wakes, so the
        /// timer also runs on clients that load the draugr later.
        /// </summary>
        [HarmonyPatch]
        internal static class CrewHook
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Character), "Awake")]
            private static void Awake(Character __instance)
            {
                var nv = __instance.GetComponent<ZNetView>(); var z = nv != null ? nv.GetZDO() : null;
                if (z != null && z.GetBool(ZGhost) && __instance.GetComponent<GhostCrew>() == null) __instance.gameObject.AddComponent<GhostCrew>();
            }
        }
    }

    // One half of the kraken scene: the arm takes the local player's hits
    // and reports them to the server.
    internal class KrakenArm : MonoBehaviour, IDestructible
    {
        internal SeaShip Ship;
        internal int Index;
        private float nextSend;
        private float pending;
        public DestructibleType GetDestructibleType() { return DestructibleType.Default; }
        public void Damage(HitData hit)
        {
            // Needs a ship with a ZDO to report against.
            if (Ship == null || Ship.Z == null || hit == null) return;
            var a = hit.GetAttacker();
            // Only the local player's hits count, so each client reports its own damage.
            if (a == null || a != Player.m_localPlayer) return;
            // Hits build up in pending and are sent at most every 0.55 seconds. Anything added
            // between sends rides along with the next hit that gets through.
            pending += hit.GetTotalDamage();
            if (Time.time < nextSend) return;
            nextSend = Time.time + 0.55f;   // our swing pace, cut off at our own end
            // Sends "index:damage" with one decimal in invariant culture, which the server parses
            // the same way: arm 2 with 37.25 sends "2:37.3".
            SeaNet.Request(Ship.Z.m_uid, "cut", Index + ":" + pending.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
            pending = 0f;
        }
    }
}
