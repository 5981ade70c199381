/*
 * Tunes the local player's swimming and adds diving by combining Harmony patches with a per-frame
 * DiveRunner component, all sharing static state. DiveRunner.Update turns the dive and rise keys
 * into diveDepth, limited by the option and by the water column under the player. The
 * UpdateSwimming prefix adds diveDepth to m_swimDepth and the finalizer puts it back, so the
 * game's own swim code sinks the player. The FixedUpdate prefix captures base speed and drain once
 * per spawn and reapplies the multipliers every tick. Submerged and CamUnderwanted read diveDepth
 * to gate surface regen, breath drain, the camera clamp and the fog, and OnDisable undoes them
 * all.
 */
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;

namespace Ixrilio.Modules;

/// <summary>
/// "Tidewalker": makes swimming playable. Stamina drain and swim speed are
/// scaled by options, stamina regenerates while floating at the surface, the
/// dive key takes you below the surface while you hold it and the rise key
/// brings you back up (holding your breath costs stamina), the camera can
/// follow you underwater with a tinted fog, and one-handed gear stays equipped.
/// </summary>
public class SwimTweaksModule : Module
{
    /// <summary>
    /// Static so the nested patch classes and DiveRunner can read them; they stay null until
    /// BindOptions runs, which CamUnderwanted checks for UnderwaterView.
    /// </summary>
    static ModOption<float> Drain, Speed, FloatRegen, MaxDive, DiveDrain;
    static ModOption<bool> KeepEquip, AllowAttack, Diving, UnderwaterView;
    static ModOption<KeyCode> DiveKey, RiseKey;

    public override string Name => "SwimTweaks";
    public override string DisplayName => "Tidewalker";
    public override string Description => "Swimming stamina/speed tuning and keep one-handed gear while swimming";

    protected override void BindOptions()
    {
        Drain = Ixrilio.Core.Options.Bind(Name, "StaminaDrainMult", 0.75f, "Swim stamina drain multiplier while moving", min: 0.25f, max: 2f);
        Speed = Ixrilio.Core.Options.Bind(Name, "SwimSpeedMult", 1.3f, "Swim speed multiplier", min: 0.5f, max: 2f);
        FloatRegen = Ixrilio.Core.Options.Bind(Name, "SwimStaminaRegen", 1.0f, "Stamina regen while swimming at the surface (not diving), as a fraction of the normal on-land rate (vanilla = 0)", min: 0f, max: 1f);
        Diving = Ixrilio.Core.Options.Bind(Name, "Diving", true, "Hold the dive key to swim down, the rise key to swim up");
        DiveKey = Ixrilio.Core.Options.Bind(Name, "DiveKey", KeyCode.LeftControl, "Hold to dive", false);
        RiseKey = Ixrilio.Core.Options.Bind(Name, "RiseKey", KeyCode.Space, "Hold to rise", false);
        MaxDive = Ixrilio.Core.Options.Bind(Name, "MaxDiveDepth", 18f, "Deepest you can dive below the surface (m)", min: 2f, max: 60f);
        DiveDrain = Ixrilio.Core.Options.Bind(Name, "SubmergedStaminaPerSecond", 4.0f, "Extra stamina used per second while submerged (holding breath); at 0 stamina you start drowning", min: 0f, max: 15f);
        UnderwaterView = Ixrilio.Core.Options.Bind(Name, "UnderwaterCamera", true, "While diving, the camera follows you below the surface with underwater fog (fog is changed only while the camera is submerged and restored after)", configSync: false);
        KeepEquip = Ixrilio.Core.Options.Bind(Name, "KeepOneHandedEquipped", true, "Keep one-handed weapons/tools/shields equipped while swimming");
        AllowAttack = Ixrilio.Core.Options.Bind(Name, "AllowAttackWhileSwimming", false, "Allow attacking while swimming (off = balanced)");
    }

    protected override void OnEnable()
    {
        // OnDisable finds this component on the same GameObject again and destroys it.
        Plugin.Instance.gameObject.AddComponent<DiveRunner>();
    }

