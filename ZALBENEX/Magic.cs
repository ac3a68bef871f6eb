namespace ZALBENEX;

/// <summary>Decryption of the magic data file, the magic type table, the cast packet and the bar's icon geometry.</summary>
/// <remarks>
/// The decryption is a keyed XOR then a rotate-right — <c>b = rotr8(b ^ key[i % 128], i % 8)</c>
/// over a fixed 128-byte key.
/// </remarks>
public static class Magic
{
    private static readonly byte[] Key = Convert.FromHexString(
        "ad6b4ffbddb80e0913338ff5430915885d80a3452d42085680f819c5881b3eef" +
        "81073036955200f7fd5b5cbc6a260eb2a367c55d6fdc188ab5e0c885e23e458d" +
        "8b4374855417b0ec104d0f0f29b8e67d42808fbc1c76693ab6a52186b92930c0" +
        "1245a54fe1af25d1922e30584967a5d384f489cafcb7044fcc6eac31d4870772");

    public static byte[] Open(byte[] data)
    {
        var o = new byte[data.Length];
        for (var i = 0; i < data.Length; i++)
        {
            var m = data[i] ^ Key[i % 128];
            var s = i % 8;
            // The rotation cycles through 0 to 7, so every eighth byte is only XORed.
            o[i] = (byte)(s == 0 ? m : ((m >> s) | (m << (8 - s))) & 0xff);
        }
        return o;
    }

    /// <summary>Magic types keyed by id and level, read from the decrypted <c>@@</c>-separated lines
    /// that carry at least 30 fields.</summary>
    public static Dictionary<(int Id, int Level), Type> ReadTypes(byte[] dat)
    {
        var d = new Dictionary<(int, int), Type>();
        // Latin1 maps each byte to one char, so field bytes survive the split.
        foreach (var raw in System.Text.Encoding.Latin1.GetString(Open(dat)).Split('\n'))
        {
            var f = raw.TrimEnd('\r').Split("@@");
            int N(int k) => int.TryParse(f[k], out var v) ? v : 0;
            // N indexes f without bounds checks, so it may only run after this length check.
            // Non-numeric fields read as 0.
            if (f.Length < 30 || !int.TryParse(f[1], out var id) || !int.TryParse(f[8], out var lvl)) continue;
            // TryAdd keeps the first line for a duplicate id and level.
            d.TryAdd((id, lvl), new Type(id, lvl, N(2), f[3], N(4) != 0, N(5) != 0,
                N(7), N(9), N(15), N(21), N(22), N(24) > 0, N(29)));
        }
        return d;
    }

    // A magic's row is the Xp value of its magicid*10 section; 0 when there is none.
    public static int RowOf(Dictionary<string, Dictionary<string, string>> effects, int id) =>
        effects.TryGetValue((id * 10).ToString(), out var s) &&
        int.TryParse(s.GetValueOrDefault("Xp"), out var x) ? x : 0;

    /// <summary>Whether a bar icon is dimmed: passive magics and magics whose weapon is held in neither
    /// hand are; otherwise only Hercules is, when the right hand is bare or the hands hold different weapons.</summary>
    public static bool Dim(Type t, uint weaponR, uint weaponL)
    {
        // Only the thousands part of a weapon id is compared, so 410301 and 410999 both give 410.
        uint r = weaponR / 1000, l = weaponL / 1000;
        if (t.Passive || (t.Weapon != 0 && r != t.Weapon && l != t.Weapon)) return true;
        return t.Id == Hercules && (r == 0 || r != l);
    }
    public const int Hercules = 1115;

    /// <summary>Screen position of bar icon <paramref name="j"/>: the icons end at the right edge,
    /// and the skill row sits higher than the other rows.</summary>
    public const int IconSize = 50;
    public const int RowSlots = 10;
    public const int UpperTop = 223, LowerTop = 123;
    public const int FastBlade = 1045, ScentSword = 1046;

    /// <summary>
    /// With width 1024 and 3 icons, j=0 sits at 874 and j=2 at 974, ending flush right.
    /// </summary>
    public static (int X, int Y) IconAt(int screenW, int screenH, int row, int count, int j) =>
        (screenW - IconSize * (Math.Min(count, RowSlots) - j), screenH - (row == SkillRow ? UpperTop : LowerTop));
    public const int MagicRow = 0, XpRow = 1, SkillRow = 2;

