/*
 * Keeps a ship's fittings (upgrades, figurehead trophy, name board, oars, pen with gate and
 * gangway, kraken arms) in step with values stored in the ship's ZDO. Server-sent RPCs are applied
 * only by the owner, which writes the ZDO and arms short timers for rowers, righting and grip;
 * FixedUpdate then applies those timers as forces and damage. Every client animates the gate,
 * oars, lanterns and arms each frame, and about every half second runs Look. Look compares the ZDO
 * against the shown* caches and builds or toggles art only for values that changed. Built art
 * hangs under one root that cancels the hull's scale. Hull body meshes are swapped for variant
 * meshes cached statically per source mesh and variant.
 */
using HarmonyLib;
using System.Collections.Generic;
using Ixrilio.Core;
using Ixrilio.Modules.Knarr;
using UnityEngine;

namespace Ixrilio.Modules.Sail
{
    /// <summary>
    /// Ship fittings carried by the hull itself: upgrades, the figurehead, the name board, the oars, the kraken arms,
    /// the pen. State is kept in the ship's ZDO and re-read on a timer.
    /// </summary>
    public class SeaShip : MonoBehaviour
    {
        /// <summary>
        /// Fetched in Awake; without a ZNetView that has a ZDO, or without a Ship, the component
        /// disables itself and never joins All.
        /// </summary>
        internal ZNetView nview;
        internal Ship ship;
        internal Rigidbody body;
        internal WearNTear wnt;
        /// <summary>
        /// Set once in Awake; Look, the per-frame animations, the pen riders and the gate-closing
        /// rule all run only when it is true.
        /// </summary>
        internal bool knarr;
        /// <summary>
        /// Bone chains of the four kraken arms, filled by KrakenArms; the parent of each list's
        /// first bone is the arm object that mask bit a toggles.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.Transform>[] arms = new System.Collections.Generic.List<UnityEngine.Transform>[4];


        /// <summary>
        /// Every instance that passed Awake's checks; OnDestroy removes it again, which is harmless
        /// for one never added.
        /// </summary>
        internal static readonly List<SeaShip> All = new List<SeaShip>();
        /// <summary>
        /// Time of the next Look; zero forces one on the next Update.
        /// </summary>
        private float nextLook;
        private bool built;
        /// <summary>
        /// Reads the player's private m_attachPoint through a Harmony field accessor, built once
        /// and shared by all ships.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, Transform> attachPointRef = AccessTools.FieldRefAccess<Player, Transform>("m_attachPoint");
        /// <summary>The player's attach point while attached, else null.</summary>
        internal static Transform AttachPoint(Player p) { try { return p != null && p.IsAttached() ? attachPointRef(p) : null; } catch (System.Exception e) { Diag.Quiet("Seafaring:attach", e); return null; } }

        /// <summary>
        /// Set only by the "rowers" RPC, clamped to 0..6, one per bench slot.
        /// </summary>
        internal int rowers;
        /// <summary>
        /// Rowers returns 0 once Time.time passes this, so a ship whose pings stop drops to no
        /// rowers within 7 seconds.
        /// </summary>
        internal float rowersUntil;   // each ping, so 0 once nobody is at an oar
        /// <summary>
        /// Deadlines and strengths written by RPC_Apply and read in FixedUpdate; crushAt spaces
        /// crush hits two seconds apart.
        /// </summary>
        internal float rightUntil, gripUntil, gripDrag, gripCrush, crushAt;
        /// <summary>
        /// -1 until Start captures the unmodified values; Look always scales from these bases, so
        /// repeated mask changes never compound.
        /// </summary>
        private float baseHp = -1f, baseSail = -1f;

        private Transform plankOut;
        /// <summary>
        /// One attach transform per bench slot; SeatOf matches a player's attach point against
        /// these by reference.
        /// </summary>
        internal Transform[] seatAttach = new Transform[6];

        private Transform root;
        private GameObject gShields;
        private GameObject gAwning, gLanterns, gStand, gBoard, gPen, gPlank, gBenches, gTrophy;
        private GameObject gKraken, gStowed, gMast;
        private BoxCollider awningRoof;
        private Transform gate;
        private GameObject plankStowed;             // carried onboard, lies in the hold
        private Rigidbody plankBody;
        /// <summary>
        /// Per-slot arrays indexed like SailRules.SeatNode and OarNode; slots 0-2 count as one side
        /// and 3-5 as the other in AnimateOars.
        /// </summary>
        private Transform[] oars = new Transform[6];
        private Transform[] stowedOars = new Transform[6];
        private GameObject[] seats = new GameObject[6];
        private readonly List<Light> lights = new List<Light>();
        private readonly List<Transform> flames = new List<Transform>();
        private readonly List<Collider> plankCols = new List<Collider>();
        private readonly List<TMPro.TextMeshPro> nameTexts = new List<TMPro.TextMeshPro>();
        private bool boardUses, krakS;

        /// <summary>
        /// Last values Look applied; they start outside what Look normally computes, so the first
        /// pass treats each value as changed and applies it.
        /// </summary>
        private int shownMask = -1, shownFig = int.MinValue, shownPen = -1, shownKrak = -1, shownHull = -1, shownMast = -1;
        /// <summary>
        /// Null until a title is applied; Board resets it so new text objects are filled on the
        /// next Look.
        /// </summary>
        private string shownName;
        /// <summary>
        /// Both start false, so benches and the name board are built only once they are first
        /// wanted.
        /// </summary>
        private bool shownSeats, shownBoardMesh;
        private float gateT, gateTarget;            // 0 closed, 1 open: the gate swing
        private bool snapStand, snapPen, snapCrutch, snapFish;  // snappoints taken as built, only fittings
        private int snapKids = -1;                  // the hull's children when it last re-warned
        /// <summary>
        /// Static, so the shared-vertex warning is logged once per process across all ships.
        /// </summary>
        private static bool s_bossWarned;

        // the hull's original body meshes, restored when no variant is shown
        private Dictionary<MeshFilter, Mesh> hullOrig;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            ship = GetComponent<Ship>();
            body = GetComponent<Rigidbody>();
            wnt = GetComponent<WearNTear>();
            // Disabled here, the component never registers the RPC or joins All.
            if (nview == null || nview.GetZDO() == null || ship == null) { enabled = false; return; }
            knarr = SeafaringModule.IsKnarr(ship);
            // Every instance registers the handler, but RPC_Apply acts only on the owner.
            nview.Register<ZPackage>("HF_SF_Apply", RPC_Apply);
            All.Add(this);
        }

