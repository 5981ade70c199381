using System;
using System.Collections.Generic;
using HarmonyLib;

namespace Ixrilio.Core {
  /// Startup patches: the logos are skipped when configured, deferred modules
  /// only turn on once the main menu awakes, and repeated reloads of the
  /// language files are reported once with a call stack.
  [HarmonyPatch]
  internal static class StartupGuard {
    /// <summary>
    /// Goes up on entry and down in the finalizer, so it holds even when SetupLanguage throws.
    /// </summary>
    internal static int LocalizationDepth;
    private static readonly AccessTools.FieldRef<SceneLoader, bool> showLogos =
      AccessTools.FieldRefAccess<SceneLoader, bool>("_showLogos");
    private static int loads;
    private static bool reported;

    [HarmonyPrefix, HarmonyPatch(typeof(SceneLoader), "StartLoading")]
    static void SkipLogos(SceneLoader __instance) {
      try {
        if (Modules.SkipIntroModule.SkipLogosNow) {
          // Prefix, so the flag is cleared before StartLoading reads it.
          showLogos(__instance) = false;
          Plugin.Log.LogInfo("Skipping startup logos");
        }
      } catch (Exception e) { Plugin.Log.LogWarning("Skip logos failed: " + e.Message); }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(FejdStartup), "Awake")]
    static void MainMenu() {
      // Prefix runs before the menu's own Awake, so deferred modules are on before it sets up.
      try { Plugin.Instance.Modules.EnableDeferred(); }
      catch (Exception e) { Plugin.Log.LogError(e); }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Localization), "SetupLanguage")]
    static void LocPre() {
      LocalizationDepth++;
      loads++;
      // The first three loads are taken as normal; the fourth logs one stack trace and is never
      // reported again.
      if (loads > 3 && !reported) {
        reported = true;
        Plugin.Log.LogError(
          "==================== IXRILIO LOCALIZATION WATCHDOG ====================\n" +
          $"Localization.SetupLanguage has run {loads} times (depth {LocalizationDepth}). " +
          "Something keeps reloading the language files.\n" +
          "Call stack:\n" + Environment.StackTrace +
          "\n===========================================================================");
      }
    }

    /// <summary>
    /// A finalizer rather than a postfix, so the depth still drops when SetupLanguage throws.
    /// </summary>
    [HarmonyFinalizer, HarmonyPatch(typeof(Localization), "SetupLanguage")]
    static void LocPost() { LocalizationDepth--; }
  }

  /// Keeps MessageHud's unlock messages from throwing: slots that lost their
  /// Animator are destroyed and cleared, the queue is dropped when there is no
  /// prefab, and messages wait while there is no local player. A failure is
  /// logged once and the queue cleared.
  [HarmonyPatch(typeof(MessageHud), "UpdateUnlockMsg")]
  internal static class UnlockMsgGuard {
    private static readonly AccessTools.FieldRef<MessageHud, List<UnityEngine.GameObject>> slots =
      AccessTools.FieldRefAccess<MessageHud, List<UnityEngine.GameObject>>("m_unlockMessages");
    private static readonly AccessTools.FieldRef<MessageHud, int> count =
      AccessTools.FieldRefAccess<MessageHud, int>("m_unlockMsgCount");
    private static bool warned;

    private static bool Prefix(MessageHud __instance) {
      try {
        var items = slots(__instance);
        if (items is not null)
          for (int i = 0; i < items.Count; i++) {
            var slot = items[i];
            // A slot without an Animator is destroyed and its list entry nulled, but the list
            // keeps its length so indexes stay valid.
            if (slot != null && slot.GetComponentInChildren<UnityEngine.Animator>() == null) {
              UnityEngine.Object.Destroy(slot);
              items[i] = null;
            }
          }
        if (__instance.m_unlockMsgPrefab == null) {
          __instance.ClearUnlockQueue();
          count(__instance) = 0;
          // Skips the original; with no prefab every queued message would fail.
          return false;
        }
        // Queued messages wait until there is a local player to show them.
        if (Player.m_localPlayer == null && count(__instance) > 0)
          return false;
      } catch { }
      return true;
    }

    private static Exception Finalizer(MessageHud __instance, Exception __exception) {
      if (__exception is null) return null;
      if (!warned) {
        warned = true;
        Plugin.Log.LogWarning("MessageHud unlock message failed once and its queue was cleared: " + __exception.Message);
      }
      try { __instance.ClearUnlockQueue(); count(__instance) = 0; } catch { }
      // Returning null swallows the exception, so the HUD keeps updating each frame.
      return null;
    }
  }
}
