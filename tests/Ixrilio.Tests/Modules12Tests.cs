using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.Modules;
using UnityEngine;
using Xunit;

namespace Ixrilio.Tests
{
    class Modules12Content : IWorldContent
    {
        public void Register(ObjectDB db, ZNetScene scene)
        {
            var stone = Content.Item(db, scene, "Stone", maxStack: 50, weight: 2f).gameObject;
            if (!stone.GetComponent<Rigidbody>()) stone.AddComponent<Rigidbody>();
            if (!stone.GetComponent<Collider>()) stone.AddComponent<BoxCollider>();
            Effect<SE_Cozy>(db, "Cozy");
            Effect<SE_Rested>(db, "Rested");
        }

        static void Effect<T>(ObjectDB db, string name) where T : StatusEffect
        {
            if (db.m_StatusEffects.Exists(e => e != null && e.name == name)) return;
            var se = ScriptableObject.CreateInstance<T>();
            se.name = name;
            db.m_StatusEffects.Add(se);
        }
    }

    public class Modules12Tests
    {
        // ---- helpers: options and the player's state put back after a test ----

        static void With(string module, string key, object value, Action body)
        {
            var o = Options.Find(module, key);
            var old = o.Boxed;
            o.Boxed = value;
            try { body(); } finally { o.Boxed = old; }
        }

        static void Kept(Player p, Action body)
        {
            var pos = p.transform.position;
            var rot = p.transform.rotation;
            var inv = p.GetInventory();
            var items = inv.GetAllItems().ToList();
            var data = new Dictionary<string, string>(p.m_customData);
            try { body(); }
            finally
            {
                p.SetMoveDir(Vector3.zero);
                p.SetRun(false);
                inv.RemoveAll();
                foreach (var it in items) inv.AddItem(it, it.m_stack, it.m_gridPos.x, it.m_gridPos.y, true);
                p.m_customData.Clear();
                foreach (var kv in data) p.m_customData[kv.Key] = kv.Value;
                p.transform.position = pos;
                p.transform.rotation = rot;
                Boot.Frames(2);
            }
        }

        static void Give(Player p, string prefab, int amount) =>
            Assert.True(p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount));

        // ---- HaulingSkill ----

        [Fact]
        public void HaulingTrainsUnderHeavyLoadAndRaisesCarryWeight()
        {
            var p = Boot.World();
            var skills = p.GetSkills();
            float level = p.GetSkillLevel(HaulingSkillModule.Hauling);
            Kept(p, () =>
            {
                float max = p.GetMaxCarryWeight();
                while (p.GetInventory().GetTotalWeight() < max * 0.7f) Give(p, "Stone", 50);
                p.SetMoveDir(Vector3.forward);
                p.SetRun(true);
                Boot.Frames(400);
                Assert.True(p.GetSkillLevel(HaulingSkillModule.Hauling) > level);
                Assert.True(p.GetMaxCarryWeight() > max);
            });
            skills.CheatRaiseSkill("hauling", level - p.GetSkillLevel(HaulingSkillModule.Hauling), false);
        }
    
        // ---- SwimTweaks ----

        static (float used, float moved) Swim(Player p, Vector3 at)
        {
            p.transform.position = at;
            p.AddStamina(1000f);
            p.SetMoveDir(Vector3.forward);
            Boot.Frames(60);
            p.SetMoveDir(Vector3.zero);
            return (p.GetMaxStamina() - p.GetStamina(), Vector3.Distance(at, p.transform.position));
        }

        [Fact]
        public void SwimOptionsDiveKeysAndFloatingLoot()
        {
            var p = Boot.World();
            float ground = ZoneSystem.instance.GetGroundHeight(Vector3.zero);
            var water = new GameObject("TestSea");
            water.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
            water.AddComponent<WaterVolume>();
            water.transform.position = new Vector3(0f, ground + 30f, 0f);
            var at = new Vector3(0f, ground + 26f, 0f);
            ItemDrop drop = null;
            try
            {
                Kept(p, () =>
                {
                    var vanilla = Swim(p, at);
                    Assert.True(p.IsSwimming());
                    Assert.True(vanilla.used > 0f);
                    (float used, float moved) tuned = default;
                    With("SwimTweaks", "StaminaDrainMult", 0.5f, () =>
                        With("SwimTweaks", "SwimSpeedMult", 2f, () => tuned = Swim(p, at)));
                    Assert.True(tuned.used < vanilla.used * 0.6f);
                    Assert.True(tuned.moved > vanilla.moved * 1.5f);

                    Input.SetKey(KeyCode.LeftControl, true);
                    try { Boot.Frames(60); } finally { Input.SetKey(KeyCode.LeftControl, false); }
                    Assert.True(SwimTweaksModule.Submerged(p));
                    Input.SetKey(KeyCode.Space, true);
                    try { Boot.Frames(60); } finally { Input.SetKey(KeyCode.Space, false); }
                    Assert.False(SwimTweaksModule.Submerged(p));

                    var stone = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData;
                    drop = ItemDrop.DropItem(stone, 1, at + Vector3.right * 20f, Quaternion.identity);
                    Assert.NotNull(drop.GetComponent<Floating>());
                });
            }
            finally
            {
                UnityEngine.Object.Destroy(water);
                if (drop) UnityEngine.Object.Destroy(drop.gameObject);
                Boot.Frames(1);
            }
        }
    
