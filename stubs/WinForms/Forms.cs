// Stand-in for WinForms on Linux, where no package gives it to .NET: only the members TerrainView
// calls. There MonoGame draws on its own SDL window, so a form has no window of its own: DoEvents
// pumps SDL's events and, once a form asked to be shown, shows that SDL window (so --show works
// under Xvfb).
using System.Drawing;
using System.Runtime.InteropServices;

namespace System.Windows.Forms;

public enum HighDpiMode { SystemAware }

public enum FormBorderStyle { FixedSingle }

public static class Application
{
    // MonoGame's own SDL2 build by its file name (on Arm, the system's), so this is the same
    // library, and the same window, that MonoGame uses.
    private const string Sdl = "libSDL2-2.0.so.0";
    [DllImport(Sdl)] private static extern int SDL_PollEvent(byte[] e);
    [DllImport(Sdl)] private static extern nint SDL_GL_GetCurrentWindow();
    [DllImport(Sdl)] private static extern void SDL_ShowWindow(nint window);

    // SDL_Event is a 56-byte union; nothing here acts on an event, but an unread queue fills up.
    private static readonly byte[] Event = new byte[64];
    internal static bool ShowAsked;
    private static nint _shown;

    /// <summary>DPI has no say here: the pictures are drawn at the sizes asked.</summary>
    public static bool SetHighDpiMode(HighDpiMode mode) => true;

    /// <summary>Empties SDL's queue and shows the drawing window once a form asked for it.</summary>
    public static void DoEvents()
    {
        while (SDL_PollEvent(Event) != 0) { }
        // The window MonoGame draws on is the one its GL context is current on, on this thread.
        if (ShowAsked && SDL_GL_GetCurrentWindow() is var w && w != 0 && w != _shown)
        {
            SDL_ShowWindow(w);
            _shown = w;
        }
    }
}

/// <summary>The stand-in knows no screen, so the program falls back to its own size.</summary>
public sealed class Screen
{
    private Screen() { }
    public static Screen? PrimaryScreen => null;
    public Rectangle Bounds { get; }
}

/// <summary>A form only records what the program asks; the SDL window is MonoGame's.</summary>
public class Form : IDisposable
{
    public bool ShowInTaskbar { get; set; }
    public string Text { get; set; } = "";
    public Size ClientSize { get; set; }
    public FormBorderStyle FormBorderStyle { get; set; }
    /// <summary>MonoGame's DesktopGL takes its own SDL window, not this handle.</summary>
    public nint Handle => 0;
    public void Show() => Application.ShowAsked = true;
    public void Dispose() => Application.ShowAsked = false;
}
