/*
 * Exercises the seafaring module against a booted world. SeafaringContent registers the items,
 * stations, boar and crate that the tests expect to find. SeafaringTests then drives a spawned
 * Knarr through the wind-trim HUD, rowing, the livestock pen, ledger fittings, naming, patching,
 * wreck crates, righting and a kraken grip, and ends with direct checks of the pure rule
 * functions. Each world test starts from Boot.World() and advances time with Boot.Frames or
 * EngineLoop. It undoes the world changes it makes in a finally block, so the next test starts
 * from the same state. Helpers reach private fields through Harmony's AccessTools and find UI by
 * label or parent name, so they need exactly one match to be active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.Modules.Knarr;
using Ixrilio.Modules.Sail;
using Ixrilio.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Ixrilio.Tests
{
    /// <summary>The stations and materials the Ship's Ledger orders ask for, and a boar for the livestock pen, under the
    /// game's names.</summary>
    public class SeafaringContent : IWorldContent
    {
        public void Register(ObjectDB db, ZNetScene scene)
        {
            // Each material becomes an item prefab known to both ObjectDB and ZNetScene, so
            // inventories can add it by prefab name and Count can resolve its shared name.
            foreach (var n in new[] { "FineWood", "Iron", "LeatherScraps", "Coal", "Resin" }) Content.Item(db, scene, n);
            Content.Prefab(scene, "Boar", typeof(Rigidbody), typeof(Character));
            Content.Prefab(scene, "CargoCrate", typeof(Container));
            foreach (var (station, exts) in new[] { ("forge", new[] { "forge_ext1", "forge_ext2" }), ("piece_workbench", new[] { "piece_workbench_ext1" }) })
            {
                var cs = Content.Prefab(scene, station, typeof(CraftingStation)).GetComponent<CraftingStation>();
                foreach (var e in exts) Content.Prefab(scene, e, typeof(StationExtension)).GetComponent<StationExtension>().m_craftingStation = cs;
            }
        }
    }

    public class SeafaringTests
    {
        static void Remove(GameObject go)
        {
            // Unity's overloaded == treats a destroyed object as null, so a ship that has already
            // sunk or been removed is skipped rather than destroyed twice.
            if (go != null) ZNetScene.instance.Destroy(go);
        }

        static void Near(Color want, Color got)
        {
            // The three RGB differences are summed and alpha is ignored, so the tolerance is
            // shared across channels. For example, 0.005 off in red and 0.005 off in green totals
            // 0.01 and passes, while 0.006 in each fails.
            Assert.InRange(Mathf.Abs(want.r - got.r) + Mathf.Abs(want.g - got.g) + Mathf.Abs(want.b - got.b), 0f, 0.01f);
        }

        /// <summary>
        /// Reads Ship's private m_players list through reflection and casts it to
        /// List&lt;Player&gt;.
        /// </summary>
        static List<Player> Aboard(Ship s) => (List<Player>)AccessTools.Field(typeof(Ship), "m_players").GetValue(s);

        [Fact]
        public void ThePointsOfSailHintRingsTheWindRoseAndReadsTheTrim()
        {
            var p = Boot.World();
            var hud = global::Hud.instance;
            // Builds the minimal ShipHud → WindIconRoot → WindIcon chain and wires it into Hud's
            // three ship fields, which finally clears again. The trim ring is then looked up as a
            // child of shipHud.
            var shipHud = new GameObject("ShipHud", typeof(RectTransform));
            shipHud.transform.SetParent(hud.transform, false);
            var rose = new GameObject("WindIconRoot", typeof(RectTransform));
            rose.transform.SetParent(shipHud.transform, false);
            var icon = new GameObject("WindIcon", typeof(RectTransform)).AddComponent<Image>();
            icon.transform.SetParent(rose.transform, false);
            icon.rectTransform.anchoredPosition = new Vector2(0f, 50f);
            hud.m_shipHudRoot = shipHud;
            hud.m_shipWindIconRoot = (RectTransform)rose.transform;
            hud.m_shipWindIcon = icon;
            var wind = AccessTools.Field(typeof(EnvMan), "m_windDir");
            // The current wind direction is kept so finally can put it back after the test steers
            // the wind.
            var calm = wind.GetValue(EnvMan.instance);
            var knarr = KnarrTests.Spawn(new Vector3(0f, 0f, 40f));
            var ship = knarr.GetComponent<Ship>();
            // First whole angle from 0 to 179 that Classify labels Sweet. First throws if no angle
            // in that range qualifies.
            float sweet = Enumerable.Range(0, 180).First(a => SailRules.Classify(a, true) == SailRules.Trim.Sweet);
            try
            {
                // The player takes the helm before the two Forward RPCs, so the ship is being
                // steered while the wind is set.
                p.StartDoodadControl(knarr.GetComponentInChildren<ShipControlls>());
                knarr.GetComponent<ZNetView>().InvokeRPC("Forward");
                knarr.GetComponent<ZNetView>().InvokeRPC("Forward");
                // The wind is the ship's forward vector turned sweet degrees about the vertical
                // axis, which puts it at a sweet-trim angle to the hull.
                wind.SetValue(EnvMan.instance, Quaternion.Euler(0f, sweet, 0f) * knarr.transform.forward);
                // Sixty frames let the hint appear and reach full opacity before its alpha is
                // asserted.
                Boot.Frames(60);
                var trim = shipHud.transform.Find("hf_sf_trim");
                Assert.True(trim.gameObject.activeSelf);
                Assert.Equal(1f, trim.GetComponent<CanvasGroup>().alpha);
                SailRules.SweetBand(SailRules.SweetFrac, out float lo, out float hi);
                // The sweet arc fills the band's share of a full circle, compared to four decimal
                // places. For example, a band from 60 to 120 would give 60/360 ≈ 0.1667.
                Assert.Equal((hi - lo) / 360f, trim.Find("sweet0").GetComponent<Image>().fillAmount, 4);
                Assert.Equal((180f - SailRules.NoGoEdgeTheta) / 360f, trim.Find("nogo1").GetComponent<Image>().fillAmount, 4);
                var rune = trim.Find("rune").GetComponent<TextMeshProUGUI>();
                Near(Theme.Gold, rune.color);

                // With the wind vector opposite to the ship's forward, the rune is expected to
                // switch to this fixed colour within 60 frames.
                wind.SetValue(EnvMan.instance, -knarr.transform.forward);
                Boot.Frames(60);
                Near(new Color(0.78f, 0.27f, 0.18f), rune.color);

                // Leaving the helm hides the trim group after a single frame.
                p.StopDoodadControl();
                Boot.Frames(1);
                Assert.False(trim.gameObject.activeSelf);
            }
            finally
            {
                p.StopDoodadControl();
                wind.SetValue(EnvMan.instance, calm);
                Remove(knarr);
                hud.m_shipHudRoot = null;
                hud.m_shipWindIconRoot = null;
                hud.m_shipWindIcon = null;
                TrimHud.Remove();
                Object.Destroy(shipHud);
            }
        }
    
        /// <summary>A live Knarr with the given fittings in its data, its fittings built.</summary>
        static SeaShip Fitted(Vector3 offset, SailRules.Upg fitted)
        {
            var knarr = KnarrTests.Spawn(offset);
            // The fittings go into the ZDO as an int of Upg flags, and RefreshAll plus two frames
            // give the ship time to build them before it is returned.
            knarr.GetComponent<ZNetView>().GetZDO().Set(SeafaringModule.ZUpg, (int)fitted);
            SeaShip.RefreshAll();
            Boot.Frames(2);
            return knarr.GetComponent<SeaShip>();
        }

        [Fact]
        public void ASeatedRowerPullsAnOarWhileTheShipRowsAndStopsWhenStandingUp()
        {
            var p = Boot.World();
            var home = (p.transform.position, p.transform.rotation);
            var ship = Fitted(new Vector3(0f, 0f, 40f), SailRules.Upg.Benches);
            try
            {
                // Single throws unless exactly one chair is named hf_sf_oar_0.
                var bench = ship.GetComponentsInChildren<Chair>().Single(c => c.name == "hf_sf_oar_0");
                p.transform.position = bench.transform.position;
                Assert.True(bench.Interact(p, false, false));
                ship.nview.InvokeRPC("Forward");
                // Stamina is sampled after the ship is ordered forward, so the drop measured after
                // the run is what rowing cost.
                float stamina = p.GetStamina();
                EngineLoop.Run(3, 1f);
                Assert.Equal(1, ship.Rowers);
                Assert.True(p.GetStamina() < stamina);

                // Standing up must bring the rower count back to zero after another run.
                p.AttachStop();
                EngineLoop.Run(3, 1f);
                Assert.Equal(0, ship.Rowers);
            }
            finally
            {
                p.AttachStop();
                // Stamina is refilled so later tests do not start with a tired player.
                p.AddStamina(p.GetMaxStamina());
                KnarrTests.Home(p, home);
                Remove(ship.gameObject);
            }
        }
    
        [Fact]
        public void ATamedAnimalInAKnarrsPenRidesWithHerBesideAnotherKnarr()
        {
            var near = Fitted(new Vector3(0f, 0f, 40f), SailRules.Upg.None);
            var ship = Fitted(new Vector3(0f, 0f, 60f), SailRules.Upg.None);
            var spot = new Vector3(4f, 4f, 0f);
            // The boar is placed at a fixed local offset of (4, 4, 0) in the later ship's space.
            var boar = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), ship.transform.TransformPoint(spot), Quaternion.identity);
            try
            {
                Assert.True(SeaShip.All.IndexOf(near) < SeaShip.All.IndexOf(ship));
                ship.Z.Set(SeafaringModule.ZPen, true);
                boar.GetComponent<Character>().SetTamed(true);
                Boot.Frames(2);
                // The ship is shifted five times by (1, 0, 1), five metres in x and z in total.
                // The boar must keep its local offset within one centimetre, so it moved with her.
                for (int i = 0; i < 5; i++)
                {
                    ship.transform.position += new Vector3(1f, 0f, 1f);
                    Boot.Frames(1);
                }
                Assert.InRange(Vector3.Distance(spot, ship.transform.InverseTransformPoint(boar.transform.position)), 0f, 0.01f);
            }
            finally
            {
                Remove(boar);
                Remove(ship.gameObject);
                Remove(near.gameObject);
            }
        }
    
        static void Give(Player p, params (string item, int n)[] items)
        {
            // Adds n of the item with quality 1, variant 0 and no crafter.
            foreach (var (item, n) in items) p.GetInventory().AddItem(item, n, 1, 0, 0L, "");
        }

        /// <summary>
        /// Inventories count by the item's shared name token, not by prefab name, so the prefab is
        /// resolved to that token first.
        /// </summary>
        static int Count(Player p, string item) => p.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        static void Clear(Player p, params string[] items)
        {
            // Removes up to 999 of each item so leftovers from a test cannot carry into the next
            // one.
            foreach (var i in items) p.GetInventory().RemoveItem(ObjectDB.instance.GetItemPrefab(i).GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 999);
        }

        /// <summary>Stations of the game's kind beside the ship, each extension two metres on from the last.</summary>
        static List<GameObject> Stations(SeaShip ship, params string[] prefabs) =>
            prefabs.Select((n, i) => Object.Instantiate(ZNetScene.instance.GetPrefab(n), ship.transform.position + new Vector3(12f + 2f * i, 0f, 0f), Quaternion.identity)).ToList();

        /// <summary>The player at the stern board, which opens the Ship's Ledger.</summary>
        static void OpenLedger(Player p, SeaShip ship)
        {
            // First throws if the ship has no BoardUse child.
            var board = ship.GetComponentsInChildren<BoardUse>().First();
            p.transform.position = board.transform.position;
            Assert.True(board.Interact(p, false, false));
        }

        static void Click(string label) =>
            Object.FindObjectsOfType<Button>().Single(b => b.gameObject.activeInHierarchy && b.GetComponentInChildren<TextMeshProUGUI>().text.StartsWith(label)).onClick.Invoke();

        /// <summary>
        /// The ledger body is the one text whose parent object is named Body.
        /// </summary>
        static string LedgerText() => Object.FindObjectsOfType<TextMeshProUGUI>().Single(t => t.transform.parent.name == "Body").text;

        [Fact]
        public void RailShieldsAreFittedFromTheLedgerForTheirCostWithAForgeBesideTheShip()
        {
            var p = Boot.World();
            var home = (p.transform.position, p.transform.rotation);
            var ship = Fitted(new Vector3(0f, 0f, 40f), SailRules.Upg.None);
            // The sail factor before fitting is kept so the 3% cut can be checked against it.
            float sail = ship.ship.m_sailForceFactor;
            var stations = new List<GameObject>();
            try
            {
                Give(p, ("FineWood", 30), ("Iron", 24), ("LeatherScraps", 16));
                OpenLedger(p, ship);
                Click("Fittings");
                // Without a forge nearby the order is refused: no flag is set and the iron stays
                // at 24.
                Click("Fit rail shields");
                Assert.Equal(0, ship.Z.GetInt(SeafaringModule.ZUpg));
                Assert.Equal(24, Count(p, "Iron"));

                // A forge and both of its extensions are placed beside the ship before the second
                // attempt.
                stations = Stations(ship, "forge", "forge_ext1", "forge_ext2");
                Click("Fit rail shields");
                Assert.True(SailRules.Has(ship.Z.GetInt(SeafaringModule.ZUpg), SailRules.Upg.Shields));
                // A successful fitting takes all 30 FineWood, 24 Iron and 16 LeatherScraps given.
                Assert.Equal((0, 0, 0), (Count(p, "FineWood"), Count(p, "Iron"), Count(p, "LeatherScraps")));
                Boot.Frames(40);
                // Forty frames let the fitting apply. Health becomes 3000 × 1.15 = 3450 and the
                // sail force 97% of its earlier value.
                Assert.Equal(3000f * 1.15f, ship.wnt.m_health, 2);
                Assert.Equal(sail * 0.97f, ship.ship.m_sailForceFactor, 4);
                Assert.Contains("<color=#F5CC73>Rail shields</color>: fitted", LedgerText());
            }
            finally
            {
                Ledger.Close();
                Clear(p, "FineWood", "Iron", "LeatherScraps");
                KnarrTests.Home(p, home);
                stations.ForEach(Remove);
                Remove(ship.gameObject);
            }
        }

        [Fact]
        public void TheBuilderCarvesTheShipsNameAtAWorkbenchAndItShowsOnTheBoard()
        {
            var p = Boot.World();
            var home = (p.transform.position, p.transform.rotation);
            var ship = Fitted(new Vector3(0f, 0f, 40f), SailRules.Upg.None);
            var stations = Stations(ship, "piece_workbench", "piece_workbench_ext1");
            try
            {
                Give(p, ("FineWood", 8), ("Coal", 4));
                OpenLedger(p, ship);
                // Opens the naming dialog, waits one frame for its field, types each character
                // through the Input System keyboard, then confirms.
                void Carve(string name)
                {
                    Click("Carve her name");
                    Boot.Frames(1);
                    foreach (char c in name) UnityEngine.InputSystem.Keyboard.current.OnTextInput(c);
                    Click("OK");
                }
                Carve("Sea Wolf");
                // Rejected because the player is not yet the ship's creator; the name stays empty.
                Assert.Equal("", ship.Z.GetString(SeafaringModule.ZName));

                ship.GetComponent<Piece>().SetCreator(p.GetPlayerID());
                // Rejected as typed, so nothing is stored and nothing is spent.
                Carve("Sea  Wolf!");
                Assert.Equal("", ship.Z.GetString(SeafaringModule.ZName));
                Carve("Sea  Wolf");
                // The double space is collapsed, so "Sea  Wolf" is stored as "Sea Wolf", and the
                // carving costs 8 FineWood and 4 Coal.
                Assert.Equal("Sea Wolf", ship.Z.GetString(SeafaringModule.ZName));
                Assert.Equal((0, 0), (Count(p, "FineWood"), Count(p, "Coal")));
                Boot.Frames(40);
                // After forty frames the board's hover name and the ledger both show the carved
                // name.
                Assert.Equal("Sea Wolf", ship.GetComponentInChildren<BoardUse>().GetHoverName());
                Assert.Contains("Name board: Sea Wolf", LedgerText());
            }
            finally
            {
                Ledger.Close();
                Clear(p, "FineWood", "Coal");
                KnarrTests.Home(p, home);
                stations.ForEach(Remove);
                Remove(ship.gameObject);
            }
        }

        [Fact]
        public void AnAnchoredDamagedHullIsPatchedAtSeaOnceACooldown()
        {
            var p = Boot.World();
            var home = (p.transform.position, p.transform.rotation);
            var ship = Fitted(new Vector3(0f, 0f, 40f), SailRules.Upg.None);
            try
            {
                // The hull is set to 2000 of its 3000 health so there is damage to patch.
                ship.Z.Set(ZDOVars.s_health, 2000f);
                Give(p, ("Resin", 24), ("FineWood", 16));
                OpenLedger(p, ship);
                Click("Patch the hull");
                // Patching is refused while the ship is not anchored: health stays 2000.
                Assert.Equal(2000f, ship.Z.GetFloat(ZDOVars.s_health));

                ship.Z.Set(SeafaringModule.ZAnchor, true);
                Click("Patch the hull");
                // Once anchored, one patch adds 5% of 3000 = 150 health (2000 → 2150) and takes 12
                // Resin and 8 FineWood (24 → 12, 16 → 8).
                Assert.Equal(2000f + 3000f * 0.05f, ship.Z.GetFloat(ZDOVars.s_health));
                Assert.Equal((12, 8), (Count(p, "Resin"), Count(p, "FineWood")));
                // An immediate second patch is refused by the cooldown, so health and resin stay
                // where the first patch left them.
                Click("Patch the hull");
                Assert.Equal(2150f, ship.Z.GetFloat(ZDOVars.s_health));
                Assert.Equal(12, Count(p, "Resin"));
            }
            finally
            {
                Ledger.Close();
                Clear(p, "Resin", "FineWood");
                KnarrTests.Home(p, home);
                Remove(ship.gameObject);
            }
        }
    
        [Fact]
        public void ASunkKnarrsCargoFloatsUpInCratesSealedForHerCrew()
        {
            var p = Boot.World();
            var ship = Fitted(new Vector3(0f, 0f, 40f), SailRules.Upg.None);
            var z = ship.Z;
            // The gap between network time and Unity time is kept so finally can restore the net
            // clock after it is moved forward.
            double offset = ZNet.instance.GetTimeSeconds() - Time.time;
            var crates = new List<Container>();
            try
            {
                // The creator is set to an ID other than the player's, so the crate stays sealed
                // against this player.
                ship.GetComponent<Piece>().SetCreator(999L);
                z.Set(SeafaringModule.ZName, "Sea Wolf");
                var hold = ship.GetComponentInChildren<Container>().GetInventory();
                foreach (var (item, n) in new[] { ("FineWood", 30), ("Iron", 24), ("Resin", 12) }) hold.AddItem(item, n, 1, 0, 0L, "");
                var hit = new HitData();
                hit.m_damage.m_damage = 1e6f;
                // Damage of 1e6 sinks the ship, and two frames later the Unity object compares
                // equal to null.
                ship.wnt.Damage(hit);
                Boot.Frames(2);
                Assert.True(ship == null);

                crates = Object.FindObjectsOfType<Container>().Where(c => c.name.StartsWith(Wreck.CratePrefab)).ToList();
                var crate = Assert.Single(crates);
                // Exactly one crate must hold the hold's full contents, sorted by shared name so
                // the order does not matter.
                Assert.Equal(new[] { ("$item_finewood", 30), ("$item_iron", 24), ("$item_resin", 12) },
                    crate.GetInventory().GetAllItems().Select(i => (i.m_shared.m_name, i.m_stack)).OrderBy(i => i.Item1));
                Assert.Contains("From the wreck of Sea Wolf", crate.GetHoverText());
                Assert.Contains("Sealed for her crew: 20 min", crate.GetHoverText());
                Assert.False(crate.Interact(p, false, false));

                // Moving net time 20 minutes and one second (1201 s) past now lifts the seal, and
                // the same player may open the crate.
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 20 * 60 + 1);
                Assert.True(crate.Interact(p, false, false));
            }
            finally
            {
                ZNet.instance.SetNetTime(Time.time + offset);
                // The successful Interact opened the inventory screen, so it is hidden before
                // cleanup.
                InventoryGui.instance.Hide();
                crates.ForEach(c => Remove(c.gameObject));
                // The ship is normally already gone here; the check covers an assertion that
                // failed before she sank.
                if (ship != null) Remove(ship.gameObject);
                Boot.Frames(1);
            }
        }
    
        [Fact]
        public void HoldingUseAtACapsizedHullRightsHer()
        {
            var p = Boot.World();
            var home = (p.transform.position, p.transform.rotation);
            var ship = Fitted(new Vector3(0f, 0f, 40f), SailRules.Upg.None);
            var (solo, heave) = (SeafaringModule.RightSolo.Value, SeafaringModule.RightStamina.Value);
            // Rolling 180 degrees about the ship's forward (Z) axis turns her keel up. Both the
            // transform and the ZDO are set so they agree.
            var keel = Quaternion.Euler(0f, 0f, 180f);
            ship.transform.rotation = keel;
            ship.Z.SetRotation(keel);
            var hull = ship.GetComponentsInChildren<BoxCollider>().First(c => c.name == "deck");
            // The returned aim is disposable and is released in finally.
            var aim = KnarrTests.Aim(hull, ship.transform.position);
            try
            {
                SeafaringModule.RightSolo.Value = 8f;
                SeafaringModule.RightStamina.Value = 2f;
                p.transform.position = ship.transform.position + new Vector3(3f, 0f, 0f);
                float stamina = p.GetStamina();
                string righted = $"[Seafaring] ship {ship.Z.m_uid} righted by 1 helper(s)";
                Input.SetKey(KeyCode.E, true);
                // Holds E in steps of 0.25, for at most 60 steps, stopping as soon as the righting
                // log line appears.
                for (int i = 0; i < 60 && !Boot.Log.Any(l => l.Contains(righted)); i++) EngineLoop.Frame(0.25f);
                Input.SetKey(KeyCode.E, false);
                Assert.Contains(Boot.Log, l => l.Contains(righted));
                Assert.InRange(stamina - p.GetStamina(), 14f, 18f);
                // Angular velocity is zeroed, so any spin after one frame comes from the righting.
                // It must turn about the ship's forward axis.
                ship.body.angularVelocity = Vector3.zero;
                Boot.Frames(1);
                Assert.True(Vector3.Dot(ship.body.angularVelocity, ship.transform.forward) > 0f);
            }
            finally
            {
                Input.SetKey(KeyCode.E, false);
                aim.Dispose();
                SeafaringModule.RightSolo.Value = solo;
                SeafaringModule.RightStamina.Value = heave;
                p.AddStamina(p.GetMaxStamina());
                KnarrTests.Home(p, home);
                Remove(ship.gameObject);
            }
        }
    
        /// <summary>The stand-in's terrain stands above the sea nearly everywhere, so the sea is raised over it while the
        /// server scans (the scan the server's tick runs once a minute).</summary>
        [Fact]
        public void AKrakenGripsACrewedKnarrInDeepWaterAfterModerAndItsArmsCanBeCut()
        {
            var p = Boot.World();
            var home = (p.transform.position, p.transform.rotation);
            var zs = ZoneSystem.instance;
            // The water level and both config values are saved for finally, which also removes the
            // global key and resets Threats.
            float sea = zs.m_waterLevel, chance = SeafaringModule.KrakenChance.Value, harbor = SeafaringModule.SafeHarbor.Value;
            var ship = Fitted(new Vector3(0f, 0f, 40f), SailRules.Upg.None);
            var nextScan = AccessTools.Field(typeof(Threats), "nextScan");
            try
            {
                zs.GlobalKeyAdd("defeated_dragon");
                SeafaringModule.KrakenChance.Value = 0.2f;
                SeafaringModule.SafeHarbor.Value = 50f;
                // The player is put six metres above the ship; the log line expects one person
                // aboard.
                p.transform.position = ship.transform.position + new Vector3(0f, 6f, 0f);
                zs.m_waterLevel = 300f;
                // The scan rolls at the raised chance, so it is repeated up to 200 times. Each
                // time nextScan is cleared, so ServerTick scans at once instead of waiting.
                for (int i = 0; i < 200 && ship.Z.GetInt(Threats.ZKrak) == 0; i++)
                {
                    nextScan.SetValue(null, 0f);
                    Threats.ServerTick();
                }
                // The sea is lowered as soon as the scans end.
                zs.m_waterLevel = sea;
                // The ship's kraken counter must read exactly 15 after the grip.
                Assert.Equal(15, ship.Z.GetInt(Threats.ZKrak));
                Assert.Contains(Boot.Log, l => l.Contains($"[Seafaring] threat Kraken at Knarr {ship.Z.m_uid} (1 aboard"));
                EngineLoop.Run(3, 1f);
                // After the run, four arms hang from the ship, each built of eight capsule
                // colliders. The grip has set gripDrag to 0.55 and the hull has taken damage.
                var arms = ship.GetComponentsInChildren<KrakenArm>();
                Assert.Equal(4, arms.Length);
                Assert.All(arms, a => Assert.Equal(8, a.GetComponentsInChildren<CapsuleCollider>().Length));
                Assert.Equal(0.55f, ship.gripDrag);
                Assert.True(ship.Z.GetFloat(ZDOVars.s_health, 3000f) < 3000f);

                var arm = arms.Single(a => a.Index == 0);
                // Six 110-slash hits from the player, each followed by a 0.6 run, bring the
                // counter from 15 to 14. One more run deactivates the cut arm.
                for (int i = 0; i < 6; i++)
                {
                    var hit = new HitData { m_attacker = p.GetZDOID() };
                    hit.m_damage.m_slash = 110f;
                    arm.Damage(hit);
                    EngineLoop.Run(1, 0.6f);
                }
                Assert.Equal(14, ship.Z.GetInt(Threats.ZKrak));
                EngineLoop.Run(1, 0.6f);
                Assert.False(arm.gameObject.activeSelf);
            }
            finally
            {
                zs.m_waterLevel = sea;
                zs.GlobalKeyRemove("defeated_dragon");
                SeafaringModule.KrakenChance.Value = chance;
                SeafaringModule.SafeHarbor.Value = harbor;
                KnarrTests.Home(p, home);
                Threats.Reset();
                Remove(ship.gameObject);
            }
        }
    
        [Fact]
        public void ShipNamesAreTidiedAndScreenedAndOnlyTheBuilderMayCarve()
        {
            // Runs of spaces are collapsed and the ends trimmed. Runic letters, hyphen and
            // apostrophe pass, while an underscore fails and leaves clean empty.
            Assert.True(SailRules.CleanName("  Sea   Wolf ", out string clean, out _));
            Assert.Equal("Sea Wolf", clean);
            Assert.True(SailRules.CleanName("ᚱᚢᚾ-Wolf's", out clean, out _));
            Assert.False(SailRules.CleanName("Sea_Wolf", out clean, out _));
            Assert.Equal("", clean);
            // One character over NameMax fails. Fourteen wide letters fail as too wide even when
            // within the count, and a dotted filtered word fails with a fixed message.
            Assert.False(SailRules.CleanName(new string('i', SailRules.NameMax + 1), out _, out _));
            Assert.False(SailRules.CleanName("MMMMMMMMMMMMMM", out _, out string why));
            Assert.Contains("too wide", why);
            Assert.False(SailRules.CleanName("Sh.i.t Happens", out _, out why));
            Assert.Equal("please choose another name", why);
            // A creator ID of zero, or one differing from the asker's, forbids renaming.
            Assert.False(SailRules.MayRename(0L, 0L));
            Assert.False(SailRules.MayRename(5L, 6L));
        }

        [Fact]
        public void CrewBonusesHoldTheirCapsAndSpentRowersRestUntilRefilled()
        {
            // Six rowers give the geometric sum 0.15 × (1 − 0.7⁶) / 0.3 ≈ 0.4412, below the 0.5
            // cap. Twenty at 0.3 and 0.9 would sum to about 2.64, so the result is clamped to 0.5.
            Assert.Equal(0.15f * (1f - MathF.Pow(0.7f, 6)) / 0.3f, SailRules.CrewBonus(6, 0.15f, 0.7f, 0.5f), 4);
            Assert.Equal(0.5f, SailRules.CrewBonus(20, 0.3f, 0.9f, 0.5f));
            Assert.Equal(1.44f, SailRules.RowMult(1.4f, 1.44f));
            Assert.Equal(SailRules.RowHardCap, SailRules.RowMult(2f, 1f));
            // With the flag set and a 0.3 share, 100 max stamina needs 30: 29 fails, 31 passes.
            // With the flag clear even 1 stamina rows.
            Assert.False(SailRules.CanRow(29f, 100f, true, 0.3f));
            Assert.True(SailRules.CanRow(31f, 100f, true, 0.3f));
            Assert.True(SailRules.CanRow(1f, 100f, false, 0.3f));
            // Six helpers contribute only four decaying terms, 1 + 0.7 + 0.49 + 0.343 = 2.533,
            // divided by 8 ≈ 0.3166. With no helpers, 0.5 falls by 0.08 to 0.42.
            Assert.Equal((1f + 0.7f + 0.49f + 0.343f) / 8f, SailRules.HeaveStep(0f, 6, 1f, 8f, 0.08f), 4);
            Assert.Equal(0.42f, SailRules.HeaveStep(0.5f, 0, 1f, 8f, 0.08f), 4);
            // A 5% patch of 3000 would be 150, but only 20 is missing, so the patch is capped at
            // 20.
            Assert.Equal(20f, SailRules.PatchHp(2980f, 3000f, 0.05f));
            Assert.False(SailRules.MayPatch(true, true, 3000f, 3000f, 100d, 0d, 90d, out string why));
            Assert.Equal("the hull is sound", why);
            Assert.False(SailRules.MayPatch(true, true, 10f, 3000f, 100d, 200d, 90d, out _));
        }

        [Fact]
        public void SeaThreatsComeOnlyForHuntableShipsAndTheRollSplitsTheirOdds()
        {
            // With odds 0.1 and 0.2, a roll of 0.05 picks Kraken and 0.15 picks the Draugr ship.
            // Clearing the first or fourth flag makes the same rolls pick nothing.
            Assert.Equal(SailRules.Threat.Kraken, SailRules.Pick(0.05, true, true, true, 0.1f, 0.2f));
            Assert.Equal(SailRules.Threat.DraugrShip, SailRules.Pick(0.15, true, true, true, 0.1f, 0.2f));
            Assert.Equal(SailRules.Threat.None, SailRules.Pick(0.15, true, true, false, 0.1f, 0.2f));
            Assert.Equal(SailRules.Threat.None, SailRules.Pick(0.05, false, true, true, 0.1f, 0.2f));
            // One crew member and 30 depth against 25 is huntable. Either block flag, a NaN depth,
            // or an empty crew makes her not huntable.
            Assert.True(SailRules.Huntable(1, false, false, 30f, 25f, true));
            Assert.False(SailRules.Huntable(1, true, false, 30f, 25f, true));
            Assert.False(SailRules.Huntable(1, false, true, 30f, 25f, true));
            Assert.False(SailRules.Huntable(1, false, false, float.NaN, 25f, true));
            Assert.False(SailRules.Huntable(0, false, false, 30f, 25f, true));
            // An area stays busy 100 s after its last threat and is quiet once ThreatAreaSeconds
            // have passed. A 10 s gap is not enough for a 60 s cooldown.
            Assert.False(SailRules.AreaQuiet(1000d, 1100d));
            Assert.True(SailRules.AreaQuiet(1000d, 1000d - SailRules.ThreatAreaSeconds));
            Assert.False(SailRules.CooledDown(1000d, 1010d, 60d));
        }

        [Fact]
        public void TheSeaIndexFilesEachKindAndDropsIdsThatChanged()
        {
            Assert.Equal(SeaIndexRules.Kind.Base | SeaIndexRules.Kind.Station, SeaIndexRules.Classify(false, false, true, false));
            Assert.Equal(SeaIndexRules.Kind.Extension, SeaIndexRules.Classify(false, false, false, true));
            var idx = new SeaIndexRules.Index<int>();
            idx.Add(1, SeaIndexRules.Kind.Base | SeaIndexRules.Kind.Station);
            idx.Add(2, SeaIndexRules.Kind.Station);
            // Counts are per exact kind: id 1 counts under Base and under Station, but a combined
            // mask matches neither entry and gives 0.
            Assert.Equal((1, 2, 0), (idx.Count(SeaIndexRules.Kind.Base), idx.Count(SeaIndexRules.Kind.Station), idx.Count(SeaIndexRules.Kind.Base | SeaIndexRules.Kind.Station)));
            var seen = new List<int>();
            // Only ids passing the check are visited. Id 1 fails it and is dropped from the
            // Station bucket only, so Station falls to 1 and Base keeps 1.
            idx.ForEach(SeaIndexRules.Kind.Station, id => id == 2, seen.Add);
            Assert.Equal(new[] { 2 }, seen);
            Assert.Equal(1, idx.Count(SeaIndexRules.Kind.Station));
            Assert.Equal(1, idx.Count(SeaIndexRules.Kind.Base));

            // Key 7 is allowed twice at time 10, then refused, refused again at 5, and allowed at
            // 6. Key 8 is counted separately from key 7.
            var lim = new SeaIndexRules.Limiter(2f, 1f);
            Assert.True(lim.Allow(7, 10d) && lim.Allow(7, 10d));
            Assert.False(lim.Allow(7, 10d));
            Assert.False(lim.Allow(7, 5d));
            Assert.True(lim.Allow(7, 6d));
            Assert.True(lim.Allow(8, 10d));
        }
    }
}
