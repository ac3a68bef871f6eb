// TEMPORARY: the stand-in game server (issue 8) is written here.
namespace StubGameServer;
public static class Program { static int Main(string[] a) => 0; }
