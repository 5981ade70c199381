// Stand-in for UnityEngine.SystemInfo (engine): a headless machine with no graphics device.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static CopyTextureSupport copyTextureSupport => CopyTextureSupport.Basic;
        /// <summary>
        /// Memory sizes are fixed here, while Unity reports those of the real machine.
        /// </summary>
        public static int graphicsMemorySize => 1024;
        public static int systemMemorySize => 8192;
        public static int maxTextureSize => 16384;
        public static bool supportsAsyncGPUReadback => false;
        public static bool SupportsTextureFormat(TextureFormat format) => true;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }
}
