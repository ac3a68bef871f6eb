// Stand-in for the game's installed folder, for runs and tests: writes a small game folder in the game's own
// formats, exactly as the readers in ZALBENEX and TerrainHost read them: the maps of ini/GameMap.dat (one loose
// .DMap, one only as .7z) with their puzzles, ground pictures (plain and DXT), scenery, effects, sounds and
// background layers; the effect, gear, hit, item, title and text tables; the bar's pictures and regions, the
// shop, dialogue and magic tables; the models, motions and their index (Models.cs); files only inside the WDF
// archives, the packed patches and an extra pack. Pictures are plain patterns.
namespace StubGameFolder;

/// <summary>Writes the stand-in game folder.</summary>
public static class Maker
{
    /// <summary>Writes the whole folder into <paramref name="dir"/>, made if missing.</summary>
    public static void Write(string dir)
    {
        Directory.CreateDirectory(dir);
        var f = new Folder(dir);
        Maps.Write(f);
        Tables.Write(f);
        Gui.Write(f);
        Models.Write(dir);
        // Some model files are then found only the way the game finds them: the effect pictures in c3.wdf,
        // the clerk NPC's standing motion in the packed patches.
        foreach (string picture in Directory.GetFiles(Path.Combine(dir, "c3", "effect", "texture")))
        {
            string path = Path.GetRelativePath(dir, picture).Replace('\\', '/');
            f.Archive("c3.wdf", path, f.Take(path));
        }
        f.Patch("c3/npc/100001001.c3", f.Take("c3/npc/100001001.c3"));
        f.Close();
    }

    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: GameFolder OUTDIR");
            return 2;
        }
        Write(args[0]);
        return 0;
    }
}
