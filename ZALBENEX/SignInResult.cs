namespace ZALBENEX;

/// <summary>What <see cref="SignIn.Run"/> learned: the open game connection, the character's
/// record and where he stands.</summary>
public sealed class SignInResult
{
    public required GameConnection Connection { get; init; }
    public uint HeroId { get; set; }
    public uint Mesh { get; set; }
    public ushort Hair { get; set; }
    public int Health { get; set; }
    public int Mana { get; set; }
    public int Level { get; set; }
    public string Name { get; set; } = "";
    /// <summary>The whole character record (1006) as it came.</summary>
    public byte[]? Hero { get; set; }
    public uint MapId { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    /// <summary>The server's other packets that came during the sign-in, in arrival order.</summary>
    public List<Packet> Early { get; } = new();
}
