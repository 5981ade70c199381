using System;
using System.Collections.Generic;

namespace Ixrilio.Core {
  /// <summary>ZDO ownership reconciliation. The shared rule: a higher owner or data
  /// revision wins.</summary>
  public static class NetOwnRules {
    /// <summary>Whether a claim or snapshot should be sent: never seen, or newer by revision or owner.</summary>
    public static bool ShouldSend(bool known, uint data, uint knownData, ushort owner, ushort knownOwner) {
      // Each revision is compared on its own, so either one advancing is enough.
      return !known || owner > knownOwner || data > knownData;
    }

    /// <summary>True when only the owner revision advanced past what is known and the data
    /// revision did not.</summary>
    public static bool OwnerOnly(bool known, uint data, uint knownData, ushort owner, ushort knownOwner) {
      return known && owner > knownOwner && data <= knownData;
    }

    /// <summary>A non-owner holds the owner's announcement before adopting: still settling, and the
    /// sender is neither party of the last move.</summary>
    public static bool LazyDefer(bool settled, bool ownerOnly, long peer, long owner, long prevOwner,
                                 float sinceChange, float lazySecs) {
      // Every condition must hold. A zero owner or previous owner, or lazySecs <= 0, disables the
      // hold.
      return settled && ownerOnly && lazySecs > 0f && owner != 0 && prevOwner != 0
          && peer != owner && peer != prevOwner && sinceChange < lazySecs;
    }

    /// <summary>Release is held only when sticky and settled.</summary>
    public static bool HoldRelease(bool sticky, bool settled) {
      return sticky && settled;
    }

    /// <summary>Returns the revision-adoption owner when it raced ahead of the record; else unchanged.</summary>
    public static long Retarget(long target, long owner, bool hasZdo, bool ownerOnlyMethod) {
      // The record is redirected only when both owners are set and they differ.
      return hasZdo && ownerOnlyMethod && target != 0 && owner != 0 && target != owner ? owner : target;
    }

    /// <summary>Ring sequencing around the player's sector. <paramref name="classic"/> skips
    /// the distance query and starts the distant rings past the near ones.</summary>
    /// <param name="within">Within(x, y, radius, ghost): streaming-zone distance query.</param>
    /// <param name="index">Packs a sector into its parallel-array position.</param>
    public static void Sectors(int cx, int cy, int near, int total, bool classic,
                               Func<int, int, int, bool, bool> within, Func<int, int, uint> index,
                               HashSet<uint> nearSet, HashSet<uint> distantSet) {
      nearSet.Clear();
      distantSet.Clear();
      // The centre sector is always near, without a distance query.
      nearSet.Add(index(cx, cy));
      // Ring d walks the square's edge: full top and bottom rows, then side columns without
      // corners, so each sector is visited once. Example: d=1 gives 3+3+1+1 = 8.
      for (int d = 1; d <= near; d++) {
        for (int dx = cx - d; dx <= cx + d; dx++) {
          if (classic || within(dx, cy - d, near, false)) nearSet.Add(index(dx, cy - d));
          if (classic || within(dx, cy + d, near, false)) nearSet.Add(index(dx, cy + d));
        }
        for (int dy = cy - d + 1; dy <= cy + d - 1; dy++) {
          if (classic || within(cx - d, dy, near, false)) nearSet.Add(index(cx - d, dy));
          if (classic || within(cx + d, dy, near, false)) nearSet.Add(index(cx + d, dy));
        }
      }
      // Non-classic starts distant rings at 1 and relies on Distant to skip near sectors. Classic
      // starts at near+1.
      int resume = 1 + (classic ? near : 0);
      for (int d = resume; d <= total; d++) {
        for (int dx = cx - d; dx <= cx + d; dx++) {
          // The top-row query result is reused for the mirrored bottom sector.
          bool t = classic || within(dx, cy - d, total, true);
          if (t) Distant(index(dx, cy - d));
          if (t) Distant(index(dx, cy + d));
        }
        for (int dy = cy - d + 1; dy <= cy + d - 1; dy++) {
          bool t = classic || within(cx - d, dy, total, true);
          if (t) Distant(index(cx - d, dy));
          if (t) Distant(index(cx + d, dy));
        }
      }
      // This keeps the near and distant sets disjoint.
      void Distant(uint s) { if (!nearSet.Contains(s)) distantSet.Add(s); }
    }

    /// <summary>Whether the zone at the given offset lies within the streaming range of the radius.</summary>
    public static bool ZonesWithin(int dx, int dy, int radius, bool ghost) {
      // Zones are 64 m, padded by 32 m, or 51.2 m for ghosts. Example: radius 2 at offset (2,1)
      // gives 20480 < 25600, so it is within.
      float r = radius * 64f + (ghost ? 51.2f : 32f);
      float x = dx * 64f, y = dy * 64f;
      return x * x + y * y < r * r;
    }
  }
}
