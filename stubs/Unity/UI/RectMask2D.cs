// Stand-in for UnityEngine.UI.RectMask2D (engine): a rectangular clip, only added and looked up.
namespace UnityEngine.UI
{
    public class RectMask2D : MonoBehaviour
    {
    }
}
