/*
 * Finds game files by name across a packed patch file, loose files, WDF archives and an optional
 * fallback, and parses ini text. Wdf reads an archive's index once and serves entries by a 32-bit
 * id, which StringId derives from the lower-cased name. GameFiles tries each source in turn in
 * Read. Ini turns bytes into sections of keys, either all of them or a single section found by its
 * heading.
 */
using System.Numerics;
using System.Text;

namespace ZALBENEX;

// WDF archive reader
public sealed class Wdf : IDisposable
{
    /// <summary>
    /// Shared by every read; Read locks on it so that another thread cannot split a seek from its
    /// read.
    /// </summary>
    readonly FileStream _file;
    /// <summary>
    /// Maps an entry id to its offset and size; a repeated id keeps the later entry.
    /// </summary>
    readonly Dictionary<uint, (uint off, uint size)> _index = new();

    public Wdf(string path, bool anyMagic = false)
    {
        _file = File.OpenRead(path);
        // A file that is not a whole archive is closed again before the error goes on.
        try
        {
            Span<byte> header = stackalloc byte[12];
            _file.ReadExactly(header);
            // anyMagic skips the signature check. The header then gives the entry count and the
            // offset of the index.
            if (!anyMagic && BitConverter.ToUInt32(header) != 0x57444650) throw new InvalidDataException(path + " is not a WDF archive");
            uint count = BitConverter.ToUInt32(header[4..]), indexStart = BitConverter.ToUInt32(header[8..]);
            var entries = new byte[(int)count * 16];
            _file.Position = indexStart; _file.ReadExactly(entries);
            // Each index entry is 16 bytes holding id, offset and size; the fourth word is not
            // read.
            for (int e = 0; e < count; e++) _index[BitConverter.ToUInt32(entries, e * 16)] =
                (BitConverter.ToUInt32(entries, e * 16 + 4), BitConverter.ToUInt32(entries, e * 16 + 8));
        }
        catch { _file.Dispose(); throw; }
    }

    public byte[] Read(uint id)
    {
        // An unknown id gives null rather than throwing, so GameFiles can go on to the next
        // archive.
        if (!_index.TryGetValue(id, out var e)) return null;
        var data = new byte[(int)e.size];
        lock (_file) { _file.Position = e.off; _file.ReadExactly(data); }
        return data;
    }

    public void Dispose() => _file.Dispose();

    // WDF entry id: a hash over the name (up to 256 bytes) padded with two
    // fixed words
    public static uint StringId(string name)
    {
        // The name fills at most 256 bytes of a zeroed 280-byte buffer, which is read as 70
        // little-endian words. Hashing stops at the first word equal to zero or after 64 words,
        // and then two fixed words are appended, so n is at most 66.
        var buf = new byte[70 * 4];
        var raw = Encoding.Latin1.GetBytes(name);
        Array.Copy(raw, buf, Math.Min(raw.Length, 256));
        var w = new uint[70];
        for (int i = 0; i < 70; i++) w[i] = BitConverter.ToUInt32(buf, i * 4);
        int n = 0;
        for (; n < 64 && w[n] != 0; n++) { }
        w[n++] = 2615624776u; w[n++] = 1727278152u;
        uint r0 = 4110059816u, r1 = 933775118u, r2 = 2002301995u;
        // Each of the n words is mixed into both r1 and r2 together with a rotating r0 term; only
        // r1 ^ r2 is returned.
        for (int i = 0; i < n; i++)
        {
            r0 = BitOperations.RotateLeft(r0, 1);
            uint k = 645597969u ^ r0; r1 ^= w[i]; r2 ^= w[i];
            ulong pa = (ulong)r1 * ((k + r2 | 33818625u) & 3220144095u);
            uint pl = (uint)pa, ph = (uint)(pa >> 32);
            ulong sa = (ulong)pl + ph + (ph != 0 ? 1u : 0u);
            uint nr1 = (uint)sa + (uint)(sa >> 32);
            ulong pb = (ulong)r2 * ((k + r1 | 8405025u) & 2113862655u);
            pl = (uint)pb; ph = (uint)(pb >> 32);
            ulong sb = ph + (ulong)ph;
            ulong lo = (ulong)pl + (uint)sb + (uint)(sb >> 32);
            uint nr2 = (uint)lo;
            if (lo >> 32 != 0) nr2 += 2;
            r1 = nr1; r2 = nr2;
        }
        return r1 ^ r2;
    }
}

