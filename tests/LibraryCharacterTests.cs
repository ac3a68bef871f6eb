/*
 * Checks the character window's helpers by calling each with inputs built in the test and
 * comparing against fixed results. Battle power is scored for a level 100, rank 3, two-reborn hero
 * plus items made by Worn. Slot, place and window lookups take item ids and screen points. Pack
 * entries and nobility codes are read from byte arrays built inline, and no test shares state with
 * another.
 */
namespace Tests;

using System.Text;
using Xunit;
using ZALBENEX;

/// <summary>The character window's jobs: battle power, places, slots, pack entries and the nobility code.</summary>
public class LibraryCharacterTests
{
    /// <summary>
    /// Sets current and maximum durability to the same value, so passing dur 0 gives the
    /// zero-durability case the battle-power test expects to be left out; every other ItemInfo
    /// field is fixed.
    /// </summary>
    static ItemInfo Worn(uint id, byte place, byte s1 = 0, byte s2 = 0, byte plus = 0, ushort dur = 1)
        => new(1, id, dur, dur, 0, place, s1, s2, plus, 0, 0, 0, 0, 0, 1);

    // Level 100, rank 3 and 2 reborns score 113 before gear.
    static uint Power(params ItemInfo[] worn) => Character.BattlePower(100, 3, 2, worn);

    /// <summary>
    /// The id's last digit sets the quality: 9 gives 4, 8 gives 3, 7 gives 2, 6 gives 1, and 5
    /// gives 0. Place 3 is counted, so each case expects 113 plus that quality.
    /// </summary>
    [Theory]
    [InlineData(130009u, 4u)]
    [InlineData(130008u, 3u)]
    [InlineData(130007u, 2u)]
    [InlineData(130096u, 1u)]
    [InlineData(130005u, 0u)]
    public void BattlePowerTakesTheQualityFromTheIdsLastDigit(uint id, uint quality)
        => Assert.Equal(113 + quality, Power(Worn(id, 3)));

    [Fact]
    public void BattlePowerAddsSocketsAndPlusAndDoublesA421InTheRightHand()
    {
        // 410339 in place 4 adds 4 for its last digit, 3 for sockets 13 and 1 together, and 5 for
        // the plus: 12 in all.
        Assert.Equal(113u + 4 + 2 + 1 + 5, Power(Worn(410339, 4, 13, 1, 5)));
        // The same gear with a 421 id in place 4 counts twice, 2 × 12.
        Assert.Equal(113u + 2 * 12, Power(Worn(421339, 4, 13, 1, 5)));
        // In place 5 the 421 item counts once, so the doubling depends on the place as well as the
        // id.
        Assert.Equal(113u + 12, Power(Worn(421339, 5, 13, 1, 5)));
        // Items add up: 130009 in place 3 gives 4, and 111008 in place 20 gives 3 from its digit
        // 8.
        Assert.Equal(113u + 4 + 3, Power(Worn(130009, 3), Worn(111008, 20)));
    }

    /// <summary>
    /// Places 9 and 21 add nothing even with sockets 13 and plus 9. Place 3, counted above, adds
    /// nothing once durability is 0.
    /// </summary>
    [Theory]
    [InlineData(9, 1)]
    [InlineData(21, 1)]
    [InlineData(3, 0)]
    public void BattlePowerLeavesOutUncountedPlacesAndBrokenItems(byte place, ushort dur)
        => Assert.Equal(113u, Power(Worn(130009, place, 13, 13, 9, dur)));

    /// <summary>
    /// Only control 1675 with a 410 id and hero class 12 gives slot 5. A 421 or 510 id, class 20 or
    /// control 1677 each give 0.
    /// </summary>
    [Theory]
    [InlineData(1675, 410339u, 12, 5u)]
    [InlineData(1675, 421339u, 12, 0u)]
    [InlineData(1675, 510339u, 12, 0u)]
    [InlineData(1675, 410339u, 20, 0u)]
    [InlineData(1677, 410339u, 12, 0u)]
    public void AskSlotSendsOneHandersInTheLeftHandToSlot5(int control, uint item, int heroClass, uint slot)
        => Assert.Equal(slot, Character.AskSlot(control, item, heroClass));

