// Stand-in for the game's PlatformPrefs (game): float preferences kept in memory for the session.
using System.Collections.Generic;

public static class PlatformPrefs
{
    private static readonly Dictionary<string, float> s_floats = new Dictionary<string, float>();

    public static float GetFloat(string key, float defaultValue = 0f) => s_floats.TryGetValue(key, out float v) ? v : defaultValue;
    public static void SetFloat(string key, float value) { s_floats[key] = value; }
}
