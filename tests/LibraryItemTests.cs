namespace Tests;

using Xunit;
using ZALBENEX;

/// <summary>The item jobs that need no files: records, grids, icon keys and the item and depot packets.</summary>
public class LibraryItemTests
{
    [Fact]
    public void ItemInfoReadsTheItemPacketFields()
    {
        // Item packet: uid at 4, id at 8, the two durabilities at 12 and 14, single bytes from 16
        // to 48, and an int at 64. 67 bytes give null.
        var d = new byte[68];
        BitConverter.GetBytes(11u).CopyTo(d, 4);
        BitConverter.GetBytes(410339u).CopyTo(d, 8);
        BitConverter.GetBytes((ushort)30).CopyTo(d, 12);
        BitConverter.GetBytes((ushort)40).CopyTo(d, 14);
        (d[16], d[18], d[24], d[25], d[33], d[34], d[35], d[36], d[46], d[48]) = (1, 4, 13, 2, 9, 3, 1, 7, 1, 5);
        BitConverter.GetBytes(6).CopyTo(d, 64);
        Assert.Equal(new ItemInfo(11, 410339, 30, 40, 1, 4, 13, 2, 9, 3, 1, 7, 1, 5, 6), ItemInfo.Read(d));
        Assert.Null(ItemInfo.Read(new byte[67]));
    }

    /// <summary>
    /// Coloured kinds add colour * 1,000,000 (5123040 with 2 gives 7123040); kind 150 keeps its id.
    /// </summary>
    [Theory]
    [InlineData(113005u, 3u, 3113005u)]
    [InlineData(150005u, 2u, 150005u)]
    [InlineData(5123040u, 2u, 7123040u)]
    [InlineData(900005u, 1u, 1900005u)]
    public void GroundIconKeyPutsTheColourInFrontOfColouredKinds(uint type, uint colour, uint key)
        => Assert.Equal(key, Items.GroundIconKey(type, colour));

    [Theory]
    [InlineData(114, 71, 7)]
    [InlineData(27, 71, -1)]
    [InlineData(243, 28, -1)]
    public void SlotUnderFindsTheBagSlot(int x, int y, int slot)
    {
        Assert.Equal(slot, Items.SlotUnder(x, y));
        if (slot >= 0) Assert.Equal(slot, Items.SlotUnder(Items.SlotAt(slot).X, Items.SlotAt(slot).Y));
    }

    [Fact]
    public void SlotAtSteps43PixelsFiveToARow()
    {
        Assert.Equal((114, 71), Items.SlotAt(7));
        Assert.Equal((20 + 4 * 43, 168 + 3 * 43), Items.DepotGrid.At(Items.DepotGrid.Count - 1));
    }

    [Theory]
    [InlineData(2, new[] { "Item2000005", "Item5", "ItemDefault" })]
    [InlineData(0, new[] { "Item5", "ItemDefault" })]
    public void IconSectionsTryColouredThenBareThenDefault(byte colour, string[] sections)
        => Assert.Equal(sections, Items.IconSections(5, colour));

    [Fact]
    public void DepotAskLaysOutNpcTypeAndUid()
    {
        var p = Items.DepotAsk(9, 10, 77);
        // Length 24 and type 1102, then the NPC, the type, a zero, the uid and a zero.
        Assert.Equal((24, 1102), (BitConverter.ToUInt16(p, 0), BitConverter.ToUInt16(p, 2)));
        Assert.Equal((9u, 10u, 0u, 77u, 0u), (BitConverter.ToUInt32(p, 4), BitConverter.ToUInt32(p, 8),
            BitConverter.ToUInt32(p, 12), BitConverter.ToUInt32(p, 16), BitConverter.ToUInt32(p, 20)));
    }

    [Fact]
    public void ReadDepotGivesTheBagOrTheWholeRecords()
    {
        // Depot reply: uid at 4, type at 8, bag at 16, count at 20, then 52-byte records from 24.
        var d = new byte[24 + 52 + 30];
        BitConverter.GetBytes(5u).CopyTo(d, 4);
        BitConverter.GetBytes(2u).CopyTo(d, 8);
        BitConverter.GetBytes(3u).CopyTo(d, 16);
        // Type 2 gives the bag and no items, since the count is 0.
        Assert.Equal((5u, 2u, 3u, 0), ReadDepot(d));
        BitConverter.GetBytes(1u).CopyTo(d, 8);
        BitConverter.GetBytes(2).CopyTo(d, 20);
        BitConverter.GetBytes(8u).CopyTo(d, 24);
        BitConverter.GetBytes(130009u).CopyTo(d, 28);
        (d[33], d[34], d[41], d[42], d[43], d[44], d[50], d[51]) = (13, 1, 6, 2, 1, 5, 1, 3);
        BitConverter.GetBytes((ushort)4).CopyTo(d, 68);
        BitConverter.GetBytes((ushort)90).CopyTo(d, 70);
        BitConverter.GetBytes((ushort)99).CopyTo(d, 72);
        var r = Items.ReadDepot(d)!.Value;
        // With type 1 the 3 still at 16 reads as bag 0. The count says 2, but the 30 spare bytes
        // aren't a whole record.
        Assert.Equal((5u, 1u, 0u), (r.Uid, r.Type, r.Bag));
        Assert.Equal([new ItemInfo(8, 130009, 90, 99, 0, 0, 13, 1, 6, 2, 1, 5, 1, 3, 4)], r.Items);
        // Cut before the count, the header is kept and there are no items; under 20 bytes gives
        // null.
        Assert.Equal((5u, 1u, 0u, 0), ReadDepot(d[..22]));
        Assert.Null(Items.ReadDepot(new byte[19]));
    }

    static (uint, uint, uint, int) ReadDepot(byte[] d) => Items.ReadDepot(d) is { } r ? (r.Uid, r.Type, r.Bag, r.Items.Count) : default;

    /// <summary>
    /// Action codes: buy 1, sell 2, wear and use 4, take off 6, drop 37; use and take off send
    /// param 0.
    /// </summary>
    public static TheoryData<byte[], uint, uint, uint> ItemActions => new()
    {
        { Items.Buy(7, 410339), 7, 410339, 1 },
        { Items.Sell(7, 12), 7, 12, 2 },
        { Items.Wear(12, 5), 12, 5, 4 },
        { Items.Use(12), 12, 0, 4 },
        { Items.TakeOff(12), 12, 0, 6 },
        { Items.Drop(12), 12, 0, 37 },
    };

    [Theory]
    [MemberData(nameof(ItemActions))]
    public void ItemActionsAre1009WithUidParamAndType(byte[] p, uint uid, uint param, uint type)
    {
        Assert.Equal((80, 1009), (BitConverter.ToUInt16(p, 0), BitConverter.ToUInt16(p, 2)));
        Assert.Equal((uid, param, type), (BitConverter.ToUInt32(p, 4), BitConverter.ToUInt32(p, 8), BitConverter.ToUInt32(p, 12)));
        // All 80 bytes from 20 on are zero.
        Assert.All(p[20..], b => Assert.Equal(0, b));
    }
}
