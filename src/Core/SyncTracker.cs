using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Ixrilio.Core {
  /// <summary>Incremental route queue: on a ZDO MARK the ENTRY arrives at once, so the sync
  /// consumes the frame queue (O(changes)) and a full rebuild is the cold-start / overflow
  /// fallback.</summary>
  public sealed class SyncTracker<T> where T : class {
    public readonly HashSet<T> Pending = new HashSet<T>();
    public bool NeedFull = true;      // force one full pass
    public float NextFull;            // slow full-pass cadence
    public int Cap = 200000;          // oversized-handoff sentinel
    public long Misses, Checks;       // audit counters
    public long Incremental, Full;

    private readonly List<T> drop = new List<T>();

    /// <summary>Mark: record the changed entry unless a full pass is due.</summary>
    public void Mark(T z) {
      // While a full pass is due, marks are dropped, because Reset rebuilds everything.
      if (NeedFull) return;
      // On overflow, clear and force a full pass instead of growing without bound.
      if (Pending.Count >= Cap) { Pending.Clear(); NeedFull = true; return; }
      Pending.Add(z);
    }

    /// <summary>Process the queued changes into near/distant arrays. Returns the entry
    /// count handled. <paramref name="kind"/> classifies (0 = drop, 1 = near, else distant) and
    /// <paramref name="shouldSend"/> gates a given entry's state.</summary>
    public int Collect(Func<T, int> kind, Func<T, bool> shouldSend, List<T> near, List<T> distant) {
      drop.Clear();
      int n = 0;
      foreach (var z in Pending) {
        n++;
        int k = kind(z);
        // Near and distant entries stay pending and are offered again next time. Only dropped ones
        // leave.
        if (k == 0 || !shouldSend(z)) drop.Add(z);
        else if (k == 1) near.Add(z);
        else distant.Add(z);
      }
      // Removal waits until after the loop, because a HashSet cannot change while it is
      // enumerated.
      foreach (var z in drop) Pending.Remove(z);
      drop.Clear();
      Incremental++;
      return n;
    }

    /// <summary>Full pass: audit/count coverage then repopulate. The count check is
    /// separate from the diagnostic capture so the mismatch count can never be gated
    /// out by a flag.</summary>
    public int Reset(IEnumerable<T> needed, bool check, List<T> missed = null) {
      int made = 0;
      if (check) {
        Checks++;
        // needed is enumerated twice, so it must yield the same entries both times.
        foreach (var z in needed) {
          if (!Pending.Contains(z)) { made++; missed?.Add(z); }
        }
        Misses += made;
      }
      Pending.Clear();
      foreach (var z in needed) Pending.Add(z);
      // Marks are accepted again only after the rebuild.
      NeedFull = false;
      Full++;
      return made;
    }
  }
}
