// Stand-in for UnityEngine.UI.HorizontalLayoutGroup (engine): plain settings, no layout pass.
namespace UnityEngine.UI
{
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }
}
