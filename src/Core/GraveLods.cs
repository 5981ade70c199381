using HarmonyLib;
using UnityEngine;


namespace Ixrilio.Core
{
    /// <summary>
    /// Distance-weight thresholds and budgets for the grave's level-of-detail tiers.
    /// </summary>
    public static class GraveLods
    {
        public const float Lod1Below = 0.3f;   // medium grave: gentle relief
        public const float Lod2Below = 0.1f;   // far grave: keep most profile, flatter
        /// <summary>
        /// Each budget equals its matching threshold: 0.3 for Lod1 and 0.1 for Lod2.
        /// </summary>
        public const float CullBelow = 0.0f;

        public const float Lod1Budget = 0.3f;   // medium grave: amplitude budget
        public const float Lod2Budget = 0.1f;   // far grave: low-frequency ripples only
    }
}
