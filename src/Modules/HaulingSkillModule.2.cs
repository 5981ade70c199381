/*
 * Adds a trained skill that raises the local player's carry limit, using Harmony patches on
 * Skills, Player and Localization. AddDef inserts the skill definition into a Skills component
 * whenever one wakes or is touched, and Skills.IsSkillValid is forced to true for it. A
 * prefix/postfix pair around Skills.Load reads Hauling's saved level out of the package before the
 * game does, and restores it if the loaded dictionary lacks it. The FixedUpdate postfix turns
 * loaded movement into experience through a shared one-second timer, and the GetMaxCarryWeight
 * postfix turns the level into extra capacity. Console raise and reset commands that name the
 * skill are intercepted before the game handles them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules;

/// <summary>
/// Hauling: a custom skill that is trained, not granted. Moving on the ground
/// while loaded past a share of the carry limit ticks experience into Skills
/// (level caps at 100); the skill raises the character's carry limit by
/// <see cref="PerLevel"/> per level. It appears in the ordinary skill panel -
/// no UI of its own. Empty-handed travel never trains it.
/// </summary>
public class HaulingSkillModule : Module
{
    /// <summary>
    /// The single identifier for this skill in every patch, in the stored save records and in the
    /// localization key built from its integer value.
    /// </summary>
    public const Skills.SkillType Hauling = (Skills.SkillType)18502;

    /// <summary>
    /// Read by field name through HarmonyLib, so AfterLoad can check and restore the skill entries
    /// directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> skillData =
        AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");
    /// <summary>
    /// Bound once to Skills.GetSkill. AfterLoad and CheatRaise call it after AddDef and then write
    /// the level on the Skill it returns.
    /// </summary>
    private static readonly Func<Skills, Skills.SkillType, Skills.Skill> getSkill =
        AccessTools.MethodDelegate<Func<Skills, Skills.SkillType, Skills.Skill>>(
            AccessTools.Method(typeof(Skills), "GetSkill"));
    /// <summary>
    /// Localization.AddWord is called through reflection with a key and its text.
    /// </summary>
    private static readonly MethodInfo addWord = AccessTools.Method(typeof(Localization), "AddWord");

    private static ModOption<float> PerLevel, XpPerTick, Threshold;
    /// <summary>
    /// Seconds of qualifying movement since the last raise; it is static and shared by every Train
    /// call.
    /// </summary>
    private static float timer;

    [HarmonyPatch]
    private static class Patches
    {
        /// <summary>Registers the skill definition whenever a Skills component wakes.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Skills), nameof(Skills.Awake))]
        private static void RegisterDef(Skills __instance) => AddDef(__instance);

        /// <summary>A stored 18502 must survive the name round-trip on reload.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Skills), nameof(Skills.IsSkillValid))]
        private static void Valid(Skills.SkillType type, ref bool __result)
        {
            if (type == Hauling)
            {
                // Only the result for Hauling is overridden; every other type keeps the game's
                // answer.
                __result = true;
            }
        }

        /// <summary>Skills.Load may leave Hauling out of the dictionary, so read
        /// ahead what the save holds for it (version int, count int, then per
        /// skill a type int, a level float and, from version 2, an accumulator
        /// float) and put it back below.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Skills), nameof(Skills.Load))]
        private static void PeekLoad(ZPackage pkg, out Saved __state)
        {
            // A null state means there is nothing to restore, so AfterLoad only logs.
            __state = null;
            if (pkg == null)
            {
                return;
            }
            // The position is rewound in finally, so the game's own Load reads the package from
            // the same place whether peeking succeeded, stopped early or threw.
            int startPos = pkg.GetPos();
            try
            {
                int ver = pkg.ReadInt();
                int count = pkg.ReadInt();
                // A negative or implausibly large count is treated as unreadable. The state stays
                // null instead of reading past the data.
                if (count < 0 || count > 4096)
                {
                    return;
                }
                for (int i = 0; i < count; i++)
                {
                    int type = pkg.ReadInt();
                    float level = pkg.ReadSingle();
                    // The record width depends on the version: version 1 records hold a type and a
                    // level, and version 2 onward adds the accumulator. Reading the wrong width
                    // would misalign every later record.
                    float acc = ver >= 2 ? pkg.ReadSingle() : 0f;
                    if (type == (int)Hauling)
                    {
                        // Scanning continues after a match, so if Hauling appears twice, the last
                        // record wins.
                        __state = new Saved { Level = level, Acc = acc };
                    }
                }
            }
            catch (Exception e)
            {
                __state = null;
                Plugin.Log.LogWarning("[Hauling] could not read the saved skills: " + e.Message);
            }
            finally
            {
                pkg.SetPos(startPos);
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Skills), nameof(Skills.Load))]
        private static void AfterLoad(Skills __instance, Saved __state)
        {
            try
            {
                Dictionary<Skills.SkillType, Skills.Skill> data = skillData(__instance);
                bool present = data != null && data.ContainsKey(Hauling);
                bool restored = false;
                // Restores only when the save held Hauling and Load left it out. An entry that the
                // game loaded itself is not overwritten.
                if (__state != null && !present && data != null)
                {
                    AddDef(__instance);
                    Skills.Skill hauling = getSkill(__instance, Hauling);
                    // Saved values are clamped: a stored level of 130 becomes 100, and a negative
                    // accumulator becomes 0.
                    hauling.m_level = Mathf.Clamp(__state.Level, 0f, 100f);
                    hauling.m_accumulator = Mathf.Max(0f, __state.Acc);
                    restored = true;
                }
                // Log the first load of the session and every restore.
                if (!loadLogged || restored)
                {
                    // loadLogged is static, so later loads without a restore stay quiet.
                    loadLogged = true;
                    Plugin.Log.LogInfo($"[Hauling] loaded level {(data != null && data.TryGetValue(Hauling, out var hh) ? hh.m_level : 0f):0.##} (restored={(restored ? "true" : "false")}{(__state == null ? ", none saved" : "")})");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Hauling] restore after load failed: " + e.Message);
            }
        }

        private static bool loadLogged;

        private static bool IsOurs(string name)
        {
            string n = (name ?? "").Trim().ToLowerInvariant();
            // Matching ignores case and surrounding spaces, so "Hauling", " packbearer " and the
            // numeric id as text all count. A null name is treated as empty and matches none of
            // them.
            return n is "hauling" or "packbearer" || n == ((int)Hauling).ToString();
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Skills), nameof(Skills.CheatRaiseSkill))]
        private static bool CheatRaise(Skills __instance, string name, float value, bool showMessage)
        {
            // Returning true lets the game handle any other skill name.
            if (!IsOurs(name))
            {
                return true;
            }
            try
            {
                AddDef(__instance);
                Skills.Skill s = getSkill(__instance, Hauling);
                // The raise is added to the current level and clamped, so level 40 raised by 75
                // becomes 100, and a negative value lowers it down to 0. Progress toward the next
                // level is cleared.
                s.m_level = Mathf.Clamp(s.m_level + value, 0f, 100f);
                s.m_accumulator = 0f;
                if (showMessage)
                {
                    Character owner = __instance.GetComponent<Player>();
                    owner?.Message(MessageHud.MessageType.TopLeft,
                        $"Skill increased Hauling: {(int)s.m_level}", 0, s.m_info?.m_icon);
                    Console.instance?.Print($"Skill Hauling = {s.m_level}");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Hauling] raiseskill: " + e.Message);
            }
            // Returning false skips the game's own command for this skill, even if the raise above
            // threw.
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Skills), nameof(Skills.CheatResetSkill))]
        private static bool CheatReset(Skills __instance, string name)
        {
            if (!IsOurs(name))
            {
                return true;
            }
            // ResetSkill is given the skill type directly rather than the typed name.
            __instance.ResetSkill(Hauling);
            Console.instance?.Print("Skill Hauling reset");
            return false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
        private static void Loc(Localization __instance)
        {
            // Words are added only while StartupGuard.LocalizationDepth is at most 1.
            if (StartupGuard.LocalizationDepth <= 1)
            {
                AddLocalization(__instance);
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
        private static void Max(Player __instance, ref float __result)
        {
            // With the default 0.75 per level, level 40 adds 30 and level 100 adds 75 to whatever
            // the game computed.
            __result += __instance.GetSkillLevel(Hauling) * PerLevel.Value;
        }

        /// <summary>Train only while loaded and moving on the ground; one raise per second.</summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
        private static void Train(Player __instance)
        {
            // Only the local player trains, and only while alive and on the ground, so jumping or
            // falling does not count.
            if (__instance != Player.m_localPlayer || __instance.IsDead() || !__instance.IsOnGround())
            {
                return;
            }
            if (__instance.GetVelocity().magnitude < 0.5f)
            {
                return;
            }
            // This maximum already includes the Hauling bonus from the patch above, so the load
            // needed to train rises with the level. For example, a 330 limit at threshold 0.6
            // needs 198 carried.
            float max = __instance.GetMaxCarryWeight();
            if (max <= 0f || __instance.GetInventory().GetTotalWeight() < max * Threshold.Value)
            {
                return;
            }
            // The timer is not cleared when a condition fails, so partial seconds carry over to
            // the next loaded stretch. On reaching one second it restarts at zero and drops the
            // remainder.
            timer += Time.fixedDeltaTime;
            if (timer >= 1f)
            {
                timer = 0f;
                __instance.RaiseSkill(Hauling, XpPerTick.Value);
            }
        }

        private sealed class Saved
        {
            public float Level, Acc;
        }
    }

    public override string Name => "HaulingSkill";
    public override string DisplayName => "Packbearer";
    public override string Description => "Hauling skill: train carry capacity by moving under heavy load";

    protected override void BindOptions()
    {
        PerLevel = Options.Bind(Name, "CarryPerLevel", 0.75f, "Extra carry weight per skill level (level 100 = +75 by default)", true, 0f, 3f);
        XpPerTick = Options.Bind(Name, "XpPerSecond", 0.35f, "Skill experience gained per second while loaded and moving", true, 0.05f, 3f);
        Threshold = Options.Bind(Name, "LoadThreshold", 0.6f, "Fraction of max carry weight required to train", true, 0.2f, 1f);
    }

    protected override void OnEnable()
    {
        // Covers a module enabled mid-session, when the local player's Skills.Awake has already
        // run and the Awake patch will not fire for it.
        EnsureSkillDef();
        // Util.LocOrNull is passed as it is; AddLocalization returns early when it is null, and
        // the SetupLanguage patch adds the words later.
        AddLocalization(Util.LocOrNull);
    }

    /// <summary>Registers the skill on the local player's Skills, if a player exists already.</summary>
    private static void EnsureSkillDef()
    {
        Player lp = Player.m_localPlayer;
        if (lp == null)
        {
            return;
        }
        var skills = lp.GetComponent<Skills>();
        if (skills != null)
        {
            AddDef(skills);
        }
    }

    /// <summary>Adds the Hauling definition, with the run skill's icon, unless it is there already.</summary>
    private static void AddDef(Skills skills)
    {
        // Checking the definition list first stops repeated calls from Awake, Load and the cheat
        // commands from adding duplicates.
        if (skills.m_skills.Exists(d => d.m_skill == Hauling))
        {
            return;
        }
        // Borrows the Run skill's icon; if there is no Run definition, the icon is null.
        Skills.SkillDef run = skills.m_skills.Find(d => d.m_skill == Skills.SkillType.Run);
        skills.m_skills.Add(new Skills.SkillDef
        {
            m_skill = Hauling,
            m_icon = run?.m_icon,
            m_description = "$skill_hauling_desc",
            m_increseStep = 1f
        });
    }

    /// <summary>Adds the skill's name and description to the given localization; a missing one is skipped.</summary>
    private static void AddLocalization(Localization loc)
    {
        if (loc == null)
        {
            return;
        }
        // The name key is built from the skill's integer value. The description key matches the
        // $skill_hauling_desc token set in AddDef.
        addWord.Invoke(loc, new object[] { "skill_" + ((int)Hauling).ToString(), "Hauling" });
        addWord.Invoke(loc, new object[] { "skill_hauling_desc", "Carry heavier loads. Trains while moving under a heavy pack." });
    }
}