        private void Start()
        {
            // Runs after Awake, before Look has multiplied anything, so these are the prefab
            // values.
            if (wnt != null) baseHp = wnt.m_health;
            if (ship != null) baseSail = ship.m_sailForceFactor;
        }

        private void OnDestroy() => All.Remove(this);

        internal static void RefreshAll()
        {
            // Copies All so the loop survives instances being added or removed meanwhile; the bool
            // test skips destroyed ones.
            foreach (SeaShip s in All.ToArray()) if (s) s.nextLook = 0f;
        }

        /// <summary>
        /// Null when the view is invalid; callers test it before reading state.
        /// </summary>
        internal ZDO Z => nview != null && nview.IsValid() ? nview.GetZDO() : null;
        internal bool Anchored => Z != null && Z.GetBool(SeafaringModule.ZAnchor, false);

        // ==================================================================== RPC (owner)
        private void RPC_Apply(long sender, ZPackage pk)
        {
            // Only server-sent packages are accepted, and only the owner writes the ZDO, so one
            // client applies each change.
            if (!ConfigSync.FromServer(sender) || !nview.IsOwner()) return;
            object[] a = SeaNet.ReadArgs(pk, out string tag);
            // Typed readers return 0, 0L, 0f or an empty string for a missing or wrongly typed
            // argument, so a short package never throws.
            int I(int i) => a.Length > i && a[i] is int v ? v : 0;
            long L(int i) => a.Length > i && a[i] is long v ? v : 0L;
            float F(int i) => a.Length > i && a[i] is float v ? v : 0f;
            string S(int i) => a.Length > i ? a[i] as string ?? "" : "";

            ZDO z = Z; if (z == null) return;
            switch (tag)
            {
                // The stored mask only gains bits: the request is cleaned, ORed into the stored
                // mask, and the result cleaned again before it is written.
                case "upg": z.Set(SeafaringModule.ZUpg, SailRules.CleanMask(z.GetInt(SeafaringModule.ZUpg, 0) | SailRules.CleanMask(I(0)))); break;   // add-only, clean or refused
                case "fig": z.Set(SeafaringModule.ZFig, I(0)); break;
                case "figt": z.Set(SeafaringModule.ZFigLast, L(0)); break;
                case "name": z.Set(SeafaringModule.ZName, S(0)); break;
                case "pen": z.Set(SeafaringModule.ZPen, true); break;
                // Opening is refused unless MayFold accepts the anchor state and current speed
                // (NaN when there is no body); closing is always written.
                case "gate": if (I(0) == 1 && !SailRules.MayFold(Anchored, body != null ? body.velocity.magnitude : float.NaN)) break; z.Set(SeafaringModule.ZGate, I(0) == 1); break;
                case "heal":
                    // Argument 1 is a token; a heal whose token equals the last one applied is
                    // ignored, so a resent package heals once.
                    long tok = L(1);
                    if (z.GetLong(SeafaringModule.ZRepLast, 0L) == tok || wnt == null) break;
                    // Current health defaults to full when unset, and the result is capped at
                    // full: e.g. full 1000, current 900, gain 250 stores 1000.
                    float hp = z.GetFloat(ZDOVars.s_health, wnt.m_health);
                    float gain = SailRules.PatchHp(hp, wnt.m_health, F(0));
                    float next = Mathf.Min(wnt.m_health, hp + gain);
                    z.Set(ZDOVars.s_health, next);
                    z.Set(SeafaringModule.ZRepLast, tok);
                    // Every peer is told the new health value.
                    nview.InvokeRPC(ZNetView.Everybody, "RPC_HealthChanged", next);
                    break;
                // A ping stays valid for 7 seconds, and a later ping both replaces the count and
                // renews the window.
                case "rowers": rowers = Mathf.Clamp(I(0), 0, 6); rowersUntil = Time.time + 7f; break;
                // The righting window is clamped to 0.5..6 seconds.
                case "right": rightUntil = Time.time + Mathf.Clamp(F(0), 0.5f, 6f); break;
                // Drag is clamped to 0..2, duration to 0..15 seconds, and crush to 0..0.006 of
                // full health per unit.
                case "grip": gripDrag = Mathf.Clamp(F(0), 0f, 2f); gripUntil = Time.time + Mathf.Clamp(F(1), 0f, 15f); gripCrush = Mathf.Clamp(F(2), 0f, 0.006f); break;
                // Only the low four bits are stored, one per kraken arm.
                case "krak": z.Set(Threats.ZKrak, I(0) & 0xF, false); break;
                case "ghost": if (SeafaringModule.Feature(SeafaringModule.SeaThreats)) Threats.SpawnGhost(this, L(0)); break;
            }
            // Any tag, known or not, forces a Look on the next Update.
            nextLook = 0f;
        }

        /// <summary>
        /// The pinged count applies only while the ping is fresh, crew rowing is enabled and the
        /// ship is a knarr; otherwise it is 0.
        /// </summary>
        internal int Rowers => Time.time < rowersUntil && SeafaringModule.Feature(SeafaringModule.CrewRowing) && knarr ? rowers : 0;