        // ---- SkipIntro ----

        [Fact]
        public void StartSkipsLogosAndNewCharacterIntro()
        {
            Boot.World();
            Assert.Contains(Boot.Log, l => l.Contains("Skipping startup logos"));
            var loader = UnityEngine.Object.FindObjectOfType<SceneLoader>();
            Assert.False(Traverse.Create(loader).Field<bool>("_showLogos").Value);

            var go = new GameObject("IntroGame");
            go.SetActive(false);
            var game = go.AddComponent<Game>();
            try
            {
                Traverse.Create(game).Field("m_inIntro").SetValue(true);
                With("SkipIntro", "SkipNewCharacterIntro", true, () => AccessTools.Method(typeof(Game), "Start").Invoke(game, null));
                Assert.False(game.InIntro(true));
            }
            finally { UnityEngine.Object.Destroy(go); }
        }

        // ---- Resting ----

        [Fact]
        public void RestedComesFasterAndLastsLonger()
        {
            var p = Boot.World();
            var seman = p.GetSEMan();
            int cozy = "Cozy".GetStableHashCode(), rested = "Rested".GetStableHashCode();
            try
            {
                With("Resting", "RestedDurationMult", 1.5f, () =>
                {
                    var se = (SE_Cozy)seman.AddStatusEffect(cozy);
                    Assert.Equal(ScriptableObject.CreateInstance<SE_Cozy>().m_delay * 0.5f, se.m_delay);
                    Boot.Frames((int)(se.m_delay / Time.fixedDeltaTime) + 30);
                    var buff = seman.GetStatusEffect(rested);
                    Assert.NotNull(buff);
                    Assert.Equal(((SE_Rested)buff).m_baseTTL * 1.5f, buff.m_ttl);
                });
            }
            finally
            {
                seman.RemoveStatusEffect(cozy);
                seman.RemoveStatusEffect(rested);
            }
        }
    
        // ---- LootFilter ----

        static ItemDrop DropNear(Player p, string prefab, int amount)
        {
            var data = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData;
            var drop = ItemDrop.DropItem(data, amount, p.transform.position + Vector3.up, Quaternion.identity);
            drop.gameObject.layer = LayerMask.NameToLayer("item");
            return drop;
        }

        static void ClickInPicker(string picker, string item)
        {
            Boot.Press(KeyCode.F9);
            var win = UnityEngine.Object.FindObjectsOfType<Ixrilio.UI.ItemPicker>().Single(i => i.name == "HF_ItemPicker_" + picker);
            win.GetComponentsInChildren<Transform>().First(t => t.name == "Item_" + item)
                .GetComponentInChildren<UnityEngine.UI.Button>().onClick.Invoke();
            win.Close();
        }

        [Fact]
        public void LootFilterSkipsBlacklistedItemsAndNeverOverloads()
        {
            var p = Boot.World();
            var inv = p.GetInventory();
            var drops = new List<ItemDrop>();
            string stone = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            Kept(p, () =>
            {
                inv.RemoveAll();
                ClickInPicker("LootFilter", "Stone");
                drops.Add(DropNear(p, "Stone", 3));
                Boot.Frames(3);
                Assert.True(drops[0]);
                Assert.Equal(0, inv.CountItems(stone));
                ClickInPicker("LootFilter", "Stone");
                Boot.Frames(3);
                Assert.False(drops[0]);
                Assert.Equal(3, inv.CountItems(stone));

                float max = p.GetMaxCarryWeight();
                while (inv.GetTotalWeight() < max - 100f) Give(p, "Stone", 50);
                Give(p, "Stone", (int)(max - inv.GetTotalWeight()) / 2 - 1);
                drops.Add(DropNear(p, "Stone", 10));
                Boot.Frames(3);
                Assert.True(drops[1]);
                Assert.True(inv.GetTotalWeight() <= max);
            });
            foreach (var d in drops) if (d) UnityEngine.Object.Destroy(d.gameObject);
        }
    }
}
