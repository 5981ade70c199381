// Stand-in for UnityEngine.UI.VerticalLayoutGroup (engine): plain settings, no layout pass.
namespace UnityEngine.UI
{
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }
}
