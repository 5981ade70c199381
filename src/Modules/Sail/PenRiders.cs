using System.Collections.Generic;
using System.Linq;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules.Sail;

// A tamed animal standing in the pen of a knarr rides along with the ship.
// Each client moves only the animals it owns. At most four ride at a time.
internal static class PenRiders
{
    /// <summary>
    /// The local offset taken at pickup is put back every tick, so the animal holds its spot on the
    /// deck.
    /// </summary>
    private static readonly Dictionary<Character, Vector3> riders = new();   // animal → pos in ship-local space
    private static readonly Dictionary<Character, SeaShip> ships = new();    // animal → ship that picked it up
    private static readonly List<Character> drop = new();

    internal static void Hold(SeaShip s)
    {
        if (!s.knarr || !SeafaringModule.Feature(SeafaringModule.LivestockPen) ||
            s.Z == null || !s.Z.GetBool(SeafaringModule.ZPen, false) || s.body == null)
        {
            Release(s);
            return;
        }
        // An anchored ship lets its animals go.
        if (s.Anchored) { Release(s); return; }

        // Only animals this client owns are picked up and moved.
        int cap = 4;
        // Riders whose owning ship is this one count toward the cap of four.
        int mine = riders.Keys.Count(c => c != null && Owner(c) == s);

        foreach (Character c in Character.GetAllCharacters())
        {
            if (mine >= cap) break;
            if (c == null || c.IsPlayer() || riders.ContainsKey(c) || !c.IsTamed()) continue;
            var z = c.GetComponent<ZNetView>();
            if (z == null || !z.IsValid() || !z.IsOwner()) continue;
            if (!SailRules.PenAnimal(Util.PrefabName(c.gameObject))) continue;
            var lp = s.transform.InverseTransformPoint(c.transform.position);
            if (!SailRules.InPen(lp.x, lp.y, lp.z)) continue;
            riders[c] = lp;
            ships[c] = s;
            mine++;
        }

        drop.Clear();
        foreach (var kv in riders)
        {
            Character c = kv.Key;
            if (c == null || c.IsDead() || Owner(c) == null) { drop.Add(c); continue; }
            // An animal's ship is the one that picked it up, so its offset is always read in that
            // ship's frame.
            if (Owner(c) != s) continue;                 // another ship's
            var z = c.GetComponent<ZNetView>();
            if (z == null || !z.IsValid() || !z.IsOwner()) { drop.Add(c); continue; }
            var rb = c.GetComponent<Rigidbody>();
            if (rb == null) continue;
            Vector3 want = s.transform.TransformPoint(kv.Value);
            // An animal more than 3 m (9 is 3 squared) from its spot is let go.
            if ((rb.position - want).sqrMagnitude > 9f) { drop.Add(c); continue; }
            // Matching the hull point's velocity keeps the animal moving with the ship between
            // physics steps.
            rb.position = want; rb.velocity = s.body.GetPointVelocity(want);
        }
        // Removal waits until here because the dictionary can't change during its enumeration.
        foreach (var c in drop) { riders.Remove(c); ships.Remove(c); }
    }

    private static SeaShip Owner(Character c) =>
        c != null && ships.TryGetValue(c, out var o) ? o : null;

    /// <summary>
    /// Frees only riders tied to this ship, plus destroyed ones. Riders on other ships stay.
    /// </summary>
    private static void Release(SeaShip s)
    {
        if (riders.Count == 0) return;
        drop.Clear();
        foreach (var c in riders.Keys)
            if (c == null || Owner(c) == s) drop.Add(c);
        foreach (var c in drop) { riders.Remove(c); ships.Remove(c); }
    }
}
