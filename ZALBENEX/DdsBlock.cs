namespace ZALBENEX;

// The DXT block decoder of Dds
public static partial class Dds
{
    // One 4x4 block at (x, y): DXT3 and DXT5 put 8 bytes of alpha before the 8-byte colour block. Pixels past the
    // picture's right or bottom edge are dropped; the output is R, G, B, A as Uncompressed writes it.
    static void Block(byte[] d, int off, int format, byte[] outp, int w, int h, int x, int y)
    {
        var alpha = new int[16];
        if (format == 3)
            // explicit 4-bit alphas, low nibble first; 15 becomes 255
            for (int i = 0; i < 16; i++) alpha[i] = (d[off + i / 2] >> 4 * (i % 2) & 15) * 17;
        else if (format == 5)
        {
            int a0 = d[off], a1 = d[off + 1];
            var pal = new int[8]; pal[0] = a0; pal[1] = a1;
            // a0 above a1: six steps between them; otherwise four, then 0 and 255
            if (a0 > a1) for (int i = 1; i <= 6; i++) pal[1 + i] = ((7 - i) * a0 + i * a1) / 7;
            else { for (int i = 1; i <= 4; i++) pal[1 + i] = ((5 - i) * a0 + i * a1) / 5; pal[6] = 0; pal[7] = 255; }
            ulong bits = 0;
            for (int i = 0; i < 6; i++) bits |= (ulong)d[off + 2 + i] << 8 * i;
            for (int i = 0; i < 16; i++) alpha[i] = pal[bits >> 3 * i & 7];
        }
        else Array.Fill(alpha, 255);
        if (format != 1) off += 8;
        int c0 = d[off] | d[off + 1] << 8, c1 = d[off + 2] | d[off + 3] << 8;
        var col = new int[4, 3];
        Rgb565(c0, out col[0, 0], out col[0, 1], out col[0, 2]);
        Rgb565(c1, out col[1, 0], out col[1, 1], out col[1, 2]);
        // DXT1 with the first colour not above the second has three colours and a transparent black; DXT3/5
        // colour blocks always have four.
        bool three = format == 1 && c0 <= c1;
        for (int k = 0; k < 3; k++)
            if (three) { col[2, k] = (col[0, k] + col[1, k]) / 2; col[3, k] = 0; }
            else { col[2, k] = (2 * col[0, k] + col[1, k]) / 3; col[3, k] = (col[0, k] + 2 * col[1, k]) / 3; }
        uint idx = BitConverter.ToUInt32(d, off + 4);
        for (int i = 0; i < 16; i++)
        {
            int px = x + i % 4, py = y + i / 4;
            if (px >= w || py >= h) continue;
            int c = (int)(idx >> 2 * i & 3), o = (py * w + px) * 4;
            outp[o] = (byte)col[c, 0]; outp[o + 1] = (byte)col[c, 1]; outp[o + 2] = (byte)col[c, 2];
            outp[o + 3] = (byte)(three && c == 3 ? 0 : alpha[i]);
        }
    }
}
