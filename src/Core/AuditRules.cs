using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Ixrilio.Core;

// Decision seams for the audit branches (Core stays free of UnityEngine). Each rule is a pure
// function; the callers keep the side effects.
public static class AuditRules {
    public static int SalvageAmount(int amount, bool placedByPlayer) {
        if (amount <= 0) return 0;
        // Pieces not placed by a player return a third, at least 1: 10 gives 3, 2 gives 1.
        return placedByPlayer ? amount : Math.Max(1, amount / 3);
    }

    // A setting is at a default when it equals it; a float within a rounding step, since the
    // config file keeps it as text.
    public static bool AtOldDefault<T>(T value, T def) =>
        value is float f && def is float d ? Math.Abs(f - d) < 1e-4f : EqualityComparer<T>.Default.Equals(value, def);

    public static bool DiscoverKeyOk(int keyHash, string senderName, Func<string, int> hash) =>
        !string.IsNullOrEmpty(senderName) && hash != null && keyHash == hash("Discovered_" + senderName);

    // how long an owner must have held an object before its edits count
    public const float QmOwnSettleSeconds = 1f;
    /// <summary>
    /// A negative ownedSince counts as never settled.
    /// </summary>
    public static bool OwnSettled(float ownedSince, float now, float need) => ownedSince >= 0 && now - ownedSince >= need;

    // a claim waits out the previous owner's settle when that owner was an actual player; the
    // dedicated server, no owner (0), your own claim, and an owner no known player holds are
    // released at once
    public static bool QmClaimNeedsSettle(long prevOwner, long me, bool prevIsDedicatedServer, bool prevIsPlayer, bool playerListKnown) =>
        prevOwner != 0 && prevOwner != me && !prevIsDedicatedServer && (prevIsPlayer || !playerListKnown);

    // owner-proximity prefetch range and re-poll interval
    public const float QmPrefetchNearMeters = 20f;
    public const float QmPrefetchEverySeconds = 30f;

    // the owner-near range, clamped to 20..50 metres (20 when unset)
    public static float QmOwnerNearMeters(float range) =>
        float.IsNaN(range) ? QmPrefetchNearMeters : Math.Max(QmPrefetchNearMeters, Math.Min(50f, range));

    public static bool QmPrefetchSkip(bool ownerNear, float secondsSinceLast) =>
        ownerNear || float.IsNaN(secondsSinceLast) || secondsSinceLast < QmPrefetchEverySeconds;

    // settle time from the round trip: twice the ping plus half a second, kept within 1..5 seconds
    public static float QmSettleFor(int pingMs) =>
        pingMs > 0 ? Math.Min(5f, Math.Max(1f, 2f * pingMs / 1000f + .5f)) : 1f;

    // a hearth use is refunded only within this time of the grant and this distance moved
    public const float HearthRefundSeconds = 10f;
    public const float HearthRefundMeters = 20f;
    // how long a stable message about an unknown object waits before it is accepted
    public const float StableMsgWait = 3f;
    // how long a stable message waits on a silent server before it is accepted
    public const float StableMsgNoServer = 6f;

    public enum StableMsg { Accept, Reject, Wait }

    public static bool HearthReady(long nowUnix, long nextUnix) => nowUnix >= nextUnix;

    public static bool HearthRefundOk(float secondsSinceGrant, float moved) =>
        !float.IsNaN(secondsSinceGrant) && !float.IsNaN(moved) && secondsSinceGrant >= 0
        && secondsSinceGrant <= HearthRefundSeconds && moved <= HearthRefundMeters;

    /// <summary>
    /// Negative cooldowns count as 0, and fractions truncate: 2.9 seconds adds 2.
    /// </summary>
    public static long HearthNext(long nowUnix, float cooldownSeconds) => nowUnix + (long)Math.Max(0f, cooldownSeconds);

    // cooldown key of a hearth: host and name with tabs and line breaks blanked out
    public static string HearthKey(string host, string name) => Clean(host) + "|" + Clean(name);

