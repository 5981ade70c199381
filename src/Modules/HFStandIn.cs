/*
 * A placeholder component that relays hits and hover to a real object. It asks
 * SettledBuilds.WakeFor for that object. A hit goes to whatever WakeFor returns and counts as
 * forwarded, or counts as lost when nothing comes back. Hovering only starts a wake.
 */
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules
{
    public class HFStandIn : MonoBehaviour, IDestructible, Hoverable
    {
        internal NetModule.SettledBuilds.SkipRec Rec;

        public void Damage(HitData hit)
        {
            var wnt = NetModule.SettledBuilds.WakeFor(this, SettledRules.Wake.Hit);
            if (wnt != null)
            {
                NetModule.SettledBuilds.HitsForwarded++;
                wnt.Damage(hit);
            }
            else NetModule.SettledBuilds.HitsLost++;
        }

        public DestructibleType GetDestructibleType()
        {
            return DestructibleType.Default;
        }

        public string GetHoverText()
        {
            NetModule.SettledBuilds.WakeFor(this, SettledRules.Wake.Hover);
            // Hover only starts the wake, so the placeholder shows no text.
            return "";
        }

        public string GetHoverName()
        {
            return "";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }
}
