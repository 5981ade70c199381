using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Ixrilio.Core;
using Ixrilio.UI;
using UnityEngine;

namespace Ixrilio.Modules
{
    // Quality-of-life for the Beastmaster's animals.
    public partial class TamerModule : Core.Module
    {
        // Older one-file copy of members that stand in the other TamerModule files; kept out of the build.
#if TAMER11_OLD_COPY
        public enum Mode { Follow, Passive, Aggressive }
#endif

        /// <summary>
        /// The ZDO key holds the network time, in ticks, of the last Procreate or replay on this
        /// animal. Zero means it has never been stamped.
        /// </summary>
        static readonly int sLast = StringExtensionMethods.GetStableHashCode("HF_procLast");
        // Older one-file copy of members that stand in the other TamerModule files; kept out of the build.
#if TAMER11_OLD_COPY
        static ModOption<bool> CatchUp, CatchUpFed;
        const int MaxReplayTicks = 20000; // a long absence could otherwise replay for a while
#endif

        // Small catch-up coroutine on the animal's own Procreation; only replays on the owner.
        class CatchUpRunner : MonoBehaviour
        {
            Procreation p;
            /// <summary>
            /// The three-second delay gives the ZDO and ownership time to settle after load before
            /// the owner check in Replay.
            /// </summary>
            void Start() { p = GetComponent<Procreation>(); Invoke("Run", 3f); }
            void Run()
            {
                try { Replay(p); }
                catch (Exception e) { Plugin.Log.LogWarning("[Beastmaster] catch-up breeding: " + e.Message); }
            }
        }

        // Older one-file copy of members that stand in the other TamerModule files; kept out of the build.
#if TAMER11_OLD_COPY
        static void BindCatchUp()
        {
            CatchUpFed = Options.Bind<bool>("Tamer", "CatchUpAlwaysFed", true,
                "Catch-up breeding treats tames as fed for the whole time nobody was near (live breeding still needs food as in vanilla). Off = the replay stops once they would be hungry");
            CatchUp = Options.Bind<bool>("Tamer", "CatchUpBreeding", true,
                "Tamed animals keep breeding while nobody is near: when their area loads again, the time they missed is replayed with vanilla breeding rules (feeding, partner, nearby limit, pregnancy time). Young grow up by the time that passed");
        }

        // How many times faster young creatures grow up.
        static ModOption<float> GrowSpeed;
#endif
        /// <summary>
        /// This remembers each Growup's grow time from before the first speed-up, so dividing it
        /// again never compounds.
        /// </summary>
        readonly static System.Runtime.CompilerServices.ConditionalWeakTable<Growup, object> growBase =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Growup, object>();

        // Older one-file copy of members that stand in the other TamerModule files; kept out of the build.
#if TAMER11_OLD_COPY
        static ModOption<bool> AllCommandable;
        static ModOption<bool> PassiveToggle;
        const string ZPassive = "HF_TamerPassive";
        const string RpcPassive = "HF_TamerSetPassive";

        // Which animals can Follow / Sit with E: all of them, like wolves.
        static void BindCommands()
        {
            AllCommandable = Options.Bind<bool>("Tamer", "AllFollowCommand", true,
                "Every tamed animal (boars, loxes, etc.) takes vanilla's follow/stay command with E, like wolves. Following pets also come through portals");
            PassiveToggle = Options.Bind<bool>("Tamer", "PassiveToggle", true,
                "Shift+E on a tamed animal toggles Passive: it won't attack, aggro or start fights. Saved per animal");
        }

        internal static bool IsPassiveFlag(ZNetView nv)
        {
            return PassiveToggle != null && PassiveToggle.Value && nv != null && nv.IsValid() && nv.GetZDO().GetBool(ZPassive, false);
        }

        public override string Name
        {
            get { return "Tamer"; }
        }
        public override string DisplayName
        {
            get { return "Beastmaster"; }
        }
        public override string Description
        {
            get { return "Tamed animals: pen-safe, no stacking, smaller faster loxes, Follow/Passive/Aggressive modes, breeding limit, loot"; }
        }

        protected override void BindOptions()
        {
            PenSafe = Options.Bind<bool>(Name, "PenProtection", true,
                "Tamed animals deal no damage to player-built pieces (their attacks and splash hits on walls, gates and fences)");
            Separate = Options.Bind<bool>(Name, "SoftSeparation", true,
                "Gently push tamed animals apart when they crowd together, so they don't stack");
            SepRadius = Options.Bind<float>(Name, "SeparationRadius", 1f,
                "Extra spacing (m) kept between tamed animals, on top of their own size", true, 0.2f, 3f);
            SepStrength = Options.Bind<float>(Name, "SeparationStrength", 1.5f,
                "How firmly crowded animals are nudged apart (m/s)", true, 0.2f, 4f);
            LoxScale = Options.Bind<float>(Name, "TamedLoxScale", 0.5f,
                "Size of tamed loxes (1 = vanilla). Wild loxes are unchanged", true, 0.3f, 1f);
            LoxRideSpeed = Options.Bind<float>(Name, "LoxRideSpeedMult", 2f,
                "Riding speed multiplier for a saddled lox (1 = vanilla)", true, 1f, 3f);
            ModesOn = Options.Bind<bool>(Name, "BehaviourModes", true,
                "Per-animal Follow / Passive / Aggressive mode, cycled with ModeKey while hovering a tamed animal");
            AggroRange = Options.Bind<float>(Name, "AggressiveRangeMult", 1.5f,
                "Aggressive mode: multiplier on how far the animal spots enemies", true, 1f, 3f);
            MaxNearby = Options.Bind<int>(Name, "BreedingMaxNearby", 0,
                "Breeding limit: tamed animals stop breeding when this many of their kind (adults + young) are near each other. 0 = vanilla (4 for most animals)", true, 0f, 20f);
            LootMult = Options.Bind<float>(Name, "TamedLootMult", 1f,
                "Loot multiplier for animals that were tamed when they died (trophies not multiplied; max 2x to keep it fair)", true, 1f, 2f);
            NoDrops = Options.Bind<string>(Name, "DisabledDrops", "",
                "Item prefab names tamed animals never drop, comma-separated. Examples: AskHide (Asksvin Hide, keeps AsksvinMeat = Asksvin Tail), LoxPelt, LeatherScraps, TrophyBoar");
            NoDropsAll = Options.Bind<bool>(Name, "DisabledDropsAllAnimals", false,
                "Apply DisabledDrops to every creature, wild ones too (not just tamed)");
            TameMult = Options.Bind<float>(Name, "TamingTimeMult", 0.5f,
                "Taming time multiplier (0.5 = half of vanilla's time; animals still need feeding)", true, 0.25f, 1f);
            TameMult.Changed += _ =>
            {
                foreach (var b in UnityEngine.Object.FindObjectsOfType<TameBase>()) b.Apply();
            };
            PortalPets = Options.Bind<bool>(Name, "PetsUsePortals", true,
                "Tamed animals following you (within 15 m) come through portals with you. Summons (skeletons, troll, etc.) are not included");
            BindCatchUp();
            BindCommands();
            BindGrow();
            BindVolume();
            ModeKey = Options.Bind<KeyCode>(Name, "ModeKey", KeyCode.T,
                "Key to cycle a hovered tamed animal's mode (vanilla E to follow/pet and Shift+E to rename are unchanged)", false);
        }

