namespace Tests;

using StubGameFolder;
using Xunit;
using ZALBENEX;

public class DdsTests
{
    static readonly (byte R, byte G, byte B)[] Colours = [(255, 0, 0), (0, 255, 0), (0, 0, 255), (255, 255, 255), (0, 0, 0), (255, 255, 0)];

    // Two RGB565-exact colours per 4x4 block in a checker; alphas each format holds exactly (DXT3 in 17ths, DXT5
    // two per block).
    static (byte R, byte G, byte B, byte A) Pixel(string format, int x, int y)
    {
        var c = Colours[(x / 4 + 2 * (y / 4) + (x + y) % 2) % Colours.Length];
        byte a = format switch
        {
            "DXT1" => 255,
            "DXT3" => (byte)((x + 3 * y) % 16 * 17),
            _ => (byte)((x + y) % 2 == 0 ? 30 + 40 * (x / 4) : 220),
        };
        return (c.R, c.G, c.B, a);
    }

    // 10x6 has edge blocks on the right and bottom: a pixel written past the edge would land on the next row or
    // outside the picture.
    [Theory]
    [InlineData("DXT1")]
    [InlineData("DXT3")]
    [InlineData("DXT5")]
    public void DecodesThePictureItWasMadeFrom(string format)
    {
        const int w = 10, h = 6;
        var (dw, dh, px) = Dds.DecodeAny(DdsFile.Make(w, h, format, (x, y) => Pixel(format, x, y)));
        Assert.Equal((w, h), (dw, dh));
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int o = (y * w + x) * 4;
                Assert.Equal(Pixel(format, x, y), (px[o], px[o + 1], px[o + 2], px[o + 3]));
            }
    }

    // A 4x1 picture whose one block has indices 0, 1, 2, 3 on its first row.
    static byte[] OneRow(string format, byte[] alpha, int c0, int c1)
    {
        var d = DdsFile.Make(4, 1, format, (x, y) => (0, 0, 0, 255));
        int off = 128;
        if (format != "DXT1") { alpha.CopyTo(d, off); off += 8; }
        BitConverter.TryWriteBytes(d.AsSpan(off), (ushort)c0);
        BitConverter.TryWriteBytes(d.AsSpan(off + 2), (ushort)c1);
        BitConverter.TryWriteBytes(d.AsSpan(off + 4), 0xE4u);
        return d;
    }

    [Theory]
    // first colour above the second: four colours, thirds between them
    [InlineData("DXT1", 0xFFFF, 0x0000, new byte[] { 255, 170, 85 }, 255)]
    // not above: three colours (the midpoint) and transparent black
    [InlineData("DXT1", 0x0000, 0xFFFF, new byte[] { 0, 127, 0 }, 0)]
    // DXT3's colour block has four colours whatever the order
    [InlineData("DXT3", 0x0000, 0xFFFF, new byte[] { 0, 85, 170 }, 255)]
    public void ColourModeFollowsTheEndPointsOrder(string format, int c0, int c1, byte[] grey, int lastAlpha)
    {
        var (_, _, px) = Dds.Decode(OneRow(format, Enumerable.Repeat((byte)0xFF, 8).ToArray(), c0, c1));
        Assert.Equal(grey[0], px[0]);
        Assert.Equal(c1 == 0 ? 0 : 255, px[4]);
        Assert.Equal(grey[1], px[8]);
        Assert.Equal([grey[2], grey[2], grey[2], (byte)lastAlpha], px[12..16]);
    }

    [Theory]
    // a0 above a1: six steps between them (indices 0, 2, 6, 7)
    [InlineData(200, 60, new byte[] { 200, 180, 100, 80 })]
    // not above: four steps, then 0 and 255
    [InlineData(60, 200, new byte[] { 60, 88, 0, 255 })]
    public void Dxt5AlphaSteps(int a0, int a1, byte[] expected)
    {
        // 3-bit indices 0, 2, 6, 7 for the first four pixels
        ulong bits = 0 | 2 << 3 | 6 << 6 | 7 << 9;
        var alpha = new byte[8]; alpha[0] = (byte)a0; alpha[1] = (byte)a1;
        for (int i = 0; i < 6; i++) alpha[2 + i] = (byte)(bits >> 8 * i);
        var (_, _, px) = Dds.Decode(OneRow("DXT5", alpha, 0xFFFF, 0));
        Assert.Equal(expected, new[] { px[3], px[7], px[11], px[15] });
    }
}
