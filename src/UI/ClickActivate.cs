using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Ixrilio.UI
{
    /// <summary>A click anywhere on the field's frame puts the caret in it, so typing starts at once.</summary>
    public sealed class ClickActivate : MonoBehaviour, IPointerClickHandler
    {
        public TMP_InputField Field;

        public void OnPointerClick(PointerEventData e)
        {
            // A locked field stays shut.
            if (Field != null && Field.IsInteractable()) Field.ActivateInputField();
        }
    }
}
