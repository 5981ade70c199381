/*
 * On a networked copy, sets the Rigidbody's mass, centre of mass and inertia once and turns
 * interpolation on only for the owner. Then runs a one-off ride check: from 20 to 50 seconds after
 * start it samples sea height over the hold floor, logs the result, and disables itself. Its
 * public fields must be set before Start runs.
 */
using System;
using UnityEngine;

namespace Ixrilio.Modules.Knarr
{
    /// <summary>
    /// Knarr rigidbody — on every copy. Sets mass, a centre of mass at the
    /// waterline and the inertia tensor, and logs a one-off ride check.
    /// </summary>
    public class KnarrRuntime : MonoBehaviour
    {
        public float waterlineLocal;
        public float holdFloorLocal;
        public float mass;
        public Vector3 inertia;

        float t0;
        bool logged;
        /// <summary>
        /// Running statistics of the ride check: minimum, maximum, sample count, sum of depths, and
        /// top speed.
        /// </summary>
        float rMin = float.MaxValue, rMax = float.MinValue; int rn; float rSum; float vMax;
        Rigidbody body;
        ZNetView nview;
        RigidbodyInterpolation origInterp;
        /// <summary>
        /// Records whether the interpolation in use differs from the prefab's setting.
        /// </summary>
        bool knarrSet;

        /// Only the owner interpolates; every other copy keeps the prefab's
        /// setting. Recomputed a couple of times a second.
        void UpdateInterp()
        {
            if (body == null) return;
            var want = (nview != null && nview.IsValid() && nview.IsOwner() && !body.isKinematic)
                ? RigidbodyInterpolation.Interpolate : origInterp;
            if (body.interpolation != want) body.interpolation = want;
            knarrSet = want != origInterp;
        }

        void Start()
        {
            var rb = GetComponent<Rigidbody>();
            if (rb == null) return;
            var nv = GetComponent<ZNetView>();
            // Without a valid ZNetView the component disables itself, so the body keeps its prefab
            // values and no ride check runs.
            if (nv == null || !nv.IsValid()) { enabled = false; return; }
            rb.mass = mass;
            var t = transform;
            // TransformPoint applies the scale but only the rotation is undone, so with scale 2
            // and waterlineLocal 1.2 the centre of mass is set 2.4 above the origin.
            var com = t.TransformPoint(new Vector3(0, waterlineLocal, 0));
            rb.centerOfMass = Quaternion.Inverse(t.rotation) * (com - t.position);
            rb.inertiaTensorRotation = Quaternion.identity; // major axes follow the hull
            rb.inertiaTensor = inertia;
            // origInterp is captured before the first UpdateInterp so the prefab setting stays the
            // fallback.
            body = rb; nview = nv; origInterp = rb.interpolation;
            UpdateInterp();
            InvokeRepeating(nameof(UpdateInterp), 0.5f, 0.5f);
            Builder.ApplySynced(gameObject);
            Invoke(nameof(PieceAudit), 5f); // log the structure once
            t0 = Time.time;
            K.Log.LogInfo($"[Knarr] runtime body: mass={rb.mass} com={rb.centerOfMass} worldCom-pos={rb.worldCenterOfMass - rb.position} inertia={rb.inertiaTensor}");
        }
        void PieceAudit()
        {
            try { KnarrPieceAudit.Instance(gameObject); }
            catch (Exception e) { K.Log.LogWarning("[Knarr] piece audit (live): " + e.Message); }
        }

        void FixedUpdate()
        {
            // Samples are taken only in the window from 20 to 50 seconds after Start.
            if (logged || Time.time - t0 < 20f) return;
            WaterVolume vol = null;
            var rb = GetComponent<Rigidbody>();
            var p = transform.TransformPoint(new Vector3(0, holdFloorLocal, 0));
            // depth is positive when the water surface is above the hold floor point.
            var depth = Floating.GetWaterLevel(p, ref vol) - p.y;
            rn++; rSum += depth; rMin = Mathf.Min(rMin, depth); rMax = Mathf.Max(rMax, depth);
            if (rb) vMax = Mathf.Max(vMax, rb.linearVelocity.magnitude);
            if (Time.time - t0 < 50f) return;
            logged = true;
            var h = GetComponent<KnarrHoldInfo>();
            // Without KnarrHoldInfo the mask is NaN, so the comparison below is false and the log
            // reports that the sea rose over the mask top.
            float mask = h ? h.MaskTop - holdFloorLocal : float.NaN;
            K.Log.LogInfo($"[Knarr] ride check (30 s, {rn} steps, top speed {vMax:F2} m/s): sea above the hold floor min {rMin:F2} / mean {rSum / Mathf.Max(1, rn):F2} / max {rMax:F2} m; hold water mask reaches {mask:F2} m above the floor -> " + (rMax < mask ? "sea stays under the mask" : "sea rose over the mask top"));
            enabled = false;
        }
    }
}