/// <summary>Game files: packed patches, loose files under the root, then the
/// WDF archives c3.wdf and data.wdf, then an optional fallback.</summary>
public sealed class GameFiles : IDisposable
{
    public string Root { get; }
    readonly Wdf[] _archives;
    readonly Dictionary<string, byte[]> _packed;

    public GameFiles(string root)
    {
        Root = root;
        // Archives missing from the root are skipped, and this order is the search order.
        _archives = new[] { "c3.wdf", "data.wdf" }.Select(n => Path.Combine(root, n)).Where(File.Exists)
            .Select(p => new Wdf(p)).ToArray();
        _packed = Packed(Path.Combine(root, "ini", "wd.bin"));
    }

    // packed patch files: a length-prefixed path, a 64-bit size, then that
    // many bytes per entry, filed under c3/
    static Dictionary<string, byte[]> Packed(string path)
    {
        // Names compare case-insensitively, so patch lookups ignore case.
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(path)) return files;
            var data = File.ReadAllBytes(path);
            for (int p = 0; p + 4 <= data.Length;)
            {
                int len = BitConverter.ToInt32(data, p);
                // A bad length or an entry that runs past the end stops parsing and keeps the
                // entries already read; an IOException returns whatever was collected.
                if (len <= 0 || p + 4 + len + 8 > data.Length) break;
                // Backslashes become slashes and "c3/" is prefixed, so an entry "a\b.dds" is found
                // as "c3/a/b.dds".
                var name = "c3/" + Encoding.Latin1.GetString(data, p + 4, len).Replace('\\', '/');
                long size = BitConverter.ToInt64(data, p + 4 + len);
                p += 4 + len + 8;
                if (size < 0 || p + size > data.Length) break;
                files[name] = data.AsSpan(p, (int)size).ToArray();
                p += (int)size;
            }
        }
        catch (IOException) { }
        return files;
    }

    public byte[] Read(string name)
    {
        // Backslashes become slashes and surrounding spaces are trimmed; the first source that has
        // the name wins.
        name = name.Replace('\\', '/').Trim();
        if (_packed.TryGetValue(name, out var patch)) return patch;
        var loose = Path.Combine(Root, name);
        if (File.Exists(loose)) return File.ReadAllBytes(loose);
        // Archive ids are taken over the lower-cased name, so archive lookups also ignore ASCII
        // case.
        var id = Wdf.StringId(name.ToLowerInvariant());
        foreach (var archive in _archives)
            if (archive.Read(id) is { } data) return data;
        return Fallback?.Invoke(name);
    }

    /// <summary>
    /// Asked only when no other source has the file; if it is null, Read returns null.
    /// </summary>
    public Func<string, byte[]> Fallback { get; set; }

    public byte[] Need(string name) =>
        Read(name) ?? throw new FileNotFoundException("game file not found: " + name);
    public void Dispose() { foreach (var a in _archives) a.Dispose(); }
}

/// <summary>ini files: sections of key=value.</summary>
public static class Ini
{
    // the last key wins on a duplicate; a repeated section heading continues
    // the first one
    public static Dictionary<string, Dictionary<string, string>> Parse(byte[] data)
    {
        // Keys before any heading go to the section named by the empty string.
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var section = result[""] = new(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in Encoding.Latin1.GetString(data).Split('\n'))
        {
            // Trimming also removes the carriage return left by CRLF line ends.
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (line[0] == '[' && line.EndsWith(']'))
            {
                string name = line[1..^1];
                if (!result.TryGetValue(name, out section)) result[name] = section = new(StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                int eq = line.IndexOf('=');
                // Splits at the first '=', so "a = b=c" stores key a with value b=c; lines with no
                // '=' or that start with it are ignored.
                if (eq > 0) section[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }
        return result;
    }

    /// <summary>
    /// Returns one section without parsing the rest of the data. The heading must match byte for
    /// byte and start a line, and the section runs up to the next line that starts with '['.
    /// Returns null when no such heading exists.
    /// </summary>
    public static Dictionary<string, string> Section(byte[] data, string name)
    {
        var all = data.AsSpan(); var heading = Encoding.Latin1.GetBytes("[" + name + "]");
        for (int at = 0; at < all.Length;)
        {
            int hit = all[at..].IndexOf(heading);
            if (hit < 0) break;
            hit += at;
            if (hit == 0 || all[hit - 1] == '\n')
            {
                int end = all[(hit + heading.Length)..].IndexOf("\n["u8);
                return Parse((end < 0 ? all[hit..] : all.Slice(hit, heading.Length + end)).ToArray()).GetValueOrDefault(name);
            }
            // A heading found mid-line is passed over, and the search resumes one byte later.
            at = hit + 1;
        }
        return null;
    }
}
