// Stand-in for UnityEngine.UI.Outline (engine): a Shadow drawn on four sides.
namespace UnityEngine.UI
{
    public class Outline : Shadow
    {
    }
}
