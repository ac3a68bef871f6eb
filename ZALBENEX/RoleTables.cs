namespace ZALBENEX;

using System.Numerics;

/// <summary>A mesh posed for drawing: its physics mesh, the posed positions, and the texture it is drawn with.</summary>
public sealed record PosedMesh(C3Phy Phy, Vector3[] Positions, string Texture);

/// <summary>What a character is wearing, by item id; Garment is 0 when none is worn.</summary>
public readonly record struct Gear(uint Armor, uint Helmet, uint WeaponR, uint WeaponL, uint Garment = 0);

/// <summary>The lookup tables for models, textures, motions and parts, answered from ini/c3.wdb
/// when it reads and from the loose ini tables otherwise.</summary>
public sealed class RoleTables {
    public readonly GameFiles Files;

    /// <summary>The index read out of ini/c3.wdb; <see cref="MeshPath"/> and friends answer from it
    /// when it is there.</summary>
    public readonly ModelIndex Index;

    public readonly string Source;

    // Read only when asked.
    Dictionary<string, string> _obj, _tex, _motion;

    /// <summary>The three path tables, read when first asked.</summary>
    Dictionary<string, string> Obj => _obj ??= Ini.Parse(Files.Need("ini/3dobj.ini"))[""];
    Dictionary<string, string> Tex => _tex ??= Ini.Parse(Files.Need("ini/3dtexture.ini"))[""];
    Dictionary<string, string> Motion => _motion ??= Ini.Parse(Files.Need("ini/3dmotion.ini"))[""];

    /// <summary>The part tables, each read when first asked.</summary>
    readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> _parts = new();
    /// <summary>
    /// The table path is the cache key, so each file is parsed at most once.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> Part(string table) =>
        _parts.TryGetValue(table, out var t) ? t : _parts[table] = Ini.Parse(Files.Need(table));

    /// <summary>Build the tables; with <c>useIndex</c> off the loose ini tables are used even when
    /// ini/c3.wdb is present.</summary>
    public RoleTables(GameFiles files, bool useIndex = true)
    {
        Files = files;
        // Source is set before each early return, so it always says which tables answer.
        Source = "the loose ini tables (asked for)";
        if (!useIndex) return;
        var wdb = files.Read("ini/c3.wdb");
        if (wdb == null) { Source = "the loose ini tables (no ini/c3.wdb)"; return; }
        // Any failure while reading the index leaves Index null, so every lookup falls back to the
        // loose tables.
        try
        {
            Index = new ModelIndex(wdb);
            Source = $"ini/c3.wdb ({string.Join(", ", Index.Counts.Select(c => $"{c.Value} {c.Key}"))})";
        }
        catch (Exception e) { Source = $"the loose ini tables (ini/c3.wdb did not read: {e.Message})"; }
    }

    /// <summary>The file a mesh id names.</summary>
    public string MeshPath(uint id) => Index is not null ? Index.Path("3dobj", id) : Obj.GetValueOrDefault(id.ToString());
    /// <summary>The file a texture id names.</summary>
    public string TexturePath(uint id) => Index is not null ? Index.Path("3dtexture", id) : Tex.GetValueOrDefault(id.ToString());
    /// <summary>The motion file for a body, weapon and action.</summary>
    public string MotionPath(int body, int weapon, int action) => Index is not null
        ? Index.Path("3dmotion", ModelIndex.MotionKey(body, weapon, action))
        : Motion.GetValueOrDefault($"{body:D4}{weapon:D3}{action:D3}");

    /// <summary>The first mesh a simple object's id names and the texture it is drawn with.</summary>
    public (uint Mesh, uint Texture)? SimpleObject(uint id)
    {
        if (Index is not null)
            return Index.SimpleObjects.TryGetValue(id, out var p) && p.Length > 0 ? p[0] : null;
        if (!Part("ini/3DSimpleObj.ini").TryGetValue("ObjIDType" + id, out var s)) return null;
        // A missing or unparsable Part0 means no object; a missing or unparsable Texture0 gives
        // texture 0.
        return !s.TryGetValue("Part0", out var m) || !uint.TryParse(m, out var mesh) ? null
             : (mesh, s.TryGetValue("Texture0", out var t) && uint.TryParse(t, out var tex) ? tex : 0);
    }

    Dictionary<uint, int> _ranges;
    /// <summary>The range column of an item's row in ini/itemtype.txt; 0 when the table
    /// does not list it.</summary>
    public int ItemRange(uint itemId)
    {
        if (_ranges == null)
        {
            _ranges = new();
            // A missing file reads as no rows, so every item then has range 0.
            foreach (var row in System.Text.Encoding.Latin1.GetString(
                         Files.Read("ini/itemtype.txt") ?? Array.Empty<byte>()).Split('\n'))
            {
                // Rows with 32 or fewer columns, or whose id or range does not parse, are skipped;
                // a later row with the same id overwrites an earlier one.
                var col = row.Split("@@");                  // id first, the range in column 32
                if (col.Length > 32 && uint.TryParse(col[0], out var id) && int.TryParse(col[32], out var r))
                    _ranges[id] = r;
            }
        }
        return _ranges.GetValueOrDefault(itemId);
    }

    /// <summary>The part for a table key, with the file its mesh and texture are found in, or
    /// null when the key is blank or the mesh is not on disk.</summary>
    public (C3File Mesh, string Texture)? TryPart(string table, long key)
    {
        uint mesh, tex;
        if (Index is not null)
        {
            // The index is keyed by uint, so a negative or oversized key returns null here instead
            // of wrapping in the cast. The table name drops folder and extension:
            // "ini/3DSimpleObj.ini" looks up "3DSimpleObj".
            if (key is < 0 or > uint.MaxValue ||
                Index.Parts(Path.GetFileNameWithoutExtension(table), (uint)key) is not { Length: > 0 } p) return null;
            (mesh, tex) = p[0];
        }
        else
        {
            // Only the first mesh and texture of a row are used, as the index branch uses only
            // p[0].
            if (!Part(table).TryGetValue(key.ToString(), out var row) ||
                !row.TryGetValue("Mesh0", out var m) || !uint.TryParse(m, out mesh)) return null;
            tex = row.TryGetValue("Texture0", out var t) && uint.TryParse(t, out var tn) ? tn : 0;
        }
        // Null when the mesh id has no path or its file cannot be read; a texture id with no path
        // gives an empty string, and the part is still returned.
        return MeshPath(mesh) is not { } p2 || Files.Read(p2) is not { } b ? null : (C3File.Parse(b), TexturePath(tex) ?? "");
    }
}
