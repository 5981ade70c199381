/*
 * Gives every character a channelled spell that teleports them to their bed spawn point, together
 * with nearby tamed creatures, behind a real-time cooldown. TryCast only records the starting
 * state. The Runner component then advances CastProgress each frame and cancels on movement or
 * death, while the ApplyDamage postfix cancels on damage; at full progress it calls Complete.
 * Complete chooses by role: a remote client asks the server over routed RPCs and waits for CliAns,
 * a server decides itself through SrvDecide, and otherwise the character's own stored time is
 * used. The server keeps next-allowed times per identity in a per-world file and records a Grant,
 * so a teleport that never starts can have its charge handed back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixrilio.Core;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Modules;

public class HearthModule : Module
{
    /// <summary>
    /// Static so the static cast, RPC and patch methods can read them; all are assigned in
    /// BindOptions.
    /// </summary>
    static ModOption<KeyCode> CastKey;
    static ModOption<float> CooldownMinutes, CastSeconds, PetRadius;
    static ModOption<bool> BringPets;
    static ModOption<bool> KeyMigrated;

    /// <summary>
    /// Player-data key whose value is the Unix time, as a decimal string, at which this character
    /// may hearth again.
    /// </summary>
    const string CooldownKey = "ixrilio_hearth_next";
    /// <summary>
    /// Written by TryCast; Runner measures channel progress from castStart using scaled Time.time.
    /// </summary>
    static float castStart, startHealth;
    static Vector3 startPos;

    public override string Name => "Hearth";
    public override string DisplayName => "Bifrost · Hearthstone";
    public override string Description => "Hearthstone spell: every character knows it (no item). Press the Hearth key or click the Hearth button to channel home to your bed with tamed companions";
    protected override void BindOptions()
    {
        CastKey = Options.Bind(Name, "HearthKey", KeyCode.H,
            "Key that casts the Hearthstone spell (channel home to your bed)");
        // key default moved from unbound to H in v1.1.41: existing players are
        // still on the old default, so this releases unchanged configs once
        KeyMigrated = Options.Bind(Name, "HearthKeyDefault141", false,
            "Internal: the Hearth key was given its new default once");
        // The flag is stored as true right after the call, so the migration from the old unbound
        // default runs once per config.
        if (!KeyMigrated.Value) { DefaultMigration.Apply(CastKey, KeyCode.None, "1.1.41", "Key141"); KeyMigrated.Value = true; }
        // CooldownTotal turns this into seconds, e.g. the default 60 gives 3600; the range allows
        // up to 1440 minutes, a full day.
        CooldownMinutes = Options.Bind(Name, "CooldownMinutes", 60f, "Real-time cooldown in minutes (per character)", true,
            min: 1, max: 1440);
        CastSeconds = Options.Bind(Name, "CastSeconds", 10f, "Channel time; moving or taking damage interrupts", true,
            min: 2, max: 30);
        BringPets = Options.Bind(Name, "BringTamedCreatures", true, "Bring nearby tamed creatures and pets", true);
        PetRadius = Options.Bind(Name, "CompanionRadius", 15f, "Radius in meters for companions to come along", true, min: 2, max: 40);
    }
    protected override void OnEnable()
    {
        // The RPC handlers SrvReq and SrvRefundReq check Instance.Active, so it must be set before
        // Register.
        Instance = this;
        Register();
        // Runner's Update drives key input and the channel; OnDisable destroys it again.
        Plugin.Instance.gameObject.AddComponent<Runner>();
    }
    static ZRoutedRpc regFor;
    /// <summary>
    /// regFor remembers which ZRoutedRpc instance already has the handlers, so repeated calls from
    /// OnEnable and both Start patches register once per instance. A null instance registers
    /// nothing and is retried later.
    /// </summary>
    static void Register()
    {
        var rr = ZRoutedRpc.instance;
        if (rr == null || rr == regFor) return;
        regFor = rr;
        rr.Register(RpcReq, new Action<long>(SrvReq));
        rr.Register<bool, long>(RpcAns, CliAns);
        rr.Register(RpcRefund, new Action<long>(SrvRefundReq));
    }
    protected override void OnDisable()
    {
        // Cancels first so Casting is not left true once the Runner that would advance it is gone.
        Cancel();
        var r = Plugin.Instance.GetComponent<Runner>();
        if (r) UnityEngine.Object.Destroy(r);
    }

    public override IEnumerable<Type> PatchClasses() =>
        base.PatchClasses().Concat(new[] { typeof(HearthstoneItem.Patches) });

    [HarmonyPatch]
    static class NetPatch
    {
        // srvNext is loaded per world; on a new world it has to be re-read
        [HarmonyPostfix, HarmonyPatch(typeof(Game), "Start")]
        static void GameStart() { srvNext = null; Register(); }
        /// <summary>
        /// A new session can bring a new ZRoutedRpc instance, which fails the regFor comparison and
        /// gets the handlers again.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Start")]
        static void NetStart() { srvNext = null; Register(); }
    }

    /// <summary>
    /// A missing or unparsable value leaves v at 0, which gives no cooldown. Example: stored 1000
    /// with now at 400 gives 600 seconds left.
    /// </summary>
    public static float CooldownLeft
    {
        get
        {
            var p = Player.m_localPlayer;
            if (p == null) return 0;
            long.TryParse(Util.PlayerData(p, CooldownKey, "0"), out long v);
            return Mathf.Max(0, v - Util.UnixNow);
        }
    }
    public static float CooldownTotal => CooldownMinutes.Value * 60f;
    /// <summary>
    /// Set by Complete; cleared by CliAns, or by Runner after 6 unscaled seconds without an answer.
    /// </summary>
    static bool asking; // answer from the server is awaited

    /// <summary>
    /// During a channel, a second press cancels only after the first 0.75 seconds. Otherwise the
    /// checks run in order: bed, cooldown, player state, teleportability. Nothing is teleported or
    /// charged here.
    /// </summary>
    public static void TryCast()
    {
        Player p = Player.m_localPlayer;
        if (p == null || p.IsDead()) return;
        if (Casting)
        {
            if (Time.time - castStart > 0.75f) Cancel("Hearth cancelled");
            return;
        }
        PlayerProfile prof = Game.instance?.GetPlayerProfile();
        if (prof == null || !prof.HaveCustomSpawnPoint()) { Util.Msg("You have no bed to return to. Sleep in a bed first."); return; }
        float cd = CooldownLeft;
        if (cd > 0) { Util.Msg($"Hearth is on cooldown ({FormatTime(cd)})"); return; }
        if (p.IsTeleporting() || p.InPlaceMode() || p.IsSwimming() || Ship.GetLocalShip() != null)
        { Util.Msg("You can't hearth right now"); return; }
        if (!p.IsTeleportable()) { p.Message(MessageHud.MessageType.Center, "$msg_noteleport"); return; }
        Casting = true; castStart = Time.time; startHealth = p.GetHealth();
        startPos = p.transform.position; CastProgress = 0;
        Util.Msg("Channeling Hearth…", false);
    }
    public static bool Casting { get; private set; }
    public static float CastProgress { get; private set; }
    public static float CastDuration => CastSeconds.Value;
    public static string KeyLabel => CastKey != null && CastKey.Value != KeyCode.None ? UI.Theme.KeyName(CastKey.Value) : "";
    /// <summary>
    /// Returns early when not casting, so callers may call it freely; a null reason cancels
    /// silently.
    /// </summary>
    static void Cancel(string why = null) { if (!Casting) return; Casting = false; CastProgress = 0; if (why != null) Util.Msg(why); }
    /// <summary>
    /// Rounds up to whole minutes: 59 s gives "1m", 3600 s gives "1h 0m", 3700 s gives 62 minutes,
    /// shown as "1h 2m".
    /// </summary>
    public static string FormatTime(float s)
    {
        int m = Mathf.CeilToInt(s / 60);
        return m < 60 ? $"{m}m" : $"{m / 60}h {m % 60}m";
    }

    /// <summary>
    /// Clears Casting first so Runner does not call again next frame. It rechecks the bed and
    /// teleportability, since both may have changed during the channel.
    /// </summary>
    static void Complete(Player p)
    {
        Casting = false;
        CastProgress = 0;
        if (!Game.instance.GetPlayerProfile().HaveCustomSpawnPoint()) { Util.Msg("Your bed is gone."); return; }
        if (!p.IsTeleportable()) { p.Message(MessageHud.MessageType.Center, "$msg_noteleport"); return; }
        // world: the cooldown lives on the server, as many clients could otherwise pass it
        if (ConfigSync.IsRemoteClient && ConfigSync.ReceivedFromServer && ZRoutedRpc.instance != null)
        {
            // A request already in flight is not sent twice.
            if (asking) return;
            asking = true;
            askedAt = Time.unscaledTime;
            var srv = ZNet.instance.GetServerPeer();
            if (srv == null) { asking = false; Util.Msg("Hearth failed, try again"); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(srv.m_uid, RpcReq);
            Util.Msg("Hearth: asking the server…", false);
            return;
        }
        if (ConfigSync.IsServer)
        {
            // The host passes its own session ID, which SrvWho keys as "host".
            long nx = SrvDecide(ZDOMan.GetSessionID(), out bool ok);
            if (!ok)
            {
                // Copies the server's time locally, so CooldownLeft and the message agree.
                SetLocalNext(p, nx);
                Util.Msg($"Hearth is on cooldown ({FormatTime(Mathf.Max(0, nx - Util.UnixNow))})");
                return;
            }
            // SrvDecide has already stored the charge; a failed teleport restores the earlier
            // value through the recorded Grant.
            if (!Go(p, nx)) SrvRefund(ZDOMan.GetSessionID());
            return;
        }
        // Neither server nor synced remote client: the character's own stored cooldown, already
        // checked in TryCast, applies.
        Go(p, Util.UnixNow + (long)CooldownTotal);
    }

    /// <summary>
    /// Returns false before anything is charged locally; SetLocalNext runs only after TeleportTo
    /// succeeds. Callers use the result to ask for a refund. Companions are gathered around the
    /// starting position before the player leaves.
    /// </summary>
    static bool Go(Player p, long next)
    {
        var prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (p == null || p.IsDead() || prof == null || !prof.HaveCustomSpawnPoint()) return false;
        // state may have changed during the answer (combat, a boss teleport, …)
        if (!p.IsTeleportable()) { p.Message(MessageHud.MessageType.Center, "$msg_noteleport"); return false; }
        Vector3 dest = prof.GetCustomSpawnPoint();
        var pets = new List<Character>();
        if (BringPets.Value)
        {
            var all = new List<Character>();
            Character.GetCharactersInRange(p.transform.position, PetRadius.Value, all);
            foreach (var c in all)
            {
                if (c == p || !c.IsTamed() || c.IsPlayer() || c.IsDead()) continue;
                var tm = c.GetComponent<Tameable>();
                var znv = c.GetComponent<ZNetView>();
                if (tm != null && TamerModule.IsSummon(tm, znv)) continue;   // spirits return on their own
                if (!TamerModule.BagTeleportable(c, false)) { Util.Msg($"{c.GetHoverName()} stays behind: its saddle bag holds items that can't go through portals"); continue; }
                pets.Add(c);
            }
        }
        // Half a meter above the spawn point; a false result leaves the cooldown untouched.
        if (!p.TeleportTo(dest + Vector3.up * 0.5f, p.transform.rotation, true))
            { Util.Msg("Hearth failed, try again"); return false; }
        SetLocalNext(p, next);
        for (int i = 0; i < pets.Count; i++) MovePet(pets[i], dest, i, pets.Count);
        if (pets.Count > 0) Util.Msg($"Your {pets.Count} companion(s) follow you home", false);
        return true;
    }

    // ---------- the cooldown is kept by the server (earls create a new world
    // from the host's save, so a single player's own data is a second hearth)

    const string RpcReq = "HF_HearthReq", RpcAns = "HF_HearthAns";
    const string RpcRefund = "HF_HearthRefund";
    /// <summary>
    /// Keyed like srvNext; each entry is removed on the first refund attempt, so a grant refunds at
    /// most once.
    /// </summary>
    static readonly Dictionary<string, Grant> srvGrant = new Dictionary<string, Grant>();

    // a cooldown is given back when the hearth did not finish: the cast is
    // interruptible up to the last frame, which used to spend a full hour for
    // nothing
    struct Grant { public long prev; public float at; public Vector3 pos; }

    /// <summary>
    /// Order matters: identity, grant lookup and removal, current position, then AuditRules judges
    /// elapsed real time and distance moved before the old value is restored and saved.
    /// </summary>
    static void SrvRefund(long sender)
    {
        if (!ConfigSync.IsServer || srvNext == null) return;
        string who = SrvWho(sender);
        if (who == null || !srvGrant.TryGetValue(who, out Grant g)) return;
        srvGrant.Remove(who);
        if (!SrvPos(sender, out Vector3 pos)) return;
        if (!AuditRules.HearthRefundOk(Time.realtimeSinceStartup - g.at,
            Vector3.Distance(pos, g.pos))) return;   // moved away mid-cast: gave up
        // A prev of 0 means no earlier entry existed, so the key is removed rather than stored as
        // 0.
        if (g.prev > 0) srvNext[who] = g.prev; else srvNext.Remove(who);
        SrvSave();
        // Logs the part after the first '|'; without one, IndexOf gives -1 and the whole key is
        // printed.
        Plugin.Log.LogInfo($"[Hearth] {who.Substring(who.IndexOf('|') + 1)}: teleport did not start, cooldown given back");
    }

    /// <summary>
    /// For the host the local player's position is used; for a peer, the reference position it last
    /// reported. False when neither is available.
    /// </summary>
    static bool SrvPos(long sender, out Vector3 pos)
    {
        pos = Vector3.zero;
        if (sender == ZDOMan.GetSessionID())
        {
            Player lp = Player.m_localPlayer;
            if (lp == null) return false;
            pos = lp.transform.position;
            return true;
        }
        var peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
        if (peer == null) return false;
        pos = peer.m_refPos;
        return true;
    }
    /// <summary>
    /// Null means not yet loaded; srvWorld names the world the dictionary belongs to.
    /// </summary>
    static Dictionary<string, long> srvNext;
    static string srvWorld;
    static string SrvFile(string world) => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "Ixrilio",
        "hearth-cooldowns-" + SafeName(world) + ".txt");
    /// <summary>
    /// Null becomes empty, and each invalid file-name character becomes '_', e.g. "My:World" gives
    /// "My_World".
    /// </summary>
    static string SafeName(string s)
    {
        s = s ?? "";
        foreach (char c in System.IO.Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }
    /// <summary>
    /// A fresh dictionary is assigned before reading, so a missing file or a read failure leaves an
    /// empty table instead of stale data.
    /// </summary>
    static void SrvLoad()
    {
        string w = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
        if (srvNext != null && srvWorld == w) return;
        srvWorld = w; srvNext = new Dictionary<string, long>();
        try
        {
            string f = SrvFile(w);
            if (System.IO.File.Exists(f)) srvNext = AuditRules.HearthParse(System.IO.File.ReadAllText(f));
        }
        catch (Exception e) { Plugin.Log.LogWarning("[Hearth] cooldown file: " + e.Message); }
    }
    /// <summary>
    /// Rewrites the whole table with the current time; failures are only logged, so the decision
    /// already made still stands.
    /// </summary>
    static void SrvSave()
    {
        try
        {
            string f = SrvFile(srvWorld);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(f));
            if (!TradeFiles.Write(f, AuditRules.HearthFormat(srvNext, Util.UnixNow), out string err))
                Plugin.Log.LogWarning("[Hearth] next-time file not written: " + err);
        }
        catch (Exception e) { Plugin.Log.LogWarning("[Hearth] cooldown file: " + e.Message); }
    }
    /// <summary>
    /// The host is keyed by "host" plus its player name, and peers by socket host name plus player
    /// name. Null when the host name cannot be read, which SrvDecide treats as a refusal.
    /// </summary>
    static string SrvWho(long sender)
    {
        var nz = ZNet.instance;
        if (nz == null) return null;
        if (sender == ZDOMan.GetSessionID())
            return AuditRules.HearthKey("host", Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "");
        var peer = nz.GetPeer(sender);
        if (peer == null) return null;
        string host = null;
        try { host = peer.m_socket?.GetHostName(); } catch (Exception ex) { Diag.Quiet("HearthModule:172", ex); }
        return string.IsNullOrEmpty(host) ? null : AuditRules.HearthKey(host, peer.m_playerName);
    }

    // when this character may hearth again; ok tells whether it may go now
    // (and marks the attempt)
    static long SrvDecide(long sender, out bool ok)
    {
        SrvLoad();
        ok = false;
        string who = SrvWho(sender);
        long now = Util.UnixNow;
        // Unknown identity: refused with a retry time one minute ahead, and nothing is stored.
        if (who == null) return now + 60;
        srvNext.TryGetValue(who, out long next);
        if (!AuditRules.HearthReady(now, next)) return next;
        long prev = next;
        // The charge is stored and saved before the client teleports; the Grant below lets it be
        // reversed.
        next = AuditRules.HearthNext(now, CooldownTotal);
        srvNext[who] = next;
        SrvSave();
        ok = true;
        // remember where the teleport starts, so a refund (if it never starts)
        // is only given to the same character
        if (SrvPos(sender, out Vector3 at)) srvGrant[who] = new Grant { prev = prev,
            at = Time.realtimeSinceStartup, pos = at };
        else srvGrant.Remove(who);
        Plugin.Log.LogInfo($"[Hearth] {who.Substring(who.IndexOf('|') + 1)} hearths home; next at {next}");
        return next;
    }
    static void SrvReq(long sender)
    {
        if (!ConfigSync.IsServer || Instance == null || !Instance.Active) return;
        long next = SrvDecide(sender, out bool ok);
        // Answers the same sender with the decision and the next-allowed time.
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAns, ok, next);
    }
    // the server's answer: on a refusal its cooldown is taken over, so the time
    // the player sees is right (a server with an older Ixrilio never answers;
    // then this character's own cooldown decides, see Runner)
    static void CliAns(long sender, bool ok, long next)
    {
        // Once Runner's six-second fallback has cleared asking, a late answer is dropped here.
        if (!ConfigSync.FromServer(sender) || !asking) return;   // a stale or forged answer: keep waiting
        asking = false;
        Player p = Player.m_localPlayer;
        if (p == null) return;
        if (!ok) { SetLocalNext(p, next); Util.Msg($"Hearth is on cooldown ({FormatTime(Mathf.Max(0, next - Util.UnixNow))})"); return; }
        if (!Go(p, next))   // moved away during the answer: put the cooldown back
        {
            var srv = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            // The server acts on this only if SrvDecide left a grant for this identity.
            if (srv != null) ZRoutedRpc.instance.InvokeRoutedRPC(srv.m_uid, RpcRefund);
        }
    }
    static void SrvRefundReq(long sender)
    {
        // the gift is only granted where SrvDecide set it up first
        if (ConfigSync.IsServer && Instance != null && Instance.Active) SrvRefund(sender);
    }

    /// <summary>
    /// Read only while asking is true, which always sets it first.
    /// </summary>
    static float askedAt = -100;
    static void SetLocalNext(Player p, long next)
    {
        if (p != null)
            Util.SetPlayerData(p, CooldownKey, next.ToString());
    }

    /// <summary>
    /// Spreads companions on a circle around the bed at angle i/n·2π; with n = 4, pet 1 sits at
    /// π/2. Integer division puts pets 0–5 at 2.5 m and 6–11 at 3 m, all 1 m up. Ownership is
    /// claimed before the ZDO position is written, and Rigidbody velocity is zeroed so the pet does
    /// not keep its old motion.
    /// </summary>
    static void MovePet(Character c, Vector3 dest, int i, int n)
    {
        var znv = c.GetComponent<ZNetView>();
        if (znv == null || !znv.IsValid()) return;
        znv.ClaimOwnership();
        float ang = (float)i / Mathf.Max(1, n) * Mathf.PI * 2f;
        float dist = 2.5f + 0.5f * (i / 6);
        Vector3 pos = dest + new Vector3(Mathf.Cos(ang) * dist, 1f, Mathf.Sin(ang) * dist);
        var rb = c.GetComponent<Rigidbody>();
        if (rb != null) { rb.linearVelocity = Vector3.zero; rb.position = pos; }
        c.transform.position = pos;
        znv.GetZDO().SetPosition(pos);
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    static class DamagePatch
    {
        /// <summary>
        /// Any hit above 0.01 total damage on the local player cancels; exceptions are swallowed so
        /// the game's damage path continues.
        /// </summary>
        static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                if (Casting && __instance == Player.m_localPlayer && hit != null && hit.GetTotalDamage() > 0.01f)
                    Cancel("Hearth interrupted!");
            }
            catch (Exception e) { Diag.Quiet("HearthModule:240", e); }
        }
    }
    static HearthModule Instance;

    /// <summary>Ticks the Hearth slot, reads the Hearth key, falls back when the server
    /// does not answer and drives the channel until it completes or is interrupted.</summary>
    class Runner : MonoBehaviour
    {
        /// <summary>
        /// The slot ticks even without a player; with no player, Casting is cleared. The key is
        /// ignored while typing or with settings open. The fallback uses unscaled time and
        /// teleports only when the local cooldown is zero.
        /// </summary>
        void Update()
        {
            HearthstoneItem.TickSlot();
            Player p = Player.m_localPlayer;
            if (p == null) { Casting = false; return; }
            KeyCode key = CastKey.Value;
            if (key != KeyCode.None && ZInput.GetKeyDown(key) && !Util.Typing() && !UI.SettingsPanel.IsOpen)
                TryCast();
            // a server that never answers (an older Ixrilio, or no manager) falls back to
            // this character's own cooldown instead of leaving the player waiting
            if (asking && Time.unscaledTime - askedAt > 6)
            {
                asking = false;
                Plugin.Log.LogWarning("[Hearth] the server did not answer the cooldown check (older Ixrilio there?); used this character's own cooldown");
                if (CooldownLeft <= 0) Go(p, Util.UnixNow + (long)CooldownTotal);
            }
            if (!Casting) return;
            if (p.IsDead()) { Cancel(); return; }
            // Horizontal drift only: more than 0.3 m while move input is held, or more than 1.5 m
            // from any cause, cancels.
            Vector3 d = p.transform.position - startPos; d.y = 0;
            if ((p.GetMoveDir().sqrMagnitude > 0.01f && d.magnitude > 0.3f) || d.magnitude > 1.5f)
                { Cancel("Hearth interrupted by moving"); return; }
            // With a 10 s channel, 4 s elapsed gives 0.4.
            CastProgress = Mathf.Clamp01((Time.time - castStart) / CastSeconds.Value);
            if (CastProgress >= 1) Complete(p);
        }
    }
}
