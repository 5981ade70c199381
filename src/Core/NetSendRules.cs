using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.IO;
using System.IO.Compression;
using HarmonyLib;

namespace Ixrilio.Core {
  /// <summary>Round-robin due-send selection for the ZDO peer update, plus
  /// peer-format negotiation and compression of outgoing packages.</summary>
  public static class NetSendRules {
    /// <summary>The default 0.05s per-ZDO cadence.</summary>
    public const float PeerInterval = 0.05f;
    /// <summary>Corrupt compressed-floor metadata ceiling.</summary>
    public const int MaxRaw = 1048576;
    /// <summary>Compressed send/receive format version.</summary>
    public const int ZFormat = 1;

    /// <summary>Pure round-robin sector: starting at <paramref name="start"/>,
    /// collect up to <paramref name="perFrame"/> entries due for (idx), fills
    /// <paramref name="outIdx"/>, returns the new start.</summary>
    public static int Due(int count, int start, float now, Func<int, float> last, int perFrame, List<int> outIdx) {
      outIdx.Clear();
      if (count <= 0) return 0;
      if (start < 0 || start >= count) start = 0;
      int j = start;
      // At most count checks run per call, so the scan never laps the list. A perFrame of zero or
      // less still takes one.
      for (int k = 0; k < count && outIdx.Count < Math.Max(1, perFrame); k++) {
        // Slightly under PeerInterval, so float jitter does not skip a due entry.
        if (now - last(j) >= 0.049000002f) outIdx.Add(j);
        j = (j + 1) % count;
      }
      // The next start is one past the last index examined, so a frame cut short by perFrame
      // resumes there.
      return j;
    }

    /// <summary>The format a peer can take: ours when it announced at least our
    /// version, else plain.</summary>
    public static int PeerFormat(int announced) {
      // Any higher announced version still gets ours.
      return announced >= ZFormat ? ZFormat : 0;
    }

    /// <summary>Records a peer's announced format; true when the peer just
    /// joined our table (the caller re-announces then, so the new peer learns).</summary>
    public static bool OnHello<TPeer>(Dictionary<TPeer, int> table, TPeer peer, int announced) {
      if (table == null || peer == null) return false;
      // The indexer overwrites, so a repeated hello updates the format without counting as a join.
      bool added = !table.ContainsKey(peer);
      table[peer] = announced;
      return added;
    }

    /// <summary>Whether a package may carry our compressed format to a peer:
    /// a known format-1 peer, not PlayFab, over the threshold, with a
    /// compress that actually shrinks it.</summary>
    public static bool SendPacked<TPeer>(Dictionary<TPeer, int> table, TPeer peer, bool playFab, int raw,
                                         int min, int packed) {
      int format;
      return table != null && peer != null && !playFab && table.TryGetValue(peer, out format) &&
             PeerFormat(format) == ZFormat && UseCompressed(true, raw, min, packed);
    }

    /// <summary>Whether a package may carry our compressed format to a peer.
    /// Compression must actually shrink it, or plain goes out.</summary>
    public static bool UseCompressed(bool peerCan, int raw, int min, int packed) {
      // Compression must save at least 10%. Example: raw 1000 needs packed ≤ 900.
      return peerCan && raw >= min && packed > 0 && packed <= raw * 9 / 10;
    }

    /// <summary>GZip the raw bytes.</summary>
    public static byte[] Pack(byte[] raw) {
      using (MemoryStream ms = new MemoryStream()) {
        // The GZip stream is disposed before ToArray so its trailer is in the buffer.
        using (GZipStream gz = new GZipStream(ms, CompressionLevel.Fastest)) gz.Write(raw, 0, raw.Length);
        return ms.ToArray();
      }
    }
    /// <summary>Inverse of <see cref="Pack"/> with the announced length, distrusting the stream
    /// entirely: a corrupt length never allocates a wild buffer, and exact length plus trailing
    /// data sealing prevent truncation on either side of the announced size.</summary>
    public static byte[] Unpack(byte[] packed, int announced) {
      // The length is checked against MaxRaw before any allocation.
      if (packed == null || announced < 0 || announced > MaxRaw) return null;
      byte[] raw = new byte[announced];
      int read = 0;
      try {
        using (GZipStream gz = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress)) {
          while (read < announced) {
            int n = gz.Read(raw, read, announced - read);
            // A read of zero means the stream ended early.
            if (n <= 0) break;
            read += n;
          }
          if (read != announced) return null;
          byte[] trailing = new byte[1];
          // Any byte beyond the announced length rejects the package.
          if (gz.Read(trailing, 0, 1) > 0) return null;
        }
      } catch (Exception ex) {
        // A corrupt stream throws from Read, which becomes null here.
        Diag.Quiet("NetSendRules:63", ex);
        return null;
      }
      return raw;
    }

    /// <summary>Redirects the single call of <paramref name="invoke"/> that has an
    /// Ldstr "ZDOData" within the ten instructions before it to the static
    /// <paramref name="mine"/>. Returns 1 = rewritten, 0 = pattern absent,
    /// negative = ambiguous (count sign-flipped). Pure: no game types.</summary>
    public static int RewriteZdoSend(List<CodeInstruction> list, MethodInfo invoke, MethodInfo mine) {
      if (invoke == null || mine == null) return 0;
      var hits = new List<int>();
      for (int i = 0; i < list.Count; i++) {
        if (list[i].opcode != OpCodes.Callvirt && list[i].opcode != OpCodes.Call) continue;
        // The target is matched by method identity, not by name.
        if (!(list[i].operand is MethodInfo target) || target != invoke) continue;
        bool zdoBody = false;
        for (int k = Math.Max(0, i - 10); k < i; k++)
          if (list[k].opcode == OpCodes.Ldstr && string.Equals(list[k].operand as string, "ZDOData", StringComparison.Ordinal))
            zdoBody = true;
        if (zdoBody) hits.Add(i);
      }
      // The rewrite happens only on a single match, so a changed body is never patched at a
      // guessed site.
      if (hits.Count != 1) return hits.Count == 0 ? 0 : -hits.Count; // 0 = pattern absent, <0 = ambiguous
      // The receiver pushed for the old call stays on the stack, so mine's first parameter takes
      // it.
      list[hits[0]].opcode = OpCodes.Call; // static helper: no `this` argument
      list[hits[0]].operand = mine;
      return 1;
    }
  }
}
