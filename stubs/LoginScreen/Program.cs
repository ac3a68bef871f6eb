// Stand-in for the game's login screen, for runs: it opens the shared pictures TerrainHost writes
// (waiting for them), takes the newest picture a few times a second and writes its tick as the
// login screen does, can ask a window size, pause the drawing for a while and close the panel
// (stop), and saves the newest picture as PNG. It reads the header as TerrainHost's Frames writes
// it and writes only the login screen's fields (tick 24, stop 28, paused 32, wanted size 36/40).
using System.Diagnostics;
using System.Globalization;
using System.IO.MemoryMappedFiles;
using StbImageWriteSharp;

namespace StubLoginScreen;

public static class Program
{
    // Frames.Name's part after the backslash: the named map on Windows, the file in /dev/shm on Linux.
    private const string Name = "CLTerrainView1";
    private const int Magic = 827741251;
    private const int Head = 64;

    private static int Main(string[] a)
    {
        double Arg(string flag, double dflt)
        {
            int i = Array.IndexOf(a, flag);
            return i >= 0 && i + 1 < a.Length ? double.Parse(a[i + 1], CultureInfo.InvariantCulture) : dflt;
        }
        if (a.Contains("--help"))
        {
            Console.WriteLine("Conquer [--w W --h H] [--pause AT FOR] [--stop AFTER] [--for SECONDS] [--png FILE] [--rate N]\n"
                + "  --w/--h: the login window's size asked for the pictures; --pause: pause the drawing AT s after the\n"
                + "  first picture for FOR s; --stop: close the panel AFTER s; --for: leave without stopping after SECONDS;\n"
                + "  --png: where the newest picture is saved on leaving (login.png); --rate: pictures taken a second (4)");
            return 0;
        }
        int wantW = (int)Arg("--w", 0), wantH = (int)Arg("--h", 0), pauseAt = Array.IndexOf(a, "--pause");
        double pauseFrom = pauseAt >= 0 ? double.Parse(a[pauseAt + 1], CultureInfo.InvariantCulture) : -1;
        double pauseTo = pauseAt >= 0 ? pauseFrom + double.Parse(a[pauseAt + 2], CultureInfo.InvariantCulture) : -1;
        double stopAfter = Arg("--stop", -1), leaveAfter = Arg("--for", -1);
        int rate = Math.Max(1, (int)Arg("--rate", 4));
        string png = Array.IndexOf(a, "--png") is int p and >= 0 && p + 1 < a.Length ? a[p + 1] : "login.png";

        using MemoryMappedFile mmf = Open();
        using MemoryMappedViewAccessor v = mmf.CreateViewAccessor();
        // The host writes the magic last, so once it is there the capacity and process id are too.
        while (v.ReadInt32(0) != Magic) Thread.Sleep(100);
        int capW = v.ReadInt32(4), capH = v.ReadInt32(8), host = v.ReadInt32(16);
        Console.WriteLine($"shared pictures open: capacity {capW}x{capH}, host process {host}");
        if (wantW > 0 || wantH > 0)
        {
            v.Write(36, wantW);
            v.Write(40, wantH);
            Console.WriteLine($"asked for {wantW}x{wantH}");
        }

        byte[] px = Array.Empty<byte>();
        int w = 0, h = 0, taken = 0, last = 0;
        Stopwatch clock = Stopwatch.StartNew(), since = new();
        bool paused = false;
        string why = "the host left";
        while (HostRuns(host))
        {
            double t = clock.Elapsed.TotalSeconds;
            if (stopAfter >= 0 && t >= stopAfter)
            {
                v.Write(28, 1);
                why = "the panel closed (stop asked)";
                break;
            }
            if (leaveAfter >= 0 && t >= leaveAfter)
            {
                why = $"{leaveAfter} s are over";
                break;
            }
            // The pause is timed from the first picture, so it falls while the host draws.
            double s = since.IsRunning ? since.Elapsed.TotalSeconds : -1;
            bool pause = s >= pauseFrom && s < pauseTo;
            if (pause != paused)
            {
                v.Write(32, pause ? 1 : 0);
                paused = pause;
                Console.WriteLine(pause ? "paused: a sign-in runs" : "sign-in over: drawing again");
            }
            int n = v.ReadInt32(12);
            if (n != 0)
            {
                // The newest picture is in buffer (n - 1) % 2; the host writes the other one. Should
                // it write two while this copies, the picture may be torn, so it is taken again.
                while (true)
                {
                    Thread.MemoryBarrier();
                    w = v.ReadInt32(44);
                    h = v.ReadInt32(48);
                    if (px.Length != w * h * 4) px = new byte[w * h * 4];
                    v.ReadArray(Head + (long)((uint)(n - 1) % 2) * capW * capH * 4, px, 0, px.Length);
                    int now = v.ReadInt32(12);
                    if ((uint)(now - n) < 2) break;
                    n = now;
                }
                // 0 means "never read", so a tick that happens to be 0 is written as 1.
                v.Write(24, Environment.TickCount is int tick && tick != 0 ? tick : 1);
                taken++;
                if (!since.IsRunning) since.Start();
                if (n - last >= 100 || last == 0)
                {
                    Console.WriteLine($"{t:0.0} s: picture {n}, {w}x{h}, {taken} taken");
                    last = n;
                }
            }
            Thread.Sleep(1000 / rate);
        }
        Console.WriteLine("leaving: " + why);
        if (w == 0)
        {
            Console.WriteLine("no picture was drawn");
            return 1;
        }
        using (FileStream file = File.Create(png))
            new ImageWriter().WritePng(px, w, h, ColorComponents.RedGreenBlueAlpha, file);
        Console.WriteLine($"picture saved: {png} ({w}x{h})");
        return 0;
    }

    private static MemoryMappedFile Open()
    {
        // Waits for the host to make the shared pictures.
        while (true)
        {
            try
            {
                return OperatingSystem.IsWindows() ? MemoryMappedFile.OpenExisting("Local\\" + Name)
                    : MemoryMappedFile.CreateFromFile("/dev/shm/" + Name, FileMode.Open, null, 0);
            }
            catch (FileNotFoundException) { Thread.Sleep(250); }
        }
    }

    private static bool HostRuns(int id)
    {
        try
        {
            using Process p = Process.GetProcessById(id);
            return !p.HasExited;
        }
        catch (ArgumentException) { return false; }
    }
}
