// Stand-in for the game folder's packed map: a one-file 7z archive, its data compressed with LZMA, for runs and tests (part of stubs/GameFolder).
using System.Text;
using SharpCompress.Compressors.LZMA;

namespace StubGameFolder;

/// <summary>A one-file 7z archive, LZMA-packed. SharpCompress writes no 7z, so the container is laid out here
/// (signature header, the packed stream, a plain header) around SharpCompress's LZMA encoder.</summary>
static class SevenZip
{
    public static byte[] Make(string name, byte[] data)
    {
        var packed = new MemoryStream();
        byte[] props;
        using (var lzma = new LzmaStream(new LzmaEncoderProperties(), false, packed))
        {
            lzma.Write(data);
            props = lzma.Properties;
        }
        byte[] pack = packed.ToArray();

        var h = new MemoryStream();
        void B(params byte[] b) => h.Write(b);
        // 7z's variable-length number: the first byte's leading ones count the bytes that follow
        void N(ulong v)
        {
            byte first = 0, mask = 0x80;
            int i;
            for (i = 0; i < 8; i++)
            {
                if (v < 1UL << 7 * (i + 1)) { first |= (byte)(v >> 8 * i); break; }
                first |= mask;
                mask >>= 1;
            }
            h.WriteByte(first);
            for (; i > 0; i--) { h.WriteByte((byte)v); v >>= 8; }
        }
        B(0x01, 0x04);                                               // header, main streams
        B(0x06); N(0); N(1); B(0x09); N((ulong)pack.Length); B(0x00); // one packed stream at 0
        B(0x07, 0x0B); N(1); B(0x00);                                // one folder, inline
        N(1); B(0x23, 0x03, 0x01, 0x01); N((ulong)props.Length); B(props); // one coder: LZMA with its properties
        B(0x0C); N((ulong)data.Length); B(0x00);                     // its unpacked size
        B(0x08, 0x0A, 0x01); h.Write(BitConverter.GetBytes(Crc(data))); B(0x00); // the file's CRC
        B(0x00);
        byte[] file = Encoding.Unicode.GetBytes(name + "\0");
        B(0x05); N(1); B(0x11); N((ulong)file.Length + 1); B(0x00); B(file); B(0x00); // one file and its name
        B(0x00);
        byte[] head = h.ToArray();

        var start = new byte[20];
        BitConverter.TryWriteBytes(start.AsSpan(0), (ulong)pack.Length);
        BitConverter.TryWriteBytes(start.AsSpan(8), (ulong)head.Length);
        BitConverter.TryWriteBytes(start.AsSpan(16), Crc(head));
        var o = new MemoryStream();
        o.Write([0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C, 0, 4]);
        o.Write(BitConverter.GetBytes(Crc(start)));
        o.Write(start);
        o.Write(pack);
        o.Write(head);
        return o.ToArray();
    }

    static uint Crc(byte[] d)
    {
        uint c = 0xFFFFFFFF;
        foreach (byte b in d)
        {
            c ^= b;
            for (int k = 0; k < 8; k++) c = c >> 1 ^ 0xEDB88320 & 0 - (c & 1);
        }
        return ~c;
    }
}
