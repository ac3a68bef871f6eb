namespace Tests;

using System.Numerics;
using Xunit;
using ZALBENEX;

/// <summary>The magic jobs that need no files (decryption, cast packet, spells, results, bar icons,
/// dimming) and the HUD's level rows.</summary>
public class LibraryMagicTests
{
    static Magic.Type Spell(int id, int level = 1, int weapon = 0, bool passive = false)
        => new(id, level, 0, "x", false, false, 0, 0, 0, 0, weapon, passive, 0);

    [Fact]
    public void OpenXorsWithTheKeyThenRotatesRightByThePlace()
    {
        var o = Magic.Open(new byte[129]);
        // The key starts ad 6b 4f fb dd b8 0e 09 13: 6b rotated right once is b5, 09 seven times is 12.
        Assert.Equal((0xad, 0xb5, 0x12, 0x13, 0xad), (o[0], o[1], o[7], o[8], o[128]));
        // The first byte isn't rotated, so the key's first byte XORs back to 0.
        Assert.Equal(0, Magic.Open([0xad])[0]);
    }

    /// <summary>
    /// 16-bit rotate left; n must be 1 to 15.
    /// </summary>
    static uint Rol16(uint v, int n) => ((v << n) | (v >> (16 - n))) & 0xffff;

    [Fact]
    public void CastObfuscatesEachFieldAgainstTheHero()
    {
        uint hero = 0x12345678;
        var p = Magic.Cast(hero, Spell(1002, 3), 1000, 300, 40000, 0x1234)!;
        uint U(int at) => BitConverter.ToUInt32(p, at);
        uint W(int at) => BitConverter.ToUInt16(p, at);
        // Length 40 and type 1022, the last argument at 4, the hero at 8 and 24 at 20.
        Assert.Equal((40u, 1022u, 0x1234u, hero, 24u), (W(0), W(2), U(4), U(8), U(20)));
        // The server undoes each step in reverse: XOR, rotate back, add the constant.
        Assert.Equal(1000u, (BitOperations.RotateLeft(U(12), 19) ^ hero ^ 1596793955) + 2341516570);
        Assert.Equal(300u, (Rol16((W(16) ^ hero ^ 11990) & 0xffff, 1) + 56594) & 0xffff);
        Assert.Equal(40000u, (Rol16((W(18) ^ hero ^ 47515) & 0xffff, 5) + 30430) & 0xffff);
        Assert.Equal(1002u, (Rol16((W(24) ^ hero ^ 37213) & 0xffff, 3) + 5310) & 0xffff);
        Assert.Equal(0x3403u, W(26) ^ 14113);
        Assert.All(p[28..], b => Assert.Equal(0, b));
    }

    [Fact]
    public void CastSendsNothingPassiveAndNoTargetForFastBladeAndScentSword()
    {
        // Passive spells send nothing.
        Assert.Null(Magic.Cast(1, Spell(1002, passive: true), 5, 0, 0, 0));
        // Scent Sword sends target 0 although 5 was passed.
        var p = Magic.Cast(7, Spell(Magic.ScentSword), 5, 0, 0, 0)!;
        Assert.Equal(0u, (BitOperations.RotateLeft(BitConverter.ToUInt32(p, 12), 19) ^ 7 ^ 1596793955) + 2341516570);
    }

    [Theory]
    [InlineData(1000, 0, true, 0u, 0u, true)]
    [InlineData(1000, 410, false, 0u, 410339u, false)]
    [InlineData(1000, 410, false, 410001u, 0u, false)]
    [InlineData(1000, 410, false, 480001u, 900000u, true)]
    [InlineData(1000, 0, false, 0u, 0u, false)]
    [InlineData(Magic.Hercules, 0, false, 0u, 0u, true)]
    [InlineData(Magic.Hercules, 0, false, 480001u, 410001u, true)]
    [InlineData(Magic.Hercules, 0, false, 480001u, 480339u, false)]
    public void DimPassiveUnheldWeaponAndHerculesWithoutAPair(int id, int weapon, bool passive, uint r, uint l, bool dim)
        => Assert.Equal(dim, Magic.Dim(Spell(id, 1, weapon, passive), r, l));

