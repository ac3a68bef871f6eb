/*
 * Turns command-line flags into Options and runs a Host. The Host claims a shared-memory region
 * through Frames, opens a watching link either directly to the game server or through a relay, and
 * passes it to a Scene until watching ends. A state field in the shared memory tracks each phase:
 * 1 while connecting, 2 while watching, 3 between attempts or on exit. The loop reconnects after a
 * 10 s pause only when the connection itself closed. It gives up after three failed openings in a
 * row. Stopping is public and is polled every 250 ms by Wait; it decides when the whole program
 * should quit.
 */
namespace TerrainHost;

using System.Globalization;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using ZALBENEX;
using StbImageSharp;
using WinForms = System.Windows.Forms;

public static class Program
{
    public static int Run(string[] a)
    {
        // Returns the word after the first occurrence of flag, or dflt when the flag is absent or
        // is the last argument; for example, a trailing "--fps" yields "24". Bare switches such as
        // --show and --nowait are tested with Contains instead.
        string? Arg(string flag, string dflt)
        {
            int i = Array.IndexOf(a, flag);
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : dflt;
        }
        WinForms.Application.SetHighDpiMode(WinForms.HighDpiMode.SystemAware);
        try
        {
            // Screen() runs for the --w and --h defaults even when those flags are given, because
            // the default string is built before Arg is called. Width, Height and Fps are clamped,
            // so --w 4000 becomes 2560 and --fps 2 becomes 5. The float options are not clamped. A
            // malformed number throws FormatException, which lands in the catch below and returns
            // 1.
            Options o = new()
            {
                Host = Arg("--host", "")!,
                Relay = Arg("--relay", "")!,
                Port = int.Parse(Arg("--port", "9960")!, CultureInfo.InvariantCulture),
                Game = Arg("--game", "")!,
                Width = System.Math.Clamp(int.Parse(Arg("--w", Screen().Width.ToString(CultureInfo.InvariantCulture))!, CultureInfo.InvariantCulture), 320, 2560),
                Height = System.Math.Clamp(int.Parse(Arg("--h", Screen().Height.ToString(CultureInfo.InvariantCulture))!, CultureInfo.InvariantCulture), 240, 1600),
                Fps = System.Math.Clamp(int.Parse(Arg("--fps", "24")!, CultureInfo.InvariantCulture), 5, 60),
                RoleScale = float.Parse(Arg("--rolescale", "0.77")!, CultureInfo.InvariantCulture),
                Pitch = float.Parse(Arg("--pitch", "30")!, CultureInfo.InvariantCulture),
                ZScale = float.Parse(Arg("--zscale", "0.82")!, CultureInfo.InvariantCulture),
                Show = a.Contains("--show"),
                ShotPath = Arg("--shot", "")!,
                ShotAfter = double.Parse(Arg("--after", "15")!, CultureInfo.InvariantCulture),
                NoWait = a.Contains("--nowait"),
                FxTest = Arg("--fxtest", "")!
            };
            Log.Open(Arg("--log", ""));
            // The selfcheck branch comes after the game folder is resolved but before the host and
            // relay check, so it needs neither --host nor --relay.
            if (o.Game.Length == 0) o.Game = FindGame();
            if (a.Contains("--selfcheck"))
                return SelfCheck.Run(o.Game, Arg("--selfcheck", "selfcheck.txt")!);
            Log.Line($"TerrainHost {typeof(Program).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version} ({(Environment.Is64BitProcess ? "64" : "32")}-bit), game {o.Game}, {(o.Relay.Length > 0 ? "relay " + o.Relay : $"server {o.Host}:{o.Port}")}, {o.Width}x{o.Height} at {o.Fps} a second");
            // Exit code 2 means there is no server to watch or no map data under the game folder.
            if ((o.Host.Length == 0 && o.Relay.Length == 0) || !File.Exists(Path.Combine(o.Game, "ini", "GameMap.dat")))
            {
                Log.Line("no --host or --relay, or no game folder (ini\\GameMap.dat): nothing to do");
                return 2;
            }
            return new Host(o).Run();
        }
        catch (Exception e) { Log.Line("fatal: " + e); return 1; }
    }

