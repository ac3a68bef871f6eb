// Stand-in for the game's server, for runs and tests: the packets it sends, each built from the
// world's state in the layout the program's scene (TerrainHost Scene.Handle) and sign-in read.
namespace StubGameServer;

using System.Text;
using ZALBENEX;

internal static class Wire
{
    /// <summary>A character (10014): look, id, guild, status words, gear, hair, cell, facing, pose,
    /// noble rank and title, then the name list at 211.</summary>
    public static byte[] Spawn(Being b)
    {
        var p = Body(211 - 4, Strings(b.Name, ""));
        Put(p, 4, b.Mesh); Put(p, 8, b.Id);
        Put16(p, 12, b.GuildId);
        for (int i = 0; i < 4; i++) Put(p, 22 + i * 4, b.Status[i]);
        Put(p, 38, b.Helmet); Put(p, 42, b.Garment); Put(p, 46, b.Armor); Put(p, 50, b.Left); Put(p, 54, b.Right);
        Put16(p, 78, b.Hair); Put16(p, 80, b.X); Put16(p, 82, b.Y);
        p[84] = (byte)b.Facing; p[85] = (byte)b.Pose;
        Put(p, 113, b.Noble); Put16(p, 161, b.Title);
        return SignIn.Packet(10014, p[4..]);
    }

    /// <summary>An NPC: 2030 with the cell at 12, or 1109 with the cell at 20 and its kind at 26
    /// when the world gives it one. The look word is look * 10 + facing.</summary>
    public static byte[] Npc(Being b)
    {
        int at = b.NpcKind != 0 ? 20 : 12;
        var p = Body(at + 10 - 4, Strings(b.Name));
        Put(p, 4, b.Id);
        Put16(p, at, b.X); Put16(p, at + 2, b.Y); Put16(p, at + 4, (int)(b.Look * 10 + (uint)b.Facing));
        if (b.NpcKind != 0) Put16(p, 26, b.NpcKind);
        return SignIn.Packet(b.NpcKind != 0 ? (ushort)1109 : (ushort)2030, p[4..]);
    }

    /// <summary>A ground item (1101): 1 lies down, 2 is taken away.</summary>
    public static byte[] Ground(Item i, ushort kind) => Floor(i.Id, i.Type, i.X, i.Y, i.Colour, kind);

    /// <summary>A trap (1101): 10 sets it, 12 clears it.</summary>
    public static byte[] Trap(Trap t, ushort kind) => Floor(t.Id, t.Graphic, t.X, t.Y, 0, kind);

    private static byte[] Floor(uint id, uint what, int x, int y, ushort colour, ushort kind)
    {
        var p = new byte[24];
        Put(p, 4, id); Put(p, 8, what); Put16(p, 12, x); Put16(p, 14, y); Put16(p, 16, colour); Put16(p, 18, kind);
        return SignIn.Packet(1101, p[4..]);
    }

    /// <summary>An action (10010): the value at 8, the facing at 22 and the cell at 24.</summary>
    public static byte[] Action(uint id, ushort kind, int x = 0, int y = 0, int facing = 0, uint value = 0)
    {
        var p = SignIn.Action(id, kind, value);
        Put16(p, 22, facing); Put16(p, 24, x); Put16(p, 26, y);
        return p;
    }

    /// <summary>A blow (1022): attacker at 8, target at 12, its cell, the type at 20 and the damage
    /// at 24.</summary>
    public static byte[] Blow(uint type, uint attacker, Being target, int damage)
    {
        var p = new byte[40];
        Put(p, 4, (uint)Environment.TickCount); Put(p, 8, attacker); Put(p, 12, target.Id);
        Put16(p, 16, target.X); Put16(p, 18, target.Y); Put(p, 20, type); Put(p, 24, (uint)damage);
        return SignIn.Packet(1022, p[4..]);
    }

    /// <summary>A cast (1105): caster, the spot, the skill and its level, then 32 bytes a target
    /// holding its id and what the skill did to it.</summary>
    public static byte[] Magic(uint caster, int x, int y, Skill skill, (uint Id, int Power)[] targets)
    {
        var p = new byte[20 + 32 * targets.Length];
        Put(p, 4, caster); Put16(p, 8, x); Put16(p, 10, y);
        Put16(p, 12, (int)skill.Type); Put16(p, 14, skill.Level); Put(p, 16, (uint)targets.Length);
        for (int i = 0; i < targets.Length; i++) { Put(p, 20 + i * 32, targets[i].Id); Put(p, 24 + i * 32, (uint)targets[i].Power); }
        return SignIn.Packet(1105, p[4..]);
    }

    /// <summary>Character info (10017) with one 20-byte entry: its type, then up to four words.</summary>
    public static byte[] Info(uint id, uint type, uint[] words)
    {
        var p = new byte[32];
        Put(p, 4, id); Put(p, 8, 1); Put(p, 12, type);
        for (int i = 0; i < words.Length && i < 4; i++) Put(p, 16 + i * 4, words[i]);
        return SignIn.Packet(10017, p[4..]);
    }

    /// <summary>Effect names to play on a character (1015 form 10).</summary>
    public static byte[] Effects(uint id, params string[] names) => Named(id, 10, names);

    /// <summary>A guild's name (1015 form 3), keyed by the guild's id.</summary>
    public static byte[] GuildName(uint guild, string name) => Named(guild, 3, name);

    private static byte[] Named(uint id, byte form, params string[] names)
    {
        var p = Body(10 - 4, Strings(names)[1..]);
        Put(p, 4, id); p[8] = form; p[9] = (byte)names.Length;
        return SignIn.Packet(1015, p[4..]);
    }

    /// <summary>The character record (1006) the sign-in reads: id, look, hair, health, mana and
    /// level, then the name list at 108.</summary>
    public static byte[] Hero(Being b)
    {
        var p = Body(108 - 4, Strings(b.Name, "None"));
        Put(p, 4, b.Id); Put(p, 8, b.Mesh); Put16(p, 12, b.Hair);
        Put16(p, 60, b.Health); Put16(p, 62, b.Mana); p[66] = (byte)b.Level;
        return SignIn.Packet(1006, p[4..]);
    }

    /// <summary>A chat line (1004): the channel at 8, then sender, receiver, an empty part and the
    /// text as byte-counted strings at 24.</summary>
    public static byte[] Chat(uint channel, string text)
    {
        var p = Body(24 - 4, Strings("SYSTEM", "ALLUSERS", "", text));
        Put(p, 4, 0xFFFFFF); Put(p, 8, channel);
        return SignIn.Packet(1004, p[4..]);
    }

    /// <summary>A packet-sized array (header included) with room for 'head' body bytes and the
    /// strings after them.</summary>
    private static byte[] Body(int head, byte[] strings)
    {
        var p = new byte[4 + head + strings.Length];
        strings.CopyTo(p, 4 + head);
        return p;
    }

    /// <summary>A count byte, then a length byte and the Latin-1 text of each string.</summary>
    private static byte[] Strings(params string[] texts)
    {
        var b = new List<byte> { (byte)texts.Length };
        foreach (var t in texts)
        {
            var text = Encoding.Latin1.GetBytes(t.Length > 255 ? t[..255] : t);
            b.Add((byte)text.Length);
            b.AddRange(text);
        }
        return b.ToArray();
    }

    private static void Put(byte[] p, int at, uint v) => BitConverter.GetBytes(v).CopyTo(p, at);
    private static void Put16(byte[] p, int at, int v) => BitConverter.GetBytes((ushort)v).CopyTo(p, at);
}
