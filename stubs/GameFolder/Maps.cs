// Stand-in for the game folder's maps: ini/GameMap.dat, the two maps, their puzzles, ground pictures, scenes and layers, for runs and tests (part of stubs/GameFolder).
using System.Text;
using static StubGameFolder.Pictures;

namespace StubGameFolder;

/// <summary>The two maps of ini/GameMap.dat: 1002, the town, a loose .DMap with its puzzle and pictures loose;
/// 1010, the field, only as a .7z holding its .DMap, with its puzzle, ground pictures and objects only in
/// data.wdf. Each has a walk mask with terrain kinds, portals, pictures (type 4), scenes (type 1), a 3D effect
/// (type 10), a sound (type 15) and a background layer.</summary>
static class Maps
{
    public const uint TownId = 1002, FieldId = 1010;
    public const int Size = 120;

    /// <summary>Terrain kinds under the cells; ActionMap3DEffect.ini keys ground effects by them.</summary>
    public const int Grass = 1, Road = 2, Water = 3, Sand = 4, Shallows = 5;

    /// <summary>The ground tile edge, in pixels; the map's picture is (width + height) x 32 pixels wide.</summary>
    const int Tile = 128;
    static readonly string[] Formats = ["RGBA32", "DXT1", "DXT3", "DXT5"];

    public static void Write(Folder f)
    {
        Objects(f);
        Town(f);
        Field(f);
        var o = new MemoryStream();
        var w = new BinaryWriter(o);
        (uint Id, string Path)[] maps = [(TownId, "map/map/town.DMap"), (FieldId, "map/map/field.DMap")];
        w.Write(maps.Length);
        // each record: the id, the name's length, the name, and a word the reader passes over
        foreach (var (id, path) in maps) { w.Write(id); w.Write(path.Length); w.Write(Encoding.Latin1.GetBytes(path)); w.Write(0); }
        f.Loose("ini/GameMap.dat", o.ToArray());
    }

    /// <summary>The pictures map objects and scenes name: ani/MapObj.ani, loose.</summary>
    static void Objects(Folder f)
    {
        f.Loose("data/map/mapobj/tree.dds", Pictures.Dds(64, 96, "DXT5", (x, y) =>
            y >= 64 ? (x is >= 28 and < 36 ? C(110, 70, 30) : Clear)
                : Pictures.Blob(64, 64, (40, 120, 40))(x, y)));
        for (int i = 0; i < 2; i++)
        {
            int wave = i;
            f.Loose($"data/map/mapobj/flag{i}.dds", Pictures.Dds(32, 64, "RGBA32", (x, y) =>
                x < 3 ? C(90, 90, 90)
                    : y >= 4 + (x / 8 + wave) % 2 * 2 && y < 24 + (x / 8 + wave) % 2 * 2 ? C(200, 30, 30)
                    : Clear));
        }
        f.Loose("data/map/mapobj/house.dds", Pictures.Dds(192, 160, "DXT3", (x, y) =>
        {
            // a roof over a wall, clear around the diamond of its base
            int fromMid = Math.Abs(x - 96);
            if (y < 70) return y > 70 - (96 - fromMid) * 70 / 96 ? C(150, 50, 40) : Clear;
            if (y > 160 - fromMid / 2) return Clear;
            return x % 32 < 2 || y % 16 < 2 ? C(120, 110, 90) : C(200, 190, 160);
        }));
        f.Loose("data/map/mapobj/stall.dds", Pictures.Dds(96, 80, "DXT1", (x, y) =>
            y < 30 ? (x / 12 % 2 == 0 ? C(220, 220, 40) : C(40, 120, 200))
                : x is < 6 or >= 90 ? C(100, 70, 40) : Clear));
        f.Text("ani/MapObj.ani", """
            [Tree]
            FrameAmount=1
            Frame0=data\map\mapobj\tree.dds

            [Flag]
            FrameAmount=2
            Frame0=data\map\mapobj\flag0.dds
            Frame1=data\map\mapobj\flag1.dds

            [House]
            FrameAmount=1
            Frame0=data\map\mapobj\house.dds

            [Stall]
            FrameAmount=1
            Frame0=data\map\mapobj\stall.dds

            """);
        // the house scene (two parts: the house and its flag) and the stall a terrain NPC stands as
        f.Loose("map/scene/house.scene", SceneFile(
            ("ani/MapObj.ani", "House", 96, 144, 0, 4, 4, 0, 0),
            ("ani/MapObj.ani", "Flag", 4, 60, 300, 1, 1, 1, -3)));
        f.Loose("map/scene/stall.scene", SceneFile(("ani/MapObj.ani", "Stall", 48, 70, 0, 2, 2, 0, 0)));
        f.Loose("map/scene/stall2.scene", SceneFile(("ani/MapObj.ani", "Stall", 40, 70, 0, 2, 1, 0, 0)));
    }

