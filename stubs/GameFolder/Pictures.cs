// Stand-in for the game folder's plain patterned pictures, for runs and tests (part of stubs/GameFolder).
namespace StubGameFolder;

/// <summary>The plain patterned pictures of the folder, as DDS or as TGA (the bar's pictures are named .tga
/// and go through StbImageSharp).</summary>
static class Pictures
{
    public delegate (byte R, byte G, byte B, byte A) Pixel(int x, int y);

    /// <summary>A small fixed noise, so ground tiles are not flat.</summary>
    public static int Noise(int x, int y, int seed)
    {
        uint h = (uint)(x * 374761393 + y * 668265263 + seed * 2246822519);
        h = (h ^ h >> 13) * 1274126177;
        return (int)(h >> 24 & 31);
    }

    /// <summary>A ground tile: a base colour with noise and a line pattern of its own.</summary>
    public static Pixel Ground((int R, int G, int B) c, int seed, int stripe) => (x, y) =>
    {
        int n = Noise(x, y, seed) - 16 + ((x + y * stripe) % 32 < 3 ? -30 : 0);
        return C(c.R + n, c.G + n, c.B + n);
    };

    /// <summary>An upright ellipse of one colour on clear ground, darker at its rim.</summary>
    public static Pixel Blob(int w, int h, (int R, int G, int B) c) => (x, y) =>
    {
        double dx = (x + 0.5 - w / 2.0) / (w / 2.0), dy = (y + 0.5 - h / 2.0) / (h / 2.0), r = dx * dx + dy * dy;
        if (r > 1) return Clear;
        int shade = r > 0.7 ? -40 : 0;
        return C(c.R + shade, c.G + shade, c.B + shade);
    };

    /// <summary>A box with a border: frames and buttons of the interface.</summary>
    public static Pixel Box(int w, int h, (int R, int G, int B) c, byte alpha = 255) => (x, y) =>
    {
        bool edge = x < 2 || y < 2 || x >= w - 2 || y >= h - 2;
        return edge ? C(c.R / 2, c.G / 2, c.B / 2) : C(c.R, c.G, c.B, alpha);
    };

    public static byte[] Dds(int w, int h, string format, Pixel p) => DdsFile.Make(w, h, format, (x, y) => p(x, y));

    /// <summary>An uncompressed 32-bit TGA, bottom row first as TGA keeps it.</summary>
    public static byte[] Tga(int w, int h, Pixel p)
    {
        var o = new byte[18 + w * h * 4];
        o[2] = 2;                                            // uncompressed true colour
        BitConverter.TryWriteBytes(o.AsSpan(12), (ushort)w);
        BitConverter.TryWriteBytes(o.AsSpan(14), (ushort)h);
        o[16] = 32;
        o[17] = 8;                                           // eight alpha bits, origin at the bottom left
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var (r, g, b, a) = p(x, h - 1 - y);
                int at = 18 + (y * w + x) * 4;
                o[at] = b; o[at + 1] = g; o[at + 2] = r; o[at + 3] = a;
            }
        return o;
    }

    /// <summary>A colour, each part clamped to 0..255.</summary>
    public static (byte R, byte G, byte B, byte A) C(int r, int g, int b, int a = 255)
        => ((byte)Math.Clamp(r, 0, 255), (byte)Math.Clamp(g, 0, 255), (byte)Math.Clamp(b, 0, 255), (byte)Math.Clamp(a, 0, 255));

    public static readonly (byte R, byte G, byte B, byte A) Clear = (0, 0, 0, 0);
}
