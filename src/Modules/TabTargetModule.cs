/*
 * Lets the local player pick a hostile character in front of the camera as a target and keeps it
 * in the static Current, which a per-frame Runner component and two Harmony patches share.
 * Enabling the module adds the Runner to the plugin's GameObject. Each frame the Runner reads
 * keys, cycles or drops the target, drops it when it becomes invalid or stays out of sight, and
 * redraws a ground ring. The patches read Current to turn the player's look yaw toward the target
 * during small mouse movement, and to face it at the start of melee attacks. Set is the only place
 * Current is assigned, and it also resets the sight timer and the ring's visibility.
 */
#nullable disable
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules;

/// <summary>
/// Warband-HUD-style targeting: tap a key to cycle nearby hostiles, with a world ring and
/// optional soft lock camera tracking. Melee facing is opt-in.
/// </summary>
public class TabTargetModule : Module
{
    public override string Name => "TabTarget";
    public override string DisplayName => "Warband HUD · Targeting";
    public override string Description => "Cycle hostile targets with a key; target ring, target frame, optional soft lock";

    static ModOption<KeyCode> TargetKey;
    static ModOption<KeyboardShortcut> ClearShortcut; // Shift+CapsLock drops the target
    static ModOption<float> Range, TrackSpeed;
    static ModOption<bool> SoftLock, FaceMelee, Ring;

    public static Character Current { get; private set; }

    protected override void BindOptions()
    {
        TargetKey = Options.Bind(Name, "TargetKey", KeyCode.BackQuote, "Cycle to the next hostile target (Shift = previous). Default ` (backquote); vanilla's console is F5 and Tab is the inventory key");
        // One-time migration: an unset TargetKey gets the backquote default.
        var dflt = Options.Bind(Name, "TargetKeyDefault1143", false, "Internal: TargetKey default migrated to backquote");
        // Runs only while the flag is false and then sets it, so a key the user later clears to
        // None stays None.
        if (!dflt.Value)
        {
            if (TargetKey.Value == KeyCode.None) { TargetKey.Value = KeyCode.BackQuote; Plugin.Log.LogInfo("[Target] TargetKey set to ` (backquote), the new default"); }
            dflt.Value = true;
        }
        // Clear: drop the current enemy target (ring, soft lock). The same shortcut also
        // empties the Runeforge / Dye window's chosen-item box while those windows are open.
        ClearShortcut = KeyMigrate.Shortcut(Name, "DropTargetShortcut", new(KeyCode.CapsLock, [KeyCode.LeftShift]),
            "ClearTargetKey", KeyCode.None,
            "Drop target: clears the current enemy target (ring, target frame, soft lock) and, while the Runeforge or Dye panel is open, empties its chosen-item box. Default Shift+CapsLock (Esc also drops the enemy target)");
        Range = Options.Bind(Name, "Range", 30f, "Targeting range (m)", min: 10f, max: 60f);
        Ring = Options.Bind(Name, "GroundRing", true, "Show a subtle ring under the target");
        SoftLock = Options.Bind(Name, "SoftLock", false, "Camera gently tracks the target");
        TrackSpeed = Options.Bind(Name, "SoftLockSpeed", 60f, "Soft lock turn speed (degrees per second)", min: 15f, max: 180f);
        FaceMelee = Options.Bind(Name, "MeleeFacesTarget", false, "Melee attacks turn you to face the target (never aims bows or magic)");
    }

    protected override void OnEnable() => Plugin.Instance.gameObject.AddComponent<Runner>();
    protected override void OnDisable()
    {
        // Clears the target first so the ring hides and the patches, which check Current, stop
        // acting.
        Set(null);
        var r = Plugin.Instance.GetComponent<Runner>();
        if (r) Object.Destroy(r);
    }

    // --- targeting ---

