/*
 * Runs a channelled teleport to the player's bed, driven by a Runner component added to the
 * plugin's object while the module is enabled. Runner.Update polls the cast key and tracks the
 * channel started by TryCast. It either cancels the channel or calls Complete, which teleports the
 * player and moves nearby tamed creatures. The channel's state lives in static fields shared by
 * Runner, the damage patch and the HUD-facing properties. The cooldown is stored in the player's
 * own data as a Unix time, so each character has its own.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules;

/// <summary>Hearthstone spell: a timed channel that teleports the player to their bed. Moving or a
/// landed hit cancels the channel. The finish brings nearby tamed creatures along.</summary>
public class HearthModule : Module
{
    /// <summary>
    /// Attached in OnEnable and destroyed in OnDisable; it drives both the key and the channel
    /// every frame.
    /// </summary>
    private class Runner : MonoBehaviour
    {
        private void Update()
        {
            HearthstoneItem.TickSlot();
            Player lp = Player.m_localPlayer;
            if (lp == null)
            {
                // Without a local player, any channel is dropped silently, so it cannot resume
                // later.
                Casting = false;
                return;
            }
            // The key is ignored while unbound, while typing, or while the settings panel is open.
            if (CastKey.Value != KeyCode.None && ZInput.GetKeyDown(CastKey.Value)
                && !Util.Typing() && !Ixrilio.UI.SettingsPanel.IsOpen)
            {
                TryCast();
            }
            if (!Casting)
            {
                return;
            }
            if (lp.IsDead())
            {
                Cancel(null);
                return;
            }
            // Vertical movement is ignored; only horizontal drift from the start point counts.
            Vector3 drift = lp.transform.position - startPos;
            drift.y = 0f;
            // There are two cancel rules: steering once the drift passes 0.3 m, or drift past 1.5
            // m even without input, such as when pushed.
            if ((lp.GetMoveDir().sqrMagnitude > 0.01f && drift.magnitude > 0.3f)
                || drift.magnitude > 1.5f)
            {
                Cancel("Hearth interrupted by moving");
                return;
            }
            // Progress is the elapsed time over the configured channel time: 4 s into a 10 s cast
            // gives 0.4.
            CastProgress = Mathf.Clamp01((Time.time - castStart) / CastSeconds.Value);
            if (CastProgress >= 1f)
            {
                Complete(lp);
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    private static class DamagePatch
    {
        /// <summary>
        /// Runs after damage is applied. Only a hit on the local player during a channel, with more
        /// than 0.01 total damage, cancels, so zero-damage hits do not.
        /// </summary>
        private static void Postfix(Character __instance, HitData hit)
        {
            try
            {
                if (Casting && __instance == Player.m_localPlayer && hit != null && hit.GetTotalDamage() > 0.01f)
                {
                    Cancel("Hearth interrupted!");
                }
            }
            catch { /* never destabilise the local player */ }
        }
    }

    private static ModOption<KeyCode> CastKey;
    private static ModOption<float> CooldownMinutes, CastSeconds, PetRadius;
    private static ModOption<bool> BringPets;
    private static ModOption<bool> KeyMigrated;
    /// <summary>
    /// Player-data key holding the Unix time at which the cooldown ends.
    /// </summary>
    private const string CooldownKey = "ixrilio_hearth_next";
    /// <summary>Public display helpers for the HUD.</summary>
    public static string KeyLabel => CastKey != null && CastKey.Value != KeyCode.None
        ? Ixrilio.UI.Theme.KeyName(CastKey.Value) : "";
    public static bool Casting { get; private set; }
    public static float CastProgress { get; private set; }
    public static float CastDuration => CastSeconds.Value;
    /// <summary>
    /// castStart is in Time.time seconds; startPos anchors the drift check.
    /// </summary>
    private static float castStart, startHealth;
    private static Vector3 startPos;

    public override string Name => "Hearth";
    public override string DisplayName => "Bifrost · Hearthstone";
    public override string Description =>
        "Hearthstone spell: every character knows it (no item). Press the Hearth key or click the Hearth button to channel home to your bed with tamed companions";

    protected override void BindOptions()
    {
        CastKey = Options.Bind(Name, "HearthKey", KeyCode.H,
            "Key that casts the Hearthstone spell (channel home to your bed)", false);
        // Records that the one-time default below has run, so a key cleared later is respected.
        KeyMigrated = Options.Bind(Name, "HearthKeyDefault141", false,
            "Internal: the Hearth key was given its new default once", false);
        CooldownMinutes = Options.Bind(Name, "CooldownMinutes", 60f, "Real-time cooldown in minutes (per character)", true, 1f, 1440f);
        CastSeconds = Options.Bind(Name, "CastSeconds", 10f, "Channel time; moving or taking damage interrupts", true, 2f, 30f);
        BringPets = Options.Bind(Name, "BringTamedCreatures", true, "Bring nearby tamed creatures and pets");
        PetRadius = Options.Bind(Name, "CompanionRadius", 15f, "Radius in meters for companions to come along", true, 2f, 40f);
    }

    protected override void OnEnable()
    {
        // Once only: an unbound Hearth key gets the default H.
        if (!KeyMigrated.Value)
        {
            if (CastKey.Value == KeyCode.None)
            {
                CastKey.Value = KeyCode.H;
            }
            // Set even when the key was already bound, so the check happens only once.
            KeyMigrated.Value = true;
        }
        Plugin.Instance.gameObject.AddComponent<Runner>();
    }

    protected override void OnDisable()
    {
        // Cancel with null ends a channel without a message.
        Cancel(null);
        var r = Plugin.Instance.GetComponent<Runner>();
        if (r) Object.Destroy(r);
    }

    public static float CooldownLeft
    {
        get
        {
            Player lp = Player.m_localPlayer;
            if (lp == null) return 0f;
            // A missing or unparseable value leaves t at 0, which means no cooldown. For example,
            // a stored end 3600 s ahead, read 1500 s later, leaves 2100 s.
            long.TryParse(Util.PlayerData(lp, CooldownKey, "0"), out long t);
            return Mathf.Max(0f, t - Util.UnixNow);
        }
    }
    /// <summary>
    /// The cooldown in seconds: the default 60 minutes is 3600.
    /// </summary>
    public static float CooldownTotal => CooldownMinutes.Value * 60f;

    public override IEnumerable<System.Type> PatchClasses()
    {
        // Adds the item and damage patch classes to the ones the base module supplies.
        return base.PatchClasses().Concat(new System.Type[] { typeof(HearthstoneItem.Patches), typeof(DamagePatch) });
    }

    /// <summary>Public entry for the HUD button: same rules as the key.</summary>
    public static void TryCast()
    {
        Player lp = Player.m_localPlayer;
        if (lp == null || lp.IsDead()) return;
        if (Casting)
        {
            // A press within 0.75 s of starting is ignored, and a later press cancels. Neither one
            // starts a new channel.
            if (Time.time - castStart > 0.75f) Cancel("Hearth cancelled");
            return;
        }
        PlayerProfile prof = Game.instance?.GetPlayerProfile();
        // Checked here and again at completion, because the bed can go away during the channel.
        if (prof == null || !prof.HaveCustomSpawnPoint())
        {
            Util.Msg("You have no bed to return to. Sleep in a bed first.", true);
            return;
        }
        float cd = CooldownLeft;
        if (cd > 0f)
        {
            Util.Msg("Hearth is on cooldown (" + FormatTime(cd) + ")", true);
            return;
        }
        // A channel cannot begin while teleporting, placing, swimming or on a ship.
        if (lp.IsTeleporting() || lp.InPlaceMode() || lp.IsSwimming() || Ship.GetLocalShip() != null)
        {
            Util.Msg("You can't hearth right now", true);
            return;
        }
        Casting = true;
        castStart = Time.time;
        startHealth = lp.GetHealth();
        startPos = lp.transform.position;
        CastProgress = 0f;
        Util.Msg("Channeling Hearth…", false);
    }

    private static void Cancel(string why)
    {
        if (!Casting) return;
        Casting = false;
        CastProgress = 0f;
        if (why != null) Util.Msg(why, true);
    }

    public static string FormatTime(float s)
    {
        // Rounds up to whole minutes: 59 s shows 1m and 61 s shows 2m. 3700 s is 62 minutes, shown
        // as 1h 2m.
        int minutes = Mathf.CeilToInt(s / 60f);
        if (minutes < 60)
        {
            return $"{minutes}m";
        }
        return $"{minutes / 60}h {minutes % 60}m";
    }

    private static void Complete(Player p)
    {
        // The channel ends before any check, so a failed finish below needs a fresh cast.
        Casting = false;
        CastProgress = 0f;
        PlayerProfile prof = Game.instance.GetPlayerProfile();
        if (!prof.HaveCustomSpawnPoint())
        {
            Util.Msg("Your bed is gone.", true);
            return;
        }
        Vector3 dest = prof.GetCustomSpawnPoint();
        var companions = new List<Character>();
        if (BringPets.Value)
        {
            var found = new List<Character>();
            // Companions are gathered around the start position before the player moves.
            Character.GetCharactersInRange(p.transform.position, PetRadius.Value, found);
            foreach (var c in found)
            {
                // Only living, tamed non-players other than the caster qualify.
                if (c != p && c.IsTamed() && !c.IsPlayer() && !c.IsDead())
                {
                    companions.Add(c);
                }
            }
        }
        // The player lands half a metre above the spawn point. On failure, no cooldown is set and
        // no companion moves.
        if (!p.TeleportTo(dest + Vector3.up * 0.5f, p.transform.rotation, true))
        {
            Util.Msg("Hearth failed, try again", true);
            return;
        }
        // Cooldown starts only on a real success, and is per character.
        Util.SetPlayerData(p, CooldownKey, (Util.UnixNow + (long)CooldownTotal).ToString());
        for (int i = 0; i < companions.Count; i++)
        {
            MovePet(companions[i], dest, i, companions.Count);
        }
        if (companions.Count > 0)
        {
            Util.Msg($"Your {companions.Count} companion(s) follow you home", false);
        }
    }

    private static void MovePet(Character c, Vector3 dest, int i, int n)
    {
        var nv = c.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid())
        {
            return;
        }
        // Ownership is claimed before the ZDO position is written below.
        nv.ClaimOwnership();
        // Companions are spread evenly around the bed: with four, the angles are 0, 90, 180 and
        // 270 degrees.
        float angle = i / (float)Mathf.Max(1, n) * Mathf.PI * 2f;
        // Integer division widens the ring every six companions: indices 0–5 sit 2.5 m out and
        // 6–11 sit 3 m out.
        float ring = 2.5f + 0.5f * (i / 6);
        Vector3 target = dest + new Vector3(Mathf.Cos(angle) * ring, 1f, Mathf.Sin(angle) * ring);
        var rb = c.GetComponent<Rigidbody>();
        if (rb != null)
        {
            // The body, transform and network object all get the same target, 1 m above the bed's
            // height, and the old velocity is cleared.
            rb.linearVelocity = Vector3.zero;
            rb.position = target;
        }
        c.transform.position = target;
        nv.GetZDO().SetPosition(target);
    }
}
