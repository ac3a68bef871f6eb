// Stand-in for the game's C3 models, motions, model tables and 3D effects, for runs and tests: boxy skinned
// characters (four bodies, armour, garment, helmet, hair, weapons), monsters, NPCs and effect models, written in
// the C3 layouts the readers read, with their pictures, the loose ini tables and the same tables in ini/c3.wdb.
using System.Numerics;
using System.Text;

namespace StubGameFolder;

/// <summary>Writes the model part of the stand-in game folder (ids as the shared catalog gives them).</summary>
public static class Models
{
    /// <summary>The effects the 3DEffect table defines, for the tables that name effects.</summary>
    public static readonly string[] EffectNames =
        ["lightning", "fire", "glow", "heal", "thunder", "firewave", "hit", "levelup", "noble", "weaponglow", "teleport", "KOTeleport", "arrow"];

    /// <summary>The 3DSimpleObj id of the flying arrow (3DFlyingObj.ini's SimpleObjID).</summary>
    public const uint ArrowObject = 9200;

    // every action the scene plays, with its frame count
    static readonly (int Action, int Frames)[] Actions =
    [
        (100, 20), (110, 16), (111, 16), (120, 12), (121, 12), (130, 24), (150, 20), (230, 10), (231, 20), (300, 8),
        (310, 10), (320, 10), (321, 10), (322, 10), (323, 10), (330, 16), (401, 14), (402, 14), (403, 14), (404, 14),
        (461, 12), (915, 10), (916, 10), (917, 10),
    ];
    // the weapon codes with motions; the others fall back to bare hands (0)
    static readonly int[] Codes = [0, 410, 560, 500];
    static readonly string[] Layouts = ["", "KKEY", "ZKEY", "XKEY"];

    const float Height = 95, Shoulder = 78;

    public static void Write(string dir)
    {
        var f = new Folder(dir);
        Bodies(f);
        Weapons(f);
        Monsters(f);
        Npcs(f);
        Effects(f);
        f.Tables();
    }

    // Per body: the bare body, armour 130005 (pieces in another order than the body's), garment 181305,
    // helmet 111003 and hair 310/311; the motions are shared by the four bodies.
    static void Bodies(Folder f)
    {
        for (int b = 1; b <= 4; b++)
        {
            float w = b switch { 1 => 14, 2 => 15, 3 => 11, _ => 10 }, d = b <= 2 ? 8 : 7;
            var skin = Colour(b);
            uint at = (uint)b * 1000;
            // a trunk up to the top of the head, a robe wider at the hem
            Mesh Trunk(float top, float hem) => Hex("v_body", new(hem, d + 1), new(top, d), 0, -Height, true, Pose2);
            Mesh[] points = [Point("v_armet", new(0, 0, -88)), Point("v_r_weapon", new(-(w + 4), -4, -48)), Point("v_l_weapon", new(w + 4, -4, -48))];
            f.Part("armor", b * 1_000_000, f.Model(at + 1, $"c3/mesh/body{b}/bare.c3", [Trunk(w, w), .. points]),
                f.Texture(at + 1, $"c3/texture/body{b}.dds", 8, 8, "DXT1", (x, y) => x / 2 % 2 == y / 2 % 2 ? skin : ((byte)40, (byte)40, (byte)40, (byte)255)));
            f.Part("armor", b * 1_000_000 + 130_000, f.Model(at + 2, $"c3/mesh/body{b}/armor130.c3", [points[0], Trunk(w + 2, w + 2), points[1], points[2]]),
                f.Texture(at + 2, $"c3/texture/armor130_{b}.dds", 8, 8, "DXT3", (x, y) => (160, 160, (byte)(80 * b % 256), (byte)(y < 4 ? 255 : 204))));
            f.Part("armor", b * 1_000_000 + 181_300, f.Model(at + 3, $"c3/mesh/body{b}/garment181.c3", [Trunk(w + 2, w + 9), .. points]),
                f.Texture(at + 3, $"c3/texture/garment181_{b}.dds", 10, 6, "DXT5", (x, y) => (120, 0, (byte)(x < 5 ? 255 : 128), (byte)(x % 2 == 0 ? 255 : 160))));
            f.Part("armet", b * 1_000_000 + 111_000, f.Model(at + 4, $"c3/mesh/body{b}/helmet111.c3", [Hex("helmet", new(10, 10), new(8, 8), 6, -12, true, One)]),
                f.Texture(at + 4, $"c3/texture/helmet111_{b}.dds", 4, 4, "RGBA32", (x, y) => (200, 200, 210, 255)));
            for (int hair = 310; hair <= 311; hair++)
            {
                byte shade = (byte)(hair == 310 ? 20 : 140);
                f.Part("armet", b * 1_000_000 + 119_000 + hair, f.Model(at + (uint)hair - 305, $"c3/mesh/body{b}/hair{hair}.c3",
                        [Hex("hair", new(9, 9), new(7, 7), 4, hair == 310 ? -8 : -14, true, One)]),
                    f.Texture(at + (uint)hair - 305, $"c3/texture/hair{hair}_{b}.dds", 4, 4, "DXT1", (x, y) => (shade, (byte)(shade / 2), 0, 255)));
            }
            foreach (var (action, _) in Actions)
                foreach (int code in Codes)
                    f.Motion(b, code, action, $"c3/motion/{code:D3}/{action}.c3");
        }
        for (int c = 0; c < Codes.Length; c++)
            for (int a = 0; a < Actions.Length; a++)
            {
                var (action, frames) = Actions[a];
                int code = Codes[c];
                string layout = Layouts[(a + c) % 4];
                // tracks in the bodies' piece order: the trunk's two bones, then each point's one
                f.File($"c3/motion/{code:D3}/{action}.c3", C3(
                    ("MOTI", Moti(layout, frames, k => Skeleton(action, code, k, frames)[..2])),
                    ("MOTI", Moti(layout, frames, k => [Skeleton(action, code, k, frames)[1]])),
                    ("MOTI", Moti(layout, frames, k => [Skeleton(action, code, k, frames)[2]])),
                    ("MOTI", Moti(layout, frames, k => [Skeleton(action, code, k, frames)[3]]))));
            }
    }

