using System;
using System.Reflection;
using HarmonyLib;

namespace Ixrilio.Core {
    /// <summary>Typed delegates for reflected methods.</summary>
    public static class Reflect {
        /// <summary>Binds <paramref name="m"/> as a <typeparamref name="T"/>; null when the
        ///  method is missing or its signature does not fit.</summary>
        public static T Del<T>(MethodInfo m) where T : Delegate {
            if (m == null) return default(T);
            try {
                // A signature mismatch throws here, and the catch turns it into null.
                return AccessTools.MethodDelegate<T>(m, null, true);
            } catch (Exception e) {
                // Logging is skipped while the log is null.
                Plugin.Log?.LogDebug($"[Reflect] {m.DeclaringType?.Name}.{m.Name} -> {typeof(T).Name}: {e.Message}");
                return default(T);
            }
        }
    }
}