        // ==================================================================== physics (owner)
        private void FixedUpdate()
        {
            // Runs on every client before the owner check; an exception is logged quietly so it
            // cannot stop the physics below.
            if (knarr && Z != null) { try { PenRiders.Hold(this); } catch (System.Exception e) { Diag.Quiet("SeaShip:pen", e); } }
            // Everything below is owner-only physics.
            if (body == null || nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            if (Time.time < rightUntil && SeafaringModule.Feature(SeafaringModule.Righting))
            {
                // hull up-axis to world up as torque, damped: self-righting from any angle
                Vector3 err = Vector3.Cross(transform.up, Vector3.up);
                // The cross product's length is the sine of the tilt, plus one when upside down,
                // capped at 1: a 30° tilt gives 0.5, and anything past 90° gives full strength.
                float mag = Mathf.Clamp01(err.magnitude + (Vector3.Dot(transform.up, Vector3.up) < 0f ? 1f : 0f));
                // Upright or exactly capsized, the cross product vanishes; the forward axis then
                // supplies a direction, so a hull lying flat on its back still gets torque.
                if (err.sqrMagnitude < 1e-4f) err = transform.forward;
                // Acceleration mode ignores mass: up to 3.2 rad/s² toward upright, minus 0.8 times
                // the current spin as damping.
                body.AddTorque(err.normalized * (3.2f * mag) - body.angularVelocity * 0.8f, ForceMode.Acceleration);
                if (Vector3.Dot(transform.up, Vector3.up) > 0.9f) rightUntil = 0f;   // done once it's actually back
            }
            if (Time.time < gripUntil && gripDrag > 0f && SeafaringModule.Feature(SeafaringModule.SeaThreats))
            {
                // Only horizontal speed is braked, so vertical motion is left alone; with drag 1,
                // a 5 m/s drift is slowed at 5 m/s².
                Vector3 horiz = body.velocity; horiz.y = 0f;
                body.AddForce(-horiz * gripDrag, ForceMode.Acceleration);
                if (gripCrush > 0f && wnt != null && Time.time >= crushAt)
                {
                    crushAt = Time.time + 2f; // the grip squeezes the hull itself
                    HitData h = new HitData { m_point = transform.position, m_dir = Vector3.down };
                    // Each hit removes gripCrush × 2 of full health; at the 0.006 cap that is 1.2%
                    // every two seconds.
                    h.m_damage.m_damage = gripCrush * 2f * wnt.m_health;
                    wnt.Damage(h);
                }
            }
            if (knarr && Z != null && Z.GetBool(SeafaringModule.ZGate, false) && !Anchored)
                Z.Set(SeafaringModule.ZGate, false);    // the gate closes once the ship is unanchored
        }

        // ==================================================================== look + art (every client)
        private void Update()
        {
            // Nothing runs without a valid ZDO.
            if (Z == null) return;
            if (knarr)
            {
                AnimateGate();
                AnimateOars();
                Flicker();
                Writhe();
            }
            if (Time.time < nextLook) return;
            nextLook = Time.time + 0.5f;
            // The timer is already advanced, so a failing Look retries after half a second rather
            // than every frame.
            try { Look(); } catch (System.Exception e) { Diag.Quiet("SeaShip:look", e); }
        }

        /// <summary>Tags the hull's snappoints free or taken by the fittings, only when they or the hull's children change.</summary>
        private void SnapTags(bool stand, bool pen, bool crutches, bool fish)
        {
            // Skips the scan unless a flag changed or the hull gained or lost children, which
            // catches snappoints added later.
            if (stand == snapStand && pen == snapPen && crutches == snapCrutch && fish == snapFish && transform.childCount == snapKids) return;
            snapStand = stand; snapPen = pen; snapCrutch = crutches; snapFish = fish; snapKids = transform.childCount;
            foreach (Transform c in transform)
            {
                // Only children named hf_snap are touched; covered points lose the snappoint tag,
                // so building snaps only to the points the fittings leave free.
                if (c.name != "hf_snap") continue;
                Vector3 p = c.localPosition;
                bool free = SailRules.SnapFree(p.x, p.z, stand, pen, crutches, fish);
                c.tag = free ? "snappoint" : "Untagged";
            }
        }

        private void EnsureRoot()
        {
            // Built once per ship.
            if (root != null) return;
            root = new GameObject("hf_sf_fittings").transform;
            root.SetParent(transform, false);
            // The fittings stand in the ship's frame in metres, as the server measures it, on a scaled hull too.
            Vector3 hs = transform.localScale;
            // The inverse scale cancels the hull's local scale, so one unit under root is one
            // metre in ship space: a hull scaled 2 gets a root scale of 0.5.
            root.localScale = new Vector3(1f / hs.x, 1f / hs.y, 1f / hs.z);
            root.gameObject.layer = gameObject.layer;   // keep the hull's own layer
        }

        private void Look()
        {
            ZDO z = Z;
            bool on = SeafaringModule.On;
            if (!knarr) return;             // fittings only on the knarr
            EnsureRoot();
            // 0 when the module is off or upgrades are disabled, which hides every upgrade group.
            int mask = on && SeafaringModule.HullUpgrades.Value ? SailRules.CleanMask(z.GetInt(SeafaringModule.ZUpg, 0)) : 0;
            // Benches read the raw stored mask rather than mask, so they depend on CrewRowing and
            // not on HullUpgrades.
            bool seats = on && SeafaringModule.CrewRowing.Value && SailRules.Has(z.GetInt(SeafaringModule.ZUpg, 0), SailRules.Upg.Benches);

            // Groups are rebuilt or toggled only when the mask changes; Show creates a group on
            // first need and afterwards only sets its active state.
            if (mask != shownMask)
            {
                shownMask = mask;
                gShields = Show(gShields, "sea_shields", SailRules.Has(mask, SailRules.Upg.Shields));
                gAwning = Show(gAwning, "sea_awning", SailRules.Has(mask, SailRules.Upg.Awning));
                gLanterns = Show(gLanterns, "sea_lanterns", SailRules.Has(mask, SailRules.Upg.Lanterns));
                gStand = Show(gStand, "sea_figurehead", SailRules.Has(mask, SailRules.Upg.Figurehead));
                // The roof trigger and the lights are created once, after their group first
                // exists.
                if (gAwning != null && awningRoof == null) AwningRoof();
                if (awningRoof != null) awningRoof.enabled = SailRules.Has(mask, SailRules.Upg.Awning);
                if (gLanterns != null && lights.Count == 0) Lights();
                foreach (Light li in lights) if (li) li.enabled = SailRules.Has(mask, SailRules.Upg.Lanterns);
                // the figurehead stand gets its own use trigger
                if (gStand != null && gStand.GetComponentInChildren<StandUse>(true) == null)
                    Use<StandUse>("hf_sf_stand_use", SailRules.StandPos, new Vector3(0f, 0.9f, 0f), new Vector3(1f, 1.8f, 1f), gStand.transform);
                // Shields add 15% to the base: a base of 1000 becomes 1150 and returns to 1000
                // when the bit clears.
                if (wnt != null && baseHp > 0f) wnt.m_health = baseHp * (SailRules.Has(mask, SailRules.Upg.Shields) ? 1.15f : 1f);
                // SailMult scales the captured base factor, so it is never applied twice.
                if (ship != null && baseSail > 0f) ship.m_sailForceFactor = baseSail * SailRules.SailMult(mask);
            }
            // 0 without the figurehead bit, which makes Trophy remove any trophy.
            int fig = SailRules.Has(mask, SailRules.Upg.Figurehead) ? z.GetInt(SeafaringModule.ZFig, 0) : 0;
            if (fig != shownFig) { shownFig = fig; Trophy(fig); }

            // the board: name sign and ship desk, used by every feature that is run from it
            bool board = on && (SeafaringModule.ShipNames.Value || SeafaringModule.HullUpgrades.Value || SeafaringModule.FieldRepair.Value
                || SeafaringModule.LivestockPen.Value || SeafaringModule.CrewRowing.Value);
            // Board triggers are made once, one per SailRules.BoardPos entry, offset 0.9 m toward
            // the centreline by the sign of x; after that they are only toggled.
            if (board && !boardUses)
            {
                boardUses = true;
                foreach (float[] at in SailRules.BoardPos)
                    Use<BoardUse>("hf_sf_board_use", at, new Vector3(-Mathf.Sign(at[0]) * 0.9f, 0.35f, 0.35f), new Vector3(1.4f, 1f, 1.4f));
            }
            foreach (BoardUse u in root.GetComponentsInChildren<BoardUse>(true)) u.gameObject.SetActive(board);
            // Empty when names are disabled, which also hides the board mesh.
            string title = on && SeafaringModule.ShipNames.Value ? z.GetString(SeafaringModule.ZName, "") : "";
            bool named = !string.IsNullOrEmpty(title);
            // Text objects are made once, after the board group first exists.
            if (named != shownBoardMesh) { shownBoardMesh = named; gBoard = Show(gBoard, "sea_nameboard", named); if (named && nameTexts.Count == 0) Board(); }
            if (title != shownName) { shownName = title; foreach (TMPro.TextMeshPro tx in nameTexts) if (tx) tx.text = title; }
            if (seats != shownSeats) { shownSeats = seats; gBenches = Show(gBenches, "sea_benches", seats); gStowed = Show(gStowed, "sea_oars_stowed", seats); Seats(seats); }
            // The mast shows whenever upgrades are enabled, whatever bits are set.
            int mast = on && SeafaringModule.HullUpgrades.Value ? 1 : 0;
            if (mast != shownMast) { shownMast = mast; gMast = Show(gMast, "sea_mast", mast == 1); }
            // Shields select the rack variant and a name selects the board variant.
            HullVariant(SailRules.Has(mask, SailRules.Upg.Shields), named);
            // Set before KrakenArms below, which reads it when it first places the arms; Writhe
            // reads it every frame.
            krakS = SailRules.Has(mask, SailRules.Upg.Shields);

            // the livestock pen, with its gate and gangway
            int pen = on && SeafaringModule.LivestockPen.Value && z.GetBool(SeafaringModule.ZPen, false) ? 1 : 0;
            // Pen and gangway groups toggle together, and PenBuild wires or hides the moving
            // parts.
            if (pen != shownPen) { shownPen = pen; gPen = Show(gPen, "sea_pen", pen == 1); gPlank = Show(gPlank, "sea_gangplank", pen == 1); PenBuild(pen == 1); }
            // The gate can only open while the pen is shown; AnimateGate eases toward this target.
            gateTarget = pen == 1 && z.GetBool(SeafaringModule.ZGate, false) ? 1f : 0f;
            SnapTags(SailRules.Has(mask, SailRules.Upg.Figurehead), pen == 1, seats, mast == 1);

            // the kraken: four arms about the hull
            int krak = on && SeafaringModule.SeaThreats.Value ? z.GetInt(Threats.ZKrak, 0) : 0;
            if (krak != shownKrak) { shownKrak = krak; KrakenArms(krak); }
        }

        private GameObject Show(GameObject g, string group, bool show)
        {
            // Builds only when the group is wanted and missing; if SailArt.Group returns null, g
            // stays null and a later call tries again.
            if (show && g == null)
            {
                g = SailArt.Group(root, group);
                // colliders for every child but the moving plank and gate
                if (g != null) foreach (Transform c in g.transform) if (c.name != "sea_plank_out" && c.name != "sea_pen_gate") SailArt.Colliders(c.gameObject, c.name);
                VanillaArt.Dress(group, g);
            }
            if (g != null) g.SetActive(show);
            return g;
        }

        /// <summary>A trigger collider at a fitting, carrying a ship part component.</summary>
        private T Use<T>(string name, float[] at, Vector3 offset, Vector3 size, Transform parent = null) where T : Component
        {
            // The trigger is placed under root in ship metres, then reparented keeping its world
            // pose, so it follows a moving parent such as the gate.
            GameObject o = new GameObject(name);
            o.transform.SetParent(root, false);
            o.layer = LayerMask.NameToLayer("piece_nonsolid");
            o.transform.localPosition = new Vector3(at[0], at[1], at[2]) + offset;
            BoxCollider c = o.AddComponent<BoxCollider>();
            c.isTrigger = true;
            c.size = size;
            if (parent != null) o.transform.SetParent(parent, true);
            T t = o.AddComponent<T>();
            // Ship parts get a back-reference to this ship.
            if (t is ShipPart sp) sp.Ship = this;
            return t;
        }

        private static Vector3 V(float[] a) => new Vector3(a[0], a[1], a[2]);
        /// <summary>
        /// An all-zero quaternion is not a valid rotation, so it is replaced by identity.
        /// </summary>
        private static Quaternion Q(float[] a) { Quaternion q = new Quaternion(a[0], a[1], a[2], a[3]); return q.x == 0f && q.y == 0f && q.z == 0f && q.w == 0f ? Quaternion.identity : q; }

        private void AwningRoof()
        {
            GameObject go = new GameObject("hf_sf_awning_roof");
            go.layer = LayerMask.NameToLayer("vehicle");
            go.transform.SetParent(gAwning.transform, false);
            go.transform.localPosition = new Vector3(0f, 6.45f, -8.6f);
            awningRoof = go.AddComponent<BoxCollider>();
            awningRoof.isTrigger = true;
            awningRoof.size = new Vector3(7.2f, 0.12f, 4.6f);
        }

        // ==================================================================== the lanterns
        private void Lights()
        {
            foreach (string n in new[] { "sea_light_mast", "sea_light_bow", "sea_light_stern" })
            {
                HfmNode node = SailArt.Find(n);
                // A missing node is skipped, so fewer than three lights can exist.
                if (node == null) continue;
                GameObject lg = new GameObject("hf_sf_lantern_light");
                lg.transform.SetParent(gLanterns.transform, false);
                lg.transform.localPosition = V(node.Pos);
                Light l = lg.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = new Color(1f, 0.66f, 0.32f);
                l.range = 7f;
                l.intensity = 1.25f;
                l.shadows = LightShadows.None;
                l.renderMode = LightRenderMode.Auto;
                lights.Add(l);
                flames.Add(lg.transform);
            }
        }

        private void Flicker()
        {
            // Only while the lantern group is shown.
            if (lights.Count == 0 || gLanterns == null || !gLanterns.activeSelf) return;
            float t = Time.time;
            for (int i = 0; i < lights.Count; i++)
            {
                if (!lights[i]) continue;
                // Perlin noise keeps intensity near 1.15..1.27, each light on its own noise row (i
                // × 7.1), so they do not pulse together.
                lights[i].intensity = 1.15f + 0.12f * Mathf.PerlinNoise(t * 2.3f, i * 7.1f);
            }
        }

        // ==================================================================== the figurehead trophy
        private void Trophy(int hash)
        {
            // Any previous trophy is destroyed on each change, and a new one is built only when
            // the stand and item exist.
            if (gTrophy != null) Destroy(gTrophy);
            gTrophy = null;
            if (hash == 0 || gStand == null) return;
            HfmNode attach = SailArt.Find("sea_fig_attach");
            ObjectDB db = ObjectDB.instance;
            // The hash is looked up as an item prefab in the ObjectDB.
            GameObject src = db != null ? db.GetItemPrefab(hash) : null;
            if (attach == null || src == null) return;
            // copied from the prefab's "attach" child, or the prefab itself
            Transform trophySpine = src.transform.Find("attach") ?? src.transform;
            gTrophy = new GameObject("hf_sf_trophy");
            gTrophy.transform.SetParent(gStand.transform, false);
            gTrophy.transform.localPosition = V(attach.Pos);
            gTrophy.transform.localRotation = Quaternion.identity;
            // Only MeshFilter and MeshRenderer pairs are copied, sharing mesh and materials, so
            // scripts and colliders of the item are left behind.
            foreach (MeshFilter mf in trophySpine.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer rend = mf.GetComponent<MeshRenderer>();
                if (rend == null || mf.sharedMesh == null) continue;
                GameObject piece = new GameObject(mf.name) { layer = gameObject.layer };
                piece.transform.SetParent(gTrophy.transform, false);
                // Each piece keeps its pose relative to the spine and carries its world scale.
                piece.transform.localPosition = trophySpine.InverseTransformPoint(mf.transform.position);
                piece.transform.localRotation = Quaternion.Inverse(trophySpine.rotation) * mf.transform.rotation;
                piece.transform.localScale = mf.transform.lossyScale;
                piece.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                piece.AddComponent<MeshRenderer>().sharedMaterials = rend.sharedMaterials;
            }
            // size the trophy to a standard length and stand its base on the attach mark
            Bounds bounds = new Bounds(gTrophy.transform.position, Vector3.zero);
            bool first = false;
            // Bounds cover every copied renderer; the first one seeds them.
            foreach (Renderer r in gTrophy.GetComponentsInChildren<Renderer>()) { if (!first) { bounds = r.bounds; first = true; } else bounds.Encapsulate(r.bounds); }
            float longest = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            // Scales the longest side to 0.55 m within 0.2× to 3×: a 1.1 m trophy is halved, and a
            // 0.1 m one is capped at 3×, giving 0.3 m.
            if (longest > 0.001f) gTrophy.transform.localScale *= Mathf.Clamp(0.55f / longest, 0.2f, 3f);
            first = false;
            // Bounds are measured again after scaling.
            foreach (Renderer r in gTrophy.GetComponentsInChildren<Renderer>()) { if (!first) { bounds = r.bounds; first = true; } else bounds.Encapsulate(r.bounds); }
            // Shifts along the stand's up axis so the lowest point sits at the attach mark's
            // height.
            if (first) gTrophy.transform.position += gStand.transform.up * (gStand.transform.TransformPoint(V(attach.Pos)).y - bounds.min.y);
        }

        // ==================================================================== the nameboard
        private void Board()
        {
            // one carved face each side of the board
            foreach (string n in new[] { "sea_name_p", "sea_name_s" })
            {
                HfmNode node = SailArt.Find(n);
                if (node == null || gBoard == null) continue;
                Vector3 p = V(node.Pos);
                // The node's facing is flattened to the horizontal plane.
                Vector3 fwd = Q(node.Rot) * Vector3.forward;
                fwd.y = 0f;
                // Flipped when it points to the same side as the board's position, so each face's
                // forward points toward the centreline.
                if (fwd.x * p.x > 0f) fwd = -fwd;
                GameObject g = new GameObject("hf_sf_name") { layer = gameObject.layer };
                g.transform.SetParent(gBoard.transform, false);
                g.transform.localPosition = p;
                g.transform.localRotation = Quaternion.LookRotation(fwd.normalized, Vector3.up);
                TMPro.TextMeshPro t = g.AddComponent<TMPro.TextMeshPro>();
                // Falls back to the component's own font when the theme has none.
                t.font = UI.Theme.Norse ?? t.font;
                t.alignment = TMPro.TextAlignmentOptions.Center;
                t.enableAutoSizing = true;
                t.fontSizeMin = 1.3f; t.fontSizeMax = 3f;
                t.rectTransform.sizeDelta = new Vector2(1.65f, 0.35f);
                t.color = new Color32(232, 194, 106, 255);
                t.outlineWidth = 0.2f; t.outlineColor = new Color32(42, 22, 8, 255);
                t.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                VanillaArt.CarvedBevel(t);
                nameTexts.Add(t);
            }
            // Forces Look to write the current title into the new texts.
            shownName = null;
        }

        // ==================================================================== rowing benches + oars
        private void Seats(bool on)
        {
            for (int i = 0; i < 6; i++)
            {
                if (on && seats[i] == null)
                {
                    // per-slot seat from the art's node, or the fallback position
                    HfmNode seat = SailArt.Find(SailRules.SeatNode[i]);
                    // Without an art node, the SeatPos x and z are used at a fixed height of 4.27.
                    float[] sp = seat != null ? seat.Pos : new[] { SailRules.SeatPos[i][0], 4.27f, SailRules.SeatPos[i][2] };
                    GameObject so = new GameObject("hf_sf_oar_" + i);
                    so.layer = LayerMask.NameToLayer("piece_nonsolid");
                    so.transform.SetParent(root, false);
                    // The trigger is raised 0.45 m and its attach lowered 0.45 m, so the seated
                    // point sits at the seat node.
                    so.transform.localPosition = V(sp) + new Vector3(0f, 0.45f, 0f);
                    seats[i] = so;
                    BoxCollider c = so.AddComponent<BoxCollider>();
                    c.isTrigger = true;
                    c.size = new Vector3(0.8f, 0.9f, 0.9f);
                    Transform att = new GameObject("hf_sf_oar_" + i + "_attach").transform;
                    att.SetParent(so.transform, false);
                    // The rider is turned 180° on the bench.
                    att.localPosition = new Vector3(0f, -0.45f, 0f); att.localRotation = Quaternion.Euler(0f, 180f, 0f);
                    Chair ch = so.AddComponent<Chair>();
                    ch.m_name = "Oar bench";
                    ch.m_inShip = true;
                    ch.m_attachPoint = att;
                    ch.m_useDistance = 2.2f;
                    ch.m_detachOffset = new Vector3(0f, 0.5f, -0.6f);
                    seatAttach[i] = att;
                    HfmNode oar = SailArt.Find(SailRules.OarNode[i]);
                    if (oar != null)
                    {
                        oars[i] = SailArt.Node(root, oar).transform;
                        VanillaArt.Oar(oars[i].gameObject);
                        oars[i].gameObject.SetActive(false);          // workers only, Update animates
                    }
                    // the stowed oar of the same slot
                    Transform st = gStowed != null ? gStowed.transform.Find("sea_oarstow_" + SailRules.SeatNode[i].Substring(9)) : null;
                    stowedOars[i] = st;
                }
                // Benches are never destroyed, only toggled; hiding them also hides any working
                // oar.
                if (seats[i] != null) seats[i].SetActive(on);
                if (!on && oars[i] != null) oars[i].gameObject.SetActive(false);
            }
        }

        internal int SeatOf(Player p)
        {
            Transform at = AttachPoint(p);
            if (at == null) return -1;
            // Matched by reference against the bench attach transforms, so slot numbers follow
            // seatAttach.
            for (int i = 0; i < 6; i++) if (seatAttach[i] == at) return i;
            return -1;
        }

        private void AnimateOars()
        {
            if (!shownSeats) return;
            // rowing speeds pull, backing water reverses the stroke
            Ship.Speed ss = ship.GetSpeedSetting();
            // Only Slow and Back make strokes; other settings hold the oars still.
            bool pull = ss == Ship.Speed.Slow || ss == Ship.Speed.Back;
            // About 0.55 strokes per second (1.1π rad/s), run backwards for Back.
            float base_ = Time.time * (ss == Ship.Speed.Back ? -1.1f : 1.1f) * Mathf.PI;
            for (int i = 0; i < 6; i++)
            {
                if (oars[i] == null || seatAttach[i] == null) continue;
                // Runs on every client: an oar is worked when a player is within 0.12 m of its
                // attach point, which in practice means seated there.
                bool working = Player.GetClosestPlayer(seatAttach[i].position, 0.12f) != null;
                if (oars[i].gameObject.activeSelf != working) oars[i].gameObject.SetActive(working);
                // Stowed and working oars always show opposite states.
                if (stowedOars[i] != null && stowedOars[i].gameObject.activeSelf == working) stowedOars[i].gameObject.SetActive(!working);
                if (!working) continue;
                // Slots 0-2 mirror slots 3-5.
                float side = i < 3 ? -1f : 1f;
                // Each slot lags the previous one by 0.15 rad, so the strokes ripple.
                float ph = base_ + i * 0.15f;
                // Yaw sweeps ±22°; roll lifts up to 7° during half the cycle and sits at -4° when
                // not pulling.
                float yaw = pull ? Mathf.Sin(ph) * 22f : 0f;
                float roll = pull ? Mathf.Max(0f, Mathf.Cos(ph)) * 7f : -4f;   // feathered on recovery
                oars[i].localRotation = Quaternion.Euler(0f, yaw * side, roll * side);
            }
        }

        // ==================================================================== gate and gangway
        private void PenBuild(bool on)
        {
            // Hides only the gangway body; the pen and plank groups are already hidden by Show.
            if (!on) { if (plankBody != null) plankBody.gameObject.SetActive(false); return; }
            // After the first build, showing again snaps the gate to its target pose without
            // animating.
            if (plankBody != null) { plankBody.gameObject.SetActive(true); gateT = gateTarget; PoseGate(); return; }
            gate = gPen != null ? gPen.transform.Find("sea_pen_gate") : null;
            // Given its collider here, after Show skipped it.
            if (gate != null) SailArt.Colliders(gate.gameObject, "sea_pen_gate");    // its solid swings with it
            plankOut = gPlank != null ? gPlank.transform.Find("sea_plank_out") : null;
            Transform stw = gPlank != null ? gPlank.transform.Find("sea_plank_stowed") : null;
            plankStowed = stw != null ? stw.gameObject : null;
            // carried across the hold: one solid along its length
            if (plankStowed != null)
            {
                GameObject w = new GameObject("sea_plank_stowed_walk") { layer = gameObject.layer };
                w.transform.SetParent(plankStowed.transform, false);
                // A 6 m long, 0.9 m wide walkable solid along the stowed plank.
                w.transform.localPosition = new Vector3(1.9f, 3.865f, 0.2f);
                w.AddComponent<BoxCollider>().size = new Vector3(0.9f, 0.13f, 6f);
            }
            // the gangway rides on its own kinematic body, its colliders ignoring the hull's
            GameObject pb = new GameObject("hf_sf_plank_body");
            pb.layer = LayerMask.NameToLayer("piece");
            pb.transform.SetParent(root, false);
            plankBody = pb.AddComponent<Rigidbody>();
            plankBody.isKinematic = true;
            plankBody.interpolation = RigidbodyInterpolation.None;
            if (plankOut != null)
            {
                // Moved under the kinematic body, keeping its world pose.
                plankOut.SetParent(pb.transform, true);
                foreach (BoxCollider bc in SailArt.Colliders(plankOut.gameObject, "sea_plank_out")) { bc.gameObject.layer = pb.layer; plankCols.Add(bc); }
                foreach (Collider c in GetComponentsInChildren<Collider>(true))
                    if (!c.isTrigger && c.attachedRigidbody != plankBody) foreach (Collider pc in plankCols) Physics.IgnoreCollision(pc, c, true);
            }
            Use<GateUse>("hf_sf_gate_use", new[] { 3.1f, 3.8f, -1.45f }, new Vector3(0f, 0.9f, 0f), new Vector3(1.2f, 1.8f, 0.8f), gPen != null ? gPen.transform : null);   // on the gate itself, whatever its rotation
            Use<GateUse>("hf_sf_plank_use", new[] { 6f, 5.1f, -2.1f }, new Vector3(0f, 0.5f, 0f), new Vector3(0.8f, 1.2f, 1.2f), gPlank != null ? gPlank.transform : null);     // the gangway's tip
            // The gate pose starts at its target, so building never plays a swing.
            gateT = gateTarget;
            PoseGate();
        }

        private void AnimateGate()
        {
            if (gate == null && plankOut == null) return;
            // Idle once the target is reached.
            if (Mathf.Approximately(gateT, gateTarget)) return;
            // Moves at 1/1.8 per second, so a full swing takes 1.8 seconds.
            gateT = Mathf.MoveTowards(gateT, gateTarget, Time.deltaTime / 1.8f);
            PoseGate();
        }

        private void PoseGate()
        {
            // Smoothstep easing of gateT.
            float u = gateT * gateT * (3f - 2f * gateT);
            // The gate reaches its full -90° at u = 0.625 (1/1.6) and holds there.
            if (gate != null) gate.localRotation = Quaternion.Euler(0f, -90f * Mathf.Clamp01(u * 1.6f), 0f);
            if (plankOut != null)
            {
                float v = Mathf.Clamp01((u - 0.25f) / 0.75f);       // the gate opens, then the board lowers
                // The out plank shows as soon as the gate starts moving, and the stowed plank only
                // when fully closed.
                plankOut.gameObject.SetActive(gateT > 0.001f);
                // Rotates about local z from 90° to -20°: gateT 0.5 gives u 0.5, v ≈ 0.333 and
                // about 53°, while the gate already stands at -72°.
                plankOut.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(90f, -20f, v));
            }
            if (plankStowed != null) plankStowed.SetActive(gateT < 0.001f);
            // walkable only when laid
            bool down = gateT > 0.98f;
            foreach (Collider c in plankCols) if (c) c.enabled = down;
        }

