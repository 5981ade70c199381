/*
 * Lets a key through at most once per window, and a refused call does not restart the window; with
 * window 2, a pass at 10 refuses 11 and allows 12.
 */
namespace Ixrilio.Core;

using System.Collections.Generic;

public sealed class Debounce
{
    private readonly Dictionary<string, double> last = new();

    public bool Allow(string key, double now, double window)
    {
        if (last.TryGetValue(key, out var t) && now - t < window)
        {
            return false;
        }
        last[key] = now;
        return true;
    }
}
