/*
 * Opens the packs named in ini/package.ini under a root folder and returns a reader that turns a
 * slash-separated path into file bytes. The text before the first slash picks a pack by name,
 * ignoring case, and CoHash of the whole path is the key passed to that pack's Read. Open returns
 * null when the ini is missing or no pack opens.
 */
using System.IO;
using System.Numerics;
using System.Text;
using ZALBENEX;

namespace TerrainHost;

/// <summary>ClassicLords packs listed in ini/package.ini: a path's first folder picks the pack and
/// CoHash finds the file in it.</summary>
static class ClPacks
{
    static readonly uint[] K =
        { 4189273641u, 1573948206u, 2861049375u, 3902847163u, 721948530u, 2491863574u, 1328475901u, 3650192847u, 984173652u, 3105948728u };

    public static Func<string, byte[]?>? Open(string root)
    {
        var ini = Path.Combine(root, "ini", "package.ini");
        if (!File.Exists(ini)) return null;
        var packs = new Dictionary<string, Wdf>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in File.ReadAllLines(ini, Encoding.Latin1))
        {
            string p = Path.Combine(root, line.Trim()), name = Path.GetFileNameWithoutExtension(line.Trim());
            // Empty names, the packs named data and c3, repeated names (the first listed wins) and
            // files that do not exist are skipped.
            if (name.Length == 0 || name.Equals("data", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("c3", StringComparison.OrdinalIgnoreCase) || packs.ContainsKey(name) || !File.Exists(p)) continue;
            // A pack that fails to open is logged and left out, and the others still load.
            try { packs[name] = new Wdf(p, true); }
            catch (Exception e) { Log.Line("pack " + line.Trim() + ": " + e.Message); }
        }
        Log.Line("ClassicLords packs: " + (packs.Count == 0 ? "none" : string.Join(", ", packs.Keys)));
        return packs.Count == 0 ? null : path =>
        {
            int i = path.IndexOf('/');
            // A path with no slash, or one starting with a slash, gives null. For "abc/x.dds", the
            // pack named abc is searched.
            return i > 0 && packs.TryGetValue(path[..i], out var pack) ? pack.Read(CoHash(path)) : null;
        };
    }

    /// <summary>
    /// Folds the path into 32 bits. The bytes are padded to whole words and two key words are
    /// appended. Each word is mixed into b and c through 64-bit products, whose high halves are
    /// added back with carries, and the result is b XOR c.
    /// </summary>
    public static uint CoHash(string path)
    {
        var bytes = Encoding.Latin1.GetBytes(path);
        // Only bytes 65 to 90 (A to Z) are lowered, so case never changes the key while Latin-1
        // accented letters stay as they are.
        for (int i = 0; i < bytes.Length; i++) if (bytes[i] is >= 65 and <= 90) bytes[i] += 32;
        // Zero padding rounds up to whole words. For a 5-byte path, words is 2, n holds 8 bytes
        // and m holds 4 entries.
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