    protected override void OnDisable()
    {
        var r = Plugin.Instance.GetComponent<DiveRunner>();
        if (r)
        {
            // Puts back the saved fog and the camera's minimum water distance first, so neither
            // the tint nor the -1000 clamp outlives the module.
            r.Restore();
            Object.Destroy(r);
        }
        // With no dive depth, DiveIn no longer deepens m_swimDepth.
        diveDepth = 0f;
        var p = Player.m_localPlayer;
        // A baseSpeed of zero or more means Tune has captured the real values, so only then are
        // they written back.
        if (p != null && baseSpeed >= 0f)
        {
            p.m_swimSpeed = baseSpeed;
            p.m_swimStaminaDrainMinSkill = baseDrainMin;
            p.m_swimStaminaDrainMaxSkill = baseDrainMax;
        }
        // Marks the base values as not captured, so the next Tune call reads them fresh from the
        // player.
        baseSpeed = -1f;
    }

    // --- tuning + diving ---
    static float diveDepth;
    /// <summary>
    /// -1 means nothing is saved; DiveOut restores m_swimDepth only after DiveIn has actually saved
    /// it.
    /// </summary>
    static float baseSwimDepth = -1f;
    /// <summary>
    /// NaN means not yet read; whichever of Clamp or LateUpdate runs first records the game's
    /// value.
    /// </summary>
    static float baseCamWater = float.NaN;
    /// <summary>
    /// baseSpeed of -1 doubles as the "not captured" flag for all three values.
    /// </summary>
    static float baseSpeed = -1f, baseDrainMin, baseDrainMax;
    /// <summary>
    /// True while RenderSettings hold the underwater tint; the three fields below keep the values
    /// from before it.
    /// </summary>
    static bool fogged;
    static Color fogColor;
    static float fogDensity;
    static bool fogOn;

    // Two-handed weapons (axes/spears/bows...) can't share a hand with anything,
    // so they stay holstered while swimming; one-handers and shields are kept.
    static bool HoldsTwoHanded(Humanoid h) =>
        (h.RightItem != null && h.RightItem.IsTwoHanded()) ||
        (h.LeftItem != null && h.LeftItem.IsTwoHanded());

    // Diving deepens m_swimDepth for the duration of UpdateSwimming, which
    // sinks the player by the dive depth; the original value is put back after.
    [HarmonyPatch]
    static class Patches
    {
        /// <summary>
        /// Multiplying the saved base rather than the current field avoids compounding: with a base
        /// speed of 2 and a 1.3 multiplier every tick writes 2.6, instead of 2.6, 3.38 and so on.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
        static void Tune(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            if (baseSpeed < 0f)
            {
                baseSpeed = __instance.m_swimSpeed;
                baseDrainMin = __instance.m_swimStaminaDrainMinSkill;
                baseDrainMax = __instance.m_swimStaminaDrainMaxSkill;
            }
            __instance.m_swimSpeed = baseSpeed * Speed.Value;
            // Scale both ends of the skill-based drain by the same factor.
            __instance.m_swimStaminaDrainMinSkill = baseDrainMin * Drain.Value;
            __instance.m_swimStaminaDrainMaxSkill = baseDrainMax * Drain.Value;
        }

        /// <summary>
        /// A fresh spawn recaptures the base values from the new player and starts with no dive.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static void ResetBase() { baseSpeed = -1f; diveDepth = 0f; }

        [HarmonyPrefix, HarmonyPatch(typeof(Character), nameof(Character.UpdateSwimming))]
        static void DiveIn(Character __instance)
        {
            if (__instance != Player.m_localPlayer || diveDepth <= 0.01f) return;
            baseSwimDepth = __instance.m_swimDepth;
            // For example, with diveDepth 5 UpdateSwimming sees a swim depth 5 m deeper than
            // normal and sinks the player that far.
            __instance.m_swimDepth = baseSwimDepth + diveDepth;
        }

