using GUIFramework;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ixrilio.UI;

// One animation.
public interface ITween
{
    // Advances by the frame's seconds; returns false once the animation is finished.
    bool Step(float dt);
}
