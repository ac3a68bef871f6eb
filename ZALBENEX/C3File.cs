using System.Text;

namespace ZALBENEX;

/// <summary>One key of a mesh's fade, draw or cell track, in the order the file holds it.</summary>
public sealed record C3Key(int Frame, float Alpha, int Draw, int Cell);

/// <summary>A C3 file's meshes and motion tracks, in file order.</summary>
public sealed class C3File
{
    public readonly List<C3Phy> Phys = [];
    /// <summary>One track per mesh piece, matched by position.</summary>
    public readonly List<C3Motion> Motions = [];

    /// <summary>Reads the <c>PHY </c> (76-byte vertex), <c>PHY4</c> (40-byte vertex) and <c>MOTI</c> blocks;
    /// other blocks (the effects' PTCL, SHAP, SMOT) are passed over.</summary>
    public static C3File Parse(byte[] b)
    {
        if (b.Length < 16 || Encoding.ASCII.GetString(b, 0, 16) != "MAXFILE C3 00001") throw new InvalidDataException("not a C3 file");
        var file = new C3File();
        // Each block is a 4-byte tag, an int32 size and the data; a few stray bytes after the last
        // block are not one.
        for (int at = 16; at + 8 <= b.Length;)
        {
            string tag = Encoding.ASCII.GetString(b, at, 4);
            int size = BitConverter.ToInt32(b, at + 4);
            if (size < 0 || at + 8L + size > b.Length) throw new InvalidDataException($"C3 block {tag} at {at}: {size} bytes do not fit");
            var data = new ReadOnlySpan<byte>(b, at + 8, size);
            if (tag == "PHY ") file.Phys.Add(C3Phy.Parse(data, 76));
            else if (tag == "PHY4") file.Phys.Add(C3Phy.Parse(data, 40));
            else if (tag == "MOTI") file.Motions.Add(C3Motion.Parse(data));
            at += 8 + size;
        }
        return file;
    }
}
