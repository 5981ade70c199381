/*
 * Builds just enough of the game's ship, hearth, chest, bench and hammer prefabs for the Knarr
 * module to clone. It then checks the Knarr those clones give: its cost and handling, the hold's
 * hearth and heat, the cargo chest and its count label, the anchor hotkey, ladder heights, binding
 * deck-built pieces, and the pure deck-rule helpers. Each test takes the player from Boot.World
 * and undoes what it changed in a finally block. Aim uses Harmony to redirect two Physics raycast
 * overloads to a chosen collider. Its prefixes read the static aimed and aimAt fields, so a test
 * can move the aim point while the patch is live.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.Modules.Knarr;
using Ixrilio.Modules.Sail;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Ixrilio.Tests
{
    /// <summary>The game's ships the Knarr is built from: the Drakkar it clones and the Longship whose handling it takes,
    /// with the hearth and the blackmetal chest its hold clones. The Karve (whose cost the Knarr would take) stays out: other
    /// tests leave ZDOs of ships named Karve that would come back as ships.</summary>
    public class KnarrContent : IWorldContent
    {
        /// <summary>
        /// Only the Drakkar gets a cost, 30 FineWood, and only when its prefab has none; the first
        /// test expects exactly this single requirement on the Knarr.
        /// </summary>
        public void Register(ObjectDB db, ZNetScene scene)
        {
            // The Drakkar's sail and backward values are not the ones the Knarr ends up with; the
            // first test checks 1.3 times the Longship's 0.08 and 40 registered next.
            var drakkar = Ship(scene, "VikingShip_Ashlands", 12f, 0.1f, 50f).GetComponent<Piece>();
            if (drakkar.m_resources.Length == 0)
                drakkar.m_resources = new[] { new Piece.Requirement { m_resItem = Content.Item(db, scene, "FineWood"), m_amount = 30 } };
            Ship(scene, "VikingShip", 8f, 0.08f, 40f);
            Hearth(Content.Prefab(scene, "hearth", typeof(Piece), typeof(Fireplace)));
            Content.Prefab(scene, "piece_chest_blackmetal", typeof(Piece), typeof(Container));
            Content.Prefab(scene, "piece_bench", typeof(Piece), typeof(WearNTear));
            Content.Item(db, scene, "Hammer", ItemDrop.ItemData.ItemType.Tool, 1);
        }

        /// <summary>
        /// SetParent with worldPositionStays false makes the position local to the parent. Inactive
        /// children model parts that the game shows only in some states.
        /// </summary>
        static GameObject Child(GameObject parent, string name, Vector3 at, bool active = true)
        {
            var c = new GameObject(name);
            c.transform.SetParent(parent.transform, false);
            c.transform.localPosition = at;
            c.SetActive(active);
            return c;
        }

        /// <summary>
        /// Hull sizes scale with halfLen: at 12 the walkable deck box is 19.2 m long and the float
        /// and onboard triggers are 24 m. When the scene already holds a prefab of that name it is
        /// returned untouched, so sail and backward are then ignored.
        /// </summary>
        static GameObject Ship(ZNetScene scene, string name, float halfLen, float sail, float backward)
        {
            var known = scene.m_prefabs.Find(p => p != null && p.name == name);
            if (known != null) return known;
            var go = Content.Prefab(scene, name, typeof(Rigidbody), typeof(Ship), typeof(Piece), typeof(WearNTear));
            go.GetComponent<Piece>().m_usage = Piece.UsageTagFlags.Misc;
            var ship = go.GetComponent<Ship>();
            ship.m_sailForceFactor = sail;
            ship.m_backwardForce = backward;
            var deck = Child(go, "deck", new Vector3(0f, 1f, 0f)).AddComponent<BoxCollider>();
            deck.size = new Vector3(4f, 0.2f, halfLen * 1.6f);
            // The float collider is a trigger, so it does not block the deck or the onboard box.
            ship.m_floatCollider = Child(go, "FloatCollider", Vector3.zero).AddComponent<BoxCollider>();
            ship.m_floatCollider.size = new Vector3(4f, 1f, halfLen * 2f);
            ship.m_floatCollider.isTrigger = true;
            var onboard = Child(go, "OnboardTrigger", new Vector3(0f, 2f, 0f)).AddComponent<BoxCollider>();
            onboard.isTrigger = true;
            onboard.size = new Vector3(5f, 3f, halfLen * 2f);
            ship.m_mastObject = Child(go, "mast", new Vector3(0f, 1f, 0f));
            ship.m_sailObject = Child(go, "Sail", new Vector3(0f, 6f, 0f));
            // The helm sits aft at 0.8 of halfLen, 9.6 m behind centre for the Drakkar. It points
            // back at the ship both ways, and its own transform is where a steering player
            // attaches.
            var helm = Child(go, "rudder", new Vector3(0f, 1.5f, -halfLen * 0.8f)).AddComponent<ShipControlls>();
            helm.m_ship = ship;
            helm.m_attachPoint = helm.transform;
            ship.m_shipControlls = helm;
            // The storage container's root override is the ship's network view, not a view of its
            // own.
            Child(go, "storage", new Vector3(0f, 1.2f, halfLen * 0.5f)).AddComponent<Container>().m_rootObjectOverride = go.GetComponent<ZNetView>();
            Child(go, "ladder", new Vector3(2f, 0f, 0f)).AddComponent<Ladder>();
            return go;
        }

        /// <summary>The vanilla hearth's parts: burning and fuel looks, a fire light, the warmth and player-base areas.</summary>
        static void Hearth(GameObject go)
        {
            // A hearth whose enabled object is already set is left as it is, so a real or already
            // built hearth is not rebuilt.
            var fire = go.GetComponent<Fireplace>();
            if (fire.m_enabledObject != null) return;
            // The start state is unlit and empty: enabled, high and full are inactive, and low and
            // empty are active. The hold test expects the Knarr's copy to show _enabled and full
            // and to hide empty.
            fire.m_enabledObject = Child(go, "_enabled", Vector3.zero, false);
            Child(fire.m_enabledObject, "Point light", Vector3.up).AddComponent<Light>().range = 6f;
            fire.m_enabledObjectHigh = Child(go, "_enabled_high", Vector3.zero, false);
            fire.m_enabledObjectLow = Child(go, "_enabled_low", Vector3.zero);
            fire.m_fullObject = Child(go, "full", Vector3.zero, false);
            fire.m_emptyObject = Child(go, "empty", Vector3.zero);
            fire.m_playerBaseObject = Child(go, "PlayerBase", Vector3.zero);
            fire.m_playerBaseObject.AddComponent<SphereCollider>().isTrigger = true;
            fire.m_playerBaseObject.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
            var warmth = Child(go, "FireWarmth", Vector3.zero);
            warmth.AddComponent<SphereCollider>().isTrigger = true;
            // This area carries PlayerBase as well as Heat and Fire. The hold test expects the
            // Knarr's heat areas to keep only Heat and Fire.
            warmth.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire | EffectArea.Type.PlayerBase;
        }
    }

    public class KnarrTests
    {
        /// <summary>
        /// Looked up by name on every access, so it follows whatever the module registered under
        /// HF_Knarr in the current scene.
        /// </summary>
        internal static GameObject Prefab => ZNetScene.instance.GetPrefab("HF_Knarr");

        /// <summary>A Knarr spawned off the player's side, as the world loads a built one.</summary>
        internal static GameObject Spawn(Vector3 offset)
        {
            // Placed at the player's current position plus the offset with no rotation. The tests
            // use 40 m ahead along z.
            var go = Object.Instantiate(Prefab, Player.m_localPlayer.transform.position + offset, Quaternion.identity);
            // The tests look for the Knarr's hearth, chest and ladders right after this, so the
            // two frames come before handing the ship back.
            Boot.Frames(2);
            return go;
        }

        /// <summary>The player back where and as it stood, with a frame for the camera to follow it there.</summary>
        internal static void Home(Player p, (Vector3 at, Quaternion facing) home)
        {
            p.transform.SetPositionAndRotation(home.at, home.facing);
            Boot.Frames(1);
        }

        static void Remove(GameObject go)
        {
            // The null check also catches a destroyed object. Destroying through ZNetScene takes
            // the network object as well as the GameObject.
            if (go != null) ZNetScene.instance.Destroy(go);
        }

        /// <summary>
        /// Looks the field up on the object's runtime type, so it can reach private fields of
        /// Player.
        /// </summary>
        static void SetField(object o, string field, object value) => AccessTools.Field(o.GetType(), field).SetValue(o, value);

        /// <summary>
        /// Static state shared by the Hits and Hit prefixes. It is set by Aim and can be changed
        /// while the patch is live, as the deck test does with aimAt.
        /// </summary>
        static Collider aimed;
        static Vector3 aimAt;

        /// <summary>
        /// Every faked hit has an upward normal and a distance of 1, whatever ray was cast.
        /// </summary>
        static RaycastHit Aimed() => new RaycastHit { collider = aimed, point = aimAt, normal = Vector3.up, distance = 1f };

        /// <summary>
        /// Harmony prefix: fills slot 0 of the caller's buffer, reports one hit, and returns false
        /// so the real RaycastNonAlloc never runs. The buffer must hold at least one element.
        /// </summary>
        static bool Hits(RaycastHit[] results, ref int __result)
        {
            results[0] = Aimed();
            __result = 1;
            return false;
        }

        /// <summary>
        /// Same as Hits for the single-hit Raycast: writes the out hit, returns true to the caller,
        /// and skips the original.
        /// </summary>
        static bool Hit(ref RaycastHit hitInfo, ref bool __result)
        {
            hitInfo = Aimed();
            __result = true;
            return false;
        }

        /// <summary>The engine's casts hit nothing here: the placement and hover rays are aimed at one collider while the
        /// result lives.</summary>
        internal static IDisposable Aim(Collider c, Vector3 at)
        {
            aimed = c;
            aimAt = at;
            // Only the two overloads matched by the parameter lists below are redirected. Both
            // prefixes read the static fields, so a later Aim call retargets an earlier live one.
            var h = new Harmony("ixrilio.tests.knarr.aim");
            h.Patch(AccessTools.Method(typeof(Physics), nameof(Physics.RaycastNonAlloc),
                    new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit[]), typeof(float), typeof(int), typeof(QueryTriggerInteraction) }),
                prefix: new HarmonyMethod(typeof(KnarrTests), nameof(Hits)));
            h.Patch(AccessTools.Method(typeof(Physics), nameof(Physics.Raycast),
                    new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) }),
                prefix: new HarmonyMethod(typeof(KnarrTests), nameof(Hit)));
            // Disposing unpatches everything registered under this Harmony id, which restores real
            // raycasts.
            return new Undo(h.UnpatchSelf);
        }

        /// <summary>
        /// Returns the ship's own private list rather than a copy, so Add and Remove change who the
        /// ship counts as aboard.
        /// </summary>
        static List<Player> Aboard(Ship s) => (List<Player>)AccessTools.Field(typeof(Ship), "m_players").GetValue(s);

        [Fact]
        public void TheKnarrIsBuiltFromTheDrakkarAndPlacedWithTheHammerForItsCost()
        {
            var p = Boot.World();
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            var piece = Prefab.GetComponent<Piece>();
            Assert.Contains(Prefab, hammer.m_pieces);
            Assert.Equal("$hf_knarr", piece.m_name);
            // The one requirement is the Drakkar's 30 FineWood from Register.
            Assert.Equal(("FineWood", 30), (piece.m_resources.Single().m_resItem.name, piece.m_resources.Single().m_amount));
            Assert.Equal(3000f, Prefab.GetComponent<WearNTear>().m_health);
            var ship = Prefab.GetComponent<Ship>();
            // 40 × 1.3 = 52 and 0.08 × 1.3 = 0.104: the Longship's handling scaled up, not the
            // Drakkar's 50 and 0.1.
            Assert.Equal(40f * 1.3f, ship.m_backwardForce, 3);
            Assert.Equal(0.08f * 1.3f, ship.m_sailForceFactor, 4);
            Assert.Equal(1.2f, Prefab.transform.localScale.x, 3);

            // Exactly the cost, 30 FineWood, goes into the inventory, so a count of 0 afterwards
            // shows the whole cost was charged.
            var wood = ObjectDB.instance.GetItemPrefab("FineWood").GetComponent<ItemDrop>();
            var stack = wood.m_itemData.Clone();
            stack.m_stack = 30;
            stack.m_dropPrefab = wood.gameObject;
            p.GetInventory().AddItem(stack);
            // With network init forced off, the instantiated copy is a ghost with no network
            // object of its own. The finally block clears the flag even if Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            GameObject ghost;
            try { ghost = Object.Instantiate(Prefab, p.transform.position + new Vector3(0f, 0f, 30f), Quaternion.identity); }
            finally { ZNetView.m_forceDisableInit = false; }
            // The anchors that exist before placement are noted, so the new one can be singled out
            // afterwards. The ghost also carries an anchor and is excluded by name.
            var before = Object.FindObjectsOfType<KnarrAnchor>().ToList();
            // The stand-in's ray misses, so Quartermaster (which re-aims the ghost before a placement) is off meanwhile.
            var qm = Boot.Module("Quartermaster");
            bool qmOn = qm.Enabled.Value;
            qm.Enabled.Value = false;
            // Setting the ghost and a Valid status directly lets TryPlacePiece place at the ghost
            // without the game's own placement update.
            SetField(p, "m_placementGhost", ghost);
            SetField(p, "m_placementStatus", Player.PlacementStatus.Valid);
            GameObject built = null;
            try
            {
                Assert.True(p.TryPlacePiece(piece));
                Boot.Frames(2);
                built = Object.FindObjectsOfType<KnarrAnchor>().Single(a => !before.Contains(a) && a.gameObject != ghost).gameObject;
                Assert.Equal(0, p.GetInventory().CountItems(wood.m_itemData.m_shared.m_name));
                // The built object's ZDO must carry the Knarr's prefab hash, not the Drakkar's it
                // was cloned from.
                Assert.Equal(SeafaringModule.KnarrHash, built.GetComponent<ZNetView>().GetZDO().GetPrefab());
                Assert.True(built.GetComponent<SeaShip>().knarr);
                Assert.Equal(p.GetPlayerID(), built.GetComponent<Piece>().GetCreator());
            }
            finally
            {
                // Clearing the ghost comes first, so the player is not left pointing at a
                // destroyed object.
                SetField(p, "m_placementGhost", null);
                qm.Enabled.Value = qmOn;
                Object.Destroy(ghost);
                p.GetInventory().RemoveItem(wood.m_itemData.m_shared.m_name, 30);
                Remove(built);
            }
        }

        [Fact]
        public void TheHoldHearthBurnsForGoodAndWarmsTheWholeHold()
        {
            Boot.World();
            var knarr = Spawn(new Vector3(0f, 0f, 40f));
            try
            {
                // The search includes inactive children, since parts of the hearth may start
                // inactive.
                var hearth = knarr.GetComponentsInChildren<Transform>(true).Single(t => t.name == "hf_hearth").gameObject;
                // There is no Fireplace, so no fuel logic runs: the fire is shown lit and full and
                // stays so.
                Assert.Null(hearth.GetComponent<Fireplace>());
                Assert.True(hearth.transform.Find("_enabled").gameObject.activeSelf);
                Assert.True(hearth.transform.Find("full").gameObject.activeSelf);
                Assert.False(hearth.transform.Find("empty").gameObject.activeSelf);
                // Unlike the registered hearth, the hold copy has no PlayerBase child and no
                // PlayerBase flag on its area.
                Assert.Null(hearth.transform.Find("PlayerBase"));
                Assert.Equal(EffectArea.Type.Heat | EffectArea.Type.Fire, hearth.GetComponentInChildren<EffectArea>(true).m_type);
                var light = hearth.GetComponentInChildren<Light>(true);
                // The light range is 16, against the 6 the registered hearth's light gets.
                Assert.Equal(16f, light.range);
                Assert.NotNull(light.GetComponent<LightLod>());

                // Five separate heat areas named hf_heat spread the warmth across the hold, beyond
                // the hearth's own area.
                var heat = knarr.GetComponentsInChildren<EffectArea>().Where(e => e.name == "hf_heat").ToList();
                Assert.Equal(5, heat.Count);
                Assert.All(heat, e => Assert.Equal(EffectArea.Type.Heat | EffectArea.Type.Fire, e.m_type));
                var comfort = knarr.GetComponentsInChildren<Piece>().Where(c => c.name == "hf_comfort").ToList();
                Assert.Equal(3, comfort.Count);
                // Each of the three comfort pieces gives 5 comfort in group 101 and cannot be
                // removed.
                Assert.All(comfort, c => Assert.Equal((5, (Piece.ComfortGroup)101, false), (c.m_comfort, c.m_comfortGroup, c.m_canBeRemoved)));
            }
            finally { Remove(knarr); }
        }

        [Fact]
        public void TheCargoHoldIsOneEightByEightChestThatKeepsItsLoad()
        {
            Boot.World();
            var knarr = Spawn(new Vector3(0f, 0f, 40f));
            try
            {
                var chest = knarr.GetComponentInChildren<Container>();
                Assert.Equal(("$hf_knarr_hold_chest", 8, 8), (chest.m_name, chest.GetInventory().GetWidth(), chest.GetInventory().GetHeight()));
                Assert.Equal(2f, chest.transform.Find("hf_piece_chest_blackmetal").lossyScale.x, 3);
                var wood = ObjectDB.instance.GetItemPrefab("FineWood").GetComponent<ItemDrop>().m_itemData.Clone();
                wood.m_stack = 20;
                // One 20-piece FineWood stack takes a single slot.
                Assert.True(chest.GetInventory().AddItem(wood));
                var zdo = knarr.GetComponent<ZNetView>().GetZDO();
                // A non-empty items string on the Knarr's own ZDO shows the load is saved with the
                // ship.
                Assert.False(string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_items, "")));

                var gui = InventoryGui.instance;
                // InventoryGui needs a container rect to build its window in, so a bare one is
                // hung under the GUI and removed in the finally block.
                var win = new GameObject("Container", typeof(RectTransform));
                win.transform.SetParent(gui.transform, false);
                gui.m_container = (RectTransform)win.transform;
                try
                {
                    gui.Show(chest);
                    Boot.Frames(5);
                    var count = win.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Single(t => t.transform.parent.name == "HF_KnarrCount");
                    // The label counts used slots against 8 × 8 = 64, so one stack reads 1 of 64.
                    Assert.Equal("<b>1</b><color=#999180> / 64</color>", count.text);
                }
                finally
                {
                    gui.Hide();
                    gui.m_container = null;
                    Object.Destroy(win);
                    Boot.Frames(1);
                }
            }
            finally { Remove(knarr); }
        }

        [Fact]
        public void TheAnchorHotkeyHoldsTheSteeredKnarrAndRaisesItAgain()
        {
            var p = Boot.World();
            var knarr = Spawn(new Vector3(0f, 0f, 40f));
            var ship = knarr.GetComponent<Ship>();
            var body = knarr.GetComponent<Rigidbody>();
            var helm = knarr.GetComponentInChildren<ShipControlls>();
            // One fixed update of a full second, starting from 3 m/s sideways; the returned x
            // speed shows how much drift survives the step.
            float Drift()
            {
                body.linearVelocity = new Vector3(3f, 0f, 0f);
                ship.CustomFixedUpdate(1f);
                return body.linearVelocity.x;
            }
            try
            {
                K.AnchorKey.Value = KeyCode.F9;
                // The player must be aboard and at the helm for the hotkey to reach this ship.
                Aboard(ship).Add(p);
                p.StartDoodadControl(helm);
                // The unanchored drift is the baseline for both later comparisons.
                float free = Drift();
                knarr.GetComponent<ZNetView>().InvokeRPC("Forward");
                Assert.Equal(Ship.Speed.Slow, ship.GetSpeedSetting());

                Boot.Press(KeyCode.F9);
                Assert.True(KnarrAnchor.IsDropped(ship));
                Assert.Equal(Ship.Speed.Stop, ship.GetSpeedSetting());
                knarr.GetComponent<ZNetView>().InvokeRPC("Forward");
                Assert.Equal(Ship.Speed.Stop, ship.GetSpeedSetting());
                // Anchoring multiplies the surviving drift by e^-grip. A grip of 1, for example,
                // leaves about 37 % of the free value.
                Assert.Equal(free * Mathf.Exp(-K.AnchorGrip.Value), Drift(), 3);

                Boot.Press(KeyCode.F9);
                Assert.False(KnarrAnchor.IsDropped(ship));
                // After the second press the drift is back to the free value, so raising the
                // anchor leaves no damping behind.
                Assert.Equal(free, Drift(), 3);
            }
            finally
            {
                // The key is set back to None so later tests pressing F9 do not toggle an anchor.
                K.AnchorKey.Value = KeyCode.None;
                p.StopDoodadControl();
                Aboard(ship).Remove(p);
                Remove(knarr);
            }
        }

        [Fact]
        public void LaddersLeadFromTheWaterOntoTheDeckAndBetweenDeckAndHold()
        {
            Boot.World();
            var knarr = Spawn(new Vector3(0f, 0f, 40f));
            try
            {
                // Two ladders share the name hf_ladder; the one whose display name is the down
                // ladder gets a _down suffix, so the dictionary keys stay unique.
                var ladders = knarr.GetComponentsInChildren<Ladder>().ToDictionary(l => l.name + (l.m_name == "$hf_knarr_ladder_down" ? "_down" : ""));
                Assert.Equal(new[] { "hf_boarding_port", "hf_boarding_stb", "hf_ladder", "hf_ladder_down" }, ladders.Keys.OrderBy(k => k));
                // Checks are made in the Knarr's local space, so they hold wherever it spawned.
                Vector3 Local(Transform t) => knarr.transform.InverseTransformPoint(t.position);
                // 5.14 is the local deck height and 1.1 the hold floor height these checks measure
                // against.
                float deck = 5.14f, floor = 1.1f;
                foreach (var side in new[] { ("stb", 1f), ("port", -1f) })
                {
                    var l = ladders["hf_boarding_" + side.Item1];
                    var box = l.GetComponent<BoxCollider>();
                    // The bottom of the ladder's box, its local y plus the box centre minus half
                    // its height, must sit below the floor level.
                    Assert.True(Local(l.transform).y + (box.center.y - box.size.y / 2f) < floor, "reaches into the water");
                    Assert.Equal(side.Item2, Mathf.Sign(Local(l.m_targetPos).x));
                    // The landing point is nearer the centreline than the ladder foot, so boarding
                    // ends on deck rather than over the side.
                    Assert.True(Mathf.Abs(Local(l.m_targetPos).x) < Mathf.Abs(Local(l.transform).x), "lands inside the rail");
                    Assert.InRange(Local(l.m_targetPos).y, deck, deck + 0.2f);
                }
                Assert.Equal("$hf_knarr_ladder_up", ladders["hf_ladder"].m_name);
                Assert.InRange(Local(ladders["hf_ladder"].transform).y, floor, deck);
                Assert.InRange(Local(ladders["hf_ladder"].m_targetPos).y, deck, deck + 0.2f);
                Assert.InRange(Local(ladders["hf_ladder_down"].transform).y, deck, deck + 1f);
                Assert.InRange(Local(ladders["hf_ladder_down"].m_targetPos).y, floor, floor + 0.2f);
            }
            finally { Remove(knarr); }
        }
    
        /// <summary>Deck building rests on the custom hull: only BuildCustom (which needs the model art) gives the ship its
        /// KnarrDeckHost, and a scaled hull such as the 1.2x fallback is refused. The live fallback Knarr is given the host as
        /// BuildCustom gives it.</summary>
        [Fact]
        public void APieceBuiltOnTheDeckIsBoundToTheKnarrAndRidesWithIt()
        {
            var p = Boot.World();
            // The player's starting pose is kept so Home can put it back in the finally block.
            var home = (p.transform.position, p.transform.rotation);
            var knarr = Spawn(new Vector3(0f, 0f, 40f));
            var hammer = p.GetInventory().AddItem("Hammer", 1, 1, 0, 0L, "");
            var bench = ZNetScene.instance.GetPrefab("piece_bench").GetComponent<Piece>();
            var table = hammer.m_shared.m_buildPieces;
            // The bench joins the hammer's table for this test only and is removed in the finally
            // block.
            table.m_pieces.Add(bench.gameObject);
            // Of the colliders named hf_deckcol, the highest one is taken as the deck to build on.
            var deck = knarr.GetComponentsInChildren<BoxCollider>().Where(c => c.name == "hf_deckcol").OrderByDescending(c => c.transform.position.y).First();
            var host = knarr.AddComponent<KnarrDeckHost>();
            // The world point at the top centre of the deck box. It moves whenever the Knarr is
            // scaled or moved, so it is computed afresh each time.
            Vector3 Top() => deck.transform.TransformPoint(deck.center + new Vector3(0f, deck.size.y / 2f, 0f));
            var aim = Aim(deck, Top());
            KnarrDeckPiece built = null;
            Vector2Int selected = default;
            var category = Piece.PieceCategory.Misc;
            try
            {
                p.transform.position = Top() + new Vector3(1f, 0f, 0f);
                p.EquipItem(hammer);
                // Free placement, so no materials are needed. It is reset in the finally block.
                SetField(p, "m_noPlacementCost", true);
                // The private list refresh makes the newly added bench selectable.
                AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList").Invoke(p, null);
                // The build category and selection are saved so the finally block can restore
                // them.
                p.GetBuildSelection(out _, out selected, out _, out category, out _);
                p.SetBuildCategory(bench.m_category);
                int i = p.GetBuildPieces().IndexOf(bench);
                // Grid coordinates come from the list index: with a grid width of 10, index 23
                // would give column 3, row 2.
                p.SetSelectedPiece(new Vector2Int(i % PieceTable.GridWidth, i / PieceTable.GridWidth));
                Boot.Frames(1);
                Assert.Equal(Player.PlacementStatus.Invalid, p.GetPlacementStatus());

                // Setting the scale to 1 moves the deck top, so the aim point and the player are
                // moved to the new top before the next check.
                knarr.transform.localScale = Vector3.one;
                // The live patch reads this static field, so changing it re-aims without patching
                // again.
                aimAt = Top();
                p.transform.position = aimAt + new Vector3(1f, 0f, 0f);
                Boot.Frames(1);
                Assert.Equal(Player.PlacementStatus.Valid, p.GetPlacementStatus());
                Assert.True(p.TryPlacePiece(bench));
                built = Object.FindObjectsOfType<KnarrDeckPiece>().Single();
                var zdo = built.GetComponent<ZNetView>().GetZDO();
                // The piece's ZDO names its host by the host's Uid under PieceKey.
                Assert.Equal(host.Uid, zdo.GetString(KnarrDeckRules.PieceKey, ""));
                Assert.Same(knarr.transform, built.transform.parent);
                Assert.True(zdo.GetVec3(KnarrDeckRules.LocalPosKey, out Vector3 lp));
                // The stored local position is the aim point expressed in the Knarr's space.
                Assert.Equal(knarr.transform.InverseTransformPoint(aimAt), lp);

                // After a 10 m move and a 90° turn, the piece must follow through the stored local
                // position, and its ZDO position must follow too.
                knarr.transform.SetPositionAndRotation(knarr.transform.position + new Vector3(10f, 0f, 0f), Quaternion.Euler(0f, 90f, 0f));
                EngineLoop.Run(3, 1f);
                Assert.Equal(knarr.transform.TransformPoint(lp), built.transform.position);
                Assert.Equal(built.transform.position, zdo.GetPosition());

                ZNetScene.instance.Destroy(knarr);
                knarr = null;
                Boot.Frames(1);
                Assert.True(built != null && built.transform.parent == null);
                // With "x" as the default, this passes only if the key holds an empty value, not
                // if it is absent.
                Assert.Equal("", zdo.GetString(KnarrDeckRules.PieceKey, "x"));
            }
            finally
            {
                // The patch is removed first, so the restoring calls below see real raycasts.
                aim.Dispose();
                table.m_pieces.Remove(bench.gameObject);
                p.SetBuildCategory(category);
                p.SetSelectedPiece(selected);
                SetField(p, "m_noPlacementCost", false);
                AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList").Invoke(p, null);
                p.UnequipItem(hammer);
                p.GetInventory().RemoveItem(hammer);
                Home(p, home);
                if (built != null) Remove(built.gameObject);
                Remove(knarr);
            }
        }
    
        [Fact]
        public void DeckRulesKeepTheStairClearRefuseRidersAndWriteOnlyRealMoves()
        {
            var stair = new List<float[]> { new[] { -1f, 1f, 0f, 5f, -3f, 0f } };
            // A point at x 0 falls inside this stair's keep-out, and the same point moved to x 1
            // does not.
            Assert.True(KnarrDeckRules.InKeepOut(new Vector3(0f, 1f, -1f), stair));
            Assert.False(KnarrDeckRules.InKeepOut(new Vector3(1f, 1f, -1f), stair));
            // The text names the kind of object refused, depending on which flags are set.
            Assert.Equal("a ship", KnarrDeckRules.Refuse(true, true, true));
            Assert.Equal("a cart", KnarrDeckRules.Refuse(true, false, true));
            Assert.Equal("a moving object", KnarrDeckRules.Refuse(true, false, false));
            Assert.True(KnarrDeckRules.LiftNotOnWood(true, WearNTear.MaterialType.Marble, true));
            Assert.False(KnarrDeckRules.LiftNotOnWood(true, WearNTear.MaterialType.Iron, true));
            Assert.False(KnarrDeckRules.LiftNotOnWood(true, WearNTear.MaterialType.Stone, false));

            var q = Quaternion.Euler(0f, 30f, 0f);
            // A 0.2 m shift with a 1.5° turn stays under the write thresholds; 0.3 m alone or 2.5°
            // alone crosses them.
            Assert.False(KnarrDeckRules.NeedsWrite(Vector3.zero, q, new Vector3(0.2f, 0f, 0f), Quaternion.Euler(0f, 31.5f, 0f)));
            Assert.True(KnarrDeckRules.NeedsWrite(Vector3.zero, q, new Vector3(0.3f, 0f, 0f), q));
            Assert.True(KnarrDeckRules.NeedsWrite(Vector3.zero, q, Vector3.zero, Quaternion.Euler(0f, 32.5f, 0f)));
            // A negated quaternion is the same rotation, so it must not count as a move.
            Assert.False(KnarrDeckRules.NeedsWrite(Vector3.zero, q, Vector3.zero, new Quaternion(-q.x, -q.y, -q.z, -q.w)));
        }
    }
}
