namespace ZALBENEX;

/// <summary>The bottom strip of the game screen.
///
/// Its layout comes from two sections of <c>ani/Control.Ani</c>:
/// <c>Dialog4</c> for the bar and <c>Dialog5</c> for the chat line. The HP and
/// MP balls each have a level region (<c>ini/ProgressHp.rgn</c> and
/// <c>ini/ProgressMp.rgn</c>). The bar's buttons (<see cref="BarButtons"/>) and
/// the chat line's controls (<see cref="TalkControls"/>) are listed with the
/// rectangles their hit tests use.</summary>
public sealed class Hud
{
    /// <summary>Both strips: the talk line starts at <see cref="TalkY"/> and the
    /// bar runs to the bottom of the screen.</summary>
    public const int Width = 1024, Height = 141;

    /// <summary>Where the talk line starts.</summary>
    public const int TalkX = 82, TalkY = 70;

    private readonly Dictionary<string, Dictionary<string, string>> _ani;
    /// <summary>
    /// Row-major, one flag per strip pixel, indexed y * Width + x.
    /// </summary>
    private readonly bool[] _solid = new bool[Width * Height];

    /// <summary>
    /// These accessors pick TalkControls by position, so reordering or inserting entries in that
    /// array changes which control each one returns.
    /// </summary>
    public static Control NameBox => TalkControls[1];
    public static Control ChannelButton => TalkControls[3];
    public static Control TextBox => TalkControls[4];
    public static Control SendButton => TalkControls[6];
    public static Control ClearButton => TalkControls[7];

    /// <summary>The HP ball's level region.</summary>
    public Region Hp { get; }

    /// <summary>The MP ball's level region.</summary>
    public Region Mp { get; }

    /// <summary>What the loader had to skip: a picture missing from the files
    /// names the section and frame, a region file that will not parse leaves
    /// that half of the ball empty.</summary>
    public List<string> Notes { get; } = new();

    private Hud(GameFiles files)
    {
        byte[] ani = files.Read("ani/Control.Ani");
        if (ani == null)
        {
            Notes.Add("ani/Control.Ani is missing: no bar");
        }
        // With no archive the table is empty, so every Picture lookup returns null and each piece
        // gets its own note.
        _ani = ani == null ? new(StringComparer.Ordinal) : Ini.Parse(ani);
        Hp = ReadRegion(files, "ini/ProgressHp.rgn");
        Mp = ReadRegion(files, "ini/ProgressMp.rgn");

        /* The solid map Solid answers from: every pixel with any alpha of each
        bar and talk picture, at its place on the strip. */
        foreach (Piece p in Bar.Concat(Talk))
        {
            string path = Picture(p.Section, p.Frame);
            byte[] file = path == null ? null : files.Read(path);
            if (file == null)
            {
                Notes.Add($"no picture for [{p.Section}] frame {p.Frame} ({path ?? "not in Control.Ani"})");
                continue;
            }
            (int w, int h, byte[] px) = Dds.DecodeAny(file);
            // Rows are clipped to the decoded height, so a piece asking for more rows than its
            // picture has stops at the last source row instead of reading past it.
            for (int row = 0; row < p.Rows && p.Row + row < h; row++)
            {
                for (int x = 0; x < w; x++)
                {
                    int sx = p.X + x, sy = p.Y + row;
                    // Only the right and bottom edges are checked, because every piece in Bar and
                    // Talk is placed at a nonnegative X and Y.
                    if (sx >= Width || sy >= Height)
                    {
                        continue;
                    }
                    // Pixels are read 4 bytes apiece and the fourth byte is taken as alpha; any
                    // nonzero alpha, however faint, marks the pixel solid.
                    if (px[((p.Row + row) * w + x) * 4 + 3] > 0)
                    {
                        _solid[sy * Width + sx] = true;
                    }
                }
            }
        }

        /* Report the art references that cannot be resolved. */
        foreach ((string section, int frame) in BarButtons.Where(c => c.Section.Length > 0)
                     .Select(c => (c.Section, c.Frame))
                     .Concat(TalkControls.Where(c => c.Section.Length > 0)
                         .Select(c => (c.Section, c.Frame)))
                     .Concat(PkSections.Append(BallBack.Section)
                         .Append(HpFill.Section).Append(MpFill.Section)
                         .Select(s => (s, 0))))
        {
            string path = Picture(section, frame);
            if (path == null || files.Read(path) == null)
            {
                Notes.Add($"no picture for [{section}] frame {frame} ({path ?? "not in Control.Ani"})");
            }
        }
    }

