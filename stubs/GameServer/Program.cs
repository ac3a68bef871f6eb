// Stand-in for the game's server, for runs and tests: a sign-in port, a game port and a relay port
// on 127.0.0.1 serving the world named in a world file (world.ini beside it) over the game folder's
// maps. It runs until it is killed.
namespace StubGameServer;

using System.Globalization;
using System.Runtime.InteropServices;

public static class Program
{
    public static int Main(string[] a)
    {
        string Arg(string flag, string dflt)
        {
            int i = Array.IndexOf(a, flag);
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : dflt;
        }
        int Port(string flag, int dflt) => int.Parse(Arg(flag, dflt.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
        string game = Arg("--game", "");
        if (game.Length == 0)
        {
            Console.Error.WriteLine("usage: GameServer --game DIR [--world FILE] [--auth-port 9960] [--game-port 5816] [--relay-port 9970]");
            return 2;
        }
        string world = Arg("--world", Path.Combine(AppContext.BaseDirectory, "world.ini"));
        using var server = Server.Start(world, game, Port("--auth-port", 9960), Port("--game-port", 5816), Port("--relay-port", 9970),
            line => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ", CultureInfo.InvariantCulture) + line));
        Console.WriteLine($"serving {world} on 127.0.0.1: sign-in {server.AuthPort}, game {server.GamePort}, relay {server.RelayPort}");
        // Ctrl+C and a kill both end here instead of ending the process, so the server is disposed
        // and closes its connections cleanly.
        using var stop = new ManualResetEventSlim();
        void Stop(PosixSignalContext c) { c.Cancel = true; stop.Set(); }
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        stop.Wait();
        Console.WriteLine("stopped");
        return 0;
    }
}
