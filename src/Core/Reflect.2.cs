using System;
using System.Reflection;
using HarmonyLib;

namespace Ixrilio.Core
{
    // Typed delegates over reflected methods.
    public static class Reflect
    {
        // The delegate, or null with a debug breadcrumb when it can't be bound.
        public static T Del<T>(MethodInfo m) where T : Delegate
        {
            if (m == null) return null;
            try { return AccessTools.MethodDelegate<T>(m); }
            catch (Exception ex)
            {
                // Plugin.Log may not exist yet when this runs early, hence the null-conditional.
                Plugin.Log?.LogDebug($"[Reflect] {m.DeclaringType?.Name}.{m.Name} -> {typeof(T).Name}: {ex.Message}");
                return null;
            }
        }
    }
}
