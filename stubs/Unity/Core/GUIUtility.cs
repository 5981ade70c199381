// Stand-in for UnityEngine.GUIUtility (engine): the clipboard as a string.
namespace UnityEngine
{
    public class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
