/*
 * Lets players use three parts of a Knarr (stern board, trophy stand and pen gate) and decides on
 * the server whether each requested ship change is allowed. A part's Interact sends a request
 * through SeaNet.Request with an action id and a text argument. ShipActions.Add registers a
 * matching action whose Check either refuses with a reason or names a cost and label, and whose
 * Apply hands the change to the ship's ZDO owner through SeaNet.ToOwner. Cooldowns combine a
 * millisecond stamp on the ZDO with server-memory dictionaries. The trophy power under way is a
 * two-message channel: Stand keeps client-side hold state that ClientTick must poll, and the
 * server pairs powerstart with power by peer and ship.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;
using static Ixrilio.Modules.Sail.SeafaringModule;

namespace Ixrilio.Modules.Sail;

// ---------------------------------------------------------------------------
// What you use on the Knarr itself: the stern board, the trophy stand, the
// pen gate. Each part only supplies its hover sentence and its single action.
//
// The stand has a gesture: at anchor a press calls the power, under way the
// Use key is held for a channel. Elsewhere a held press does nothing.
// ---------------------------------------------------------------------------

public abstract class ShipPart : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// The ship this part acts on. Its ZDO supplies the name, gate, anchor and trophy values that
    /// the hover and action code read.
    /// </summary>
    internal SeaShip Ship;

    public abstract string GetHoverText();
    public abstract string GetHoverName();
    /// <summary>
    /// hold is true for the repeated calls made while Use stays pressed. BoardUse and GateUse
    /// refuse those calls, while StandUse passes hold on to Stand.
    /// </summary>
    public abstract bool Interact(Humanoid user, bool hold, bool alt);

    /// <summary>
    /// A zero hover offset, and UseItem returns false, so no item can be used on a ship part.
    /// </summary>
    public float GetHoverOffset() => 0f;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>
    /// The $KEY_Use token is only turned into the bound key by Localization.Localize, so callers
    /// must localise the whole string. For example, Key("Ship's Ledger") adds a new line reading
    /// "[Use key] Ship's Ledger".
    /// </summary>
    protected static string Key(string verb)
        => "\n[<color=yellow><b>$KEY_Use</b></color>] " + verb;

    // Client reach before we spend a round trip, so nobody is told yes from
    // across the pier.
    protected bool Close(Humanoid u)
        => u != null && Vector3.Distance(u.transform.position, transform.position) < 3.5f;
}

/// <summary>
/// The stern board opens the ledger on its Ship tab and shows the carved name when one exists.
/// </summary>
public class BoardUse : ShipPart
{
    public override string GetHoverName()
    {
        // Z is reached through null-conditionals, so a missing ship or ZDO gives the same fallback
        // as an empty name.
        string n = Ship?.Z?.GetString(ZName);
        return string.IsNullOrEmpty(n) ? "Ship's Ledger" : n;
    }

    public override string GetHoverText()
    {
        if (!On) return "";
        string n = Ship?.Z?.GetString(ZName);
        // A carved name is shown in gold; an uncarved ship reads "Stern board". Both get the
        // ledger prompt.
        string what = (string.IsNullOrEmpty(n) ? "Stern board" : "<color=#F5CC73>" + n + "</color>") + Key("Ship's Ledger");
        return Localization.instance.Localize(what);
    }

    public override bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Rejecting hold keeps one long press from reopening the ledger on every repeat.
        if (hold || !On || !Close(user)) return false;
        Ledger.Open(Ship, Ledger.Tab.Ship);
        return true;
    }
}

/// <summary>
/// The stand forwards hold unchanged, because whether Use is tapped or held decides what the stand
/// does.
/// </summary>
public class StandUse : ShipPart
{
    public override string GetHoverName() => "Trophy stand";

    public override string GetHoverText()
    {
        if (!On) return "";
        return Stand.HoverText(Ship);
    }

    public override bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Unlike the other parts, hold is not filtered here.
        if (!On || !Close(user)) return false;
        return Stand.Use(Ship, hold);
    }
}

/// <summary>
/// The gate asks the server to flip the gangplank; it never changes the ZDO itself.
/// </summary>
public class GateUse : ShipPart
{
    public override string GetHoverName() => "Pen gate";

    public override string GetHoverText()
    {
        if (!Feature(LivestockPen)) return "";
        bool down = Ship.Z.GetBool(ZGate);
        // The prompt follows the current ZGate value: when it is down the verb is "Fold up". Under
        // way, a grey hint replaces the key prompt.
        string verb = Ship.Anchored ? Key(down ? "Fold up the gangplank" : "Lay down the gangplank")
                                    : "\n<color=#999180>Drop the anchor to lay the gangplank</color>";
        return Localization.instance.Localize("Pen gate" + verb);
    }

    public override bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !Feature(LivestockPen) || !Close(user)) return false;
        // The request carries the wanted state ("1" for down, "0" for up), worked out from this
        // client's view of ZGate. If two crewmen press together, the second request asks for a
        // state the gate already has, and the server's Check refuses it.
        SeaNet.Request(Ship.nview.GetZDO().m_uid, "gate", Ship.Z.GetBool(ZGate) ? "0" : "1");
        return true;
    }
}

// ---------------------------------------------------------------------------
// What the server messages decide.
// ---------------------------------------------------------------------------

internal static class ShipActions
{
    /// <summary>
    /// Guards Add; Reset leaves it set, so registrations survive a Reset.
    /// </summary>
    static bool s_added;

    /// <summary>
    /// Last power call per ship, in SeaNet.Now seconds, held in server memory. A second request is
    /// therefore refused even before the stamp sent through ToOwner shows on the ZDO.
    /// </summary>
    static readonly Dictionary<ZDOID, double> lastPower = new();
    static readonly Dictionary<ZDOID, double> lastRepair = new();
    /// <summary>
    /// Time at which each peer's powerstart was accepted for each ship. The power action reads it
    /// to judge the channel and removes it when the power fires.
    /// </summary>
    static readonly Dictionary<(long, ZDOID), double> channel = new();

    /// <summary>
    /// Empties all three server-side timing tables; the registered actions stay in place.
    /// </summary>
    internal static void Reset() { lastPower.Clear(); lastRepair.Clear(); channel.Clear(); }

    /// <summary>
    /// A Check result is (reason, cost, label): a refusal fills only the reason, and an acceptance
    /// fills only the cost and label.
    /// </summary>
    static (string, string, string) No(string why) => (why, null, null);
    static (string, string, string) Ok(string cost, string label) => (null, cost, label);

    // The gates every action shares. A feature that is off must read off -
    // the server refuses regardless.
    static string Common(SeaNet.Who w, ZDO z, Ixrilio.Core.ModOption<bool> feature)
    {
        if (!Feature(feature)) return "that is switched off on this server";
        if (!IsKnarr(z)) return "only a Knarr has that";
        // The distance uses w.Pos against the hull's ZDO position, so it is measured on the
        // server's data rather than the client's.
        if (Vector3.Distance(w.Pos, z.GetPosition()) > 26f) return "you are too far from the ship";
        return null;
    }

    // Where is the crewman, expressed in the ship's own frame.
    static bool NearLocal(SeaNet.Who w, ZDO z, float[] at, float range)
    {
        // Converts the crewman's world position into the ship's frame, so a spot on the deck such
        // as the stand stays fixed however the hull turns.
        Vector3 p = SeaNet.Local(z, w.Pos);
        return SailRules.Near(at, p.x, p.y, p.z, range);
    }

    // Is there really a station of the right grade near the ship?
    static string StationWhy(ZDO z, string station, int level)
    {
        // The level is 0 when no station is found. For example, needing level 2 with a level 1
        // bench nearby gives "needs a level 2 ... (that one is level 1)".
        int have = SeaNet.StationLevelNear(z.GetPosition(), station, StationRange.Value, out string name);
        if (have >= level) return null;
        return have == 0
            ? $"needs a {Util.Loc(name)} within {StationRange.Value:0} m of the ship"
            : $"needs a level {level} {Util.Loc(name)} near the ship (that one is level {have})";
    }

    // Is the strip the new part goes onto empty? The message says what is in
    // the way before anything is spent.
    static string DeckClear(ZDO z, float[] foot, string what)
    {
        Vector3 o = z.GetPosition();
        Quaternion rot = z.GetRotation();
        // foot holds x-min, x-max, z-min and z-max in the ship frame, and the search centre sits
        // at deck height 3.8. For foot {0,2,0,2}: the centre is (1, 3.8, 1) and the radius is half
        // of √8 plus 1.5, about 2.91 m, which covers the whole rectangle.
        Vector3 mid = new((foot[0] + foot[1]) / 2, 3.8f, (foot[2] + foot[3]) / 2);
        float r = Mathf.Sqrt((foot[1] - foot[0]) * (foot[1] - foot[0]) + (foot[3] - foot[2]) * (foot[3] - foot[2])) / 2 + 1.5f;
        var near = new List<Piece>();
        Piece.GetAllPiecesInRadius(o + rot * mid, r, near);
        foreach (var p in near)
        {
            // The hull itself is a Piece, so both the Ship component test and the ZDO match are
            // there to leave it out.
            if (p == null || p.GetComponent<Ship>() != null) continue;
            var nv = p.GetComponent<ZNetView>();
            if (nv != null && nv.GetZDO() == z) continue;
            Vector3 lp = Quaternion.Inverse(rot) * (p.transform.position - o);
            // Only pieces standing between 2.5 and 7 local height count, which keeps hull planking
            // below the deck from blocking.
            if (lp.y <= 2.5f || lp.y >= 7f) continue;
            // InFoot tests the strip with a 0.8 margin. The first blocking piece found ends the
            // search and is named in the refusal.
            if (!SailRules.InFoot(foot, lp.x, lp.z, 0.8f)) continue;
            return $"clear the deck where the {what} goes first ({Util.Loc(p.m_name)} is in the way)";
        }
        return null;
    }

    /// <summary>
    /// Gives the prefab's WearNTear health, or 0 when the prefab or component is missing. With
    /// Shields fitted and HullUpgrades on it is raised by 15%, so 1000 becomes 1150.
    /// </summary>
    internal static float MaxHull(ZDO z)
    {
        var prefab = ZNetScene.instance?.GetPrefab(z.GetPrefab());
        var w = prefab ? prefab.GetComponent<WearNTear>() : null;
        if (w == null) return 0;
        bool up = SailRules.Has(z.GetInt(ZUpg), SailRules.Upg.Shields) && HullUpgrades.Value;
        return w.m_health * (up ? 1.15f : 1f);
    }

    /// <summary>
    /// ZDO cooldown stamps are stored as whole milliseconds and read back with /1000d, so 12.3456 s
    /// is stored as 12345.
    /// </summary>
    static long Ms(double t) => (long)(t * 1000);

    internal static void Add()
    {
        // Registering twice would run every action twice for the rest of the
        // session.
        if (s_added) return;
        s_added = true;

        SeaNet.Add(new SeaNet.Action
        {
            Id = "upg",
            Check = (w, z, a) =>
            {
                // The argument is the upgrade's numeric value as text. Text that fails to parse,
                // or a value outside AllUpg, is refused before Common and SwitchOf see the cast.
                if (!int.TryParse(a, out int bit) || !SailRules.AllUpg.Contains((SailRules.Upg)bit)) return No("unknown fitting");
                string c = Common(w, z, SwitchOf((SailRules.Upg)bit));
                if (c != null) return No(c);

                SailRules.Upg u = (SailRules.Upg)bit;
                if (SailRules.Has(z.GetInt(ZUpg), u)) return No($"{SailRules.UpgName(u)} are already fitted");

                // Each upgrade names its own crafting station and level.
                string need = StationWhy(z, Station(u), Level(u));
                if (need != null) return No(need);

                // The trophy stand needs its strip of deck clear.
                if (u == SailRules.Upg.Figurehead)
                {
                    string clear = DeckClear(z, SailRules.StandFoot, "trophy stand");
                    if (clear != null) return No(clear);
                }
                return Ok(Cost(u), SailRules.UpgName(u));
            },
            Apply = (w, z, a) =>
            {
                int bit = int.Parse(a);
                // The lambda tests the ZDO for the finished change, here the upgrade bit being
                // set.
                SeaNet.ToOwner(z, w.Peer, "upg", d => SailRules.Has(d.GetInt(ZUpg), (SailRules.Upg)bit), bit);
                SeaNet.Tell(w.Peer, $"{SailRules.UpgName((SailRules.Upg)bit)} fitted");
            },
        });

        SeaNet.Add(new SeaNet.Action
        {
            Id = "name",
            Check = (w, z, a) =>
            {
                string c = Common(w, z, ShipNames);
                if (c != null) return No(c);
                // Only the builder may carve the name.
                if (!SailRules.MayRename(z.GetLong(ZDOVars.s_creator), w.Player))
                    return No("only the ship's builder can carve its name");

                // CleanName returns either a cleaned name or a reason. The duplicate test uses the
                // cleaned form, so text that cleans to the current name is refused.
                if (!SailRules.CleanName(a, out string clean, out string why)) return No(why);
                if (clean == z.GetString(ZName)) return No("that is already her name");

                string need = StationWhy(z, "piece_workbench", LevelName.Value);
                if (need != null) return No(need);
                return Ok(CostName.Value, "carving the name");
            },
            Apply = (w, z, a) =>
            {
                // Cleaning the same argument again gives the same name that Check accepted.
                SailRules.CleanName(a, out string clean, out _);
                SeaNet.ToOwner(z, w.Peer, "name", d => d.GetString(ZName) == clean, clean);
                SeaNet.Tell(w.Peer, $"Carved: {clean}");
            },
        });

        SeaNet.Add(new SeaNet.Action
        {
            Id = "mount",
            Check = (w, z, a) =>
            {
                string c = Common(w, z, HullUpgrades);
                if (c != null) return No(c);
                if (!SailRules.Has(z.GetInt(ZUpg), SailRules.Upg.Figurehead)) return No("fit the trophy stand first");
                // Using a ?? "" makes a missing argument a refusal rather than a null key lookup.
                if (!SailRules.TrophyPower.ContainsKey(a ?? "")) return No("that trophy has no power at sea");
                // ZFig holds the stable hash of the trophy key, and PowerOf maps that hash back to
                // the power.
                if (z.GetInt(ZFig) == a.GetStableHashCode()) return No("that trophy is already mounted");

                // Mounting wants the crewman at the stand.
                if (!NearLocal(w, z, SailRules.StandPos, 5f)) return No("stand at the trophy stand");
                // The cost is the trophy named in the argument, counted once.
                return Ok($"{a}:1", "mounting the trophy");
            },
            Apply = (w, z, a) =>
            {
                int h = a.GetStableHashCode();
                SeaNet.ToOwner(z, w.Peer, "fig", d => d.GetInt(ZFig) == h, h);
                SeaNet.Tell(w.Peer, "The trophy is mounted");
            },
        });

        // First message: a crewman at a trophied stand starts channelling.
        SeaNet.Add(new SeaNet.Action
        {
            Id = "powerstart",
            Check = (w, z, a) =>
            {
                string c = Common(w, z, HullUpgrades);
                if (c != null) return No(c);
                // Only a non-zero ZFig is needed here; the power action checks that the hash still
                // maps to a power.
                if (z.GetInt(ZFig) == 0) return No("no trophy on the stand");
                if (!NearLocal(w, z, SailRules.StandPos, 5f)) return No("stand at the trophy stand");
                return Ok("", "call");
            },
            // Nothing is spent here; only the start of the channel is recorded.
            Apply = (w, z, a) => channel[(w.Peer, z.m_uid)] = SeaNet.Now,
        });

        SeaNet.Add(new SeaNet.Action
        {
            Id = "power",
            Check = (w, z, a) =>
            {
                string c = Common(w, z, HullUpgrades);
                if (c != null) return No(c);
                if (PowerOf(z) == null) return No("no trophy on the stand");
                if (!NearLocal(w, z, SailRules.StandPos, 5f)) return No("stand at the trophy stand");

                double now = SeaNet.Now;
                // The later of the ZDO stamp and the server-memory time is used. If the ZDO says
                // 100 s but memory says 130 s, the cooldown runs from 130 s.
                double last = System.Math.Max(z.GetLong(ZFigLast) / 1000d, lastPower.TryGetValue(z.m_uid, out double l) ? l : 0);
                if (!SailRules.PowerReady(now, last, StandCooldown.Value))
                    return No($"the trophy is quiet ({System.Math.Ceiling(SailRules.PowerLeft(now, last, StandCooldown.Value) / 60d)} min)");

                // At anchor the call is instant. Under way, a first message
                // only starts the channel; a second one after StandChannel
                // seconds of holding completes it.
                double since = channel.TryGetValue((w.Peer, z.m_uid), out double s) ? s : 0;
                // With no powerstart on record, since is 0. PowerAllowed then judges the call from
                // the anchor flag, that start time, now and the channel length.
                if (!SailRules.PowerAllowed(z.GetBool(ZAnchor), since, now, StandChannel.Value))
                    return No("under way, hold Use at the stand to call it");
                return Ok("", "call");
            },
            Apply = (w, z, a) =>
            {
                double now = SeaNet.Now;
                lastPower[z.m_uid] = now;  // the server's own gate, so a lag spike cannot spam it
                // Removing the entry means the next call under way must start a fresh channel.
                channel.Remove((w.Peer, z.m_uid));
                long stamp = Ms(now);
                // The owner writes the millisecond stamp to ZFigLast, which the stand's hover text
                // reads for its cooldown.
                SeaNet.ToOwner(z, w.Peer, "figt", d => d.GetLong(ZFigLast) == stamp, stamp);
                string name = PowerOf(z);
                int n = 0;
                foreach (long to in AboardPeers(z))
                {
                    // Each crewman aboard receives the status-effect name and an unused float.
                    // Stand.CliGift takes those arguments and applies the effect.
                    ZRoutedRpc.instance.InvokeRoutedRPC(to, "HF_SF_Gift", name, 0f);
                    n++;
                }
                Plugin.Log.LogInfo($"[Seafaring] trophy power {name} on {z.m_uid} for {n} aboard");
            },
        });

        SeaNet.Add(new SeaNet.Action
        {
            Id = "repair",
            Check = (w, z, a) =>
            {
                string c = Common(w, z, FieldRepair);
                if (c != null) return No(c);
                float max = MaxHull(z);
                // The hull value defaults to max, so a ZDO with no stored health counts as fully
                // whole.
                float hull = z.GetFloat(ZDOVars.s_health, max);
                double now = SeaNet.Now;
                double last = System.Math.Max(z.GetLong(ZRepLast) / 1000d, lastRepair.TryGetValue(z.m_uid, out double l) ? l : 0);
                string why;
                // MayPatch weighs the anchor, whether the requester stands aboard, hull against
                // max and the repair cooldown, and fills why when it refuses.
                if (!SailRules.MayPatch(z.GetBool(ZAnchor), SeaNet.Aboard(z, w.Pos), hull, max, now, last, RepairCooldown.Value, out why))
                    return No(why);
                return Ok(CostRepair.Value, "a hull patch");
            },
            Apply = (w, z, a) =>
            {
                double now = SeaNet.Now;
                lastRepair[z.m_uid] = now;
                long stamp = Ms(now);
                // RepairFrac goes to the owner along with the stamp, and the lambda waits for that
                // stamp on ZRepLast.
                SeaNet.ToOwner(z, w.Peer, "heal", d => d.GetLong(ZRepLast) == stamp, RepairFrac.Value, stamp);
                SeaNet.Tell(w.Peer, "The hull is patched (a field fix: a workbench mends it properly)");
            },
        });

        SeaNet.Add(new SeaNet.Action
        {
            Id = "pen",
            Check = (w, z, a) =>
            {
                string c = Common(w, z, LivestockPen);
                if (c != null) return No(c);
                // Only one pen per ship; the Apply lambda treats ZPen turning true as done.
                if (z.GetBool(ZPen)) return No("the pen is already built");

                string need = StationWhy(z, "piece_workbench", LevelPen.Value);
                if (need != null) return No(need);

                string clear = DeckClear(z, SailRules.StileFoot, "stile and gangplank");
                if (clear != null) return No(clear);
                return Ok(CostPen.Value, "the livestock pen");
            },
            Apply = (w, z, a) =>
            {
                SeaNet.ToOwner(z, w.Peer, "pen", d => d.GetBool(ZPen));
                SeaNet.Tell(w.Peer, "The livestock pen is built");
            },
        });
        SeaNet.Add(new SeaNet.Action
        {
            Id = "gate",
            Check = (w, z, a) =>
            {
                // The gangplank goes down only at anchor, and only from
                // beside the pen.
                string c = Common(w, z, LivestockPen);
                if (c != null) return No(c);
                if (!z.GetBool(ZPen)) return No("no pen on this ship");
                // "1" means lay the gangplank down; any other argument means raise it.
                bool down = a == "1";
                if (down == z.GetBool(ZGate)) return No(down ? "the gangplank is already down" : "the gangplank is already up");
                // Only lowering needs the anchor, so the gangplank can be folded up while under
                // way.
                if (down && !z.GetBool(ZAnchor)) return No("drop the anchor first");
                // The pen's spot in the ship frame, with a 4.5 m reach.
                if (!NearLocal(w, z, new[] { 4.34f, 3.8f, 0.725f }, 4.5f)) return No("stand at the pen");
                return Ok("", "gate");
            },
            Apply = (w, z, a) =>
            {
                bool down = a == "1";
                SeaNet.ToOwner(z, w.Peer, "gate", d => d.GetBool(ZGate) == down, down ? 1 : 0);
            },
        });
    }

    /// <summary>
    /// Scans TrophyPower and hashes each key until one matches ZFig. It returns null for an empty
    /// stand or a hash that no key produces.
    /// </summary>
    internal static string PowerOf(ZDO z)
    {
        int h = z.GetInt(ZFig);
        if (h == 0) return null;
        foreach (var kv in SailRules.TrophyPower)
            if (kv.Key.GetStableHashCode() == h) return kv.Value;
        return null;
    }

    // Peer ids of the crew the trophy should reach: anyone whose own position
    // is at the hull. The local player counts as aboard by the same math, so
    // a listen host and a dedicated host are treated alike.
    internal static IEnumerable<long> AboardPeers(ZDO z)
    {
        ZNet zn = ZNet.instance;
        if (zn == null) yield break;
        Player local = Player.m_localPlayer;
        // The local player is reported under the session id, and remote peers under their peer
        // uid, each judged by their own character position.
        if (local != null && SeaNet.Aboard(z, local.transform.position)) yield return ZDOMan.GetSessionID();
        foreach (var p in zn.GetPeers())
        {
            // A peer whose character ZDO isn't loaded here is skipped.
            ZDO peer = ZDOMan.instance.GetZDO(p.m_characterID);
            if (peer != null && SeaNet.Aboard(z, peer.GetPosition())) yield return p.m_uid;
        }
    }

    /// <summary>Player ids of the crew whose own position is aboard.</summary>
    internal static List<long> AboardPlayerIds(ZDO z)
    {
        // Uses the same aboard test as AboardPeers but collects player ids, read from the
        // character ZDO's s_playerID.
        var outIds = new List<long>();
        ZNet zn = ZNet.instance;
        if (zn == null) return outIds;
        Player local = Player.m_localPlayer;
        if (local != null && SeaNet.Aboard(z, local.transform.position))
            outIds.Add((long)local.GetPlayerID());
        foreach (var p in zn.GetPeers())
        {
            ZDO peer = ZDOMan.instance.GetZDO(p.m_characterID);
            if (peer != null && SeaNet.Aboard(z, peer.GetPosition()))
                outIds.Add(peer.GetLong(ZDOVars.s_playerID));
        }
        return outIds;
    }
}

internal static class Stand
{
    /// <summary>
    /// Client-only state: the ship currently being channelled, and Time.time values for when the
    /// channel began, the last Use call and the last progress message.
    /// </summary>
    static SeaShip chan;
    static float chanStart, lastHold, lastMsg;

    internal static string HoverText(SeaShip s)
    {
        if (s == null || s.Z == null) return "";
        string powerName = ShipActions.PowerOf(s.Z);
        string key = "[<color=yellow><b>$KEY_Use</b></color>] ";
        if (powerName == null)
            return Localization.instance.Localize("Trophy stand\n" + key + "Mount a boss trophy (Ship's Ledger)");

        double now = SeaNet.Now;
        // The hover reads only the ZDO stamp, because the server's lastPower table lives in server
        // memory.
        double left = SailRules.PowerLeft(now, s.Z.GetLong(ZFigLast) / 1000d, StandCooldown.Value);
        // The power's name resolves through the status effect's localisation,
        // falling back to the raw name.
        string name = Util.Loc("$se_" + powerName.Substring(3).ToLowerInvariant() + "_name");
        // An unresolved token comes back still starting with "$", and the bare name is shown in
        // its place.
        if (name.StartsWith("$") || string.IsNullOrEmpty(name)) name = powerName.Substring(3);

        if (left > 0)
            return Localization.instance.Localize($"Trophy stand\n<color=#999180>{name}: quiet for {System.Math.Ceiling(left / 60d)} min</color>");
        return Localization.instance.Localize("Trophy stand\n" + (s.Anchored ? key + "Call " + name
            : $"[Hold <color=yellow><b>$KEY_Use</b></color>] Call {name} ({StandChannel.Value:0} s under way)"));
    }

    /// Client end of the channel: called from the Use handler, so a held key
    /// keeps it alive and letting go ends it.
    internal static bool Use(SeaShip s, bool hold)
    {
        ZDOID n = s.nview.GetZDO().m_uid;
        // With no trophy mounted, a tap opens the Fittings tab and held repeats do nothing. Both
        // return true, so the press counts as handled.
        if (ShipActions.PowerOf(s.Z) == null)
        {
            if (!hold) Ledger.Open(s, Ledger.Tab.Fittings);
            return true;
        }
        if (s.Anchored)
        {
            // At anchor, only the tap sends the call; held repeats are swallowed.
            if (!hold) SeaNet.Request(n, "power", "");   // instant call at anchor
            return true;
        }
        // Under way, every Use call refreshes lastHold. Only a change of ship starts a new channel
        // and sends powerstart, so holding on one ship sends it once.
        lastHold = Time.time;
        if (chan != s)
        {
            chan = s;
            chanStart = Time.time;
            SeaNet.Request(n, "powerstart", "");              // first message = start channel
        }
        return true;
    }

    /// Drops the channel once the key is let go; after StandChannel seconds
    /// of holding it sends the second message that completes the call.
    internal static void ClientTick()
    {
        if (chan == null) return;
        // !chan catches a destroyed ship object. If 0.6 s pass with no Use call, the key counts as
        // released and the channel is dropped without a message.
        if (!chan || Time.time - lastHold > 0.6f) { chan = null; return; }
        float need = StandChannel.Value;
        float held = Time.time - chanStart;
        // Progress is shown at most every 0.9 s, with the countdown rounded up, so 1.2 s left
        // reads "2".
        if (Time.time - lastMsg > 0.9f)
        {
            lastMsg = Time.time;
            Util.Msg(held < need ? $"Calling on the trophy... {Mathf.Ceil(need - held)}" : "The trophy answers", true);
        }
        // The server times the channel from its own powerstart record, which lands after
        // chanStart, so completion is sent 0.4 s past StandChannel. With StandChannel at 3, the
        // power request goes out after 3.4 s of holding.
        if (held >= need + 0.4f)
        {
            SeaNet.Request(chan.nview.GetZDO().m_uid, "power", "");  // completion second message
            chan = null;
        }
    }

    internal static void CliGift(long sender, string se, float a)
    {
        // Only gifts whose sender ConfigSync recognises as the server are applied.
        if (!ConfigSync.FromServer(sender)) return;   // spoofed gift: ignore
        Player p = Player.m_localPlayer;
        // Only effect names starting with "GP_" that ObjectDB knows are applied; the float
        // argument is ignored.
        if (p == null || string.IsNullOrEmpty(se) || !se.StartsWith("GP_")) return;
        if (ObjectDB.instance == null || ObjectDB.instance.GetStatusEffect(se.GetStableHashCode()) == null) return;
        ((Character)p).GetSEMan().AddStatusEffect(se.GetStableHashCode(), true, 0, 0f, (short)-1);
        Util.Msg("The figurehead's power washes over the crew", true);
    }
}
