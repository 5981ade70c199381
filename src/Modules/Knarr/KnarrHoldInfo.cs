using UnityEngine;

namespace Ixrilio.Modules.Knarr;

/// <summary>The module's hold plan, recorded on the instance so the dry-hold volume and the
/// camera floor use the actual dimensions.</summary>
public class KnarrHoldInfo : MonoBehaviour
{
    public bool Planform;                        // tapered hull floor plan in force for this ship
    public bool CameraFloor;                     // hold is dry

    public float MaskTop  = 1.48f;               // mask ring height
    public float FloorTop = 0.2f;                // kept floor top
    /// <summary>
    /// The hold volume raises this to at least WindowHead for its top.
    /// </summary>
    public float DeckUnder = 4.8f;               // kept-deck underside
    public float Z0 = -13f, Z1 = 13f;            // hold z-span
    public float HalfX = 7f;                     // hold half-width
    /// <summary>
    /// This also widens the hold volume's cull radius, by DeckTop plus 1.
    /// </summary>
    public float DeckTop = 5.1f;                 // main deck top (camera clip cap)
    /// <summary>
    /// This is a ship-local rectangle; points above it count as open to the deck, not under it.
    /// </summary>
    public float HatchX0 = 2.2f, HatchX1 = 4.6f, HatchZ0 = -10.2f, HatchZ1 = -6f;  // hatch cut
    public int MaskQueue = -1;                   // shared masker render queue

    public float FxTop = 1.98f;                  // fill deck top
    public float DeckAft = -15f, DeckFore = 15f; // kept-deck z-span
}
