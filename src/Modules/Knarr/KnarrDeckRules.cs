/*
 * Holds the ZDO keys and tunings that the deck host and pieces share, plus pure rules with no
 * object state. ToLocal and ToWorld move a pose between world space and a ship's frame, using Norm
 * and Conj. InKeepOut tests a ship-local point against the stair boxes that KnarrDeckHost builds.
 * NeedsWrite tells KnarrDeckPiece when its pose has changed enough to write to its ZDO.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Ixrilio.Modules.Knarr
{
    // Keys, tunings and pure rules for pieces carried on a Knarr's deck.
    public static class KnarrDeckRules
    {
        public const string HostKey = "hf_kdeck_uid";
        public const string PieceKey = "hf_kdeck_ship";
        public const string LocalPosKey = "hf_kdeck_lp";
        public const string LocalRotKey = "hf_kdeck_lr";
        public const string BosShip = "ShipBuild_ShipUUID";
        public const string BosParent = "ShipBuild_ParentUUID";
        public const string BosPos = "ShipBuild_LocalPos";
        public const string BosRot = "ShipBuild_LocalRot";
        public const string BosGuid = "com.example.shipbuildmod";
        /// <summary>
        /// KnarrDeckPiece checks for a write at most once per WriteEvery seconds, and only writes
        /// if the piece moved or turned past the two limits below.
        /// </summary>
        public const float WriteEvery = 2f;
        public const float WriteMove = 0.25f;
        public const float WriteTurnDeg = 2f;
        /// <summary>
        /// Added on both sides of each stair box in x and z by KnarrDeckHost.
        /// </summary>
        public const float StairMargin = 0.35f;

        /// <summary>
        /// This is the inverse only for a unit quaternion, which is why ToLocal normalises shipRot
        /// before calling it.
        /// </summary>
        public static Quaternion Conj(Quaternion q)
        {
            return new Quaternion(-q.x, -q.y, -q.z, q.w);
        }

        public static void ToLocal(Vector3 shipPos, Quaternion shipRot, Vector3 p, Quaternion r, out Vector3 lp, out Quaternion lr)
        {
            Quaternion inv = Conj(Norm(shipRot));
            // Rotating the world offset by the inverse ship rotation gives the local position.
            // ToWorld undoes this with shipPos + rot * lp.
            lp = inv * (p - shipPos);
            lr = Norm(inv * r);
        }

        public static void ToWorld(Vector3 shipPos, Quaternion shipRot, Vector3 lp, Quaternion lr, out Vector3 p, out Quaternion r)
        {
            Quaternion rot = Norm(shipRot);
            p = shipPos + rot * lp;
            r = Norm(rot * lr);
        }

        // Unit length, or identity for a degenerate quaternion.
        public static Quaternion Norm(Quaternion q)
        {
            float len = (float)System.Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            // A zero quaternion such as (0,0,0,0) has length 0, so it becomes identity instead of
            // being divided by zero.
            if (len < 1e-6f)
            {
                return new Quaternion(0f, 0f, 0f, 1f);
            }
            return new Quaternion(q.x / len, q.y / len, q.z / len, q.w / len);
        }

        // Ship colliders that deck pieces may overlap.
        public static bool PassThrough(string colliderName)
        {
            if (string.IsNullOrEmpty(colliderName))
            {
                return false;
            }
            string n = colliderName.ToLowerInvariant();
            return n == "hf_mast_collider" || n.Contains("beam")
                || n.StartsWith("collider_float_box") || n.StartsWith("collider_onboard_trigger");
        }

        public static bool InKeepOut(Vector3 lp, IList<float[]> boxes)
        {
            if (boxes == null)
            {
                return false;
            }
            foreach (float[] b in boxes)
            {
                // The bounds are strict, so a point lying exactly on a face counts as outside.
                // Each box is ordered {minX, maxX, minY, maxY, minZ, maxZ}.
                if (lp.x > b[0] && lp.x < b[1] && lp.y > b[2] && lp.y < b[3] && lp.z > b[4] && lp.z < b[5])
                {
                    return true;
                }
            }
            return false;
        }

        // What may not ride on the deck, or null.
        public static string Refuse(bool hasRigidbody, bool isShip, bool isCart)
        {
            // The order of the checks sets the reason: a ship that also has a rigidbody is refused
            // as "a ship".
            if (isShip)
            {
                return "a ship";
            }
            if (isCart)
            {
                return "a cart";
            }
            if (hasRigidbody)
            {
                return "a moving object";
            }
            return null;
        }

        public static bool StoneLike(WearNTear.MaterialType m)
        {
            return m == WearNTear.MaterialType.Stone || m == WearNTear.MaterialType.Marble
                || m == WearNTear.MaterialType.Ashstone;
        }

        public static bool LiftNotOnWood(bool notOnWood, WearNTear.MaterialType m, bool aimsAtKnarr)
        {
            return notOnWood && aimsAtKnarr && StoneLike(m);
        }

        // Moved more than WriteMove or turned more than WriteTurnDeg since the last write.
        public static bool NeedsWrite(Vector3 last, Quaternion lastRot, Vector3 now, Quaternion nowRot)
        {
            // Comparing squared lengths avoids a square root. A move of 0.3 gives 0.09, which is
            // more than 0.0625, so it writes.
            if ((now - last).sqrMagnitude > WriteMove * WriteMove)
            {
                return true;
            }
            // For unit quaternions, the absolute dot product is the cosine of half the turn angle,
            // and q and -q are the same rotation. A 3° turn gives cos 1.5° ≈ 0.99966, which is
            // below cos 1° ≈ 0.99985, so it writes.
            float dot = lastRot.x * nowRot.x + lastRot.y * nowRot.y + lastRot.z * nowRot.z + lastRot.w * nowRot.w;
            return System.Math.Abs(dot) < System.Math.Cos(WriteTurnDeg * 0.5 * System.Math.PI / 180.0);
        }
    }
}