        // ==================================================================== krakenarms
        private void KrakenArms(int mask)
        {
            // Built once, on the first non-zero mask; after that it is only toggled.
            if (mask != 0 && gKraken == null)
            {
                gKraken = new GameObject("hf_sf_kraken");
                gKraken.layer = LayerMask.NameToLayer("hitbox");
                gKraken.transform.SetParent(root, false);
                // A kinematic body gathers the arms' capsules into one compound.
                Rigidbody rb = gKraken.AddComponent<Rigidbody>();
                rb.isKinematic = true;
                // At most four arms, and no more than SailRules.KrakenBase holds.
                for (int a = 0; a < 4 && a < SailRules.KrakenBase.Length; a++)
                {
                    // one chain of 8 bones per arm, capsules tapering to the tip
                    GameObject ao = new GameObject("arm_" + a);
                    ao.layer = gKraken.layer;
                    ao.transform.SetParent(gKraken.transform, false);
                    KrakenArm kc = ao.AddComponent<KrakenArm>();
                    kc.Ship = this;
                    kc.Index = a;
                    arms[a] = new List<Transform>();
                    Transform prev = ao.transform;
                    // The base comes from the shielded or plain table according to krakS; Writhe
                    // resets it every frame.
                    ao.transform.localPosition = V(krakS ? SailRules.KrakenBaseS[a] : SailRules.KrakenBase[a]);
                    ao.transform.localRotation = Quaternion.AngleAxis(SailRules.KrakenYaw[a], Vector3.up);
                    for (int i = 0; i < 8; i++)
                    {
                        Transform bone = new GameObject("bone_" + i).transform;
                        bone.gameObject.layer = gKraken.layer;
                        bone.SetParent(prev, false);
                        // Bones chain upward, each 1.25 m along its parent's local Y.
                        bone.localPosition = i == 0 ? Vector3.zero : new Vector3(0f, 1.25f, 0f);
                        // Radius tapers from 0.67 at the root to about 0.16 at bone 7.
                        float r = 0.62f * Mathf.Pow(1f - i / 8f, 0.85f) + 0.05f;
                        CapsuleCollider c = bone.gameObject.AddComponent<CapsuleCollider>();
                        c.direction = 1;                            // local Y
                        // The height grows by r so neighbouring capsules overlap at the joints.
                        c.height = 1.25f + r;
                        c.radius = r * 0.9f;
                        c.center = new Vector3(0f, 1.25f * 0.5f, 0f);
                        arms[a].Add(bone);
                        prev = bone;
                    }
                    // A positive KrakenSide picks the L tentacle mesh, skinned to this arm's
                    // bones.
                    SailArt.Skinned(ao.transform, "sea_tentacle_" + (SailRules.KrakenSide[a] > 0 ? "L" : "R") + "0", arms[a].ToArray(), gameObject.layer);
                }
                // no solid of the hull touches the arms
                foreach (Collider hull in GetComponentsInChildren<Collider>(true))
                    if (!hull.isTrigger && hull.attachedRigidbody != rb)
                        foreach (Collider arm in gKraken.GetComponentsInChildren<Collider>(true)) Physics.IgnoreCollision(arm, hull, true);
            }
            if (gKraken == null) return;
            // The whole kraken shows with any bit set, and each arm by its own bit: mask 0b0101
            // shows arms 0 and 2.
            gKraken.SetActive(mask != 0);
            for (int a = 0; a < 4; a++)
                if (arms[a] != null && arms[a].Count > 0) arms[a][0].parent.gameObject.SetActive((mask & (1 << a)) != 0);
        }