    // weapon.ini keys are the item numbers; the spear carries a one-key tilt of its own
    static void Weapons(Folder f)
    {
        (uint Item, Mesh Mesh, string Format)[] weapons =
        [
            (410005, Hex("blade", new(1.5f, 1.5f), new(1, 1), 8, -45, true, One, vertex40: true), "DXT1"),
            (420005, Hex("sword", new(2, 1), new(1.5f, 1), 8, -55, true, One), "DXT3"),
            (560005, Hex("spear", new(1.5f, 1.5f), new(1.5f, 1.5f), 30, -110, true, One), "DXT5"),
            (500005, Hex("bow", new(1, 3), new(1, 3), 35, -35, true, One, vertex40: true), "DXT1"),
            (900005, Hex("shield", new(12, 2), new(12, 2), 15, -15, true, One), "RGBA32"),
        ];
        foreach (var (item, mesh, format) in weapons)
        {
            var blocks = new List<(string, byte[])> { mesh.Block() };
            if (item == 560005) blocks.Add(("MOTI", Moti("KKEY", 1, _ => [Matrix4x4.CreateRotationX(0.3f)])));
            f.Part("weapon", item, f.Model(item, $"c3/weapon/{item}.c3", C3([.. blocks])),
                f.Texture(item, $"c3/texture/weapon{item}.dds", 6, 10, format, (x, y) => (200, (byte)(y * 25), (byte)(item / 1000 % 256), 255)));
        }
    }

    // monster looks 12 and 15: one skinned piece each (the 40-byte and the 76-byte vertex), their own motions
    static void Monsters(Folder f)
    {
        foreach (int look in new[] { 12, 15 })
        {
            var beast = Hex("v_body", new(14, 26), new(10, 20), 0, look == 12 ? -40 : -60, true, Pose2, vertex40: look == 12);
            f.Part("armor", look * 1_000_000L, f.Model(9000 + (uint)look, $"c3/monster/{look}/{look}.c3", [beast]),
                f.Texture(9000 + (uint)look, $"c3/monster/{look}/{look}.dds", 8, 8, look == 12 ? "DXT1" : "DXT5",
                    (x, y) => ((byte)(look * 15), 120, 40, 255)));
            for (int a = 0; a < Actions.Length; a++)
            {
                var (action, frames) = Actions[a];
                string path = $"c3/monster/{look}/{action}.c3";
                f.File(path, C3(("MOTI", Moti(Layouts[(a + look) % 4], frames, k => Skeleton(action, 0, k, frames)[..2]))));
                f.Motion(look, 0, action, path);
            }
        }
    }