    /// <summary>Builds the 1022 cast packet: tick, hero, then the target, coordinates and magic id,
    /// each obfuscated against the hero id.
    /// <code>
    /// tick = u32@0; hero = u32@4; target = u32@8; x = u16@12; y = u16@14; 24 = u32@16;
    /// id = u16@20; level = u16@22</code>
    /// Passive magics send nothing; Fast Blade and Scent Sword are cast without a target.</summary>
    public static byte[]? Cast(uint hero, Type t, uint target, int x, int y, uint tick)
    {
        if (t.Passive) return null;
        if (t.Id is FastBlade or ScentSword) target = 0;
        // Bytes 24 to 35 are never written and go out as zeros.
        var b = new byte[36];
        BitConverter.GetBytes(tick).CopyTo(b, 0);
        BitConverter.GetBytes(hero).CopyTo(b, 4);
        // C# subtracts before it XORs. The uint subtraction wraps in the default unchecked
        // context, so a target below the constant still encodes.
        BitConverter.GetBytes(Ror32(target - 2341516570 ^ hero ^ 1596793955, 19)).CopyTo(b, 8);
        BitConverter.GetBytes((ushort)(Ror16((uint)(x - 56594), 1) ^ hero ^ 11990)).CopyTo(b, 12);
        BitConverter.GetBytes((ushort)(Ror16((uint)(y - 30430), 5) ^ hero ^ 47515)).CopyTo(b, 14);
        BitConverter.GetBytes(24u).CopyTo(b, 16);
        BitConverter.GetBytes((ushort)(Ror16((uint)(t.Id - 5310), 3) ^ hero ^ 37213)).CopyTo(b, 20);
        // Addition binds before XOR, so the tick's low byte lands in the high byte. Level 3 with
        // tick 0x1234 gives 0x3403 before the XOR.
        BitConverter.GetBytes((ushort)(t.Level + 256 * (tick % 256) ^ 14113)).CopyTo(b, 22);
        return SignIn.Packet(1022, b);
    }

    private static uint Ror16(uint v, int n)
    {
        // Masking first keeps the high bits of a wrapped negative value from rotating into the
        // 16-bit result.
        v &= 0xffff;
        return ((v >> n) | (v << (16 - n))) & 0xffff;
    }

    private static uint Ror32(uint v, int n) => (v >> n) | (v << (32 - n));

    /// <summary>Slot, magic id and target out of a spell record; null when shorter than 12 bytes.</summary>
    public static (int Slot, int Id, uint Target)? ReadSpell(byte[] d) =>
        d.Length < 12 ? null : (BitConverter.ToUInt16(d, 8), BitConverter.ToUInt16(d, 10), BitConverter.ToUInt32(d, 4));

    /// <summary>A cast result: the caster, the spot, the magic id and its level as 16-bit fields,
    /// and the targets that follow the count at offset 16 in 32-byte records.</summary>
    public static (uint Caster, int X, int Y, int Id, int Level, (uint Target, int Extra)[] Targets)? ReadResult(byte[] d)
    {
        if (d.Length < 20) return null;
        // A negative count becomes 0, and the count is capped at the whole records present. A
        // length of 84 allows 2.
        var n = Math.Clamp(BitConverter.ToInt32(d, 16), 0, (d.Length - 20) / 32);
        var t = new (uint, int)[n];
        for (var i = 0; i < n; i++)
            t[i] = (BitConverter.ToUInt32(d, 20 + i * 32), BitConverter.ToInt32(d, 24 + i * 32));
        return (BitConverter.ToUInt32(d, 4),
            BitConverter.ToUInt16(d, 8), BitConverter.ToUInt16(d, 10),
            BitConverter.ToUInt16(d, 12), BitConverter.ToUInt16(d, 14), t);
    }

    public sealed record Type(int Id, int Level, int Sort, string Name, bool Crime, bool Ground, int Target,
        int Mana, int Distance, int UseXp, int Weapon, bool Passive, int Stamina);
}
