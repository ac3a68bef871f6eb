// Stand-in for the game folder's archives: loose files, WDF archives, the ini/wd.bin patches and the extra pack, for runs and tests (part of stubs/GameFolder).
using System.Text;
using ZALBENEX;

namespace StubGameFolder;

/// <summary>The folder being written. Loose files go to disk at once; files bound for the WDF archives
/// (c3.wdf, data.wdf), an extra pack or the packed patches (ini/wd.bin) are held until <see cref="Close"/>,
/// so a name written there is found only the way the game finds it.</summary>
sealed class Folder(string root)
{
    readonly string _root = root;
    readonly Dictionary<string, List<(uint Id, byte[] Data)>> _archives = new();
    readonly List<(string Name, byte[] Data)> _patches = [];
    readonly SortedSet<string> _packs = [];

    public void Loose(string path, byte[] data)
    {
        string at = Path.Combine(_root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(at)!);
        File.WriteAllBytes(at, data);
    }

    /// <summary>A text file as the game ships them: Latin-1 with CRLF line ends.</summary>
    public void Text(string path, string text) => Loose(path, Latin1(text));

    public static byte[] Latin1(string text) => Encoding.Latin1.GetBytes(text.ReplaceLineEndings("\r\n"));

    /// <summary>A file only inside c3.wdf or data.wdf, found by the hash of its lower-case name.</summary>
    public void Archive(string wdf, string path, byte[] data) => Entry(wdf, Wdf.StringId(path.Replace('\\', '/').ToLowerInvariant()), data);

    /// <summary>A file only inside an extra pack that ini/package.ini lists, found by its pack hash; the pack
    /// is the path's first folder.</summary>
    public void Pack(string path, byte[] data)
    {
        string pack = path[..path.IndexOf('/')] + ".wdf";
        _packs.Add(pack);
        Entry(pack, TerrainHost.ClPacks.CoHash(path), data);
    }

    /// <summary>Takes a loose file away, for an archive or a patch to hold instead.</summary>
    public byte[] Take(string path)
    {
        string at = Path.Combine(_root, path);
        byte[] data = File.ReadAllBytes(at);
        File.Delete(at);
        return data;
    }

    /// <summary>A c3/ file only in ini/wd.bin, which keeps its name without the c3/ the reader puts back.</summary>
    public void Patch(string c3Path, byte[] data) => _patches.Add((c3Path["c3/".Length..], data));

    void Entry(string archive, uint id, byte[] data)
    {
        if (!_archives.TryGetValue(archive, out var list)) _archives[archive] = list = [];
        list.Add((id, data));
    }

    /// <summary>Writes the held archives and patches.</summary>
    public void Close()
    {
        foreach (var (name, entries) in _archives) Loose(name, WdfBytes(entries));
        // The list names the two main archives as well, which the extra packs' reader passes over.
        if (_packs.Count > 0) Text("ini/package.ini", string.Join("\n", ["c3.wdf", "data.wdf", .. _packs]) + "\n");
        if (_patches.Count == 0) return;
        var o = new MemoryStream();
        var w = new BinaryWriter(o);
        // each entry: a length-prefixed name with the game's backslashes, a 64-bit size, the bytes
        foreach (var (name, data) in _patches)
        {
            byte[] n = Encoding.Latin1.GetBytes(name.Replace('/', '\\'));
            w.Write(n.Length); w.Write(n); w.Write((long)data.Length); w.Write(data);
        }
        Loose("ini/wd.bin", o.ToArray());
    }

    /// <summary>A WDF archive: magic, entry count and index offset, the files, then the 16-byte index
    /// entries (id, offset, size, spare room).</summary>
    static byte[] WdfBytes(List<(uint Id, byte[] Data)> entries)
    {
        var o = new MemoryStream();
        var w = new BinaryWriter(o);
        w.Write(0x57444650u); w.Write(entries.Count); w.Write(0);
        var index = new List<(uint Id, uint Offset, uint Size)>();
        foreach (var (id, data) in entries) { index.Add((id, (uint)o.Position, (uint)data.Length)); w.Write(data); }
        uint at = (uint)o.Position;
        foreach (var (id, offset, size) in index) { w.Write(id); w.Write(offset); w.Write(size); w.Write(0); }
        o.Position = 8;
        w.Write(at);
        return o.ToArray();
    }
}