    // NPC look 10: a model without motions, posed by its StandByMotion file; look 20: a model with its own
    // motion and no StandByMotion. The arrow is a simple object too.
    static void Npcs(Folder f)
    {
        var clerk = Hex("v_body", new(12, 8), new(10, 7), 0, -Height, true, Pose2, vertex40: true);
        f.Simple(9100, f.Model(9100, "c3/npc/9100.c3", [clerk]), f.Texture(9100, "c3/npc/9100.dds", 8, 8, "DXT1", (x, y) => (0, 128, 255, 255)));
        f.Ini["npc"].Append("[NpcType10]\r\nSimpleObjID=9100\r\nStandByMotion=1000010001\r\n");
        // StandByMotion drops its seventh digit to name the file
        f.File("c3/npc/100001001.c3", C3(("MOTI", Moti("", 12, k => Skeleton(100, 0, k, 12)[..2]))));

        var guard = Hex("v_body", new(13, 9), new(12, 8), 0, -Height - 10, true, Pose2);
        f.Simple(9101, f.Model(9101, "c3/npc/9101.c3", C3(guard.Block(), ("MOTI", Moti("XKEY", 20, k => Skeleton(150, 0, k, 20)[..2])))),
            f.Texture(9101, "c3/npc/9101.dds", 8, 8, "DXT5", (x, y) => (255, 255, 0, (byte)(y < 2 ? 128 : 255))));
        f.Ini["npc"].Append("[NpcType20]\r\nSimpleObjID=9101\r\n");

        f.Simple(ArrowObject, f.Model(ArrowObject, "c3/effect/arrow.c3", [Hex("arrow", new(1, 20), new(1, 20), 1, -1, true, One)]),
            f.Texture(ArrowObject, "c3/effect/arrow.dds", 4, 4, "DXT1", (x, y) => (230, 230, 230, 255)));
    }

