namespace TerrainHost;

/// One line per event, flushed as it happens. Console redirection buffers, so a
/// drain can exit while the diagnosis is still sitting in a pipe. No-op when the
/// path is empty.
internal static class Log
{
    private static string _path = "";
    private static readonly object Gate = new();
    public static void Open(string path)
    {
        _path = path;
        if (path.Length == 0) return;
        try
        {
            // This empties any earlier log. If the file cannot be written, logging stays off.
            File.WriteAllText(path, "");
        }
        catch
        {
            _path = "";
        }
    }

    public static void Line(string text)
    {
        if (_path.Length == 0) return;
        // The lock keeps lines from interleaving, and failed writes are dropped so logging never
        // throws.
        lock (Gate) try
        {
            File.AppendAllText(_path, DateTime.Now.ToString("HH:mm:ss.fff ") + text + Environment.NewLine);
        }
        catch { }
    }
}