    static int losMask;
    /// <summary>
    /// The mask is built on first use, with 0 meaning not yet built. Linecast is true when geometry
    /// blocks the line, so the negation means a clear line from the player's eyes to the target's
    /// center.
    /// </summary>
    static bool Los(Player p, Character c) =>
        !Physics.Linecast(p.GetEyePoint(), c.GetCenterPoint(), losMask == 0 ? losMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small") : losMask);

    /// <summary>
    /// Range is in meters from the player's position. The same check with a 1.25x range decides
    /// whether an existing target is kept.
    /// </summary>
    static bool Valid(Player p, Character c, float range) =>
        c != null && c != p && !c.IsDead() && BaseAI.IsEnemy(p, c) && Vector3.Distance(p.transform.position, c.transform.position) <= range;

    // Cycle is camera-aware: only targets roughly in front of the camera count, nearest
    // first, so successive presses sweep the fight instead of flicking to mobs behind you.
    static void Cycle(Player p, bool back)
    {
        var cam = GameCamera.instance; if (cam == null) return;
        // Flattening the camera forward onto the horizontal plane keeps camera pitch from
        // affecting the cone test.
        var fwd = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
        // Angles under 80 degrees on either side of the flattened forward give a 160 degree sweep.
        var inCone = Character.GetAllCharacters()
            .Where(c => Valid(p, c, Range.Value)
                && Vector3.Angle(fwd, Vector3.ProjectOnPlane(c.transform.position - p.transform.position, Vector3.up)) < 80f
                && Los(p, c))
            .OrderBy(c => Vector3.Distance(p.transform.position, c.transform.position))
            .ToList();
        // An empty cone clears any current target rather than keeping one behind the camera.
        if (inCone.Count == 0) { Set(null); return; }
        var i = Current != null ? inCone.IndexOf(Current) : -1;
        // With no current target in the list, forward picks the nearest and Shift picks the
        // farthest. Otherwise it wraps: with 3 targets and Current at index 0, back gives (0 - 1 +
        // 3) % 3 = 2.
        i = i < 0 ? (back ? inCone.Count - 1 : 0) : (i + (back ? -1 : 1) + inCone.Count) % inCone.Count;
        Set(inCone[i]);
    }

    static void Set(Character c)
    {
        Current = c;
        // A new target gets a fresh 2 s sight grace period.
        lostLosAt = -1f;
        // Only toggles an existing ring; UpdateRing creates it on demand.
        if (ringGo != null) ringGo.SetActive(c != null && Ring.Value);
    }
    static float lostLosAt = -1f;

    // --- world ring ---

    static GameObject ringGo;
    static LineRenderer ring;
    static void UpdateRing()
    {
        if (Current == null || !Ring.Value) { if (ringGo) ringGo.SetActive(false); return; }
        if (ringGo == null)
        {
            ringGo = new GameObject("HF_TargetRing");
            // The ring object persists across scene loads and is reused for every target.
            Object.DontDestroyOnLoad(ringGo);
            ring = ringGo.AddComponent<LineRenderer>();
            ring.loop = true; ring.positionCount = 40; ring.useWorldSpace = true;
            ring.material = ShaderPick.Mat("Sprites/Default");
            ring.widthMultiplier = 0.06f;
            ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; ring.receiveShadows = false;
            UI.RingFx.Style(ring, 0.09f, true, 2f * Mathf.PI);
        }
        ringGo.SetActive(true);
        // Sized to the target's body radius.
        float r = Mathf.Clamp(Current.GetRadius() * 1.3f, 0.6f, 6f);
        var at = Current.transform.position;
        UI.RingFx.Fit(ring, 0.09f, 2f * Mathf.PI * r);
        var boss = Current.IsBoss();
        // Bosses get a magenta ring and other targets get red.
        ring.startColor = ring.endColor = boss ? new Color(1f, 0.45f, 0.9f, 0.75f) : new Color(1f, 0.3f, 0.2f, 0.7f);
        for (int i = 0; i < 40; i++)
        {
            // 40 points spaced 9 degrees apart, lifted 0.08 m above the target's position. Loop
            // closes the last point back to the first.
            var a = i / 40f * Mathf.PI * 2f;
            ring.SetPosition(i, at + new Vector3(Mathf.Cos(a) * r, 0.08f, Mathf.Sin(a) * r));
        }
    }

    // Bows, crossbows, magic and projectile attacks (or no weapon) never get melee facing.
    static bool Ranged(ItemDrop.ItemData w) =>
        w == null || w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
        || w.m_shared.m_skillType == Skills.SkillType.Crossbows
        || w.m_shared.m_skillType == Skills.SkillType.ElementalMagic
        || w.m_shared.m_skillType == Skills.SkillType.BloodMagic
        || w.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile;

    /// <summary>
    /// Accessor for Character's m_lookYaw field; both patches write the player's look direction
    /// through it.
    /// </summary>
    static readonly AccessTools.FieldRef<Character, Quaternion> yawF = AccessTools.FieldRefAccess<Character, Quaternion>("m_lookYaw");

    class Runner : MonoBehaviour
    {
        void Update()
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead())
            {
                // UpdateRing still runs so the ring hides when the player is missing or dead.
                if (Current != null) Set(null);
                UpdateRing();
                return;
            }
            // While text input, the console or chat has focus, the target keys are ignored so
            // typed characters do not act on the target.
            var typing = Util.Typing() || Console.IsVisible() || Chat.instance != null && Chat.instance.HasFocus();
            // The clear shortcut is checked outside the inventory/menu guard, so it also works
            // while the Runeforge or Dye panels are open.
            if (!typing && KeyMigrate.Down(ClearShortcut.Value))
            {
                var dropped = Current != null;
                if (dropped) Set(null);
                if (RuneforgeModule.Window.DropTarget()) dropped = true;
                if (DyeModule.Panel.DropPick()) dropped = true;
                // The message appears only if at least one of the three drops actually removed
                // something.
                if (dropped) Util.Msg("Target dropped", false);
            }
            if (!typing && !InventoryGui.IsVisible() && !Menu.IsVisible())
            {
                if (TargetKey.Value != KeyCode.None && Input.GetKeyDown(TargetKey.Value))
                    Cycle(p, Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                if (Current != null && Input.GetKeyDown(KeyCode.Escape)) Set(null);
            }
            // Drop the target once it leaves 1.25x range, dies, or stays out of sight for 2 s.
            if (Current != null)
            {
                // With the default 30 m range, a held target is kept out to 37.5 m, so it does not
                // flicker off at the edge.
                if (!Valid(p, Current, Range.Value * 1.25f)) Set(null);
                else if (!Los(p, Current))
                {
                    // The first frame without sight starts the timer. If sight is regained the
                    // timer resets; otherwise the target drops once more than 2 s have passed.
                    if (lostLosAt < 0f) lostLosAt = Time.time;
                    else if (Time.time - lostLosAt > 2f) Set(null);
                }
                else lostLosAt = -1f;
            }
            UpdateRing();
        }
    }