    /// <summary>
    /// Falls back to 1280x720 when there is no primary screen or the query throws.
    /// </summary>
    private static System.Drawing.Size Screen()
    {
        try
        {
            WinForms.Screen? primary = WinForms.Screen.PrimaryScreen;
            return primary == null ? new System.Drawing.Size(1280, 720) : primary.Bounds.Size;
        }
        catch { return new System.Drawing.Size(1280, 720); }
    }

    /// <summary>
    /// Looks for ini/GameMap.dat in the program's folder, then in its parent. If neither has it,
    /// the program's folder is returned anyway, and the File.Exists check in Run then ends with
    /// code 2.
    /// </summary>
    private static string FindGame()
    {
        string here = AppContext.BaseDirectory.TrimEnd('\\', '/');
        if (File.Exists(Path.Combine(here, "ini", "GameMap.dat"))) return here;
        string? up = Path.GetDirectoryName(here);
        return up != null && File.Exists(Path.Combine(up, "ini", "GameMap.dat")) ? up : here;
    }
}

/// <summary>
/// These defaults repeat the ones Arg is given in Run, so Options built without Run behaves the
/// same.
/// </summary>
internal sealed class Options
{
    public bool Show;
    public bool NoWait;
    public string Host = "";
    public string Relay = "";
    public string Game = "";
    public string ShotPath = "";
    public int Port = 9960;
    public int Width = 1280;
    public int Height = 720;
    public int Fps = 24;
    public float RoleScale = 0.77f;
    public float Pitch = 30f;
    public float ZScale = 0.82f;
    public string FxTest = "";
    public double ShotAfter = 15;
}

/// <summary>Reads and writes the shared memory both sides agree on.</summary>
internal sealed unsafe partial class Frames : IDisposable
{
    /// <summary>
    /// Used as the mapping name on Windows. The reader only trusts the region once the value at
    /// offset 0 equals Magic.
    /// </summary>
    public const string Name = "Local\\CLTerrainView1";
    private const uint Magic = 827741251u;
    private const int Head = 64;
    private readonly MemoryMappedFile _mmf;
    private readonly MemoryMappedViewAccessor _view;
    private readonly byte* _p;
    private readonly int _w;
    private readonly int _h;
    private readonly long _size;

    /// <summary>
    /// Layout: a 64-byte head, then two pictures of w*h*4 bytes each. For 1280x720 that is
    /// 3,686,400 bytes per picture and 7,372,864 bytes in all. Head fields: 4 width, 8 height, 16
    /// process id, 20 state; 12 and 24–32 start at zero.
    /// </summary>
    private Frames(MemoryMappedFile mmf, int w, int h)
    {
        _mmf = mmf;
        _w = w;
        _h = h;
        _size = (long)w * h * 4;
        _view = mmf.CreateViewAccessor(0, Head + 2 * _size);
        byte* p = null;
        _view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
        _p = p + _view.PointerOffset;
        *(int*)(_p + 4) = w;
        *(int*)(_p + 8) = h;
        *(int*)(_p + 12) = 0;
        *(int*)(_p + 16) = Environment.ProcessId;
        *(int*)(_p + 20) = 0;
        *(int*)(_p + 24) = 0;
        *(int*)(_p + 28) = 0;
        *(int*)(_p + 32) = 0;
        // The barrier keeps every head field written before Magic, so a reader that sees Magic
        // also sees the sizes and process id.
        Thread.MemoryBarrier();
        *(int*)_p = (int)Magic;
    }

