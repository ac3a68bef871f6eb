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
        Part l = Parts.FirstOrDefault(p => p.Name == "l_weapon");
        uint leftId = l.Stored;
        Part r = Parts.FirstOrDefault(p => p.Name == "r_weapon");
        uint rightId = r.Stored;
        // This is the thousands group of the left id. A value of 370 or 500 there marks a
        // two-handed weapon held on the left.
        uint cast = leftId / 1000 % 1000;
        bool leftCasted = cast == 370 || cast == 500;
        uint weapon = leftCasted ? leftId : rightId;
        // A right id whose ten-thousands value is 105 is the accessory. Otherwise the left id
        // takes that place.
        uint acc = rightId / 10000 == 105 ? rightId : leftId;
        // With no weapon, the result is 700 when an accessory exists and 0 when nothing is held.
        if (weapon == 0)      return acc == 0 ? 0u : 700;
        if (acc == 0)         return weapon % 1000000 / 1000;
        uint accKind = acc % 1000000 / 1000;
        uint weaponCast = weapon % 1000000 / 1000;
        if (accKind == 601 || weaponCast == 601) return 672;
        if (accKind == 610 || weaponCast == 610) return 673;
        uint id = acc % 1000000 / 100000;
        // Example: weapon 410123 gives 41 + 700 = 741.
        if (id == 9 || cast == 380)
            return weapon % 1000000 / 10000 + 700;
        // Example: accessory 421000 and weapon 410123 give 2 + (1 + 60) * 10 = 612.
        if (id == 4 || accKind == 360)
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
        uint h(int at) => d.Length < at + 4 ? 0 : BitConverter.ToUInt32(d, at);
        uint head = h(38), top = h(42), gauntlet = h(46), weaponL = h(50), weaponR = h(54),
             soulL = h(58), soulR = h(62);
        ushort styleExtend = d.Length >= 80 ? BitConverter.ToUInt16(d, 78) : (ushort)0;
        uint UpperBody = h(176), LowerBody = h(180), HelmetSoul = h(184), BodysoulId = h(188);

        var g = new GearParts();
        var items = new List<Part>();
        // Model ids carry the body in the millions, so body times a million must fit in an int.
        uint Base = (uint)(body * 1000000);

        // The body part is built from the top, or the gauntlet when there is no top.
        uint cloth = top != 0 ? top : gauntlet;
        uint clothSoul = top == 0 && book.IsItem(LowerBody) ? LowerBody : 0;
        g.ShownArmor = clothSoul != 0 ? book.SoulPart(clothSoul) : gauntlet;
        // Example: body 3 and cloth 130205 store 3130200, because the last digit is dropped.
        if (cloth != 0)
            items.Add(new Part("body", "", Base + cloth % 1000000 / 10 * 10, clothSoul));

        // This is true when the ten-thousands pair is 19, and it hides the helmet.
        bool top40 = cloth / 10000 % 100 == 19;
        uint hk = head % 1000000 / 1000;
        // For these head kinds show is 0, so neither the head nor its slot id is shown.
        uint show = top40 || hk is >= 141 and <= 143 or >= 177 and <= 178 or 117 or 118 or 123 ? 0u : head;
        // Kind 119 keeps its last digit. With no shown head, a nonzero styleExtend still draws a
        // helmet at Base + 119000 + styleExtend.
        uint fx = show != 0
            ? Base + (hk == 119 ? head % 1000000 : head % 1000000 / 10 * 10)
            : styleExtend != 0 ? Base + 119000u + styleExtend : 0;
        uint HelmetCostume = book.IsItem(UpperBody) ? UpperBody : 0u;
        if (fx != 0)
            items.Add(new Part("armet", "v_armet", fx, HelmetCostume));
        // The costume's soul part replaces the slot id only while the head itself shows.
        g.ShownHelmet = show != 0 && HelmetCostume != 0 ? book.SoulPart(HelmetCostume) : show;

        (uint w, uint a) base_ = Fits(weaponL, soulL) ? (soulL, 0) : (weaponL, HelmetSoul);
        (uint w, uint a) extend = Fits(weaponR, soulR) ? (soulR, 0) : (weaponR, BodysoulId);
        (g.ShownL, g.ShownR) = (Soul(base_), Soul(extend));

        // Two-handed kinds are held on the left; everything else on the right.
        uint kind = extend.w % 1000000 / 1000;
        bool hands = kind == 370 || kind == 500;
        // When two-handed, the right-slot weapon draws as l_weapon, and only a 105-range left id
        // draws on the right.
        if (hands)
        {
            items.Add(new Part("l_weapon", "v_l_weapon", Kept(extend.w), extend.a));
            if (base_.w / 10000 == 105) items.Add(new Part("r_weapon", "v_r_weapon", base_.w, 0));
        }
        else
        {
            if (extend.w != 0) items.Add(new Part("r_weapon", "v_r_weapon", Kept(extend.w), extend.a));
            // A 105-range left id is dropped when the right hand is not two-handed.
            if (base_.w != 0 && base_.w / 10000 != 105)
                items.Add(new Part("l_weapon", "v_l_weapon", Kept(base_.w), base_.a));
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
