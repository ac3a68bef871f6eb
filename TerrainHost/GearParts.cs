namespace TerrainHost;

/// The gear parts a body shows, decoded from its equipment record, together
/// with the ids shown for each slot.
internal sealed class GearParts
{
    public uint ShownArmor;
    public uint ShownHelmet;
    public uint ShownR;
    public uint ShownL;

    /// <summary>The weapon kind that both the effect lookup and the delay lookup key on,
    /// resolved from the stored weapon parts.</summary>
    public uint WeaponKind()
    {
        // A missing part comes back as the default Part, so its id reads as 0.
        uint leftId = Parts.FirstOrDefault(p => p.Name == "l_weapon").Stored;
        uint rightId = Parts.FirstOrDefault(p => p.Name == "r_weapon").Stored;
        // This is the thousands group of the left id. A value of 370 or 500 there marks a
        // two-handed weapon held on the left.
        uint leftGroup = leftId / 1000 % 1000;
        bool twoHandedLeft = leftGroup == 370 || leftGroup == 500;
        uint weapon = twoHandedLeft ? leftId : rightId;
        // A right id whose ten-thousands value is 105 is the accessory. Otherwise the left id
        // takes that place.
        uint acc = rightId / 10000 == 105 ? rightId : leftId;
        // With no weapon, the result is 700 when an accessory exists and 0 when nothing is held.
        if (weapon == 0)      return acc == 0 ? 0u : 700;
        if (acc == 0)         return weapon % 1000000 / 1000;
        uint accKind = acc % 1000000 / 1000;
        uint weaponGroup = weapon % 1000000 / 1000;
        if (accKind == 601 || weaponGroup == 601) return 672;
        if (accKind == 610 || weaponGroup == 610) return 673;
        uint accClass = acc % 1000000 / 100000;
        // Example: weapon 410123 gives 41 + 700 = 741.
        if (accClass == 9 || leftGroup == 380)
            return weapon % 1000000 / 10000 + 700;
        // Example: accessory 421000 and weapon 410123 give 2 + (1 + 60) * 10 = 612.
        if (accClass == 4 || accKind == 360)
            return acc % 100000 / 10000 + (weapon % 100000 / 10000 + 60) * 10;
        if (weapon / 1000 == 500) return 500;
        if (weapon / 1000 == 370) return 370;
        return 0;
    }

