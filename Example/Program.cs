using ZALBENEX;

namespace Example;

/// <summary>A short use of the library: signs a character in, loads his map, finds a path from
/// his cell and builds his look, printing what each call gave back.</summary>
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 7 || !int.TryParse(args[1], out int port) || !uint.TryParse(args[6], out uint build))
        {
            Console.Error.WriteLine("usage: Example HOST PORT ACCOUNT PASSWORD GAMEFOLDER FINGERPRINT BUILD");
            return 2;
        }
        // PORT is the sign-in port; the sign-in's own steps are printed as they happen.
        SignInResult hero = SignIn.Run(args[0], port, args[2], args[3], args[5], build, Console.WriteLine);
        using GameConnection game = hero.Connection;
        Console.WriteLine($"{hero.Name}: id {hero.HeroId}, level {hero.Level}, look {hero.Mesh}, hair {hero.Hair}, map {hero.MapId} at {hero.X},{hero.Y}");

        using var files = new GameFiles(args[4]);
        GameMap map = GameMap.Load(files, hero.MapId);
        Console.WriteLine($"map {map.Id}: {map.Width}x{map.Height} cells, {map.Pictures.Count} pictures, {map.Layers.Count} layers, {map.Portals.Count} portals");

        // Any goal does: the free cell nearest to ten cells down and right of him.
        var goal = map.NearestWalkable(hero.X + 10, hero.Y + 10);
        List<int>? path = goal is { } g ? map.FindPath(hero.X, hero.Y, g.X, g.Y) : null;
        Console.WriteLine(path is null ? "no path from his cell" : $"path to {goal}: {path.Count} steps ({string.Join(",", path)})");

        Role look = Role.Load(new RoleTables(files), hero.Mesh, hero.Hair);
        Console.WriteLine($"look: body {look.Body}, weapon code {look.WeaponCode}, {look.Frames(Role.ActionStand)} standing frames");
        foreach (string note in map.Notes.Concat(look.Notes)) Console.WriteLine("note: " + note);
        return 0;
    }
}