    // The effect models: meshes with fade, draw and cell tracks, STEP and 2SID; particles (PTCL); trails (SHAP
    // then SMOT); and the 3DEffect rows that put them together with pictures and blends.
    static void Effects(Folder f)
    {
        var pillar = Quad("pillar", new(-20, 0, 0), new(40, 0, 0), new(0, 0, -160), true);
        pillar.Grid = 2;
        pillar.Cell = [(0, 0, 0, 0), (2, 0, 0, 1), (4, 0, 0, 2), (6, 0, 0, 3)];
        pillar.Alpha = [(0, 1, 0, 0), (7, 0.2f, 0, 0)];
        f.Effect(1, "pillar", C3(pillar.Block(), ("MOTI", Moti("", 8, k => [Matrix4x4.CreateRotationZ(k * 0.2f)]))));

        var ring = Quad("ring", new(-40, -40, 0), new(80, 0, 0), new(0, 80, 0), false);
        ring.Alpha = [(0, 0.3f, 0, 0), (6, 1, 0, 0), (11, 0.3f, 0, 0)];
        ring.Step = new(0.02f, 0);
        f.Effect(2, "ring", C3(ring.Block(), ("MOTI", Moti("KKEY", 12, k => [Matrix4x4.CreateRotationZ(k * MathF.PI / 6)]))));

        f.Effect(3, "sparks", C3(("PTCL", Particles("sparks", 14, 6))));

        var flash = Quad("flash", new(-15, 0, -40), new(30, 0, 0), new(0, 0, -30), true, vertex40: true);
        flash.Draw = [(0, 0, 1, 0), (2, 0, 0, 0), (3, 0, 1, 0)];
        flash.Alpha = [(0, 1, 0, 0), (5, 0, 0, 0)];
        f.Effect(4, "flash", C3(flash.Block(), ("MOTI", Moti("", 6, k => [Matrix4x4.CreateTranslation(0, 0, -2 * k)]))));

        f.Effect(5, "trail", C3(("SHAP", Shape("trail", new(0, 0, -40), new(0, 0, -90), 12)), ("SMOT", Turns(8))));

        var flame = Quad("flame", new(-25, 0, 0), new(50, 0, 0), new(0, 0, -80), true);
        flame.Step = new(0, 0.1f);
        f.Effect(6, "flame", C3(flame.Block(), ("MOTI", Moti("ZKEY", 10, k => [Matrix4x4.CreateTranslation(0, 0, -k)])),
            ("PTCL", Particles("embers", 10, 4))));

        var ball = Hex("ball", new(8, 8), new(8, 8), -42, -58, true, One, vertex40: true);
        f.Effect(7, "ball", C3(ball.Block(), ("MOTI", Moti("XKEY", 8, k => [Matrix4x4.CreateTranslation(0, 0, 4 * MathF.Sin(k * MathF.PI / 4))])),
            ("SHAP", Shape("tail", new(0, 0, -45), new(0, 0, -55), 8)), ("SMOT", Turns(8))));

        // pictures: a 2x2 grid of cells for the pillar and the sparks, plain glows for the rest
        (byte, byte, byte, byte)[] cells = [(255, 255, 255, 255), (128, 128, 255, 255), (0, 0, 255, 255), (255, 255, 0, 255)];
        f.Texture(5001, "c3/effect/texture/lightning.dds", 16, 16, "DXT1", (x, y) => cells[x / 8 + y / 8 * 2]);
        f.Texture(5002, "c3/effect/texture/fire.dds", 12, 12, "DXT5", (x, y) => (255, (byte)(y * 20), 0, (byte)(255 - y * 16)));
        f.Texture(5003, "c3/effect/texture/sparks.dds", 16, 16, "DXT3", (x, y) => (255, 255, (byte)(x < 8 ? 0 : 255), (byte)(y < 8 ? 255 : 136)));
        f.Texture(5004, "c3/effect/texture/glow.dds", 8, 8, "DXT5", (x, y) => (255, 255, 200, (byte)(x is 0 or 7 || y is 0 or 7 ? 60 : 220)));
        f.Texture(5005, "c3/effect/texture/heal.dds", 8, 8, "DXT1", (x, y) => (0, 255, 0, (byte)((x + y) % 2 == 0 ? 255 : 0)));
        f.Texture(5006, "c3/effect/texture/blue.dds", 8, 8, "RGBA32", (x, y) => (80, 120, 255, 200));
        f.Texture(5007, "c3/effect/texture/trail.dds", 16, 4, "DXT3", (x, y) => (255, 255, 255, (byte)(255 - x * 17)));
        f.Texture(5008, "c3/effect/texture/flash.dds", 8, 8, "DXT1", (x, y) => (255, 255, 255, 255));
        f.Texture(5009, "c3/effect/texture/gold.dds", 8, 8, "DXT5", (x, y) => (255, 200, 0, (byte)(y % 2 == 0 ? 255 : 100)));

        // name: delay, loop time, frame interval, loop interval, offset (x, y), parts (obj, picture)
        (string Name, int Delay, int Loops, int Interval, int Gap, int X, int Y, (int Obj, int Tex)[] Parts)[] rows =
        [
            ("lightning", 0, 1, 40, 0, 0, 0, [(1, 5001)]),
            ("fire", 0, 2, 50, 100, 0, 0, [(6, 5002), (3, 5003)]),
            ("glow", 0, 3, 60, 0, 0, 0, [(2, 5004)]),
            ("heal", 100, 1, 40, 0, 0, 0, [(2, 5005), (3, 5003)]),
            ("thunder", 0, 1, 33, 0, 0, 0, [(7, 5006), (5, 5007)]),
            ("firewave", 0, 1, 50, 0, 0, 0, [(6, 5002)]),
            ("hit", 0, 1, 33, 0, 0, -50, [(4, 5008)]),
            ("levelup", 0, 1, 50, 0, 0, 0, [(2, 5009), (3, 5003), (1, 5001)]),
            ("noble", 0, 1, 80, 500, 0, -120, [(2, 5009)]),
            ("weaponglow", 0, 1, 33, 0, 0, 0, [(5, 5007)]),
            ("teleport", 0, 1, 40, 0, 0, 0, [(1, 5006)]),
            ("KOTeleport", 0, 1, 40, 0, 0, 0, [(1, 5006), (2, 5004)]),
            ("arrow", 0, 1, 33, 0, 0, 0, [(5, 5007)]),
        ];
        foreach (var r in rows)
        {
            var s = f.Ini["3DEffect"].Append($"[{r.Name}]\r\nAmount={r.Parts.Length}\r\nDelay={r.Delay}\r\nLoopTime={r.Loops}\r\n")
                .Append($"FrameInterval={r.Interval}\r\nLoopInterval={r.Gap}\r\nOffsetX={r.X}\r\nOffsetY={r.Y}\r\nOffsetZ=0\r\n");
            for (int i = 0; i < r.Parts.Length; i++)
                s.Append($"Obj{i}={r.Parts[i].Obj}\r\nTexture{i}={r.Parts[i].Tex}\r\nSrcBlend{i}=5\r\nDstBlend{i}=2\r\n");
        }
    }

