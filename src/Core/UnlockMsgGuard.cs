using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Ixrilio.Core
{
    /// <summary>
    /// Keeps the unlock-message queue from getting stuck. Two defenses:
    ///  1. slots without an Animator are destroyed before the original runs;
    ///  2. an exception in the original clears the queue and drops the message.
    /// </summary>
    [HarmonyPatch(typeof(MessageHud), "UpdateUnlockMsg")]
    internal static class UnlockMsgGuard
    {
        static readonly AccessTools.FieldRef<MessageHud, List<GameObject>> slots =
            AccessTools.FieldRefAccess<MessageHud, List<GameObject>>("m_unlockMessages");
        static readonly AccessTools.FieldRef<MessageHud, int> count =
            AccessTools.FieldRefAccess<MessageHud, int>("m_unlockMsgCount");
        static bool warned;

        static bool Prefix(MessageHud __instance)
        {
            try
            {
                List<GameObject> q = slots(__instance);
                if (q != null)
                    for (int i = 0; i < q.Count; i++)
                    {
                        GameObject go = q[i];
                        // Unity defers Destroy to the end of the frame, so the slot is also nulled
                        // at once.
                        if (go != null && go.GetComponentInChildren<Animator>() == null)
                        {
                            UnityEngine.Object.Destroy(go);
                            // The slot is nulled in place rather than removed, so the list keeps
                            // its length while this loop walks it.
                            q[i] = null;
                        }
                    }

                if (__instance.m_unlockMsgPrefab == null)
                {
                    __instance.ClearUnlockQueue();
                    count(__instance) = 0;
                    return false;            // without a prefab no message can show
                }
                if (Player.m_localPlayer == null && count(__instance) > 0)
                    return false;            // has no destination during lobby or loading
            }
            catch (Exception e) { Diag.Quiet("UnlockMsgGuard:32", e); }
            // A failure inside the guard still lets the original run.
            return true;
        }

        /// <summary>
        /// Returning null tells Harmony to swallow the exception, so the caller never sees it.
        /// </summary>
        static Exception Finalizer(MessageHud __instance, Exception __exception)
        {
            if (__exception == null) return null;
            // The flag is static, so the warning is logged at most once per session.
            if (!warned)
            {
                warned = true;
                Plugin.Log.LogWarning("MessageHud unlock message failed once and its queue was cleared: " + __exception.Message);
            }
            try { __instance.ClearUnlockQueue(); count(__instance) = 0; }
            catch (Exception e) { Diag.Quiet("UnlockMsgGuard:40", e); }
            return null;
        }
    }
}
