// Stand-in for UnityEngine.Rendering.CopyTextureSupport (engine): GPU texture copy abilities.
namespace UnityEngine.Rendering
{
    [System.Flags]
    public enum CopyTextureSupport { None = 0, Basic = 1 }
}