        protected override void OnEnable()
        {
            Instance = this;
            foreach (var b in UnityEngine.Object.FindObjectsOfType<TameBase>()) b.Apply();
        }

        protected override void OnDisable()
        {
            foreach (var b in UnityEngine.Object.FindObjectsOfType<TameBase>())
            {
                var t = b.GetComponent<Tameable>();
                // The original taming time is restored only where one was captured (orig stays -1
                // until then).
                if (t != null && b.orig >= 0f) t.m_tamingTime = b.orig;
            }
            foreach (var s in UnityEngine.Object.FindObjectsOfType<TamerState>())
            {
                if (s.speedBoosted && s.ch != null)
                {
                    s.ch.m_walkSpeed = s.baseWalk;
                    s.ch.m_runSpeed = s.baseRun;
                    s.ch.m_swimSpeed = s.baseSwim;
                    s.speedBoosted = false;
                }
            }
        }

        [HarmonyPatch]
        static class CommandPatches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Tameable), "Awake")]
            static void Setup(Tameable __instance)
            {
                try
                {
                    if (AllCommandable.Value) __instance.m_commandable = true;
                    var nv = __instance.GetComponent<ZNetView>();
                    if (nv == null || nv.GetZDO() == null) return;
                    nv.Register<bool>(RpcPassive, (sender, v) =>
                    {
                        // Only the owner writes the flag, and only for senders with ward access at
                        // the animal's position.
                        if (nv.IsValid() && nv.IsOwner() && Util.SenderHasWardAccess(sender, nv.transform.position))
                            nv.GetZDO().Set(ZPassive, v);
                    });
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Tamer] command setup failed: " + e.Message); }
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
            static bool Toggle(Tameable __instance, Humanoid user, bool hold, ref bool __result)
            {
                // Plain E, held E, or the option turned off all fall through to vanilla Interact.
                if (hold || !PassiveToggle.Value || !(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))) return true;
                var ch = __instance.GetComponent<Character>();
                var nv = __instance.GetComponent<ZNetView>();
                if (ch == null || !ch.IsTamed() || nv == null || !nv.IsValid()) return true;
                bool on = !nv.GetZDO().GetBool(ZPassive, false);
                nv.InvokeRPC(RpcPassive, on);
                if (user != null) user.Message(MessageHud.MessageType.Center, __instance.GetHoverName() + ": Passive " + (on ? "on" : "off"));
                __result = true;
                // Returning false skips vanilla Interact, so Shift+E does not also pet or command
                // the animal.
                return false;
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
            static void Hover(Tameable __instance, ref string __result)
            {
                try
                {
                    if (!PassiveToggle.Value) return;
                    var ch = __instance.GetComponent<Character>();
                    var nv = __instance.GetComponent<ZNetView>();
                    if (ch == null || !ch.IsTamed() || nv == null || !nv.IsValid()) return;
                    __result += "\n[<color=yellow><b>Shift+E</b></color>] Passive: " + (nv.GetZDO().GetBool(ZPassive, false) ? "On" : "Off");
                }
                catch { }
            }
        }

        // Per-animal upkeep: lox size, ride speed, aggressive view range and soft separation.
        internal class TamerState : MonoBehaviour
        {
            public ZNetView nv;
            public Character ch;
            public Tameable tame;
            public MonsterAI ai;
            Vector3 baseScale;
            bool lox;
            float next, sepNext, baseView;
            public float baseWalk, baseRun, baseSwim;
            public bool speedBoosted;

            void Awake()
            {
                nv = GetComponent<ZNetView>();
                ch = GetComponent<Character>();
                tame = GetComponent<Tameable>();
                ai = GetComponent<MonsterAI>();
                baseScale = transform.localScale;
                lox = IsLox(gameObject);
                if (ai != null) baseView = ai.m_viewRange;
                if (ch != null)
                {
                    baseWalk = ch.m_walkSpeed;
                    baseRun = ch.m_runSpeed;
                    baseSwim = ch.m_swimSpeed;
                }
            }

            void Update()
            {
                if (Time.time < next || nv == null || !nv.IsValid()) return;
                next = Time.time + 1f;
                try
                {
                    bool on = Instance != null && Instance.Enabled.Value;
                    bool tamed = ch != null && ch.IsTamed();
                    if (lox)
                    {
                        if (nv.IsOwner())
                        {
                            float want = on && tamed ? LoxScale.Value : 1f;
                            // Only the owner writes the scale. Every client reads it back from the
                            // ZDO and clamps it to 0.3–1.
                            if (Mathf.Abs(nv.GetZDO().GetFloat(ZScale, 1f) - want) > 0.001f) nv.GetZDO().Set(ZScale, want);
                        }
                        float s = Mathf.Clamp(nv.GetZDO().GetFloat(ZScale, 1f), 0.3f, 1f);
                        Vector3 scale = baseScale * s;
                        // The scale is only assigned when it really differs, so the transform is
                        // not dirtied every second.
                        if ((transform.localScale - scale).sqrMagnitude > 1e-06f) transform.localScale = scale;
                    }
                    if (speedBoosted)
                    {
                        // The boost is dropped when nobody rides or the module is off. Ride only
                        // restores speeds while it keeps being called.
                        if (tame == null || tame.m_saddle == null || !tame.m_saddle.HaveValidUser() || !on)
                        {
                            ch.m_walkSpeed = baseWalk;
                            ch.m_runSpeed = baseRun;
                            ch.m_swimSpeed = baseSwim;
                            speedBoosted = false;
                        }
                    }
                    if (ai != null && baseView > 0f)
                    {
                        float view = on && tamed && ModesOn.Value && GetMode(nv) == Mode.Aggressive ? baseView * AggroRange.Value : baseView;
                        if (ai.m_viewRange != view) ai.m_viewRange = view;
                    }
                }
                catch { }
            }

            void OnDestroy()
            {
                if (lox) transform.localScale = baseScale;
            }

            public void Separate()
            {
                if (Time.time < sepNext) return;
                sepNext = Time.time + 0.5f + UnityEngine.Random.Range(0f, 0.1f);
                // Separation is skipped for riders, attached animals and non-owners, so only one
                // client pushes each animal.
                if (ch == null || !nv.IsOwner() || ch.IsAttached() || (tame != null && tame.m_saddle != null && tame.m_saddle.HaveValidUser())) return;
                var body = ch.GetComponent<Rigidbody>();
                if (body == null) return;
                Vector3 me = transform.position;
                Vector3 push = Vector3.zero;
                float myR = ch.GetRadius();
                foreach (var (other, pos, r) in TamedNow())
                {
                    if (other == ch || other == null) continue;
                    Vector3 d = me - pos;
                    d.y = 0f;
                    float min = myR + r + SepRadius.Value;
                    float sq = d.sqrMagnitude;
                    if (sq >= min * min) continue;
                    float dist = Mathf.Sqrt(sq);
                    // Two animals at the same spot get a random horizontal direction. Otherwise
                    // normalizing a zero vector would give no push.
                    if (dist < 0.01f) d = UnityEngine.Random.insideUnitSphere;
                    d.y = 0f;
                    // The push grows as they get closer. Example: with a 3 m minimum and 1.5 m
                    // apart, the push is 0.5.
                    push += d.normalized * (1f - dist / min);
                }
                if (push.sqrMagnitude < 0.0001f) return;
                // The summed push is clamped to length 1 before scaling, so a crowd never pushes
                // harder than SepStrength.
                Vector3 v = Vector3.ClampMagnitude(push, 1f) * SepStrength.Value;
                body.velocity = new Vector3(body.velocity.x + v.x, body.velocity.y, body.velocity.z + v.z);
            }
        }

        // Taming takes between 0.25x and 1x of vanilla's time.
        internal class TameBase : MonoBehaviour
        {
            Tameable t;
            public float orig = -1f;
            public void Apply()
            {
                if (t == null) t = GetComponent<Tameable>();
                if (t == null) return;
                // orig is captured once, from the first value seen, so repeated Apply calls always
                // scale from vanilla.
                if (orig < 0f) orig = t.m_tamingTime;
                var m = Instance;
                bool on = m != null && m.Enabled.Value;
                t.m_tamingTime = orig * (on ? Mathf.Clamp(TameMult.Value, 0.25f, 1f) : 1f);
            }
        }
        static class TamePatches
        {
            internal static void Awake(Tameable __instance)
            {
                try { (__instance.GetComponent<TameBase>() ?? __instance.gameObject.AddComponent<TameBase>()).Apply(); }
                catch { }
            }
        }

        [HarmonyPatch]
        static class Patches
        {
            static string lastList;
            static readonly Dictionary<MonsterAI, TamerState> stateOf = new Dictionary<MonsterAI, TamerState>();
            static readonly HashSet<string> dropLog = new HashSet<string>();
            static HashSet<string> blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Tameable), "Awake")]
            static void Attach(Tameable __instance)
            {
                TamePatches.Awake(__instance);
                try
                {
                    var nv = __instance.GetComponent<ZNetView>();
                    if (nv == null || nv.GetZDO() == null) return;
                    if (__instance.GetComponent<TamerState>() == null) __instance.gameObject.AddComponent<TamerState>();
                    nv.Register<int>(RpcMode, (sender, m) =>
                    {
                        if (nv.IsValid() && nv.IsOwner() && m >= 0 && m <= (int)Mode.Aggressive && Util.SenderHasWardAccess(sender, nv.transform.position))
                            nv.GetZDO().Set(ZMode, m);
                    });
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Tamer] setup failed: " + e.Message); }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
            static void Hover(Tameable __instance, ref string __result)
            {
                try
                {
                    if (!ModesOn.Value) return;
                    var ch = __instance.GetComponent<Character>();
                    if (ch == null || !ch.IsTamed()) return;
                    var nv = __instance.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) return;
                    __result += string.Format("\n[<color=yellow><b>{0}</b></color>] Mode: {1}", ModeKey.Value, GetMode(nv));
                }
                catch { }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "Update")]
            static void Key(Player __instance)
            {
                try
                {
                    if (!ModesOn.Value || __instance != Player.m_localPlayer || ModeKey.Value == KeyCode.None || Util.Typing()) return;
                    if (!Widgets.KeyDown(ModeKey.Value)) return;
                    var hover = __instance.GetHoverObject();
                    if (hover == null) return;
                    var t = hover.GetComponentInParent<Tameable>();
                    var ch = t != null ? t.GetComponent<Character>() : null;
                    if (ch != null && ch.IsTamed()) CycleMode(t, __instance);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Tamer] mode key: " + e.Message); }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
            static void AI(MonsterAI __instance)
            {
                try
                {
                    if (!stateOf.TryGetValue(__instance, out var st))
                    {
                        st = __instance.GetComponent<TamerState>();
                        // The cache is cleared once it grows past 2048, since destroyed AIs would
                        // otherwise stay as keys.
                        if (stateOf.Count > 2048) stateOf.Clear();
                        stateOf[__instance] = st;
                    }
                    if (st == null || !IsTamedChar(st.ch)) return;
                    // Passive, by either the mode or the Shift+E flag, clears targets and alert
                    // every AI update, so the animal cannot hold onto a fight.
                    if ((ModesOn.Value && GetMode(st.nv) == Mode.Passive) || IsPassiveFlag(st.nv))
                    {
                        targetCreature(__instance) = null;
                        targetStatic(__instance) = null;
                        if (__instance.IsAlerted())
                        {
                            // The compiled delegate is used when it could be built. Otherwise this
                            // falls back to the slower reflective call.
                            if (setAlertedD != null) setAlertedD(__instance, false);
                            else setAlerted?.Invoke(__instance, new object[] { false });
                        }
                    }
                    if (Separate.Value) st.Separate();
                }
                catch { }
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
            static void Ride(Sadle __instance)
            {
                try
                {
                    var ch = __instance.GetCharacter();
                    if (ch == null) return;
                    var st = ch.GetComponent<TamerState>();
                    if (st == null) return;
                    bool boost = IsLox(ch.gameObject) && LoxRideSpeed.Value > 1.001f && __instance.HaveValidUser();
                    // This returns early only when no boost is wanted and none is active.
                    // Otherwise the speeds are rewritten from the stored base values, never
                    // multiplied on top of current ones.
                    if (boost == st.speedBoosted && !boost) return;
                    float m = boost ? LoxRideSpeed.Value : 1f;
                    ch.m_walkSpeed = st.baseWalk * m;
                    ch.m_runSpeed = st.baseRun * m;
                    ch.m_swimSpeed = st.baseSwim * m;
                    st.speedBoosted = boost;
                }
                catch { }
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Procreation), "Procreate")]
            static void BreedPre(Procreation __instance, out int __state)
            {
                // The vanilla limit is kept in __state, and the finalizer puts it back even when
                // Procreate throws, so the override never sticks on the prefab.
                __state = __instance.m_maxCreatures;
                try
                {
                    // Zero keeps the vanilla limit.
                    if (MaxNearby.Value > 0) __instance.m_maxCreatures = MaxNearby.Value;
                }
                catch { }
            }
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Procreation), "Procreate")]
            static Exception BreedPost(Procreation __instance, int __state, Exception __exception)
            {
                __instance.m_maxCreatures = __state;
                return __exception;
            }

            static HashSet<string> Blocked()
            {
                string list = NoDrops.Value ?? "";
                if (list != lastList)
                {
                    lastList = list;
                    blocked = new HashSet<string>(list.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
                }
                return blocked;
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
            static void Drops(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                try
                {
                    if (__result == null || __result.Count == 0) return;
                    var ch = __instance.GetComponent<Character>();
                    if (ch == null || ch.IsPlayer()) return;
                    bool tamed = ch.IsTamed();
                    var bl = Blocked();
                    if (bl.Count > 0 && (tamed || NoDropsAll.Value))
                    {
                        foreach (var kv in __result)
                            if (kv.Key != null && bl.Contains(kv.Key.name) && dropLog.Add(ch.m_name + "/" + kv.Key.name))
                                Plugin.Log.LogInfo("[Beastmaster] DisabledDrops removed " + kv.Key.name + " from " + Util.Loc(ch.m_name)
                                    + " (" + (tamed ? "tamed" : "wild, DisabledDropsAllAnimals on") + ")");
                        // Removal runs after logging. Each creature/item pair is logged only once
                        // per session through dropLog.
                        __result.RemoveAll(kv => kv.Key != null && bl.Contains(kv.Key.name));
                    }
                    if (tamed && LootMult.Value > 1.001f)
                    {
                        for (int i = 0; i < __result.Count; i++)
                        {
                            var kv = __result[i];
                            // Trophies are never multiplied.
                            if (kv.Key == null || kv.Key.name.StartsWith("Trophy")) continue;
                            __result[i] = new KeyValuePair<GameObject, int>(kv.Key,
                                Mathf.Min(100, Mathf.Max(1, Mathf.RoundToInt(kv.Value * Mathf.Min(2f, LootMult.Value)))));
                        }
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Tamer] drops: " + e.Message); }
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
            static bool Pen(HitData hit)
            {
                try
                {
                    if (!PenSafe.Value || hit == null) return true;
                    // Returning false skips the damage RPC when the attacker is a tamed
                    // non-player, which protects pieces from pens full of tames.
                    return !IsTamedChar(hit.GetAttacker());
                }
                catch { return true; }
            }
        }

        static ModOption<bool> Separate, ModesOn;
        static ModOption<float> LoxScale, LoxRideSpeed, SepRadius, SepStrength, AggroRange;
        static ModOption<KeyCode> ModeKey;
        static ModOption<int> MaxNearby;
        static ModOption<float> LootMult;
        static ModOption<string> NoDrops;
        static ModOption<bool> NoDropsAll;
        static ModOption<bool> PenSafe;
        static ModOption<float> TameMult;
        static TamerModule Instance;
#endif

        static readonly AccessTools.FieldRef<MonsterAI, Character> targetCreature = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> targetStatic = AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
        static readonly MethodInfo setAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted");
        static readonly Action<BaseAI, bool> setAlertedD = Reflect.Del<Action<BaseAI, bool>>(setAlerted);
        static readonly AccessTools.FieldRef<Attack, Humanoid> attackChar = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        static readonly AccessTools.FieldRef<FootStep, Character> footChar = AccessTools.FieldRefAccess<FootStep, Character>("m_character");

        static bool Scaling
        {
            get { return TameVolume != null && Mathf.Abs(TameVolume.Value - 1f) > 0.001f; }
        }
        // The creature being spoken through, if it's tame. Other voices are left alone.
        static Character Tamed(Character c)
        {
            return c != null && !c.IsPlayer() && c.IsTamed() ? c : null;
        }

        // Older one-file copy of members that stand in the other TamerModule files; kept out of the build.
#if TAMER11_OLD_COPY
        static ModOption<float> TameVolume;
        static Character speaking;
#endif
        static float Vol
        {
            get { return TameVolume != null ? Mathf.Clamp(TameVolume.Value, 0f, 2f) : 1f; }
        }
        void BindVolume()
        {
            TameVolume = Options.Bind<float>(Name, "TameVolume", 1f,
                "Tame Volume: loudness of your tamed creatures' sounds (idle calls, alert, hits, death, petting, eating, attacks, footsteps). 1 = vanilla, 0 = silent, up to 2 = louder. Wild creatures and all other sounds are unchanged. Your own setting (not synced)", false, 0f, 2f);
            Options.KeyNames["Tamer.TameVolume"] = "Tame Volume";
            TameVolume.Changed += v => ReapplyAll();
        }
        // Re-applies to every loaded tame, so a changed setting takes effect at once.
        static void ReapplyAll()
        {
            try
            {
                foreach (var ch in Character.GetAllCharacters())
                    if (Tamed(ch) != null) Quieten(ch.gameObject);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Tamer] volume: " + e.Message); }
        }

        // Vanilla volume for one source, kept from before ours was applied.
        sealed class Base { public float V; public bool Muted; }
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ZSFX, Base> bases =
            new System.Runtime.CompilerServices.ConditionalWeakTable<ZSFX, Base>();

        static void Apply(ZSFX z, float v)
        {
            if (z == null) return;
            // The vanilla modifier is stored the first time a source is seen. Later calls scale
            // from it, so changes never compound.
            var b = bases.GetValue(z, k => new Base { V = k.GetVolumeModifier() });
            z.SetVolumeModifier(b.V * v);
            var src = z.GetComponent<AudioSource>();
            if (src != null)
            {
                // At zero the source is muted, and it is only unmuted again if this code muted it.
                if (v <= 0f) { if (!src.mute) { src.mute = true; b.Muted = true; } }
                else if (b.Muted) { src.mute = false; b.Muted = false; }
            }
        }
        // Whether the voice heard at a point belongs to a tame of ours, without naming one.
        static bool BelongsToTame(Component z)
        {
            // Inside a marked call, every sound started belongs to the tame being marked.
            if (speaking != null) return true;
            var c = z.GetComponentInParent<Character>();
            if (c != null) return Tamed(c) != null;
            var at = z.transform.position;
            Character near = null;
            // A sound with no Character parent is matched to the nearest character within 4 m. The
            // sound is scaled only if that one is tame.
            float best = 4f * 4f;
            foreach (var ch in Character.GetAllCharacters())
            {
                if (ch == null) continue;
                float d = (ch.transform.position - at).sqrMagnitude;
                if (d < best) { best = d; near = ch; }
            }
            return Tamed(near) != null;
        }

        static void Quieten(GameObject go)
        {
            if (go == null) return;
            float v = Vol;
            foreach (var z in go.GetComponentsInChildren<ZSFX>(true)) Apply(z, v);
            // At zero, plain AudioSources without ZSFX are muted too, since they have no volume
            // modifier.
            if (v <= 0f)
                foreach (var a in go.GetComponentsInChildren<AudioSource>(true))
                    if (a.GetComponent<ZSFX>() == null) a.mute = true;
        }

        [HarmonyPatch]
        static partial class VolumePatches
        {
            static void Mark(Component c, out Character prev)
            {
                // The previous speaker is kept and restored in the finalizer, so nested marked
                // calls unwind correctly even on exceptions.
                prev = speaking;
                speaking = Scaling && c != null ? Tamed(c.GetComponent<Character>()) : null;
            }
            static void Mark(Character c, out Character prev)
            {
                prev = speaking;
                speaking = Scaling ? Tamed(c) : null;
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(BaseAI), "DoIdleSound")]
            static void Idle(BaseAI __instance, out Character __state) { Mark(__instance, out __state); }
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(BaseAI), "DoIdleSound")]
            static Exception IdleEnd(Exception __exception, Character __state) { speaking = __state; return __exception; }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(BaseAI), "SetAlerted")]
            static void Alert(BaseAI __instance, out Character __state) { Mark(__instance, out __state); }
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(BaseAI), "SetAlerted")]
            static Exception AlertEnd(Exception __exception, Character __state) { speaking = __state; return __exception; }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(MonsterAI), "Wakeup")]
            static void Wake(MonsterAI __instance, out Character __state) { Mark(__instance, out __state); }
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(MonsterAI), "Wakeup")]
            static Exception WakeEnd(Exception __exception, Character __state) { speaking = __state; return __exception; }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(MonsterAI), "Sleep")]
            static void Sleep(MonsterAI __instance, out Character __state) { Mark(__instance, out __state); }
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(MonsterAI), "Sleep")]
            static Exception SleepEnd(Exception __exception, Character __state) { speaking = __state; return __exception; }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
            static void Eat(MonsterAI __instance, out Character __state) { Mark(__instance, out __state); }
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
            static Exception EatEnd(Exception __exception, Character __state) { speaking = __state; return __exception; }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Character), "ApplyDamage")]
            static void Hit(Character __instance, out Character __state) { Mark(__instance, out __state); }
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Character), "ApplyDamage")]
            static Exception HitEnd(Exception __exception, Character __state) { speaking = __state; return __exception; }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Character), "OnDeath")]
            static void Death(Character __instance, out Character __state) { Mark(__instance, out __state); }
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Character), "OnDeath")]
            static Exception DeathEnd(Exception __exception, Character __state) { speaking = __state; return __exception; }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Tameable), "Interact")]
            static void Pet(Tameable __instance, out Character __state) { Mark(__instance, out __state); }
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Tameable), "Interact")]
            static Exception PetEnd(Exception __exception, Character __state) { speaking = __state; return __exception; }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Tameable), "OnConsumedItem")]
            static void Fed(Tameable __instance, out Character __state) { Mark(__instance, out __state); }
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Tameable), "OnConsumedItem")]
            static Exception FedEnd(Exception __exception, Character __state) { speaking = __state; return __exception; }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Procreation), "Procreate")]
            static void Love(Procreation __instance, out Character __state) { Mark(__instance, out __state); }
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Procreation), "Procreate")]
            static Exception LoveEnd(Exception __exception, Character __state) { speaking = __state; return __exception; }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Attack), "Start")]
            static void AttackStart(Humanoid character, out Character __state) { Mark(character, out __state); }
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Attack), "Start")]
            static Exception AttackStartEnd(Exception __exception, Character __state) { speaking = __state; return __exception; }

            // These hooks stand in TamerModule.ModeAndVolumeHooks.cs; kept out of the build.
