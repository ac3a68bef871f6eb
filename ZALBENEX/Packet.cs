namespace ZALBENEX;

/// <summary>
/// One game packet: its type and the whole packet as sent (length word, type word, body), so
/// offsets into <see cref="Data"/> count from the length word.
/// </summary>
public sealed record Packet(ushort Id, byte[] Data);
