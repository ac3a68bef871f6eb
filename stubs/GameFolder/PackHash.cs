using System.Numerics;
using System.Text;

namespace StubGameFolder;

/// <summary>The hash an extra pack (ini/package.ini) files its entries by: the same as TerrainHost's
/// ClPacks.CoHash, which this project cannot call, since TerrainView turns into a Windows-only assembly on
/// Windows while the stand-in stays plain net10.0.</summary>
static class PackHash
{
    static readonly uint[] K =
        { 4189273641u, 1573948206u, 2861049375u, 3902847163u, 721948530u, 2491863574u, 1328475901u, 3650192847u, 984173652u, 3105948728u };

    public static uint Of(string path)
    {
        var bytes = Encoding.Latin1.GetBytes(path);
        // ASCII A-Z only are lowered, as the reader lowers them.
        for (int i = 0; i < bytes.Length; i++) if (bytes[i] is >= 65 and <= 90) bytes[i] += 32;
        int words = (bytes.Length + 3) / 4;
        var n = new byte[words * 4];
        bytes.CopyTo(n, 0);
        var m = new uint[words + 2];
        for (int i = 0; i < words; i++) m[i] = BitConverter.ToUInt32(n, i * 4);
        m[words] = K[3]; m[words + 1] = K[4];
        uint a = K[0], b = K[1], c = K[2];
        foreach (uint x in m)
        {
            a = BitOperations.RotateLeft(a, 1);
            uint d = K[5] ^ a;
            b ^= x; c ^= x;
            ulong p = (ulong)((d + c | K[6]) & K[7]) * b;
            uint u = (uint)p, v = (uint)(p >> 32);
            if (v != 0) u++;
            p = (ulong)u + v;
            uint e = (uint)p;
            if (p >> 32 != 0) e++;
            uint q = (d + b | K[8]) & K[9];
            b = e;
            p = (ulong)c * q;
            u = (uint)p; v = (uint)(p >> 32);
            ulong w = (ulong)v + v;
            if (w >> 32 != 0) u++;
            p = (ulong)u + (uint)w;
            e = (uint)p;
            if (p >> 32 != 0) e += 2;
            c = e;
        }
        return b ^ c;
    }
}