#if TAMER11_OLD_COPY
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
            static void AttackHit(Attack __instance, out Character __state) { Mark(attackChar(__instance), out __state); }
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
            static Exception AttackHitEnd(Exception __exception, Character __state) { speaking = __state; return __exception; }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Tameable), "Tame")]
            static void BecameTame(Tameable __instance, out Character __state)
            {
                __state = speaking;
                var ch = __instance.GetComponent<Character>();
                // Marked before taming finishes, so the taming effects count as the tame's own
                // voice.
                speaking = Scaling && ch != null && !ch.IsPlayer() ? ch : null;
            }
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(Tameable), "Tame")]
            static Exception BecameTameEnd(Exception __exception, Character __state) { speaking = __state; return __exception; }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(EffectList), "Create")]
            static void Created(GameObject[] __result)
            {
                if (speaking == null || __result == null) return;
                try
                {
                    foreach (var go in __result) Quieten(go);
                }
                catch { }
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZSFX), "Start")]
            static void SfxStart(ZSFX __instance)
            {
                if (!Scaling || __instance == null) return;
                try
                {
                    if (BelongsToTame(__instance)) Apply(__instance, Vol);
                }
                catch { }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Tameable), "Tame")]
            static void TamedNow(Tameable __instance)
            {
                if (Scaling && __instance != null) Quieten(__instance.gameObject);
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(FootStep), "SetEffectCreator")]
            static void Step(FootStep __instance, GameObject go)
            {
                if (!Scaling) return;
                try
                {
                    if (Tamed(footChar(__instance)) != null) Quieten(go);
                }
                catch { }
            }