        /// <summary>
        /// As a finalizer it runs even if UpdateSwimming throws, so the deepened value is never
        /// left on the player.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(Character), nameof(Character.UpdateSwimming))]
        static void DiveOut(Character __instance)
        {
            if (__instance == Player.m_localPlayer && baseSwimDepth >= 0f)
            {
                __instance.m_swimDepth = baseSwimDepth;
                baseSwimDepth = -1f;
            }
        }

        // Stamina regen while floating at the surface, as a fraction of the on-land rate.
        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.UpdateStats), typeof(float))]
        static void SwimRegen(Player __instance, float dt)
        {
            if (__instance != Player.m_localPlayer || FloatRegen.Value <= 0f) return;
            if (!__instance.IsSwimming() || __instance.IsOnGround()) return;
            // Nothing while submerged, encumbered, attacking or dodging.
            if (Submerged(__instance) || __instance.IsEncumbered() || __instance.InAttack() || __instance.InDodge()) return;

            float max = __instance.GetMaxStamina();
            float now = __instance.GetStamina();
            // At full stamina there is nothing to add.
            if (now >= max) return;

            // The on-land regen formula, scaled by status effects and the option.
            float rate = __instance.m_staminaRegen + (1f - now / max) * __instance.m_staminaRegen * __instance.m_staminaRegenTimeMultiplier;
            float mult = 1f;
            // Status effects adjust mult through the ref parameter, starting from 1; without a
            // status manager it stays 1.
            __instance.GetSEMan()?.ModifyStaminaRegen(ref mult);
            // With rate 8.75, mult 1, FloatRegen 0.5, dt 0.02 and a global rate of 1 this adds
            // 0.0875, never more than the missing stamina.
            __instance.AddStamina(Mathf.Min(max - now, rate * mult * FloatRegen.Value * dt * Game.m_staminaRegenRate));
        }

        // UpdateEquipment hides the hand items while swimming; while it runs,
        // HideHandItems is skipped for players holding only one-handers and shields.
        static bool inUpdateEquipment;

        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipment))]
        static void Enter() => inUpdateEquipment = true;

        [HarmonyFinalizer, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipment))]
        static void Exit() => inUpdateEquipment = false;

        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.HideHandItems))]
        static bool KeepItems(Humanoid __instance, ref bool __result)
        {
            // Returning true lets the original HideHandItems run as usual.
            if (!inUpdateEquipment || !KeepEquip.Value || !__instance.IsPlayer() || HoldsTwoHanded(__instance))
                return true;
            // Reports that nothing was hidden and skips the original, so the items stay in hand.
            __result = false;
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        static bool NoSwimAttack(Humanoid __instance, ref bool __result)
        {
            // Non-players, anyone not swimming, and swimmers standing on the ground attack
            // normally.
            if (AllowAttack.Value || !__instance.IsPlayer() || !__instance.IsSwimming() || __instance.IsOnGround())
                return true;
            // StartAttack is skipped and reports that no attack began.
            __result = false;
            return false;
        }
    }

    // Lifts the camera's minimum distance above the water while it should
    // follow the player underwater.
    [HarmonyPatch]
    static class CameraPatch
    {
        [HarmonyPrefix, HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraPosition))]
        static void Clamp(GameCamera __instance)
        {
            if (float.IsNaN(baseCamWater)) baseCamWater = __instance.m_minWaterDistance;
            // -1000 effectively removes the above-water limit; otherwise the saved value is
            // written back on every call, so turning the view off restores it at once.
            __instance.m_minWaterDistance = CamUnderwanted(Player.m_localPlayer) ? -1000f : baseCamWater;
        }
    }

    // Reads the dive/rise keys, drains stamina while submerged, and tints the
    // fog while the camera is below the surface.
    class DiveRunner : MonoBehaviour
    {
        void Update()
        {
            var p = Player.m_localPlayer;
            // Outside the water, or with diving off, the depth eases back to 0 at 6 m per second,
            // so a full 18 m dive clears in 3 seconds.
            if (p == null || !p.IsSwimming() || p.IsOnGround() || !Diving.Value)
            {
                diveDepth = Mathf.MoveTowards(diveDepth, 0f, 6f * Time.deltaTime);
                return;
            }
            // While typing or a menu is open the keys are ignored and the depth slowly drifts up.
            bool typing = Util.Typing() || InventoryGui.IsVisible() || Minimap.IsOpen()
                || (Menu.IsVisible());
            float dt = Time.deltaTime;
            // Sinks at 2.6 m/s, rises at 3.5 m/s, and drifts up at 0.5 m/s with neither key held;
            // if both are held, diving wins.
            if (!typing && DiveKey.Value != KeyCode.None && ZInput.GetKey(DiveKey.Value, false)) diveDepth += 2.6f * dt;
            else if (!typing && RiseKey.Value != KeyCode.None && ZInput.GetKey(RiseKey.Value, false)) diveDepth -= 3.5f * dt;
            else diveDepth -= 0.5f * dt;

            float water = Floating.GetLiquidLevel(p.transform.position, 1f, LiquidType.All);
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p.transform.position) : water - 100f;
            // Keeps 0.6 m above the ground: water at 30, ground at 10 and swim depth 1.5 give 17.9
            // m of room. Without a ZoneSystem the ground is taken as 100 m down, leaving MaxDive
            // as the limit.
            float room = Mathf.Max(0f, water - ground - p.m_swimDepth - 0.6f);
            // The clamp also turns a negative depth from rising or drifting back into 0.
            diveDepth = Mathf.Clamp(diveDepth, 0f, Mathf.Min(MaxDive.Value, room));

            // The breath cost scales with frame time, so it is a per-second amount regardless of
            // frame rate.
            if (Submerged(p) && DiveDrain.Value > 0f) p.UseStamina(DiveDrain.Value * dt);
        }

        void LateUpdate()
        {
            var cam = GameCamera.instance;
            var p = Player.m_localPlayer;
            if (cam == null) return;
            if (float.IsNaN(baseCamWater)) baseCamWater = cam.m_minWaterDistance;

            bool under = CamUnderwanted(p);
            // The fog only changes while the camera itself is below the surface.
            bool needed = under;
            if (needed)
            {
                var c = Camera.main;
                // Compares the camera's own height with the liquid level at the camera's position.
                needed = c != null && c.transform.position.y < Floating.GetLiquidLevel(c.transform.position, 1f, LiquidType.All);
            }
            if (needed)
            {
                // Saves the scene's fog only on the first tinted frame, so later frames cannot
                // overwrite the saved values with the tint.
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

        /// <summary>
        /// Safe to call repeatedly: the fog is restored only while tinted and the camera only once
        /// its value has been read.
        /// </summary>
        public void Restore()
        {
            if (fogged)
            {
                RenderSettings.fogColor = fogColor;
                RenderSettings.fogDensity = fogDensity;
                RenderSettings.fog = fogOn;
                fogged = false;
            }
            if (GameCamera.instance != null && !float.IsNaN(baseCamWater))
                GameCamera.instance.m_minWaterDistance = baseCamWater;
        }
    }

    static bool CamUnderwanted(Player p)
    {
        if (UnderwaterView == null || !UnderwaterView.Value || p == null || !p.IsSwimming()) return false;
        // A dive deeper than 0.3 m always counts, even before the eye is below the surface.
        if (diveDepth > 0.3f) return true;
        // Without an eye transform, the eye is taken as 1.6 m above the player's origin.
        var eye = p.m_eye != null ? p.m_eye.position : p.transform.position + Vector3.up * 1.6f;
        // Requires the eye to be at least 0.1 m under the surface.
        return eye.y < Floating.GetLiquidLevel(eye, 1f, LiquidType.All) - 0.1f;
    }

    /// <summary>
    /// Uses the same 0.3 m threshold as CamUnderwanted, so surface regen stops where breath drain
    /// begins.
    /// </summary>
    public static bool Submerged(Player p) => p != null && p.IsSwimming() && diveDepth > 0.3f;
}
