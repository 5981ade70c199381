using System;

namespace Ixrilio.Modules.Knarr
{
    // Cold draft through the hold: air on the hold floor drifts toward the nearer of the hatch and the vent, rises through it and
    // leaves above the weather deck; close enough above a vent's bottom it reaches the flue.
    // Pure rules, no Unity; the caller owns the world scale.
    public static class HoldDraftRules
    {
        public const int Outside = 0;      // outside the hold, or outside every band
        public const int Drift = 1;        // in the hold: floor surface up to the hold's own deck underside
        public const int Rise = 2;         // under the hatch or a vent, carried up to the weather deck
        public const int Flue = 3;         // at or near the vent bottom
        public const int Exited = 4;       // out the weather deck (hatch or vent top), out of the hold band

        public const float Speed = 1.3f;   // drift speed, m/s
        public const float Lift = 0.35f;   // m/s upward while drifting, capped under the deck
        public const float FlueReach = 0.6f;   // how far below the vent bottom still counts as the flue
        public const float ExitedHeight = 3f;  // up to this many metres above the weather deck still counts as exited

        [Serializable]
        public struct Hold
        {
            public float HalfX;
            public float FloorTop;
            public float DeckUnder;     // underside of this hold's own deck
            public float DeckTop;       // top of this hold's own deck
            public float Z0, Z1, HX0, HX1, HZ0, HZ1;
            public bool Vent;
            public float VX0, VX1, VZ0, VZ1, VBottom;
            // Hull band edges along the keel: sample k sits at SZ0 + k * SStep. Starboard is +X, port is -X.
            public float[] Stb, Port;
            public float SZ0, SStep;
        }

        // Edges straight off the hull, moved by the inset on both sides; HalfX is capped at the widest band.
        public static void SetHull(ref Hold h, float[] stb, float[] port, float z0, float step, float inset)
        {
            // Rejects null, short or unequal arrays; `!(step > 0f)` also catches a NaN step. The
            // bands are then cleared, so InsideX tests HalfX alone.
            if (stb == null || port == null || stb.Length < 2 || port.Length != stb.Length || !(step > 0f))
            { h.Stb = h.Port = null; return; }
            h.Stb = new float[stb.Length]; h.Port = new float[port.Length];
            h.SZ0 = z0; h.SStep = step;
            float width = 0f;       // widest band
            for (int k = 0; k < stb.Length; k++)
            {
                h.Stb[k] = stb[k] + inset;
                h.Port[k] = port[k] - inset;
                // Width is the larger of the starboard edge and the negated port edge. Example:
                // Stb 2.0 and Port -1.8 with inset 0.1 give 2.1 and 1.9, so 2.1.
                width = Math.Max(width, Math.Max(h.Stb[k], -h.Port[k]));
            }
            // HalfX can only shrink here, so the caller must set it before calling; a HalfX of 0
            // stays 0.
            h.HalfX = Math.Min(h.HalfX, width);
        }

        // True when x is between the two bands at z (hull edges interpolated along the keel).
        public static bool InsideX(in Hold h, float x, float z)
        {
            // NaN must be caught here: Math.Abs(NaN) > HalfX is false, so a NaN would pass the
            // width test.
            if (float.IsNaN(x) || float.IsNaN(z)) return false;
            if (Math.Abs(x) > h.HalfX) return false;
            if (h.Stb == null) return true;
            float f = (z - h.SZ0) / h.SStep;
            int n = h.Stb.Length;
            // k is clamped to n-2 so k+1 stays in range. Example: SZ0 0, SStep 0.5, z 1.2 give f
            // 2.4, k 2, frac 0.4.
            int k = Math.Max(0, Math.Min(n - 2, (int)Math.Floor(f)));
            // Before the first or past the last sample, frac is clamped, so the end edge is held,
            // not extrapolated.
            float frac = Math.Max(0f, Math.Min(1f, f - k));
            float st = h.Stb[k] + (h.Stb[k + 1] - h.Stb[k]) * frac;
            float pt = h.Port[k] + (h.Port[k + 1] - h.Port[k]) * frac;
            return x <= st && x >= pt;
        }

        static bool In(float v, float a, float b) { return v >= a && v <= b; }

        public static int Classify(in Hold h, float x, float y, float z)
        {
            bool inWeather = In(x, h.HX0, h.HX1) && In(z, h.HZ0, h.HZ1);
            // The vent footprint is widened by 0.15 m on every side; the hatch footprint is not.
            bool inVent = h.Vent && In(x, h.VX0 - 0.15f, h.VX1 + 0.15f) && In(z, h.VZ0 - 0.15f, h.VZ1 + 0.15f);
            // Above the deck top (plus 0.1 m), only Exited or Outside can result. This is tested
            // before the hull bounds, so an exit is judged by the hatch or vent footprint alone.
            if (y > h.DeckTop + 0.1f)
            {
                if ((inWeather || inVent) && y < h.DeckTop + ExitedHeight) return Exited;   // out the weather deck
                return Outside;
            }
            // The floor has 0.2 m of tolerance below FloorTop.
            if (!InsideX(h, x, z) || y < h.FloorTop - 0.2f || z < h.Z0 || z > h.Z1) return Outside;
            // Flue is tested before Rise, so the vent column from VBottom - FlueReach upward is
            // Flue, not Rise.
            if (inVent && y >= h.VBottom - FlueReach) return Flue;
            if (inWeather || inVent) return Rise;
            return Drift;
        }

        // Along the floor toward the nearer of the hatch and vent centres, in a straight line.
        public static void DriftDir(in Hold h, float x, float z, out float dx, out float dz)
        {
            float hxMid = (h.HX0 + h.HX1) / 2f, hzMid = (h.HZ0 + h.HZ1) / 2f;
            float tx = hxMid, tz = hzMid;
            if (h.Vent)
            {
                float vxMid = (h.VX0 + h.VX1) / 2f, vzMid = (h.VZ0 + h.VZ1) / 2f;
                // Squared distances are compared; a tie goes to the hatch.
                if ((vxMid - x) * (vxMid - x) + (vzMid - z) * (vzMid - z) <
                    (hxMid - x) * (hxMid - x) + (hzMid - z) * (hzMid - z)) { tx = vxMid; tz = vzMid; }
            }
            dx = tx - x; dz = tz - z;
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            // At the target centre the direction is zero, so Simulate only lifts the package there
            // until ttl runs out.
            if (len < 0.0001f) { dx = dz = 0f; return; }
            dx /= len; dz /= len;
        }

        // Play the package out in steps of dt: the class it ends in (Flue, Exited or Outside; Drift when ttl runs out) and the time taken.
        public static int Simulate(in Hold h, float x, float y, float z, float ttl, float dt, out float t)
        {
            t = 0f;
            // dt must be positive, or t never reaches ttl. A ttl of 0 or less returns Drift with t
            // = 0.
            while (t < ttl)
            {
                // Each position is classified before it is moved, so the position after the last
                // step is never classified.
                int cls = Classify(h, x, y, z);
                if (cls == Flue || cls == Exited) return cls;
                if (cls == Outside) return Outside;
                // Rise climbs at 1 m/s, independent of Speed.
                if (cls == Rise) y += dt;
                else
                {
                    DriftDir(h, x, z, out float dx, out float dz);
                    x += dx * Speed * dt; z += dz * Speed * dt;
                    // The cap keeps drifting air 0.25 m under the deck; only a hatch or vent
                    // footprint (Rise) carries it higher.
                    y = Math.Min(y + Lift * dt, h.DeckUnder - 0.25f);
                }
                t += dt;
            }
            return Drift;
        }
    }
}
