// Stand-in for UnityEngine.UI.Mask (engine): plain mask settings.
namespace UnityEngine.UI
{
    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }
}
