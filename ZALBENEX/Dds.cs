/*
 * Decodes image bytes to RGBA. Data that starts with "DDS " goes through Decode, and anything else
 * goes through StbImageSharp. Decode checks the header and size, then either unpacks uncompressed
 * pixels through their channel masks or walks DXT blocks of 4x4 pixels, one row of blocks at a
 * time.
 */
using System.Numerics;
using System.Text;

namespace ZALBENEX;

// DDS decoding (uncompressed and DXT1-5) to RGBA; other image formats go
// through StbImageSharp
public static partial class Dds
{
    public static (int w, int h, byte[] rgba) DecodeAny(byte[] d)
    {
        if (d.Length >= 4 && d[0] == 'D' && d[1] == 'D' && d[2] == 'S' && d[3] == ' ') return Decode(d);
        var img = StbImageSharp.ImageResult.FromMemory(d, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        return (img.Width, img.Height, img.Data);
    }

    public static (int w, int h, byte[] rgba) Decode(byte[] d)
    {
        if (d.Length < 128 || Encoding.ASCII.GetString(d, 0, 4) != "DDS ") throw new InvalidDataException("not a DDS file");
        int h = BitConverter.ToInt32(d, 12), w = BitConverter.ToInt32(d, 16);
        uint flags = BitConverter.ToUInt32(d, 80); string fourCC = Encoding.ASCII.GetString(d, 84, 4);
        // Rejects sizes whose RGBA buffer would pass the largest allowed array.
        if (w <= 0 || h <= 0 || (long)w * h * 4 > Array.MaxLength) throw new InvalidDataException("DDS size " + w + "x" + h);
        // Flag 4 in the pixel format marks a FourCC format; without it the pixels are stored
        // uncompressed after the 128-byte header.
        if ((flags & 4) == 0)
        {
            long pixelBytes = BitConverter.ToInt32(d, 88) / 8;
            if (pixelBytes < 1 || d.Length - 128L < (long)w * h * pixelBytes) throw new InvalidDataException("DDS pixel data is truncated");
            var pixels = new byte[w * h * 4];
            Uncompressed(d, w, h, pixels); return (w, h, pixels);
        }
        // DXT2 and DXT4 share the DXT3 and DXT5 paths; DXT1 blocks are 8 bytes and the others 16.
        int format = fourCC switch { "DXT1" => 1, "DXT2" or "DXT3" => 3, "DXT4" or "DXT5" => 5, _ => throw new NotSupportedException("DDS format " + fourCC) };
        int block = format == 1 ? 8 : 16;
        // Edge blocks count as whole blocks, so a 5x5 DXT1 image needs 2 x 2 blocks of 8 bytes, 32
        // bytes after the header.
        if (d.Length - 128L < (w + 3L) / 4 * ((h + 3L) / 4) * block) throw new InvalidDataException("DDS block data is truncated");
        var outp = new byte[w * h * 4];
        int off = 128;
        for (int by = 0; by < (h + 3) / 4; by++)
            for (int bx = 0; bx < (w + 3) / 4; bx++, off += block) Block(d, off, format, outp, w, h, bx * 4, by * 4);
        return (w, h, outp);
    }

    static void Rgb565(int c, out int r, out int g, out int b)
    {
        // Expands the 5- and 6-bit fields to 0..255; a 5-bit 16 gives 16 * 255 / 31 = 131.
        r = (c >> 11 & 31) * 255 / 31; g = (c >> 5 & 63) * 255 / 63; b = (c & 31) * 255 / 31;
    }

    // an uncompressed 8/16/24/32-bit pixel format read through its channel masks
    static void Uncompressed(byte[] d, int w, int h, byte[] o)
    {
        int bits = BitConverter.ToInt32(d, 88);
        uint rm = BitConverter.ToUInt32(d, 92), gm = BitConverter.ToUInt32(d, 96),
            bm = BitConverter.ToUInt32(d, 100), am = BitConverter.ToUInt32(d, 104);
        // Alpha is read only when flag 1 is set and an alpha mask exists, and is 255 otherwise.
        // Each pixel is bits/8 bytes assembled little-endian.
        bool alpha = (BitConverter.ToUInt32(d, 80) & 1) != 0 && am != 0; int n = bits / 8;
        for (int i = 0; i < w * h; i++)
        {
            uint px = 0; for (int k = 0; k < n; k++) px |= (uint)d[128 + i * n + k] << 8 * k;
            o[i * 4] = Channel(px, rm); o[i * 4 + 1] = Channel(px, gm); o[i * 4 + 2] = Channel(px, bm);
            o[i * 4 + 3] = alpha ? Channel(px, am) : (byte)255;
        }
    }

    // a masked channel expanded to 8 bits
    static byte Channel(uint px, uint mask)
    {
        if (mask == 0) return 0;
        int shift = BitOperations.TrailingZeroCount(mask); uint max = mask >> shift;
        // Scales the masked bits to 0..255 by their own maximum; a 0xF800 mask gives shift 11 and
        // max 31, and 31 maps to 255.
        return (byte)(((px & mask) >> shift) * 255u / max);
    }
}