    public static Hud Load(GameFiles files) => new(files);

    /// <summary>
    /// The key is "Frame" followed by the number, so frame 2 looks up "Frame2". A missing section
    /// or key gives null.
    /// </summary>
    public string Picture(string section, int frame)
    {
        if (!_ani.TryGetValue(section, out Dictionary<string, string> sec)
            || !sec.TryGetValue("Frame" + frame, out string name))
        {
            return null;
        }
        /* Values may carry a trailing comment: "Interface\Control\level_b.tga //test" */
        return name.Split("//", StringSplitOptions.None)[0].Trim();
    }

    /// <summary>Whether the art covers this screen pixel: the bar's own and the
    /// chat strip's pictures, by their alpha. Out of range is off the strip.</summary>
    public bool Solid(int x, int y)
        => x >= 0 && y >= 0 && x < Width && y < Height && _solid[y * Width + x];

    /// <summary>The level line's row for an HP/MP value: the region's bottom row
    /// when empty, its top row when full, in proportion between. A region
    /// without height or a max that is not positive gives the bottom row.</summary>
    public static int LevelRow(long now, long max, Region r)
    {
        // This guard rules out dividing by zero and also a region with no height or an inverted
        // one.
        if (max <= 0 || r.Bottom <= r.Top)
        {
            return r.Bottom;
        }
        // The ratio is clamped, so a value over max or below zero still lands inside the region.
        // With Top 10, Bottom 110, now 30 and max 120, fill is 0.25 and the row is 110 - 25 = 85.
        double fill = Math.Clamp((double)now / max, 0, 1);
        // Math.Round rounds a midpoint to the even integer by default.
        return r.Bottom - (int)Math.Round(fill * (r.Bottom - r.Top));
    }

    private Region ReadRegion(GameFiles files, string path)
    {
        byte[] data = files.Read(path);
        // Anything shorter than the 36-byte header, or whose second header uint is not 32, is
        // rejected before any field is read.
        if (data == null || data.Length < 36 || BitConverter.ToUInt32(data, 4) != 32)
        {
            Notes.Add($"{path} is missing or not a region: that half of the ball stays empty");
            // In an empty region Contains is always false. LevelRow returns 0 for it because
            // Bottom is not below Top.
            return new Region(0, 0, 0, 0, Array.Empty<(int, int, int, int)>());
        }
        /* 36-byte header: 9 uints; field 3 is the box count and fields 5..8 the bounds */
        int count = (int)Math.Min(BitConverter.ToUInt32(data, 12), (data.Length - 36) / 16);
        (int, int, int, int)[] boxes = new (int, int, int, int)[count];
        // The count was capped at the boxes the file actually holds. A 100-byte file gives (100 -
        // 36) / 16 = 4 boxes, even if its header claims more.
        for (int i = 0; i < count; i++)
        {
            // Each box takes 16 bytes: left, top, right, bottom. Region.Contains treats right and
            // bottom as exclusive.
            boxes[i] = (BitConverter.ToInt32(data, 36 + i * 16), BitConverter.ToInt32(data, 40 + i * 16),
                BitConverter.ToInt32(data, 44 + i * 16), BitConverter.ToInt32(data, 48 + i * 16));
        }
        return new Region(BitConverter.ToInt32(data, 20), BitConverter.ToInt32(data, 24),
            BitConverter.ToInt32(data, 28), BitConverter.ToInt32(data, 32), boxes);
    }

    /// <summary>A picture on the strip: its section and frame, the source rows
    /// it takes, and where it is placed.</summary>
    public readonly record struct Piece(string Section, int Frame, int Row, int Rows, int X = 0, int Y = 0);