    static (byte, byte, byte, byte) Colour(int body) => body switch
    {
        1 => (255, 0, 0, 255), 2 => (0, 0, 255, 255), 3 => (255, 0, 255, 255), _ => (0, 255, 255, 255),
    };

    // The skeleton at a frame: hips, chest, and the head and hand points' matrices. Up is -Z; the arms swing
    // about the shoulders, the chest leans about the waist, a fall tips the whole body about the feet.
    static Matrix4x4[] Skeleton(int action, int code, int frame, int frames)
    {
        float t = frames > 1 ? frame / (float)(frames - 1) : 0, wave = MathF.Sin(2 * MathF.PI * t), arc = MathF.Sin(MathF.PI * t);
        // the weapon's hold: a blade forward, a spear in both hands, a bow held out on the left
        float holdR = code switch { 410 => 0.3f, 560 => 0.6f, 500 => -0.4f, _ => 0 };
        float holdL = code switch { 560 => 0.6f, 500 => 1.2f, _ => 0 };
        var (drop, tilt, lean, armR, armL) = action switch
        {
            110 or 111 => (3 * MathF.Abs(wave), 0f, 0.05f, 0.5f * wave * (action == 110 ? 1 : -1), -0.5f * wave * (action == 110 ? 1 : -1)),
            120 or 121 => (5 * MathF.Abs(wave), 0f, 0.2f, 0.8f * wave * (action == 120 ? 1 : -1), -0.8f * wave * (action == 120 ? 1 : -1)),
            130 => (8 * (1 - arc), 0f, 0.1f, -1.2f * arc, -1.2f * arc),
            150 or 231 => (30f, 0f, 0.03f * wave, 0.3f, 0.3f),
            230 => (30 * t, 0f, 0.3f * arc, 0.3f * t, 0.3f * t),
            300 => (0f, 0f, 0f, -1f * (1 - t), -1f * (1 - t)),
            310 => (0f, 0f, -0.1f * arc, 0f, 1.4f * arc),
            320 or 461 => (0f, 0f, (action == 461 ? -0.5f : -0.3f) * arc, -0.4f * arc, -0.4f * arc),
            321 => (0f, 0f, 0.3f * arc, 0.2f * arc, 0.2f * arc),
            322 or 323 => (2 * arc, 0f, (action == 322 ? -0.15f : 0.15f) * arc, 0.6f * arc, -0.6f * arc),
            330 => (0f, -1.5f * t, 0f, -0.5f * t, -0.5f * t),
            >= 401 and <= 404 => (0f, 0f, 0.2f * arc, -1.6f + 2.4f * t, action == 404 ? -1.6f + 2.4f * t : 0f),
            >= 915 and <= 917 => (0f, 0f, 0.5f, 0.6f, 0.6f),
            _ => (0f, 0f, 0.03f * wave, 0.05f * wave, -0.05f * wave),
        };
        var hips = Matrix4x4.CreateRotationX(tilt) * Matrix4x4.CreateTranslation(0, 0, drop);
        var chest = About(new(0, 0, -50), Matrix4x4.CreateRotationX(lean)) * hips;
        return [hips, chest, About(new(0, 0, -Shoulder), Matrix4x4.CreateRotationX(armR + holdR)) * chest,
            About(new(0, 0, -Shoulder), Matrix4x4.CreateRotationX(armL + holdL)) * chest];
    }

