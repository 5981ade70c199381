/*
 * Keeps one hostile target in the static Current and maintains it every frame. Runner.Update reads
 * the keys, calls Cycle to build a nearest-first list of enemies in front of the camera and in
 * sight, and drops the target if it dies, moves beyond 1.25 times the range, or stays out of sight
 * for more than 2 seconds; UpdateRing then redraws the ground ring. Set is the only writer of
 * Current and also resets the sight timer and the ring visibility. Two Harmony patches read
 * Current to nudge the look yaw after SetMouseLook and to face melee targets before StartAttack,
 * writing the private m_lookYaw through a field ref.
 */
using System.Linq;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules;

/// <summary>
/// "Warband HUD · Targeting": key-driven target cycling among hostiles in range
/// (within the view cone and in line of sight, nearest first), a ground ring
/// tinted red (magenta for bosses), an optional soft lock that gently turns the
/// view toward the target, and optional melee facing (bows, crossbows and
/// magic are never turned).
/// </summary>
public class TabTargetModule : Module
{
    static ModOption<KeyCode> TargetKey, ClearKey;
    static ModOption<float> Range, TrackSpeed;
    static ModOption<bool> SoftLock, FaceMelee, Ring;

    public override string Name => "TabTarget";
    public override string DisplayName => "Warband HUD · Targeting";
    public override string Description => "Cycle hostile targets with a key; target ring, target frame, optional soft lock";

    // The current target; public so other HUD parts can read it.
    public static Character Current { get; private set; }

    protected override void BindOptions()
    {
        TargetKey = Ixrilio.Core.Options.Bind(Name, "TargetKey", KeyCode.BackQuote, "Cycle to the next hostile target (Shift = previous). Default ` (backquote); vanilla's console is F5 and Tab is the inventory key", configSync: false);
        // One-time migration: an unbound TargetKey gets the backquote default.
        var migrated = Ixrilio.Core.Options.Bind(Name, "TargetKeyDefault1143", false,
            "Internal: TargetKey default migrated to backquote", configSync: false);
        // Runs only while the flag is false; once set, a TargetKey later cleared to None is left
        // alone.
        if (!migrated.Value)
        {
            if (TargetKey.Value == KeyCode.None)
            {
                TargetKey.Value = KeyCode.BackQuote;
                Plugin.Log.LogInfo("[Target] TargetKey set to ` (backquote), the new default");
            }
            migrated.Value = true;
        }
        // With the default of None, only Esc drops the target.
        ClearKey = Ixrilio.Core.Options.Bind(Name, "ClearTargetKey", KeyCode.None, "Drop the current target (Esc also works)", false);
        Range = Ixrilio.Core.Options.Bind(Name, "Range", 30f, "Targeting range (m)", configSync: false, min: 10f, max: 60f);
        Ring = Ixrilio.Core.Options.Bind(Name, "GroundRing", true, "Show a subtle ring under the target", configSync: false);
        SoftLock = Ixrilio.Core.Options.Bind(Name, "SoftLock", false, "Camera gently tracks the target", configSync: false);
        TrackSpeed = Ixrilio.Core.Options.Bind(Name, "SoftLockSpeed", 60f, "Soft lock turn speed (degrees per second)", configSync: false, min: 15f, max: 180f);
        FaceMelee = Ixrilio.Core.Options.Bind(Name, "MeleeFacesTarget", false, "Melee attacks turn you to face the target (never aims bows or magic)", configSync: false);
    }

    protected override void OnEnable()
    {
        Plugin.Instance.gameObject.AddComponent<Runner>();
    }

    protected override void OnDisable()
    {
        // Clearing through Set also hides the ring.
        Set(null);
        var r = Plugin.Instance.GetComponent<Runner>();
        if (r) Object.Destroy(r);
    }

    // --- targeting ---

    static int losMask;

