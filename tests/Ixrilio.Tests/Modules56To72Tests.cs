/*
 * Registers a small set of test prefabs, then drives one gameplay module per test through the real
 * engine types and checks what each module visibly changes. Modules56To72Content adds a hoe with a
 * levelling road piece, a wood item with a log mesh, a hammer, a chest, a saddled-capable lox,
 * five crafting stations and a heated kiln; the tests look these up by name from ZNetScene or
 * ObjectDB. A test boots a world, switches a module on, feeds it input through RPCs, key presses,
 * console commands or reflection calls, asserts the result, and then undoes its changes in a
 * finally block. The helpers share static state: Aim fills the solid list that the Hit prefix
 * reads and patches Physics.Raycast, so its handle must be disposed to empty the list and remove
 * the patch. Private fields are read by name through AccessTools, so renaming any of them in the
 * modules or the game breaks these tests at run time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace Ixrilio.Tests
{
    /// <summary>The hoe with the level-ground operation the terrain modules use.</summary>
    public class Modules56To72Content : IWorldContent
    {
        /// <summary>
        /// Each optional addition is guarded by a check for something only this method adds: a null
        /// build table, a missing mesh, a missing saddle, a missing light, or a road already
        /// listed. Running Register again over the same prefabs therefore does not stack duplicate
        /// children or list entries.
        /// </summary>
        public void Register(ObjectDB db, ZNetScene scene)
        {
            var hoe = Content.Item(db, scene, "Hoe", ItemDrop.ItemData.ItemType.Tool, 1);
            // Reuses the hoe's existing build table or adds a PieceTable component and stores it
            // in the shared item data, so the hoe and its ghost preview use the same table.
            var table = hoe.m_itemData.m_shared.m_buildPieces ?? (hoe.m_itemData.m_shared.m_buildPieces = hoe.gameObject.AddComponent<PieceTable>());
            // The road piece's TerrainOp levels a 2 m radius; the TerrainTools test raises this
            // shared setting to 20 m to go over the server limit and sets it back to 2 m.
            var road = Content.Prefab(scene, "mud_road_v2", typeof(Piece), typeof(TerrainOp));
            var op = road.GetComponent<TerrainOp>().m_settings;
            op.m_level = true;
            op.m_levelRadius = 2f;
            // The Contains check keeps the road from appearing twice in the hoe's piece list when
            // Register runs more than once.
            if (!table.m_pieces.Contains(road)) table.m_pieces.Add(road);

            var wood = Content.Item(db, scene, "Wood");
            // The wood model is added only once; the Storehouse test later expects the crib's
            // contents display to show a mesh named "log", which comes from here.
            if (wood.GetComponentInChildren<MeshFilter>(true) == null)
            {
                var model = new GameObject("log");
                model.transform.SetParent(wood.transform, false);
                // The mesh has a name and bounds of 0.3 × 0.3 × 1.5 but no vertices, which is
                // enough for code that reads its name or size.
                model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "log", bounds = new Bounds(Vector3.zero, new Vector3(0.3f, 0.3f, 1.5f)) };
                model.AddComponent<MeshRenderer>();
            }
            var hammer = Content.Item(db, scene, "Hammer", ItemDrop.ItemData.ItemType.Tool, 1);
            if (hammer.m_itemData.m_shared.m_buildPieces == null) hammer.m_itemData.m_shared.m_buildPieces = hammer.gameObject.AddComponent<PieceTable>();
            Content.Prefab(scene, "piece_chest_wood", typeof(Piece), typeof(WearNTear), typeof(Container));
            Content.Item(db, scene, "Resin");
            Content.Prefab(scene, "CargoCrate", typeof(Container));

            var lox = Content.Prefab(scene, "Lox", typeof(Rigidbody), typeof(BoxCollider), typeof(Character), typeof(MonsterAI), typeof(Tameable), typeof(Procreation));
            var tame = lox.GetComponent<Tameable>();
            // A null saddle marks a lox prefab that has not been set up yet, so every setting in
            // this block is applied once.
            if (tame.m_saddle == null)
            {
                lox.GetComponent<ZNetView>().m_persistent = true;
                lox.GetComponent<Character>().m_name = "Lox";
                // The 4 × 8 × 6 collider is the box that Aim makes rays hit in the Tamer tests, so
                // pressing a key while "looking at" the lox finds it.
                lox.GetComponent<BoxCollider>().size = new Vector3(4f, 8f, 6f);
                tame.m_startsTamed = true;
                tame.m_commandable = true;
                // The saddle child starts inactive; the Tamer tests fit it by sending the
                // AddSaddle RPC to an instance.
                var seat = new GameObject("saddle");
                seat.transform.SetParent(lox.transform, false);
                seat.SetActive(false);
                tame.m_saddle = seat.AddComponent<Sadle>();
                var breed = lox.GetComponent<Procreation>();
                // The offspring prefab carries only a Character. With an update interval of 1000 s
                // the breeding test calls Procreate and Replay itself, and moves the clock by ten
                // of these intervals for the catch-up case.
                breed.m_offspring = Content.Prefab(scene, "Lox_Calf", typeof(Character));
                breed.m_pregnancyChance = 0f;
                breed.m_updateInterval = 1000f;
            }

            // These five station names are the ones the StationScale test expects to find at half
            // scale.
            foreach (var station in new[] { "windmill", "blastfurnace", "charcoal_kiln", "smelter", "eitrrefinery" })
                Content.Prefab(scene, station, typeof(Piece));
            // Fetched again by name so the kiln gets a light child on top of the Piece it received
            // in the loop.
            var kiln = Content.Prefab(scene, "charcoal_kiln");
            if (kiln.GetComponentInChildren<Light>(true) == null)
            {
                var glow = new GameObject("fire");
                glow.transform.SetParent(kiln.transform, false);
                // Light range 6 and heat-area radius 4 are the base values the StationScale test
                // reads back to check how a resize treats each of them.
                glow.AddComponent<Light>().range = 6f;
                glow.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
                glow.AddComponent<SphereCollider>().radius = 4f;
            }
        }
    }

    /// <summary>Tests of the modules that Plugin.Awake registers 56th to 72nd (TerrainTools to TerrainEditCap).</summary>
    public class Modules56To72Tests
    {
        // ---- helpers ----

        static T Get<T>(object o, string field) => (T)AccessTools.Field(o.GetType(), field).GetValue(o);

        /// <summary>A connected player with a character ZDO that carries its player id.</summary>
        static (ZNetPeer peer, ZDO body) Remote(long uid, long playerId, Vector3 at)
        {
            // Creates the connected peer and a character ZDO hashed as "Player" that carries the
            // given player id. Pointing the peer's m_characterID at that ZDO lets server-side code
            // get from a sender's peer to its player id and position.
            var peer = Boot.Peer(uid, "Remote" + uid);
            var body = ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode());
            body.Set(ZDOVars.s_playerID, playerId);
            peer.m_characterID = body.m_uid;
            return (peer, body);
        }

        /// <summary>
        /// Undoes Remote: the peer is disconnected before its character ZDO is destroyed.
        /// </summary>
        static void Drop(ZNetPeer peer, ZDO body)
        {
            ZNet.instance.Disconnect(peer);
            ZDOMan.instance.DestroyZDO(body);
        }

        /// <summary>
        /// Shared by Aim and Hit. While it is empty Hit lets the real raycast run; Aim fills it and
        /// its undo clears it.
        /// </summary>
        static readonly List<Collider> solid = new List<Collider>();

        /// <summary>A ray against the aimed colliders' boxes: the nearest face it enters.</summary>
        static bool Hit(Vector3 origin, Vector3 direction, float maxDistance, ref RaycastHit hitInfo, ref bool __result)
        {
            // Returning true from a Harmony prefix runs the original method, so with nothing aimed
            // the engine's own cast takes over.
            if (solid.Count == 0) return true;
            // Starts every aimed cast as a miss; a box found below sets it to true.
            __result = false;
            // Keeps the nearest entry face over all aimed colliders: a later box replaces the hit
            // only when its entry distance is shorter.
            foreach (var c in solid)
            {
                if (c == null) continue;
                Bounds b = c.bounds;
                // Slab method: [near, far] is the part of the ray, clipped to [0, maxDistance],
                // that lies inside the box on every axis checked so far.
                float near = 0f, far = maxDistance;
                int axis = -1;
                for (int i = 0; i < 3; i++)
                {
                    // A ray parallel to an axis never crosses that pair of faces; if the origin
                    // lies outside the box on that axis, far = -1 empties the interval and the box
                    // is missed.
                    if (Mathf.Abs(direction[i]) < 1e-6f) { if (origin[i] < b.min[i] || origin[i] > b.max[i]) far = -1f; continue; }
                    // t1 and t2 are where the ray crosses the min and max face on this axis;
                    // swapping them makes t1 the entry and t2 the exit for rays running in the
                    // negative direction.
                    float t1 = (b.min[i] - origin[i]) / direction[i], t2 = (b.max[i] - origin[i]) / direction[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    // The axis whose entry is latest is the face the ray actually enters through.
                    // It stays -1 when no entry lies ahead of the origin, which happens when the
                    // origin is already inside the box.
                    if (t1 > near) { near = t1; axis = i; }
                    far = Mathf.Min(far, t2);
                }
                // Skips empty intervals, rays starting inside the box, and boxes no nearer than
                // the current best hit.
                if (near > far || axis < 0 || (__result && near >= hitInfo.distance)) continue;
                var normal = Vector3.zero;
                // The normal points back against the ray on the entered axis. For example, origin
                // (0,0,0) and direction (0,0,1) against a 1 × 4 × 1 box centred at (0,0,2): x and
                // y are parallel and inside, z gives t1 = 1.5 and t2 = 2.5, so the hit is at
                // (0,0,1.5) with normal (0,0,-1).
                normal[axis] = -Mathf.Sign(direction[axis]);
                hitInfo = new RaycastHit { collider = c, point = origin + direction * near, normal = normal, distance = near };
                __result = true;
            }
            // Returning false skips the real Physics.Raycast, so only the aimed boxes can be hit
            // while the patch is in place.
            return false;
        }

        /// <summary>The engine's casts hit nothing here: until disposed, rays hit these colliders' boxes.</summary>
        static IDisposable Aim(params Collider[] cs)
        {
            // Harmony binds the prefix's parameters by name, so Hit's origin, direction,
            // maxDistance and hitInfo must keep the names of this Raycast overload's parameters.
            // Only the overload with an out hit, a distance and a layer mask is patched, and the
            // mask is ignored.
            solid.AddRange(cs);
            var h = new Harmony("ixrilio.tests.modules56to72.aim");
            h.Patch(AccessTools.Method(typeof(Physics), nameof(Physics.Raycast),
                    new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) }),
                prefix: new HarmonyMethod(typeof(Modules56To72Tests), nameof(Hit)));
            // The undo empties the shared list and removes only the patches made under this
            // Harmony id.
            return new Undo(() => { solid.Clear(); h.UnpatchAll(h.Id); });
        }

        /// <summary>The main camera on the game's camera object (the host adds none), until disposed.</summary>
        static IDisposable MainCamera(out Camera cam)
        {
            // Adds a Camera to the GameCamera object and tags that object "MainCamera" so that
            // Camera.main and GameCamera code both find it. The undo puts back the previous
            // m_camera value and tag before destroying the added camera.
            var gc = GameCamera.instance;
            var view = gc.gameObject.AddComponent<Camera>();
            var was = gc.tag;
            gc.tag = "MainCamera";
            var field = AccessTools.Field(typeof(GameCamera), "m_camera");
            var old = field.GetValue(gc);
            field.SetValue(gc, view);
            cam = view;
            return new Undo(() => { field.SetValue(gc, old); gc.tag = was; UnityEngine.Object.DestroyImmediate(view); });
        }

        /// <summary>Clicks the button with the given label under a window.</summary>
        static void Click(GameObject window, string label) =>
            window.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.GetComponentInChildren<TMP_Text>(true)?.text == label).onClick.Invoke();

        /// <summary>
        /// Reads the TerrainComp's private operation counter. The tests expect it to rise by one
        /// for each accepted ApplyOperation and to stay the same for a refused one.
        /// </summary>
        static int Ops(TerrainComp tc) => Get<int>(tc, "m_operations");

        /// <summary>
        /// Builds an ApplyOperation payload: the position, a false flag, then the stable hash of
        /// the piece name. The write order must match the order the receiving handler reads in.
        /// SetPos(0) rewinds the package so the handler starts reading at the position.
        /// </summary>
        static ZPackage OpAt(Vector3 pos, string op = "mud_road_v2")
        {
            var pkg = new ZPackage();
            pkg.Write(pos);
            pkg.Write(false);
            pkg.Write(op.GetStableHashCode());
            pkg.SetPos(0);
            return pkg;
        }

        // ---- TerrainTools ----

        [Fact]
        public void TerrainToolsRefusesWideOpsAndWardedGroundFromPeersAndRingsTheGhost()
        {
            // Covers three server-side checks on terrain edits sent by a peer (an accepted edit,
            // an over-wide edit, an edit on warded ground), plus the radius ring drawn around the
            // hoe's ghost for the local player.
            var p = Boot.World();
            Boot.On("TerrainTools");
            // These are the prefab's shared settings, so changing m_levelRadius changes what every
            // following Send applies; the finally block restores 2 m even if an assertion fails.
            var road = ZNetScene.instance.GetPrefab("mud_road_v2").GetComponent<TerrainOp>().m_settings;
            var at = p.transform.position + new Vector3(20f, 0f, 0f);
            var tc = Boot.Ground(at);
            // The sending peer (uid 7001, player id 555) stands at the edited spot, so the refusal
            // log can name it as Remote7001.
            var (peer, body) = Remote(7001, 555, at);
            // The ward sits 40 m east of the edit with a 10 m radius, so it covers 30–50 m east.
            // The first send at 0 m is outside it; the later send at 31 m is 9 m from the ward
            // stone and therefore inside.
            var ward = new GameObject("guard_stone");
            ward.transform.position = at + new Vector3(40f, 0f, 0f);
            var wnv = ward.AddComponent<ZNetView>();
            ward.AddComponent<Piece>();
            ward.AddComponent<PrivateArea>().m_radius = 10f;
            // The protection is switched on through the "enabled" ZDO value on the ward's own
            // ZNetView.
            wnv.GetZDO().Set("enabled", true);
            var hoe = p.GetInventory().AddItem("Hoe", 1, 1, 0, 0L, "");
            try
            {
                // Delivers the RPC as if it had arrived from the remote peer's connection, so the
                // module sees the peer as the sender and not the local player.
                void Send(Vector3 pos) => ZRoutedRpc.instance.Deliver(peer.m_rpc, peer.m_uid, tc.GetComponent<ZNetView>().GetZDO().m_uid, "ApplyOperation", OpAt(pos));
                Send(at);
                Assert.Equal(1, Ops(tc));
                // A 20 m levelling radius is over the 16 m server limit named in the log line, so
                // the edit is refused and the counter stays at 1.
                road.m_levelRadius = 20f;
                Send(at);
                Assert.Equal(1, Ops(tc));
                Assert.Contains(Boot.Log, l => l.Contains("refused terrain op by Remote7001") && l.Contains("over the server limit of 16 m"));
                // With the radius back to 2 m, only the ward can be the reason the edit at +31 m
                // is refused.
                road.m_levelRadius = 2f;
                Send(at + new Vector3(31f, 0f, 0f));
                Assert.Equal(1, Ops(tc));

                p.EquipItem(hoe);
                // Rebuilds the hoe's available pieces so the levelling road is selected and its
                // ghost exists; two frames then let the module draw its ring.
                hoe.m_shared.m_buildPieces.UpdateAvailable(null, p, false, true);
                Boot.Frames(2);
                // The ring is a static LineRenderer field named lr. The test expects it to be
                // shown with 64 points around the ghost.
                var ring = (LineRenderer)AccessTools.Field(typeof(Ixrilio.Modules.TerrainToolsModule), "lr").GetValue(null);
                Assert.True(ring != null && ring.gameObject.activeSelf);
                Assert.Equal(64, ring.positionCount);
            }
            finally
            {
                p.UnequipItem(hoe);
                p.GetInventory().RemoveItem(hoe);
                road.m_levelRadius = 2f;
                Drop(peer, body);
                UnityEngine.Object.Destroy(ward);
                // The ground object made by Boot.Ground is the TerrainComp's parent, so destroying
                // the parent removes the whole terrain patch.
                UnityEngine.Object.Destroy(tc.transform.parent.gameObject);
                Boot.Frames(2);
            }
        }

        // ---- TerrainEditCap ----

        static float Delta(TerrainComp tc, Vector3 at)
        {
            // The TerrainComp grid is taken as 65 × 65 vertices at 1 m spacing, centred on its
            // transform, with the corner 32 m west and south of the centre. Row index is z and
            // column is x. For example, the centre itself maps to (32, 32), so index 32 × 65 + 32
            // = 2112.
            var o = tc.transform.position - new Vector3(32f, 0f, 32f);
            int i = Mathf.RoundToInt(at.z - o.z) * 65 + Mathf.RoundToInt(at.x - o.x);
            return Get<float[]>(tc, "m_levelDelta")[i];
        }

        /// <summary>
        /// With the cap raised, a levelling edit 15 m above the ground must keep its full 15 m
        /// height. Connected peers must confirm the cap value within a time limit or be
        /// disconnected. With the module off the same edit is held to 8 m.
        /// </summary>
        [Fact]
        public void TerrainEditCapLevelsPastEightMetresAndDropsPeersThatDoNotConfirmIt()
        {
            var p = Boot.World();
            var m = Boot.On("TerrainEditCap");
            var cap = (Ixrilio.Core.ModOption<float>)AccessTools.Field(m.GetType(), "Cap").GetValue(null);
            var at = p.transform.position + new Vector3(0f, 0f, 20f);
            var tc = Boot.Ground(at);
            var nv = tc.GetComponent<ZNetView>();
            ZNetPeer quiet = null, sure = null;
            try
            {
                cap.Value = 20f;
                // The edit is invoked on the local ZNetView with a target 15 m up; under a 20 m
                // cap the stored level delta at that vertex is 15.
                nv.InvokeRPC("ApplyOperation", OpAt(at + Vector3.up * 15f));
                Assert.Equal(15f, Delta(tc, at), 3);

                quiet = Boot.Peer(7101, "Quiet");
                sure = Boot.Peer(7102, "Sure");
                // Only Sure answers with HF_EditCapAck carrying the active cap of 20; Quiet never
                // replies.
                sure.m_rpc.Remote.Invoke("HF_EditCapAck", 20f);
                // 50 engine steps of 0.5 s each run 25 simulated seconds. By then the peer that
                // never confirmed has been dropped and the peer that confirmed is still connected.
                EngineLoop.Run(50, 0.5f);
                Assert.Null(ZNet.instance.GetPeer(7101));
                Assert.NotNull(ZNet.instance.GetPeer(7102));

                m.Enabled.Value = false;
                nv.InvokeRPC("ApplyOperation", OpAt(at + Vector3.up * 15f));
                // With the module disabled the same 15 m request ends at 8 m, the height the
                // finally block also uses as the cap default.
                Assert.Equal(8f, Delta(tc, at), 3);
            }
            finally
            {
                cap.Value = 8f;
                m.Enabled.Value = false;
                if (sure != null) ZNet.instance.Disconnect(sure);
                if (quiet != null) ZNet.instance.Disconnect(quiet);
                UnityEngine.Object.Destroy(tc.transform.parent.gameObject);
                Boot.Frames(1);
            }
        }

        // ---- Trails ----

        [Fact]
        public void TrailCarvesASwitchbackRampBetweenTheTwoMarkedPoints()
        {
            // Marks a start and an end point with the console command, carves between them, and
            // checks that the result follows the module's own Plan and stays within the grade
            // limit.
            var p = Boot.World();
            var home = p.transform.position;
            var tc = Boot.Ground(home);
            try
            {
                Assert.Contains("Trail start set at", Boot.Command("hf_trail a")[0]);
                // The end point is 15 m east and 6 m higher. A straight line would climb at atan(6
                // / 15) ≈ 21.8°, which is steeper than 15°, so the path has to wind to gain
                // height.
                var b = home + new Vector3(15f, 6f, 0f);
                p.transform.position = b;
                Boot.Command("hf_trail b");
                Boot.Command("hf_trail carve");
                Boot.Frames(20);
                Assert.Contains(MessageHud.instance.Shown, m => m.text == "hf_trail: done");
                // Plan(home, b, 15f, 1.5f) gives the list of points the carve applies; each point
                // yields one terrain operation, so the count must equal the counter.
                var plan = Ixrilio.Modules.TrailsModule.Plan(home, b, 15f, 1.5f);
                Assert.Equal(plan.Count, Ops(tc));
                // The start stays within 0–1 m of the original ground, and the end vertex is
                // raised by exactly the 6 m climb.
                Assert.InRange(Delta(tc, home), 0f, 1f);
                Assert.Equal(6f, Delta(tc, b), 3);
                // At least one point strays more than 2 m sideways in z from a straight east–west
                // line, which is the switchback.
                Assert.Contains(plan, q => Mathf.Abs(q.z - home.z) > 2f);
                for (int i = 1; i < plan.Count; i++)                                    // every step within TrailMaxGrade (15°)
                    Assert.InRange(Mathf.Atan2(plan[i].y - plan[i - 1].y, Vector2.Distance(new Vector2(plan[i - 1].x, plan[i - 1].z), new Vector2(plan[i].x, plan[i].z))) * Mathf.Rad2Deg, 0f, 15.01f);

                // A non-admin peer asking for a trail through HF_TrailReq is refused and logged,
                // and no terrain operation is added.
                var peer = Boot.Peer(7201, "Digger");
                ZRoutedRpc.instance.Deliver(peer.m_rpc, peer.m_uid, "HF_TrailReq", home, b);
                ZNet.instance.Disconnect(peer);
                Assert.Contains(Boot.Log, l => l.EndsWith("[Trails] hf_trail: admins only"));
                Assert.Equal(plan.Count, Ops(tc));

                // Clearing removes both marked points, so a later carve reports that they must be
                // set first.
                Assert.Equal("Trail points cleared", Boot.Command("hf_trail clear")[0]);
                Assert.StartsWith("Set both points first", Boot.Command("hf_trail carve")[0]);
            }
            finally
            {
                p.transform.position = home;
                UnityEngine.Object.Destroy(tc.transform.parent.gameObject);
                Boot.Frames(1);
            }
        }

        // ---- StationScale ----

        [Fact]
        public void StationScaleHalvesTheStationsAndResizesLiveOnes()
        {
            // The module is already applying half scale to the five stations when the test starts;
            // the test then resizes one station live and toggles the module.
            var p = Boot.World();
            var m = Boot.Module("StationScale");
            foreach (var name in new[] { "windmill", "blastfurnace", "charcoal_kiln", "smelter", "eitrrefinery" })
                Assert.Equal(Vector3.one * 0.5f, ZNetScene.instance.GetPrefab(name).transform.localScale);
            var kiln = ZNetScene.instance.GetPrefab("charcoal_kiln");
            var light = kiln.GetComponentInChildren<Light>(true);
            // Range and radius are read from the prefab while it is at 0.5 scale, so they are the
            // values at that scale.
            float range = light.range, area = light.GetComponent<SphereCollider>().radius;
            var live = UnityEngine.Object.Instantiate(kiln, p.transform.position + Vector3.forward * 5f, Quaternion.identity);
            // Index 2 of the Scale options is the one that drives the kiln, as the assertions on
            // the live kiln show.
            var size = ((Ixrilio.Core.ModOption<float>[])AccessTools.Field(m.GetType(), "Scale").GetValue(null))[2];
            try
            {
                // Going from 0.5 to 0.75 scale multiplies the light range by 0.75 / 0.5 = 1.5. The
                // collider's local radius is multiplied by 2/3 instead, so its world radius stays
                // the same: with local radius area at scale 0.5 the world radius is 0.5·area, and
                // (2/3)·area × 0.75 = 0.5·area as well.
                size.Value = 0.75f;
                Assert.Equal(Vector3.one * 0.75f, live.transform.localScale);
                Assert.Equal(range * 1.5f, live.GetComponentInChildren<Light>(true).range, 3);
                Assert.Equal(area * 2f / 3f, live.GetComponentInChildren<SphereCollider>(true).radius, 3);
                // Disabling the module sets the prefab and the already-placed instance back to
                // scale 1.
                m.Enabled.Value = false;
                Assert.Equal(Vector3.one, kiln.transform.localScale);
                Assert.Equal(Vector3.one, live.transform.localScale);
            }
            finally
            {
                m.Enabled.Value = true;
                size.Value = 0.5f;
                UnityEngine.Object.Destroy(live);
                Boot.Frames(1);
            }
            // After the finally block turns the module back on, the prefab is at half scale again,
            // which shows that re-enabling re-applies the scale.
            Assert.Equal(Vector3.one * 0.5f, kiln.transform.localScale);
        }

        // ---- Sailing ----

        /// <summary>A ship the local player steers, at the given speed setting.</summary>
        static Ship Helm(Player p, string name, int forwards)
        {
            // The ship is placed 10 m to the player's right with a 10 kg body. The player is added
            // to the ship's private m_players list and made to control the helm, so the ship
            // counts as steered by the local player.
            var go = new GameObject(name);
            go.transform.position = p.transform.position + Vector3.right * 10f;
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>().mass = 10f;
            var ship = go.AddComponent<Ship>();
            var helm = go.AddComponent<ShipControlls>();
            helm.m_ship = ship;
            Get<List<Player>>(ship, "m_players").Add(p);
            p.StartDoodadControl(helm);
            // Each Forward RPC raises the speed setting by one step, so one call gives the rowing
            // setting and three give the full-sail setting used below.
            for (int i = 0; i < forwards; i++) go.GetComponent<ZNetView>().InvokeRPC("Forward");
            return ship;
        }

        /// <summary>
        /// Clears the velocity, runs one 0.02 s physics step, and returns the speed gained along
        /// the ship's forward axis, which is the push that single step produced.
        /// </summary>
        static float Step(Ship ship)
        {
            var body = ship.GetComponent<Rigidbody>();
            body.linearVelocity = Vector3.zero;
            ship.CustomFixedUpdate(0.02f);
            return Vector3.Dot(body.linearVelocity, ship.transform.forward);
        }

        [Fact]
        public void SailingRowsFasterAndTurnsTheWindBehindTheSteeredShip()
        {
            var p = Boot.World();
            var m = Boot.Module("Sailing");
            var tail = (Ixrilio.Core.ModOption<bool>)AccessTools.Field(m.GetType(), "Tailwind").GetValue(null);
            var row = Helm(p, "Karve", 1);
            var sail = Helm(p, "Karve", 3);
            // Points the full-sail ship straight into the wind, where an unmodified sail gives no
            // push.
            sail.transform.rotation = Quaternion.LookRotation(-EnvMan.instance.GetWindDir());
            try
            {
                // The rowing result with the module on, kept for comparison with the vanilla
                // result below.
                float fast = Step(row);
                Assert.Equal(0f, Step(sail), 4);
                // With Tailwind on, the sail into the wind now yields forward speed; the following
                // check compares the reported wind direction with the ship's heading.
                tail.Value = true;
                Assert.True(Step(sail) > 0f);
                Assert.Equal(-sail.transform.forward, EnvMan.instance.GetWindDir());
                m.Enabled.Value = false;
                // With the module off rowing gives fast / 1.25, so the module multiplies the
                // rowing push by 1.25. If the modded step gave 1.25, the vanilla step gives 1.0.
                Assert.Equal(fast / 1.25f, Step(row), 4);
                Assert.Equal(0f, Step(sail), 4);
            }
            finally
            {
                m.Enabled.Value = true;
                tail.Value = false;
                p.StopDoodadControl();
                UnityEngine.Object.Destroy(row.gameObject);
                UnityEngine.Object.Destroy(sail.gameObject);
                Boot.Frames(1);
            }
        }

        // ---- SlopeAssist ----

        [Fact]
        public void SlopeAssistWalksSteeperGroundForStaminaAndClimbsSlowly()
        {
            var p = Boot.World();
            var m = Boot.Module("SlopeAssist");
            var climb = (Ixrilio.Core.ModOption<bool>)AccessTools.Field(m.GetType(), "Climb").GetValue(null);
            var normal = AccessTools.Field(typeof(Character), "m_lastGroundNormal");
            var vel = AccessTools.Field(typeof(Character), "m_currentVel");
            var home = p.transform.position;
            // Tilts the remembered ground normal by the given angle about the x axis, pushes the
            // stick along +x, runs one 0.02 s fixed update, and returns the character's velocity.
            // A z component means the character is sliding down the slope instead of walking
            // across it.
            Vector3 Walk(float slope)
            {
                normal.SetValue(p, Quaternion.Euler(slope, 0f, 0f) * Vector3.up);
                p.SetControls(Vector3.right, false, false, false, false, false, false, false, false, false);
                p.CustomFixedUpdate(0.02f);
                return (Vector3)vel.GetValue(p);
            }
            try
            {
                // Before the module is switched on, a 45° slope already makes the character slide.
                Assert.NotEqual(0f, Walk(45f).z);
                float full = p.GetStamina();
                Boot.On("SlopeAssist");
                // With the module on, 45° is walked cleanly at exactly 1.6 m/s along x, at a cost
                // of 0.08 stamina for that step.
                Assert.Equal(new Vector3(1.6f, 0f, 0f), Walk(45f));
                Assert.Equal(full - 0.08f, p.GetStamina(), 4);
                // 60° is still too steep without Climb and the character slides again.
                Assert.NotEqual(0f, Walk(60f).z);
                climb.Value = true;
                Assert.Equal(1.6f * 0.35f, Walk(60f).x, 4);
                // The total since the start is 0.16 + 0.28, which matches two 0.08 walking steps
                // plus a climbing step costing 0.28; the climbing speed is 0.35 × 1.6 = 0.56 m/s.
                Assert.Equal(full - 0.16f - 0.28f, p.GetStamina(), 4);
            }
            finally
            {
                climb.Value = false;
                m.Enabled.Value = false;
                normal.SetValue(p, Vector3.up);
                p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false);
                vel.SetValue(p, Vector3.zero);
                p.transform.position = home;
                // Refills stamina so later tests start with a full bar.
                p.AddStamina(100f);
            }
        }

        // ---- BuildInteract ----

        [Fact]
        public void BuildInteractOpensAChestWithEWhileTheHoeIsOut()
        {
            var p = Boot.World();
            var m = Boot.Module("BuildInteract");
            // The chest is 2 m in front of the player with a 1 × 4 × 1 box, and Aim makes the
            // interaction ray hit that box.
            var chest = new GameObject("piece_chest_wood");
            chest.transform.position = p.transform.position + Vector3.forward * 2f;
            chest.AddComponent<ZNetView>();
            chest.AddComponent<Container>();
            var hoe = p.GetInventory().AddItem("Hoe", 1, 1, 0, 0L, "");
            var box = chest.AddComponent<BoxCollider>();
            box.size = new Vector3(1f, 4f, 1f);
            var aim = Aim(box);
            try
            {
                p.EquipItem(hoe);
                // With the module off, pressing E while in hoe build mode does not open the chest.
                m.Enabled.Value = false;
                Boot.Press(KeyCode.E);
                Assert.False(InventoryGui.instance.IsContainerOpen());
                m.Enabled.Value = true;
                Boot.Press(KeyCode.E);
                // With the module on, E opens the container while the player stays in place mode.
                Assert.True(p.InPlaceMode());
                Assert.True(InventoryGui.instance.IsContainerOpen());
            }
            finally
            {
                m.Enabled.Value = true;
                InventoryGui.instance.Hide();
                aim.Dispose();
                p.UnequipItem(hoe);
                p.GetInventory().RemoveItem(hoe);
                ZNetScene.instance.Destroy(chest);
                Boot.Frames(1);
            }
        }

        // ---- ShipSalvage ----

        [Fact]
        public void ShipSalvageAsksThenLeavesAFloatingCrateWithTheShipsCostAndCargo()
        {
            // The ship is given a Piece whose recipe costs 20 wood, a WearNTear, a collider for
            // aiming, and a child container holding 7 resin as cargo.
            var p = Boot.World();
            var ship = new GameObject("Karve");
            ship.transform.position = p.transform.position + new Vector3(0f, 0f, 5f);
            ship.AddComponent<ZNetView>();
            ship.AddComponent<Rigidbody>();
            ship.AddComponent<Ship>();
            var piece = ship.AddComponent<Piece>();
            piece.m_name = "Karve";
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 20 } };
            ship.AddComponent<WearNTear>();
            ship.AddComponent<BoxCollider>().size = new Vector3(2f, 4f, 4f);
            var hold = new GameObject("storage");
            hold.transform.SetParent(ship.transform, false);
            hold.AddComponent<Container>().GetInventory().AddItem("Resin", 7, 1, 0, 0L, "");
            // Read before the dialog exists so the finally block has some value; it is read again
            // once the dialog is open.
            var box = (GameObject)AccessTools.Field(typeof(Ixrilio.UI.ConfirmDialog), "root").GetValue(null);
            try
            {
                using (Aim(ship.GetComponent<BoxCollider>()))
                    Assert.False((bool)AccessTools.Method(typeof(Player), "RemovePiece").Invoke(p, null));
                Assert.True(Ixrilio.UI.ConfirmDialog.IsOpen);
                Assert.True(ship != null);
                box = (GameObject)AccessTools.Field(typeof(Ixrilio.UI.ConfirmDialog), "root").GetValue(null);
                // Confirming with Salvage removes the ship; after two frames Unity's overloaded ==
                // reports the destroyed object as null.
                Click(box, "Salvage");
                Boot.Frames(2);
                Assert.True(ship == null);
                var crate = UnityEngine.Object.FindObjectsOfType<Container>().Single(c => c.m_name == "Salvage Crate");
                // The crate has 64 slots and holds the ship's full 20-wood cost plus all 7 resin
                // from its hold.
                Assert.Equal(64, crate.GetInventory().GetWidth() * crate.GetInventory().GetHeight());
                Assert.Equal(20, crate.GetInventory().CountItems("$item_wood"));
                Assert.Equal(7, crate.GetInventory().CountItems("$item_resin"));
                UnityEngine.Object.Destroy(crate.gameObject);
            }
            finally
            {
                if (Ixrilio.UI.ConfirmDialog.IsOpen) Click(box, "Cancel");
                if (ship != null) UnityEngine.Object.Destroy(ship);
                Boot.Frames(1);
            }
        }

        // ---- PortalPins ----

        [Fact]
        public void PortalPinsFollowTheNameAndGoWithThePortal()
        {
            var p = Boot.World();
            var portal = new GameObject("portal_wood");
            portal.transform.position = p.transform.position + new Vector3(10f, 0f, 0f);
            var nv = portal.AddComponent<ZNetView>();
            portal.AddComponent<TeleportWorld>();
            List<Minimap.PinData> Pins() => Get<List<Minimap.PinData>>(Minimap.instance, "m_pins");
            try
            {
                // Naming the portal through its tag RPC should create a map pin with that name at
                // the portal. The first check waits 70 frames before looking.
                nv.InvokeRPC("RPC_SetTag", "Fjord Home");
                Boot.Frames(70);
                Assert.Contains(Pins(), x => x.m_name == "Fjord Home" && x.m_pos == portal.transform.position);
                // Renaming replaces the pin: the new name appears and the old one is gone.
                nv.InvokeRPC("RPC_SetTag", "Fjord Mine");
                Boot.Frames(2);
                Assert.Contains(Pins(), x => x.m_name == "Fjord Mine");
                Assert.DoesNotContain(Pins(), x => x.m_name == "Fjord Home");
                // Destroying the portal through ZNetScene removes its pin as well.
                ZNetScene.instance.Destroy(portal);
                Boot.Frames(2);
                Assert.DoesNotContain(Pins(), x => x.m_name.StartsWith("Fjord"));
            }
            finally
            {
                if (portal != null) UnityEngine.Object.Destroy(portal);
                Boot.Frames(1);
            }
        }

        // ---- SeedPreview ----

        [Fact]
        public void SeedPreviewDrawsTheSeedsLandAndSeaAndRerollsTheSeed()
        {
            Boot.World();
            var fs = FejdStartup.instance;
            // The panel is a private nested type whose static fields root, status, tex and seedLbl
            // are read by reflection.
            var panel = typeof(Ixrilio.Modules.SeedPreviewModule).GetNestedType("Panel", System.Reflection.BindingFlags.NonPublic);
            GameObject Root() => (GameObject)AccessTools.Field(panel, "root").GetValue(null);
            string Status() => ((TMP_Text)AccessTools.Field(panel, "status").GetValue(null)).text;
            fs.m_newWorldSeed.text = "Fjordheim";
            try
            {
                // The preview button sits in the same parent as the new-world name field. The loop
                // waits up to 200 frames for the status text to start with "land".
                Click(fs.m_newWorldName.transform.parent.gameObject, "Seed preview…");
                for (int i = 0; i < 200 && !Status().StartsWith("land"); i++) Boot.Frames(1);
                Assert.Matches(@"^land \d+% of the world", Status());
                var px = ((Texture2D)AccessTools.Field(panel, "tex").GetValue(null)).GetPixels32();
                // Builds a WorldGenerator for the same seed to get reference heights; m_menu is
                // true only while the generator is created.
                var world = new World("check", "Fjordheim") { m_menu = true };
                var gen = new WorldGenerator(world);
                world.m_menu = false;
                int sea = 0;
                // Samples row 160 of a 320-wide texture at x = 20, 27, …, 293, which is 40 pixels.
                // Each pixel covers 65.625 m, so the 320 pixels span 21,000 m from -10,500; for
                // example x = 160 maps to -10500 + 160.5 × 65.625 ≈ 32.8 m.
                for (int x = 20; x < 300; x += 7)
                {
                    float wx = -10500f + (x + 0.5f) * 65.625f;
                    // A point lower than 30 counts as water, and the pixel must be bluer than red
                    // exactly when it is water.
                    bool water = gen.GetHeight(wx, 0f) - 30f < 0f;
                    sea += water ? 1 : 0;
                    var c = px[160 * 320 + x];
                    Assert.Equal(water, c.b > c.r);
                }
                // Requiring between 1 and 39 sea samples out of 40 means the row holds both land
                // and sea, so the colour check above was tested both ways.
                Assert.InRange(sea, 1, 39);

                // Reroll writes a new seed into the game's seed field and updates the label, which
                // uses two spaces after "Seed".
                Click(Root(), "Reroll");
                Assert.NotEqual("Fjordheim", fs.m_newWorldSeed.text);
                Assert.Equal("Seed  " + fs.m_newWorldSeed.text, ((TMP_Text)AccessTools.Field(panel, "seedLbl").GetValue(null)).text);
                // Leaving the new-world screen removes the preview panel, so root reads as null.
                fs.OnNewWorldBack();
                Assert.True(Root() == null);
            }
            finally
            {
                if (Root() != null) Click(Root(), "Close");
            }
        }

        // ---- Graphics ----

        [Fact]
        public void GraphicsSettingsChangeTheCameraAndEnvironmentValuesTheyName()
        {
            Boot.World();
            var m = Boot.Module("Graphics");
            // Each named setting is a static ModOption<float> on the module. They are all set
            // before the module is switched on, so the first update already uses them.
            Ixrilio.Core.ModOption<float> Opt(string name) => (Ixrilio.Core.ModOption<float>)AccessTools.Field(m.GetType(), name).GetValue(null);
            var rainGo = new GameObject("rain");
            var rain = rainGo.AddComponent<ParticleSystem>();
            var emission = rain.emission;
            emission.rateOverTimeMultiplier = 400f;
            // The test environment has night fog density 0.01 and a bluish night fog colour, and
            // one particle system emitting 400 per second.
            var env = new EnvSetup { m_name = "Rain", m_psystems = new[] { rainGo }, m_fogDensityNight = 0.01f, m_fogColorNight = new Color(0.2f, 0.2f, 0.3f) };
            EnvMan.instance.m_environments.Add(env);
            var probes = new GameObject("_Reflections");
            var ru = probes.AddComponent<ReflectionUpdate>();
            ru.m_probe1 = probes.AddComponent<ReflectionProbe>();
            // The sun fog colour starts orange so the test can tell whether the module overrode
            // it.
            Shader.SetGlobalColor("_SunFogColor", new Color(1f, 0.6f, 0.2f));
            float shadows = QualitySettings.shadowDistance;
            var late = AccessTools.Method(typeof(GameCamera), "LateUpdate");
            var main = MainCamera(out _);
            var sky = typeof(Ixrilio.Modules.GraphicsModule).GetNestedType("Sky", System.Reflection.BindingFlags.NonPublic);
            try
            {
                Opt("FogScale").Value = 0.5f;
                Opt("Haziness").Value = 0f;
                Opt("ShadowDistance").Value = 300f;
                Opt("SkyStars").Value = 1f;
                Opt("Rain").Value = 50f;
                Boot.On("Graphics");
                // SetEnv with weights 0, 1, 0, 0 selects the night values fully, which is why the
                // night fog density and colour are the ones checked. GameCamera's LateUpdate is
                // invoked by hand because the test does not wait for a frame.
                EnvMan.instance.SetEnv(env, 0f, 1f, 0f, 0f, 0.02f);
                late.Invoke(GameCamera.instance, null);
                // A fog scale of 0.5 halves the night density: 0.01 × 0.5 = 0.005.
                Assert.Equal(0.005f, RenderSettings.fogDensity, 5);
                // With haziness at 0, the sun fog colour is replaced by the night fog colour
                // instead of keeping its orange.
                Assert.Equal(new Color(0.2f, 0.2f, 0.3f), Shader.GetGlobalColor("_SunFogColor"));
                Assert.Equal(300f, QualitySettings.shadowDistance);
                var dome = (GameObject)AccessTools.Field(sky, "dome").GetValue(null);
                Assert.True(dome.activeSelf);
                Assert.Equal(1f, dome.GetComponent<MeshRenderer>().sharedMaterial.color.a);
                // A rain setting of 50 halves emission from 400 to 200 and limits the system to
                // 500 particles.
                Assert.Equal(200f, rain.emission.rateOverTimeMultiplier);
                Assert.Equal(500, rain.main.maxParticles);
                // The module raises the reflection probe to 512 px and turns off its shadows;
                // switching the module off sets it back to 128.
                Assert.Equal(512, ru.m_probe1.resolution);
                Assert.Equal(0f, ru.m_probe1.shadowDistance);

                m.Enabled.Value = false;
                // Disabling the module restores the shadow distance recorded before the test,
                // hides the star dome, and restores the rain rate.
                Assert.Equal(shadows, QualitySettings.shadowDistance);
                Assert.False(dome.activeSelf);
                Assert.Equal(400f, rain.emission.rateOverTimeMultiplier);
                Assert.Equal(128, ru.m_probe1.resolution);
            }
            finally
            {
                m.Enabled.Value = false;
                Opt("FogScale").Value = 1f;
                Opt("Haziness").Value = 1f;
                Opt("ShadowDistance").Value = 0f;
                Opt("SkyStars").Value = 0f;
                Opt("Rain").Value = 100f;
                EnvMan.instance.m_environments.Remove(env);
                main.Dispose();
                UnityEngine.Object.Destroy(probes);
                UnityEngine.Object.Destroy(rainGo);
                Boot.Frames(1);
            }
        }

        // ---- Storehouse ----

        [Fact]
        public void StorehouseTimberCribTakesOnlyWoodAndShowsIt()
        {
            var p = Boot.World();
            var m = Boot.Module("Storehouse");
            GameObject crib = null;
            var inv = p.GetInventory();
            // The player carries 20 wood and 5 resin. Only the wood should end up in the timber
            // crib.
            var logs = inv.AddItem("Wood", 20, 1, 0, 0L, "");
            var resin = inv.AddItem("Resin", 5, 1, 0, 0L, "");
            var main = MainCamera(out _);
            try
            {
                Boot.On("Storehouse");
                var prefab = ZNetScene.instance.GetPrefab("HF_Store_TimberCrib");
                // Enabling the module adds the crib prefab to the hammer's build table.
                Assert.Contains(prefab, ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
                crib = UnityEngine.Object.Instantiate(prefab, p.transform.position + Vector3.forward * 3f, Quaternion.identity);
                var store = crib.GetComponent<Container>();
                // 61 frames pass before the first item is moved in.
                Boot.Frames(61);
                // The resin stays in the player's inventory, and the refusal shows a message
                // naming what the crib accepts.
                store.GetInventory().MoveItemToThis(inv, resin);
                Assert.True(inv.ContainsItem(resin));
                Assert.Contains(MessageHud.instance.Shown, x => x.text == "Timber Crib only takes wood");
                store.GetInventory().MoveItemToThis(inv, logs);
                Assert.Equal(20, store.GetInventory().CountItems("$item_wood"));
                Assert.Contains("Takes: Wood", store.GetHoverText());
                // After 40 more frames the crib shows a child named hf_contents built from the
                // wood item's "log" mesh.
                Boot.Frames(40);
                var shown = crib.transform.Find("hf_contents");
                Assert.NotNull(shown);
                Assert.True(shown.GetComponentInChildren<MeshFilter>().sharedMesh.name == "log");
            }
            finally
            {
                if (crib != null) ZNetScene.instance.Destroy(crib);
                inv.RemoveItem(resin);
                inv.RemoveItem(logs);
                main.Dispose();
                m.Enabled.Value = false;
                Boot.Frames(1);
            }
        }

        // ---- PortalView ----

        [Fact]
        public void PortalViewShowsTheFarSideLiveThenFromTheSavedPicture()
        {
            var p = Boot.World();
            var main = MainCamera(out var cam);
            // The camera clears to a solid colour whose green is 0.6, so the saved picture's pixel
            // can be checked against that value.
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.5f, 0.6f, 0.8f, 1f);
            var sun = new GameObject("Sun").AddComponent<Light>();
            // The module is given a directional light through EnvMan's m_dirLight; the finally
            // block clears it again.
            EnvMan.instance.m_dirLight = sun;
            GameObject Gate(Vector3 at)
            {
                var go = new GameObject("portal_wood");
                go.transform.position = at;
                go.AddComponent<ZNetView>();
                go.AddComponent<TeleportWorld>();
                return go;
            }
            var near = Gate(p.transform.position + new Vector3(0f, 0f, 4f));
            var far = Gate(p.transform.position + new Vector3(30f, 0f, 0f));
            var nz = near.GetComponent<ZNetView>().GetZDO();
            var fz = far.GetComponent<ZNetView>().GetZDO();
            // The two portals are linked to each other through portal connections on their ZDOs,
            // which is how each one finds its far side.
            nz.SetConnection(ZDOExtraData.ConnectionType.Portal, fz.m_uid);
            fz.SetConnection(ZDOExtraData.ConnectionType.Portal, nz.m_uid);
            T Window<T>(GameObject g, string field) => (T)AccessTools.Field(typeof(Ixrilio.Modules.PortalWindow), field).GetValue(g.GetComponent<Ixrilio.Modules.PortalWindow>());
            object Mode(GameObject g) => AccessTools.Field(typeof(Ixrilio.Modules.PortalWindow), "mode").GetValue(g.GetComponent<Ixrilio.Modules.PortalWindow>());
            var quality = Ixrilio.Modules.PortalViewModule.Quality;
            var was = quality.Value;
            quality.Value = Ixrilio.Modules.PortalQuality.Low;
            try
            {
                // After 300 frames at Low quality the far portal shows a RenderTexture live, and
                // the log reports that the near portal's view was captured under its key.
                Boot.Frames(300);
                Assert.Equal("Live", Mode(far).ToString());
                Assert.IsType<RenderTexture>(Window<Material>(far, "quadMat").mainTexture);
                Assert.Contains(Boot.Log, l => l.Contains("[PortalView] captured " + Ixrilio.Modules.PortalViewKit.KeyOf(nz.m_uid)));
                // With the near portal gone, 30 frames later the far portal falls back to the
                // picture saved earlier.
                UnityEngine.Object.Destroy(near);
                Boot.Frames(30);
                Assert.Equal("Snapshot", Mode(far).ToString());
                var picture = Window<Ixrilio.Modules.Snap>(far, "snap").Tex[0].GetPixel(10, 10);
                // A pixel of the saved picture keeps the camera background's green of 0.6, to one
                // decimal place.
                Assert.Equal(0.6f, picture.g, 1);
            }
            finally
            {
                quality.Value = was;
                main.Dispose();
                EnvMan.instance.m_dirLight = null;
                UnityEngine.Object.Destroy(sun.gameObject);
                if (near != null) UnityEngine.Object.Destroy(near);
                // The capture is saved as a .hfpv file named after the near portal's key; deleting
                // it keeps later runs from finding an old picture.
                System.IO.File.Delete(System.IO.Path.Combine(Ixrilio.Modules.PortalViewKit.Dir(), Ixrilio.Modules.PortalViewKit.KeyOf(nz.m_uid) + ".hfpv"));
                ZDOMan.instance.DestroyZDO(nz);
                UnityEngine.Object.Destroy(far);
                Boot.Frames(1);
            }
        }

        // ---- Tamer ----

        static Tameable Lox(Player p, Vector3 offset, bool saddled)
        {
            // Spawns the registered Lox prefab at an offset from the player; when saddled is true
            // the saddle is fitted through the AddSaddle RPC.
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Lox"), p.transform.position + offset, Quaternion.identity);
            var t = go.GetComponent<Tameable>();
            if (saddled) go.GetComponent<ZNetView>().InvokeRPC("AddSaddle");
            return t;
        }

        /// <summary>
        /// Reads the mode the module stores on the creature's ZDO, with 0 when the key has never
        /// been set.
        /// </summary>
        static int Mode(Tameable t) => t.GetComponent<ZNetView>().GetZDO().GetInt("HF_TamerMode", 0);

        /// <summary>
        /// Pressing T while aiming at the lox cycles through Passive (stored as 1), Aggressive, and
        /// Follow, in that order.
        /// </summary>
        [Fact]
        public void TamerModeKeyCyclesFollowPassiveAggressive()
        {
            var p = Boot.World();
            var t = Lox(p, Vector3.forward * 3f, false);
            var ai = t.GetComponent<MonsterAI>();
            var target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
            float view = ai.m_viewRange;
            try
            {
                using (Aim(t.GetComponent<BoxCollider>()))
                {
                    Boot.Press(KeyCode.T);
                    Assert.Contains(MessageHud.instance.Shown, m => m.text == "Lox: Passive");
                    Assert.Equal(1, Mode(t));
                    // A passive creature drops a target it was given once its AI runs.
                    target.SetValue(ai, p);
                    ai.UpdateAI(0.1f);
                    Assert.Null(target.GetValue(ai));
                    Boot.Press(KeyCode.T);
                    Assert.Contains(MessageHud.instance.Shown, m => m.text == "Lox: Aggressive");
                    Boot.Frames(70);
                    // 70 frames after switching to Aggressive, the view range is 1.5 times what it
                    // was before the test.
                    Assert.Equal(view * 1.5f, ai.m_viewRange, 3);
                    Boot.Press(KeyCode.T);
                    Assert.Contains(MessageHud.instance.Shown, m => m.text == "Lox: Follow");
                    Assert.Equal(p.gameObject, ai.GetFollowTarget());
                }
            }
            finally { UnityEngine.Object.Destroy(t.gameObject); Boot.Frames(1); }
        }

        /// <summary>
        /// Two lox 1 m apart, 40 m from the player. The first Procreate adds one love point. With
        /// the cap lowered to 2, the same call adds nothing because two animals are already nearby.
        /// </summary>
        [Fact]
        public void TamerBreedingCapStopsLoveInACrowd()
        {
            var p = Boot.World();
            var cap = (Ixrilio.Core.ModOption<int>)AccessTools.Field(typeof(Ixrilio.Modules.TamerModule), "MaxNearby").GetValue(null);
            var a = Lox(p, new Vector3(40f, 0f, 0f), false);
            var b = Lox(p, new Vector3(41f, 0f, 0f), false);
            var breed = a.GetComponent<Procreation>();
            var procreate = AccessTools.Method(typeof(Procreation), "Procreate");
            int Love() => a.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_lovePoints, 0);
            double now = ZNet.instance.GetTimeSeconds();
            try
            {
                procreate.Invoke(breed, null);
                Assert.Equal(1, Love());
                cap.Value = 2;
                procreate.Invoke(breed, null);
                Assert.Equal(1, Love());
                // With a cap of 2, the creature's own m_maxCreatures reads 4.
                Assert.Equal(4, breed.m_maxCreatures);
                // Catch-up breeding replays ten missed updates under the same cap.
                a.GetComponent<ZNetView>().GetZDO().Set("HF_procLast", ZNet.instance.GetTime().Ticks);
                // The last-processed time is set to now and the clock is moved ahead by ten update
                // intervals (10 × 1000 s), so Replay has ten missed updates to catch up on.
                ZNet.instance.SetNetTime(now + 10 * breed.m_updateInterval);
                AccessTools.Method(typeof(Ixrilio.Modules.TamerModule), "Replay").Invoke(null, new object[] { breed });
                Assert.Equal(1, Love());
            }
            finally
            {
                cap.Value = 0;
                ZNet.instance.SetNetTime(now);
                UnityEngine.Object.Destroy(a.gameObject);
                UnityEngine.Object.Destroy(b.gameObject);
                Boot.Frames(1);
            }
        }

        /// <summary>
        /// The saddle adds a 16-slot container named "Saddle bags". Pressing V on the aimed lox
        /// opens it. Dropping the saddle spills the contents on the ground, and V then shows a hint
        /// instead of opening anything.
        /// </summary>
        [Fact]
        public void TamerSaddleBagsOpenWithVAndFallOutWithTheSaddle()
        {
            var p = Boot.World();
            var t = Lox(p, Vector3.forward * 3f, true);
            var bag = t.GetComponentInChildren<Container>(true);
            try
            {
                Assert.Equal("Saddle bags", bag.m_name);
                Assert.Equal(16, bag.GetInventory().GetWidth() * bag.GetInventory().GetHeight());
                bag.GetInventory().AddItem("Resin", 5, 1, 0, 0L, "");
                using (Aim(t.GetComponent<BoxCollider>()))
                {
                    Boot.Press(KeyCode.V);
                    Assert.Equal(bag, AccessTools.Field(typeof(InventoryGui), "m_currentContainer").GetValue(InventoryGui.instance));
                    InventoryGui.instance.Hide();
                    AccessTools.Method(typeof(Tameable), "DropSaddle").Invoke(t, new object[] { p.transform.position });
                    Assert.Equal(0, bag.GetInventory().NrOfItems());
                    // The 5 resin put in the bags come out as one stack of 5 on the ground.
                    Assert.Contains(UnityEngine.Object.FindObjectsOfType<ItemDrop>(), d => d.m_itemData.m_shared.m_name == "$item_resin" && d.m_itemData.m_stack == 5);
                    Boot.Press(KeyCode.V);
                    Assert.Contains(MessageHud.instance.Shown, m => m.text == "Saddle it first to reach its bags");
                    Assert.False(InventoryGui.instance.IsContainerOpen());
                }
            }
            finally
            {
                InventoryGui.instance.Hide();
                // Removes the spilled resin so later tests that search for ItemDrop objects do not
                // find it.
                foreach (var d in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
                    if (d.m_itemData.m_shared.m_name == "$item_resin") UnityEngine.Object.Destroy(d.gameObject);
                UnityEngine.Object.Destroy(t.gameObject);
                Boot.Frames(1);
            }
        }

        /// <summary>
        /// Sends Ctrl+Backspace, then feeds each character through the Input System's text input
        /// event, the path a focused text field reads typed characters from.
        /// </summary>
        static void Type(string text)
        {
            Boot.Press(KeyCode.Backspace, KeyCode.LeftControl);
            foreach (char c in text) UnityEngine.InputSystem.Keyboard.current.OnTextInput(c);
        }

        /// <summary>
        /// Runs through the stable workflow: register an aimed lox, rename it in the stable window,
        /// make it the active mount, recall it into the stable, summon it out, and call it to the
        /// player after moving away.
        /// </summary>
        [Fact]
        public void TamerStableRegistersNamesRecallsAndSummonsTheActiveMount()
        {
            var p = Boot.World();
            var home = p.transform.position;
            var pz = p.GetComponent<ZNetView>().GetZDO();
            var ground = home;
            // The player and its ZDO are placed on the ground height, with a 60 × 60 floor
            // collider just below so aimed rays have ground to hit for summoning.
            ground.y = ZoneSystem.instance.GetGroundHeight(home);
            p.transform.position = ground;
            pz.SetPosition(ground);
            var floor = new GameObject("floor").AddComponent<BoxCollider>();
            floor.transform.position = ground - Vector3.up * 0.5f;
            floor.size = new Vector3(60f, 1f, 60f);
            var t = Lox(p, Vector3.forward * 3f, true);
            var z = t.GetComponent<ZNetView>().GetZDO();
            var window = typeof(Ixrilio.Modules.TamerModule).GetNestedType("StableWindow", System.Reflection.BindingFlags.NonPublic);
            GameObject Win() => (GameObject)AccessTools.Field(window, "root").GetValue(null);
            bool Said(string text) => MessageHud.instance.Shown.Any(m => m.text == text);
            // Out of combat: nobody was hurt for 16 s.
            EngineLoop.Run(32, 0.5f);
            try
            {
                using (Aim(t.GetComponent<BoxCollider>()))
                    Boot.Press(KeyCode.Keypad9);
                // Registering both records the player as owner on the creature's ZDO and makes it
                // the active mount.
                Assert.True(Said("Lox (Lox, no star) registered in your Stable and made your active mount"));
                Assert.Equal(p.GetPlayerID(), z.GetLong("HF_StableOwner", 0L));

                // With nothing aimed, the same key opens the stable window.
                Boot.Press(KeyCode.Keypad9);
                Assert.True(Win().activeSelf);
                Click(Win(), "Rename");
                Type("Bessie");
                // Confirming the string editor stores the new name on the ZDO; the list text shows
                // it after 70 frames.
                Click((GameObject)AccessTools.Field(typeof(Ixrilio.UI.StringEditor), "root").GetValue(null), "OK");
                Assert.Equal("Bessie", z.GetString("HF_StableName", ""));
                Boot.Frames(70);
                Assert.Contains(Win().GetComponentsInChildren<TMP_Text>(), l => l.text.Contains("Bessie (Lox, no star)"));
                Boot.Press(KeyCode.Escape);
                Assert.False(Win().activeSelf);

                Boot.Press(KeyCode.Keypad4);
                Assert.True(Said("Active mount: Bessie (Lox, no star)"));
                // Recalling the mount destroys its instance and marks its ZDO as stabled.
                Boot.Press(KeyCode.Keypad8);
                Assert.True(t == null);
                Assert.Equal(1, z.GetInt("HF_Stabled", 0));
                Assert.True(Said("Bessie is back in the stable"));

                // Summoning aims at the floor; 30 frames later the instance recreated from the
                // same ZDO stands 2–6 m from the player.
                using (Aim(floor))
                    Boot.Press(KeyCode.Keypad7);
                Assert.True(Said("Bessie comes out of the stable"));
                Boot.Frames(30);
                var back = ZNetScene.instance.FindInstance(z);
                Assert.NotNull(back);
                Assert.InRange(Vector3.Distance(back.transform.position, ground), 2f, 6f);

                // The player moves 15 m east and 35 simulated seconds pass. Calling again brings
                // the mount that is already out to 2–6 m from the new spot.
                var away = ground + new Vector3(15f, 0f, 0f);
                away.y = ZoneSystem.instance.GetGroundHeight(away);
                p.transform.position = away;
                pz.SetPosition(away);
                floor.transform.position = away - Vector3.up * 0.5f;
                EngineLoop.Run(70, 0.5f);
                using (Aim(floor))
                    Boot.Press(KeyCode.Keypad7);
                Assert.True(Said("Lox answers your call"));
                Assert.InRange(Vector3.Distance(back.transform.position, away), 2f, 6f);
            }
            finally
            {
                if (Win() != null) Win().SetActive(false);
                // Whether the mount ended as a live instance or only as a ZDO, one of the two
                // branches removes it.
                var back = ZNetScene.instance.FindInstance(z);
                if (back != null) ZNetScene.instance.Destroy(back.gameObject);
                else ZDOMan.instance.DestroyZDO(z);
                if (t != null) UnityEngine.Object.Destroy(t.gameObject);
                // Clears the stable entries the module stored in the player's custom data so the
                // next test starts with an empty stable.
                p.m_customData.Remove("HF_Stable");
                p.m_customData.Remove("HF_StableActive");
                UnityEngine.Object.Destroy(floor.gameObject);
                p.transform.position = home;
                pz.SetPosition(home);
                Boot.Frames(1);
            }
        }
    }
}