#endif
        }

        [HarmonyPatch]
        static class BreedingPatches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Procreation), "Awake")]
            static void Attach(Procreation __instance)
            {
                if (__instance.GetComponent<CatchUpRunner>() == null) __instance.gameObject.AddComponent<CatchUpRunner>();
            }
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Procreation), "Procreate")]
            static void Stamp(Procreation __instance)
            {
                var nv = __instance.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid() && nv.IsOwner() && ZNet.instance != null) nv.GetZDO().Set(sLast, ZNet.instance.GetTime().Ticks);
            }
        }

        // Older one-file copy of members that stand in the other TamerModule files; kept out of the build.
#if TAMER11_OLD_COPY
        // Replays the missed time at vanilla's own rates, capped in length.
        static void Replay(Procreation p)
        {
            if (!(p != null && CatchUp.Value) || ZNet.instance == null || ZNetScene.instance == null) return;
            var nv = p.GetComponent<ZNetView>();
            var ty = p.GetComponent<Tameable>();
            var ch = p.GetComponent<Character>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || ty == null || !ty.IsTamed()) return;

            var z = nv.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            long last = z.GetLong(sLast, 0L);
            z.Set(sLast, now);
            // The stamp is written before the gap check, so a second Replay on the same animal
            // sees no gap and does nothing.
            if (last <= 0L || last >= now) return; // first look at this one: no known gap

            float iv = Mathf.Max(1f, p.m_updateInterval);
            // Missed ticks = elapsed seconds / update interval, capped at MaxReplayTicks. Example:
            // a 2-hour gap (7200 s) at a 10 s interval gives 720 ticks. A 300-day gap still stops
            // at 20000.
            int ticks = (int)Math.Min(MaxReplayTicks, (now - last) / TimeSpan.TicksPerSecond / iv);
            // Fewer than two missed ticks is about what live breeding would have done anyway, so
            // nothing is replayed.
            if (ticks < 2) return;

            var me = ZNetScene.instance.GetPrefab(z.GetPrefab());
            var offPrefab = p.m_offspring != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(p.m_offspring)) : null;
            if (me == null || offPrefab == null) return;
            var partnerPrefab = p.m_seperatePartner ? p.m_seperatePartner : me;

            // Feeding and partner state as the next live tick would read them.
            long fedAt = z.GetLong(ZDOVars.s_tameLastFeeding, 0L);
            long fedFor = (long)(ty.m_fedDuration * TimeSpan.TicksPerSecond);
            int love = z.GetInt(ZDOVars.s_lovePoints, 0);
            long preg = z.GetLong(ZDOVars.s_pregnant, 0L);
            long pregFor = (long)(p.m_pregnancyDuration * TimeSpan.TicksPerSecond);

            long step = (long)(iv * TimeSpan.TicksPerSecond);
            int born = 0;
            Vector3 pos = p.transform.position;
            int nrCreatures = -1, nrPartners = -1;
            bool capped = false;
            for (int i = 1; i <= ticks; i++)
            {
                // Each replayed tick is stamped at its own point in the gap, so pregnancy and
                // feeding are judged against that moment, not against now.
                long t = last + i * step;
                if (preg != 0L)
                {
                    // While pregnant, a tick only waits out pregnancy time. The birth happens on
                    // the first tick past it, and that tick does nothing else.
                    if (t - preg <= pregFor) continue;
                    preg = 0L;
                    var baby = offPrefab;
                    if (p.m_noPartnerOffspring)
                    {
                        int found = Partners(p, partnerPrefab, pos);
                        if (!((p.m_seperatePartner == null && found >= 2) || (p.m_seperatePartner != null && found >= 1)))
                            baby = p.m_noPartnerOffspring;
                    }
                    Vector3 dir = p.m_spawnRandomDirection
                        ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward : p.transform.forward;
                    float dist = p.m_spawnOffsetMax > 0f ? UnityEngine.Random.Range(p.m_spawnOffset, p.m_spawnOffsetMax) : p.m_spawnOffset;
                    var born2 = UnityEngine.Object.Instantiate(baby, pos - dir * dist,
                        Quaternion.LookRotation(-p.transform.forward, Vector3.up));
                    int lvl = Mathf.Max(p.m_minOffspringLevel, ch != null ? ch.GetLevel() : p.m_minOffspringLevel);
                    var chb = born2.GetComponent<Character>();
                    if (chb) { chb.SetTamed(true); chb.SetLevel(lvl); }
                    else { var it = born2.GetComponent<ItemDrop>(); if (it != null) it.SetQuality(lvl); }
                    var born3 = born2.GetComponent<ZNetView>();
                    // Setting the spawn time to the tick of birth lets the young age by the rest
                    // of the gap, so a long absence can bring them back grown.
                    if (born3 != null && born3.IsValid()) born3.GetZDO().Set(ZDOVars.s_spawnTime, t); // grows up from here
                    born++;
                    // The herd count is only taken lazily. Once taken, it is bumped by each birth
                    // so the cap sees replayed young without a fresh scan.
                    if (nrCreatures >= 0) nrCreatures++; // this one counts against the limit from now on
                    // A birth changes who is pregnant, so the partner count is thrown away and
                    // taken again when next needed.
                    nrPartners = -1;
                    continue;
                }
                // With CatchUpAlwaysFed off, a tame that was never fed, or whose fed time has run
                // out by this tick, ends the replay for good.
                if (!CatchUpFed.Value && (fedAt == 0L || t - fedAt > fedFor)) break; // fed-only: stop once they'd be hungry
                // This mirrors the live chance roll: a roll at or under m_pregnancyChance skips
                // the tick.
                if (UnityEngine.Random.value <= p.m_pregnancyChance) continue;
                if (nrCreatures < 0) nrCreatures = SpawnSystem.GetNrOfInstances(me, pos, p.m_totalCheckRange, false, false)
                                                 + SpawnSystem.GetNrOfInstances(offPrefab, pos, p.m_totalCheckRange, false, false);
                // Reaching the herd limit ends the whole replay, not just this tick. The log then
                // says it stopped early.
                if (nrCreatures >= (MaxNearby.Value > 0 ? MaxNearby.Value : p.m_maxCreatures)) { capped = true; break; }
                if (nrPartners < 0) nrPartners = Partners(p, partnerPrefab, pos);
                int pr = nrPartners;
                bool available = (p.m_noPartnerOffspring != null)
                              || (p.m_seperatePartner == null && pr >= 2)
                              || (p.m_seperatePartner != null && pr >= 1);
                if (!available) continue;
                // Love points build one per tick with a partner. Reaching the required amount
                // resets them and starts a pregnancy at this tick's time.
                if (++love >= p.m_requiredLovePoints) { love = 0; preg = t; }
            }
            // The final love and pregnancy state is written back, so live breeding carries on from
            // where the replay left off.
            z.Set(ZDOVars.s_lovePoints, love, false);
            z.Set(ZDOVars.s_pregnant, preg);
            if (born > 0 || ticks > 100)
                Plugin.Log.LogInfo("[Beastmaster] catch-up breeding for " + me.name + ": " + ticks + " missed tick(s), " + born + " born"
                    + (capped ? " (stopped early: herd at the cap)" : ""));
        }
        // Partner count for one hypothetical tick: the check depends on who's already pregnant, which a replay mints as it goes.
        static int Partners(Procreation self, GameObject partnerPrefab, Vector3 pos)
        {
            // With fed mode off, this uses the game's own instance count with the same range as
            // live breeding.
            if (!CatchUpFed.Value) return SpawnSystem.GetNrOfInstances(partnerPrefab, pos, self.m_partnerCheckRange, false, true);
            int n = 0;
            float r = self.m_partnerCheckRange * self.m_partnerCheckRange;
            string name = partnerPrefab.name;
            foreach (var ch in Character.GetAllCharacters())
            {
                if (ch == null || !ch.IsTamed()) continue;
                if ((ch.transform.position - pos).sqrMagnitude > r) continue;
                if (Utils.GetPrefabName(ch.gameObject) != name) continue;
                var nv = ch.GetComponent<ZNetView>();
                if (ch.gameObject != self.gameObject && nv != null && nv.IsValid() && nv.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L) continue;
                n++;
            }
            return n;
        }

        static void BindGrow()
        {
            GrowSpeed = Options.Bind<float>("Tamer", "GrowUpSpeed", 3f,
                "How many times faster young animals grow up. 1 = vanilla", true, 1f, 10f);
        }
