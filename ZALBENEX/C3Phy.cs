/*
 * Reads a binary skinned-mesh record and a bone-motion record, then evaluates them per animation
 * frame. C3Phy.Parse walks the mesh bytes with one running offset: name, vertices, triangle
 * indices, bind matrix, then an optional grid count, three key tracks and the STEP and 2SID
 * trailers. C3Motion.Parse builds a list of frame-keyed bone-matrix arrays, either from one of
 * three keyed layouts or from a dense block. A caller takes At(frame) from a motion and hands its
 * matrices to Pose, while CellAt, AlphaAt and DrawnAt read the per-frame tracks.
 */
using System.Numerics;
using System.Text;

namespace ZALBENEX;

/// <summary>
/// A skinned mesh: rest pose plus two-influence bone weighting, skinned on
/// the CPU by <see cref="Pose"/>.
/// </summary>
public sealed class C3Phy
{
    public string Name = "";
    public Vector3[] Pos = [];
    public Vector2[] Uv = [];
    /// <summary>
    /// Bone and Weight run in parallel: entries 2v and 2v+1 are the two influences of vertex v.
    /// </summary>
    public int[] Bone = [];      // [2 per vertex: influences 0/1]
    public float[] Weight = [];
    public ushort[] Index = [];
    /// <summary>The texture grid count (at least 1), read after the bind
    /// transform when present.</summary>
    public int Grid = 1;
    public Matrix4x4 Init;      // bind transform
    public bool TwoSided;       // '2SID' marker
    public Vector2 Step;        // 'STEP' record

    /// <summary>The fade keys.</summary>
    public readonly List<C3Key> AlphaKeys = [];
    // the draw flags and the sprite-sheet cell per anim frame
    public readonly List<C3Key> DrawKeys = [];
    public readonly List<C3Key> CellKeys = [];

    public static C3Phy Parse(ReadOnlySpan<byte> c, int vertexSize)
    {
        var phy = new C3Phy();
        int p = 0, nl = BitConverter.ToInt32(c); phy.Name = Encoding.Latin1.GetString(c.Slice(4, nl));
        // Moves past the 4-byte length, the name bytes and one more 4-byte field that is not kept.
        p += 4 + nl + 4;
        int bases = BitConverter.ToInt32(c[p..]), mesh = BitConverter.ToInt32(c[(p + 4)..]);
        p += 8;
        // Both vertex groups are stored back to back, so they are read as one run.
        int totalVerts = bases + mesh;
        phy.Pos = new Vector3[totalVerts]; phy.Uv = new Vector2[totalVerts];
        phy.Bone = new int[totalVerts * 2]; phy.Weight = new float[totalVerts * 2];
        // For 76-byte vertices the UV sits at 48, bones at 60 and 64, weights at 68 and 72. Any
        // other size puts the UV at 12 and needs at least 40 bytes per vertex.
        int ustart = vertexSize == 76 ? 48 : 12;
        for(int i = 0; i < totalVerts; i++)
        {
            var v = c.Slice(p, vertexSize);
            phy.Pos[i] = new Vector3(BitConverter.ToSingle(v), BitConverter.ToSingle(v[4..]), BitConverter.ToSingle(v[8..]));
            phy.Uv[i] = new Vector2(BitConverter.ToSingle(v[ustart..]), BitConverter.ToSingle(v[(ustart + 4)..]));
            phy.Bone[i * 2] = BitConverter.ToInt32(v[(ustart + 12)..]);
            phy.Bone[i * 2 + 1] = BitConverter.ToInt32(v[(ustart + 16)..]);
            phy.Weight[i * 2] = BitConverter.ToSingle(v[(ustart + 20)..]);
            phy.Weight[i * 2 + 1] = BitConverter.ToSingle(v[(ustart + 24)..]);
            p += vertexSize;
        }
        // The two face counts are summed the same way; each face is three ushort indices, 6 bytes.
        int totalFaces = BitConverter.ToInt32(c[p..]) + BitConverter.ToInt32(c[(p + 4)..]);
        p += 8;
        phy.Index = new ushort[totalFaces * 3];
        for(int i = 0; i < phy.Index.Length; i++) phy.Index[i] = BitConverter.ToUInt16(c[(p + i * 2)..]);
        p += totalFaces * 6;
        p += 4 + BitConverter.ToInt32(c[p..]);   // material name
        p += 24;                                  // min/max box
        phy.Init = ReadMatrix(c[p..]);
        // Keys start after the 64-byte matrix and a 4-byte grid field, whether or not that field
        // is present.
        long anim = p + 64 + 4;
        long end = c.Length;
        // Grid is read only when its 4 bytes exist, and a stored 0 or negative becomes 1.
        if(p + 68 <= end) phy.Grid = Math.Max(1, BitConverter.ToInt32(c[(p + 64)..]));
        // Track order is fixed: fade, draw, cell. Each is an int count followed by that many
        // 16-byte keys of int, float, int, int.
        foreach(var track in new[] { phy.AlphaKeys, phy.DrawKeys, phy.CellKeys })
        {
            if(anim < 0 || anim + 4 > end) break;
            int n = BitConverter.ToInt32(c[(int)anim..]);
            // Keys that would overrun the data are dropped, but the offset still advances, so the
            // next bounds check stops further reading.
            if(n > 0 && anim + 4 + 16L * n <= end)
                for(int k = 0; k < n; k++)
                {
                    var e = c[(int)(anim + 4 + k * 16)..];
                    track.Add(new C3Key(BitConverter.ToInt32(e), BitConverter.ToSingle(e[4..]), BitConverter.ToInt32(e[8..]), BitConverter.ToInt32(e[12..])));
                }
            anim += 4 + 16L * n;
        }
        // STEP is optional, and 2SID is only looked for after it.
        if(anim >= 0 && anim + 12 <= end && c.Slice((int)anim, 4).SequenceEqual("STEP"u8))
        {
            phy.Step = new Vector2(BitConverter.ToSingle(c[(int)(anim + 4)..]), BitConverter.ToSingle(c[(int)(anim + 8)..]));
            anim += 12;
        }
        phy.TwoSided = anim >= 0 && anim + 4 <= end && c.Slice((int)anim, 4).SequenceEqual("2SID"u8);
        return phy;
    }

