using System.Text;

namespace ZALBENEX;

/// <summary>An item's fields as read from an item packet of at least 68 bytes.</summary>
public sealed record ItemInfo(
    uint Uid, uint Id, ushort Durability, ushort MaxDurability,
    byte Kind, byte Place, byte Socket1, byte Socket2,
    byte Plus, byte Bless, byte Bound, byte Enchant, byte Lock, byte Colour,
    int Stack)
{
    /// <summary>
    /// 68 is the end of the last field read, the Int32 at offset 64.
    /// </summary>
    public static ItemInfo? Read(byte[] d) => d.Length >= 68
        ? new ItemInfo(BitConverter.ToUInt32(d, 4), BitConverter.ToUInt32(d, 8),
              BitConverter.ToUInt16(d, 12), BitConverter.ToUInt16(d, 14),
              d[16], d[18], d[24], d[25],
              d[33], d[34], d[35], d[36], d[46], d[48], BitConverter.ToInt32(d, 64))
        : null;
}

public static class Items
{
    public const int Slots = 40;
    public const int Columns = 5;
    public const int SlotX = 28;
    public const int SlotY = 28;
    public const int Pitch = 43;
    public const int SlotSize = 40;
    public const int DepotMax = 60;

    /// <summary>Bag: five columns, eight rows, the first cell at (28, 28).</summary>
    public static readonly GuiWindow Bag = new(153, "bag", 744, 100, 270, 502, [
        new Hud.Piece("Dialog12", 0, 0, 512),
    ], [
        new Hud.Control(1126, 26, 28, 215, 344, name: "slots"),
        new Hud.Control(1128, 170, 417, 62, 20, "Button121", "Close"),
        new Hud.Control(1667, 45, 417, 62, 20, "Button4", "Help"),
    ]);

    public static readonly Grid BagGrid = new(SlotX, SlotY, Columns, Slots / Columns);
    /// <summary>A warehouse page is four rows of five.</summary>
    public static readonly Grid DepotGrid = new(20, 168, 5, 4);
    public static readonly Grid ShopGrid = new(24, 38, 5, 4);

    /// <summary>Depot: the slots, the page arrows and number, X, close and help.</summary>
    public static readonly GuiWindow Depot = new(161, "warehouse", 0, 65, 266, 386, [
        new Hud.Piece("Dialog18", 0, 0, 512),
    ], [
        new Hud.Control(1625, 16, 168, 214, 172, name: "slots"),
        new Hud.Control(1622, 241, 20, 14, 13, "Button5", "X"),
        new Hud.Control(1387, 85, 350, 18, 18, "Public_LeftBtn", "Page left"),
        new Hud.Control(1388, 160, 350, 18, 18, "Public_RightBtn", "Page right"),
        new Hud.Control(1626, 123, 352, 34, 17, name: "page"),
        new Hud.Control(1624, 200, 348, 50, 20, "Button3", "Close"),
        new Hud.Control(1667, 20, 348, 46, 24, "Button4", "Help"),
    ]);

    /// <summary>The shop: the slots, page up and down, repair, help and close.</summary>
    public static readonly GuiWindow Shop = new(152, "shop", 0, 65, 272, 250, [
        new Hud.Piece("Dialog11", 0, 0, 512),
    ], [
        new Hud.Control(1552, 21, 36, 215, 174, name: "slots"),
        new Hud.Control(1550, 243, 155, 16, 16, "Button173", "Page up"),
        new Hud.Control(1551, 243, 190, 16, 16, "Button174", "Page down"),
        new Hud.Control(1105, 33, 224, 62, 20, "Button110", "Repair"),
        new Hud.Control(1667, 143, 224, 62, 20, "Button4", "Help"),
        new Hud.Control(1104, 200, 224, 43, 16, "Button3", "Close"),
    ]);

