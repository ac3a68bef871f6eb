namespace Tests;

using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using StbImageSharp;
using Server = StubGameServer.Server;
using Program = TerrainHost.Program;
using TerrainHost;
using Xunit;
using ZALBENEX;

/// <summary>A stand-in game folder and the stand-in server on the shipped world, shared by the class.</summary>
public sealed class WatchWorld : StubFolder
{
    /// <summary>
    /// Started on the edited copy of the world, with the fixture folder as its game folder.
    /// </summary>
    public readonly Server Server;
    public readonly string World;
    public WatchWorld()
    {
        // The shipped world, with the watched hero staying on his map among the others.
        World = Path.GetTempFileName();
        // Replace changes nothing if the exact line is absent, and the shipped world is then
        // copied as it is.
        File.WriteAllText(World, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "world.ini"))
            .Replace("does = jump, jump, jump, jump, turn, teleport", "does = turn"));
        // The edited copy must be written before this, because the server is given its path.
        Server = Server.Start(World, Dir);
    }
    /// <summary>
    /// Stops the server before the world file and the folder it was started on are deleted.
    /// </summary>
    public override void Dispose() { Server.Dispose(); File.Delete(World); base.Dispose(); }
}

/// <summary>TerrainHost's jobs through its own start, the built exe, against the stand-ins.</summary>
[Collection(SharedPictures.Name)]
public class WatchTests : IClassFixture<WatchWorld>
{
    private readonly WatchWorld _world;
    /// <summary>
    /// Each test's run writes here, and the Log property reads it back.
    /// </summary>
    private readonly string _log = Path.GetTempFileName();
    /// <summary>
    /// GetTempFileName creates an empty .tmp file. The changed extension names a different path, so
    /// the .png exists only once a run saves a picture there.
    /// </summary>
    private readonly string _shot = Path.ChangeExtension(Path.GetTempFileName(), ".png");
    public WatchTests(WatchWorld world) => _world = world;

    // The run's own flags come first, so they win over the defaults after them.
    private Process Start(params string[] more) =>
        TerrainHostExe.Start(more.Concat(["--game", _world.Dir, "--log", _log, "--w", "320", "--h", "240", "--nowait"]));

    /// <summary>
    /// Fails the test if the exe has not ended within 60 s, and otherwise returns its exit code.
    /// The using disposes the Process handle.
    /// </summary>
    private int Run(params string[] more)
    {
        using var p = Start(more);
        Assert.True(p.WaitForExit(60_000), "the run did not end");
        return p.ExitCode;
    }

    /// <summary>
    /// Reads the file again on every access, so polling loops see what the run has logged so far.
    /// </summary>
    private string Log => File.ReadAllText(_log);

    /// <summary>The picture taken: its size and how many colours it holds.</summary>
    private (int W, int H, int Colours) Picture()
    {
        // Decodes to three bytes per pixel (red, green, blue), with no alpha.
        var image = ImageResult.FromMemory(File.ReadAllBytes(_shot), ColorComponents.RedGreenBlue);
        var colours = new HashSet<int>();
        // Packs each pixel into one 24-bit key. For example, (255, 128, 0) becomes 0xFF8000, so
        // the set counts distinct colours.
        for (int i = 0; i < image.Data.Length; i += 3) colours.Add(image.Data[i] << 16 | image.Data[i + 1] << 8 | image.Data[i + 2]);
        return (image.Width, image.Height, colours.Count);
    }

    [Fact]
    public void WatchingThroughTheServerDrawsTheMapAndItsCharacters()
    {
        Assert.Equal(0, Run("--host", "127.0.0.1", "--port", _world.Server.AuthPort.ToString(), "--shot", _shot, "--after", "3"));
        string log = Log;
        Assert.Contains("watching map 1002 from 60,60 (watcher", log);
        Assert.Contains("map 1002: 120x120 cells", log);
        Assert.Contains("gear: 'Blade'", log);
        Assert.Contains("stopped watching: the test picture was taken", log);
        Assert.Matches(@"on the picture: '\w+' feet", log);
        var (w, h, colours) = Picture();
        Assert.Equal((320, 240), (w, h));
        // A picture with 20 or fewer distinct colours counts as the ground not having been drawn.
        Assert.True(colours > 20, $"{colours} colours: the ground was not drawn");
    }