    /// <summary>Null when another copy already holds the shared memory.</summary>
    public static Frames? Create(int w, int h)
    {
        // CreateNew throws IOException when the name (on Linux, the file) already exists, taken
        // here as another copy holding it; a Linux file whose holder no longer runs is made anew.
        // 2L keeps the size arithmetic in long.
        if (!OperatingSystem.IsWindows() && HolderGone()) File.Delete(ShmPath);
        try { return new Frames(OperatingSystem.IsWindows() ? MemoryMappedFile.CreateNew(Name, Head + 2L * w * h * 4)
            : MemoryMappedFile.CreateFromFile(ShmPath, FileMode.CreateNew, null, Head + 2L * w * h * 4), w, h); }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Host writes 1 while connecting, 2 while watching and 3 between attempts; Dispose writes 3
    /// last.
    /// </summary>
    public uint State { set => *(int*)(_p + 20) = (int)value; }

    public (int, int) Capacity => (_w, _h);

    public void Dispose()
    {
        // Marks the region stopped before the view is released, so a reader still attached sees
        // state 3.
        try { *(int*)(_p + 20) = 3; } catch { }
        _view.SafeMemoryMappedViewHandle.ReleasePointer();
        _view.Dispose();
        _mmf.Dispose();
        // On non-Windows the backing file is removed, so the next Create can succeed with
        // FileMode.CreateNew.
        if (!OperatingSystem.IsWindows()) File.Delete(ShmPath);
    }
}

internal sealed class Host
{
    private readonly Options _o;
    /// <summary>
    /// These fields are static, so the once-a-second throttle and the game-seen history carry
    /// across every Stopping call in the process. Because _gameLookAt starts at 0, the first call
    /// always checks.
    /// </summary>
    private static long _gameLookAt;
    private static bool _gameSeen;
    private static double _gameMissingSince = -1;

    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    private static extern uint timeBeginPeriod(uint ms);
    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    private static extern uint timeEndPeriod(uint ms);

    public Host(Options o) => _o = o;

    public int Run()
    {
        // The 1 ms system timer resolution lets short sleeps come close to their asked length on
        // Windows (winmm is Windows only); finally always pairs it with timeEndPeriod.
        if (OperatingSystem.IsWindows()) timeBeginPeriod(1);
        try { return RunWatching(); }
        finally { if (OperatingSystem.IsWindows()) timeEndPeriod(1); }
    }

    /// <summary>
    /// A null Frames means Create hit an IOException, which is read as another copy already holding
    /// the name; the program then exits quietly with 0.
    /// </summary>
    private int RunWatching()
    {
        using Frames? frames = Frames.Create(_o.Width, _o.Height);
        if (frames == null)
        {
            Log.Line("another copy already serves the login screen: nothing to do");
            return 0;
        }
        using WinForms.Form form = new()
        {
            ShowInTaskbar = _o.Show,
            Text = "TerrainHost (test window)",
            ClientSize = new System.Drawing.Size(_o.Width, _o.Height),
            FormBorderStyle = WinForms.FormBorderStyle.FixedSingle
        };
        if (_o.Show) form.Show();
        using Scene scene = new(_o, form.Handle);
        Stopwatch started = Stopwatch.StartNew();
        bool consumerSeen = false;
        // Counts consecutive failures to open a link, whether null or an exception. It is reset
        // after any successful open, so only three failures in a row end the run with 3.
        int refused = 0;
        while (true)
        {
            frames.State = 1;
            Link? link = null;
            // --relay takes precedence when both --relay and --host are given.
            try { link = _o.Relay.Length > 0 ? OpenRelay(_o.Relay) : Link.Open(_o.Host, _o.Port); }
            catch (Exception e) { Log.Line("could not start watching: " + e.Message); }
            if (link == null)
            {
                frames.State = 3;
                if (++refused >= 3)
                {
                    Log.Line("giving up: the server did not let this watcher in three times");
                    return 3;
                }
                if (Wait(frames, 10_000, ref consumerSeen, started)) continue;
                return 0;
            }
            refused = 0;
            frames.State = 2;
            string why = scene.Watch(link, frames, ref consumerSeen, started);
            try { link.Dispose(); } catch { }
            Log.Line("stopped watching: " + why);
            // Only this exact reason string from Scene.Watch leads to a reconnect; every other
            // reason ends the run with 0.
            if (why != "the connection closed") return 0;
            frames.State = 3;
            if (!Wait(frames, 10_000, ref consumerSeen, started)) break;
        }
        return 0;
    }

    private static Link OpenRelay(string relay)
    {
        int colon = relay.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(relay.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int port))
            throw new ArgumentException("--relay wants HOST:PORT, not " + relay);
        return Link.OpenRelay(relay.Substring(0, colon), port);
    }