    /// <summary>The icon key of a ground item: some kinds are keyed with their
    /// colour in front, everything else by the plain type.</summary>
    public static uint GroundIconKey(uint type, uint colour)
    {
        // Two decimal digits of the type. Example: type 113005 gives kind 1, and its (type %
        // 1000000) / 10000 is 11, so it is coloured; with colour 3 the key is 3113005.
        uint kind = (type % 10_000_000) / 100_000;
        // True for any type whose thousands part, modulo a million, is 123, such as 5123040.
        bool coloured = (type % 1_000_000) / 1000 == 123
            || kind == 9
            || (kind == 1 && (type % 1_000_000) / 10000 is 11 or 13 or 14 or 17);
        // This matches the coloured section name IconSections builds from the same colour and id.
        return coloured ? colour * 1_000_000 + type : type;
    }

    /// <summary>A bag slot's position, and the slot under a point, or -1.</summary>
    public static (int X, int Y) SlotAt(int k) => BagGrid.At(k);
    public static int SlotUnder(int x, int y) => BagGrid.Under(x, y);

    /// <summary>The item IDs Shop.dat lists (Item0 to ItemAmount - 1) for the shop
    /// whose ID is the NPC's; zeros and unreadable entries are skipped.</summary>
    public static List<uint> ShopItems(GameFiles files, uint npc)
    {
        // The first Shop section whose ID matches wins. A missing file parses as empty input and
        // returns no items.
        foreach (var (section, sec) in Ini.Parse(files.Read("ini/Shop.dat") ?? []))
            if (section.StartsWith("Shop") && sec.TryGetValue("ID", out string? id) &&
                id.Trim() == npc.ToString())
            {
                // A missing or non-numeric ItemAmount gives an empty list, and a negative one
                // makes Enumerable.Range throw.
                int n = sec.TryGetValue("ItemAmount", out string? amount) && int.TryParse(amount, out int a)
                    ? a : 0;
                return Enumerable.Range(0, n)
                    .Select(i => sec.TryGetValue($"Item{i}", out string? v) && uint.TryParse(v.Trim(), out uint item) ? item : 0u)
                    .Where(i => i != 0).ToList();
            }
        return [];
    }

    /// <summary>Price per item ID: column 12 of itemtype.txt's @@-separated rows.</summary>
    public static Dictionary<uint, uint> Prices(GameFiles files)
    {
        Dictionary<uint, uint> prices = [];
        string text = Encoding.Latin1.GetString(files.Read("ini/itemtype.txt") ?? []);
        foreach (string row in text.Split('\n'))
        {
            string[] c = row.Split("@@");
            // c[12] needs at least 13 columns. A trailing '\r' left by the '\n' split still
            // parses, because TryParse allows trailing white space. A repeated id keeps the later
            // row's price.
            if (c.Length > 12 && uint.TryParse(c[0], out uint id) && uint.TryParse(c[12], out uint price))
                prices[id] = price;
        }
        return prices;
    }

    public static byte[] Buy(uint npc, uint itemId) => Action(npc, 1, itemId);

    public static byte[] Sell(uint npc, uint uid) => Action(npc, 2, uid);

    /// <summary>The icon ini's section names to try: the coloured id first, the
    /// bare one second, the default last.</summary>
    public static IEnumerable<string> IconSections(uint id, byte colour)
    {
        // Colour 0 skips the coloured section, and callers use the first of these sections found.
        if (colour > 0)
            yield return $"Item{colour * 1_000_000u + id}";
        yield return $"Item{id}";
        yield return "ItemDefault";
    }

    /// <summary>Packet 1102 to a depot NPC: the request type and an optional item uid.</summary>
    public static byte[] DepotAsk(uint npc, uint type, uint uid = 0)
    {
        // Bytes 8 to 11 and 16 to 19 are always left zero.
        byte[] data = new byte[20];
        BitConverter.GetBytes(npc).CopyTo(data, 0);
        BitConverter.GetBytes(type).CopyTo(data, 4);
        BitConverter.GetBytes(uid).CopyTo(data, 12);
        return SignIn.Packet(1102, data);
    }

