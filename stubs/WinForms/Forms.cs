// TEMPORARY: the stand-in of WinForms on Linux (issue 6) is written here.
namespace System.Windows.Forms;
public enum HighDpiMode { SystemAware }
public enum FormBorderStyle { FixedSingle }
public static class Application { public static bool SetHighDpiMode(HighDpiMode m) => true; public static void DoEvents() { } }
public sealed class Screen { public static Screen? PrimaryScreen => null; public System.Drawing.Rectangle Bounds => default; }
public class Form : IDisposable { public bool ShowInTaskbar; public string Text = ""; public System.Drawing.Size ClientSize; public FormBorderStyle FormBorderStyle; public void Show() { } public nint Handle => 0; public void Dispose() { } }