        private void Writhe()
        {
            if (gKraken == null || !gKraken.activeSelf) return;
            float t = Time.time;
            // Both tables follow krakS, so shields changing after the build still move and bend
            // the arms.
            float[][] baseAt = krakS ? SailRules.KrakenBaseS : SailRules.KrakenBase;
            float[][] bends = krakS ? SailRules.KrakenBendsS : SailRules.KrakenBends;
            for (int a = 0; a < 4; a++)
            {
                List<Transform> arm = arms[a];
                if (arm == null || arm.Count == 0) continue;
                float side = SailRules.KrakenSide[a];
                arm[0].parent.localPosition = V(baseAt[a]);
                for (int i = 0; i < arm.Count; i++)
                {
                    // Sway grows toward the tip, from 0.6° at the root to 3.05° at bone 7,
                    // phase-shifted per arm and bone so a wave runs along the arm.
                    float sway = Mathf.Sin(t * 1.3f + a * 1.7f + i * 0.6f) * (0.6f + 0.35f * i);
                    // Curl about local z is the table bend plus half the sway, mirrored by side;
                    // the full sway acts about local x. Each bends row needs an entry per bone.
                    arm[i].localRotation = Quaternion.AngleAxis(side * (bends[a][i] + sway * 0.5f), Vector3.forward) * Quaternion.AngleAxis(sway, Vector3.right);
                }
            }
        }

