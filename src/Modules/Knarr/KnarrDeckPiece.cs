using UnityEngine;

namespace Ixrilio.Modules.Knarr
{
    // A building piece that rides on a Knarr's deck. It binds to its ship's host by id and keeps its place
    // in the hull's frame. While this client owns it, it also writes its world position back to its ZDO.
    public class KnarrDeckPiece : MonoBehaviour
    {
        /// <summary>
        /// Empty means the piece belongs to no ship and Tick does nothing.
        /// </summary>
        internal string ShipUid = "";
        internal KnarrDeckHost Host;

        private ZNetView nv;
        private Quaternion lastRot = Quaternion.identity;
        private float lastWrite;
        private Vector3 lastPos;

        internal bool Bound { get { return Host != null; } }
        /// <summary>
        /// It has a ship id, but that host is not registered yet.
        /// </summary>
        internal bool Pending { get { return Host == null && ShipUid.Length > 0; } }

        private void Awake()
        {
            nv = GetComponent<ZNetView>();
        }

        private void Start()
        {
            // Ticks every 0.25 s; the WriteEvery gate in Tick caps the write checks at one per 2
            // s.
            InvokeRepeating(nameof(Tick), 0.05f, 0.25f);
        }

        private void Tick()
        {
            if (nv == null || !nv.IsValid() || ShipUid.Length == 0)
            {
                return;   // not replicated yet
            }
            if (Host == null)
            {
                KnarrDeckHost h;
                // A dying host is skipped, so pieces it is releasing don't reattach.
                if (KnarrDeckHost.ById.TryGetValue(ShipUid, out h) && h != null && !h.Dying)
                {
                    Attach(h);
                }
                return;
            }
            // Only the owner writes. lastWrite advances even when nothing moved, so the check runs
            // at most once per WriteEvery.
            if (!nv.IsOwner() || Time.time - lastWrite < KnarrDeckRules.WriteEvery)
            {
                return;
            }
            lastWrite = Time.time;
            Transform t = transform;
            if (!KnarrDeckRules.NeedsWrite(lastPos, lastRot, t.position, t.rotation))
            {
                return;
            }
            lastPos = t.position;
            lastRot = t.rotation;
            ZDO z = nv.GetZDO();
            z.SetPosition(lastPos);
            z.SetRotation(lastRot);
        }

        internal bool Attach(KnarrDeckHost h)
        {
            ZDO z = nv != null ? nv.GetZDO() : null;
            if (z == null)
            {
                return false;
            }
            Vector3 lp;
            // Without a stored local position the piece stays unattached, and Tick retries on its
            // next run.
            if (!z.GetVec3(KnarrDeckRules.LocalPosKey, out lp))
            {
                return false;
            }
            Quaternion lr = z.GetQuaternion(KnarrDeckRules.LocalRotKey, Quaternion.identity);
            Transform t = transform;
            // Parented without keeping the world pose; the stored local pose then places it in the
            // hull's frame.
            t.SetParent(h.transform, false);
            t.localPosition = lp;
            t.localRotation = KnarrDeckRules.Norm(lr);
            Host = h;
            h.Pieces.Add(this);
            // Baseline for NeedsWrite, so the first write waits for real movement.
            lastPos = t.position;
            lastRot = t.rotation;
            return true;
        }

        // Leave the ship without being destroyed with it. The piece stays where it is in the world, and if
        // this client owns it, that position is written to its ZDO.
        internal void Detach(bool dying)
        {
            if (Host != null)
            {
                Host.Pieces.Remove(this);
            }
            Host = null;
            // Unity's null test: the object may be destroyed while still being removed from the
            // host's set above.
            if (this == null)
            {
                return;   // children can already be destroyed when the root goes
            }
            // Keeps the world pose while leaving the hull.
            transform.SetParent(null, true);
            if (nv != null && nv.IsValid() && nv.IsOwner())
            {
                ZDO z = nv.GetZDO();
                z.SetPosition(transform.position);
                z.SetRotation(transform.rotation);
                if (dying)
                {
                    z.Set(KnarrDeckRules.PieceKey, "");   // no longer bound to any ship
                }
            }
            // A non-dying detach keeps ShipUid, so Tick reattaches once a host with that id
            // registers again. A dying one clears it and stops ticking for good.
            if (dying)
            {
                ShipUid = "";
                CancelInvoke();
            }
        }

        private void OnDestroy()
        {
            // Prevents the host's set from holding a destroyed piece.
            if (Host != null)
            {
                Host.Pieces.Remove(this);
            }
        }
    }
}