    /// <summary>A depot reply decoded: uid, type, and either the bag number (types
    /// 0, 2 and 0x0A02) or the 52-byte item records that follow the count.</summary>
    public static (uint Uid, uint Type, uint Bag, List<ItemInfo> Items)? ReadDepot(byte[] d)
    {
        if (d.Length < 20)
            return null;
        uint uid = BitConverter.ToUInt32(d, 4), type = BitConverter.ToUInt32(d, 8);
        var items = new List<ItemInfo>();
        // These types return before the count is read; for every other type Bag is 0.
        if (type is 0 or 2 or 0x0A02)
            return (uid, type, BitConverter.ToUInt32(d, 16), items);
        // A reply of 20 to 23 bytes has no count and yields an empty list.
        int count = d.Length >= 24 ? BitConverter.ToInt32(d, 20) : 0;
        // The length test stops at the last whole 52-byte record, so a count larger than the
        // packet holds is cut short. A zero or negative count reads nothing.
        for (int k = 0; k < count && 24 + (k + 1) * 52 <= d.Length; k++)
        {
            int b = 24 + k * 52;
            items.Add(new ItemInfo(
                BitConverter.ToUInt32(d, b), BitConverter.ToUInt32(d, b + 4),
                BitConverter.ToUInt16(d, b + 46), BitConverter.ToUInt16(d, b + 48),
                0, 0, d[b + 9], d[b + 10], d[b + 17], d[b + 18], d[b + 19], d[b + 20],
                d[b + 26], d[b + 27], BitConverter.ToUInt16(d, b + 44)));
        }
        return (uid, type, 0, items);
    }

    /// <summary>Using an item sends the equip packet for its uid.</summary>
    public static byte[] Use(uint uid) => SignIn.Equip(uid);

    public static byte[] Wear(uint uid, uint slot) => Action(uid, 4, slot);
    /// <summary>Drop from the bag: action 37.</summary>
    public static byte[] Drop(uint uid) => Action(uid, 37);
    public static byte[] TakeOff(uint uid) => Action(uid, 6);

    /// <summary>Packet 1009: the uid, the parameter, the action type and the
    /// tick count.</summary>
    static byte[] Action(uint uid, uint type, uint param = 0)
    {
        // Everything past offset 16 is always zero.
        byte[] data = new byte[76];
        BitConverter.GetBytes(uid).CopyTo(data, 0);
        BitConverter.GetBytes(param).CopyTo(data, 4);
        BitConverter.GetBytes(type).CopyTo(data, 8);
        BitConverter.GetBytes(Environment.TickCount).CopyTo(data, 12);
        return SignIn.Packet(1009, data);
    }

    /// <summary>Item names from itemtype.txt: id, @@, name, with ~ as a space.</summary>
    public static Dictionary<uint, string> Names(GameFiles files)
    {
        Dictionary<uint, string> names = [];
        string text = Encoding.Latin1.GetString(files.Read("ini/itemtype.txt") ?? []);
        foreach (string row in text.Split('\n'))
        {
            // A limit of 3 keeps the name in c[1] and leaves the rest of the row unsplit in c[2].
            // A repeated id keeps the later name.
            string[] c = row.Split("@@", 3);
            if (c.Length >= 2 && uint.TryParse(c[0], out uint id))
                names[id] = c[1].Replace('~', ' ');
        }
        return names;
    }

    /// <summary>A grid of slots from (X, Y), Cols by Rows, Pitch apart.</summary>
    public readonly record struct Grid(int X, int Y, int Cols, int Rows)
    {
        public int Count => Cols * Rows;

        /// <summary>
        /// % and * bind left to right, giving (k % Cols) * Pitch. For BagGrid, k = 7 is column 2,
        /// row 1, at (114, 71). k is not bounded by Count.
        /// </summary>
        public (int, int) At(int k) => (X + k % Cols * Pitch, Y + k / Cols * Pitch);

        public int Under(int x, int y)
        {
            // Integer division truncates toward zero, so offsets from -1 to -42 would otherwise
            // land in column or row 0.
            if (x < X || y < Y)
                return -1;
            // Under does not test SlotSize, so a point in the 3-pixel gap between slots counts as
            // the slot to its left or above it.
            int col = (x - X) / Pitch;
            int row = (y - Y) / Pitch;
            if (col >= Cols || row >= Rows)
                return -1;
            return row * Cols + col;
        }
    }
}
