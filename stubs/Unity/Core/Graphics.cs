// Stand-in for UnityEngine.Graphics (engine): Blit and CopyTexture copy pixels (materials are not applied).
namespace UnityEngine
{
    public class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Copy(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Copy(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => Copy(source, dest);
        /// <summary>
        /// Does nothing, whereas Unity renders the source through the material into the active
        /// render target.
        /// </summary>
        public static void Blit(Texture source, Material mat) { }

        static void Copy(Texture source, RenderTexture dest)
        {
            // A null dest returns with no effect here, while Unity blits to the screen.
            if (dest == null) return;
            var src = source?.ReadAll();
            var px = dest.m_Pixels;
            int w = dest.width, h = dest.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = src == null || src.Length == 0 ? Color.clear
                        : src[(y * source.height / h) * source.width + x * source.width / w];
        }

        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src is Texture2D s && dst is Texture2D d) d.CopyFrom(s);
            else if (src.ReadAll() is Color[] c && dst is RenderTexture r && c.Length == r.m_Pixels.Length) r.m_Pixels = c;
        }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            var c = src.ReadAll();
            if (c == null) return;
            for (int j = 0; j < srcHeight; j++)
                for (int i = 0; i < srcWidth; i++)
                {
                    int sx = srcX + i, sy = srcY + j, dx = dstX + i, dy = dstY + j;
                    if (sx < 0 || sy < 0 || sx >= src.width || sy >= src.height || dx < 0 || dy < 0 || dx >= dst.width || dy >= dst.height) continue;
                    var col = c[sy * src.width + sx];
                    if (dst is Texture2D d) d.SetPixel(dx, dy, col);
                    else if (dst is RenderTexture r) r.m_Pixels[dy * r.width + dx] = col;
                }
        }
    }
}