    [Fact]
    public void WatchingThroughTheRelayTakesItsFeed()
    {
        Assert.Equal(0, Run("--relay", "127.0.0.1:" + _world.Server.RelayPort, "--shot", _shot, "--after", "2"));
        Assert.Contains($"through the relay 127.0.0.1:{_world.Server.RelayPort}", Log);
        // `[1-9]\d*` needs at least one character in view, so "0 in view" fails.
        Assert.Matches(@"picture saved: .*; [1-9]\d* in view", Log);
    }

    [Theory]
    [InlineData("who:Blade;bit:3;name:levelup;hit:2.50", "test hit type 2 damage 50")]
    [InlineData("dash:", "test dash: '")]
    [InlineData("cast:1002.1", "test cast 1002.1")]
    public void TheTestSwitchesActOnTheWatchedScene(string switches, string seen)
    {
        Assert.Equal(0, Run("--host", "127.0.0.1", "--port", _world.Server.AuthPort.ToString(), "--fxtest", switches, "--shot", _shot, "--after", "9"));
        Assert.Contains(seen, Log);
        // Only the switch string that names a character and a status bit also has its effect lines
        // checked.
        if (switches.StartsWith("who:"))
        {
            Assert.Contains("effect: 'Blade' status 3 -> 'fire'", Log);
            Assert.Contains("effect: 'levelup' on 'Blade'", Log);
        }
    }

    [Fact]
    public void WithNoServerOrNoGameFolderThereIsNothingToDo()
    {
        // With only the default flags there is no host, and the expected exit code is 2.
        Assert.Equal(2, Run());
        // This --game comes before the default one, so it is the one used, and it names a folder
        // that does not exist.
        Assert.Equal(2, Run("--host", "127.0.0.1", "--game", Path.Combine(_world.Dir, "none")));
        Assert.Contains("nothing to do", Log);
    }

    [Fact]
    public void TheSelfCheckReportsOnTheWholeFolder()
    {
        string report = Path.GetTempFileName();
        // Calls Program.Run in this process rather than starting the exe.
        Assert.Equal(0, Program.Run(["--selfcheck", report, "--game", _world.Dir]));
        // The expected effect count comes from reading the same c3.wdb with ModelIndex, so the
        // report must agree with it.
        int effects = new ModelIndex(File.ReadAllBytes(Path.Combine(_world.Dir, "ini", "c3.wdb"))).Effects.Count;
        // The `^` anchors the effects line at the start of the report.
        Assert.Matches($@"^EFFECTS: {effects} effects, \d+ parts; model not read but file there: 0; model file missing in the game too: 0;", File.ReadAllText(report));
        Assert.Matches(@"GEAR: [1-9]\d* item x body loads, 0 threw", File.ReadAllText(report));
        Assert.Matches(@"MONSTERS: [1-9]\d* looks, 0 failed; NPCS: 2 looks, 0 failed", File.ReadAllText(report));
        Assert.True(File.Exists(report + ".gear.txt"));
    }

    [Fact]
    public void TheSelfCheckNamesAnEffectModelThatIsThereButDoesNotRead()
    {
        using var game = new StubFolder();
        string report = Path.GetTempFileName();
        // Text that is not a model, placed where an effect model file is looked for.
        File.WriteAllText(Path.Combine(game.Dir, "c3", "effect", "ring.c3"), "broken!");
        Assert.Equal(0, Program.Run(["--selfcheck", report, "--game", game.Dir]));
        Assert.Matches(@"model not read but file there: [1-9]\d*; model file missing in the game too: 0;", File.ReadAllText(report));
        Assert.Contains("model file there (c3/effect/ring.c3) but not read", File.ReadAllText(report));
    }

