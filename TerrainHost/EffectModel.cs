/*
 * Parses a C3 effect file into meshes paired with motions, particle blocks and shapes, and takes
 * the frame count as the longest of these. After the C3 parser reads the meshes, the raw bytes are
 * walked again as tag and size chunks starting at offset 16. A SMOT chunk fills the motion of the
 * latest SHAP only and then detaches it, so a second SMOT, or one before any SHAP, is ignored.
 */
using System.Numerics;
using System.Text;

namespace TerrainHost;

/// <summary>An effect model: a C3 file's meshes and motions plus its PTCL particle blocks and its
/// SHAP shapes, each moved by the SMOT block that follows it.</summary>
sealed class EffectModel
{
    /// <summary>A shape's first line (A to B), its length and its per-frame motion.</summary>
    public sealed class Shape { public Vector3 A, B; public int Length; public Matrix4x4[] Motion = []; }

    /// <summary>Particles per frame: positions, sizes, angles and the frame's matrix; null where a
    /// frame has none.</summary>
    public sealed class Ptcl { public int Grid = 1; public readonly List<(Vector3[] Pos, float[] Size, float[] Ang, Matrix4x4 Points)?> Frames = []; }

    public readonly List<(ZALBENEX.C3Phy Mesh, ZALBENEX.C3Motion? Motion)> Meshes = [];
    public readonly List<Ptcl> Particles = [];
    public readonly List<Shape> Shapes = [];
    public int Frames = 1;

    public static EffectModel Parse(byte[] b)
    {
        var eff = new EffectModel();
        if (b.Length < 16 || Encoding.ASCII.GetString(b, 0, 16) != "MAXFILE C3 00001") throw new InvalidDataException("not a C3 file");
        var c3 = ZALBENEX.C3File.Parse(b);
        // Mesh i takes motion i. When there are fewer motions it takes the first one, or null when
        // there are none.
        for (int i = 0; i < c3.Phys.Count; i++) eff.Meshes.Add((c3.Phys[i], i < c3.Motions.Count ? c3.Motions[i] : c3.Motions.FirstOrDefault()));
        Shape? shape = null;
        for (int at = 16; at + 8 <= b.Length;)
        {
            string tag = Encoding.ASCII.GetString(b, at, 4);
            int size = BitConverter.ToInt32(b, at + 4);
            // A negative size or one that overruns the buffer ends the walk, and the chunks
            // already read are kept.
            if (size < 0 || at + 8 + size > b.Length) break;
            var data = new ReadOnlySpan<byte>(b, at + 8, size);
            if (tag == "PTCL") eff.Particles.Add(ReadPtcl(data));
            else if (tag == "SHAP") eff.Shapes.Add(shape = ReadShape(data));
            else if (tag == "SMOT" && shape != null)
            {
                int n = BitConverter.ToInt32(data);
                // The count is capped by the 64-byte matrices that fit after the 4-byte count. For
                // example, a size of 132 gives 2 matrices even if n says 5.
                shape.Motion = new Matrix4x4[Math.Max(0, Math.Min(n, (size - 4) / 64))];
                for (int k = 0; k < shape.Motion.Length; k++) shape.Motion[k] = ZALBENEX.C3Phy.ReadMatrix(data[(4 + k * 64)..]);
                shape = null;
            }
            at += 8 + size;
        }
        // Frames starts at 1, so an effect with no animation still has one frame.
        foreach (var (_, m) in eff.Meshes) if (m != null) eff.Frames = Math.Max(eff.Frames, m.Frames);
        foreach (var p in eff.Particles) eff.Frames = Math.Max(eff.Frames, p.Frames.Count);
        foreach (var s in eff.Shapes) eff.Frames = Math.Max(eff.Frames, s.Motion.Length);
        return eff;
    }

    static Ptcl ReadPtcl(ReadOnlySpan<byte> c)
    {
        var p = new Ptcl();
        int at = 4 + BitConverter.ToInt32(c);                        // a length-prefixed name
        at += 4 + BitConverter.ToInt32(c[at..]);                     // and another
        p.Grid = Math.Max(1, BitConverter.ToInt32(c[at..]));
        // The int between the grid and the frame count is skipped.
        int frames = BitConverter.ToInt32(c[(at + 8)..]);
        at += 12;
        // The loop stops early when the bytes run out, so Frames can hold fewer entries than the
        // stated count.
        for (int f = 0; f < frames && at + 4 <= c.Length; f++)
        {
            int n = BitConverter.ToInt32(c[at..]);
            at += 4;
            // A null entry keeps the later frames at their own index.
            if (n <= 0) { p.Frames.Add(null); continue; }
            // Each particle needs 20 bytes (a 12-byte position, a 4-byte size and a 4-byte angle)
            // and each frame needs a 64-byte matrix, so 3 particles need 124 bytes. The sum is
            // computed as a long so it cannot overflow.
            if (at + n * 20L + 64L > c.Length) break;
            var pos = new Vector3[n];
            var size = new float[n];
            var ang = new float[n];
            // The fields are stored in runs: every position, then every size, then every angle.
            for (int k = 0; k < n; k++) pos[k] = new(F(c, at + k * 12), F(c, at + k * 12 + 4), F(c, at + k * 12 + 8));
            at += n * 12;
            for (int k = 0; k < n; k++) size[k] = F(c, at + k * 4);
            at += n * 4;
            for (int k = 0; k < n; k++) ang[k] = F(c, at + k * 4);
            at += n * 4;
            p.Frames.Add((pos, size, ang, ZALBENEX.C3Phy.ReadMatrix(c[at..])));
            at += 64;
        }
        return p;
    }

    static Shape ReadShape(ReadOnlySpan<byte> c)
    {
        var shape = new Shape();
        int at = 4 + BitConverter.ToInt32(c);                        // a length-prefixed name
        int count = BitConverter.ToInt32(c[at..]);
        at += 4;
        for (int i = 0; i < count && at + 4 <= c.Length; i++)
        {
            int n = BitConverter.ToInt32(c[at..]);
            at += 4;
            // Only the first line, and only when it has at least two points, sets A and B from
            // those two points. Each point is 12 bytes.
            if (i == 0 && n >= 2 && at + 24 <= c.Length)
            {
                shape.A = new(F(c, at), F(c, at + 4), F(c, at + 8));
                shape.B = new(F(c, at + 12), F(c, at + 16), F(c, at + 20));
            }
            at += 12 * Math.Max(0, n);
        }
        // After the lines come a length-prefixed block, which is skipped, and then an int that is
        // raised to at least 1.
        int heading = 1;
        if (at + 4 <= c.Length)
        {
            at += 4 + BitConverter.ToInt32(c[at..]);
            if (at + 4 <= c.Length) heading = Math.Max(1, BitConverter.ToInt32(c[at..]));
        }
        // For example, 30 gives 150, and 200 gives 1000, which is capped to 800.
        shape.Length = Math.Min(800, heading * 5);
        return shape;
    }

    /// <summary>
    /// Reads a float at the offset in the machine's byte order.
    /// </summary>
    static float F(ReadOnlySpan<byte> c, int at) => BitConverter.ToSingle(c[at..]);
}
