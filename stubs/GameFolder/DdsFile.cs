// Stand-in for the game's DDS pictures, for runs and tests: a plain DDS writer (DXT1, DXT3, DXT5 and uncompressed
// 32-bit) so the stand-in game folder holds pictures in the formats Dds.Decode reads.
using System.Text;

namespace StubGameFolder;

/// <summary>Writes DDS files; the DXT encoder takes each block's two farthest colours as end points and the nearest
/// palette entry per pixel, so a block of at most two RGB565-exact colours decodes back exactly.</summary>
public static class DdsFile
{
    /// <summary>A w x h picture in <paramref name="format"/> ("DXT1", "DXT3", "DXT5" or "RGBA32") from
    /// <paramref name="pixel"/>(x, y).</summary>
    public static byte[] Make(int w, int h, string format, Func<int, int, (byte R, byte G, byte B, byte A)> pixel)
    {
        var o = new MemoryStream();
        var bw = new BinaryWriter(o);
        bool plain = format == "RGBA32";
        if (!plain && format is not ("DXT1" or "DXT3" or "DXT5")) throw new ArgumentException("DDS format " + format);
        int blockBytes = format == "DXT1" ? 8 : 16;
        bw.Write(Encoding.ASCII.GetBytes("DDS "));
        bw.Write(124);
        // caps, height, width, pixel format, plus the pitch (plain) or the linear size (compressed)
        bw.Write(plain ? 0x100F : 0x81007);
        bw.Write(h); bw.Write(w);
        bw.Write(plain ? w * 4 : (w + 3) / 4 * ((h + 3) / 4) * blockBytes);
        bw.Write(0); bw.Write(1);
        for (int i = 0; i < 11; i++) bw.Write(0);
        bw.Write(32);
        if (plain)
        {
            // RGB with alpha, R in the lowest byte: the order Dds.Uncompressed reads through the masks
            bw.Write(0x41); bw.Write(0); bw.Write(32);
            bw.Write(0xFFu); bw.Write(0xFF00u); bw.Write(0xFF0000u); bw.Write(0xFF000000u);
        }
        else
        {
            bw.Write(4); bw.Write(Encoding.ASCII.GetBytes(format));
            for (int i = 0; i < 5; i++) bw.Write(0);
        }
        bw.Write(0x1000); bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0);
        if (plain)
        {
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) { var p = pixel(x, y); bw.Write(new[] { p.R, p.G, p.B, p.A }); }
            return o.ToArray();
        }
        var block = new (byte R, byte G, byte B, byte A)[16];
        for (int by = 0; by < h; by += 4)
            for (int bx = 0; bx < w; bx += 4)
            {
                // Pixels past the edge repeat the block's last real row/column so they add no colour.
                for (int i = 0; i < 16; i++) block[i] = pixel(Math.Min(bx + i % 4, w - 1), Math.Min(by + i / 4, h - 1));
                if (format == "DXT3") bw.Write(ExplicitAlpha(block));
                if (format == "DXT5") bw.Write(InterpolatedAlpha(block));
                bw.Write(Colour(block, format == "DXT1"));
            }
        return o.ToArray();
    }

    // 16 4-bit alphas, two pixels a byte, low nibble first
    static byte[] ExplicitAlpha((byte R, byte G, byte B, byte A)[] px)
    {
        var b = new byte[8];
        for (int i = 0; i < 16; i++) b[i / 2] |= (byte)((px[i].A + 8) / 17 << 4 * (i % 2));
        return b;
    }

    // two end points and 3-bit indices; the four-step mode (a0 <= a1, plus 0 and 255) is used when the block
    // holds full transparency or opacity beside other alphas
    static byte[] InterpolatedAlpha((byte R, byte G, byte B, byte A)[] px)
    {
        var inner = px.Select(p => p.A).Where(a => a is not (0 or 255)).ToArray();
        bool extremes = px.Any(p => p.A is 0 or 255);
        int a0, a1;
        int[] pal;
        if (extremes && inner.Length > 0)
        {
            a0 = inner.Min(); a1 = inner.Max();
            pal = new int[8]; pal[0] = a0; pal[1] = a1;
            for (int i = 1; i <= 4; i++) pal[1 + i] = ((5 - i) * a0 + i * a1) / 5;
            pal[6] = 0; pal[7] = 255;
        }
        else
        {
            a0 = px.Max(p => p.A); a1 = px.Min(p => p.A);
            pal = new int[8]; pal[0] = a0; pal[1] = a1;
            for (int i = 1; i <= 6; i++) pal[1 + i] = ((7 - i) * a0 + i * a1) / 7;
        }
        ulong bits = 0;
        for (int i = 0; i < 16; i++) bits |= (ulong)Nearest(pal, v => Math.Abs(v - px[i].A)) << 3 * i;
        var b = new byte[8];
        b[0] = (byte)a0; b[1] = (byte)a1;
        for (int i = 0; i < 6; i++) b[2 + i] = (byte)(bits >> 8 * i);
        return b;
    }

    // two RGB565 end points and 2-bit indices; DXT1 blocks with a transparent pixel use the three-colour mode
    // (c0 <= c1) whose fourth entry is transparent black
    static byte[] Colour((byte R, byte G, byte B, byte A)[] px, bool dxt1)
    {
        bool clear = dxt1 && px.Any(p => p.A < 128);
        var solid = px.Where(p => !dxt1 || p.A >= 128).Select(p => To565(p.R, p.G, p.B)).Distinct().ToArray();
        int c0 = solid.Length > 0 ? solid[0] : 0, c1 = c0, far = -1;
        foreach (var a in solid)
            foreach (var b in solid)
                if (Distance(a, b) > far) { far = Distance(a, b); c0 = a; c1 = b; }
        // The decoder picks the mode from the end points' order.
        if (clear ? c0 > c1 : c0 < c1) (c0, c1) = (c1, c0);
        var pal = new int[4][];
        pal[0] = From565(c0); pal[1] = From565(c1);
        if (c0 > c1 || !dxt1)
        {
            pal[2] = Mix(pal[0], pal[1], 2, 1, 3); pal[3] = Mix(pal[0], pal[1], 1, 2, 3);
        }
        else
        {
            pal[2] = Mix(pal[0], pal[1], 1, 1, 2); pal[3] = [0, 0, 0];
        }
        bool threeColour = dxt1 && c0 <= c1;
        uint idx = 0;
        for (int i = 0; i < 16; i++)
        {
            var p = px[i];
            int k = clear && p.A < 128 ? 3
                : Nearest(pal, c => threeColour && c == pal[3] ? int.MaxValue
                    : (c[0] - p.R) * (c[0] - p.R) + (c[1] - p.G) * (c[1] - p.G) + (c[2] - p.B) * (c[2] - p.B));
            idx |= (uint)k << 2 * i;
        }
        var o = new byte[8];
        BitConverter.TryWriteBytes(o.AsSpan(0), (ushort)c0);
        BitConverter.TryWriteBytes(o.AsSpan(2), (ushort)c1);
        BitConverter.TryWriteBytes(o.AsSpan(4), idx);
        return o;
    }

    static int Nearest<T>(T[] pal, Func<T, int> cost)
    {
        int best = 0;
        for (int i = 1; i < pal.Length; i++) if (cost(pal[i]) < cost(pal[best])) best = i;
        return best;
    }

    static int To565(byte r, byte g, byte b) => (r * 31 + 127) / 255 << 11 | (g * 63 + 127) / 255 << 5 | (b * 31 + 127) / 255;

    static int[] From565(int c) => [(c >> 11 & 31) * 255 / 31, (c >> 5 & 63) * 255 / 63, (c & 31) * 255 / 31];

    static int Distance(int a, int b)
    {
        var x = From565(a); var y = From565(b);
        return (x[0] - y[0]) * (x[0] - y[0]) + (x[1] - y[1]) * (x[1] - y[1]) + (x[2] - y[2]) * (x[2] - y[2]);
    }

    static int[] Mix(int[] a, int[] b, int wa, int wb, int d) => [(wa * a[0] + wb * b[0]) / d, (wa * a[1] + wb * b[1]) / d, (wa * a[2] + wb * b[2]) / d];
}