    static Matrix4x4 About(Vector3 pivot, Matrix4x4 turn) => Matrix4x4.CreateTranslation(-pivot) * turn * Matrix4x4.CreateTranslation(pivot);

    // two bones: the bottom on the hips, the top mostly on the chest
    static (int, int, float, float) Pose2(Vector3 p) => p.Z >= 0 ? (0, 0, 1f, 0f) : (1, 0, 0.8f, 0.2f);
    static (int, int, float, float) One(Vector3 p) => (0, 0, 1f, 0f);

    /// <summary>A skinned mesh as C3Phy.Parse reads it.</summary>
    sealed class Mesh
    {
        public string Name = "";
        public bool Vertex40;
        public readonly List<(Vector3 P, Vector2 Uv, (int, int, float, float) Skin)> V = [];
        public readonly List<ushort> Index = [];
        public Matrix4x4 Init = Matrix4x4.Identity;
        public int Grid = 1;
        public (int Frame, float Alpha, int Draw, int Cell)[] Alpha = [], Draw = [], Cell = [];
        public Vector2? Step;
        public bool TwoSided;

        public (string, byte[]) Block()
        {
            var o = new MemoryStream();
            var w = new BinaryWriter(o);
            Text(w, Name);
            w.Write(0);
            w.Write(V.Count); w.Write(0);
            foreach (var (p, uv, (b0, b1, w0, w1)) in V)
            {
                w.Write(p.X); w.Write(p.Y); w.Write(p.Z);
                // the long vertex's 36 bytes the reader passes over
                if (!Vertex40) w.Write(new byte[36]);
                w.Write(uv.X); w.Write(uv.Y);
                w.Write(-1);
                w.Write(b0); w.Write(b1); w.Write(w0); w.Write(w1);
            }
            w.Write(Index.Count / 3); w.Write(0);
            foreach (ushort i in Index) w.Write(i);
            Text(w, "material");
            var lo = V.Count == 0 ? Vector3.Zero : V.Select(v => v.P).Aggregate(Vector3.Min);
            var hi = V.Count == 0 ? Vector3.Zero : V.Select(v => v.P).Aggregate(Vector3.Max);
            w.Write(lo.X); w.Write(lo.Y); w.Write(lo.Z); w.Write(hi.X); w.Write(hi.Y); w.Write(hi.Z);
            Matrix(w, Init);
            w.Write(Grid);
            foreach (var track in new[] { Alpha, Draw, Cell })
            {
                w.Write(track.Length);
                foreach (var k in track) { w.Write(k.Frame); w.Write(k.Alpha); w.Write(k.Draw); w.Write(k.Cell); }
            }
            if (Step is { } s) { w.Write("STEP"u8); w.Write(s.X); w.Write(s.Y); }
            if (TwoSided) w.Write("2SID"u8);
            return (Vertex40 ? "PHY4" : "PHY ", o.ToArray());
        }
    }

    // A box-like solid: a rectangle of half sizes bottom.X x bottom.Y at height z0 and another of top at z1.
    static Mesh Hex(string name, Vector2 bottom, Vector2 top, float z0, float z1, bool twoSided,
        Func<Vector3, (int, int, float, float)> skin, bool vertex40 = false)
    {
        var m = new Mesh { Name = name, TwoSided = twoSided, Vertex40 = vertex40 };
        foreach (var (half, z, v) in new[] { (bottom, z0, 1f), (top, z1, 0f) })
            for (int i = 0; i < 4; i++)
            {
                var p = new Vector3(i is 0 or 3 ? -half.X : half.X, i < 2 ? -half.Y : half.Y, z);
                m.V.Add((p, new(i / 3f, v), skin(p)));
            }
        ushort[] faces = [0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7];
        m.Index.AddRange(faces);
        for (int i = 0; i < 4; i++)
        {
            ushort a = (ushort)i, b = (ushort)((i + 1) % 4);
            m.Index.AddRange([a, b, (ushort)(b + 4), a, (ushort)(b + 4), (ushort)(a + 4)]);
        }
        return m;
    }

