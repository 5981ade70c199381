using UnityEngine;

namespace Ixrilio.UI;

// The shape a feature's control takes when it is built into a menu.
internal interface IBuildable
{
    // Built into slot `ctl`; `popupLayer` is where popups float above the menus.
    void Build(RectTransform ctl, Transform popupLayer);
}
