using UnityEngine;

namespace Ixrilio.UI
{
    // Markers PanelFade reads when it picks the surfaces it fades.

    /// <summary>Nothing under this object is faded by a PanelFade above it: previews and cards that set their
    /// own alpha, the HUD edit overlay.</summary>
    public sealed class PanelKeep : MonoBehaviour { }

    /// <summary>This Image is a panel surface even when its sprite or size would not say so.</summary>
    public sealed class PanelSurface : MonoBehaviour { }
}
