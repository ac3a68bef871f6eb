/*
 * Rasterises text runs with Windows GDI into an RGBA byte array. TryCreate builds one memory DC
 * holding a 2048 by 64 top-down 32-bit DIB section and a non-antialiased font, kept for the
 * instance's life and released by Dispose. Render draws each run in white onto that shared sheet
 * and reads back the lit pixels as ink tagged with the run's colour. It then composites the ink
 * into a fresh buffer, optionally over a black shadow one pixel down and right. Because the sheet
 * is shared, it is cleared and flushed around every run.
 */
using System.Runtime.InteropServices;

namespace ZALBENEX;

public sealed class GdiText : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Size2 { public int Cx, Cy; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TextMetric
    {
        public int Height, Ascent, Descent, InternalLeading, ExternalLeading, AveCharWidth, MaxCharWidth, Weight, Overhang;
        public int DigitizedAspectX, DigitizedAspectY;
        public char FirstChar, LastChar, DefaultChar, BreakChar;
        public byte Italic, Underlined, StruckOut, PitchAndFamily, FontCharSet;
    }

    [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll", EntryPoint = "CreateDIBSection")]
    private static extern nint CreateDIBSection(
        nint dc, ref BitmapInfoHeader head, uint usage, out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll", EntryPoint = "CreateFontW", CharSet = CharSet.Unicode)]
    private static extern nint CreateFontW(
        int height, int width, int escapement, int orientation, int weight,
        uint italic, uint underline, uint strikeOut, uint charSet,
        uint outPrecision, uint clipPrecision, uint quality, uint pitchAndFamily, string face);

    [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
    private static extern nint SelectObject(nint dc, nint obj);

    [DllImport("gdi32.dll", EntryPoint = "SetBkMode")]
    private static extern int SetBkMode(nint dc, int mode);

    // 0x00BBGGRR
    [DllImport("gdi32.dll", EntryPoint = "SetTextColor")]
    private static extern uint SetTextColor(nint dc, uint colour);

    [DllImport("gdi32.dll", EntryPoint = "TextOutW", CharSet = CharSet.Unicode)]
    private static extern bool TextOutW(nint dc, int x, int y, string text, int length);

    [DllImport("gdi32.dll", EntryPoint = "GetTextExtentPoint32W", CharSet = CharSet.Unicode)]
    private static extern bool GetTextExtentPoint32W(nint dc, string text, int length, out Size2 size);

    [DllImport("gdi32.dll", EntryPoint = "GetTextMetricsW", CharSet = CharSet.Unicode)]
    private static extern bool GetTextMetricsW(nint dc, out TextMetric tm);

    [DllImport("gdi32.dll", EntryPoint = "GdiFlush")]
    private static extern bool GdiFlush();

    [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
    private static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern bool DeleteObject(nint obj);

    private const int MaxW = 2048, MaxH = 64;
    public const int MaxWidth = MaxW - 1; // RGBA source is MaxW px wide; the shadow at w + 1 must still land on-sheet
    private readonly nint _dc, _bitmap, _bits, _font;
    private static readonly int[] Zeros = new int[MaxW];
    public int Height { get; }

    private GdiText(nint dc, nint bitmap, nint bits, nint font, int height) =>
        (_dc, _bitmap, _bits, _font, Height) = (dc, bitmap, bits, font, height);

    // null off Windows, when gdi32 is missing, when any handle fails to create or when the font is too tall
    public static GdiText? TryCreate(string face = "Arial", int height = -12, int weight = 400, bool italic = false)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var dc = CreateCompatibleDC(nint.Zero);
            // Size 40 is the header size; the negative height makes the DIB top-down, so row gy
            // starts gy * MaxW * 4 bytes into bits.
            var head = new BitmapInfoHeader { Size = 40, Width = MaxW, Height = -MaxH, Planes = 1, BitCount = 32 };
            var bitmap = CreateDIBSection(dc, ref head, 0, out var bits, nint.Zero, 0);
            // charset 1 + quality 3: default charset, no antialiasing
            var font = CreateFontW(height, 0, 0, 0, weight, italic ? 1u : 0u, 0, 0, 1, 0, 0, 3, 0, face);
            if (dc == nint.Zero || bitmap == nint.Zero || bits == nint.Zero || font == nint.Zero) return null;
            // Bitmap and font are selected before the metrics are read, since GetTextMetricsW
            // reports the DC's current font.
            SelectObject(dc, bitmap); SelectObject(dc, font);
            SetBkMode(dc, 1); // TRANSPARENT
            // White ink on the zeroed sheet lets Render treat any nonzero pixel as drawn.
            SetTextColor(dc, 0x00FFFFFF);
            GetTextMetricsW(dc, out var tm);
            // Keeping Height below MaxH keeps the Height-row scan inside the sheet; this path
            // frees the three handles it made.
            if (tm.Height >= MaxH)
            {
                DeleteDC(dc); DeleteObject(bitmap); DeleteObject(font);
                return null;
            }
            return new GdiText(dc, bitmap, bits, font, tm.Height);
        }
        catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { return null; }
    }

    /// <summary>
    /// Pixel width of the string in the selected font, or 0 for empty text or a failed call.
    /// </summary>
    public int Width(string s) => s.Length == 0 ? 0 : GetTextExtentPoint32W(_dc, s, s.Length, out var z) ? z.Cx : 0;

    // rgb is in display order 0xRRGGBB; each run is drawn and scanned on its own.
    public byte[] Render(IEnumerable<(int X, string Text, uint Rgb)> runs, int w, bool shadow = true)
    {
        // Out-of-range widths are clamped, so w = 0 yields a one-pixel-wide image rather than an
        // empty one.
        w = Math.Clamp(w, 1, MaxWidth);
        var h = Height + 1; // shadows reach one pixel down
        // Output is w by Height + 1 pixels of four bytes, all zero (transparent) until ink or
        // shadow is put.
        var rgba = new byte[w * h * 4];
        // Each entry is a pixel index into the w-wide output plus the run's colour.
        var ink = new List<(int I, uint Rgb)>();
        var row = new int[w];
        foreach (var (x, text, rgb) in runs)
        {
            if (text.Length == 0 || x >= w) continue;
            // Zeroes the area scanned below so the previous run's pixels are not counted again.
            Clear(w + 1, h);
            TextOutW(_dc, x, 0, text, text.Length);
            GdiFlush(); // the DIB bits are only current after a flush
            for (var gy = 0; gy < Height; gy++)
            {
                // Only the first w pixels of each sheet row are read; each int holds B, G, R and
                // an unused byte little-endian, so the mask ignores that top byte.
                Marshal.Copy(_bits + gy * MaxW * 4, row, 0, w);
                for (var gx = 0; gx < w; gx++)
                    if ((row[gx] & 0xFFFFFF) != 0) ink.Add((gy * w + gx, rgb));
            }
        }
        if (shadow) // all shadows first, glyphs on top, so adjacent ink glyphs never shadow each other
            foreach (var (i, _) in ink)
            {
                // With w = 10, index 19 gives row 2, column 10, which the edge check drops; the
                // extra output row holds shadows of the bottom glyph row.
                var r = i / w + 1; var c = i % w + 1;
                if (c < w) Put(rgba, (r * w + c) * 4, 0);
            }
        // Glyph pixels overwrite shadows, and where runs overlap the later run wins.
        foreach (var (i, rgb) in ink) Put(rgba, i * 4, rgb);
        return rgba;
    }

    /// <summary>
    /// Writes 0xRRGGBB as R, G, B bytes with full alpha; rgb 0 gives the opaque black shadow.
    /// </summary>
    private static void Put(byte[] rgba, int i, uint rgb)
    { rgba[i] = (byte)(rgb >> 16); rgba[i + 1] = (byte)(rgb >> 8); rgba[i + 2] = (byte)rgb; rgba[i + 3] = 0xFF; }

    private void Clear(int w, int h)
    {
        GdiFlush(); // pending draws must land before the bits are zeroed
        // Both caps keep the zeroing inside the MaxW by MaxH sheet.
        for (var r = 0; r < h && r < MaxH; r++) Marshal.Copy(Zeros, 0, _bits + r * MaxW * 4, Math.Min(w, MaxW));
    }

    public void Dispose() { DeleteDC(_dc); DeleteObject(_bitmap); DeleteObject(_font); }
}
