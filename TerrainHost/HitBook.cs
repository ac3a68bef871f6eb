using System.Text;

namespace TerrainHost;

/// Reads the weapon hit effects from WeaponEffect.ini and the action delays from
/// ActionDelay.ini. Each section of the first file is keyed by a weapon kind and
/// lists HitEffect, HitSound, BlkEffect and BlkSound; each section of the second
/// lists WoundDelay, BlockDelay and DieDelay.
internal sealed class HitBook
{
    public readonly record struct Fx(string Hit, string Block);

    public const int DefaultDelay = 200;              // no book, or an action the book does not list

    private readonly Dictionary<uint, Fx> _fx = new();
    public int Count => _fx.Count;
    public int Delays => _delay.Count;

    public HitBook(ZALBENEX.GameFiles files)
    {
        // Both files are read as plain lines.
        string[] lines = Lines(files, "ini/WeaponEffect.ini");
        for (int i = 0; i < lines.Length; i++)
        {
            string? kind = Section(lines[i]);
            if (kind is null) continue;
            string? hit = Row(1, "HitEffect"), hitSound = Row(2, "HitSound");
            string? block = Row(3, "BlkEffect"), blockSound = Row(4, "BlkSound");
            // The first section missing any of its four rows stops reading, so every later section
            // is ignored.
            if (hit is null || hitSound is null || block is null || blockSound is null) break;
            // Atoi reads only the leading digits, so a non-numeric name keys 0. A repeated kind
            // keeps its last section.
            _fx[(uint)Atoi(kind)] = new Fx(hit, block);
            i += 4;

            // Rows must follow the header directly, in this order, with nothing before "=".
            string? Row(int n, string name)
                => i + n < lines.Length && lines[i + n].StartsWith(name + "=", StringComparison.Ordinal)
                    ? Word(lines[i + n][(name.Length + 1)..]) : null;
        }
        // Each delay section is keyed by a number and holds the three delays.
        lines = Lines(files, "ini/ActionDelay.ini");
        for (int i = 0; i < lines.Length; i++)
        {
            string? key = Section(lines[i]);
            if (key is null) continue;
            int? wound = Row(1, "WoundDelay"), block = Row(2, "BlockDelay"), die = Row(3, "DieDelay");
            if (wound is null || block is null || die is null) break;
            // The same stop rule applies here. A key that does not parse as a long is stored under
            // 0.
            _delay[long.TryParse(key, out long k) ? k : 0] = (wound.Value, block.Value, die.Value);
            i += 3;

            int? Row(int n, string name)
                => i + n < lines.Length && lines[i + n].StartsWith(name + "=", StringComparison.Ordinal)
                   && int.TryParse(lines[i + n][(name.Length + 1)..].Trim(), out int value) ? value : null;
        }
    }

    private readonly Dictionary<long, (int Wound, int Block, int Die)> _delay = new();

    /// <summary>The file's lines, with any trailing "\r" removed; none when the file is missing.</summary>
    private static string[] Lines(ZALBENEX.GameFiles files, string path)
    {
        byte[]? data = files.Read(path);
        // Latin1 maps each byte to one char, so no byte fails to decode.
        return data is null ? [] :
            Encoding.Latin1.GetString(data).Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
    }

    /// <summary>
    /// "[]" and lines with no "]" are not section headers.
    /// </summary>
    private static string? Section(string line)
        => line.StartsWith('[') && line.IndexOf(']') is int end && end > 1
            ? line[1..end] : null;

    /// <summary>
    /// Only the first word counts, and "none" means no effect.
    /// </summary>
    private static string Word(string s)
        => s.Trim().Split([' ', '\t'], 2)[0] is var w && w == "none" ? "" : w;

    private static int Atoi(string s)
    {
        int n = 0, i = 0;
        while (i < s.Length && char.IsAsciiDigit(s[i])) n = n * 10 + s[i++] - '0';
        return n;
    }

    /// <param name="weaponKind">The weapon kind the effect section is keyed by.</param>
    public Fx? Of(uint weaponKind) => _fx.TryGetValue(weaponKind, out Fx fx) ? fx : null;

    /// <summary>The delays for a direction, frame cell, look position, weapon kind
    /// and action; the defaults when the book does not list them.</summary>
    public (int Wound, int Block, int Die) Delay(int dir, int cells, int look, uint weaponKind, int action)
        => _delay.TryGetValue(((dir * 10L + cells % 10) * 10 + look % 10) * 1000L * 10000 + weaponKind * 10000L + action,
            out var delay) ? delay : (DefaultDelay, DefaultDelay, DefaultDelay);
}