#endif
        [HarmonyPatch]
        static class GrowPatches
        {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Growup), "GrowUpdate")]
            static void Speed(Growup __instance)
            {
                // The first call stores the unscaled time. Later calls divide that stored value,
                // so a changed speed takes hold at once. Example: 3000 s at speed 3 gives 1000 s.
                float baseTime = (float)growBase.GetValue(__instance, c => c.m_growTime);
                __instance.m_growTime = baseTime / Mathf.Max(1f, GrowSpeed.Value);
            }
        }

        // Older one-file copy of members that stand in the other TamerModule files; kept out of the build.
#if TAMER11_OLD_COPY
        [HarmonyPatch]
        static class PortalPatches
        {
            [HarmonyPrefix]
            [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
            static void PortalPre() { inPortal = true; }
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
            static void PortalPost() { inPortal = false; }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "TeleportTo")]
            static void Started(Player __instance, Vector3 pos, bool __result)
            {
                try
                {
                    if (__result && inPortal && PortalPets.Value && __instance == Player.m_localPlayer)
                    {
                        Gather(__instance);
                        toPos = pos;
                    }
                }
                catch (Exception e) { travelling.Clear(); Plugin.Log.LogWarning("[Beastmaster] portal pets: " + e.Message); }
            }
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "Update")]
            static void Tick(Player __instance)
            {
                if (traveller == null || __instance != traveller) return;
                try
                {
                    // While the teleport is still running, this waits and keeps the pets queued.
                    if (__instance.IsTeleporting()) return; // still at the portal; wait until it's settled here
                    // Only count as arrived once they're near the new spot, not still at the old one:
                    // placing pets before the move is known finished would put them back where they were.
                    if (arrivedAt < 0f && !Arrived(__instance.transform.position, fromPos, toPos))
                    {
                        // If the player didn't end up nearer the destination than the start, the
                        // teleport is treated as failed and the queue is dropped.
                        travelling.Clear(); traveller = null; return;
                    }
                    // The first settled frame only records the time. Pets are placed one second
                    // later.
                    if (arrivedAt < 0f) { arrivedAt = Time.time; return; } // give position/zones a moment to settle
                    if (Time.time - arrivedAt < 1f) return;
                    Place(__instance);
                }
                catch (Exception e)
                {
                    travelling.Clear(); traveller = null;
                    Plugin.Log.LogWarning("[Beastmaster] portal pets: " + e.Message);
                }
            }
        }

        static ModOption<bool> PortalPets;
        const float PetRange = 15f;

        static void CycleMode(Tameable t, Player p)
        {
            var nv = t.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            // Modes cycle Follow, then Passive, then Aggressive, then back to Follow.
            var next = (Mode)(((int)GetMode(nv) + 1) % 3);
            nv.InvokeRPC(RpcMode, (int)next);
            bool following = !string.IsNullOrEmpty(nv.GetZDO().GetString(ZDOVars.s_follow, ""));
            // The vanilla follow command is only toggled when the new mode disagrees with the
            // current follow state.
            if (t.m_commandable && (next == Mode.Follow) != following) t.Command(p, false);
            p.Message(MessageHud.MessageType.Center, string.Format("{0}: {1}", t.GetHoverName(), next));
        }

        internal static bool IsSummon(Tameable t, ZNetView nv)
        {
            // Starting tamed, an unsummon rule, or a max-instance count marks a summon, and
            // summons are left out of portal travel.
            return t.m_startsTamed || t.m_unsummonDistance > 0f || t.m_unsummonOnOwnerLogoutSeconds > 0f
                || (nv != null && nv.IsValid() && nv.GetZDO().GetInt(ZDOVars.s_maxInstances, 0) > 0);
        }

        static void Gather(Player p)
        {
            travelling.Clear();
            foreach (var ch in Character.GetAllCharacters())
            {
                if (ch == null || ch.IsPlayer() || !ch.IsTamed() || ch.IsDead()) continue;
                var ty = ch.GetComponent<Tameable>();
                var ai = ch.GetComponent<MonsterAI>();
                var nv = ch.GetComponent<ZNetView>();
                if (ty == null || ai == null || nv == null || !nv.IsValid()) continue;
                if (IsSummon(ty, nv)) continue;
                // Only animals following this player, and within PetRange, are queued.
                if (ai.GetFollowTarget() != p.gameObject) continue; // only the player's own followers
                if (Vector3.Distance(ch.transform.position, p.transform.position) > PetRange) continue;
                travelling.Add(nv.GetZDO().m_uid);
            }
            if (travelling.Count > 0)
            {
                traveller = p; fromPos = p.transform.position; arrivedAt = -1f;
                Plugin.Log.LogInfo("[Beastmaster] " + travelling.Count + " pet(s) will follow you through the portal");
            }
        }

        // Sets the travelling pets down in a small ring behind the player.
        static void Place(Player p)
        {
            int count = travelling.Count;
            int placed = 0;
            for (int i = 0; i < count; i++)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(travelling[i]);
                if (zdo == null) continue;
                // Pets are spread evenly on a 1.5 m ring centred 2.5 m behind the player. Example:
                // with two pets, the angles are 90° and 270°.
                float ang = (i + 0.5f) * Mathf.PI * 2f / Mathf.Max(1, count);
                Vector3 at = p.transform.position - p.transform.forward * 2.5f + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 1.5f;
                at.y = p.transform.position.y + 0.3f;
                // The floor height is only used when it lies within 4 m of the player's height.
                // Otherwise the point stays 0.3 m above the player's feet.
                if (ZoneSystem.instance != null && ZoneSystem.instance.FindFloor(at + Vector3.up * 2f, out float floor)
                    && Mathf.Abs(floor - p.transform.position.y) < 4f)
                    at.y = floor + 0.2f;
                // This client takes ownership before moving the ZDO, so its position and follow
                // target are the ones kept.
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.SetPosition(at);
                zdo.Set(ZDOVars.s_follow, p.GetPlayerName());
                var nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                if (nv != null)
                {
                    nv.transform.position = at;
                    var body = nv.GetComponent<Rigidbody>();
                    if (body != null) { body.position = at; body.linearVelocity = Vector3.zero; }
                    var ai = nv.GetComponent<MonsterAI>();
                    if (ai != null) ai.SetFollowTarget(p.gameObject);
                }
                placed++;
            }
            if (placed > 0) Plugin.Log.LogInfo("[Beastmaster] " + placed + " pet(s) came through the portal");
            travelling.Clear();
            traveller = null;
        }

        public static bool Arrived(Vector3 now, Vector3 from, Vector3 to)
        {
            // Arrival means being closer to the destination than to the start, and having moved
            // more than 0.1 m from the start.
            if ((now - to).sqrMagnitude < (now - from).sqrMagnitude) return (now - from).sqrMagnitude > 0.01f;
            return false;
        }
