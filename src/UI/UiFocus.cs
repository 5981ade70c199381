using Ixrilio.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ixrilio.UI;

/// <summary>Makes sure an EventSystem exists, clears the current selection and frees the cursor.</summary>
internal static class UiFocus
{
    public static void Grab()
    {
        // A failure to create the EventSystem is swallowed so the selection and cursor are still
        // released below.
        try { Modules.Hud.HudModule.EnsureEventSystem(); } catch { }
        EventSystem.current?.SetSelectedGameObject(null);
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }
}
