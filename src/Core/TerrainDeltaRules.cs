using System.Collections.Generic;

namespace Ixrilio.Core;

/// <summary>Pure decisions behind the terrain-delta handling: op ordering, buffered previews,
/// sender acceptance and a per-sender token bucket.</summary>
public static class TerrainDeltaRules
{
    public enum PreviewAct { Apply, Have, Gap }

    /// <summary>Op-index guard against the preview stream: only the NEXT op may be applied.
    /// Older ops are already here; a gap asks for the full value rather than applying a delta
    /// onto the wrong base.</summary>
    public static PreviewAct Preview(int localOps, int opsAfter)
    {
        // Example with 7 local ops: 7 or fewer is Have, 8 is Apply, 9 or more is Gap.
        return opsAfter <= localOps ? PreviewAct.Have
            : opsAfter == localOps + 1 ? PreviewAct.Apply : PreviewAct.Gap;
    }

    /// <summary>The buffered-preview loop: entries not past the loaded base are dropped, the rest
    /// sorted, and the run starting at base+1 is kept; anything after a gap is dropped. Returns
    /// the length of that run.</summary>
    public static int Reapply(List<int> previewOps, int loadedOps)
    {
        // Example: base 10 with {13,11,9,12,15} leaves 11,12,13 and returns 3. A duplicate ends
        // the run, since the list is sorted in place.
        previewOps.RemoveAll(o => o <= loadedOps);
        previewOps.Sort();
        int ahead = 0;
        while (ahead < previewOps.Count && previewOps[ahead] == loadedOps + 1 + ahead) ahead++;
        if (ahead < previewOps.Count) previewOps.RemoveRange(ahead, previewOps.Count - ahead);
        return ahead;
    }

    /// <summary>A replay is wanted only when the ops moved past the full value and nothing has
    /// shown it yet.</summary>
    public static bool ReplayWanted(int fullOps, int opsAfter, bool alreadyShown)
    {
        return opsAfter > fullOps && !alreadyShown;
    }

    /// <summary>The sender is accepted when it is the current owner or owned the zone until
    /// `window` seconds ago. Sender 0 is never accepted.</summary>
    public static bool LostAccepted(long sender, long currentOwner, long prevOwner,
        float sinceChange, float window)
    {
        // The window is inclusive at both ends. A negative time since the owner change is
        // rejected.
        return sender != 0 && (sender == currentOwner ||
            (sender == prevOwner && sinceChange >= 0f && sinceChange <= window));
    }

    /// <summary>A per-sender token bucket refilled at perSec and capped at twice the rate; a
    /// clock that went backwards adds nothing.</summary>
    public static bool Take(ref float tokens, ref float last, float now, float perSec)
    {
        // The cap allows a burst of twice the rate; at 5/s that is at most 10 tokens. The clock is
        // advanced even when the take is refused.
        tokens = System.Math.Min(perSec * 2f, tokens + System.Math.Max(0f, now - last) * perSec);
        last = now;
        if (tokens < 1f) return false;
        tokens -= 1f;
        return true;
    }

    /// <summary>Batchable only online, when nothing can spawn, and when neither a raise nor a
    /// level lowers the ground.</summary>
    public static bool Batchable(bool online, bool raise, float raiseDelta, bool spawnsItems, bool level, float levelOffset)
    {
        return online && !spawnsItems && !(raise && raiseDelta < 0f) && !(level && levelOffset < 0f);
    }
}
