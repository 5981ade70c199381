// Stand-in for UnityEngine.UI.Text (engine): the legacy text component, only looked up by type.
namespace UnityEngine.UI
{
    public class Text : Graphic
    {
    }
}
