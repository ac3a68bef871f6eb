using System.Globalization;
using System.Text;

namespace ZALBENEX;

/// <summary>The model index ini/c3.wdb: the path, part, simple object and effect tables in one file, each
/// table's text as its loose ini file holds it, so every lookup answers as the loose table does.</summary>
public sealed class ModelIndex
{
    /// <summary>Entries per table: keys of the id=path tables plus sections of the others.</summary>
    public readonly Dictionary<string, int> Counts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Simple objects by id (3DSimpleObj's <c>ObjIDType&lt;id&gt;</c>): their Part/Texture pairs.</summary>
    public readonly Dictionary<uint, (uint Mesh, uint Texture)[]> SimpleObjects = new();
    /// <summary>The 3DEffect table by effect name.</summary>
    public readonly Dictionary<string, EffectDef> Effects = new(StringComparer.OrdinalIgnoreCase);

    readonly Dictionary<string, Dictionary<long, string>> _paths = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Dictionary<uint, (uint, uint)[]>> _parts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads the index: an int32 table count, then per table an int32 name length, the Latin-1
    /// name, an int32 text length and the text.</summary>
    public ModelIndex(byte[] b)
    {
        int at = 0;
        int Int()
        {
            if (at + 4 > b.Length) throw new InvalidDataException($"c3.wdb ends at {at}");
            at += 4;
            return BitConverter.ToInt32(b, at - 4);
        }
        byte[] Bytes(int n)
        {
            if (n < 0 || at + (long)n > b.Length) throw new InvalidDataException($"c3.wdb: {n} bytes at {at} do not fit");
            at += n;
            return b[(at - n)..at];
        }
        for (int t = 0, count = Int(); t < count; t++)
        {
            string name = Encoding.Latin1.GetString(Bytes(Int()));
            var ini = Ini.Parse(Bytes(Int()));
            Counts[name] = ini[""].Count + ini.Count - 1;
            // id=path lines. A 3dmotion key is its zero-padded digits read as one number, as MotionKey
            // builds it; the other tables are looked up by the id's plain digits, so "012" is not 12.
            bool padded = name.Equals("3dmotion", StringComparison.OrdinalIgnoreCase);
            var paths = _paths[name] = new();
            foreach (var (k, v) in ini[""])
                if (long.TryParse(k, NumberStyles.None, CultureInfo.InvariantCulture, out long id) && (padded || k == id.ToString()))
                    paths[id] = v;
            // part sections by their number, Mesh0/Texture0 onward
            var parts = _parts[name] = new();
            foreach (var (k, s) in ini)
                if (Plain(k, out uint key)) parts[key] = Pairs(s, "Mesh");
            if (name.Equals("3DSimpleObj", StringComparison.OrdinalIgnoreCase))
                foreach (var (k, s) in ini)
                    if (k.StartsWith("ObjIDType", StringComparison.OrdinalIgnoreCase) && Plain(k[9..], out uint id))
                        SimpleObjects[id] = Pairs(s, "Part");
            if (name.Equals("3DEffect", StringComparison.OrdinalIgnoreCase))
                foreach (var (k, s) in ini)
                    if (k.Length > 0) Effects[k] = Effect(k, s);
        }
    }

    // a number written as the loose tables' lookups write it
    static bool Plain(string digits, out uint n) =>
        uint.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out n) && digits == n.ToString();

    // Mesh<i>/Texture<i> (Part<i> for simple objects) from 0 while the mesh id reads; a texture that does
    // not read is 0, as the loose lookups take it.
    static (uint, uint)[] Pairs(Dictionary<string, string> s, string mesh)
    {
        var list = new List<(uint, uint)>();
        for (int i = 0; s.TryGetValue(mesh + i, out var m) && uint.TryParse(m, out uint id); i++)
            list.Add((id, s.TryGetValue("Texture" + i, out var t) && uint.TryParse(t, out uint tex) ? tex : 0));
        return list.ToArray();
    }

    // An effect's fields by their own names; a missing or unreadable one is 0.
    static EffectDef Effect(string name, Dictionary<string, string> s)
    {
        int I(string k) => s.TryGetValue(k, out var v) && int.TryParse(v, out int n) ? n : 0;
        float F(string k) => s.TryGetValue(k, out var v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0;
        var parts = new EffectPart[Math.Max(0, I("Amount"))];
        for (int i = 0; i < parts.Length; i++)
            parts[i] = new EffectPart(s.TryGetValue("Obj" + i, out var o) && uint.TryParse(o, out uint obj) ? obj : 0,
                s.TryGetValue("Texture" + i, out var t) && uint.TryParse(t, out uint tex) ? tex : 0, I("SrcBlend" + i), I("DstBlend" + i));
        return new EffectDef(name, I("Delay"), I("LoopTime"), I("FrameInterval"), I("LoopInterval"),
            F("OffsetX"), F("OffsetY"), F("OffsetZ"), parts);
    }

    /// <summary>The path an id=path table (3dobj, 3dtexture, 3dmotion, 3deffectobj) gives an id; null when
    /// the table or the id is not there.</summary>
    public string? Path(string table, long id) => _paths.TryGetValue(table, out var t) ? t.GetValueOrDefault(id) : null;

    /// <summary>The 3dmotion id of a body, weapon code and action: the loose key
    /// <c>{body:D4}{weapon:D3}{action:D3}</c> read as a number, so body 1, weapon 410, action 100 is 1410100.</summary>
    public static long MotionKey(int body, int weapon, int action) =>
        long.Parse($"{body:D4}{weapon:D3}{action:D3}", CultureInfo.InvariantCulture);

    /// <summary>A part table's (armor, armet, weapon, 3DSimpleObj) mesh and texture pairs for a key; null when
    /// the table or the key is not there.</summary>
    public (uint Mesh, uint Texture)[]? Parts(string table, uint key) =>
        _parts.TryGetValue(table, out var t) && t.TryGetValue(key, out var p) ? p : null;
}
