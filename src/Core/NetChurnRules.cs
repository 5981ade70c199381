using System;

namespace Ixrilio.Core {
  /// <summary>ZDO zone-index churn math. Which streamed zone a ZDO ownership change
  /// belongs to, and the once-per-change wake-up that re-arms a sparse mount.
  /// Stateless; the owner keys its own records by the sector index.</summary>
  public static class NetChurnRules {
    public enum Change { None, Claim, Release, HandOff }

    /// <summary>What an ownership change hands over.</summary>
    public static Change Classify(long old, long uid) {
      // Zero means no owner.
      if (old == uid) return Change.None;
      if (old == 0) return Change.Claim;
      if (uid == 0) return Change.Release;
      return Change.HandOff;
    }

    /// <summary>Whether a sector is due its one-shot wake-up: never seen, or moved by
    /// more than one zone.</summary>
    public static bool Arrival(bool seenBefore, int lastZx, int lastZy, int zx, int zy) {
      // This is Chebyshev distance, so a one-zone diagonal step counts as adjacent. Example:
      // (3,3)→(4,4) gives no wake, but (3,3)→(5,3) wakes.
      return !seenBefore || Math.Max(Math.Abs(zx - lastZx), Math.Abs(zy - lastZy)) > 1;
    }

    /// <summary>Whether a peer that just stepped into a neighbouring zone is still kept in
    /// its previous zone, as long as it is at most <paramref name="slack"/> meters past that
    /// zone's edge.</summary>
    public static bool KeepOnEdge(float slack, bool havePrev, int prevZx, int prevZy, int zx, int zy,
                                  float pastPrevEdge, bool inPrevActiveArea) {
      if (slack <= 0f || !havePrev || !inPrevActiveArea) return false;
      // Only a one-zone step, diagonals included, gets slack. Staying put or jumping further does
      // not.
      if (Math.Max(Math.Abs(zx - prevZx), Math.Abs(zy - prevZy)) != 1) return false;
      return pastPrevEdge <= slack;
    }

    /// <summary>How far a peer sits past the boundary of the zone it left, in meters (0 while still inside).</summary>
    public static float PastZoneEdge(float px, float pz, float cx, float cz, float zoneSize) {
      // Example: zone 64 with centre 0 and the peer at x 40 gives 8 m past.
      float past = Math.Max(Math.Abs(px - cx), Math.Abs(pz - cz)) - zoneSize * 0.5f;
      return past < 0f ? 0f : past;
    }

    /// <summary>Clamps the configured seconds a ghost is extrapolated past the owner's last send
    /// to 0.1..2s; NaN gives 2s.</summary>
    public static float ExtrapolateCap(float configured) {
      if (float.IsNaN(configured)) return 2f;
      return configured < 0.1f ? 0.1f : (configured > 2f ? 2f : configured);
    }

    /// <summary>Interpolation of a ghost's RENDER position, purely for presentation.
    /// teleport guards respawns/far-warps so the render SNAPS rather
    /// than gliding across the map.</summary>
    public static bool Interp(float ax, float ay, float az, float bx, float by, float bz,
                              float alpha, float teleport, out float x, out float y, out float z) {
      float dx = bx - ax, dy = by - ay, dz = bz - az;
      if (float.IsNaN(alpha) || dx * dx + dy * dy + dz * dz > teleport * teleport) {
        x = bx; y = by; z = bz;
        return false;
      }
      float a = alpha < 0f ? 0f : (alpha > 1f ? 1f : alpha);
      x = ax + dx * a; y = ay + dy * a; z = az + dz * a;
      return true;
    }

    /// <summary>The interpolation parameter: the fraction of the current send interval the render
    /// has already run, so the two ends meet exactly when the next snapshot lands.</summary>
    public static float Alpha(float time, float fixedTime, float fixedDelta) {
      // A non-positive delta returns 1, which puts the render at the newest snapshot.
      return fixedDelta <= 0f ? 1f : Math.Max(0f, Math.Min(1f, (time - fixedTime) / fixedDelta));
    }
  }
}
