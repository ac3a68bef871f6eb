namespace ZALBENEX;

/// <summary>One chat message: its packet type, tag, speaker, listener, text and coloured runs.</summary>
public sealed class ChatLine
{
    public uint Type;
    public string Tag = "";
    /// <summary>
    /// An empty Speaker makes ChatGui.Hidden always show the line.
    /// </summary>
    public string Speaker = "";
    public string Listener = "";
    public string Message = "";
    public List<ChatRun> Runs = [];
}