    [Theory]
    [InlineData(130155u, 9)]
    [InlineData(130156u, 3)]
    [InlineData(111003u, 1)]
    [InlineData(120001u, 2)]
    [InlineData(150000u, 6)]
    [InlineData(160013u, 8)]
    [InlineData(410003u, 4)]
    [InlineData(900000u, 5)]
    [InlineData(1050000u, 5)]
    [InlineData(201003u, 10)]
    [InlineData(202003u, 11)]
    [InlineData(181000u, 9)]
    [InlineData(300000u, 12)]
    [InlineData(350001u, 15)]
    [InlineData(2100025u, 7)]
    [InlineData(100u, 0)]
    public void PlaceOfById(uint id, byte place) => Assert.Equal(place, Character.PlaceOf(id));

    [Fact]
    public void TheWindowsSlotUnderAPointTakesItsPlacesItems()
    {
        var w = Character.Window;
        // A point one pixel inside the offset (196, 62) from the window's corner must hit a slot;
        // the ! asserts that At found one.
        var c = w.At(w.X + 196 + 1, w.Y + 62 + 1)!.Value;
        // That slot's id maps through Slots to the place PlaceOf gives a 111003 item.
        Assert.Equal(Character.PlaceOf(111003), Character.Slots[c.Id]);
    }

    [Fact]
    public void PackEntryFindsTheEntryById()
    {
        // A count of 2, then each entry as a 4-byte id, a 4-byte length and that many bytes: id 7
        // with three bytes, then id 9 with five.
        byte[] pack = [2, 0, 0, 0, 7, 0, 0, 0, 3, 0, 0, 0, 1, 2, 3, 9, 0, 0, 0, 5, 0, 0, 0, 4, 5, 6, 7, 8];
        Assert.Equal(new byte[] { 4, 5, 6, 7, 8 }, Character.PackEntry(pack, 9));
        Assert.Null(Character.PackEntry(pack, 8));
        // Dropping the last byte leaves entry 9 one byte short, and it is refused rather than
        // returned in part.
        Assert.Null(Character.PackEntry(pack[..^1], 9));
        // Two bytes cannot hold the 4-byte count.
        Assert.Null(Character.PackEntry([1, 0], 7));
    }

    /// <summary>
    /// Puts the kind as a uint at 4, a flag at 32, the full text length at 33 and the text from 34.
    /// A nonzero cut drops that many characters from the end while the length byte still claims the
    /// whole text.
    /// </summary>
    static byte[] Nobility(uint kind, byte flag, string text, int cut = 0)
    {
        var d = new byte[34 + text.Length - cut];
        BitConverter.GetBytes(kind).CopyTo(d, 4);
        (d[32], d[33]) = (flag, (byte)text.Length);
        Encoding.ASCII.GetBytes(text[..^cut]).CopyTo(d, 34);
        return d;
    }

    [Fact]
    public void ReadNobilityTakesTheThirdNumber()
    {
        // Runs of spaces separate numbers, so "5  0 7 9" gives 7, and a fourth number is ignored.
        Assert.Equal(7, Character.ReadNobility(Nobility(3, 1, "5  0 7 9")));
        // Fewer than three numbers, a third field that is not a number, kind 2, flag 0, or text
        // shorter than its length byte each give null.
        Assert.Null(Character.ReadNobility(Nobility(3, 1, "5 0")));
        Assert.Null(Character.ReadNobility(Nobility(3, 1, "5 0 x")));
        Assert.Null(Character.ReadNobility(Nobility(2, 1, "5 0 7")));
        Assert.Null(Character.ReadNobility(Nobility(3, 0, "5 0 7")));
        Assert.Null(Character.ReadNobility(Nobility(3, 1, "5 0 7", 1)));
    }
}
