namespace ZALBENEX;

/// <summary>
/// The character window (dialog 131, 'character', x=0 y=65) with its
/// equipment slots. Battle power is recomputed here from the worn set.
/// </summary>
public static class Character
{
    public const int PanelX = 43, PanelY = 54;      // OpenHole_EquipInBG rect
    public const uint HammerPicture = 0xDC0E6EB7;

    /// <summary>
    /// Takes coordinates relative to the inner panel and shifts them by PanelX/PanelY, so P(1672,
    /// 153, 8, ...) lands at window (196, 62).
    /// </summary>
    static Hud.Control P(int id, int x, int y, int w, int h, string name)
        => new(id, PanelX + x, PanelY + y, w, h, "", name);

    /// <summary>Battle power over the equipped items.</summary>
    public static uint BattlePower(int level, int rank, int reborns, IEnumerable<ItemInfo> worn)
    {
        // Base score before gear: level 100, rank 3 and 2 reborns give 100 + 3 + 10 = 113. The
        // uint cast wraps if the sum is negative.
        uint power = (uint)(level + rank + reborns * 5);
        // Places 0, 9, 15 and 16 add nothing, nor does any place above 20 or an item at zero
        // durability.
        foreach(var item in worn)
            if(item.Place is not (0 or 9 or >= 15 and <= 16) && item.Place <= 20 && item.Durability != 0)
            {
                uint quality = (item.Id % 10) switch
                {
                    9 => 4, 8 => 3, 7 => 2, 6 => 1, _ => 0,
                };
                // A socket value ending in 3 counts 2 and any other non-zero socket counts 1. An
                // empty socket (0) counts nothing.
                if(item.Socket1 != 0) quality += item.Socket1 % 10 == 3 ? 2u : 1u;
                if(item.Socket2 != 0) quality += item.Socket2 % 10 == 3 ? 2u : 1u;
                // Each plus adds one.
                quality += item.Plus;
                // A 421xxx item in place 4 doubles everything summed so far for it, sockets and
                // plus included.
                if(item.Place == 4 && item.Id / 1000 == 421) quality *= 2;
                power += quality;
            }
        return power;
    }

    /// <summary>The wire slot for a buffer control: 5 (left hand) for a
    /// 4xxxxx/6xxxxx item in the left-hand control of a class 10-15 hero
    /// (except the 421xxx items), otherwise 0.</summary>
    public static uint AskSlot(int control, uint itemId, int heroClass)
        => control == 1675 && heroClass is >= 10 and <= 15 && itemId is >= 410003 and <= 613439
            && itemId / 100000 is 4 or 6
        && itemId / 1000 != 421
            ? 5u : 0u;

    /// <summary>The equip place of an item id (0 if it is not worn).</summary>
    public static byte PlaceOf(uint id) => id switch
    {
        130155 or 131155 or 133155 or 134155
        or >= 137000 and <= 137070 => 9,
        >= 111003 and <= 118999
        or >= 123000 and <= 123309 or >= 141003 and <= 145339 => 1,
        >= 120001 and <= 121269 => 2,
        >= 130003 and <= 139999 => 3,
        >= 150000 and <= 152279 => 6,
        >= 160013 and <= 160249 => 8,
        >= 410003 and <= 613439 => 4,
        >= 900000 and <= 900999 => 5,
        >= 1050000 and <= 1051000 => 5,
        >= 201003 and <= 201009 => 10,
        >= 181000 and <= 199999 => 9,
        >= 202003 and <= 202009 => 11,
        300000 => 12,
        >= 350001 and <= 380150 => 15,
        >= 2100025 and <= 2100095 => 7,
        _ => 0,
    };

    /// <summary>The peerage icon name of a rank in the sex column
    /// (ini/peerage.ini, section rank + 1/2, key Icon64).</summary>
    public static string NobilityIcon(GameFiles files, int rank, bool woman)
    {
        // The file is read and parsed on every call. A missing file parses as empty, so the lookup
        // yields null.
        var ini = Ini.Parse(files.Read("ini/peerage.ini") ?? []);
        // The section name is the rank followed by 1 for a man or 2 for a woman, so rank 3 for a
        // woman reads section "32". An absent section or key gives null.
        return ini.TryGetValue($"{rank}{(woman ? 2 : 1)}", out var peerage)
            && peerage.TryGetValue("Icon64", out var pack) ? pack.Trim() : null;
    }