    static void Town(Folder f)
    {
        var m = new DMap();
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                int dx = x - 30, dy = y - 30;
                bool pond = dx * dx + dy * dy <= 64;
                m.Set(x, y, Border(x, y) || pond, pond ? Water : Math.Abs(x - y) <= 3 ? Road : x > 85 && y < 35 ? Sand : Grass);
            }
        foreach (var (x, y) in new[] { (50, 45), (45, 52), (70, 72), (75, 66), (40, 40), (85, 80) })
        {
            m.Picture("ani/MapObj.ani", "Tree", x, y, 1, 1, 32, 88, 0);
            m.Block(x, y, 1, 1);
        }
        m.Picture("ani/MapObj.ani", "Flag", 64, 56, 1, 1, 2, 56, 200);
        m.Block(64, 56, 1, 1);
        m.Scene("map/scene/house.scene", 40, 75);
        m.Block(40, 75, 4, 4);
        m.Block(41, 72, 1, 1);
        m.Scene("map/scene/house.scene", 80, 40);
        m.Block(80, 40, 4, 4);
        m.Block(81, 37, 1, 1);
        m.Effect(Fx.Glow, 70, 50);
        m.Sound("sound/fountain.wav", 70, 50, 12, 0);
        m.Portal(0, 110, 60);
        m.Layer(50, 30, "map/puzzle/sky.pul");

