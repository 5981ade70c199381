/*
 * Scores candidates for ownership and decides whether ownership should move. Cost rates a
 * candidate from frame rate, ping, jitter, backlog and sim load. Smooth and Jitter build those
 * inputs over successive reports. Pick compares the owner with the best other candidate.
 */
using System;
using System.Collections.Generic;

namespace Ixrilio.Core
{
    public static class BestPcRules
    {
        public const float StaleSecs = 10f, MinGapMs = 4f;
        public struct Cand { public long Id; public float Cost; public bool OptOut, Fresh, Steady; }
        public static float Clamp(float v, float lo, float hi) => float.IsNaN(v) ? lo : v < lo ? lo : v > hi ? hi : v;
        /// <summary>
        /// Frame time grows 0.4% per sim unit. Example: fps 50, sim 100, ping 40, jitter 4, backlog
        /// 0 gives 20*1.4 + 20 + 4 = 52.
        /// </summary>
        public static float Cost(float fps, float pingMs, float jitterMs, float backlogKB, int sim)
            => 1000f / Clamp(fps, 4f, 250f) * (1f + 0.004f * Clamp(sim, 0f, 2000f))
                + 0.5f * Clamp(pingMs, 0f, 2000f) + 1f * Clamp(jitterMs, 0f, 1000f) + 0.25f * Clamp(backlogKB, 0f, 8192f);
        public static float Smooth(float prev, float x, float a, bool first) => first ? x : prev + (x - prev) * Clamp(a, 0f, 1f);
        /// <summary>
        /// Moves an eighth of the way from the old jitter toward the latest ping change.
        /// </summary>
        public static float Jitter(float prevJitter, float prevPing, float ping, bool first) => first ? 0f : prevJitter + (Math.Abs(ping - prevPing) - prevJitter) / 8f;
        /// <summary>
        /// The owner stays while hold time runs, when it is absent or stale, or when no other
        /// candidate is fresh, steady and not opted out. An opted-out owner yields to the cheapest
        /// such candidate, with the lower id winning ties. Otherwise the best must undercut owner
        /// cost times (1 - margin) and also be at least MinGapMs cheaper.
        /// </summary>
        public static long Pick(long owner, IList<Cand> cands, float margin, float heldSecs, float holdSecs)
        {
            if (owner == 0 || cands == null || heldSecs < holdSecs) return owner;
            int ownerIdx = -1;
            for (int i = 0; i < cands.Count; i++) if (cands[i].Id == owner) { ownerIdx = i; break; }
            if (ownerIdx < 0 || !cands[ownerIdx].Fresh) return owner;
            int bestIdx = -1;
            for (int i = 0; i < cands.Count; i++)
            {
                var c = cands[i];
                if (i == ownerIdx || !c.Fresh || c.OptOut || !c.Steady) continue;
                if (bestIdx < 0 || c.Cost < cands[bestIdx].Cost || c.Cost == cands[bestIdx].Cost && c.Id < cands[bestIdx].Id) bestIdx = i;
            }
            if (bestIdx < 0) return owner;
            if (cands[ownerIdx].OptOut) return cands[bestIdx].Id;
            float ownerCost = cands[ownerIdx].Cost, bestCost = cands[bestIdx].Cost, m = Clamp(margin, 0.05f, 0.9f);
            return bestCost < ownerCost * (1f - m) && ownerCost - bestCost >= MinGapMs ? cands[bestIdx].Id : owner;
        }
        public static bool AcceptReport(float sinceLast) => sinceLast >= 0.9f;
    }
}
