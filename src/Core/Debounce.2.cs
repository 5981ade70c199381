using System.Collections.Generic;

namespace Ixrilio.Core;

/// <summary>
/// Allows an action per key at most once within the given window; the caller supplies the time.
/// </summary>
public sealed class Debounce
{
    private readonly Dictionary<string, double> last = new();

    public bool Allow(string key, double now, double window)
    {
        // A refused call does not move the window. With window 5, calls at 0, 3 and 6 are allowed,
        // refused and allowed.
        if (last.TryGetValue(key, out var prev) && now - prev < window) return false;
        last[key] = now;
        return true;
    }
}
