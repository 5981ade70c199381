/*
 * Logs each exception site only on its first occurrence while counting every occurrence; Once logs
 * a warning and Quiet logs at info level.
 */
namespace Ixrilio.Core;
using System.Collections.Generic;

internal static class Diag
{
    private static readonly Dictionary<string, int> seen = new Dictionary<string, int>();
    /// <summary>
    /// Every call increments the site's count. It returns true only for the first call, and only
    /// while fewer than 4096 sites are recorded, so sites first seen past that point are never
    /// logged.
    /// </summary>
    internal static bool First(string site) { lock (seen) { seen.TryGetValue(site, out int n); seen[site] = n + 1; return n == 0 && seen.Count < 4096; } }
    internal static void Once(string site, System.Exception e)
    {
        try
        {
            if (First(site)) Plugin.Log.LogWarning("[Diag] " + site + ": " + e?.GetType().Name + ": " + e?.Message +
                " (first time; later ones at this spot are not logged)");
        }
        catch { /* the reporter never takes the game with it */ }
    }
    internal static void Quiet(string site, System.Exception e)
    {
        try
        {
            if (First(site)) Plugin.Log.LogInfo("[Diag] swallowed at " + site + ": " + e?.GetType().Name + ": " + e?.Message + " (first time only)");
        }
        catch { /* the reporter never takes the game with it */ }
    }
    internal static int Count(string site) { lock (seen) { return seen.TryGetValue(site, out int n) ? n : 0; } }
}