    static bool Los(Player p, Character c)
    {
        // The mask is built on first use; 0 means not built yet.
        if (losMask == 0) losMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
        return !Physics.Linecast(p.GetEyePoint(), c.GetCenterPoint(), losMask);
    }

    // Living enemies of the player within range.
    static bool Valid(Player p, Character c, float range) =>
        c != null && c != p && !c.IsDead() && BaseAI.IsEnemy(p, c)
        && Vector3.Distance(p.transform.position, c.transform.position) <= range;

    static void Cycle(Player p, bool back)
    {
        var cam = GameCamera.instance;
        if (cam == null) return;
        // Flattened camera forward, so looking up or down does not change which targets count as
        // in front.
        var fwd = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
        // Angles under 80 degrees either side of forward form a 160 degree cone; the list is
        // ordered nearest first.
        var list = Character.GetAllCharacters()
            .Where(c => Valid(p, c, Range.Value) && Vector3.Angle(fwd, Vector3.ProjectOnPlane(c.transform.position - p.transform.position, Vector3.up)) < 80f && Los(p, c))
            .OrderBy(c => Vector3.Distance(p.transform.position, c.transform.position))
            .ToList();
        // With no candidates the current target is dropped rather than kept.
        if (list.Count == 0) { Set(null); return; }
        int idx = Current != null ? list.IndexOf(Current) : -1;
        // With list [A 5 m, B 12 m, C 20 m] and Current B, forward gives C and then wraps to A
        // ((2+1+3)%3 = 0), and back from A gives C. A target not in the list starts at the
        // nearest, or at the farthest when going back. Adding list.Count keeps the modulo
        // non-negative.
        idx = idx < 0 ? (back ? list.Count - 1 : 0) : (idx + (back ? -1 : 1) + list.Count) % list.Count;
        Set(list[idx]);
    }

    static void Set(Character c)
    {
        Current = c;
        // A new target starts with unbroken sight and the full 2 second allowance.
        lostLosAt = -1;
        if (ringGo != null) ringGo.SetActive(c != null && Ring.Value);
    }

    // --- ground ring ---

    static GameObject ringGo;
    static LineRenderer ring;

    static void UpdateRing()
    {
        // With no target or the ring option off, the ring is hidden if it exists.
        if (Current == null || !Ring.Value) { if (ringGo) ringGo.SetActive(false); return; }
        if (ringGo == null)
        {
            ringGo = new GameObject("HF_TargetRing");
            // Created once and kept across scene loads, then reused for every later target.
            Object.DontDestroyOnLoad(ringGo);
            ring = ringGo.AddComponent<LineRenderer>();
            ring.loop = true;
            ring.positionCount = 40;
            ring.useWorldSpace = true;
            ring.material = new Material(Shader.Find("Sprites/Default"));
            ring.widthMultiplier = 0.06f;
            ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ring.receiveShadows = false;
        }
        ringGo.SetActive(true);
        // A radius of 0.3 gives 0.39 and is raised to 0.6; 2 gives 2.6; 5 gives 6.5 and is capped
        // at 6.
        float radius = Mathf.Clamp(Current.GetRadius() * 1.3f, 0.6f, 6f);
        Vector3 c = Current.transform.position;
        Color col = Current.IsBoss() ? new Color(1f, 0.45f, 0.9f, 0.75f) : new Color(1f, 0.3f, 0.2f, 0.7f);
        ring.startColor = ring.endColor = col;
        // 40 points, 9 degrees apart and closed by loop, 0.08 m above the target's origin,
        // recomputed every frame so the ring follows it.
        for (int i = 0; i < 40; i++)
        {
            float a = i / 40f * Mathf.PI * 2f;
            ring.SetPosition(i, c + new Vector3(Mathf.Cos(a) * radius, 0.08f, Mathf.Sin(a) * radius));
        }
    }

