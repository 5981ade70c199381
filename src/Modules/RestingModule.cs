/*
 * Changes resting through Harmony patches: a postfix on the cozy effect's setup zeroes or scales
 * its delay before Rested, and a prefix/postfix pair on the Rested TTL update scales a newly set
 * duration. BindOptions fills the static options the patches read, so it must run before either
 * patch fires.
 */
using BepInEx;
using BepInEx.Bootstrap;

using HarmonyLib;

using UnityEngine;

namespace Ixrilio.Modules;

public class RestingModule : Ixrilio.Core.Module
{
    private static Core.ModOption<float> RestTimeMult;
    private static Core.ModOption<float> RestedDurationMult;
    private static Core.ModOption<bool> Instant;

    public override string Name { get; } = "Resting";
    public override string DisplayName { get; } = "Hearthrest";
    public override string Description { get; } = "Instant or quicker resting by the fire";

    protected override void BindOptions()
    {
        Instant = Core.Options.Bind<bool>(Name, "InstantRest", false,
            "Become Rested the moment resting starts (needs the usual fire plus shelter or sitting; comfort still sets the duration). Off = use TimeToRestMult", true);
        Core.DefaultMigration.Apply(Instant, true, "b28a audit");
        RestTimeMult = Core.Options.Bind<float>(Name, "TimeToRestMult", 0.5f,
            "Multiplier on the time needed to become Rested (0.5 = twice as fast)", true, 0.1f, 1f);
        RestedDurationMult = Core.Options.Bind<float>(Name, "RestedDurationMult", 1f,
            "Multiplier on Rested buff duration", true, 0.5f, 1.5f);
    }

    [HarmonyPatch]
    private static class Patches
    {
        [HarmonyPatch(typeof(SE_Cozy), "Setup")]
        [HarmonyPostfix]
        static void Scale(SE_Cozy __instance)
        {
            // Instant overrides TimeToRestMult; otherwise a delay of 20 becomes 10 at 0.5.
            if (Instant.Value) { __instance.m_delay = 0f; return; }
            __instance.m_delay *= RestTimeMult.Value;
        }

        [HarmonyPatch(typeof(SE_Rested), "UpdateTTL")]
        [HarmonyPrefix]
        static void RestedPre(SE_Rested __instance, out float __state)
        {
            // Saves the TTL from before the update for the postfix to compare.
            __state = __instance.m_ttl;
        }

        [HarmonyPatch(typeof(SE_Rested), "UpdateTTL")]
        [HarmonyPostfix]
        static void Rested(SE_Rested __instance, float __state)
        {
            // Scales only when UpdateTTL changed the TTL, so an unchanged TTL isn't multiplied
            // again each call; a new 600 at 1.5 becomes 900.
            if (RestedDurationMult.Value != 1f && __instance.m_ttl != __state)
            {
                __instance.m_ttl *= RestedDurationMult.Value;
            }
        }
    }
}
