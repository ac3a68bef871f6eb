/*
 * Main calls Run, which goes through a separate non-inlined method, so that a failure to bind
 * TerrainHost.Program is thrown into Main's try block rather than before it.
 */
using System;
using System.IO;

namespace TerrainHostApp
{
    // entry wrapper: 若 TerrainView.dll 不可用（缺失或旧版）则 Main 抛异常，
    // 这里捕获并写入 --log 所指的日志文件，返回 3
    internal static class Start
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Only the five listed load and binding exception types are caught; any other
            // exception from Run leaves Main.
            try { return Run(args); }
            catch (Exception e) when (e is FileNotFoundException || e is FileLoadException || e is BadImageFormatException || e is MissingMethodException || e is TypeLoadException)
            {
                // The log path is the argument after the first "--log". If "--log" is the last
                // argument, nothing is written.
                var logIndex = Array.IndexOf(args, "--log");
                // Any failure while writing the log is swallowed, so exit code 3 is still
                // returned.
                if (logIndex >= 0 && logIndex + 1 < args.Length) try { File.AppendAllText(args[logIndex + 1], $"{DateTime.Now:HH:mm:ss} TerrainView.dll not usable: {e.GetType().Name} {e.Message} {(e as FileNotFoundException)?.FileName}{Environment.NewLine}"); } catch { }
                return 3;
            }
        }
        // 单独方法：若 TerrainView.dll 旧版缺 Program，JIT 会失败并抛
        // Missing/Load/FileNotFoundException，外层 catch 会捕获并写日志
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static int Run(string[] args) { return TerrainHost.Program.Run(args); }
    }
}
