namespace TerrainHost;

// The rest of Frames: the pictures handed over and the fields the login screen writes.
internal sealed unsafe partial class Frames
{
    /// <summary>Linux has no named maps, so there the file in /dev/shm named after Name stands for it.</summary>
    internal static string ShmPath => "/dev/shm/" + Name.Substring(Name.IndexOf('\\') + 1);

    /// <summary>True when the file in /dev/shm was left by a host whose process (the id at 16) no longer runs.</summary>
    static bool HolderGone()
    {
        try
        {
            using var f = File.OpenRead(ShmPath);
            var id = new byte[4];
            f.Position = 16;
            f.ReadExactly(id);
            using var p = System.Diagnostics.Process.GetProcessById(BitConverter.ToInt32(id));
            return p.HasExited;
        }
        catch (ArgumentException) { return true; }   // no process has that id
        catch (IOException) { return false; }        // no file, or one still being made
    }

    /// <summary>The login screen sets offset 28 when its panel closes.</summary>
    public bool StopAsked => Volatile.Read(ref *(int*)(_p + 28)) != 0;

    /// <summary>The login screen's Environment.TickCount when it last took a picture; 0 = never.</summary>
    public uint ConsumerTick => (uint)Volatile.Read(ref *(int*)(_p + 24));

    /// <summary>Non-zero at offset 32 while a sign-in or the loading runs.</summary>
    public bool Paused => Volatile.Read(ref *(int*)(_p + 32)) != 0;

    /// <summary>The login window's size, or null unless both figures are set and fit the capacity.</summary>
    public (int, int)? Wanted
    {
        get
        {
            int w = Volatile.Read(ref *(int*)(_p + 36)), h = Volatile.Read(ref *(int*)(_p + 40));
            return w > 0 && h > 0 && w <= _w && h <= _h ? (w, h) : null;
        }
    }

    /// <summary>Hands over a picture of w x h pixels, 4 bytes each, top row first.</summary>
    public void Write(byte[] px, int w, int h)
    {
        // The newest picture is in buffer (n - 1) % 2, so this one goes to n % 2, which the reader
        // is not taking. The count is bumped last, after the barrier, so a reader that sees it also
        // sees the pixels and the size.
        int n = *(int*)(_p + 12);
        new ReadOnlySpan<byte>(px, 0, w * h * 4).CopyTo(new Span<byte>(_p + Head + (n & 1) * _size, (int)_size));
        *(int*)(_p + 44) = w;
        *(int*)(_p + 48) = h;
        Thread.MemoryBarrier();
        Volatile.Write(ref *(int*)(_p + 12), n + 1);
    }
}
