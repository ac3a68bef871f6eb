/*
 * Reads the test game folder written once by LibraryFolder and checks what the library makes of
 * it. Covered are file lookup through patches, loose files, archives and the ClPacks fallback, WDF
 * entries, DDS and TGA pictures, maps with walk mask, pictures, layers and paths, the HUD, magic
 * types, shop tables and nobility icons. The fixture opens GameFiles and loads map 1002 once, and
 * tests reach them through _files and _town. Tests that need other state open their own GameFiles
 * or write files they delete again.
 */
namespace Tests;

using System.Numerics;
using System.Text;
using TerrainHost;
using Xunit;
using ZALBENEX;

/// <summary>The stand-in game folder, written once for the class.</summary>
public sealed class LibraryFolder : StubFolder
{
    public readonly GameFiles Files;
    public readonly GameMap Town;

    public LibraryFolder()
    {
        Files = new GameFiles(Dir);
        // Loading the town in the constructor makes a load failure fail the fixture for every test
        // instead of in one test.
        Town = GameMap.Load(Files, 1002);
    }

    /// <summary>
    /// Files is closed before base.Dispose deletes the folder recursively.
    /// </summary>
    public override void Dispose() { Files.Dispose(); base.Dispose(); }
}

/// <summary>The library's jobs that read game files: files and archives, pictures, maps, the HUD, magic types,
/// the shop and item tables, the nobility icons and the dialogue's places.</summary>
public class LibraryFileTests(LibraryFolder folder) : IClassFixture<LibraryFolder>
{
    readonly GameFiles _files = folder.Files;
    readonly GameMap _town = folder.Town;

    /// <summary>
    /// Takes at most n bytes as ASCII, and a null read becomes an empty string so asserts compare
    /// text.
    /// </summary>
    static string Head(byte[]? d, int n) => d is null ? "" : Encoding.ASCII.GetString(d, 0, Math.Min(n, d.Length));

    [Fact]
    public void ReadFindsPatchesLooseFilesAndArchivesInThatOrder()
    {
        string patch = Path.Combine(folder.Dir, "c3/npc/100001001.c3"), loose = Path.Combine(folder.Dir, "map/puzzle/field.pul");
        Assert.False(File.Exists(patch) || File.Exists(loose));
        // With neither loose file present, both reads come from archives, and lookups accept
        // backslashes and any letter case.
        Assert.Equal("MAXFILE C3", Head(_files.Read("c3\\npc\\100001001.c3"), 10));
        Assert.Equal("PUZZLE", Head(_files.Read("MAP/Puzzle/field.pul"), 6));
        File.WriteAllText(patch, "loose");
        File.WriteAllText(loose, "loose");
        try
        {
            // Once the loose files exist, the puzzle read returns "loose" but the C3 read does
            // not. Something ahead of loose files still serves the C3, and loose files come before
            // the archive.
            Assert.Equal("MAXFILE C3", Head(_files.Read("c3/npc/100001001.c3"), 10));
            Assert.Equal("loose", Head(_files.Read("map/puzzle/field.pul"), 5));
        }
        finally { File.Delete(patch); File.Delete(loose); }
        // Need throws FileNotFoundException where Read returns null.
        Assert.Throws<FileNotFoundException>(() => _files.Need("ini/none.ini"));
    }

    [Fact]
    public void TheFallbackReadsTheExtraPacksOfPackageIni()
    {
        // A fresh GameFiles without a fallback does not find the extra packs' names.
        using var files = new GameFiles(folder.Dir);
        Assert.Null(files.Read("icon/mapitem/1088000_0.dds"));
        files.Fallback = ClPacks.Open(folder.Dir);
        // After Fallback is set, only names the packs hold are found, and town.pul, which data.wdf
        // lacks, comes back as PUZZLE2.
        Assert.Equal("DDS ", Head(files.Read("icon/mapitem/1088000_0.dds"), 4));
        Assert.Null(files.Read("icon/mapitem/none.dds"));
        Assert.Null(files.Read("other/mapitem/1088000_0.dds"));
        Assert.Equal("PUZZLE2", Head(files.Read("map/puzzle/town.pul"), 7));
    }