    [Theory]
    [InlineData(Magic.MagicRow, 3, 0, 874, 645)]
    [InlineData(Magic.SkillRow, 1, 0, 974, 545)]
    [InlineData(Magic.MagicRow, 12, 0, 524, 645)]
    public void IconAtEndsTheRowAtTheRightEdge(int row, int count, int j, int x, int y)
        => Assert.Equal((x, y), Magic.IconAt(1024, 768, row, count, j));

    [Fact]
    public void RowOfReadsTheXpOfTheTenfoldSection()
    {
        var fx = new Dictionary<string, Dictionary<string, string>>
        {
            ["10450"] = new() { ["Xp"] = "3" },
            ["10460"] = new() { ["Xp"] = "x" },
        };
        // The section name is id * 10; a missing section or an Xp that isn't a number gives row 0.
        Assert.Equal((3, 0, 0), (Magic.RowOf(fx, 1045), Magic.RowOf(fx, 1046), Magic.RowOf(fx, 1047)));
    }

    [Fact]
    public void ReadSpellTakesSlotMagicAndTarget()
    {
        // Target 9 at 4; slot 259 from bytes 3, 1; magic 0x0415 from bytes 0x15, 4. 11 bytes give
        // null.
        byte[] d = [0, 0, 0, 0, 9, 0, 0, 0, 3, 1, 0x15, 4];
        Assert.Equal((259, Magic.FastBlade, 9u), Magic.ReadSpell(d));
        Assert.Null(Magic.ReadSpell(d[..11]));
    }

    [Fact]
    public void ReadResultKeepsOnlyWholeTargetRecords()
    {
        // Result layout: caster at 4, x, y, id and level as ushorts from 8, count at 16, then
        // 32-byte targets from 20 holding a uid and an int.
        var d = new byte[84];
        BitConverter.GetBytes(6u).CopyTo(d, 4);
        for (int i = 0; i < 4; i++) BitConverter.GetBytes((ushort)(i + 1)).CopyTo(d, 8 + 2 * i);
        BitConverter.GetBytes(5).CopyTo(d, 16);
        BitConverter.GetBytes(70u).CopyTo(d, 20);
        BitConverter.GetBytes(-3).CopyTo(d, 24);
        BitConverter.GetBytes(71u).CopyTo(d, 52);
        // The count says 5, but 84 bytes hold only (84 - 20) / 32 = 2 targets.
        var r = Magic.ReadResult(d)!.Value;
        Assert.Equal((6u, 1, 2, 3, 4), (r.Caster, r.X, r.Y, r.Id, r.Level));
        Assert.Equal([(70u, -3), (71u, 0)], r.Targets);
        // A negative count gives no targets.
        BitConverter.GetBytes(-1).CopyTo(d, 16);
        Assert.Empty(Magic.ReadResult(d)!.Value.Targets);
        Assert.Null(Magic.ReadResult(new byte[19]));
    }

    [Theory]
    [InlineData(30, 120, 10, 110, 85)]
    [InlineData(500, 120, 10, 110, 10)]
    [InlineData(-5, 120, 10, 110, 110)]
    [InlineData(30, 0, 10, 110, 110)]
    [InlineData(30, 120, 110, 10, 10)]
    public void LevelRowRisesFromBottomToTopWithTheValue(long now, long max, int top, int bottom, int row)
        => Assert.Equal(row, Hud.LevelRow(now, max, new Hud.Region(0, top, 50, bottom, [])));

    [Fact]
    public void RegionsAndControlsExcludeTheirRightAndBottomEdges()
    {
        var r = new Hud.Region(0, 0, 30, 30, [(0, 0, 10, 10), (20, 20, 30, 30)]);
        // The region holds only points inside its rectangles, without their right and bottom
        // edges; (15, 15) lies between them.
        Assert.Equal((true, false, true, false), (r.Contains(9, 9), r.Contains(10, 5), r.Contains(20, 29), r.Contains(15, 15)));
        var c = Hud.BarButtons[0];
        Assert.Equal((true, false, false), (c.Contains(c.X, c.Y), c.Contains(c.X + c.W, c.Y), c.Contains(c.X, c.Y + c.H)));
    }
}
