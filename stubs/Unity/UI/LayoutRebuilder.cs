// Stand-in for UnityEngine.UI.LayoutRebuilder (engine): there is no layout pass, so a rebuild request does nothing.
namespace UnityEngine.UI
{
    public class LayoutRebuilder
    {
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}
