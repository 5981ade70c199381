using System;
using System.Collections.Generic;
using System.Linq;
using Ixrilio.Core;
using Ixrilio.Modules;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Ixrilio.Tests
{
    /// <summary>
    /// Coins is given a max stack of 999. The raft's piece name `$ship_raft` is the name the harbor
    /// test expects for the stored ship.
    /// </summary>
    class MultiplayerContent : IWorldContent
    {
        public void Register(ObjectDB db, ZNetScene scene)
        {
            Content.Item(db, scene, "Wood");
            Content.Item(db, scene, "Bronze");
            Content.Item(db, scene, "Coins", maxStack: 999);
            var raft = Content.Prefab(scene, "Raft", typeof(Ship), typeof(Piece));
            raft.GetComponent<Piece>().m_name = "$ship_raft";
        }
    }

    public class MultiplayerTests
    {
        /// <summary>A second player on the stand-in network: what the server sends them, and their calls to it.</summary>
        sealed class Remote
        {
            public readonly ZNetPeer Peer;
            /// <summary>
            /// Holds the calls in the order they arrived; `Of` filters this list by method.
            /// </summary>
            public readonly List<ZRoutedRpc.RoutedRPCData> Got = new List<ZRoutedRpc.RoutedRPCData>();
            /// <summary>Called with each call as it arrives (method hash, parameters).</summary>
            public Action<int, ZPackage> On;

            public Remote(long uid, string name)
            {
                Peer = Boot.Peer(uid, name);
                // Listens on the peer's remote end, so this receives what the server routes to
                // this player. Each package is decoded, kept in `Got`, then passed to `On`. `On`
                // may still be null because it is set after construction.
                Peer.m_rpc.Remote.Register<ZPackage>("RoutedRPC", (_, pkg) =>
                {
                    var d = new ZRoutedRpc.RoutedRPCData();
                    d.Deserialize(pkg);
                    Got.Add(d);
                    On?.Invoke(d.m_methodHash, d.m_parameters);
                });
            }

            /// <summary>
            /// The server handles the call as coming from this peer's connection and uid, the same
            /// as a real client's call.
            /// </summary>
            public void Send(string method, params object[] args) => ZRoutedRpc.instance.Deliver(Peer.m_rpc, Peer.m_uid, method, args);

            /// <summary>
            /// Matches on the stable hash of the method name and returns only the parameter
            /// packages, oldest first. The result is an empty list when nothing of that name
            /// arrived.
            /// </summary>
            public List<ZPackage> Of(string method) =>
                Got.Where(d => d.m_methodHash == method.GetStableHashCode()).Select(d => d.m_parameters).ToList();

            public void Leave() => ZNet.instance.Disconnect(Peer);
        }

        /// <summary>Clicks the shown button whose row part carries this label.</summary>
        static void Click(string label, string row = "") =>
            Object.FindObjectsOfType<UnityEngine.UI.Button>().First(b => b.transform.parent.name == label
                && b.transform.parent.parent.GetComponentsInChildren<TextMeshProUGUI>().Any(t => t.text.Contains(row))).onClick.Invoke();

        /// <summary>
        /// Counts by the display name `$item_` plus the lowercased prefab name; for example,
        /// "Coins" is counted as `$item_coins`.
        /// </summary>
        static int Count(Player p, string item) => p.GetInventory().CountItems("$item_" + item.ToLowerInvariant(), -1, false);

        static void Give(Player p, string item, int n) => p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), n);

        /// <summary>
        /// Returns the first matching stack and throws when the player holds none. Bob's offer uses
        /// this to put his actual Bronze stack on the table.
        /// </summary>
        static ItemDrop.ItemData Stack(Player p, string item) =>
            p.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_" + item.ToLowerInvariant());

        /// <summary>The host invites Bob and offers its Wood and 100 coins in the trade window, Bob his Bronze and 10
        /// coins; both lock and accept. Bob's side answers the server as his client would, or with
        /// <paramref name="bobAtPrepare"/> when given. Returns the trade id.</summary>
        static string Trade(Remote bob, TradeModule.Client bobC, Action<string, ZPackage> bobAtPrepare = null)
        {
            // Only `HF_Trade_Evt` calls matter here. When a hook is given, the first string is
            // read to find "prepare" events, and the hook then gets the trade id with the package
            // positioned after it. In every other case the package is rewound to 0, because that
            // read may already have consumed the event kind, and the client must parse the event
            // from the start.
            bob.On = (m, pkg) =>
            {
                if (m != "HF_Trade_Evt".GetStableHashCode()) return;
                var evt = pkg.ReadPackage();
                if (bobAtPrepare != null && evt.ReadString() == "prepare") { bobAtPrepare(evt.ReadString(), evt); return; }
                evt.SetPos(0);
                bobC.OnEvt(evt);
            };
            // The invite reaches Bob's client within this call, since his deal id is read on the
            // next line.
            TradeModule.Invite("Bob");
            string id = bobC.Deal.Id;
            bobC.Cmd("respond", id, true, bobC.PlayerId);

            // The host offers through the window: the Offer button in the row showing
            // `$item_wood`, then 100 typed into the Coins field.
            Click("Offer", "$item_wood");
            Object.FindObjectsOfType<TMP_InputField>().First(f => f.transform.parent.name == "Coins").text = "100";
            // Bob's half is filled in directly on his client and sent as his offer.
            bobC.Host.Items.Add(Stack(bobC.Player, "Bronze"));
            bobC.Host.Coins = 10;
            bobC.SendOffer();
            // Both sides lock before either accepts, in the order the trade requires.
            Click("Lock");
            bobC.Cmd("lock", id);
            Click("Accept");
            bobC.Accept();
            return id;
        }

        /// <summary>Bob's own character (Bronze x5, Coins x40) and trade client; the host gets Wood x20, Coins x300.</summary>
        static TradeModule.Client Bob(Remote bob, out Player bobP)
        {
            var go = new GameObject("Bob");
            go.AddComponent<Skills>();
            bobP = go.AddComponent<Player>();
            bobP.SetPlayerID(2002, "Bob");
            Give(bobP, "Bronze", 5);
            Give(bobP, "Coins", 40);
            // These starting amounts fix the expected results: the host ends with 300 − 100 + 10 =
            // 210 coins, and Bob with 40 − 10 + 100 = 130.
            Give(Player.m_localPlayer, "Wood", 20);
            Give(Player.m_localPlayer, "Coins", 300);
            // Everything Bob's client sends goes to the server as `HF_Trade_Cmd` from Bob's peer.
            return new TradeModule.Client(bobP, pkg => bob.Send("HF_Trade_Cmd", pkg));
        }

        static void Clear(Player p)
        {
            // Removes up to 9999 of each test item, so the next test starts from an empty
            // inventory.
            foreach (var item in new[] { "Wood", "Bronze", "Coins" }) p.GetInventory().RemoveItem("$item_" + item.ToLowerInvariant(), 9999, -1, false);
            // The keys are copied with `ToList` first, because removing from the dictionary while
            // enumerating its keys would throw.
            foreach (var k in p.m_customData.Keys.Where(k => k.StartsWith("HF_Tx_")).ToList()) p.m_customData.Remove(k);
        }

        [Fact]
        public void TradeOfItemsAndCoinsCompletesIntoBothInventoriesAndTheLedger()
        {
            var host = Boot.World();
            var bob = new Remote(777777, "Bob");
            var bobC = Bob(bob, out var bobP);
            try
            {
                string id = Trade(bob, bobC);
                // Host: Wood 20 → 0, Bronze 0 → 5, Coins 300 − 100 + 10 = 210.
                Assert.Equal((0, 5, 210), (Count(host, "Wood"), Count(host, "Bronze"), Count(host, "Coins")));
                // Bob: Wood 0 → 20, Bronze 5 → 0, Coins 40 − 10 + 100 = 130.
                Assert.Equal((20, 0, 130), (Count(bobP, "Wood"), Count(bobP, "Bronze"), Count(bobP, "Coins")));
                Assert.Equal(LState.Complete, TradeModule.Ledger.All[id].State);
            }
            finally
            {
                Clear(host);
                Object.Destroy(bobP.gameObject);
                bob.Leave();
            }
        }

        [Fact]
        public void TradeCancelledAfterBothTookTheirHalfOutGivesBothTheirGoodsBack()
        {
            var host = Boot.World();
            var bob = new Remote(777777, "Bob");
            var bobC = Bob(bob, out var bobP);
            try
            {
                // At "prepare", Bob's side takes his half out itself by passing the trade id and
                // the next three strings to `Prepare`. His Bronze is then gone, and he cancels
                // instead of going on.
                string id = Trade(bob, bobC, (tid, rest) =>
                {
                    Assert.Null(bobC.Core.Prepare(tid, rest.ReadString(), rest.ReadString(), rest.ReadString()));
                    Assert.Equal(0, Count(bobP, "Bronze"));
                    bobC.Cmd("cancel", tid);
                });
                // After the cancel, both inventories are back at their starting amounts and the
                // ledger entry is Aborted.
                Assert.Equal((20, 0, 300), (Count(host, "Wood"), Count(host, "Bronze"), Count(host, "Coins")));
                Assert.Equal((0, 5, 40), (Count(bobP, "Wood"), Count(bobP, "Bronze"), Count(bobP, "Coins")));
                Assert.Equal(LState.Aborted, TradeModule.Ledger.All[id].State);
            }
            finally
            {
                Clear(host);
                Object.Destroy(bobP.gameObject);
                bob.Leave();
            }
        }

        [Fact]
        public void TradeRulesRefuseWhatMayNotChangeHands()
        {
            var lim = new TradeLimits { MaxCoins = 500 };
            // The block list holds "dragonegg" in lower case, while the offer names "DragonEgg";
            // the test expects that item refused.
            lim.Blocked.Add("dragonegg");
            var known = new Dictionary<string, TradeItemInfo>
            {
                ["Wood"] = new TradeItemInfo { Known = true, MaxStack = 50 },
                ["DragonEgg"] = new TradeItemInfo { Known = true },
                ["Wishbone"] = new TradeItemInfo { Known = true, Quest = true },
                ["Sword"] = new TradeItemInfo { Known = true, MaxStack = 0, MaxDurability = 100 },
            };
            string Why(int coins, params TradeItem[] items)
            {
                var o = new TradeOffer { Coins = coins };
                o.Items.AddRange(items);
                // The lookup returns null for names not in `known`, such as Stone.
                return TradeRules.Validate(o, n => known.TryGetValue(n, out var i) ? i : null, lim);
            }
            TradeItem It(string prefab, int stack = 1, float durability = 0f) => new TradeItem { Prefab = prefab, Stack = stack, Durability = durability };

            // 500 coins is exactly the limit and 50 Wood is exactly its MaxStack, so both pass. A
            // Sword at 100.005 durability also passes, though 100.02 is refused below.
            Assert.Null(Why(500, It("Wood", 50), It("Sword", 1, 100.005f)));
            // Coins may only be offered through the coin amount. The expected message shows this
            // refusal is reported rather than "unknown item".
            Assert.Equal("item not tradable as a stack (Coins)", Why(0, It("Coins", 10)));
            Assert.Equal("negative coins", Why(-1));
            Assert.Equal("more than the coin limit (500)", Why(501));
            // Seven single Wood slots are refused, so the slot limit is below seven.
            Assert.Equal("too many item slots", Why(0, Enumerable.Range(0, 7).Select(_ => It("Wood")).ToArray()));
            Assert.Equal("DragonEgg can not be traded", Why(0, It("DragonEgg")));
            Assert.Equal("unknown item Stone", Why(0, It("Stone")));
            Assert.Equal("Wishbone is a quest item", Why(0, It("Wishbone")));
            Assert.Equal("bad stack size for Wood", Why(0, It("Wood", 51)));
            // Sword's MaxStack is 0; a stack of 1 passes and a stack of 2 is refused.
            Assert.Equal("bad stack size for Sword", Why(0, It("Sword", 2)));
            Assert.Equal("bad durability for Sword", Why(0, It("Sword", 1, 100.02f)));
            lim.AllowCoins = false;
            // With coins switched off, even a single coin is refused.
            Assert.Equal("coins are not allowed in trades here", Why(1));
        }

        [Fact]
        public void ShipDockedAtTheHarborIsStoredAndTakenOutAgain()
        {
            var host = Boot.World();
            // 80 coins in, 30 left after docking, so docking costs 50 here.
            Give(host, "Coins", 80);
            var ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Raft"), new Vector3(3f, 0f, 3f), Quaternion.identity);
            ship.SetActive(true);
            var zdo = ship.GetComponent<ZNetView>().GetZDO();
            // A custom value on the raft's ZDO shows whether its data survives being stored and
            // taken out.
            zdo.Set("hf_test_cargo", "wood");
            try
            {
                LongshipHarborModule.HarborWindow.Open();
                Click("Dock");
                Boot.Frames(2);
                // Docking removes the ship's ZDO from the world, and the harbor list gains one
                // entry under the raft's piece name.
                Assert.Null(ZDOMan.instance.GetZDO(zdo.m_uid));
                Assert.Equal("$ship_raft", Assert.Single(LongshipHarborModule.Mine).name);
                Assert.Equal(30, Count(host, "Coins"));

                Click("Take out");
                Boot.Frames(2);
                Assert.Empty(LongshipHarborModule.Mine);
                var back = Assert.Single(Object.FindObjectsOfType<Ship>());
                // The ship comes back at the spot it was docked from, with its stored ZDO value.
                Assert.Equal(new Vector3(3f, 0f, 3f), back.transform.position);
                Assert.Equal("wood", back.GetComponent<ZNetView>().GetZDO().GetString("hf_test_cargo"));
                ZNetScene.instance.Destroy(back.gameObject);
            }
            finally
            {
                LongshipHarborModule.HarborWindow.Close();
                // Unity's `!=` treats a destroyed object as null, so this only destroys a raft
                // that is still alive.
                if (ship != null) ZNetScene.instance.Destroy(ship);
                Clear(host);
            }
        }

        [Fact]
        public void WorldRenewWarningShowsAndGoesWithTheModule()
        {
            var m = Boot.Module("WorldRenew");
            WorldRenewModule.Warn("This area renews at the next restart");
            // `Single` fails if the warning made no canvas of that name or made more than one.
            var hud = Object.FindObjectsOfType<Canvas>().Single(c => c.name == "HF_ResetZoneHud");
            Assert.Equal("This area renews at the next restart", hud.GetComponentInChildren<TextMeshProUGUI>().text);
            try { m.Enabled.Value = false; }
            finally { m.Enabled.Value = true; }
            // The HUD is expected to stay hidden even though the module is switched back on in the
            // `finally` block.
            Assert.False(hud.gameObject.activeSelf);
        }

        [Fact]
        public void PartyFormsAndTheFrameShowsTheOtherMembersHealth()
        {
            Boot.World();
            var bob = new Remote(777777, "Bob");
            try
            {
                SocialModule.SocialWindow.Open();
                Click("Invite");
                // Pressing Invite sends Bob exactly one `HF_Social_State` call.
                Assert.Single(bob.Of("HF_Social_State"));
                bob.Send("HF_Social_Cmd", "accept", "");
                // The member list holds only Bob, while the host is reported as leader.
                Assert.Equal("Bob", Assert.Single(SocialModule.PartyMembers).Name);
                Assert.Equal("Host", SocialModule.PartyLeader);

                // Bob reports 37 of 50 health. The frame is read after three frames so the update
                // can reach the UI.
                bob.Send("HF_Social_Hp", "", 37f, 50f);
                Boot.Frames(3);
                var frame = Object.FindObjectsOfType<RectTransform>().First(r => r.name == "PartyFrames");
                // Empty texts are dropped before joining, so the checks only see text that is
                // shown.
                var text = string.Join(" | ", frame.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).Where(t => t.Length > 0));
                Assert.Contains("Party  (2)", text);
                Assert.Contains("Bob", text);
                Assert.Contains("37 / 50", text);
            }
            finally
            {
                bob.Send("HF_Social_Cmd", "leave", "");
                SocialModule.SocialWindow.Close();
                bob.Leave();
            }
            // Checked after cleanup: once Bob leaves, the party list is empty again.
            Assert.Empty(SocialModule.PartyMembers);
        }
    }
}