    /// <summary>
    /// Blanking tabs and line breaks keeps each key on one line with a single tab before its value
    /// in the stored table.
    /// </summary>
    static string Clean(string s) => (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Trim();

    // cooldown table as "key<TAB>unix seconds" lines
    public static Dictionary<string, long> HearthParse(string text) {
        var result = new Dictionary<string, long>();
        foreach (string line in (text ?? "").Split('\n', StringSplitOptions.None)) {
            int tab = line.IndexOf('\t');
            // tab > 0 rejects empty keys. Lines without a tab or with an unparsable value are
            // skipped. A repeated key keeps its last value.
            if (tab > 0 && long.TryParse(line.Substring(tab + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long next))
                result[line.Substring(0, tab)] = next;
        }
        return result;
    }

    // the cooldown table written back, keeping only entries still in the future
    public static string HearthFormat(Dictionary<string, long> d, long nowUnix) {
        var sb = new StringBuilder();
        foreach (var e in d)
            if (e.Value > nowUnix)
                sb.Append(e.Key).Append('\t').Append(e.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
        return sb.ToString();
    }

    public static bool ExtEntryOk(string guid, string section, string key, string value, int maxLen) =>
        guid != null && section != null && key != null && value != null
        && guid.Length <= 256 && section.Length <= 256 && key.Length <= 256 && value.Length <= maxLen;

    // removes the entries whose prefab is the given hash, preserving the survivors' order; null
    // inputs and a null prefabOf remove nothing
    public static int HoldHash<T>(List<T> list, Func<T, int> prefabOf, int hash) {
        // Compacts in place in one pass. Null entries are always kept.
        if (list == null || list.Count == 0 || prefabOf == null) return 0;
        int kept = 0, count = list.Count;
        for (int i = 0; i < count; i++) {
            T e = list[i];
            if (e == null || prefabOf(e) != hash) {
                if (kept != i) list[kept] = e;
                kept++;
            }
        }
        int removed = count - kept;
        if (removed > 0) list.RemoveRange(kept, removed);
        return removed;
    }

    // frame heights: taller with an Eitr bar, plus the stagger bar when it is shown
    public static float PlayerFrameHeight(bool eitr, bool staggerBarOn) => (eitr ? 104 : 86) + (staggerBarOn ? 11 : 0);

    public static float EnemyFrameHeight(bool enemyBarsOn) => enemyBarsOn ? 88 : 78;

    // latest stagger value of a remote stream given its published value and receipt time,
    // draining by 0.2 per second
    public static float StaggerNow(float published, double publishedAt, double now) =>
        Math.Max(0f, Math.Min(1f, published - .2f * (float)Math.Max(0d, now - publishedAt)));

    // damage rate -> stagger factor: 1 / rate^compensation (rate floored at 0.01), capped at 1
    // and scaled by a factor kept within 0.5..2
    public static float StaggerFactor(float enemyDamageRate, float compensation, float scale) {
        // Rate .25 with compensation 1 gives 4, capped to 1. Rate 4 with compensation .5 gives .5.
        // Compensation 0 always gives 1 before scaling.
        float dmg = float.IsNaN(enemyDamageRate) || enemyDamageRate < 0.01f ? 0.01f : enemyDamageRate;
        float k = float.IsNaN(compensation) ? 0f : Math.Max(0f, Math.Min(1f, compensation));
        return (float.IsNaN(scale) ? 1f : Math.Max(0.5f, Math.Min(2f, scale)))
               * Math.Min(1f, 1f / (float)Math.Pow(dmg, k));
    }

    public static float EnemyStaggerFactor(float playerDamageRate, float compensation) =>
        StaggerFactor(playerDamageRate, compensation, 1f);

    // stagger bar colour: warm when empty, orange at half of redAt, red at redAt and above
    public static (float, float, float) StaggerColour(float pct, float redAt) {
        float full = Math.Max(0.05f, Math.Min(1f, float.IsNaN(redAt) ? 0.75f : redAt));
        // With redAt .75, a pct of .375 is t = .5, exactly orange.
        float t = Math.Max(0f, Math.Min(1f, (float.IsNaN(pct) ? 0f : pct) / full));
        var warm = (0.93f, 0.76f, 0.35f);
        var hot = (0.95f, 0.5f, 0.15f);
        var red = (0.86f, 0.12f, 0.1f);
        if (t <= 0.5f) {
            float f = t / 0.5f;
            return (warm.Item1 + (hot.Item1 - warm.Item1) * f, warm.Item2 + (hot.Item2 - warm.Item2) * f, warm.Item3 + (hot.Item3 - warm.Item3) * f);
        }
        float g = (t - 0.5f) / 0.5f;
        return (hot.Item1 + (red.Item1 - hot.Item1) * g, hot.Item2 + (red.Item2 - hot.Item2) * g, hot.Item3 + (red.Item3 - hot.Item3) * g);
    }

    // stagger bar fade: full while filled, a linear fade over fadeSeconds once emptied
    public static float StaggerAlpha(float pct, float secondsSinceEmpty, float fadeSeconds) {
        if (pct > 0.0001f) return 1f;
        // A zero fade hides the emptied bar at once and avoids dividing by zero.
        if (fadeSeconds <= 0.001f) return 0f;
        return Math.Max(0f, Math.Min(1f, 1f - secondsSinceEmpty / fadeSeconds));
    }

    // whether a periodic message may be sent at the given time
    public static bool HelloAllowed(float? last, float now, float every) =>
        last == null || now - last.Value >= every || now < last.Value;

    public static StableMsg StableGone(bool known, long owner, long sender, float waited) {
        if (known) return owner == sender ? StableMsg.Accept : StableMsg.Reject;
        return waited < StableMsgWait ? StableMsg.Wait : StableMsg.Accept;
    }

    // a stabled object's message is accepted from its owner (or with no owner yet); otherwise it
    // waits, then is accepted when unknown and rejected when known
    public static StableMsg StableParked(bool known, bool stabledFlag, long owner, long sender, float waited) {
        // An owner of 0 is accepted from any sender.
        if (known && stabledFlag && (owner == sender || owner == 0)) return StableMsg.Accept;
        if (waited < StableMsgWait) return StableMsg.Wait;
        if (!known) return StableMsg.Accept;
        return StableMsg.Reject;
    }

    // judges a stable message about an object, parked or not
    public static StableMsg StableCheck(bool parked, bool known, bool stabled,
        long owner, long sender, float waited, bool authoritativeGone) {
        if (known) return parked ? StableParked(true, stabled, owner, sender, waited)
            : StableGone(true, owner, sender, waited);
        // the server says the object is gone: a parked claim is rejected
        if (authoritativeGone) return parked ? StableMsg.Reject : StableMsg.Accept;
        // server silence: wait, then accept
        return waited < StableMsgNoServer ? StableMsg.Wait : StableMsg.Accept;
    }
}