#endif

        static readonly List<ZDOID> travelling = new List<ZDOID>();

        // Older one-file copy of members that stand in the other TamerModule files; kept out of the build.
#if TAMER11_OLD_COPY
        static Vector3 toPos, fromPos;
        static Player traveller;
#endif
        static float arrivedAt = -1f;
#if TAMER11_OLD_COPY
        static bool inPortal;
#endif

        // Older one-file copy of members that stand in the other TamerModule files; kept out of the build.
#if TAMER11_OLD_COPY
        static bool IsTamedChar(Character c)
        {
            return c != null && c.IsTamed() && !c.IsPlayer();
        }
        static bool IsLox(GameObject go)
        {
            return global::Ixrilio.Core.Util.PrefabName(go) == "Lox";
        }
        internal const string ZScale = "HF_TamerScale", ZMode = "HF_TamerMode", RpcMode = "HF_TamerSetMode";

        // Per-animal state on the animal's own ZDO, so everyone sees the change.
        internal static Mode GetMode(ZNetView nv)
        {
            if (nv == null || !nv.IsValid()) return Mode.Follow;
            int v = nv.GetZDO().GetInt(ZMode, 0);
            // An out-of-range stored mode reads as Follow.
            if (v < 0 || v > (int)Mode.Aggressive) return Mode.Follow;
            return (Mode)v;
        }
#endif

        static float tamedAt = -1f;
        static readonly List<(Character c, Vector3 pos, float r)> tamedCache = new List<(Character, Vector3, float)>();
        // Older one-file copy of members that stand in the other TamerModule files; kept out of the build.
#if TAMER11_OLD_COPY
        static List<(Character c, Vector3 pos, float r)> TamedNow()
        {
            // One scan of all characters is shared by every animal for a quarter second.
            if (Time.time - tamedAt < 0.25f) return tamedCache;
            tamedAt = Time.time;
            tamedCache.Clear();
            foreach (var ch in Character.GetAllCharacters())
                if (IsTamedChar(ch)) tamedCache.Add((ch, ch.transform.position, ch.GetRadius()));
            return tamedCache;
        }
#endif
    }
}