    [Fact]
    public void ThreeRefusalsInARowEndTheRunWith3()
    {
        string world = Path.GetTempFileName();
        // The same world with watchers refused, on a separate server that shares the game folder.
        File.WriteAllText(world, File.ReadAllText(_world.World).Replace("watchers = yes", "watchers = no"));
        using var refusing = Server.Start(world, _world.Dir);
        Assert.Equal(3, Run("--host", "127.0.0.1", "--port", refusing.AuthPort.ToString()));
        // Regex.Count counts the matches, so exactly three refusals must be logged before the run
        // gives up.
        Assert.Equal(3, Regex.Count(Log, "token none"));
        Assert.Contains("giving up: the server did not let this watcher in three times", Log);
    }

    [Fact]
    public void AClosedConnectionIsOpenedAgain()
    {
        // Not in a using, because it is disposed part-way through. Its three ports are kept so the
        // restarted server listens where the run reconnects.
        var server = Server.Start(_world.World, _world.Dir);
        int port = server.AuthPort, game = server.GamePort, relay = server.RelayPort;
        using var run = Start("--host", "127.0.0.1", "--port", port.ToString());
        Stopwatch t = Stopwatch.StartNew();
        // Polls every 100 ms until the text has been logged the given number of times, the run
        // exits, or 40 s have passed. The stopwatch is never reset, so all calls share one 40 s
        // budget.
        bool Seen(string text, int times) { while (t.Elapsed.TotalSeconds < 40 && !run.HasExited && Regex.Count(Log, text) < times) Thread.Sleep(100); return Regex.Count(Log, text) >= times; }
        Assert.True(Seen("watching map", 1), Log);
        // Stopping the server closes the run's connection.
        server.Dispose();
        Assert.True(Seen("stopped watching: the connection closed", 1), Log);
        using (server = Server.Start(_world.World, _world.Dir, port, game, relay))
        {
            // A second "watching map" line means the run reconnected to the restarted server.
            Assert.True(Seen("watching map", 2), Log);
            using var mmf = MemoryMappedFile.CreateFromFile(Frames.ShmPath, FileMode.Open, null, 0);
            using var view = mmf.CreateViewAccessor();
            // Writes the int 1 at byte offset 28 of the shared frame file. The run is then
            // expected to end with code 0 and log that the login panel closed.
            view.Write(28, 1);
            // Waits inside the using, so the server stays up until the run has exited.
            Assert.True(run.WaitForExit(20_000));
        }
        Assert.Equal(0, run.ExitCode);
        Assert.Contains("stopped watching: the login panel closed", Log);
    }