    // An attachment point: a lone vertex whose bind transform places the point.
    static Mesh Point(string name, Vector3 at)
    {
        var m = new Mesh { Name = name, Init = Matrix4x4.CreateTranslation(at) };
        m.V.Add((Vector3.Zero, Vector2.Zero, (0, 0, 1f, 0f)));
        return m;
    }

    // a flat quad from a corner along two edges
    static Mesh Quad(string name, Vector3 corner, Vector3 u, Vector3 v, bool twoSided, bool vertex40 = false)
    {
        var m = new Mesh { Name = name, TwoSided = twoSided, Vertex40 = vertex40 };
        m.V.Add((corner, new(0, 1), (0, 0, 1f, 0f)));
        m.V.Add((corner + u, new(1, 1), (0, 0, 1f, 0f)));
        m.V.Add((corner + u + v, new(1, 0), (0, 0, 1f, 0f)));
        m.V.Add((corner + v, new(0, 0), (0, 0, 1f, 0f)));
        m.Index.AddRange([0, 1, 2, 0, 2, 3]);
        return m;
    }

    // A motion track: dense (no tag, every frame bone by bone) or keyed every fourth frame and the last.
    static byte[] Moti(string layout, int frames, Func<int, Matrix4x4[]> at)
    {
        var o = new MemoryStream();
        var w = new BinaryWriter(o);
        int bones = at(0).Length;
        w.Write(bones); w.Write(frames);
        if (layout == "")
        {
            var all = Enumerable.Range(0, frames).Select(at).ToArray();
            for (int b = 0; b < bones; b++)
                for (int k = 0; k < frames; k++) Matrix(w, all[k][b]);
            return o.ToArray();
        }
        var keys = Enumerable.Range(0, frames).Where(k => k % 4 == 0 || k == frames - 1).ToArray();
        w.Write(Encoding.ASCII.GetBytes(layout));
        w.Write(keys.Length);
        foreach (int k in keys)
        {
            if (layout == "KKEY") w.Write(k); else w.Write((ushort)k);
            foreach (var m in at(k))
                if (layout == "KKEY") Matrix(w, m);
                else if (layout == "ZKEY")
                {
                    var q = Quaternion.CreateFromRotationMatrix(m);
                    foreach (float x in new[] { q.X, q.Y, q.Z, q.W, m.M41, m.M42, m.M43 }) w.Write(x);
                }
                else foreach (float x in new[] { m.M11, m.M12, m.M13, m.M21, m.M22, m.M23, m.M31, m.M32, m.M33, m.M41, m.M42, m.M43 }) w.Write(x);
        }
        return o.ToArray();
    }

    // Particles rising in a ring: per frame a count, positions, ages (0..1, the grid cell), radii and the
    // frame's matrix; frame 0 has none.
    static byte[] Particles(string name, int frames, int count)
    {
        var o = new MemoryStream();
        var w = new BinaryWriter(o);
        Text(w, name); Text(w, name + ".tga");
        w.Write(2); w.Write(0); w.Write(frames);
        for (int f = 0; f < frames; f++)
        {
            int n = f == 0 ? 0 : count;
            w.Write(n);
            if (n == 0) continue;
            for (int k = 0; k < n; k++) { w.Write(20 * MathF.Cos(k * 2 * MathF.PI / n)); w.Write(20 * MathF.Sin(k * 2 * MathF.PI / n)); w.Write(-8f * f); }
            for (int k = 0; k < n; k++) w.Write(f / (float)frames);
            for (int k = 0; k < n; k++) w.Write(6f + k % 3);
            Matrix(w, Matrix4x4.Identity);
        }
        return o.ToArray();
    }

    // a trail's shape: one line from a to b, a picture name and the heading that sets its length
    static byte[] Shape(string name, Vector3 a, Vector3 b, int heading)
    {
        var o = new MemoryStream();
        var w = new BinaryWriter(o);
        Text(w, name);
        w.Write(1); w.Write(2);
        foreach (var p in new[] { a, b }) { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }
        Text(w, name + ".tga");
        w.Write(heading);
        return o.ToArray();
    }