    /// Every part that can show for the body, in draw order, plus the shown id
    /// per slot.
    public static GearParts From(byte[] d, GearBook book, int body)
    {
        // Ids in the 105 range keep every digit; all other ids drop the digits above the millions.
        uint Kept(uint id) => id / 10000 == 105 ? id : id % 1000000;
        // A field past the end of the record reads as 0, so a short record gives empty slots
        // instead of throwing.
        uint Word(int at) => d.Length < at + 4 ? 0 : BitConverter.ToUInt32(d, at);
        uint head = Word(38), top = Word(42), gauntlet = Word(46), weaponL = Word(50), weaponR = Word(54),
             soulL = Word(58), soulR = Word(62);
        ushort styleExtend = d.Length >= 80 ? BitConverter.ToUInt16(d, 78) : (ushort)0;
        uint helmetCostumeId = Word(176), armourCostumeId = Word(180), accessoryL = Word(184), accessoryR = Word(188);

        var g = new GearParts();
        var items = new List<Part>();
        // Model ids carry the body in the millions, so body times a million must fit in an int.
        uint bodyBase = (uint)(body * 1000000);

        // The body part is built from the top, or the gauntlet when there is no top.
        uint cloth = top != 0 ? top : gauntlet;
        uint clothSoul = top == 0 && book.IsItem(armourCostumeId) ? armourCostumeId : 0;
        g.ShownArmor = clothSoul != 0 ? book.SoulPart(clothSoul) : gauntlet;
        // Example: body 3 and cloth 130205 store 3130200, because the last digit is dropped.
        if (cloth != 0)
            items.Add(new Part("body", "", bodyBase + cloth % 1000000 / 10 * 10, clothSoul));

        // This is true when the ten-thousands pair is 19, and it hides the helmet.
        bool hidesHelmet = cloth / 10000 % 100 == 19;
        uint headKind = head % 1000000 / 1000;
        // For these head kinds show is 0, so neither the head nor its slot id is shown.
        uint show = hidesHelmet || headKind is >= 141 and <= 143 or >= 177 and <= 178 or 117 or 118 or 123 ? 0u : head;
        // Kind 119 keeps its last digit. With no shown head, a nonzero styleExtend still draws a
        // helmet at bodyBase + 119000 + styleExtend.
        uint helmet = show != 0
            ? bodyBase + (headKind == 119 ? head % 1000000 : head % 1000000 / 10 * 10)
            : styleExtend != 0 ? bodyBase + 119000u + styleExtend : 0;
        uint helmetCostume = book.IsItem(helmetCostumeId) ? helmetCostumeId : 0u;
        if (helmet != 0)
            items.Add(new Part("armet", "v_armet", helmet, helmetCostume));
        // The costume's soul part replaces the slot id only while the head itself shows.
        g.ShownHelmet = show != 0 && helmetCostume != 0 ? book.SoulPart(helmetCostume) : show;

        (uint w, uint a) left = Fits(weaponL, soulL) ? (soulL, 0) : (weaponL, accessoryL);
        (uint w, uint a) right = Fits(weaponR, soulR) ? (soulR, 0) : (weaponR, accessoryR);
        (g.ShownL, g.ShownR) = (Soul(left), Soul(right));

        // Two-handed kinds are held on the left; everything else on the right.
        uint kind = right.w % 1000000 / 1000;
        bool twoHanded = kind == 370 || kind == 500;
        // When two-handed, the right-slot weapon draws as l_weapon, and only a 105-range left id
        // draws on the right.
        if (twoHanded)
        {
            items.Add(new Part("l_weapon", "v_l_weapon", Kept(right.w), right.a));
            if (left.w / 10000 == 105) items.Add(new Part("r_weapon", "v_r_weapon", left.w, 0));
        }
        else
        {
            if (right.w != 0) items.Add(new Part("r_weapon", "v_r_weapon", Kept(right.w), right.a));
            // A 105-range left id is dropped when the right hand is not two-handed.
            if (left.w != 0 && left.w / 10000 != 105)
                items.Add(new Part("l_weapon", "v_l_weapon", Kept(left.w), left.a));
        }
        // Every name is in Order, and OrderBy is stable, so parts sort by draw order.
        g.Parts = items.OrderBy(p => Array.IndexOf(Order, p.Name)).ToArray();
        return g;

        static bool Fits(uint weapon, uint acc)
        {
            // The soul replaces the weapon only when the pairing below holds. Otherwise the weapon
            // stays and takes the other soul field as its accessory.
            if (weapon == 0 || acc == 0) return false;
            int kind = Kind(weapon);
            if (kind is < 4 or > 6) return false;
            return Kind(acc) switch
            {
                15 => kind == 4,
                16 => kind == 5 && weapon % 100000 / 1000 != 0,
                17 => kind == 5 && weapon % 100000 / 1000 == 0,
                18 => kind == 6,
                _ => false,
            };
        }

        // Named thousands groups are checked first. Other ids fall back to the hundred-thousands
        // value, and -1 means no known kind.
        static int Kind(uint id)
        {
            switch (id % 1000000 / 1000)
            {
                case 123: return 1;
                // Group 300 counts only when the last digit is 0. Other 300 ids fall through to
                // the fallback.
                case 300 when id % 10 == 0: return 14;
                case 601: return 4;
                case 201: case 202: return 12;
                case 350: return 16;
                case 360: return 15;
                case 370: return 17;
                case 380: return 18;
            }
            return (id % 1000000 / 100000) switch
            {
                4 or 6 => 4,
                5 => 5,
                9 => 6,
                7 => 9,
                _ => -1,
            };
        }

        // A pair with no accessory, or with a 105-range id, shows as itself. Otherwise the
        // accessory's soul part is shown.
        uint Soul((uint soul, uint acc) w) =>
            w.acc == 0 || w.soul / 10000 == 105 ? w.soul : book.SoulPart(w.acc);
    }

    // The draw order of the parts.
    private static readonly string[] Order = ["body", "armet", "r_weapon", "l_weapon"];

    /// The item part one id draws as: name, point and stored model id.
    public readonly record struct Part(string Name, string Point, uint Stored, uint Soul);

    public Part[] Parts = [];

    /// <summary>The effect runs of each gear part, keyed by part name, and the
    /// action and frame they were last resolved against.</summary>
    public int LastAction = -1, LastFrame = -1;
    public readonly Dictionary<string, List<EffectRun>> Fx = new();
}