    [Fact]
    public void WdfReadsEntriesByNameHashAndRefusesOtherFiles()
    {
        using (var wdf = new Wdf(Path.Combine(folder.Dir, "data.wdf")))
        {
            // Entries are looked up by the hash StringId makes of the path.
            Assert.Equal("PUZZLE", Head(wdf.Read(Wdf.StringId("map/puzzle/field.pul")), 6));
            Assert.Null(wdf.Read(Wdf.StringId("map/puzzle/town.pul")));
        }
        // A file that is not a WDF archive makes the constructor throw.
        Assert.Throws<InvalidDataException>(() => new Wdf(Path.Combine(folder.Dir, "ini/GameMap.dat")));
    }

    [Fact]
    public void DecodeAnyReadsPlainDdsAndOtherPicturesAsRgba()
    {
        var (w, h, px) = Dds.DecodeAny(_files.Need("data/interface/control/talk0.dds"));
        // A box: a half-colour opaque border round (40, 40, 60) at alpha 200.
        Assert.Equal((256, 32), (w, h));
        // Each check takes pixel (0, 0) on the border and pixel (2, 2) inside it, at (y * w + x) *
        // 4 with x = y = 2.
        Assert.Equal([20, 20, 30, 255, 40, 40, 60, 200], (byte[])[.. px[..4], .. px.AsSpan((2 * w + 2) * 4, 4)]);
        (w, h, px) = Dds.DecodeAny(_files.Need("data/interface/control/bar1.tga"));
        Assert.Equal((256, 120), (w, h));
        Assert.Equal([40, 35, 30, 255, 80, 70, 60, 255], (byte[])[.. px[..4], .. px.AsSpan((2 * w + 2) * 4, 4)]);
    }

    [Fact]
    public void DecodeRefusesShortTruncatedAndUnknownPictures()
    {
        var plain = _files.Need("data/interface/control/talk0.dds");
        // 127 bytes is one short of the 128-byte header, and the next case drops one byte of pixel
        // data. Writing ATI2 over the FourCC at 84 gives an unsupported format.
        Assert.Throws<InvalidDataException>(() => Dds.Decode(plain[..127]));
        Assert.Throws<InvalidDataException>(() => Dds.Decode(plain[..^1]));
        var odd = _files.Need("data/interface/control/hp.dds");
        Encoding.ASCII.GetBytes("ATI2").CopyTo(odd, 84);
        Assert.Throws<NotSupportedException>(() => Dds.Decode(odd));
    }

    [Fact]
    public void LoadReadsTheWalkMaskTerrainPuzzleAndObjects()
    {
        Assert.Equal(new Dictionary<uint, string> { [1002] = "map/map/town.DMap", [1010] = "map/map/field.DMap" }, GameMap.Index(_files));
        // The town is 120 x 120 cells on a 60 x 30 grid of 128 px tiles.
        Assert.Equal((120, 120, 60, 30, 128), (_town.Width, _town.Height, _town.GridW, _town.GridH, _town.TileSize));
        // (30, 30) lies in the pond, (60, 60) is open, and x 120 is past the width.
        Assert.Equal((false, true, false), (_town.Walkable(30, 30), _town.Walkable(60, 60), _town.Walkable(120, 60)));
        // A cell outside the map gives terrain 0 instead of throwing.
        Assert.Equal((4, 0), (_town.TerrainAt(90, 30), _town.TerrainAt(-1, 0)));
        Assert.Equal([(0, 110, 60)], _town.Portals);
        // The first effect works out to (70 - 50 + 120) * 32 = 4480 and (70 + 50) * 16 = 1920.
        Assert.Equal(((70 - 50 + 120) * 32, (70 + 50) * 16), (_town.Effects[0].Id, _town.Effects[0].Radius));
        Assert.Contains("1 objects of type 15 (sounds) not shown", _town.Notes);
        // An id missing from the index throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => GameMap.Load(_files, 9999));
    }

