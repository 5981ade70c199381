using System.Linq;

namespace Ixrilio.Core;

// Pure rules for the optional forge lock: open only when every configured
// key passes the probe.
public static class ForgeRules
{
    // "Ember, Flame Dial ; Frost" -> ["ember","flame dial","frost"].
    public static string[] Keys(string setting) =>
        (setting ?? "")
            .Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries)
            .Select(k => k.Trim().ToLowerInvariant())
            .Where(k => k.Length > 0)
            .ToArray();

    // require=false -> always open. Otherwise there must be keys and every key must pass the probe.
    public static bool Open(bool require, string setting, System.Func<string, bool> has)
    {
        if (!require) return true;
        var keys = Keys(setting);
        // With the lock required, an empty or all-blank setting keeps it closed instead of opening
        // on zero keys.
        return keys.Length > 0 && keys.All(has);
    }

    // True when the line starts with one of the configured keys as whole words.
    public static bool IsGateKey(string setting, string keyLine)
    {
        if (string.IsNullOrWhiteSpace(keyLine)) return false;
        // The line is lowercased like the keys and must equal a key or continue after it with a space,
        // so "Frost 3" matches the key "frost" and "Flame Dial 2" matches "flame dial".
        var line = keyLine.Trim().ToLowerInvariant();
        return Keys(setting).Any(k => line == k || line.StartsWith(k + " ", System.StringComparison.Ordinal));
    }
}