    /// <summary>
    /// Checks Stopping, then sleeps 250 ms and pumps window messages. A 10,000 ms wait is therefore
    /// 40 rounds. Returns false as soon as a stop reason appears.
    /// </summary>
    private bool Wait(Frames frames, int ms, ref bool consumerSeen, Stopwatch started)
    {
        for (int waited = 0; waited < ms; waited += 250)
        {
            string? why = Stopping(frames, ref consumerSeen, started, _o);
            if (why != null)
            {
                Log.Line("stop: " + why);
                return false;
            }
            Thread.Sleep(250);
            WinForms.Application.DoEvents();
        }
        return true;
    }

    /// <summary>
    /// A stop request from the shared memory is honoured even with --nowait. --nowait skips only
    /// the game-process and consumer checks.
    /// </summary>
    public static string? Stopping(Frames frames, ref bool consumerSeen, Stopwatch started, Options o)
    {
        if (frames.StopAsked) return "the login panel closed";
        if (o.NoWait) return null;
        string? gone = GameGone(started);
        if (gone != null) return gone;
        uint tick = frames.ConsumerTick;
        if (tick != 0)
        {
            consumerSeen = true;
            // The subtraction is done modulo 2^32, so it stays correct across TickCount
            // wraparound. For example, a tick of 1,000 read when TickCount is 32,000 gives 31,000,
            // which is over 30,000, so the run stops.
            if (unchecked((uint)(Environment.TickCount - (int)tick)) > 30_000)
                return "no login screen has read a picture for 30 s";
        }
        else if (started.Elapsed.TotalSeconds > 120)
            return "no login screen came within 2 minutes";
        return null;
    }

    /// <summary>
    /// Looks for a process named "Conquer" at most once a second and returns null between checks.
    /// If it is never seen, the run stops after 30 s. Once it has been seen, it must be missing for
    /// 3 s. For example, first missing at 50.2 s, with checks at 51.2, 52.2 and 53.2; the last
    /// gives 3.0, so the reason is "the game closed".
    /// </summary>
    private static string? GameGone(Stopwatch started)
    {
        if (Environment.TickCount64 < _gameLookAt) return null;
        _gameLookAt = Environment.TickCount64 + 1000;
        Process[] found = Process.GetProcessesByName("Conquer");
        bool running = found.Length != 0;
        foreach (Process p in found) p.Dispose();
        double now = started.Elapsed.TotalSeconds;
        if (running)
        {
            _gameSeen = true;
            _gameMissingSince = -1;
            return null;
        }
        if (!_gameSeen) return now > 30 ? "no game started within 30 s" : null;
        if (_gameMissingSince < 0) _gameMissingSince = now;
        return now - _gameMissingSince >= 3 ? "the game closed" : null;
    }
}

/// <summary>
/// Mutable per-entity record with public fields and no locking of its own. Status and TestStatus
/// each hold four words.
/// </summary>
internal sealed class Other
{
    public uint Id;
    public bool Npc;
    public Role Role;
    public NameStyle Style;
    public int X;
    public int Y;
    public int FromX;
    public int FromY;
    public bool Moving;
    public double MoveStart;
    public double MoveSeconds;
    public uint Flags;
    public int JumpMs;
    public int JumpFrames;
    public int JumpPeak;
    public int Pose;
    public double PoseStart;
    public GearParts Gear;
    public int Look;
    public int Act;
    public double LastSwingAt;
    public double ActStart;
    public bool ActHold;
    public EffectRun? Noble;
    public float FlyH;
    public double FlyAt;
    public uint WeaponR;
    public uint WeaponL;
    public int Title;
    public uint Mesh;
    public ushort Hair;
    public ZALBENEX.Gear Dress;
    public ushort GuildId;
    public ushort GuildRank;
    public uint ClanId;
    public uint ClanRank;
    public string Name = "";
    public int Facing = 7;
    public int LastMove = -1;
    public readonly Queue<Action> Pending = new();
    public int MoveAction = Role.ActionRunL;
    public readonly uint[] Status = new uint[4];
    public readonly List<EffectRun> Fx = new();
    public readonly uint[] TestStatus = new uint[4];
    public int LastSwing = -1;
    public readonly List<Ghost> Ghosts = new();
    public int FlyGoal = -1;
    public readonly List<(int Bit, string Name, double Start)> Flats = new();
    public string ClanName = "";
}