    [Fact]
    public void LoadPlacesPicturesAndSceneParts()
    {
        Assert.Equal(11, _town.Pictures.Count);
        Assert.Equal(new MapPicture("ani/MapObj.ani", "Tree", 50, 45, 1, 1, 32, 88, 0), _town.Pictures[0]);
        // The house scene at (40, 75): the house on its 4 x 4 base, its flag one cell right and three up.
        Assert.Equal(new MapPicture("ani/MapObj.ani", "House", 40, 75, 4, 4, 96, 144, 0), _town.Pictures[7]);
        Assert.Equal(new MapPicture("ani/MapObj.ani", "Flag", 41, 72, 1, 1, 4, 60, 300), _town.Pictures[8]);
        // Pictures 7 and 8 come from the house scene at (40, 75), so SceneParts with that origin
        // gives the same two. A missing scene gives null.
        Assert.Equal(_town.Pictures.GetRange(7, 2), GameMap.SceneParts(_files, "map/scene/house.scene", 40, 75));
        Assert.Null(GameMap.SceneParts(_files, "map/scene/none.scene", 0, 0));
    }

    [Fact]
    public void LoadReadsTheBackgroundLayers()
    {
        var sky = Assert.Single(_town.Layers);
        Assert.Equal((8, 4, 128, 50, 30), (sky.GridW, sky.GridH, sky.TileSize, sky.SpeedX, sky.SpeedY));
        // The sky alternates its two tiles like a chessboard.
        Assert.Equal((0, 1), (sky.Tile(0, 0), sky.Tile(1, 0)));
    }

    [Fact]
    public void LoadOpensAMapThatIsOnlyA7zWithItsPartsInTheArchive()
    {
        // Map 1010 exists only as a 7z archive; its mask, pictures and layer load from inside it.
        var field = GameMap.Load(_files, 1010);
        Assert.Equal((120, 128, 9), (field.Width, field.TileSize, field.Pictures.Count));
        Assert.Equal((false, true), (field.Walkable(80, 40), field.Walkable(60, 40)));
        Assert.Equal((6, 3, 30, 20), (field.Layers[0].GridW, field.Layers[0].GridH, field.Layers[0].SpeedX, field.Layers[0].SpeedY));
    }

    [Fact]
    public void CellToPixelAndPixelToCellMatchOnTheCellsDiamond()
    {
        // Cell (60, 60), the middle of 120 x 120, lands on the pixel map's centre, and one step in
        // x moves 32 px right and 16 down.
        Assert.Equal(new Vector2(_town.PixelW / 2f, _town.PixelH / 2f), _town.CellToPixel(60, 60));
        Assert.Equal(new Vector2(32, 16), _town.CellToPixel(8, 5) - _town.CellToPixel(7, 5));
        // CellToPixel is the diamond's top corner; its centre is 16 px below it.
        var top = _town.CellToPixel(7, 5);
        Assert.Equal((7, 5), _town.PixelToCell(top.X, top.Y + 16));
        // 31 px left of the top corner at centre height is still cell (7, 5).
        Assert.Equal((7, 5), _town.PixelToCell(top.X - 31, top.Y + 16));
        // One pixel above the top corner falls into (6, 4), the cell diagonally up.
        Assert.Equal((6, 4), _town.PixelToCell(top.X, top.Y - 1));
    }

    [Fact]
    public void FindPathTakesTheShortestWalkableRoute()
    {
        // Round the pond of radius 8 at (30, 30), 20 rows down: a breadth-first search of the folder's mask takes 24 steps.
        var path = _town.FindPath(30, 20, 30, 40)!;
        // 24 steps, where a straight line through the pond would take 20.
        Assert.Equal(24, path.Count);
        (int x, int y) = (30, 20);
        // Dir.X and Dir.Y give each direction's offset. Stepping along the path checks that each
        // cell is walkable and that the walk ends on the goal.
        foreach (int d in path) { (x, y) = (x + Dir.X[d], y + Dir.Y[d]); Assert.True(_town.Walkable(x, y)); }
        Assert.Equal((30, 40), (x, y));
        // A start equal to the goal gives an empty path, not null. A goal in the pond, a zero
        // margin, or a start off the map each give null.
        Assert.Empty(_town.FindPath(60, 60, 60, 60)!);
        Assert.Null(_town.FindPath(30, 20, 30, 30));
        Assert.Null(_town.FindPath(30, 20, 30, 40, margin: 0));
        Assert.Null(_town.FindPath(-5, 60, 60, 60));
    }

