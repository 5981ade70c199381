/*
 * Tunes swimming for the local player and how dropped items float. Each physics step, swim speed
 * and stamina drain are rescaled from values captured once per spawn. A per-frame runner turns the
 * dive and rise keys into a dive depth, which widens the game's own swim-depth check for the
 * length of UpdateSwimming, drains stamina while submerged and swaps the scene fog while the
 * camera is underwater. Server-side patches add a Floating component to dropped items and stop the
 * sea from lifting them where the ground stands above the water. The patches and the runner share
 * static state, and OnDisable puts back the fog, the camera distance and the player's values.
 */
using System.Runtime.CompilerServices;
using Ixrilio.Core;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Modules;

public class SwimTweaksModule : Module
{
    public override string Name => "SwimTweaks";
    public override string DisplayName => "Tidewalker";
    public override string Description => "Swimming stamina/speed tuning and keep one-handed gear while swimming";

    /// <summary>
    /// Bound in BindOptions; Tune, SwimRegen and the runner read .Value directly, so binding must
    /// happen before they run.
    /// </summary>
    static ModOption<float> Drain, Speed, FloatRegen, MaxDive, DiveDrain;
    static ModOption<bool> KeepEquip, AllowAttack, Diving, UnderwaterView, FloatLoot, FloatOnlyInWater;
    /// <summary>
    /// Counts each time OnlyInWater cancels a sea lift; nothing here resets it.
    /// </summary>
    internal static int LandBlocked;
    static ModOption<KeyCode> DiveKey, RiseKey;
    /// <summary>
    /// A value of -1 means no widened swim depth is waiting to be restored; DiveIn sets it and
    /// DiveOut clears it.
    /// </summary>
    static float baseSwimDepth = -1f;
    /// <summary>
    /// Stays NaN until the camera's own minimum water distance is captured on first use.
    /// </summary>
    static float baseCamWater = float.NaN;
    /// <summary>
    /// Metres the player has dived below the surface, moved only by DiveRunner.Update; above 0.01
    /// it widens the swim check, and above 0.3 it counts as submerged.
    /// </summary>
    static float diveDepth;
    /// <summary>
    /// Fog settings saved on going under; fogged marks the snapshot as valid, so it is taken once
    /// and not overwritten by underwater fog.
    /// </summary>
    static bool fogged;
    static Color fogColor;
    static float fogDensity;
    static bool fogOn;
    /// <summary>
    /// Stays -1 until Tune captures the player's own values; spawning and disabling reset it so the
    /// values are captured again.
    /// </summary>
    static float baseSpeed = -1f;
    static float baseDrainMin, baseDrainMax;
    static bool inUpdateEquipment;   // set while Humanoid.UpdateEquipment runs

    protected override void BindOptions()
    {
        Drain = Options.Bind(Name, "StaminaDrainMult", 1f, "Swim stamina drain multiplier while moving (1 = vanilla)", true, 0.25f, 2f);
        DefaultMigration.Apply(Drain, 0.75f, "b30r7: vanilla swim drain", "B30r7");
        Speed = Options.Bind(Name, "SwimSpeedMult", 1f, "Swim speed multiplier (1 = vanilla)", true, 0.5f, 2f);
        DefaultMigration.Apply(Speed, 1.3f, "balance rulings 2026-11-01", "Bal20261101");
        FloatRegen = Options.Bind(Name, "SwimStaminaRegen", 0.25f, "Stamina regen while treading water at the surface with no move input (not diving), " +
            "as a fraction of the normal on-land rate. None while swimming forward (vanilla = 0 always)", true, 0f, 1f);
        DefaultMigration.Apply(FloatRegen, 1f, "b30r7: regen only while treading water, 0.25 of land", "B30r7");
        Diving = Options.Bind(Name, "Diving", true, "Hold the dive key to swim down, the rise key to swim up", true);
        DiveKey = Options.Bind(Name, "DiveKey", KeyCode.LeftControl, "Hold to dive", false);
        RiseKey = Options.Bind(Name, "RiseKey", KeyCode.Space, "Hold to rise", false);
        MaxDive = Options.Bind(Name, "MaxDiveDepth", 18f, "Deepest you can dive below the surface (m)", true, 2f, 60f);
        DiveDrain = Options.Bind(Name, "SubmergedStaminaPerSecond", 4f,
            "Extra stamina used per second while submerged (holding breath); at 0 stamina you start drowning", true, 0f, 15f);
        UnderwaterView = Options.Bind(Name, "UnderwaterCamera", true,
            "While diving, the camera follows you below the surface with underwater fog (fog is changed only while the camera is submerged and restored after)", false);
        KeepEquip = Options.Bind(Name, "KeepOneHandedEquipped", true, "Keep one-handed weapons/tools/shields equipped while swimming", true);
        AllowAttack = Options.Bind(Name, "AllowAttackWhileSwimming", false, "Allow attacking while swimming (off = balanced)", true);
        FloatOnlyInWater = Options.Bind(Name, "ItemsFloatOnlyInWater", true,
            "Server: dropped items float only in real water and rest normally on land. Off = vanilla (the sea's waves can lift items over coastal land in storms).", true);
        FloatLoot = Options.Bind(Name, "FloatingLoot", true,
            "Server: dropped items (creature, chest and broken-object drops, things players drop) float on water instead of sinking. Uses the game's own Floating component, only on items that lack one; takes effect for items that appear after the change", true);
    }

