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
    public class SeafaringTests
    {
        static void Remove(GameObject go)
        {
            if (go != null) ZNetScene.instance.Destroy(go);
        }

        static void Near(Color want, Color got)
        {
            Assert.InRange(Mathf.Abs(want.r - got.r) + Mathf.Abs(want.g - got.g) + Mathf.Abs(want.b - got.b), 0f, 0.01f);
        }

        static List<Player> Aboard(Ship s) => (List<Player>)AccessTools.Field(typeof(Ship), "m_players").GetValue(s);

        [Fact]
        public void ThePointsOfSailHintRingsTheWindRoseAndReadsTheTrim()
        {
            var p = Boot.World();
            var hud = global::Hud.instance;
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
            var calm = wind.GetValue(EnvMan.instance);
            var knarr = KnarrTests.Spawn(new Vector3(0f, 0f, 40f));
            var ship = knarr.GetComponent<Ship>();
            float sweet = Enumerable.Range(0, 180).First(a => SailRules.Classify(a, true) == SailRules.Trim.Sweet);
            try
            {
                p.StartDoodadControl(knarr.GetComponentInChildren<ShipControlls>());
                knarr.GetComponent<ZNetView>().InvokeRPC("Forward");
                knarr.GetComponent<ZNetView>().InvokeRPC("Forward");
                wind.SetValue(EnvMan.instance, Quaternion.Euler(0f, sweet, 0f) * knarr.transform.forward);
                Boot.Frames(60);
                var trim = shipHud.transform.Find("hf_sf_trim");
                Assert.True(trim.gameObject.activeSelf);
                Assert.Equal(1f, trim.GetComponent<CanvasGroup>().alpha);
                SailRules.SweetBand(SailRules.SweetFrac, out float lo, out float hi);
                Assert.Equal((hi - lo) / 360f, trim.Find("sweet0").GetComponent<Image>().fillAmount, 4);
                Assert.Equal((180f - SailRules.NoGoEdgeTheta) / 360f, trim.Find("nogo1").GetComponent<Image>().fillAmount, 4);
                var rune = trim.Find("rune").GetComponent<TextMeshProUGUI>();
                Near(Theme.Gold, rune.color);

                wind.SetValue(EnvMan.instance, -knarr.transform.forward);
                Boot.Frames(60);
                Near(new Color(0.78f, 0.27f, 0.18f), rune.color);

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
            knarr.GetComponent<ZNetView>().GetZDO().Set(SeafaringModule.ZUpg, (int)fitted);
            SeaShip.RefreshAll();
            Boot.Frames(2);
            return knarr.GetComponent<SeaShip>();
        }

        [Fact]
        public void ASeatedRowerPullsAnOarWhileTheShipRowsAndStopsWhenStandingUp()
        {
            var p = Boot.World();
            var home = p.transform.position;
            var ship = Fitted(new Vector3(0f, 0f, 40f), SailRules.Upg.Benches);
            try
            {
                var bench = ship.GetComponentsInChildren<Chair>().Single(c => c.name == "hf_sf_oar_0");
                p.transform.position = bench.transform.position;
                Assert.True(bench.Interact(p, false, false));
                ship.nview.InvokeRPC("Forward");
                float stamina = p.GetStamina();
                EngineLoop.Run(3, 1f);
                Assert.Equal(1, ship.Rowers);
                Assert.True(p.GetStamina() < stamina);

                p.AttachStop();
                EngineLoop.Run(3, 1f);
                Assert.Equal(0, ship.Rowers);
            }
            finally
            {
                p.AttachStop();
                p.transform.position = home;
                Remove(ship.gameObject);
            }
        }
    }
}