    public static readonly Piece[] Bar =
    {
        new("Dialog4", 0, 115, 141, 0, 0),
        new("Dialog4", 0, 0, 53, 256, 88),
        new("Dialog4", 1, 0, 54, 512, 88),
        new("Dialog4", 1, 65, 54, 768, 88),
    };

    /// <summary>
    /// The talk pieces sit on the TalkY row, 256 pixels apart from TalkX.
    /// </summary>
    public static readonly Piece[] Talk =
    {
        new("Dialog5", 0, 0, 26, TalkX, TalkY),
        new("Dialog5", 1, 0, 26, TalkX + 256, TalkY),
        new("Dialog5", 2, 0, 26, TalkX + 512, TalkY),
        new("Dialog5", 3, 0, 26, TalkX + 768, TalkY),
    };

    /// <summary>A control on the two strips, with the rectangle the hit tests
    /// use and the section and frame of its picture.</summary>
    public readonly record struct Control(int Id, int X, int Y, int W, int H, string Section, string Name, int Frame = 0)
    {
        /// <summary>A control with no picture, known by its name only.</summary>
        public Control(int id, int x, int y, int w, int h, string name) : this(id, x, y, w, h, "", name) { }

        /// <summary>
        /// Half-open: X + W and Y + H fall outside.
        /// </summary>
        public bool Contains(int x, int y) => x >= X && x < X + W && y >= Y && y < Y + H;
    }

    /// <summary>The buttons on the bar.</summary>
    public static readonly Control[] BarButtons =
    {
        new(1503, 502, 94, 46, 22, "Button40", "Status"),
        new(1007, 552, 94, 46, 22, "Button42", "Items"),
        new(1026, 602, 94, 46, 22, "Button41", "Friend"),
        new(1013, 652, 94, 46, 22, "", "PK mode"),       /* no picture of its own */
        new(1024, 702, 94, 46, 22, "Main3_OrganiseBtn", "Guild", 2), /* its own section, Frame2 */
        new(1010, 552, 119, 46, 22, "Button45", "Trade"),
        new(1011, 602, 119, 46, 22, "Button46", "Team"),
        new(1008, 652, 119, 46, 22, "Button43", "Options"),
        new(1006, 702, 119, 46, 22, "Button410", "Message"),
        new(1012, 0,   23, 22, 22, "Check40", "run/walk"),
        new(1016, 22,  11, 22, 22, "Button411", "look at gear"),
        new(1023, 50,  11, 22, 22, "Check46", "screen move"),
        new(1015, 72,  23, 22, 22, "Check43", "map"),
    };

    /// <summary>The PK mode badge's four sections.</summary>
    public static readonly string[] PkSections =
        { "Button47", "Button49", "Button48", "Button412" };

    /// <summary>The chat line's controls.</summary>
    public static readonly Control[] TalkControls =
    {
        new(1185, 99, 76, 13, 14, "Button510", "name list"),
        new(1544, 123, 73, 93, 21, "", "name box"),
        new(1545, 230, 75, 19, 15, "Button57", "add"),
        new(1094, 254, 74, 43, 18, "Button50", "channel"),
        new(1542, 312, 71, 327, 21, "", "text box"),
        new(1096, 655, 75, 19, 15, "Button513", "faces"),
        new(1543, 679, 76, 19, 15, "Button511", "send"),
        new(1092, 701, 74, 43, 18, "Button514", "clear"),
        new(1095, 752, 74, 43, 18, "Button512", "chat log"),
    };

    /* The level balls' back and their HP and MP fills. */
    public static readonly Piece BallBack = new("Progress45", 0, 0, 256, 0, 0);
    public static readonly Piece HpFill = new("Progress40", 0, 0, 128, 4, 54);
    public static readonly Piece MpFill = new("Progress41", 0, 0, 128, 52, 54);

    /// <summary>A level region: its bounds and the boxes it is made of.</summary>
    public sealed record Region(int Left, int Top, int Right, int Bottom, (int, int, int, int)[] Boxes)
    {
        public bool Contains(int x, int y)
            => Boxes.Any(b => x >= b.Item1 && x < b.Item3 && y >= b.Item2 && y < b.Item4);
    }
}