    /// <summary>The entry with the given id of a countable tmp pack
    /// (u32 count, count x {u32 id,u32 size, file}).</summary>
    public static byte[] PackEntry(byte[] pack, uint id)
    {
        if(pack == null || pack.Length < 4) return null;
        uint count = BitConverter.ToUInt32(pack, 0);
        long o = 4;
        // Stops once an 8-byte entry header no longer fits, whatever the count says. With entries
        // {7, size 3} then {9, size 5}, the second header sits at 4 + 8 + 3 = 15 and its data at
        // 23..28.
        for(uint i = 0; i < count && o + 8 <= pack.Length; i++)
        {
            uint entry = BitConverter.ToUInt32(pack, (int)o), size = BitConverter.ToUInt32(pack, (int)o + 4);
            // An entry whose size runs past the end ends the search with null. The long arithmetic
            // keeps a large size from wrapping.
            if(o + 8 + size > pack.Length) return null;
            // The first entry with the id wins, and the range copies its bytes into a new array.
            if(entry == id) return pack[(int)(o + 8)..(int)(o + 8 + size)];
            o += 8 + size;
        }
        return null;
    }

    /// <summary>The nobility code of a record: the third space-separated
    /// number of its text field, or null.</summary>
    public static int? ReadNobility(byte[] d)
    {
        // Only these records are read: at least 34 bytes, a u32 of 3 at offset 4, a non-zero byte
        // at 32, and a text of d[33] bytes at 34 that fits.
        if(d.Length < 34 || BitConverter.ToUInt32(d, 4) != 3 || d[32] < 1
            || 34 + d[33] > d.Length) return null;
        var p = System.Text.Encoding.ASCII.GetString(d, 34, d[33]).Split(' ',
            StringSplitOptions.RemoveEmptyEntries);
        // "5 0 7" gives 7. Fewer than three numbers, or a non-numeric third, yields null.
        return p.Length >= 3 && int.TryParse(p[2], out int n) ? n : null;
    }

    public static readonly GuiWindow Window = new(131, "character", 0, 65, 262, 500,
        [ // back card: equip background, inner panel and frame
            new("OpenHole_EquipOutBG", 0, 0, 512),
            new("OpenHole_EquipInBG", 0, 0, 512, PanelX, PanelY),
            new("Image160", 0, 0, 64, 98, 300),
        ],
        [
            new(1464, 0, 0, 118, 60, "", "Battle Power"),
            new(1504, 0, 112, 37, 37, "Check61", "Attributes"),
            new(1506, 0, 170, 37, 37, "Check64", "Equipment"),
            new(1028, 0, 228, 37, 37, "Check65", "Skills"),
            new(1505, 0, 289, 37, 37, "Check63", "Weapon skills"),
            new(1027, 239, 38, 13, 13, "Button5", "X"),
            new(1667, 75, 380, 63, 20, "Button4", "Help"),
            new(1029, 168, 380, 63, 20, "Button3", "Close"),
            // the equipment buffers, placed on the inner panel
            P(1566, 5, 25, 40, 50, "nobility"),
            P(1619, 52, 4, 60, 40, "name"),
            P(1672, 153, 8, 40, 40, "head"),
            P(1674, 153, 57, 40, 40, "necklace"),
            P(1677, 154, 113, 38, 38, "right hand"),
            P(1682, 154, 154, 38, 38, "right weapon coat"),
            P(1678, 153, 208, 40, 40, "armour"),
            P(1680, 153, 248, 40, 40, "garment"),
            P(1673, 7, 98, 40, 40, "ring"),
            P(1679, 7, 148, 40, 40, "bottle"),
            P(1676, 7, 198, 40, 40, "boots"),
            P(1675, 55, 246, 40, 40, "left hand"),
            P(1681, 95, 246, 40, 40, "left weapon coat"),
        ]);

    /// <summary>The equip register for each worn buffer control.</summary>
    public static readonly Dictionary<int, byte> Slots = new()
    {
        [1672] = 1, [1674] = 2, [1678] = 3, [1677] = 4, [1675] = 5,
        [1673] = 6, [1679] = 7, [1676] = 8, [1680] = 9, [1682] = 15, [1681] = 16,
    };

    /// <summary>
    /// The tab controls in top-to-bottom order.
    /// </summary>
    public static readonly int[] Tabs = [1504, 1506, 1028, 1505];
}
