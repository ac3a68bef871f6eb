// Stand-in for the game's server, for runs and tests: a sign-in port, a game port and a relay port
// on 127.0.0.1 serving the world a world file names (world.ini, copied beside it, is the one shipped) over the game folder's
// maps. It runs until it is killed.
namespace StubGameServer;

using System.Globalization;
using System.Runtime.InteropServices;

public static class Program
{
    /// <summary>GameServer WORLD GAMEDIR [SIGNINPORT GAMEPORT RELAYPORT]; the sign-in port's default
    /// is the watcher's own default port.</summary>
    public static int Main(string[] a)
    {
        int Port(int i, int dflt) => a.Length > i ? int.Parse(a[i], CultureInfo.InvariantCulture) : dflt;
        if (a.Length is not (2 or 5))
        {
            Console.Error.WriteLine("usage: GameServer WORLD GAMEDIR [SIGNINPORT GAMEPORT RELAYPORT]   (ports 9960 9961 9970 by default)");
            return 2;
        }
        using var server = Server.Start(a[0], a[1], Port(2, 9960), Port(3, 9961), Port(4, 9970),
            line => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ", CultureInfo.InvariantCulture) + line));
        Console.WriteLine($"serving {a[0]} on 127.0.0.1: sign-in {server.AuthPort}, game {server.GamePort}, relay {server.RelayPort}");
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
