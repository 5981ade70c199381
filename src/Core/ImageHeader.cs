namespace Ixrilio.Core;

// Reads a picture's size from its header alone, so a file can be refused before it is decoded.
// PNG keeps it in the IHDR chunk; JPG in the first start-of-frame segment.
public static class ImageHeader
{
    public static bool IsPng(byte[] b) => PortraitRules.IsPngSig(b);

    public static bool Size(byte[] b, out int w, out int h)
    {
        w = h = 0;
        if (b == null) return false;
        if (IsPng(b))
        {
            if (b.Length < 24) return false;
            w = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
            h = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
            return w > 0 && h > 0;
        }
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return false;
        // Walk the segments: each is FF, a marker and a big-endian length that counts itself.
        int i = 2;
        while (i + 9 < b.Length)
        {
            if (b[i] != 0xFF) return false;
            byte m = b[i + 1];
            if (m == 0xFF) { i++; continue; }
            int len = (b[i + 2] << 8) | b[i + 3];
            // SOF0..SOF15 hold the size, except DHT (C4), JPG (C8) and DAC (CC).
            if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
            {
                h = (b[i + 5] << 8) | b[i + 6];
                w = (b[i + 7] << 8) | b[i + 8];
                return w > 0 && h > 0;
            }
            if (len < 2) return false;
            i += 2 + len;
        }
        return false;
    }
}
