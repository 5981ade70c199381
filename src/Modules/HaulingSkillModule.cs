/*
 * Adds a trainable hauling skill through Harmony patches on Skills, Localization and Player. The
 * skill's SkillDef is added when a Skills component wakes, and IsSkillValid is made to accept its
 * type. Around Skills.Load a prefix reads the saved row from the package and rewinds it, and a
 * postfix writes that row into the skill data when vanilla loading did not keep it.
 * GetMaxCarryWeight gains level times CarryPerLevel, and the local player's FixedUpdate raises the
 * skill once per second of moving under load. The raise and reset console commands are rerouted
 * for this skill, and its words are re-added after each language setup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Ixrilio.Core;

namespace Ixrilio.Modules
{
    /// <summary>
    /// "Packbearer": a fully trainable skill, not a hardcoded carry bonus. The skill row is
    /// registered in Skills.m_skills and Skills.Load is patched to keep its saved value,
    /// so the skill menu lists it, Skills persists it, and the carry weight scales with the
    /// level. Trains slowly while moving under a heavy load.
    /// </summary>
    public class HaulingSkillModule : Core.Module
    {
        public override string Name => "HaulingSkill";
        public override string DisplayName => "Packbearer";
        public override string Description => "Hauling skill: train carry capacity by moving under heavy load";

        /// <summary>
        /// Key for this skill in m_skillData, and the number in its "skill_" localization word.
        /// </summary>
        public const Skills.SkillType Hauling = (Skills.SkillType)18502;

        /// <summary>
        /// Reflection handles: skillData reads the private skill dictionary, and getSkill calls the
        /// private GetSkill that AfterLoad and CheatRaise use to get the skill row.
        /// </summary>
        private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> skillData =
            AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");
        private static readonly Func<Skills, Skills.SkillType, Skills.Skill> getSkill =
            AccessTools.MethodDelegate<Func<Skills, Skills.SkillType, Skills.Skill>>(
                AccessTools.Method(typeof(Skills), "GetSkill"));
        private static readonly MethodInfo addWord = AccessTools.Method(typeof(Localization), "AddWord");

        private static ModOption<float> PerLevel;      // kg per level
        private static ModOption<float> XpPerTick;    // skill xp per second while eligible
        private static ModOption<float> Threshold;     // fraction of max carry before it counts

        protected override void BindOptions()
        {
            // Allowed range 0 to 3; at the 0.5 default, level 40 adds 20 to max carry.
            PerLevel = Options.Bind(Name, "CarryPerLevel", 0.5f,
                "Extra carry weight per skill level (level 100 = +50 by default)", true, 0f, 3f);
            DefaultMigration.Apply(PerLevel, 0.75f, "b28a audit");
            XpPerTick = Options.Bind(Name, "XpPerSecond", 0.35f,
                "Skill experience gained per second while loaded and moving", true, 0.05f, 3f);
            // With max carry 300 and the 0.6 default, training needs at least 180 carried.
            Threshold = Options.Bind(Name, "LoadThreshold", 0.6f,
                "Fraction of max carry weight required to train", true, 0.2f, 1f);
        }

        protected override void OnEnable()
        {
            // Covers a player that already exists when the module is enabled; players created
            // later get the def from the Awake patch.
            EnsureSkillDef();
            // If localization is not ready, AddLocalization returns and the SetupLanguage patch
            // adds the words later.
            AddLocalization(Util.LocOrNull);
        }

        private static void EnsureSkillDef()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Skills skills = p.GetComponent<Skills>();
            if (skills != null) AddDef(skills);
        }

        private static void AddDef(Skills skills)
        {
            // Skipping an existing def keeps repeated calls from adding duplicate rows.
            if (skills.m_skills.Exists(d => d.m_skill == Hauling)) return;
            // The Run def is used only for its icon; if it is absent the icon stays null.
            Skills.SkillDef defend = skills.m_skills.Find(d => d.m_skill == Skills.SkillType.Run); // borrow the run skill's icon
            skills.m_skills.Add(new Skills.SkillDef
            {
                m_skill = Hauling,
                m_icon = defend != null ? defend.m_icon : null,
                m_description = "$skill_hauling_desc",
                m_increseStep = 1f,
            });
        }

        private static void AddLocalization(Localization loc)
        {
            if (loc == null) return; // not live yet; Localization.SetupLanguage will retry
            addWord.Invoke(loc, new object[] { "skill_" + ((int)Hauling), "Hauling" });
            addWord.Invoke(loc, new object[] { "skill_hauling_desc",
                "Carry heavier loads. Trains while moving under a heavy pack." });
        }

        [HarmonyPatch]
        static class Patches
        {
            // Register the def the instant a player's Skills component exists, so the saved
            // row from m_skillData survives the first load.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Skills), "Awake")]
            static void RegisterDef(Skills __instance) => AddDef(__instance);

            // The custom skill type counts as a valid skill.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Skills), "IsSkillValid")]
            static void Valid(Skills.SkillType type, ref bool __result)
            {
                // Any other type keeps the vanilla result.
                if (type == Hauling) __result = true;
            }

            // ---- the generic skill row path ----
            // The value is read immediately before the vanilla loop from the package's
            // current position, then the package is restored for the original Load.

            class Saved { public float Level, Acc; }

            /// <summary>
            /// Lets AfterLoad log once per run even when nothing is restored.
            /// </summary>
            static bool loadLogged;

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Skills), "Load")]
            static void PeekLoad(ZPackage pkg, out Saved __state)
            {
                __state = null;
                if (pkg == null) return;
                // The position is restored in the finally block, so the original Load reads the
                // same bytes, including after an early return or an exception.
                int mark = pkg.GetPos();
                try
                {
                    // Reads rows as type int, level float, and an accumulator float only when the
                    // version is 2 or higher.
                    int version = pkg.ReadInt();
                    int count = pkg.ReadInt();
                    // A count outside 0 to 4096 ends the peek with no saved state.
                    if (count < 0 || count > 4096) return; // defensive; vanilla has no bound
                    for (int i = 0; i < count; i++)
                    {
                        var type = (Skills.SkillType)pkg.ReadInt();
                        float level = pkg.ReadSingle();
                        float acc = version >= 2 ? pkg.ReadSingle() : 0f;
                        // When the type appears more than once, the last row wins.
                        if ((int)type == (int)Hauling) __state = new Saved { Level = level, Acc = acc };
                    }
                }
                catch (Exception e)
                {
                    __state = null;
                    Plugin.Log.LogWarning("[Hauling] could not read the saved skills: " + e.Message);
                }
                finally { pkg.SetPos(mark); }
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Skills), "Load")]
            static void AfterLoad(Skills __instance, Saved __state)
            {
                try
                {
                    var data = skillData(__instance);
                    bool had = data != null && data.ContainsKey(Hauling);
                    bool restored = false;
                    // Writes the saved row only when one was found and vanilla loading left no
                    // entry for it; saved level 120 becomes 100 and a negative accumulator becomes
                    // 0.
                    if (__state != null && !had && data != null)
                    {
                        AddDef(__instance); // idempotent; normally already added in Awake
                        Skills.Skill sk = getSkill(__instance, Hauling);
                        sk.m_level = Mathf.Clamp(__state.Level, 0f, 100f);
                        sk.m_accumulator = Mathf.Max(0f, __state.Acc);
                        restored = true;
                    }
                    if (!loadLogged || restored) // once per run, plus every actual restore
                    {
                        loadLogged = true;
                        Skills.Skill s;
                        Plugin.Log.LogInfo(string.Format("[Hauling] loaded level {0:0.##} (restored={1}{2})",
                            data != null && data.TryGetValue(Hauling, out s) ? s.m_level : 0f,
                            restored ? "true" : "false", __state == null ? ", none saved" : ""));
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Hauling] restore after load failed: " + e.Message);
                }
            }

            // ---- dev console: raiseskill hauling + resetskill hauling so a tester can prove
            //      a saved level survives a RECONNECT without training it for real ----

            static bool IsOurs(string name)
            {
                // Null counts as empty; case and surrounding spaces are ignored, and the numeric
                // skill id is also accepted.
                string n = (name ?? "").Trim().ToLowerInvariant();
                return n == "hauling" || n == "packbearer" || n == ((int)Hauling).ToString();
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Skills), "CheatRaiseSkill")]
            static bool CheatRaise(Skills __instance, string name, float value, bool showMessage)
            {
                // Other skill names fall through to the vanilla command.
                if (!IsOurs(name)) return true;
                try
                {
                    AddDef(__instance);
                    Skills.Skill s = getSkill(__instance, Hauling);
                    // The value is added and clamped: level 95 raised by 10 ends at 100, and
                    // progress toward the next level is cleared.
                    s.m_level = Mathf.Clamp(s.m_level + value, 0f, 100f);
                    s.m_accumulator = 0f;
                    if (showMessage)
                    {
                        __instance.GetComponent<Player>()?.Message(MessageHud.MessageType.TopLeft,
                            "Skill increased Hauling: " + (int)s.m_level, 0, s.m_info?.m_icon);
                        Console.instance?.Print("Skill Hauling = " + s.m_level);
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Hauling] raiseskill: " + e.Message); }
                // Returning false skips the vanilla command for this skill.
                return false;
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Skills), "CheatResetSkill")]
            static bool CheatReset(Skills __instance, string name)
            {
                if (!IsOurs(name)) return true;
                __instance.ResetSkill(Hauling);
                Console.instance?.Print("Skill Hauling reset");
                return false;
            }

            // SetupLanguage rebuilds the word table; add the entries again each time.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Localization), "SetupLanguage")]
            static void Loc(Localization __instance)
            {
                // Words are added only when StartupGuard.LocalizationDepth is at most 1.
                if (StartupGuard.LocalizationDepth <= 1) AddLocalization(__instance);
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
            static void Max(Player __instance, ref float __result)
            {
                // Added on top of vanilla's result, so other carry bonuses still apply.
                __result += __instance.GetSkillLevel(Hauling) * PerLevel.Value;
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Player), "FixedUpdate")]
            static void Train(Player __instance)
            {
                // Only the local player trains, and only while alive, on the ground and moving at
                // 0.5 or faster.
                if (__instance != Player.m_localPlayer || __instance.IsDead() || !__instance.IsOnGround()) return;
                if (__instance.GetVelocity().magnitude < 0.5f) return;
                float max = __instance.GetMaxCarryWeight();
                // The max check keeps a zero or negative limit from making any load count.
                if (max <= 0f || __instance.GetInventory().GetTotalWeight() < max * Threshold.Value) return;
                // The timer is not cleared when conditions fail, so eligible time builds up across
                // interruptions.
                timer += Time.fixedDeltaTime;
                if (timer >= 1f)
                {
                    // Reset to zero rather than reduced by one, so the overshoot past one second
                    // is dropped and the rate is at most XpPerSecond.
                    timer = 0f;
                    __instance.RaiseSkill(Hauling, XpPerTick.Value);
                }
            }
        }
        /// <summary>
        /// Shared by all Player instances, but only the local player reaches the code that changes
        /// it.
        /// </summary>
        private static float timer;
    }
}
