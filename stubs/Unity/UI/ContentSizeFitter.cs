// Stand-in for UnityEngine.UI.ContentSizeFitter (engine): plain fit setting.
namespace UnityEngine.UI
{
    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained = 0, PreferredSize = 2 }

        public FitMode verticalFit { get; set; }
    }
}
