using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Ixrilio.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Ixrilio.Modules
{
    // Small fixes for bugs that live in other mods of the pack:
    //
    //   1. Jötunn 2.30.2 and older, CreatureManager.EnableCumulativeLevelEffects: could throw
    //      when a 2-star creature's body falls, leaving it at 0 health with no loot
    //      (Jötunn issue #494).
    //
    //   2. Jötunn 2.30.2 and older, GUIManager.ApplyButtonStyle: buttons drawn by Jötunn
    //      played two sounds per click (Jötunn issue #497). The select sound of the
    //      button's ButtonSfx is cleared.
    //
    // Each fix only patches while a Jötunn version up to 2.30.2 is loaded and its option is on.
    public class HfCompatModule : Ixrilio.Core.Module
    {
        internal const string JotunnGuid = "com.jotunn.jotunn";

        public override string Name => "Compat";
        public override string DisplayName => "Mod Compatibility";
        public override string Description => "Small fixes for known bugs in other mods of the pack (each one only runs while that mod is installed)";
        public override bool ClientOnly => true;

        /// <summary>
        /// Versions greater than this skip both fixes, while 2.30.2 itself is still patched.
        /// </summary>
        static readonly Version JotunnFixedAfter = new Version(2, 30, 2);
        static ModOption<bool> LevelFx, ButtonSound;

        // Private fields read by the ragdoll prefix.
        static readonly AccessTools.FieldRef<LevelEffects, Character> lfxCharacter = AccessTools.FieldRefAccess<LevelEffects, Character>("m_character");
        static readonly AccessTools.FieldRef<Character, ZNetView> chNview = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        protected override void BindOptions()
        {
            LevelFx = Options.Bind(Name, "JotunnRagdollFix", true,
                "Jötunn 2.30.2 and older: killing a 2-star creature could throw an error the moment "
                + "its body falls, so it stayed at 0 health and dropped no loot (Jötunn issue #494; "
                + "happens in this pack because The Fisher adds creatures through Jötunn). "
                + "Skips Jötunn's star-effects step for dead bodies only, which is what Jötunn's "
                + "own fix does");
            ButtonSound = Options.Bind(Name, "JotunnButtonSound", true,
                "Jötunn 2.30.2 and older: buttons drawn by Jötunn (for example its Mod Settings "
                + "window) played two sounds per click (Jötunn issue #497). Keeps the click sound, "
                + "drops the extra one");
            // Toggling either option tears down and rebuilds this module's patches.
            LevelFx.Changed += _ => Reapply();
            ButtonSound.Changed += _ => Reapply();
        }

        // Version of a loaded plugin, or null when it is not loaded.
        internal static Version Loaded(string guid)
        {
            try
            {
                // Returns null when the plugin is absent or has no instance. A lookup error is
                // also treated as not loaded.
                return Chainloader.PluginInfos.TryGetValue(guid, out var info) && info?.Instance != null
                    ? info.Metadata.Version : null;
            }
            catch (Exception ex) { Diag.Quiet("Compat:Loaded", ex); return null; }
        }

        static bool Needed(string what, ModOption<bool> opt, string guid, Version lastBad)
        {
            var v = Loaded(guid);
            // An absent mod returns quietly; the log lines below appear only when it is present.
            if (v == null) return false;
            if (opt == null || !opt.Value) { Plugin.Log.LogInfo($"[Compat] {what}: turned off in F7"); return false; }
            if (v > lastBad) { Plugin.Log.LogInfo($"[Compat] {what}: not needed with {guid} {v} (fixed by its author)"); return false; }
            return true;
        }

        void Reapply()
        {
            // An inactive module does nothing, and nested calls made during Deactivate/Activate
            // return at once.
            if (reapplying || !Active) return;
            reapplying = true;
            // The finally block clears the flag even when Activate throws.
            try { Deactivate(); Activate(); }
            finally { reapplying = false; }
        }
        static bool reapplying;

        // ---------------------------------------------------------------
        // 1. Jötunn ragdoll fix: for creatures of two stars and up, Jötunn's step only
        //    runs while the character still has its net view.
        // ---------------------------------------------------------------
        [HarmonyPatch]
        static class JotunnLevelEffects
        {
            static MethodBase target;

            /// <summary>
            /// Harmony calls Prepare before TargetMethod. Returning false skips this patch class,
            /// and target is set here for TargetMethod to read.
            /// </summary>
            static bool Prepare()
            {
                if (!Needed("Jötunn ragdoll fix", LevelFx, JotunnGuid, JotunnFixedAfter)) return false;
                var t = AccessTools.TypeByName("Jotunn.Managers.CreatureManager");
                // The lookup needs the exact (LevelEffects, int) signature, or the fix stands
                // down.
                target = t == null ? null : AccessTools.Method(t, "EnableCumulativeLevelEffects", new[] { typeof(LevelEffects), typeof(int) });
                if (target == null)
                { Plugin.Log.LogInfo("[Compat] Jötunn ragdoll fix: Jötunn's method wasn't found (changed in this version), standing down"); return false; }
                Plugin.Log.LogInfo("[Compat] Jötunn ragdoll fix active");
                return true;
            }

            static MethodBase TargetMethod() => target;

            /// <summary>
            /// Harmony binds these parameters by name, so they must stay self and level to match
            /// the target.
            /// </summary>
            static bool Prefix(LevelEffects self, int level)
            {
                // Level 3 and up are two stars and more.
                if (level <= 2) return true;   // up to one star: Jötunn's code runs unchanged
                try
                {
                    // Returning false skips Jötunn's method. This happens for a null self, a
                    // missing character, a missing net view, or any error.
                    if (self == null) return false;
                    var ch = lfxCharacter(self);
                    if (!ch) return false;
                    return chNview(ch) != null;
                }
                catch (Exception ex) { Diag.Quiet("Compat:LevelFx", ex); return false; }
            }
        }

        // ---------------------------------------------------------------
        // 2. Jötunn button sound fix: after Jotunn's helper has styled a button,
        //    drop the select prefab of its ButtonSfx.
        // ---------------------------------------------------------------
        [HarmonyPatch]
        static class JotunnButtonSfx
        {
            static MethodBase target;

            static bool Prepare()
            {
                if (!Needed("Jötunn button sound fix", ButtonSound, JotunnGuid, JotunnFixedAfter)) return false;
                var t = AccessTools.TypeByName("Jotunn.Managers.GUIManager");
                target = t == null ? null : AccessTools.Method(t, "ApplyButtonStyle", new[] { typeof(Button), typeof(int) });
                if (target == null)
                { Plugin.Log.LogInfo("[Compat] Jötunn button sound fix: Jötunn's method wasn't found (changed in this version), standing down"); return false; }
                Plugin.Log.LogInfo("[Compat] Jötunn button sound fix active");
                return true;
            }

            static MethodBase TargetMethod() => target;

            /// <summary>
            /// The parameter name must stay button to match the target's parameter.
            /// </summary>
            static void Postfix(Button button)
            {
                // Only the select sound is cleared, so the click sound remains. Buttons without
                // ButtonSfx are left untouched.
                try { if (button != null && button.TryGetComponent<ButtonSfx>(out var sfx)) sfx.m_selectSfxPrefab = null; }
                catch (Exception ex) { Diag.Quiet("Compat:ButtonSfx", ex); }
            }
        }
    }
}
