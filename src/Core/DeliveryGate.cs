namespace Ixrilio.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// Guards a crate delivery: refuses when the ledger is missing, when the shipment is
/// already in flight on this peer, or when crates from it already exist in the world,
/// and only then claims it in the ledger.
/// </summary>
public sealed class DeliveryGate
{
    private readonly HashSet<string> inFlight = new();

    public bool TryBegin(ShipmentLedger l, string id, string requester,
        Func<string, int> cratesInWorld, out ShipmentLedger.Shipment s, out string why)
    {
        s = null;
        why = null;
        if (l == null)
        {
            why = "ledger unavailable";
            return false;
        }
        // A shipment in flight on this peer is refused before any world count or ledger claim.
        if (inFlight.Contains(id))
        {
            why = "it is already being delivered";
            return false;
        }
        // A null counter counts as zero crates in the world.
        int crates = cratesInWorld != null ? cratesInWorld(id) : 0;
        if (crates > 0)
        {
            why = $"{crates} crate(s) from this shipment already exist in the world";
            return false;
        }
        if (!l.TryClaim(id, requester, out s, out why))
        {
            return false;
        }
        // The guard is runtime state only, kept in memory on this peer.
        inFlight.Add(id);
        return true;
    }

    public void End(string id) => inFlight.Remove(id);
}