    // whether the sea may lift a floating item, cached per Floating and refreshed when stale
    static readonly ConditionalWeakTable<Floating, LandCache> s_land = new();
    /// <summary>
    /// Sample position and time of the last ground check; t starts at -999, so the first call sees
    /// a large elapsed time, and lift defaults to allowing the sea.
    /// </summary>
    sealed class LandCache { public float x, z, t = -999f; public bool lift = true; }

    [HarmonyPatch]
    static class Patches
    {
        /// <summary>
        /// Adds Floating before Awake runs, and only to networked, non-piece items with a
        /// non-kinematic Rigidbody and a collider that lack one; any error is logged so Awake still
        /// proceeds.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
        static void LootFloats(ItemDrop __instance)
        {
            try
            {
                if (FloatLoot == null || !FloatLoot.Value || ZNetView.m_forceDisableInit) { return; }
                GameObject go = __instance.gameObject;
                if (go.GetComponent<Floating>() != null || go.GetComponent<ZNetView>() == null
                    || go.GetComponent<Piece>() != null) { return; }
                Rigidbody rb = go.GetComponent<Rigidbody>();
                if (rb == null || rb.isKinematic || go.GetComponentInChildren<Collider>() == null) { return; }
                go.AddComponent<Floating>();
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning("[Tidewalker] floating loot: " + ex.Message); }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Floating), "SetLiquidLevel")]
        static void OnlyInWater(Floating __instance, ref float level, LiquidType type, Component liquidObj)
        {
            // only the sea's water volume is checked; a level at or below -10000 means no liquid
            try
            {
                if (FloatOnlyInWater == null || !FloatOnlyInWater.Value || type != LiquidType.Water
                    || level <= -10000f) { return; }
                WaterVolume wv = liquidObj as WaterVolume;
                if (wv == null || !wv.m_useGlobalWind) { return; }
                // ConditionalWeakTable ties each entry's lifetime to its Floating, so entries
                // vanish with the item and need no cleanup.
                LandCache c = s_land.GetOrCreateValue(__instance);
                Vector3 now = __instance.transform.position;
                float t = Time.time;
                // The ground is sampled again only when FloatRules.Stale judges the change in x, z
                // or time large enough; otherwise the cached verdict is reused.
                if (FloatRules.Stale(now.x - c.x, now.z - c.z, t - c.t))
                {
                    bool hit = Heightmap.GetHeight(now, out float ground);
                    c.lift = FloatRules.SeaCanLift(hit, ground, wv.transform.position.y + wv.m_surfaceOffset);
                    c.x = now.x; c.z = now.z; c.t = t;
                }
                // Reporting the no-liquid level makes the item rest as if no water were there.
                if (!c.lift) { level = -10000f; LandBlocked++; }
            }
            catch (System.Exception ex) { Diag.Quiet("SwimTweaks:OnlyInWater", ex); }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), "FixedUpdate")]
        static void Tune(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // The base values are captured once, so the multipliers never compound: with a base
            // speed of 2 and Speed 1.3, every step sets 2.6, not 2.6, then 3.38.
            if (baseSpeed < 0) { baseSpeed = __instance.m_swimSpeed; baseDrainMin = __instance.m_swimStaminaDrainMinSkill; baseDrainMax = __instance.m_swimStaminaDrainMaxSkill; }
            __instance.m_swimSpeed = baseSpeed * Speed.Value;
            __instance.m_swimStaminaDrainMinSkill = baseDrainMin * Drain.Value;
            __instance.m_swimStaminaDrainMaxSkill = baseDrainMax * Drain.Value;
        }

        /// <summary>
        /// A newly spawned player object is measured again, and the dive starts over from the
        /// surface.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
        static void ResetBase() { baseSpeed = -1f; diveDepth = 0f; }

        // widen the swim check so the game itself keeps you afloat while diving
        [HarmonyPrefix, HarmonyPatch(typeof(Character), nameof(Character.UpdateSwimming))]
        static void DiveIn(Character __instance)
        {
            if (__instance != Player.m_localPlayer || diveDepth <= 0.01f) return;
            baseSwimDepth = __instance.m_swimDepth;
            __instance.m_swimDepth = baseSwimDepth + diveDepth;
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(Character), nameof(Character.UpdateSwimming))]
        static void DiveOut(Character __instance)
        {
            // The check on baseSwimDepth skips restoring when DiveIn did not widen the depth; as a
            // finalizer, DiveOut restores it even if UpdateSwimming throws.
            if (__instance == Player.m_localPlayer && baseSwimDepth >= 0f)
            {
                __instance.m_swimDepth = baseSwimDepth;
                baseSwimDepth = -1f;
            }
        }

        // treading water to recover: a fraction of land regen, only at the surface (not diving),
        // scaled by move input, and not while encumbered, attacking or dodging
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "UpdateStats", new System.Type[] { typeof(float) })]
        static void SwimRegen(Player __instance, float dt)
        {
            if (__instance != Player.m_localPlayer) return;
            if (FloatRegen.Value <= 0f) return;
            if (!__instance.IsSwimming() || __instance.IsOnGround()) return;
            if (SwimTweaksModule.Submerged(__instance) || __instance.IsEncumbered()
                || __instance.InAttack() || __instance.InDodge()) return;
            float frac = SwimRules.RegenFraction(SwimRules.Moving(__instance.GetMoveDir().magnitude), FloatRegen.Value);
            if (frac <= 0f) return;
            float maxStam = __instance.GetMaxStamina(), stam = __instance.GetStamina();
            // Returning at full stamina also prevents dividing by a max stamina of 0.
            if (stam >= maxStam) return;
            // add only the amount per-second regen will build back
            float baseRegen = __instance.m_staminaRegen + (1f - stam / maxStam) * __instance.m_staminaRegen * __instance.m_staminaRegenTimeMultiplier;
            float m = 1f;
            // m starts at 1, and status effects scale it.
            __instance.GetSEMan()?.ModifyStaminaRegen(ref m);
            __instance.AddStamina(Mathf.Min(maxStam - stam, baseRegen * m * frac * dt * Game.m_staminaRegenRate));
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipment))]
        static void Enter()
        {
            inUpdateEquipment = true;
        }
        [HarmonyFinalizer, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipment))]
        static void Exit() { inUpdateEquipment = false; }

        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems))]
        static bool KeepItems(Humanoid __instance, ref bool __result)
        {
            // only the equipment update is kept from hiding one-handed gear
            if (!inUpdateEquipment || !KeepEquip.Value || !__instance.IsPlayer()
                || SwimTweaksModule.HoldsTwoHanded(__instance)) return true;
            // Skipping the original reports that nothing was hidden; two-handed gear and
            // non-players still go through the normal path.
            __result = false;
            return false;
        }

        // no attacking while swimming
        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack)), HarmonyPriority(Priority.First)]
        static bool NoSwimAttack(Humanoid __instance, ref bool __result)
        {
            if (AllowAttack.Value) return true;
            if (!__instance.IsPlayer() || !__instance.IsSwimming() || __instance.IsOnGround()) return true;
            __result = false; return false;
        }
    }

    // camera while diving
    [HarmonyPatch]
    static class CameraPatch
    {
        // let the camera go below the surface while it is wanted underwater, restore it after
        [HarmonyPrefix, HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
        static void Clamp(GameCamera __instance)
        {
            if (float.IsNaN(baseCamWater)) baseCamWater = __instance.m_minWaterDistance;
            // -1000 lets the camera sink far below the surface; otherwise the captured game value
            // applies again.
            __instance.m_minWaterDistance = SwimTweaksModule.CamUnderwanted(Player.m_localPlayer) ? -1000f : baseCamWater;
        }
    }

    static bool HoldsTwoHanded(Humanoid h) =>
        (h.RightItem != null && h.RightItem.IsTwoHanded()) || (h.LeftItem != null && h.LeftItem.IsTwoHanded());

    /// <summary>
    /// The 0.3 m threshold is shared by the stamina drain, the regen block and the camera check.
    /// </summary>
    public static bool Submerged(Player p) =>
        p != null && p.IsSwimming() && diveDepth > 0.3f;

    static bool CamUnderwanted(Player p)
    {
        if (UnderwaterView == null || !UnderwaterView.Value || p == null || !p.IsSwimming()) return false;
        if (diveDepth > 0.3f) return true;
        // Without an eye transform, a point 1.6 m above the feet stands in for the eye.
        Vector3 eye = p.m_eye != null ? p.m_eye.position : p.transform.position + Vector3.up * 1.6f;
        // The eye must be at least 0.1 m under the liquid level, so the camera does not flicker at
        // the waterline.
        return eye.y < Floating.GetLiquidLevel(eye, 1f, LiquidType.All) - 0.1f;
    }

    // per-frame dive input and fog
    sealed class DiveRunner : MonoBehaviour
    {
        void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || !p.IsSwimming() || p.IsOnGround() || !Diving.Value)
            {
                // Out of the water, or with diving off, the depth eases back to 0 at 6 m/s instead
                // of snapping.
                diveDepth = Mathf.MoveTowards(diveDepth, 0f, 6f * Time.deltaTime);
                return;
            }
            // Keys are ignored while chat, the inventory, the map or the menu is open; the depth
            // then drifts up.
            bool typing = Util.Typing() || InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible();
            float dt = Time.deltaTime;
            if (!typing && DiveKey.Value != KeyCode.None && ZInput.GetKey(DiveKey.Value, false))
                diveDepth += 2.6f * dt;
            else if (!typing && RiseKey.Value != KeyCode.None && ZInput.GetKey(RiseKey.Value, false))
                diveDepth -= 3.5f * dt;
            else diveDepth -= 0.5f * dt;   // drift back up on its own

            float liquid = Floating.GetLiquidLevel(p.transform.position, 1f, LiquidType.All);
            // Without a ZoneSystem, the ground is placed 100 m below the surface, so the seabed
            // barely limits the dive.
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p.transform.position) : liquid - 100f;
            // With liquid at 30, ground at 20 and m_swimDepth at 1.4, floor is 30 − 20 − 1.4 − 0.6
            // = 8, so even with MaxDive at 18 the dive stops at 8 m.
            float floor = Mathf.Max(0f, liquid - ground - p.m_swimDepth - 0.6f);
            diveDepth = Mathf.Clamp(diveDepth, 0f, Mathf.Min(MaxDive.Value, floor));
            // At DiveDrain 4, four stamina points drain per second, scaled by the frame time.
            if (Submerged(p) && DiveDrain.Value > 0f) p.UseStamina(DiveDrain.Value * dt);
        }

        void LateUpdate()
        {
            GameCamera cam = GameCamera.instance;
            Player p = Player.m_localPlayer;
            if (cam == null) return;
            // fog only while the camera itself is below the liquid surface
            if (float.IsNaN(baseCamWater)) baseCamWater = cam.m_minWaterDistance;
            bool want = CamUnderwanted(p);
            Camera cm = Camera.main;
            // Fog changes only when the main camera is actually below the liquid at its own
            // position, not merely allowed to go there.
            bool actuallyUnder = want && cm != null && cm.transform.position.y < Floating.GetLiquidLevel(cm.transform.position, 1f, LiquidType.All);
            if (actuallyUnder)
            {
                if (!fogged)
                {
                    fogged = true;
                    fogColor = RenderSettings.fogColor;
                    fogDensity = RenderSettings.fogDensity;
                    fogOn = RenderSettings.fog;
                }
                RenderSettings.fog = true;
                RenderSettings.fogColor = new Color(0.06f, 0.22f, 0.26f);
                RenderSettings.fogDensity = 0.06f;
            }
            else if (fogged) Restore();
        }

        // called by the module's OnDisable
        public void Restore()
        {
            // The fog is touched only if a snapshot exists, so calling Restore twice leaves the
            // scene unchanged.
            if (fogged)
            {
                RenderSettings.fogColor = fogColor;
                RenderSettings.fogDensity = fogDensity;
                RenderSettings.fog = fogOn;
                fogged = false;
            }
            // restore the camera's water distance
            if (GameCamera.instance != null && !float.IsNaN(baseCamWater))
                GameCamera.instance.m_minWaterDistance = baseCamWater;
        }
    }

    protected override void OnEnable()
    {
        // The runner lives on the plugin's GameObject; OnDisable finds it there again.
        Plugin.Instance.gameObject.AddComponent<DiveRunner>();
    }

    protected override void OnDisable()
    {
        DiveRunner r = Plugin.Instance.GetComponent<DiveRunner>();
        if (r)
        {
            // Restore runs before Destroy, so the fog and camera distance are back to normal
            // before the runner is gone.
            r.Restore();
            Object.Destroy(r);
        }
        // Zeroing the dive stops DiveIn from widening the swim check once the runner is gone.
        diveDepth = 0f;
        Player p = Player.m_localPlayer;
        // The player's values are put back only if Tune captured them, and -1 makes Tune capture
        // them afresh on re-enable.
        if (p != null && baseSpeed >= 0f)
        {
            p.m_swimSpeed = baseSpeed;
            p.m_swimStaminaDrainMinSkill = baseDrainMin;
            p.m_swimStaminaDrainMaxSkill = baseDrainMax;
        }
        baseSpeed = -1f;
    }
}
