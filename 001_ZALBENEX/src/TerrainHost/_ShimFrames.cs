// TEMPORARY compile shim: replaced by the rest of Frames (issue 6). Delete when written.
namespace TerrainHost;
internal sealed unsafe partial class Frames
{
    public bool StopAsked => throw new NotImplementedException();
    public uint ConsumerTick => throw new NotImplementedException();
    public bool Paused => throw new NotImplementedException();
    public (int, int)? Wanted => throw new NotImplementedException();
    public void Write(byte[] px, int w, int h) => throw new NotImplementedException();
}