    // the trail's motion: a turn about the vertical per frame
    static byte[] Turns(int frames)
    {
        var o = new MemoryStream();
        var w = new BinaryWriter(o);
        w.Write(frames);
        for (int k = 0; k < frames; k++) Matrix(w, Matrix4x4.CreateRotationZ(k * 2 * MathF.PI / frames));
        return o.ToArray();
    }

    static byte[] C3(params (string Tag, byte[] Data)[] blocks)
    {
        var o = new MemoryStream();
        var w = new BinaryWriter(o);
        w.Write("MAXFILE C3 00001"u8);
        foreach (var (tag, data) in blocks) { w.Write(Encoding.ASCII.GetBytes(tag)); w.Write(data.Length); w.Write(data); }
        return o.ToArray();
    }

    static void Text(BinaryWriter w, string s) { w.Write(s.Length); w.Write(Encoding.Latin1.GetBytes(s)); }

    // sixteen floats, row by row
    static void Matrix(BinaryWriter w, Matrix4x4 m)
    {
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++) w.Write(m[r, c]);
    }

    /// <summary>The folder being written and the model tables gathered on the way.</summary>
    sealed class Folder(string dir)
    {
        // the tables in the index's order, each with its loose file (null: in the index only)
        static readonly (string Name, string? Loose)[] Names =
        [
            ("3dobj", "3dobj.ini"), ("3dtexture", "3dtexture.ini"), ("3dmotion", "3dmotion.ini"), ("3deffectobj", null),
            ("armor", "armor.ini"), ("armet", "armet.ini"), ("weapon", "weapon.ini"), ("3DSimpleObj", "3DSimpleObj.ini"),
            ("3DEffect", null), ("npc", "npc.ini"),
        ];
        public readonly Dictionary<string, StringBuilder> Ini = Names.ToDictionary(n => n.Name, _ => new StringBuilder());

        public void File(string path, byte[] data)
        {
            string full = Path.Combine(dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            System.IO.File.WriteAllBytes(full, data);
        }

        public uint Model(uint id, string path, Mesh[] pieces) => Model(id, path, C3([.. pieces.Select(p => p.Block())]));

        public uint Model(uint id, string path, byte[] c3)
        {
            File(path, c3);
            Ini["3dobj"].Append($"{id}={path}\r\n");
            return id;
        }

        public uint Texture(uint id, string path, int w, int h, string format, Func<int, int, (byte, byte, byte, byte)> pixel)
        {
            File(path, DdsFile.Make(w, h, format, pixel));
            Ini["3dtexture"].Append($"{id}={path}\r\n");
            return id;
        }

        public void Part(string table, long key, uint mesh, uint texture) => Ini[table].Append($"[{key}]\r\nMesh0={mesh}\r\nTexture0={texture}\r\n");

        public void Simple(uint id, uint mesh, uint texture) => Ini["3DSimpleObj"].Append($"[ObjIDType{id}]\r\nPart0={mesh}\r\nTexture0={texture}\r\n");

        public void Motion(int body, int code, int action, string path) => Ini["3dmotion"].Append($"{body:D4}{code:D3}{action:D3}={path}\r\n");

        public void Effect(uint id, string name, byte[] c3)
        {
            string path = $"c3/effect/{name}.c3";
            File(path, c3);
            Ini["3deffectobj"].Append($"{id}={path}\r\n");
        }

        // the loose tables, then ini/c3.wdb holding the model tables (npc.ini stays loose only)
        public void Tables()
        {
            var index = new MemoryStream();
            var w = new BinaryWriter(index);
            var inIndex = Names.Where(n => n.Name != "npc").ToArray();
            w.Write(inIndex.Length);
            foreach (var (name, loose) in Names)
            {
                var text = Encoding.Latin1.GetBytes(Ini[name].ToString());
                if (loose != null) File("ini/" + loose, text);
                if (name == "npc") continue;
                w.Write(name.Length); w.Write(Encoding.Latin1.GetBytes(name));
                w.Write(text.Length); w.Write(text);
            }
            File("ini/c3.wdb", index.ToArray());
        }
    }
}