        // ==================================================================== hull variants
        /// <summary>Swaps the hull body meshes for the variant of the rack and board state; 0 restores the originals.</summary>
        private void HullVariant(bool rack, bool board)
        {
            // Rack only gives 1, board only 2, both 3, and neither 0.
            int v = (rack ? 1 : 0) | (board ? 2 : 0);
            if (v == shownHull) return;
            shownHull = v;
            // Originals are collected once: the ship's LOD body meshes, excluding cutout ones.
            if (hullOrig == null)
            {
                hullOrig = new Dictionary<MeshFilter, Mesh>();
                foreach (MeshFilter mf in GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh mesh = mf.sharedMesh;
                    if (mesh == null || !mesh.name.StartsWith("hf_knarr_body_LOD", System.StringComparison.Ordinal) || mesh.name.Contains("cutout")) continue;
                    hullOrig[mf] = mesh;
                }
            }
            foreach (KeyValuePair<MeshFilter, Mesh> kv in hullOrig)
            {
                if (kv.Key == null) continue;
                try
                {
                    // The matrix maps the filter's local space into ship space for HullMesh; a
                    // null result keeps the original mesh.
                    kv.Key.sharedMesh = v != 0 ? HullMesh(kv.Value, transform.worldToLocalMatrix * kv.Key.transform.localToWorldMatrix, v) ?? kv.Value : kv.Value;
                }
                catch (System.Exception e)
                {
                    // On failure, that filter reverts to its original mesh.
                    Diag.Quiet("SeaShip:hull", e);
                    kv.Key.sharedMesh = kv.Value;
                }
            }
        }