    /// <summary>The strip cell a frame displays (CELL track; -1 if absent).</summary>
    public int CellAt(int frame)
    {
        // Keys are expected in frame order. With keys at frames 0 and 10 holding cells 2 and 5,
        // frame 4 returns 2 at i = 1. Any frame past the last key, or a single non-matching key,
        // gives -1.
        for(int i = 0; i < CellKeys.Count; i++)
        {
            if(CellKeys[i].Frame == frame) return CellKeys[i].Cell;
            if(i > 0 && frame < CellKeys[i].Frame) return CellKeys[i - 1].Cell;
        }
        return -1;
    }

    /// <summary>The fade at a frame: constant 1 without fade keys.</summary>
    public float AlphaAt(int frame)
    {
        int prev = -1, next = -1;
        // prev ends as the last key at or before the frame; next is the first key after it.
        for(int i = 0; i < AlphaKeys.Count; i++)
        {
            if(AlphaKeys[i].Frame <= frame) { if(prev < 0 || prev < i) prev = i; }
            else if(next < 0) next = i;
        }
        // Before every key the first later key's fade is held; after every key the last one's.
        if(prev < 0) return next < 0 ? 1 : AlphaKeys[next].Alpha;
        if(next < 0) return AlphaKeys[prev].Alpha;
        var a = AlphaKeys[prev]; var b = AlphaKeys[next];
        // Keys (0, 1.0) and (10, 0.0) at frame 4 give 1 + (0 - 1) * 4 / 10 = 0.6.
        return a.Alpha + (b.Alpha - a.Alpha) * (frame - a.Frame) / (b.Frame - a.Frame);
    }

    /// <summary>Whether a frame draws at all: the last draw-track key at or
    /// before it decides (parts without a track always draw).</summary>
    public bool DrawnAt(int frame)
    {
        bool drawn = true;
        // List order decides: the last matching key in the list wins, not the one with the highest
        // frame.
        foreach(var k in DrawKeys) if(k.Frame <= frame) drawn = k.Draw != 0;
        return drawn;
    }

    // sixteen floats, row by row
    internal static Matrix4x4 ReadMatrix(ReadOnlySpan<byte> s)
    {
        Span<float> v = stackalloc float[16];
        // Values fill M11 to M44 row by row, 64 bytes in all.
        for(int i = 0; i < 16; i++) v[i] = BitConverter.ToSingle(s[(i * 4)..]);
        return new Matrix4x4(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7],
            v[8], v[9], v[10], v[11], v[12], v[13], v[14], v[15]);
    }

    /// <summary>Skins the rest positions with the bind transform times each
    /// bone matrix, weighted over the two influences.</summary>
    public Vector3[] Pose(Matrix4x4[] bones)
    {
        var m = new Matrix4x4[bones.Length];
        // Under the row-vector convention of System.Numerics, Transform with Init * bone applies
        // the bind transform first and the bone second.
        for(int i = 0; i < bones.Length; i++) m[i] = Init * bones[i];
        var output = new Vector3[Pos.Length];
        for(int v = 0; v < Pos.Length; v++)
        {
            Vector3 position = Vector3.Zero;
            for(int k = 0; k < 2; k++)
            {
                float w = Weight[v * 2 + k];
                // Weights are not normalised, so two weights summing to 0.5 halve the position.
                if(w <= 0) continue;
                // Bone indices past the end fall back to the last matrix.
                int b = Math.Min(Bone[v * 2 + k], m.Length - 1);
                position += w * Vector3.Transform(Pos[v], m[b]);
            }
            output[v] = position;
        }
        return output;
    }
}

/// <summary>A motion: one bone-matrix frame set keyed by anim frame.</summary>
public sealed class C3Motion
{
    public int Bones, Frames;
    public readonly List<(int Frame, Matrix4x4[] Bones)> Keys = [];