    // Bows, crossbows, magic and projectile attacks (or no weapon) are never turned.
    static bool Ranged(ItemDrop.ItemData w) =>
        w == null || w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ||
        w.m_shared.m_skillType == Skills.SkillType.Crossbows || w.m_shared.m_skillType == Skills.SkillType.ElementalMagic ||
        w.m_shared.m_skillType == Skills.SkillType.BloodMagic || w.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile;

    /// <summary>
    /// -1 means sight is unbroken; otherwise it holds the time sight was first lost.
    /// </summary>
    static float lostLosAt = -1f;
    /// <summary>
    /// Gives read and write access to the private m_lookYaw, used by both patches below.
    /// </summary>
    static readonly AccessTools.FieldRef<Character, Quaternion> yawF = AccessTools.FieldRefAccess<Character, Quaternion>("m_lookYaw");

    class Runner : MonoBehaviour
    {
        void Update()
        {
            var p = Player.m_localPlayer;
            // UpdateRing still runs so the ring is hidden.
            if (p == null || p.IsDead()) { if (Current != null) Set(null); UpdateRing(); return; }
            bool typing = Util.Typing() || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
            if (!typing && !InventoryGui.IsVisible() && !Menu.IsVisible())
            {
                // Holding either Shift cycles backwards.
                if (TargetKey.Value != KeyCode.None && Input.GetKeyDown(TargetKey.Value))
                    Cycle(p, Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
                // Esc drops the target only while one exists.
                if ((ClearKey.Value != KeyCode.None && Input.GetKeyDown(ClearKey.Value))
                    || (Current != null && Input.GetKeyDown(KeyCode.Escape))) Set(null);
            }
            if (Current != null)
            {
                // Some slack beyond the targeting range before the target is dropped;
                // losing line of sight drops it after 2 seconds.
                if (!Valid(p, Current, Range.Value * 1.25f)) Set(null);
                else if (!Los(p, Current))
                {
                    // Sight must stay broken for over 2 seconds in a row; regaining it resets the
                    // timer.
                    if (lostLosAt < 0) lostLosAt = Time.time;
                    else if (Time.time - lostLosAt > 2f) Set(null);
                }
                else lostLosAt = -1f;
            }
            UpdateRing();
        }
    }

    // --- soft lock + melee facing ---

    [HarmonyPatch]
    static class Patches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.SetMouseLook))]
        static void Track(Player __instance, Vector2 mouseLook)
        {
            if (!SoftLock.Value || Current == null || __instance != Player.m_localPlayer) return;
            // Never fight a mouse flick: a real turn delta above noise aborts the nudge.
            if (mouseLook.sqrMagnitude > 4f) return;
            var dir = Vector3.ProjectOnPlane(Current.transform.position - __instance.transform.position, Vector3.up);
            // Skips a target directly above or below the player, where there is no horizontal
            // direction to face.
            if (dir.sqrMagnitude < 0.01f) return;
            // Turns at most TrackSpeed degrees per second: at 60 degrees per second and 60 frames
            // per second, 1 degree a frame.
            yawF(__instance) = Quaternion.RotateTowards(yawF(__instance), Quaternion.LookRotation(dir), TrackSpeed.Value * Time.deltaTime);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        static void Face(Humanoid __instance)
        {
            // A missing weapon counts as ranged, so unarmed attacks are not turned.
            if (!FaceMelee.Value || Current == null || __instance != Player.m_localPlayer || Ranged(__instance.GetCurrentWeapon())) return;
            var dir = Vector3.ProjectOnPlane(Current.transform.position - __instance.transform.position, Vector3.up);
            // Only targets within 6 m horizontally turn the player.
            if (dir.sqrMagnitude < 0.01f || dir.magnitude > 6f) return;
            var rot = Quaternion.LookRotation(dir);
            yawF(__instance) = rot;
            // Sets both the look yaw and the body rotation, so the attack starts already facing
            // the target.
            __instance.transform.rotation = rot;
        }
    }
}
