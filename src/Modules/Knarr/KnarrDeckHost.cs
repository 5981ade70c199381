using System.Collections.Generic;
using UnityEngine;

namespace Ixrilio.Modules.Knarr
{
    // The ship's side of the deck. It gives the ship a stable id that deck pieces bind to, and it records the
    // hold's bounds and the keep-out boxes around the stairs. When the ship goes, it releases the pieces
    // attached to it.
    public class KnarrDeckHost : MonoBehaviour
    {
        /// <summary>
        /// Empty until TryUid finds or assigns an id.
        /// </summary>
        internal string Uid = "";
        /// <summary>
        /// Once set this stays set, because DetachAll only ORs into it.
        /// </summary>
        internal bool Dying;
        internal readonly List<float[]> KeepOut = new List<float[]>();   // ship-local boxes around the stairs
        internal readonly HashSet<KnarrDeckPiece> Pieces = new HashSet<KnarrDeckPiece>();
        internal bool Live;              // has a network view with a ZDO
        internal float FloorTop = 0.2f;  // fallbacks for a prefab without the layout component
        internal float DeckUnder = 4.8f;
        internal float HalfX = 7f;
        internal float Z0 = -13f;
        internal float Z1 = 13f;

        private ZNetView nv;
        /// <summary>
        /// Shared by all ships. An entry is removed only by the instance it points to.
        /// </summary>
        internal static readonly Dictionary<string, KnarrDeckHost> ById = new Dictionary<string, KnarrDeckHost>();

        private void Awake()
        {
            nv = GetComponent<ZNetView>();
            // Without a ZDO, Live stays false and no id is registered, so FindBos never returns
            // this host.
            if (nv == null || nv.GetZDO() == null)
            {
                return;   // no network view or ZDO: not a live ship
            }
            Live = true;
            KnarrHoldInfo info = GetComponent<KnarrHoldInfo>();
            if (info != null)
            {
                FloorTop = info.FloorTop;
                DeckUnder = info.DeckUnder;
                HalfX = info.HalfX;
                Z0 = info.Z0;
                Z1 = info.Z1;
            }
            float deckTop = info != null ? info.DeckTop : 5.1f;
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
            {
                if (!c.name.StartsWith("collider_stair"))
                {
                    continue;
                }
                float[] b = LocalBounds(c);
                if (b != null)
                {
                    // Widened by StairMargin on x and z. In height it spans 0.2 below the floor to
                    // 2.5 above the deck top, whatever the stair's own height. With the fallbacks
                    // that is y 0 to 7.6.
                    KeepOut.Add(new float[]
                    {
                        b[0] - KnarrDeckRules.StairMargin, b[1] + KnarrDeckRules.StairMargin,
                        FloorTop - 0.2f, deckTop + 2.5f,
                        b[4] - KnarrDeckRules.StairMargin, b[5] + KnarrDeckRules.StairMargin,
                    });
                }
            }
            TryUid();
            if (Uid.Length == 0)
            {
                // Retried each second until the owner assigns an id or one replicates in.
                InvokeRepeating(nameof(TryUid), 1f, 1f);
            }
        }

        // The collider's box corners taken into the ship's local frame: min/max x, y, z.
        private float[] LocalBounds(Collider c)
        {
            Vector3 center, size;
            BoxCollider box;
            MeshCollider mesh;
            if ((box = c as BoxCollider) != null)
            {
                center = box.center;
                size = box.size;
            }
            else if ((mesh = c as MeshCollider) != null && mesh.sharedMesh != null)
            {
                center = mesh.sharedMesh.bounds.center;
                size = mesh.sharedMesh.bounds.size;
            }
            else
            {
                return null;
            }
            float[] r = new float[] { 1e9f, -1e9f, 1e9f, -1e9f, 1e9f, -1e9f };
            // Bits 4, 2 and 1 of n choose the x, y and z sign, giving all 8 corners. They pass
            // through world space into the ship's frame, so a rotated stair yields its box as seen
            // in the hull.
            for (int n = 0; n < 8; n++)
            {
                Vector3 local = center + Vector3.Scale(size * 0.5f,
                    new Vector3((n & 4) != 0 ? 1f : -1f, (n & 2) != 0 ? 1f : -1f, (n & 1) != 0 ? 1f : -1f));
                Vector3 s = transform.InverseTransformPoint(c.transform.TransformPoint(local));
                r[0] = Mathf.Min(r[0], s.x); r[1] = Mathf.Max(r[1], s.x);
                r[2] = Mathf.Min(r[2], s.y); r[3] = Mathf.Max(r[3], s.y);
                r[4] = Mathf.Min(r[4], s.z); r[5] = Mathf.Max(r[5], s.z);
            }
            return r;
        }

        private void TryUid()
        {
            if (nv == null || !nv.IsValid())
            {
                return;
            }
            ZDO z = nv.GetZDO();
            string u = z.GetString(KnarrDeckRules.HostKey, "");
            // Only the owner assigns, so two clients never mint different ids for one ship.
            if (u.Length == 0 && nv.IsOwner())
            {
                // Reuse the ship-building mod's ship id when it has one, else a new one.
                string principal = z.GetString(KnarrDeckRules.BosShip, "");
                u = principal.Length > 0 ? principal : System.Guid.NewGuid().ToString("N");
                z.Set(KnarrDeckRules.HostKey, u);
            }
            if (u.Length == 0)
            {
                return;   // not assigned yet; retried every second
            }
            Uid = u;
            // The latest registration for an id replaces any earlier one.
            ById[u] = this;
            CancelInvoke(nameof(TryUid));
        }

        // By our id, else by the ship-building mod's ship id.
        internal static KnarrDeckHost FindBos(string uid)
        {
            if (string.IsNullOrEmpty(uid))
            {
                return null;
            }
            KnarrDeckHost h;
            if (ById.TryGetValue(uid, out h) && h != null && h.Live)
            {
                return h;
            }
            // Linear fallback for ids that the ship-building mod stored.
            foreach (KnarrDeckHost x in ById.Values)
            {
                if (x != null && x.Live && x.nv != null && x.nv.IsValid()
                    && x.nv.GetZDO().GetString(KnarrDeckRules.BosShip, "") == uid)
                {
                    return x;
                }
            }
            return null;
        }

        internal bool InHold(Vector3 lp)
        {
            // Exclusive bounds. With the fallbacks: −0.3 < y < 4.75, |x| < 7 and −13 < z < 13.
            return lp.y < DeckUnder - 0.05f && lp.y > FloorTop - 0.5f
                && Mathf.Abs(lp.x) < HalfX && lp.z > Z0 && lp.z < Z1;
        }

        // Ship gone: release the attached pieces without destroying them.
        internal void DetachAll(bool dying)
        {
            Dying |= dying;
            // Iterates over a copy because Detach removes each piece from Pieces.
            foreach (KnarrDeckPiece p in new List<KnarrDeckPiece>(Pieces))
            {
                if (p != null)
                {
                    p.Detach(Dying);
                }
            }
            Pieces.Clear();
        }

        private void OnDestroy()
        {
            KnarrDeckHost h;
            if (Uid.Length > 0 && ById.TryGetValue(Uid, out h) && h == this)
            {
                ById.Remove(Uid);   // identity guard: never evict a newer instance
            }
            if (Pieces.Count > 0)
            {
                DetachAll(false);   // reparent off, never follow the doomed host
            }
        }
    }
}