    public static C3Motion Parse(ReadOnlySpan<byte> c)
    {
        // The header is the bone count then the frame count; the 4 bytes at offset 8 pick the
        // layout.
        var motion = new C3Motion { Bones = BitConverter.ToInt32(c), Frames = BitConverter.ToInt32(c[4..]) };
        // keyed variants: KKEY keys hold an int frame and a 4x4 per bone,
        // ZKEY a ushort frame and a quaternion plus translation per bone,
        // XKEY a ushort frame and a 3x4 affine per bone.
        string magic = Encoding.ASCII.GetString(c.Slice(8, 4));
        if(magic is "KKEY" or "ZKEY" or "XKEY")
        {
            int n = BitConverter.ToInt32(c[12..]);
            // Per-key bytes: for 20 bones, KKEY takes 1284, ZKEY 562 and XKEY 962.
            int stride = magic switch { "KKEY" => 4 + motion.Bones * 64, "ZKEY" => 2 + motion.Bones * 28, _ => 2 + motion.Bones * 48 };
            // At least one key and one bone are required, so At always has a key to return.
            if(motion.Bones <= 0 || n <= 0 || 16L + n * (long)stride > c.Length)
                throw new InvalidDataException($"C3 motion {magic}: {n} keys of {motion.Bones} bones do not fit");
            int p = 16;
            for(int k = 0; k < n; k++)
            {
                var bones = new Matrix4x4[motion.Bones];
                int frame;
                if(magic == "XKEY")
                {
                    frame = BitConverter.ToUInt16(c[p..]); p += 2;
                    for(int b = 0; b < motion.Bones; b++)
                    {
                        var m = c[p..];
                        // The twelve floats form three rotation rows and a translation row, with
                        // the last column fixed to 0, 0, 0, 1.
                        bones[b] = new Matrix4x4(F(m, 0), F(m, 1), F(m, 2), 0, F(m, 3), F(m, 4), F(m, 5), 0,
                            F(m, 6), F(m, 7), F(m, 8), 0, F(m, 9), F(m, 10), F(m, 11), 1);
                        p += 48;
                    }
                }
                else if(magic == "KKEY")
                {
                    frame = BitConverter.ToInt32(c[p..]); p += 4;
                    for(int b = 0; b < motion.Bones; b++) { bones[b] = C3Phy.ReadMatrix(c[p..]); p += 64; }
                }
                else
                {
                    frame = BitConverter.ToUInt16(c[p..]); p += 2;
                    for(int b = 0; b < motion.Bones; b++)
                    {
                        var q = c[p..];
                        // The floats are read as quaternion x, y, z, w, then three translation
                        // floats overwrite the matrix's fourth row.
                        var m = Matrix4x4.CreateFromQuaternion(new Quaternion(BitConverter.ToSingle(q), BitConverter.ToSingle(q[4..]), BitConverter.ToSingle(q[8..]), BitConverter.ToSingle(q[12..])));
                        m.Translation = new Vector3(BitConverter.ToSingle(q[16..]), BitConverter.ToSingle(q[20..]), BitConverter.ToSingle(q[24..]));
                        bones[b] = m; p += 28;
                    }
                }
                motion.Keys.Add((frame, bones));
            }
            return motion;
        }
        // In the dense layout every frame becomes a key.
        if(motion.Bones <= 0 || motion.Frames <= 0 || 8L + (long)motion.Bones * motion.Frames * 64 > c.Length)
            throw new InvalidDataException($"C3 motion: {motion.Bones} bones x {motion.Frames} frames does not fit");
        for(int f = 0; f < motion.Frames; f++)
        {
            var bones = new Matrix4x4[motion.Bones];
            for(int b = 0; b < motion.Bones; b++)
                bones[b] = C3Phy.ReadMatrix(c[(8 + (b * motion.Frames + f) * 64)..]);
            motion.Keys.Add((f, bones));
        }
        return motion;
    }

    static float F(ReadOnlySpan<byte> s, int i) => BitConverter.ToSingle(s[(i * 4)..]);

    /// <summary>Interpolates between keys; a dense motion is a key per frame.</summary>
    public Matrix4x4[] At(int frame)
    {
        // next is the first key strictly after the frame, or -1 if there is none.
        int next = Keys.FindIndex(k => k.Frame > frame);
        // A frame before every key gets the first key and one past every key gets the last,
        // returning that key's own array.
        if(next <= 0) return next == 0 ? Keys[0].Bones : Keys[^1].Bones;
        var (fa, ba) = Keys[next - 1];
        var (fb, bb) = Keys[next];
        // An exact hit, or keys whose frames do not increase, return the earlier key unblended.
        if(fa == frame || fb <= fa) return ba;
        float t = (float)(frame - fa) / (fb - fa);
        var bones = new Matrix4x4[ba.Length];
        // Matrices are blended element by element; at t = 0.5 each element is the average of the
        // two keys.
        for(int i = 0; i < bones.Length; i++) bones[i] = ba[i] * (1 - t) + bb[Math.Min(i, bb.Length - 1)] * t;
        return bones;
    }
}
