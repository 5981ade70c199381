using System;
using System.Collections.Generic;

namespace Ixrilio.Core
{
    public static class SeaIndexRules
    {
        [Flags] public enum Kind { None = 0, Knarr = 1, Base = 2, Station = 4, Extension = 8 }

        public static Kind Classify(bool isKnarr, bool hasPrivateArea,
                                    bool hasCraftingStation,
                                    bool hasStationExtension)
        {
            // A crafting station also makes the piece a Base, but an extension does not. A piece
            // with only a station gives Base | Station (6).
            return (isKnarr ? Kind.Knarr : 0)
                 | ((hasPrivateArea || hasCraftingStation) ? Kind.Base : 0)
                 | (hasCraftingStation ? Kind.Station : 0)
                 | (hasStationExtension ? Kind.Extension : 0);
        }

        /// <summary>
        /// One set of ids per single kind. Visiting a set drops the ids that no
        /// longer are of that kind.
        /// </summary>
        public sealed class Index<TId>
        {
            static readonly Kind[] Each = { Kind.Knarr, Kind.Base, Kind.Station, Kind.Extension };
            readonly Dictionary<Kind, HashSet<TId>> sets = new Dictionary<Kind, HashSet<TId>>();
            readonly List<TId> drop = new List<TId>();

            public bool Built;

            /// <summary>
            /// A combined kind is split, so the id joins one set per flag it holds. Adding the same
            /// id again changes nothing.
            /// </summary>
            public void Add(TId id, Kind kind)
            {
                if (kind == Kind.None) return;
                foreach (Kind single in Each)
                {
                    if ((kind & single) == 0) continue;
                    if (!sets.TryGetValue(single, out var set))
                        sets[single] = set = new HashSet<TId>();
                    set.Add(id);
                }
            }

            public void Remove(TId id)
            {
                foreach (var set in sets.Values) set.Remove(id);
            }

            public void Clear()
            {
                foreach (var set in sets.Values) set.Clear();
                Built = false;
            }

            /// <summary>
            /// Takes a single kind. A combined kind finds no set and gives 0, and ForEach visits
            /// nothing for it.
            /// </summary>
            public int Count(Kind kind)
                => sets.TryGetValue(kind, out var set) ? set.Count : 0;

            public void ForEach(Kind kind, Func<TId, bool> stillThat, Action<TId> visit)
            {
                if (!sets.TryGetValue(kind, out var set)) return;
                // Removal waits until the loop ends, because changing a HashSet while enumerating
                // it throws. For the same reason, visit must not add or remove ids of this kind,
                // nor call ForEach on this index, which shares the drop list.
                drop.Clear();
                foreach (TId id in set)
                {
                    if (stillThat(id)) visit(id);
                    else drop.Add(id);
                }
                foreach (TId id in drop) set.Remove(id);
            }
        }

        /// <summary>
        /// A token bucket per key: up to <c>burst</c> tokens, refilled at
        /// <c>perSecond</c>.
        /// </summary>
        public sealed class Limiter
        {
            const int MaxKeys = 512;
            readonly float burst;
            readonly float perSecond;
            readonly Dictionary<long, (double tokens, double at)> buckets =
                new Dictionary<long, (double tokens, double at)>();

            public Limiter(float burst, float perSecond)
            {
                this.burst = burst;
                this.perSecond = perSecond;
            }

            public bool Allow(long who, double now)
            {
                if (!buckets.TryGetValue(who, out var bucket))
                {
                    // Past 512 keys the whole table is reset, and every key starts again with a
                    // full bucket.
                    if (buckets.Count >= MaxKeys) buckets.Clear();
                    bucket = (burst, now);
                }
                // A clock running backwards adds nothing. Example: burst 5 at 2 per second, with 0
                // tokens, gives 3 tokens 1.5 s later, and an allowed call leaves 2.
                double tokens = Math.Min(burst, bucket.tokens + Math.Max(0d, now - bucket.at) * perSecond);
                bool allowed = tokens >= 1d;
                if (allowed) tokens--;
                buckets[who] = (tokens, now);
                return allowed;
            }

            public void Clear() => buckets.Clear();
        }
    }
}
