/*
 * Keeps terrain strokes on the zone owner and saves them to the stored terrain. TerrainTick saves
 * each zone's pending strokes once they are due. If a zone's view is gone, those strokes are
 * counted as lost; if ownership has moved, they go to the new owner through SendLost. The
 * receiving owner's ApplyReplay applies the ops it is handed. For zones tracked in tdPrev, a
 * slower pass saves once on adoption if the live op count differs from the stored full count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules {

public partial class NetModule : Module {

  // ---------------------------------------------------------------- terrain

  /// <summary>Apply ops saved earlier for a lost zone, in order, into the live in-memory
  /// terrain. Strokes already here are skipped.</summary>
  static void ApplyReplay(ZPackage p) {
    if (!TerrainReady) return;
    List<TOp> theirs = ReadOps(p, out ZDOID uid);
    if (theirs == null) return;
    ZDO zdo = ZDOMan.instance?.GetZDO(uid);
    if (zdo == null || ZNetScene.instance == null) return;
    ZNetView nv = ZNetScene.instance.FindInstance(zdo);
    var tc = nv != null ? nv.GetComponent<TerrainComp>() : null;
    if (tc == null || !nv.IsValid() || !nv.IsOwner()) return;

    int rebuild = 0;
    // int.MinValue stands for "no full count recorded" when ReplayWanted judges each op.
    int full = tdFull.TryGetValue(tc, out int f) ? f : int.MinValue;
    List<TOp> mine; tdPrev.TryGetValue(tc, out mine);
    // Ops are applied in ascending After order, so strokes land in sequence.
    foreach (TOp op in theirs.OrderBy(o => o.After)) {
      // An op counts as already held only if both After and every byte match.
      bool have = mine != null && mine.Any(x => x.After == op.After && x.Bytes.SequenceEqual(op.Bytes));
      if (!TerrainDeltaRules.ReplayWanted(full, op.After, have)) continue;
      if (ApplyStroke(tc, op.Bytes, true)) rebuild++;
    }
    // One save after the loop, and only if at least one ApplyStroke returned true.
    if (rebuild > 0) tcSave(tc, false);
    // Dropping the zone here stops the slow re-baseline pass from saving it again.
    tdPrev.Remove(tc);
    tdAdopted.Remove(tc);
  }

  static void SendLost(TerrainComp tc, ZNetView nv, Pend p) {
    ZNet net = ZNet.instance; ZRoutedRpc rpc = ZRoutedRpc.instance;
    if (net == null || rpc == null || p.Ops.Count == 0) return;
    ZPackage pkg = PackOps(nv.GetZDO().m_uid, p.Ops);
    tot.TdLostSent += p.Ops.Count;
    Plugin.Log.LogInfo($"[Net] terrain: ownership moved before {p.Ops.Count} stroke(s) were saved; handing them to the new owner");
    // A server handles the lost ops directly under its own session ID instead of routing an RPC.
    if (net.IsServer()) ServerLost(ZDOMan.GetSessionID(), pkg);
    else rpc.InvokeRoutedRPC(RpcTLost, pkg);
  }

  /// <summary>Save every zone we still own that has waiting strokes.</summary>
  static void FlushAll(string why) {
    if (tdPend.Count == 0) return;
    int n = 0;
    // The try/catch is per zone, so one failing zone does not stop the others from saving.
    foreach (TerrainComp tc in tdPend.Keys.ToList()) {
      try {
        var nv = tc != null ? tcNv(tc) : null;
        if (nv != null && nv.IsValid() && nv.IsOwner()) { tcSave(tc, tdPend.TryGetValue(tc, out var pp) && pp.PaintOnly); n++; }
      } catch (Exception e) { Diag.Quiet("NetTerrain:231", e); }
    }
    tdPend.Clear();
    if (n > 0) Plugin.Log.LogInfo($"[Net] terrain: saved {n} zone(s) with waiting strokes ({why})");
  }

  static void TerrainTick() {
    // Save the strokes whose count has arrived.
    if (tdPend.Count > 0) {
      float now = Now;
      // The loop works on a copy because entries are removed while it runs.
      foreach (var kv in tdPend.ToList()) {
        TerrainComp tc = kv.Key; Pend p = kv.Value;
        var nv = tc != null ? tcNv(tc) : null;
        if (nv == null || !nv.IsValid()) { tdPend.Remove(tc); tot.TdLost += p.Ops.Count; continue; }
        if (!nv.IsOwner()) { tdPend.Remove(tc); SendLost(tc, nv, p); continue; }
        // With TdOn false, pending strokes are saved at once, whatever their Due time.
        if (now >= p.Due || !TdOn) { tcSave(tc, p.PaintOnly); tdPend.Remove(tc); }
      }
    }
    // Re-baseline a zone we did NOT create: save ONLY if the live op count differs from the
    // full count, so building on fresh ground costs nothing. Window-bounded (30 s).
    if (tdPrev.Count > 0 && Now >= tdNextSlow) {
      // This pass runs at most every 0.5 s.
      tdNextSlow = Now + 0.5f;
      foreach (var kv in tdPrev.ToList()) {
        TerrainComp tc = kv.Key;
        var nv = tc != null ? tcNv(tc) : null;
        if (nv == null || !nv.IsValid()) { tdPrev.Remove(tc); tdAdopted.Remove(tc); continue; }
        if (!nv.IsOwner()) continue;
        if (!tdAdopted.TryGetValue(tc, out float since)) {
          tdAdopted[tc] = Now; // just adopted
          // For example, a full count of 12 with 14 live ops saves; 12 and 12 costs nothing.
          if (tdFull.TryGetValue(tc, out int full) && tcOps(tc) != full) { tcSave(tc, false); tot.TdAdopted++; }
        } else if (Now - since > LostWindow) {
          tdPrev.Remove(tc);
          tdAdopted.Remove(tc);
        }
      }
    }
  }
}
}