    [Fact]
    public void TheExeReturns3AndLogsWhyWhenTerrainViewIsMissing()
    {
        string dir = Directory.CreateTempSubdirectory("exe").FullName;
        // Only the host's own dll and runtime config are copied, so TerrainView.dll is absent from
        // the run's folder.
        foreach (string f in new[] { "TerrainHost.dll", "TerrainHost.runtimeconfig.json" }) File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(dir, f));
        using var p = Process.Start(new ProcessStartInfo("dotnet", ["TerrainHost.dll", "--host", "x", "--log", _log]) { WorkingDirectory = dir })!;
        Assert.True(p.WaitForExit(30_000));
        Assert.Equal(3, p.ExitCode);
        Assert.Contains("TerrainView.dll not usable: FileNotFoundException", Log);
    }

    // ---- the scene's rules, driven by a scripted relay feed

    /// <summary>A relay that says hello for map 1002 at 60,52 and sends the given packets at once.</summary>
    private string Scripted(params byte[][] packets)
    {
        // Port 0 lets the system pick a free port, which the method returns.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Accepts a single connection and sends the hello and every packet, each framed by
        // RelayFeed.Frame, in one Send. The socket is held open for 10 s, then the listener stops.
        Task.Run(() =>
        {
            using Socket s = listener.AcceptSocket();
            s.Send(new[] { Hello() }.Concat(packets).SelectMany(RelayFeed.Frame).ToArray());
            Thread.Sleep(10_000);
            listener.Stop();
        });
        return "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static byte[] Hello()
    {
        // Sixteen bytes: the magic at offset 0, map 1002 at 4, the watched one's id 1000001 at 8,
        // then x 60 at 12 and y 52 at 14.
        var hello = new byte[16];
        Encoding.ASCII.GetBytes(RelayFeed.Magic).CopyTo(hello, 0);
        BitConverter.GetBytes(1002u).CopyTo(hello, 4);
        BitConverter.GetBytes(1000001u).CopyTo(hello, 8);
        BitConverter.GetBytes((ushort)60).CopyTo(hello, 12);
        BitConverter.GetBytes((ushort)52).CopyTo(hello, 14);
        return hello;
    }

    private static byte[] Packet(ushort id, int length, params (int At, object Value)[] fields)
    {
        // Zero-filled, with the packet length as a ushort at offset 0 and the packet id at offset
        // 2.
        var p = new byte[length];
        BitConverter.GetBytes((ushort)length).CopyTo(p, 0);
        BitConverter.GetBytes(id).CopyTo(p, 2);
        foreach (var (at, v) in fields)
            (v switch { uint u => BitConverter.GetBytes(u), ushort w => BitConverter.GetBytes(w), byte b => new[] { b }, _ => BitConverter.GetBytes((int)v) }).CopyTo(p, at);
        return p;
    }

    private static byte[] Spawn(uint id, string name, ushort x, ushort y, byte facing, int length = 220)
    {
        var p = Packet(10014, length, (4, 1003u), (8, id), (78, (ushort)310), (80, x), (82, y), (84, facing));
        // The name goes in only when the packet is longer than 213 bytes: a 1 at 211, the name's
        // length at 212 and its Latin1 bytes from 213. At the default 220 bytes that leaves room
        // for seven characters. The 85-byte spawn has no name.
        if (length > 213) { p[211] = 1; p[212] = (byte)name.Length; Encoding.Latin1.GetBytes(name).CopyTo(p, 213); }
        return p;
    }

    private static byte[] Turn(uint id, ushort facing) => Packet(10010, 28, (4, id), (20, (ushort)79), (22, facing));
    /// <summary>
    /// Has 2u at offset 20, the damage at 24 and the flags at 32. Flag 1 is the big hit below.
    /// </summary>
    private static byte[] Blow(uint from, uint to, int damage, uint flags = 0) => Packet(1022, 36, (8, from), (12, to), (20, 2u), (24, damage), (32, flags));

    [Fact]
    public void BlowsCycleTheSwingsAndHurtByWhereTheyComeFrom()
    {
        const uint ann = 2000001, bob = 2000002;
        string relay = Scripted(
            Spawn(ann, "Ann", 60, 52, 0), Spawn(bob, "Bob", 61, 52, 6), Spawn(2000003, "Cut", 62, 52, 0, 85),
            Packet(1022, 27, (8, ann), (12, bob)),              // too short to read: passed over
            Packet(10010, 26, (4, bob), (20, (ushort)156)),     // a dash with no target cell: passed over
            Blow(ann, bob, 10),                                  // Bob faces the blow: front
            Turn(bob, 4), Blow(ann, bob, 10),                    // the blow on his right flank
            Turn(bob, 0), Blow(ann, bob, 10),                    // on his left flank
            Turn(bob, 2), Blow(ann, bob, 10),                    // from behind
            Blow(ann, bob, 10, flags: 1),                        // a big hit
            Blow(ann, bob, 0),                                   // a miss: he turns and blocks
            Packet(10010, 28, (4, ann), (8, (ushort)1), (20, (ushort)81), (22, (ushort)3)),
            Packet(10010, 28, (4, bob), (8, (ushort)999), (20, (ushort)81), (22, (ushort)3)));
        Assert.Equal(0, Run("--relay", relay, "--shot", _shot, "--after", "2"));
        string log = Log;
        var swings = Regex.Matches(log, @"'Ann' swings (\d+)").Select(m => m.Groups[1].Value);
        // Six readable blows give six swings, cycling 401 to 404 and then starting again at 401.
        Assert.Equal(new[] { "401", "402", "403", "404", "401", "402" }, swings);
        var hurts = Regex.Matches(log, @"'Bob' facing \d hurt (\d+)").Select(m => m.Groups[1].Value);
        // Five blows land: front 323, right 322, left 321, behind 320, then the big hit 461. The
        // miss adds no hurt line.
        Assert.Equal(new[] { "323", "322", "321", "320", "461" }, hurts);
        Assert.Contains("'Bob' blocks 310 facing 2", log);
        Assert.Contains("pose: 'Ann' 1 (shown)", log);
        Assert.Contains("pose: 'Bob' 999 (stands)", log);
        // Three spawns are sent, but two characters are expected in view.
        Assert.Contains("2 in view", log);
    }

    [Fact]
    public void TheWatchedOnesTeleportHoldsWhatFollowsUntilTheScreenIsDark()
    {
        string relay = Scripted(
            Spawn(2000001, "Ann", 60, 52, 0),
            Packet(10010, 28, (4, 1000001u), (8, 1010u), (20, (ushort)86), (24, (ushort)60), (26, (ushort)60)),
            Spawn(2000002, "Bob", 61, 60, 0));
        Assert.Equal(0, Run("--relay", relay, "--shot", _shot, "--after", "2"));
        string log = Log;
        int dark = log.IndexOf("far move: faded out"), field = log.IndexOf("map 1010: 120x120"), bob = log.IndexOf("'Bob'");
        // The fade must be logged after the start of the log, the new map after the fade, and Bob
        // only after the new map.
        Assert.True(dark > 0 && dark < field && field < bob, log);
        // Ann stayed on the old map, so only Bob is in view at the teleport's 60,60.
        Assert.Contains("camera at 60,60; 1 in view", log);
    }

    [Fact]
    public void AFeedThatClosesMidFadeLeavesNoFadeNorHeldPacketsToTheNextWatch()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(() =>
        {
            // the first feed closes 0.2 s into the fade of the watched one's far move
            using (Socket first = listener.AcceptSocket())
            {
                first.Send(RelayFeed.Frame(Hello()));
                while (!File.ReadAllText(_log).Contains("map 1002: ")) Thread.Sleep(50);
                first.Send(RelayFeed.Frame(Packet(10010, 28, (4, 1000001u), (8, 1010u), (20, (ushort)86), (24, (ushort)60), (26, (ushort)60))));
                Thread.Sleep(200);
            }
            using Socket again = listener.AcceptSocket();
            again.Send(new[] { Hello(), Spawn(2000002, "Bob", 61, 52, 0) }.SelectMany(RelayFeed.Frame).ToArray());
            Thread.Sleep(10_000);
            listener.Stop();
        });
        Assert.Equal(0, Run("--relay", "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, "--shot", _shot, "--after", "2"));
        // Looks only at the log from the first closed connection onward, which is the second
        // watch.
        string second = Log[Log.IndexOf("stopped watching: the connection closed")..];
        Assert.DoesNotContain("far move", second);
        // The camera is at the hello's 60,52 rather than the far move's 60,60, so the held move
        // was dropped.
        Assert.Contains("camera at 60,52; 1 in view", second);
    }

    [Theory]
    [InlineData(300, 25, false, 34)]    // the frame time grows with the distance
    [InlineData(300, 10, false, 70)]    // a short jump is stretched to 19.5 frames' time
    [InlineData(300, 25, true, 26)]     // halved under Cyclone, but no jump is over in under 643.5 ms
    public void JumpFramesLastByDistanceAndNeverTooShort(double px, int frames, bool cyclone, int ms) =>
        Assert.Equal(ms, Scene.JumpFrameMs(px, frames, cyclone));

    [Theory]
    [InlineData(100, 66)] [InlineData(110, 25)] [InlineData(452, 10)] [InlineData(401, 33)]
    public void EachActionHasItsFrameTime(int action, int ms) => Assert.Equal(ms, Scene.FrameMs(action));

    [Theory]
    [InlineData(0, true, -1)]        // not before its delay
    [InlineData(620, false, 0)]      // the second loop's first frame
    [InlineData(550, false, -1)]     // the gap after a loop's last frame
    [InlineData(1250, false, null)]  // two loops are over
    [InlineData(1250, true, 1)]      // unless it loops forever
    public void EffectFramesFollowTheirLoops(double ms, bool forever, int? frame) =>
        Assert.Equal(frame, EffectBook.FrameAt(new EffectDef("e", 0, 2, 50, 100, 0, 0, 0, []), 10, ms, forever));
}