        Puzzle(f, false, "map/puzzle/town.pul", "PUZZLE2", "ani/town.ani", "data/map/puzzle/town",
            [Pictures.Ground((70, 140, 60), 1, 0), Pictures.Ground((150, 110, 70), 2, 1),
             Pictures.Ground((130, 130, 130), 3, 2), Pictures.Ground((200, 180, 120), 4, 3)],
            (tx, ty) => (tx / 4 + ty / 4) % 4);
        Puzzle(f, false, "map/puzzle/sky.pul", "PUZZLE2", "ani/sky.ani", "data/map/puzzle/sky",
            [Pictures.Ground((90, 140, 220), 5, 0), Pictures.Ground((200, 210, 240), 6, 0)],
            (tx, ty) => (tx + ty) % 2, 8, 4);
        f.Loose("map/map/town.DMap", m.Bytes("map/puzzle/town.pul"));
    }

    static void Field(Folder f)
    {
        var m = new DMap();
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                int dx = x - 85, dy = y - 85;
                int lake = dx * dx + dy * dy;
                bool ridge = x == 80 && y is >= 20 and <= 70;
                m.Set(x, y, Border(x, y) || ridge || lake <= 100, lake <= 100 ? Water : lake <= 169 ? Shallows : y < 25 ? Sand : Grass);
            }
        foreach (var (x, y) in new[] { (30, 30), (33, 28), (28, 35), (50, 90), (55, 95), (60, 88), (95, 40) })
        {
            m.Picture("ani/FieldObj.ani", "Tree", x, y, 1, 1, 32, 88, 0);
            m.Block(x, y, 1, 1);
        }
        m.Scene("map/scene/house.scene", 40, 60);
        m.Block(40, 60, 4, 4);
        m.Block(41, 57, 1, 1);
        m.Effect(Fx.Fire, 60, 40);
        m.Sound("sound/wind.wav", 60, 60, 30, 5000);
        m.Portal(0, 10, 60);
        m.Layer(30, 20, "map/puzzle/cloud.pul");

        f.Archive("data.wdf", "ani/FieldObj.ani", Folder.Latin1("""
            [Tree]
            FrameAmount=1
            Frame0=data\map\mapobj\tree.dds

            """));
        Puzzle(f, true, "map/puzzle/field.pul", "PUZZLE", "ani/field.ani", "data/map/puzzle/field",
            [Pictures.Ground((60, 150, 50), 7, 0), Pictures.Ground((120, 100, 60), 8, 1),
             Pictures.Ground((90, 160, 90), 9, 2), Pictures.Ground((210, 190, 130), 10, 3)],
            (tx, ty) => (tx / 3 + ty / 5 * 3) % 4);
        Puzzle(f, true, "map/puzzle/cloud.pul", "PUZZLE2", "ani/cloud.ani", "data/map/puzzle/cloud",
            [Pictures.Ground((230, 230, 240), 11, 0), Pictures.Ground((160, 180, 220), 12, 0)],
            (tx, ty) => tx % 3 == 0 ? 0 : 1, 6, 3);
        f.Loose("map/map/field.7z", SevenZip.Make("field.DMap", m.Bytes("map/puzzle/field.pul")));
    }

    static bool Border(int x, int y) => x < 2 || y < 2 || x >= Size - 2 || y >= Size - 2;

    /// <summary>A puzzle (magic, the ini naming its tiles, grid size, a tile code per cell), its ini and its
    /// ground pictures, one DDS format after another; the map's own puzzle covers the whole map.</summary>
    static void Puzzle(Folder f, bool archived, string pul, string magic, string ani, string pictureDir,
        Pictures.Pixel[] looks, Func<int, int, int> code, int gridW = Size * 64 / Tile, int gridH = Size * 32 / Tile)
    {
        void Put(string path, byte[] data) { if (archived) f.Archive("data.wdf", path, data); else f.Loose(path, data); }
        var ini = new StringBuilder();
        for (int n = 0; n < looks.Length; n++)
        {
            string picture = $"{pictureDir}/{n}.dds";
            Put(picture, Pictures.Dds(Tile, Tile, Formats[n % Formats.Length], looks[n]));
            ini.Append($"[Puzzle{n}]\nFrameAmount=1\nFrame0={picture.Replace('/', '\\')}\n\n");
        }
        Put(ani, Folder.Latin1(ini.ToString()));
        var o = new MemoryStream();
        var w = new BinaryWriter(o);
        w.Write(Fixed(magic, 8)); w.Write(Fixed(ani, 256)); w.Write(gridW); w.Write(gridH);
        for (int ty = 0; ty < gridH; ty++)
            for (int tx = 0; tx < gridW; tx++) w.Write((ushort)code(tx, ty));
        Put(pul, o.ToArray());
    }

    /// <summary>A scene file: per part the picture's ani and section, nine ints (the offset negated, the
    /// frame time, the base width and height, a spare, the part's cell offset, a spare) and 12 bytes per base
    /// cell (mask, terrain, height).</summary>
    static byte[] SceneFile(params (string Ani, string Section, int OffX, int OffY, int FrameMs, int W, int H, int Dx, int Dy)[] parts)
    {
        var o = new MemoryStream();
        var w = new BinaryWriter(o);
        w.Write(parts.Length);
        foreach (var p in parts)
        {
            w.Write(Fixed(p.Ani, 256)); w.Write(Fixed(p.Section, 64));
            foreach (int v in new[] { -p.OffX, -p.OffY, p.FrameMs, p.W, p.H, 0, p.Dx, p.Dy, 0 }) w.Write(v);
            for (int i = 0; i < p.W * p.H; i++) { w.Write(1); w.Write(Grass); w.Write(0); }
        }
        return o.ToArray();
    }

    public static byte[] Fixed(string s, int size)
    {
        var b = new byte[size];
        Encoding.Latin1.GetBytes(s).AsSpan(0, Math.Min(s.Length, size - 1)).CopyTo(b);
        return b;
    }

    /// <summary>A .DMap being built: header, puzzle name, size, the cells (mask, terrain, height, then a
    /// row's check word), the portals, the objects and the background layers.</summary>
    sealed class DMap
    {
        readonly ushort[] _mask = new ushort[Size * Size], _terrain = new ushort[Size * Size];
        readonly List<(int Kind, int X, int Y)> _portals = [];
        readonly MemoryStream _objects = new();
        int _count;
        readonly List<(int SpeedX, int SpeedY, string Puzzle)> _layers = [];

        public void Set(int x, int y, bool blocked, int terrain)
        {
            _mask[y * Size + x] = (ushort)(blocked ? 1 : 0);
            _terrain[y * Size + x] = (ushort)terrain;
        }

        /// <summary>Blocks the w x h base a picture or scene at (x, y) stands on, which runs back from it.</summary>
        public void Block(int x, int y, int w, int h)
        {
            for (int by = y - h + 1; by <= y; by++)
                for (int bx = x - w + 1; bx <= x; bx++) _mask[by * Size + bx] = 1;
        }

        BinaryWriter Object(int type)
        {
            var w = new BinaryWriter(_objects);
            w.Write(type);
            _count++;
            return w;
        }

        public void Picture(string ani, string section, int x, int y, int baseW, int baseH, int offX, int offY, int frameMs)
        {
            var w = Object(4);
            w.Write(Fixed(ani, 260)); w.Write(Fixed(section, 128));
            foreach (int v in new[] { x, y, baseW, baseH, offX, offY, frameMs }) w.Write(v);
        }

        public void Scene(string path, int x, int y)
        {
            var w = Object(1);
            w.Write(Fixed(path, 260)); w.Write(x); w.Write(y);
        }

        /// <summary>A sound: its file, cell, range and repeat interval.</summary>
        public void Sound(string path, int x, int y, int range, int interval)
        {
            var w = Object(15);
            w.Write(Fixed(path, 260)); w.Write(x); w.Write(y); w.Write(range); w.Write(interval);
        }

        /// <summary>A 3D effect at a cell, given as the world pixel the scene places it at.</summary>
        public void Effect(string name, int x, int y)
        {
            var w = Object(10);
            w.Write(Fixed(name, 64)); w.Write((x - y + Size) * 32); w.Write((x + y) * 16);
        }

        public void Portal(int kind, int x, int y) => _portals.Add((kind, x, y));

        public void Layer(int speedX, int speedY, string puzzle) => _layers.Add((speedX, speedY, puzzle));

        public byte[] Bytes(string puzzle)
        {
            var o = new MemoryStream();
            var w = new BinaryWriter(o);
            w.Write(1004); w.Write(0);
            w.Write(Fixed(puzzle, 260)); w.Write(Size); w.Write(Size);
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++) { w.Write(_mask[y * Size + x]); w.Write(_terrain[y * Size + x]); w.Write((ushort)0); }
                w.Write(0);
            }
            w.Write(_portals.Count);
            foreach (var (kind, x, y) in _portals) { w.Write(kind); w.Write(x); w.Write(y); }
            w.Write(_count);
            w.Write(_objects.ToArray());
            w.Write(_layers.Count);
            // a layer record: two spare words, the follow speeds, two more, the puzzle
            foreach (var (sx, sy, pul) in _layers) { w.Write(0); w.Write(0); w.Write(sx); w.Write(sy); w.Write(0); w.Write(0); w.Write(Fixed(pul, 260)); }
            return o.ToArray();
        }
    }
}