    [Fact]
    public void NearestWalkableSearchesRingByRing()
    {
        // A walkable cell is its own nearest.
        Assert.Equal((60, 60), _town.NearestWalkable(60, 60));
        // Within the pond the first free ring is 6 out, where only the corners are further than 8 from its centre.
        Assert.Null(_town.NearestWalkable(30, 30));
        // A range of 6 reaches the corner (24, 24), sqrt(72) ≈ 8.5 from the centre, where the
        // default range finds nothing.
        Assert.Equal((24, 24), _town.NearestWalkable(30, 30, 6));
    }

    [Fact]
    public void HudLoadsPicturesSolidMapAndRegions()
    {
        var hud = Hud.Load(_files);
        Assert.Empty(hud.Notes);
        // bar1.tga is Dialog4's picture 1, and picture 2 does not exist.
        Assert.Equal(@"data\interface\control\bar1.tga", hud.Picture("Dialog4", 1));
        Assert.Null(hud.Picture("Dialog4", 2));
        // The bar's back, rows 115 on, is clear where x < 64 and its row < 140.
        Assert.Equal((false, true, false, false), (hud.Solid(10, 10), hud.Solid(100, 10), hud.Solid(-1, 0), hud.Solid(1024, 0)));
        // Hp's right edge is Mp's left; (40, 118) is in Hp and (60, 118) in Mp.
        Assert.Equal((hud.Hp.Right, true, false, true), (hud.Mp.Left, hud.Hp.Contains(40, 118), hud.Hp.Contains(60, 118), hud.Mp.Contains(60, 118)));
        // LevelRow maps 0 of 9 to Hp's bottom and 9 of 9 to its top.
        Assert.Equal((hud.Hp.Bottom, hud.Hp.Top), (Hud.LevelRow(0, 9, hud.Hp), Hud.LevelRow(9, 9, hud.Hp)));
    }

    [Fact]
    public void HudAndDialogueFallBackWithoutTheirFiles()
    {
        using var none = new GameFiles(Directory.CreateTempSubdirectory("none").FullName);
        var hud = Hud.Load(none);
        Assert.Contains("ani/Control.Ani is missing: no bar", hud.Notes);
        // Without the control file the HUD has an empty Hp box and no solid pixels.
        Assert.Equal((0, false, false), (hud.Hp.Bottom, hud.Mp.Contains(0, 0), hud.Solid(100, 10)));
        Assert.Equal((10, 84, 22, 282), NpcTalk.Places(none));
        // The dialogue places fall back to defaults that differ from those the folder's files
        // give.
        Assert.Equal((12, 88, 24, 284), NpcTalk.Places(_files));
        // The delete does not recurse, as the empty folder is expected to stay empty.
        Directory.Delete(none.Root);
    }

    [Fact]
    public void ReadTypesDecodesTheMagicDataFile()
    {
        // The data file holds twelve types keyed by id and level. (1001, 2) is Fire with the
        // fields shown, and a ~ in a name is kept as is.
        var types = Magic.ReadTypes(_files.Need("ini/MagicType.dat"));
        Assert.Equal(12, types.Count);
        Assert.Equal(new Magic.Type(1001, 2, 4, "Fire", true, true, 8, 40, 10, 0, 0, false, 20), types[(1001, 2)]);
        Assert.Equal("Healing~Rain", types[(1002, 0)].Name);
    }

    [Fact]
    public void ShopPricesAndNamesComeFromTheTables()
    {
        // Shop 2001 sells seven items in this order, an unknown shop sells none, and prices and
        // names are looked up by item id.
        Assert.Equal([410005u, 420005, 560005, 500005, 900005, 130005, 111003], Items.ShopItems(_files, 2001));
        Assert.Empty(Items.ShopItems(_files, 9));
        Assert.Equal((400u, 20u), (Items.Prices(_files)[410005], Items.Prices(_files)[1000000]));
        Assert.Equal(("Blade", "Healing Potion"), (Items.Names(_files)[410005], Items.Names(_files)[1000000]));
    }

    /// <summary>
    /// Rank 3 for a woman gives Earless64, rank 1 for a man gives Knight64, and rank 9 has no icon.
    /// </summary>
    [Theory]
    [InlineData(3, true, "Earless64")]
    [InlineData(1, false, "Knight64")]
    [InlineData(9, false, null)]
    public void NobilityIconBySexAndRank(int rank, bool woman, string? icon) => Assert.Equal(icon, Character.NobilityIcon(_files, rank, woman));
}
