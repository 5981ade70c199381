using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ixrilio.Core
{
    /// <summary>
    /// Longship rules: sail trim, rowing crew, deck upgrades, the stern name board,
    /// sea threats and the deck's fitted geometry. No Valheim APIs, so it's testable from C#.
    /// </summary>
    public static class SailRules
    {
        public const float SweetFrac = 0.985f;
        public const float UseRange = 3.5f;
        public const int SeatsPerSide = 3;
        /// <summary>
        /// Seats must equal 2 * SeatsPerSide and the lengths of SeatPos, SeatNode and OarNode;
        /// indices 0-2 are port, 3-5 starboard.
        /// </summary>
        public const int Seats = 6;
        public const float ShieldDia = 1.2f, RowHardCap = 1.5f;
        public const float ShieldHpMult = 1.15f, ShieldSailMult = 0.97f, AwningSailMult = 0.98f;

        /// <summary>
        /// Five flag bits, 1 to 16; CleanMask keeps exactly these with 31, so a new flag also needs
        /// that mask widened.
        /// </summary>
        [Flags] public enum Upg { None = 0, Shields = 1 << 0, Awning = 1 << 1, Lanterns = 1 << 2, Figurehead = 1 << 3, Benches = 1 << 4 }

        public enum Trim { Furled, Fair, Sweet, NoGo }

        public enum Threat { None, Kraken, DraugrShip }

        /// <summary>
        /// Listed in this order, not bit order.
        /// </summary>
        public static readonly Upg[] AllUpg = { Upg.Benches, Upg.Shields, Upg.Awning, Upg.Lanterns, Upg.Figurehead };

        /// <summary>Sail force for the wind's angle in degrees, folded to 0-180.</summary>
        public static float Thrust(float thetaDeg)
        {
            // NaN gives no thrust; negative angles fold by sign, and anything past 180 is held at
            // 180 rather than wrapped.
            if (float.IsNaN(thetaDeg)) return 0f;
            double t = Math.Min(180d, Math.Abs((double)thetaDeg)) * Math.PI / 180d;
            // The wind term uses d = -cos(theta). Worked: 0 degrees gives d = -1, thrust 0.7 * 1 =
            // 0.7; 90 gives d = 0, thrust 1 * cos 45 = 0.707; 180 gives d = 1 and no thrust.
            return WindFactor((float)-Math.Cos(t)) * (float)Math.Cos(t / 2d);
        }

        public static float WindFactor(float d)
        {
            // The first factor runs from 0.7 at |d| = 1 to 1 at d = 0; the second drops from 1 to
            // 0 as d goes from 0.75 to 0.8.
            return Lerp(0.7f, 1f, 1f - Math.Abs(d)) * (1f - LerpStep(0.75f, 0.8f, d));
        }

        private static float Clamp01(float v) { return v < 0f ? 0f : v > 1f ? 1f : v; }
        private static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        /// <summary>
        /// a and b must differ, or this divides by zero.
        /// </summary>
        private static float LerpStep(float a, float b, float t) { return Clamp01((t - a) / (b - a)); }

        public static float BestTheta()
        {
            Scan();
            return s_best;
        }

        public static float BestThrust()
        {
            Scan();
            return s_bestThrust;
        }

        /// <summary>
        /// s_best below zero marks the scan as not yet run; after the first scan both values stay
        /// cached.
        /// </summary>
        private static float s_best = -1f, s_bestThrust;

        private static void Scan()
        {
            if (s_best >= 0f) return;
            float bestT = 0f, best = -1f;
            // Tenth-degree steps over 0..180; the first maximum wins a tie.
            for (int t = 0; t <= 1800; t++)
            {
                // 1801 samples from 0 to 180 in 0.1 steps.
                float th = t * 0.1f, f = Thrust(th);
                if (f > best) { best = f; bestT = th; }
            }
            s_best = bestT;
            s_bestThrust = best;
        }

        /// <summary>The angles around the best one whose thrust stays at or above frac of the peak, to a tenth of a degree.</summary>
        public static void SweetBand(float frac, out float lo, out float hi)
        {
            // The band grows outward from the peak one tenth at a time and stops at the first step
            // below min, so it is one unbroken range around the best angle.
            Scan();
            lo = s_best;
            hi = s_best;
            // frac is held to 0-1; at 0 every thrust qualifies and the band spreads over 0-180.
            float min = s_bestThrust * Clamp01(frac);
            while (lo > 0f && Thrust(lo - 0.1f) >= min) lo -= 0.1f;
            while (hi < 180f && Thrust(hi + 0.1f) >= min) hi += 0.1f;
            // Rounding strips the drift left by repeated 0.1f steps.
            lo = (float)Math.Round((double)lo, 1);
            hi = (float)Math.Round((double)hi, 1);
        }

        /// <summary>Angle where the no-go zone starts to cut thrust.</summary>
        public static float NoGoEdgeTheta
        {
            // d reaches 0.75 where cos(theta) = -0.75: 180 - 41.41 = about 138.59 degrees.
            get { return 180f - (float)(Math.Acos(0.75) * 180d / Math.PI); }
        }

        /// <summary>Angle past which the sail gives no thrust.</summary>
        public static float NoGoFullTheta
        {
            // d reaches 0.8 at 180 - 36.87 = about 143.13 degrees.
            get { return 180f - (float)(Math.Acos(0.8) * 180d / Math.PI); }
        }

        /// <summary>
        /// Trim for the window's readout: furled when the sail is down, no-go past the
        /// no-go edge, sweet inside the band at SweetFrac of the peak, else fair.
        /// </summary>
        public static Trim Classify(float thetaDeg, bool sailUp)
        {
            // NaN reads as furled, the same as a lowered sail.
            if (!sailUp || float.IsNaN(thetaDeg)) return Trim.Furled;
            // Angles past 180 read from the other side: 200 becomes 160.
            float a = Math.Abs(thetaDeg); if (a > 180f) a = 360f - (a % 360f);
            // No-go is tested first, so it wins wherever it overlaps the sweet band.
            if (a >= SailRules.NoGoEdgeTheta) return Trim.NoGo;
            float lo, hi;
            SailRules.SweetBand(SweetFrac, out lo, out hi);
            return a >= lo && a <= hi ? Trim.Sweet : Trim.Fair;
        }

        /// <summary>A dial wedge between two angles: its fill as a share of the circle and its rotation, folded to (-180, 180].</summary>
        public static void Wedge(float aDeg, float bDeg, out float rotZ, out float fill)
        {
            // Arguments may come in either order; the swap keeps the fill from going negative.
            if (bDeg < aDeg) { float t = aDeg; aDeg = bDeg; bDeg = t; }
            // Fill is the share of a full turn: a 90 degree wedge gives 0.25.
            fill = Clamp01((bDeg - aDeg) / 360f);
            // Rotation follows the larger angle, folded so 270 reads as -90.
            rotZ = bDeg;
            while (rotZ > 180f) rotZ -= 360f;
            while (rotZ <= -180f) rotZ += 360f;
        }

        // The two stern boards, ship-local (x, y, z).
        public static readonly float[][] BoardPos = { new[] { -3.131f, 5.95f, -13.4f }, new[] { 3.13f, 5.95f, -13.401f } };

        public static bool NearBoard(float lx, float ly, float lz, float range)
        {
            return Near(BoardPos[0], lx, ly, lz, range) || Near(BoardPos[1], lx, ly, lz, range);
        }

        public static bool Near(float[] at, float lx, float ly, float lz, float range)
        {
            float dx = lx - at[0], dy = ly - at[1], dz = lz - at[2];
            // Squared distances are compared, so no square root is taken.
            return dx * dx + dy * dy + dz * dz <= range * range;
        }

        // Deck footprints as { x0, x1, z0, z1 }.
        public static readonly float[] StandFoot = { -0.61f, 0.61f, 9.59f, 10.81f };
        public static readonly float[] StileFoot = { 3.2f, 6.45f, -2.65f, -1.55f };
        public static readonly float[] CrutchFootA = { -0.48f, 0.48f, 2.72f, 3.68f };
        public static readonly float[] CrutchFootB = { -0.48f, 0.48f, 7.82f, 8.78f };
        public static readonly float[] FishFoot = { -1.42f, 1.42f, -1.15f, 3.15f };

        /// <summary>
        /// Footprints are { x0, x1, z0, z1 } with x0 &lt;= x1 and z0 &lt;= z1; edges count as
        /// inside, and grow widens every side by the same amount.
        /// </summary>
        public static bool InFoot(float[] f, float x, float z, float grow = 0f)
        {
            return x >= f[0] - grow && x <= f[1] + grow && z >= f[2] - grow && z <= f[3] + grow;
        }

        public static bool SnapFree(float x, float z, bool stand, bool pen)
        {
            // This overload treats the crutches and fish as absent.
            return SnapFree(x, z, stand, pen, false, false);
        }

        /// <summary>True when a build snap point is clear of every fitted piece that is present.</summary>
        public static bool SnapFree(float x, float z, bool stand, bool pen, bool crutches, bool fish)
        {
            // A piece blocks a point only when its flag says it is fitted.
            return !(stand && InFoot(StandFoot, x, z))
                && !(pen && InFoot(StileFoot, x, z))
                && !(crutches && (InFoot(CrutchFootA, x, z) || InFoot(CrutchFootB, x, z)))
                && !(fish && InFoot(FishFoot, x, z));
        }

        public static readonly float[] StandPos = { 0f, 3.8f, 10.2f };
        public static readonly float[] TrophyAt = { 0f, 5.35f, 10.2f };

        // The rowing seats, port then starboard, ship-local (x, y, z).
        public static readonly float[][] SeatPos = {
            new[] { -4.886f, 3.8f, 4.1f }, new[] { -4.683f, 3.8f, 5.6f }, new[] { -4.377f, 3.8f, 7.1f },
            new[] { 4.886f, 3.8f, 4.1f }, new[] { 4.682f, 3.8f, 5.6f }, new[] { 4.377f, 3.8f, 7.1f } };
        /// <summary>
        /// SeatNode and OarNode share SeatPos's index order.
        /// </summary>
        public static readonly string[] SeatNode = { "sea_seat_p0", "sea_seat_p1", "sea_seat_p2", "sea_seat_s0", "sea_seat_s1", "sea_seat_s2" };
        public static readonly string[] OarNode = { "sea_oar_p0", "sea_oar_p1", "sea_oar_p2", "sea_oar_s0", "sea_oar_s1", "sea_oar_s2" };

        // Shield rack runs along the rails as { side, z0, z1, count }.
        public static readonly float[][] RackRuns = {
            new[] { -1f, -9.97f, -5.45f, 6f }, new[] { -1f, -1.58f, -0.67f, 2f }, new[] { -1f, 1.95f, 2.86f, 2f }, new[] { -1f, 8.16f, 9.97f, 3f },
            new[] { 1f, -9.97f, -5.45f, 6f }, new[] { 1f, 1.95f, 2.86f, 2f }, new[] { 1f, 8.16f, 9.97f, 3f } };

        /// <summary>True when every rack run on a side keeps the given clearance from that side's oars.</summary>
        public static bool RackClearOfOars(float clear)
        {
            foreach (float[] run in RackRuns)
                for (int s = 0; s < Seats; s++)
                {
                    // Only seats on the run's side count; the sign of a seat's x must match the
                    // run's side value.
                    if (Math.Sign(SeatPos[s][0]) != Math.Sign(run[0])) continue;
                    float z = SeatPos[s][2];
                    // Gap is the z distance from the seat to the nearest end of the run, 0 when
                    // the seat lies inside it.
                    float gap = z < run[1] ? run[1] - z : z > run[2] ? z - run[2] : 0f;
                    // 0.6 is half of ShieldDia. Worked: the seat at z 4.1 against the run ending
                    // at 2.86 leaves 1.24 - 0.6 = 0.64.
                    if (gap - 0.6f < clear) return false;
                }
            return true;
        }

        /// <summary>True when the shields of every run of two or more sit between 0.6 and about one shield apart.</summary>
        public static bool RackEven()
        {
            foreach (float[] run in RackRuns)
            {
                // A single shield has no spacing to check.
                if (run[3] < 2f) continue;
                // Centre-to-centre step: the run from -9.97 to -5.45 with 6 shields gives 4.52 / 5
                // = 0.904.
                float step = (run[2] - run[1]) / (run[3] - 1f);
                // The upper bound is ShieldDia with a hair of slack.
                if (step > 1.2010001f || step < 0.6f) return false;
            }
            return true;
        }

        /// <summary>Crew bonus with diminishing returns: a geometric sum of n rowers, first a, ratio r, capped.</summary>
        public static float CrewBonus(int n, float a, float r, float cap)
        {
            // No rowers, a NaN input, or a zero or negative first term gives no bonus.
            if (n <= 0 || float.IsNaN(a) || float.IsNaN(r) || a <= 0f) return 0f;
            // r is held to 0-0.99 so 1 - r never reaches zero.
            r = Math.Max(0f, Math.Min(0.99f, r));
            // Worked: n = 3, a = 0.1, r = 0.5 gives 0.1 * (1 - 0.125) / 0.5 = 0.175.
            float sum = a * (1f - (float)Math.Pow(r, n)) / (1f - r);
            return Math.Max(0f, Math.Min(cap, sum));
        }

        /// <summary>Row speed multiplier: the better of the Seafarer and crew multipliers, never under 1, capped at RowHardCap.</summary>
        public static float RowMult(float seafarer, float crew)
        {
            // NaN and values below 1 read as no boost.
            if (float.IsNaN(seafarer) || seafarer < 1f) seafarer = 1f;
            if (float.IsNaN(crew) || crew < 1f) crew = 1f;
            // The two boosts don't stack; only the larger one counts.
            return Math.Min(RowHardCap, Math.Max(seafarer, crew));
        }

        public static bool AtSeat(int seat, float lx, float ly, float lz, float tol)
        {
            // An out-of-range seat gives false instead of an index error.
            if (seat < 0 || seat >= Seats || float.IsNaN(lx) || float.IsNaN(ly) || float.IsNaN(lz)) return false;
            float[] p = SeatPos[seat];
            // The check point sits 0.5 above the seat; horizontal distance must be within tol and
            // height within 1.5.
            float dx = lx - p[0], dy = ly - (p[1] + 0.5f), dz = lz - p[2];
            return dx * dx + dz * dz <= tol * tol && Math.Abs(dy) <= 1.5f;
        }

        /// <summary>True while stamina lasts; once spent, only after it has refilled to the resume fraction.</summary>
        public static bool CanRow(float stamina, float max, bool spent, float resume)
        {
            if (max <= 0f || float.IsNaN(stamina)) return false;
            // A rower who isn't spent keeps going only while more than 0.5 stamina remains.
            if (!spent) return stamina > 0.5f;
            // Once spent, rowing resumes only at the resume share: 0.3 of 100 max needs 30.
            return stamina >= max * resume;
        }

        public static bool Has(int mask, Upg u) { return (mask & (int)u) != 0; }
        public static int With(int mask, Upg u) { return mask | (int)u; }
        public static int CleanMask(int mask) { return mask & 31; }

        public static string UpgName(Upg u)
        {
            switch (u)
            {
                case Upg.Benches: return "Oar benches";
                case Upg.Figurehead: return "Trophy stand";
                case Upg.Lanterns: return "Rail lanterns";
                case Upg.Awning: return "Deck awning";
                case Upg.Shields: return "Rail shields";
            }
            // Unknown values and combined flags give "?".
            return "?";
        }

        public static float SailMult(int mask)
        {
            // Both fitted: 0.97 * 0.98 = 0.9506 of sail force.
            return (Has(mask, Upg.Shields) ? ShieldSailMult : 1f) * (Has(mask, Upg.Awning) ? AwningSailMult : 1f);
        }

        // Trophy on the stand -> the forsaken power it grants.
        public static readonly Dictionary<string, string> TrophyPower = new Dictionary<string, string>
        {
            { "TrophyEikthyr", "GP_Eikthyr" },
            { "TrophyTheElder", "GP_TheElder" },
            { "TrophyBonemass", "GP_Bonemass" },
            { "TrophyGoblinKing", "GP_Yagluth" },
            { "TrophySeekerQueen", "GP_Queen" },
            { "TrophyFader", "GP_Fader" },
        };

        public static bool PowerReady(double now, double last, double cooldown)
        {
            if (double.IsNaN(now) || double.IsNaN(last)) return false;
            // A last time of zero or less means the power was never used.
            if (last <= 0d) return true;
            // A last time more than 5 s ahead of now blocks use.
            if (last > now + 5d) return false;
            return now - last >= cooldown;
        }

        public static double PowerLeft(double now, double last, double cooldown)
        {
            // Never negative; a never-used power has nothing left.
            return last <= 0d ? 0d : Math.Max(0d, cooldown - (now - last));
        }

        /// <summary>Anchored, or after a channel of the given length, within ten seconds of its end.</summary>
        public static bool PowerAllowed(bool anchored, double channelStart, double now, double channel)
        {
            if (anchored) return true;
            // NaN is caught after the <= 0 test, since a comparison with NaN is false.
            if (channelStart <= 0d || double.IsNaN(channelStart) || now < channelStart) return false;
            double held = now - channelStart;
            // A 5 s channel allows use from 5 to 15 s after its start.
            return held >= channel && held <= channel + 10d;
        }

        public const int NameMax = 24;                // characters
        public const float NameBandM = 1.65f;         // the stern board's useful width
        public const float NameEmMinM = 0.13f;
        public const float NameEmMaxM = 0.3f;
        /// <summary>
        /// 1.65 / 0.13 = 12.6923...
        /// </summary>
        public const float NameEmMax = 12.692308f;    // NameBandM / NameEmMinM

        /// <summary>Cleans a chosen ship name: letters, digits, runes, single spaces and ' - . only,
        /// at most NameMax characters, narrow enough for the stern board.</summary>
        public static bool CleanName(string raw, out string clean, out string why)
        {
            // On failure clean stays "", never null.
            clean = ""; why = null;
            if (raw == null) { why = "no name given"; return false; }
            var sb = new System.Text.StringBuilder();
            bool lastSpace = false;
            foreach (char ch in raw.Trim())
            {
                // Whitespace runs collapse to one space and leading ones are dropped; the Trim
                // below removes a trailing one.
                if (char.IsWhiteSpace(ch)) { if (!lastSpace && sb.Length > 0) { sb.Append(' '); lastSpace = true; } continue; }
                lastSpace = false;
                bool ext = ch >= '\u16A0' && ch <= '\u16FF'; // Runic
                // Letters and digits use char classes, so non-Latin scripts pass as well.
                if (!(char.IsLetterOrDigit(ch) || ext) && ch != '\'' && ch != '-' && ch != '.') { why = $"'{ch}' isn't allowed (letters, digits, space, ' - . only)"; return false; }
                if (char.IsSurrogate(ch)) { why = "that character isn't allowed"; return false; }
                sb.Append(ch);
            }
            string s = sb.ToString().Trim();
            if (s.Length == 0) { why = "the name is empty"; return false; }
            // Length counts UTF-16 units.
            if (s.Length > NameMax) { why = $"names are at most {NameMax} characters"; return false; }
            // Width is checked too: 24 capital Ms come to 22.8 em, far past the limit.
            if (!NameFits(s)) { why = "that name is too wide for the stern board: try a shorter one or narrower letters"; return false; }
            // Offensive-term screen on the letter skeleton, with 0 read as o.
            string skel = new string(s.ToLowerInvariant().Replace('0', 'o').Where(char.IsLetter).ToArray());
            // Any listed term anywhere in the skeleton refuses the name, even across spaces or
            // punctuation.
            foreach (string b in s_banned) if (skel.Contains(b)) { why = "please choose another name"; return false; }
            clean = s;
            return true;
        }

        /// <summary>
        /// Terms are lower-case, to match the lowered skeleton.
        /// </summary>
        private static readonly string[] s_banned = {
            "fuck","shit","cunt","nigg","fag","rape","nazi","hitler","whore","slut",
            "kike","retard","bitch","dick","cock","pussy" };

        // True when the name fits the stern board at the smallest glyph height.
        public static bool NameFits(string s)
        {
            return NameEm(s) <= 12.692409f; // NameEmMax with a hair of rounding slack
        }

        /// <summary>Em width of a name from a rough advance-width table.</summary>
        public static float NameEm(string s)
        {
            float em = 0f;
            // Null measures as empty, 0 em.
            s = s ?? "";
            foreach (char c in s)
            {
                if (c >= '\u16A0' && c <= '\u16FF') em += 0.6f;
                else if ("iIl.' j:,!|".IndexOf(c) >= 0) em += 0.3f;
                else if ("frt".IndexOf(c) >= 0)     em += 0.4f;
                else if ("MWmwÆæŒœ".IndexOf(c) >= 0)  em += 0.95f;
                else if (char.IsUpper(c))           em += 0.7f;
                else                                em += 0.55f;
            }
            return em;
        }

        /// <summary>World-metre glyph height that fits the name's full width inside
        /// NameBandM, held between NameEmMinM and NameEmMaxM. An empty name gets NameEmMaxM.</summary>
        public static float NameEmM(string s)
        {
            float em = NameEm(s);
            // Height is 1.65 / em, held to 0.13-0.3: 5.5 em gives 0.3 and 10 em gives 0.165.
            return em > 0f ? Math.Max(NameEmMinM, Math.Min(NameEmMaxM, NameBandM / em)) : NameEmMaxM;
        }

        /// <summary>A renamer must be the ship's creator, compared by player id.</summary>
        public static bool MayRename(long creator, long sender)
        {
            // Id 0 never matches, even when both sides are 0.
            return creator != 0L && sender != 0L && creator == sender;
        }

        /// <summary>
        /// CrateW * CrateH must equal CrateSlots.
        /// </summary>
        public const int CrateW = 6, CrateH = 4, CrateSlots = 24;

        /// <summary>How many crates a stack list fills at the given slots per crate.</summary>
        public static int Crates(int stacks, int slots = CrateSlots)
        {
            // Ceiling division: 25 stacks at 24 per crate fill 2 crates.
            return stacks <= 0 || slots <= 0 ? 0 : (stacks + slots - 1) / slots;
        }

        public static bool MayOpen(double now, double sealUntil, long player, IEnumerable<long> crew)
        {
            // Opens when never sealed, once the seal has run out, or for a crew member; player id
            // 0 never counts as crew.
            return sealUntil <= 0 || now >= sealUntil || (player != 0 && crew != null && crew.Contains(player));
        }

        /// <summary>Crew list as a comma-separated string, capped at eight and deduped, in the invariant culture.</summary>
        public static string CrewCsv(IEnumerable<long> ids)
        {
            // Zeros are dropped and duplicates removed before taking eight, in first-seen order.
            return string.Join(",", ids.Where(i => i != 0).Distinct().Take(8)
                                   .Select(i => i.ToString(CultureInfo.InvariantCulture)));
        }

        public static List<long> ParseCrew(string csv)
        {
            var ids = new List<long>();
            if (string.IsNullOrEmpty(csv)) return ids;
            // Bad, zero and duplicate entries are skipped and at most eight kept, matching what
            // CrewCsv writes.
            foreach (string part in csv.Split(','))
                if (long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) && v != 0 && ids.Count < 8 && !ids.Contains(v)) ids.Add(v);
            return ids;
        }

        // Longship uprightness: the ship's up-vector's world Y, 1 at level.
        public const float CapsizeUpY = 0.3f;
        public const int HeaveMaxHelpers = 4;
        public const float HeaveRatio = 0.7f;
        public const float HeaveRange = 14f;
        public const float PatchFracDefault = 0.05f;    // of max HP

        public static bool Capsized(float upY)
        {
            // NaN never counts as capsized; 0.3 is a tilt of about 72.5 degrees.
            return !float.IsNaN(upY) && upY < CapsizeUpY;
        }

        /// <summary>
        /// One heave step: the progress gained by dt seconds with the given helpers.
        /// Each helper adds 0.7 of the previous one, capped at four, against a solo time.
        /// With no helpers progress decays.
        /// </summary>
        public static float HeaveStep(float progress, int helpers, float dt, float soloSeconds, float decay)
        {
            // NaN progress starts over from 0.
            if (float.IsNaN(progress)) progress = 0f;
            if (dt <= 0f || float.IsNaN(dt)) return Clamp01(progress);
            // dt is capped at 2 s so one long frame can't jump progress.
            dt = Math.Min(dt, 2f);
            if (helpers <= 0) return Clamp01(progress - decay * dt);
            int n = Math.Min(HeaveMaxHelpers, helpers);
            float rate = 0f, w = 1f;
            // Rate by helper count: 1, 1.7, 2.19, 2.533; more than four add nothing.
            for (int k = 0; k < n; k++) { rate += w; w *= HeaveRatio; }
            // Solo times under 1 s count as 1. Worked: one helper and a 20 s solo time gain 0.05
            // per second.
            return Clamp01(progress + rate * dt / Math.Max(1f, soloSeconds));
        }

        /// <summary>Hull points one patch restores: frac of max, never past full.</summary>
        public static float PatchHp(float hp, float max, float frac)
        {
            // Worked: max 1000, frac 0.05 gives 50; at hp 980 only 20. A hull over max gets 0.
            return float.IsNaN(hp) || max <= 0f ? 0f : Math.Max(0f, Math.Min(max - hp, max * frac));
        }

        public static bool MayPatch(bool anchored, bool aboard, float hp, float max, double now, double last, double cooldown, out string why)
        {
            // Checks run in order, so the first failing one gives the reason.
            if (!aboard) why = "you must be aboard";
            else if (!anchored) why = "drop the anchor first";
            else if (hp >= max - 0.5f) why = "the hull is sound";
            else if (last > 0d && (last > now + 5d || now - last < cooldown))
                why = $"the last patch is still setting ({Math.Ceiling(Math.Min(cooldown, cooldown - (now - last)))} s)";
            else why = null;
            return why == null;
        }

        public const int PenCapacity = 4;
        public const float PenX0 = 2.6f, PenX1 = 6.08f, PenZ0 = -1.45f, PenZ1 = 2.9f, PenY0 = 3.3f, PenY1 = 6.2f, PenRampZ = -2.1f;
        public static readonly string[] PenAnimals = { "Boar", "Wolf", "Lox", "Hen", "Chicken", "Asksvin" };

        public static bool InPen(float lx, float ly, float lz)
        {
            return lx >= PenX0 && lx <= PenX1 && lz >= PenZ0 && lz <= PenZ1 && ly >= PenY0 && ly <= PenY1;
        }

        public static bool MayFold(bool anchored, float speed)
        {
            return anchored && !float.IsNaN(speed) && speed < 0.6f;
        }

        /// <summary>
        /// Exact, case-sensitive match against PenAnimals.
        /// </summary>
        public static bool PenAnimal(string prefab) { return prefab != null && PenAnimals.Contains(prefab); }

        public const float ThreatAreaM = 600f, ThreatAreaSeconds = 300f;
        public const float GripCrushPerSec = 0.006f;

        /// <summary>A ship can be hunted with players aboard, under way, away from base, over deep enough water and off cooldown.</summary>
        public static bool Huntable(int playersAboard, bool anchored, bool nearBase, float depth, float minDepth, bool cooledDown)
        {
            if (playersAboard <= 0 || nearBase || anchored) return false;
            if (float.IsNaN(depth) || depth < minDepth) return false;
            return cooledDown;
        }

        public static bool Foggy(string envName, float fogDensity, float threshold)
        {
            // A mist or fog environment counts whatever the density.
            if (!string.IsNullOrEmpty(envName) && (envName.IndexOf("mist", StringComparison.OrdinalIgnoreCase) >= 0
                    || envName.IndexOf("fog", StringComparison.OrdinalIgnoreCase) >= 0)) return true;
            // NaN density never counts as fog.
            return !float.IsNaN(fogDensity) && fogDensity >= threshold;
        }

        /// <summary>
        /// One roll against the two outcomes: the kraken below its chance, then the
        /// Draugr ship in fog in the next slice of the roll.
        /// </summary>
        public static Threat Pick(double roll, bool krakenKey, bool draugrKey, bool fog, float krakenChance, float draugrChance)
        {
            if (double.IsNaN(roll)) return Threat.None;
            // Worked with chances 0.1 and 0.2: a roll under 0.1 is the kraken, 0.1 to 0.3 the
            // Draugr ship, anything else none.
            if (krakenKey && roll < krakenChance) return Threat.Kraken;
            // The Draugr slice starts at krakenChance even when the kraken is ruled out, so its
            // odds don't grow.
            if (draugrKey && fog && roll >= krakenChance && roll < krakenChance + draugrChance) return Threat.DraugrShip;
            return Threat.None;
        }

        /// <summary>The kraken's hold, scaled by the share of arms still holding.</summary>
        public static float GripDrag(int armsLeft, int arms, float full)
        {
            // Worked: 3 of 4 arms at full 1 gives 0.75; more arms left than arms is held at full.
            return arms <= 0 ? 0f : full * Clamp01(armsLeft / (float)arms);
        }

        /// <summary>Arm health: 600 for one player, plus 250 per further player, counted up to six.</summary>
        public static float ArmHp(int players)
        {
            // The base is ThreatAreaM, 600. Worked: 3 players give 600 + 2 * 250 = 1100; 0 or 1
            // give 600; 8 count as 6 for 1850.
            return ThreatAreaM + 250f * Math.Max(0, Math.Min(6, players) - 1);
        }

        /// <summary>Hull crush per second from the arms still holding.</summary>
        public static float GripCrush(int armsLeft, int arms) { return GripDrag(armsLeft, arms, GripCrushPerSec); }

        public const float KrakenSegment = 1.25f, KrakenBlend = 0.45f, KrakenLadderClear = 0.3f;

        public static readonly float[][] KrakenBase = {
            new[] { 8.1f, -0.8f, -5.6f }, new[] { -7.2f, -0.4f, -2.9f }, new[] { -7.9f, -0.8f, 0f }, new[] { -8f, -0.8f, 2f } };
        public static readonly float[][] KrakenBaseS = {
            new[] { 7.5f, -0.4f, -5.6f }, new[] { -7.2f, -0.4f, -2.9f }, new[] { -8f, -0.8f, -0.8f }, new[] { -7.9f, -0.8f, 2f } };
        public static readonly float[] KrakenYaw = { 4f, 3f, -2f, 4f };
        public static readonly int[] KrakenSide = { 1, -1, -1, -1 };
        public static readonly float[][] KrakenBends = {
            new[] { -6f, 1f, 8f, 15f, 22f, 29f, 36f, 43f }, new[] { -8f, 0f, 8f, 16f, 24f, 32f, 40f, 48f },
            new[] { -6f, 1f, 8f, 15f, 22f, 29f, 36f, 43f }, new[] { -6f, 1f, 8f, 15f, 22f, 29f, 36f, 43f } };
        public static readonly float[][] KrakenBendsS = {
            new[] { -6f, 1f, 8f, 15f, 22f, 29f, 36f, 43f }, new[] { -8f, 0f, 8f, 16f, 24f, 32f, 40f, 48f },
            new[] { -8f, 0f, 8f, 16f, 24f, 32f, 40f, 48f }, new[] { -8f, 0f, 8f, 16f, 24f, 32f, 40f, 48f } };

        /// <summary>Bone weights along an arm: the segment at s, blended smoothly with its neighbour near a joint.</summary>
        public static void KrakenWeights(float s, out int b0, out int b1, out float w1)
        {
            // Segment index floor(s / 1.25), held to 0-7.
            int fine = 8, bend = Math.Min(fine - 1, Math.Max(0, (int)Math.Floor(s / KrakenSegment)));
            // Joints lie at 1.25, 2.5 ... 8.75; within 0.45 of one the two neighbouring bones
            // blend.
            for (int i = 1; i < fine; i++)
                if (Math.Abs(s - i * KrakenSegment) < KrakenBlend)
                {
                    // GangWidth, 0.9, equals twice KrakenBlend, so t runs 0 to 1 across the
                    // window. Worked: s = 2.5 gives t = 0.45 / 0.9 = 0.5 and w1 = 0.5 on bones 1
                    // and 2.
                    float t = (s - (i * KrakenSegment - KrakenBlend)) / GangWidth;
                    b0 = i - 1; b1 = i; w1 = t * t * (3f - 2f * t);
                    return;
                }
            // Away from a joint one bone takes all the weight.
            b0 = bend; b1 = bend; w1 = 0f;
        }

        /// <summary>True once no ship has been near for ThreatAreaSeconds; a time in the future counts as not quiet.</summary>
        public static bool AreaQuiet(double now, double lastNearby)
        {
            // A last time more than 5 s ahead of now never counts as quiet.
            return lastNearby <= 0 || (lastNearby <= now + 5 && now - lastNearby >= ThreatAreaSeconds);
        }

        public static bool CooledDown(double now, double last, double cooldown)
        {
            return last <= 0 || (last <= now + 5 && now - last >= cooldown);
        }

        /// <summary>
        /// On a tie the lower index wins.
        /// </summary>
        public static int ThinAxis(float[] size) { int t = 0; for (int i = 1; i < 3; i++) if (size[i] < size[t]) t = i; return t; }
        public static int LongFlat(float[] size) { return size[2] > size[0] ? 2 : 0; } // the non-keel span on a longship is its z
        /// <summary>Index (X=0,Y=1,Z=2) of the longest size axis.</summary>
        public static int LongAxis(float[] size) { int t = 0; for (int i = 1; i < 3; i++) if (size[i] > size[t]) t = i; return t; }

        /// <summary>
        /// One uniform scale, bounded by whichever axis is tightest against its target.
        /// Axes near zero are ignored. Never zero.
        /// </summary>
        public static float FitUniform(float[] src, float[] dst)
        {
            float s = float.MaxValue;
            // Worked: source 2, 1, 4 into 1, 1, 1 gives min(0.5, 1, 0.25) = 0.25.
            for (int i = 0; i < 3; i++) if (src[i] > 0.001f && dst[i] > 0.001f) s = Math.Min(s, dst[i] / src[i]);
            // float.MaxValue still here means no axis qualified; the scale then stays 1.
            return s == float.MaxValue || float.IsNaN(s) || s <= 0f ? 1f : s;
        }

        /// <summary>Per-axis scale factors from a source size to a target size; an axis near zero on either side keeps 1.</summary>
        public static float[] FitStretch(float[] src, float[] dst)
        {
            var o = new float[3];
            for (int i = 0; i < 3; i++) o[i] = src[i] > 0.001f && dst[i] > 0.001f ? dst[i] / src[i] : 1f;
            return o;
        }

        // Tile count for a run of the given length, at least one.
        public static int Tiles(float len, float piece = 2f)
        {
            // Worked: length 10 with piece 2 gives 10 / (2 * 1.25) = 4 tiles.
            return len <= 0f || piece <= 0f ? 0 : Math.Max(1, (int)Math.Ceiling(len / (piece * KrakenSegment)));
        }

        // Post count for a given run length at the given spacing, ends included.
        public static int Posts(float len, float gap = 1.25f)
        {
            // Worked: length 5 at gap 1.25 gives 4 + 1 = 5 posts; any positive length gets at
            // least 2.
            return len <= 0f ? 0 : Math.Max(2, (int)Math.Ceiling(len / gap) + 1);
        }

        public const float HurdleH = 1.15f, HurdleGap = 1.1f;
        public static readonly float[] HurdleRails = { 0.35f, 0.72f, 1.08f };

        // Oar profile along its length, t from grip (0) to blade tip (1).
        public const float OarGripEnd = 0.07f;
        public static float OarRadius(float t)
        {
            t = Clamp01(t);
            // The radius steps from 0.028 to 0.034 where the grip ends.
            if (t < OarGripEnd) return 0.028f;
            if (t < 0.3f)       return Lerp(0.034f, 0.045f, (t - OarGripEnd) / (0.3f - OarGripEnd));
            if (t < 0.7f)       return Lerp(0.045f, 0.03f, (t - 0.3f) / (0.7f - 0.3f));
            return                      Lerp(0.03f, 0.012f, (t - 0.7f) / 0.3f);
        }
        public static float OarBladeHalf(float t)
        {
            // No blade before OarBladeStart.
            if (t <= OarBladeStart) return 0f;
            float s = (t - OarBladeStart) / 0.3f;
            // The blade widens over its first 0.15 of length.
            float w = Clamp01(s / OarBladeWidth);
            // Over the last 8 percent the edge closes as a quarter ellipse.
            float k = s > 0.92f ? (float)Math.Sqrt(Math.Max(0d, 1d - Math.Pow((s - 0.92f) / 0.08f, 2f))) : 1f;
            // Floors keep a minimum width: at the tip w = 1 and k = 0, giving 0.075 * 0.35 =
            // 0.02625.
            return 0.075f * Math.Max(0.2f, w) * Math.Max(0.35f, k);
        }

        public const float OarBladeStart = 0.7f, OarBladeWidth = 0.15f, OarBladeThick = 0.024f;

        public const float Deck = 3.8f;
        public const float MastZ = 1.0f, MastHoleR = 0.4f;

        public const float FishZ0 = -1.05f, FishZ1 = 3.05f, FishBot = 3.96f, FishTop = 4.26f;
        public const float PartnerX = 1.28f, FishFlankX = 0.54f, FishFlankW = 0.26f;
        public static readonly float[] PartnerZ = { 0f, 2f };

        public const float GangInner = 6.103f, GangOuter = 6.258f, GangCap = 4.986f, GangFrom = 3.403f;
        public const float GangWidth = 0.9f, GangLen = 6f, GangStowX = 1.9f, GangStowZ = 0.2f;

        /// <summary>A world point in a ship's local frame, given the ship's position and rotation.</summary>
        public static void ToLocal(float px, float py, float pz, float sx, float sy, float sz,
                                   float qx, float qy, float qz, float qw, out float lx, out float ly, out float lz)
        {
            float dx = px - sx, dy = py - sy, dz = pz - sz;
            // The conjugate undoes the ship's rotation; this holds only for a unit quaternion.
            float ix = -qx, iy = -qy, iz = -qz, iw = qw;
            // With t = 2 (q x v), the rotated vector is v + w t + q x t.
            float tx = 2f * (iy * dz - iz * dy), ty = 2f * (iz * dx - ix * dz), tz = 2f * (ix * dy - iy * dx);
            lx = dx + iw * tx + (iy * tz - iz * ty);
            ly = dy + iw * ty + (iz * tx - ix * tz);
            lz = dz + iw * tz + (ix * ty - iy * tx);
        }

        public static bool AboardKnarr(float lx, float ly, float lz)
        {
            return ly > -1.5f && ly < 12f && KnarrPlanform.Over(lx, lz, -17.1f, 17.6f, 0.6f);
        }
    }
}
