using System;
using HarmonyLib;
using UnityEngine;


namespace Ixrilio.Modules
{
    /// <summary>Everything the mod ever changed about Environment.EnvSetup.</summary>
    struct EnvState
    {
        /// <summary>
        /// A default-constructed value has Ok set to false.
        /// </summary>
        public bool Ok;
        public Color Amb, Sun, Fog;
        public float FogD;
        public string Name;
    }

    /// <summary>One recorded lamp or lantern.</summary>
    struct LightRec
    {
        public Vector3 P;
        public Color C;
        public float Range, Intensity;
    }
}
