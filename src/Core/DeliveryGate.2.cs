using System;
using System.Collections.Generic;

namespace Ixrilio.Core;

/// <summary>
/// The single owner of "hand a shipment's goods to a player". Callers go through TryBegin and
/// finish with End.
///
/// A delivery is refused while the same shipment is already being delivered, or when crates from
/// it already exist in the world; otherwise the shipment is claimed in the ledger and marked as in
/// flight until End.
/// </summary>
public sealed class DeliveryGate
{
    private readonly HashSet<string> inFlight = new();

    public bool TryBegin(ShipmentLedger l, string id, string requester,
        Func<string, int> cratesInWorld, out ShipmentLedger.Shipment s, out string why)
    {
        s = null; why = null;
        if (l == null) { why = "ledger unavailable"; return false; }
        // An in-flight id is refused before the world or the ledger is consulted.
        if (inFlight.Contains(id)) { why = "it is already being delivered"; return false; }

        // A missing crate counter counts as zero crates.
        int existing = cratesInWorld != null ? cratesInWorld(id) : 0;
        if (existing > 0)
        {
            why = $"{existing} crate(s) from this shipment already exist in the world";
            return false;
        }
        // A failed claim leaves nothing marked in flight, so End is not needed.
        if (!l.TryClaim(id, requester, out s, out why)) return false;

        // The caller must call End, or this id stays blocked for the lifetime of the gate.
        inFlight.Add(id);
        return true;
    }

    /// <summary>
    /// Ending an id that is not in flight does nothing.
    /// </summary>
    public void End(string id) => inFlight.Remove(id);
}
