namespace ZALBENEX;

/// <summary>
/// A movable panel: dialog geometry plus its back pieces and controls as
/// hover targets. Controls hit in reverse draw order.
/// </summary>
public sealed class GuiWindow(int dialog, string name, int x, int y, int w, int h, Hud.Piece[] back, Hud.Control[] controls)
{
    public int Dialog { get; } = dialog;
    public string Name { get; } = name;
    public int X { get; set; } = x;
    public int Y { get; set; } = y;
    public int W { get; } = w;
    public int H { get; } = h;
    public Hud.Piece[] Back { get; } = back;
    public Hud.Control[] Controls { get; } = controls;
    /// <summary>
    /// X and Y change when the window moves. Home keeps the constructor position.
    /// </summary>
    public (int X, int Y) Home { get; } = (x, y);

    /// <summary>
    /// The right and bottom edges are excluded.
    /// </summary>
    public bool Contains(int x, int y) => x >= X && y >= Y && x < X + W && y < Y + H;
    public Hud.Control? At(int x, int y, Func<Hud.Control, bool> shown = null)
    {
        // Tests in window-local coordinates from last to first, so the control drawn on top wins.
        // A control the filter rejects lets one beneath it be hit.
        for(int i = Controls.Length - 1; i >= 0; i--)
            if(Controls[i].Contains(x - X, y - Y) && (shown == null || shown(Controls[i])))
                return Controls[i];
        return null;
    }
    /// <summary>
    /// Throws when no control has the id.
    /// </summary>
    public Hud.Control Control(int id) => Controls.First(c => c.Id == id);
}
