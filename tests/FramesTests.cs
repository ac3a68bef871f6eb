namespace Tests;

using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.Sockets;
using TerrainHost;
using Xunit;

/// <summary>Every test on /dev/shm/CLTerrainView1 (one name for the whole machine) joins this collection.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class SharedPictures { public const string Name = "shared pictures"; }

/// <summary>One stand-in game folder for a test class, written once.</summary>
public class StubFolder : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("game").FullName;
    public StubFolder() => StubGameFolder.Maker.Write(Dir);
    public virtual void Dispose() => Directory.Delete(Dir, true);
}

/// <summary>The built exe, started as the program is: a process of its own, since the program makes
/// one scene, and so one MonoGame device, per process.</summary>
public static class TerrainHostExe
{
    public static Process Start(IEnumerable<string> args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory };
        foreach (string a in new[] { "TerrainHost.dll" }.Concat(args)) start.ArgumentList.Add(a);
        return Process.Start(start)!;
    }
}

[Collection(SharedPictures.Name)]
public class FramesTests : IClassFixture<StubFolder>
{
    private readonly string _game;
    private readonly string _log = Path.GetTempFileName();
    public FramesTests(StubFolder g) => _game = g.Dir;

    /// <summary>The header as the login screen maps it.</summary>
    private sealed class Screen : IDisposable
    {
        private readonly MemoryMappedFile _mmf = MemoryMappedFile.CreateFromFile(Frames.ShmPath, FileMode.Open, null, 0);
        public readonly MemoryMappedViewAccessor View;
        public Screen() => View = _mmf.CreateViewAccessor();
        public int this[int at] { get => View.ReadInt32(at); set => View.Write(at, value); }
        public void Dispose() { View.Dispose(); _mmf.Dispose(); }
    }

    /// <summary>A local port nothing listens on, so every attempt is refused and the run waits.</summary>
    private static string ClosedPort()
    {
        using Socket s = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint!).Port.ToString();
    }

    private Process Start(params string[] more) => TerrainHostExe.Start(
        new[] { "--host", "127.0.0.1", "--port", ClosedPort(), "--game", _game, "--log", _log, "--w", "320", "--h", "240" }.Concat(more));

    /// <summary>Waits until the host has made the shared pictures and written its magic.</summary>
    private Screen Open(Process run)
    {
        Stopwatch t = Stopwatch.StartNew();
        while (t.Elapsed.TotalSeconds < 30 && !run.HasExited)
        {
            if (File.Exists(Frames.ShmPath))
            {
                Screen s = new();
                if (s[0] != 0) return s;
                s.Dispose();
            }
            Thread.Sleep(50);
        }
        throw new TimeoutException("the host made no shared pictures: " + File.ReadAllText(_log));
    }

    private static int Finish(Process run)
    {
        using (run) return run.WaitForExit(30_000) ? run.ExitCode : throw new TimeoutException("the run did not end");
    }

    [Fact]
    public void ASecondCopyReturnsAtOnceAndTheFirstLeavesNoFile()
    {
        using (Frames.Create(320, 240))
        {
            Assert.Equal(0, Finish(Start("--nowait")));
            Assert.Contains("another copy already serves the login screen", File.ReadAllText(_log));
        }
        Assert.False(File.Exists(Frames.ShmPath));
    }

    [Fact]
    public void AFileLeftByAHostThatNoLongerRunsIsTakenOver()
    {
        int gone;
        using (Process p = Process.Start("true")!) { p.WaitForExit(); gone = p.Id; }
        byte[] left = new byte[64];
        BitConverter.GetBytes(gone).CopyTo(left, 16);
        File.WriteAllBytes(Frames.ShmPath, left);
        using Frames? f = Frames.Create(3, 2);
        Assert.NotNull(f);
        using Screen s = new();
        Assert.Equal((Environment.ProcessId, 3), (s[16], s[4]));
    }

    [Fact]
    public void TheLoginPanelClosingStopsTheRunEvenWithNoWait()
    {
        Process run = Start("--nowait");
        using (Screen s = Open(run))
        {
            Assert.Equal(320, s[4]);
            Assert.Equal(240, s[8]);
            Assert.Equal(run.Id, s[16]);
            Thread.Sleep(500);
            Assert.False(run.HasExited);
            s[28] = 1;
            Assert.Equal(0, Finish(run));
            // The state says the writer has left.
            Assert.Equal(3, s[20]);
        }
        string log = File.ReadAllText(_log);
        // The device was made on the started Game's window, then the refused link led to the wait.
        Assert.Contains("drawing on ", log);
        Assert.Contains("stop: the login panel closed", log);
        Assert.False(File.Exists(Frames.ShmPath));
    }

    [Theory]
    [InlineData(1_000, "the login panel closed")]
    [InlineData(31_000, "no login screen has read a picture for 30 s")]
    public void TheReadersTickAgeEndsTheRunPast30Seconds(int age, string why)
    {
        Process run = Start();
        using (Screen s = Open(run))
        {
            // The login screen writes its TickCount as is; the age is taken unchecked, so it holds
            // on both sides of the wrap.
            s[24] = unchecked(Environment.TickCount - age);
            Thread.Sleep(1000);
            s[28] = 1;
            Assert.Equal(0, Finish(run));
        }
        Assert.Contains("stop: " + why, File.ReadAllText(_log));
    }

    [Fact]
    public void EachPictureGoesToTheBufferTheNewestDoesNotUse()
    {
        using Frames f = Frames.Create(3, 2)!;
        using Screen s = new();
        byte[] Picture(byte b, int w, int h) => Enumerable.Repeat(b, w * h * 4).ToArray();
        byte[] Buffer(int i, int len)
        {
            byte[] got = new byte[len];
            s.View.ReadArray(64 + i * 3 * 2 * 4, got, 0, len);
            return got;
        }
        f.Write(Picture(1, 3, 2), 3, 2);
        f.Write(Picture(2, 2, 1), 2, 1);
        Assert.Equal((2, 2, 1), (s[12], s[44], s[48]));
        Assert.Equal(Picture(1, 3, 2), Buffer(0, 24));
        Assert.Equal(Picture(2, 2, 1), Buffer(1, 8));
        // The third goes back to buffer 0 while the newest in 1 stays whole.
        f.Write(Picture(3, 3, 2), 3, 2);
        Assert.Equal((3, 3, 2), (s[12], s[44], s[48]));
        Assert.Equal(Picture(3, 3, 2), Buffer(0, 24));
        Assert.Equal(Picture(2, 2, 1), Buffer(1, 8));
    }

    [Theory]
    [InlineData(800, 600, true)]
    [InlineData(0, 600, false)]
    [InlineData(1025, 600, false)]
    public void TheWantedSizeCountsOnlyWhenBothAreSetAndFit(int w, int h, bool counts)
    {
        using Frames f = Frames.Create(1024, 768)!;
        using Screen s = new();
        s[36] = w;
        s[40] = h;
        Assert.Equal(counts ? (w, h) : null, f.Wanted);
    }
}