        internal UnityEngine.Vector3 LocalOf(UnityEngine.Vector3 world) => transform.InverseTransformPoint(world);

        /// <summary>Hull variant meshes, shared across ships by (source, variant).</summary>
        private static readonly Dictionary<long, Mesh> s_hullVar = new Dictionary<long, Mesh>();

        private static Mesh HullMesh(Mesh src, Matrix4x4 toShip, int v)
        {
            // Instance ID shifted 8 bits and ORed with the variant (0..3), so each source mesh has
            // its own set of variants.
            long key = ((long)src.GetInstanceID() << 8) | (uint)v;
            // A cached mesh is reused unless it has been destroyed.
            if (s_hullVar.TryGetValue(key, out Mesh mesh) && mesh != null) return mesh;
            // Vertices cannot be read from a non-readable mesh, so the caller keeps the original.
            if (!src.isReadable) return null;
            Vector3[] vs = src.vertices, ns = src.normals;
            int n = vs.Length;
            float[][] wp = new float[n][];
            // Vertices go into ship space, where the SailStrip tests work.
            for (int i = 0; i < n; i++) { Vector3 q = toShip.MultiplyPoint3x4(vs[i]); wp[i] = new[] { q.x, q.y, q.z }; }
            int[][] tris = new int[src.subMeshCount][];
            for (int sm = 0; sm < tris.Length; sm++) tris[sm] = src.GetTriangles(sm);
            // Edits go to a copy, so the shared source mesh is never changed.
            Mesh m = Object.Instantiate(src);
            m.name = src.name + "_hf_sea" + v;               // never overwrite a shared mesh
            // Bosses are moved only for the board variant and only on LOD0.
            if ((v & 2) != 0 && src.name.Contains("LOD0"))
            {
                // boss triangles move with their boss; a vertex shared with the planks leaves them all in place
                int[] boss = new int[n];
                bool[] plank = new bool[n];
                for (int i = 0; i < n; i++) boss[i] = -1;
                foreach (int[] tr in tris)
                    for (int t = 0; t + 2 < tr.Length; t += 3)
                    {
                        // BossTri returns a boss index, or a negative value for plank triangles.
                        int b = SailStrip.BossTri(wp[tr[t]], wp[tr[t + 1]], wp[tr[t + 2]]);
                        for (int c = 0; c < 3; c++) { if (b >= 0) boss[tr[t + c]] = b; else plank[tr[t + c]] = true; }
                    }
                bool shared = false;
                // A vertex used by both a boss and a plank would tear the mesh if moved, so any
                // such vertex cancels all boss moves.
                for (int i = 0; i < n; i++) if (boss[i] >= 0 && plank[i]) shared = true;
                if (shared)
                {
                    if (!s_bossWarned)
                    {
                        s_bossWarned = true;
                        Plugin.Log.LogWarning("[Seafaring] hull bosses share vertices with the planks: left in place");
                    }
                }
                else
                {
                    // Each boss vertex is moved in ship space and mapped back into mesh space.
                    Matrix4x4 back = toShip.inverse;
                    for (int i = 0; i < n; i++)
                    {
                        if (boss[i] < 0) continue;
                        SailStrip.Move(boss[i], wp[i][0], wp[i][1], wp[i][2], out float x, out float y, out float z);
                        vs[i] = back.MultiplyPoint3x4(new Vector3(x, y, z));
                        if (ns != null && ns.Length == n)
                        {
                            Vector3 nn = toShip.MultiplyVector(ns[i]);
                            SailStrip.Turn(boss[i], nn.x, nn.y, nn.z, out x, out y, out z);
                            // Normals are turned the same way and renormalised, and are set only
                            // when their count matches the vertices.
                            ns[i] = back.MultiplyVector(new Vector3(x, y, z)).normalized;
                        }
                    }
                    m.vertices = vs;
                    if (ns != null && ns.Length == n) m.normals = ns;
                }
            }
            // The rack variant strips shield triangles per submesh; bounds are recalculated once
            // afterwards rather than on each SetTriangles.
            if ((v & 1) != 0) { int[][] t2 = SailStrip.StripShields(wp, tris); for (int sm = 0; sm < t2.Length; sm++) m.SetTriangles(t2[sm], sm, false); }
            m.RecalculateBounds();
            // Passing false keeps the CPU copy, so the variant stays readable.
            m.UploadMeshData(false);
            // The variant is cached under its key and returned.
            return s_hullVar[key] = m;
        }
    }
}