    [HarmonyPatch]
    static class Patches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.SetMouseLook))]
        static void Track(Player __instance, Vector2 mouseLook)
        {
            // Mouse movement with a magnitude above 2 skips tracking for that frame, so the player
            // can look away freely.
            if (!SoftLock.Value || Current == null || __instance != Player.m_localPlayer || mouseLook.sqrMagnitude > 4f) return;
            var d = Vector3.ProjectOnPlane(Current.transform.position - __instance.transform.position, Vector3.up);
            // A target almost directly on top of the player gives no usable direction for
            // LookRotation.
            if (d.sqrMagnitude < 0.01f) return;
            // RotateTowards caps the turn per frame: at 60 degrees per second and 60 fps, the yaw
            // moves at most 1 degree per frame.
            yawF.Invoke(__instance) = Quaternion.RotateTowards(yawF.Invoke(__instance),
                Quaternion.LookRotation(d), TrackSpeed.Value * Time.deltaTime);
        }

        // Opt-in melee turning: snap to face the target at swing start when it is within 6 m.
        [HarmonyPrefix, HarmonyPriority(Priority.Low), HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        static void Face(Humanoid __instance, bool __runOriginal)
        {
            // A false __runOriginal means an earlier prefix skipped the attack; the low priority
            // lets those prefixes run first.
            if (!__runOriginal || !FaceMelee.Value || Current == null || __instance != Player.m_localPlayer || Ranged(__instance.GetCurrentWeapon())) return;
            var d = Vector3.ProjectOnPlane(Current.transform.position - __instance.transform.position, Vector3.up);
            // Facing applies only when the horizontal distance to the target is 6 m or less.
            if (d.sqrMagnitude < 0.01f || d.magnitude > 6f) return;
            var rot = Quaternion.LookRotation(d);
            yawF.Invoke(__instance) = rot;
            // Setting both the look yaw and the transform turns the player at once, before the
            // attack proceeds.
            __instance.transform.rotation = rot;
        }
    }
}
