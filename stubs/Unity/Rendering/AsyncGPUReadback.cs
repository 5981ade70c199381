// Stand-in for UnityEngine.Rendering.AsyncGPUReadback (engine): a read-back that completes at once with the texture's size in zeroed bytes (no GPU).
namespace UnityEngine.Rendering
{
    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat)
        {
            int w = System.Math.Max(1, src.width >> mipIndex), h = System.Math.Max(1, src.height >> mipIndex);
            int bpp = (int)Experimental.Rendering.GraphicsFormatUtility.GetBlockSize(
                Experimental.Rendering.GraphicsFormatUtility.GetGraphicsFormat(dstFormat, false));
            return new AsyncGPUReadbackRequest(new byte[w * h * bpp]);
        }
    }
}
