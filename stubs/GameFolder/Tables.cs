// Stand-in for the game folder's tables: effects, skills, gear, hits, items, icons, traps, NPCs and strings, for runs and tests (part of stubs/GameFolder).
using System.Text;
using static StubGameFolder.Pictures;

namespace StubGameFolder;

/// <summary>The effect names the tables and maps use, each one an effect of the model index's 3DEffect table.</summary>
static class Fx
{
    public static readonly string Lightning = Named("lightning"), Fire = Named("fire"), Glow = Named("glow"),
        Heal = Named("heal"), Thunder = Named("thunder"), FireWave = Named("firewave"), Hit = Named("hit"),
        Noble = Named("noble"), WeaponGlow = Named("weaponglow"), Teleport = Named("teleport"), Arrow = Named("arrow");

    static string Named(string name) => Models.EffectNames.Contains(name) ? name
        : throw new InvalidOperationException($"the model index has no effect '{name}'");
}

/// <summary>Every table the scene and SelfCheck read besides the model tables: status, flat and ground effects,
/// skills and their ground waves, projectiles, titles, peerage, gear and soul effects, items, hit sparks and
/// delays, ground item icons, traps, terrain NPCs, NPC looks, strings and guild titles, and the shadow.</summary>
static class Tables
{
    /// <summary>The skills (magic types) of the catalog.</summary>
    public const int Thunder = 1000, FireSkill = 1001, HealSkill = 1002;

    /// <summary>Trap graphics MapMagicItem.ini names (the trap packet's graphic).</summary>
    public const int FireTrap = 10, LightningTrap = 12;

    /// <summary>The terrain NPC look (scenery) and the looks npcex.ini turns into NPC looks 20 and 10.</summary>
    public const int StallLook = 30, ExGuardLook = 25, ExClerkLook = 26;

    /// <summary>Status bits with a 3D effect and with a flat picture.</summary>
    public const int GlowBit = 1, LightningBit = 2, FireBit = 3, DizzyBit = 10;

    /// <summary>The items itemtype.txt lists: id, name, price, range.</summary>
    public static readonly (uint Id, string Name, uint Price, int Range)[] Items =
    [
        (130005, "Leather~Armor", 500, 0), (181305, "Blue~Garment", 900, 0), (111003, "Iron~Helmet", 300, 0),
        (410005, "Blade", 400, 1), (420005, "Sword", 450, 1), (560005, "Spear", 800, 2), (500005, "Bow", 700, 10),
        (900005, "Shield", 350, 0), (1088000, "DragonBall", 10000, 0), (723700, "ExpBall", 5000, 0),
        (1000000, "Healing~Potion", 20, 0), (800005, "Armor~Soul", 3000, 0), (800015, "Blade~Soul", 3000, 0),
    ];

    public static void Write(Folder f)
    {
        Effects(f);
        Skills(f);
        Gear(f);
        Hits(f);
        Ground(f);
        Npcs(f);
        Strings(f);
        f.Loose("data/pic/Shadow/simpleShadow.dds", Dds(64, 32, "DXT5", (x, y) =>
        {
            double dx = (x + 0.5 - 32) / 32, dy = (y + 0.5 - 16) / 16, r = dx * dx + dy * dy;
            return C(0, 0, 0, r >= 1 ? 0 : (int)(160 * (1 - r)));
        }));
    }

    /// <summary>StatusEffect.ini (bit, 3D effect, flat picture), effect.ini's flat pictures and their
    /// ani/effect.ani frames, ActionMap3DEffect.ini (ground effects by look, action and terrain), Title.ini and
    /// peerage.ini.</summary>
    static void Effects(Folder f)
    {
        f.Text("ini/StatusEffect.ini", $"""
            //bit 3DEffect 2DEffect
            {GlowBit} {Fx.Glow} NULL
            {LightningBit} {Fx.Lightning} NULL
            {FireBit} {Fx.Fire} Poison
            {DizzyBit} NULL Dizzy

            """);
        f.Text("ini/effect.ini", """
            [Poison]
            AniTitle=PoisonCloud
            FrameInterval=150
            ShowWay=1
            OffsetX=0
            OffsetY=-70
            Delay=0

            [Dizzy]
            AniTitle=DizzyStars
            FrameInterval=100
            ShowWay=1
            OffsetX=0
            OffsetY=-100
            Delay=200

            [Blank]
            FrameInterval=100

            """);
        var ani = new StringBuilder();
        foreach (var (title, n, colour) in new[] { ("PoisonCloud", 3, (90, 200, 60)), ("DizzyStars", 2, (250, 230, 60)) })
        {
            ani.Append($"[{title}]\nFrameAmount={n}\n");
            for (int i = 0; i < n; i++)
            {
                string path = $"data/pic/effect/{title.ToLowerInvariant()}{i}.dds";
                int grow = i * 4;
                f.Archive("data.wdf", path, Dds(32, 32, "DXT5", (x, y) => Blob(20 + grow, 16 + grow, colour)(x - (6 - grow / 2), y - (8 - grow / 2))));
                ani.Append($"Frame{i}={path.Replace('/', '\\')}\n");
            }
            ani.Append('\n');
        }
        f.Text("ani/effect.ani", ani.ToString());

        // keys: (look * 10000 + action) * 1000 + terrain, 999 / 9999 standing for any
        f.Text("ini/ActionMap3DEffect.ini", $"""
            [9990110005]
            Effect={Fx.Glow}
            ShowTime=0

            [9990120005]
            Effect={Fx.Glow}
            ShowTime=1

            [9990121005]
            Effect={Fx.Glow}
            ShowTime=1

            [9999999004]
            Effect={Fx.Hit}
            ShowTime=1

            [120330999]
            Effect={Fx.Lightning}
            ShowTime=0

            """);
        f.Text("ini/Title.ini", $"""
            [1]
            Name=Hero
            3DEffect={Fx.Glow}

            [2]
            Name=Champion
            3DEffect={Fx.Noble}

            [3]
            Name=Plain
            3DEffect=

            """);
        // sections by rank * 10 + sex (1 man, 2 woman)
        var peerage = new StringBuilder();
        foreach (var (rank, name) in new[] { (1, "Knight"), (2, "Baron"), (3, "Earl") })
            for (int sex = 1; sex <= 2; sex++)
                peerage.Append($"[{rank}{sex}]\nName={name}\nIcon64={name}{(sex == 1 ? "" : "ess")}64\nStatusIconEffect={(rank == 1 ? "" : Fx.Noble)}\n\n");
        f.Text("ini/peerage.ini", peerage.ToString());
    }

    /// <summary>MagicEffect.ini (sections skill * 10 + level; a level's section falls back to level 0's), the
    /// ground waves in ini/tme, and the traps of MapMagicItem.ini.</summary>
    static void Skills(Folder f)
    {
        f.Text("ini/MagicEffect.ini", $"""
            [{Thunder * 10}]
            Xp=0
            ActOfAttacker=401
            ClientRepresent=2
            Role3DEffectOfAttaker={Fx.Glow}
            TraceEffect={Fx.Thunder}
            Role3DEffectOfTarget={Fx.Lightning}
            Role3DEffectOfTargetMiss={Fx.Hit}
            DelayOfTarget3DEffect=300

            [{Thunder * 10 + 1}]
            Role3DEffectOfTarget={Fx.Thunder}
            TraceEffect=

            [{FireSkill * 10}]
            Xp=2
            ActOfAttacker=402
            ClientRepresent=3
            Role3DEffectOfAttaker={Fx.Glow}
            Role3DEffectOfTarget={Fx.Fire}
            DelayOfTarget3DEffect=500
            TerrainEffect=firewave.tme

            [{HealSkill * 10}]
            Xp=1
            ActOfAttacker=0
            ClientRepresent=0
            Role3DEffectOfTarget={Fx.Heal}
            DelayOfTarget3DEffect=0

            """);
        // a wave of five flames walking out 1, 2 ... steps from the caster; the traps loop their own
        f.Loose("ini/tme/firewave.tme", Tme([.. Enumerable.Range(0, 5).Select(i => (Fx.FireWave, i * 120, 60, (i + 1) * 32))]));
        f.Loose("ini/tme/firetrap.tme", Tme((Fx.Fire, 0, 0, 0), (Fx.Glow, 200, 100, 0)));
        f.Loose("ini/tme/lightningtrap.tme", Tme((Fx.Lightning, 0, 0, 0)));
        f.Text("ini/MapMagicItem.ini", $"""
            [Type{FireTrap}]
            Name=FireTrap
            Last=firetrap.tme

            [Type{LightningTrap}]
            Name=LightningTrap
            Last=lightningtrap.tme

            """);
        // projectiles by bow / 10 * 10 + 9 and the other hand's item; the last row is the fallback
        f.Text("ini/3DFlyingObj.ini", $"""
            [500009.0]
            SimpleObjID={Models.ArrowObject}
            EffectIndex={Fx.Arrow}
            TargetEffect={Fx.Hit}

            [999999.1050000]
            SimpleObjID={Models.ArrowObject}
            EffectIndex=NULL
            TargetEffect=NULL

            """);
    }

    /// <summary>A .tme wave: a count, then per effect a 128-byte name, the start, a random spread and the
    /// distance (in ms, 32 a step) along the way, and a spare word.</summary>
    static byte[] Tme(params (string Name, int Start, int Spread, int Distance)[] rows)
    {
        var o = new MemoryStream();
        var w = new BinaryWriter(o);
        w.Write(rows.Length);
        foreach (var r in rows) { w.Write(Maps.Fixed(r.Name, 128)); w.Write(r.Start); w.Write(r.Spread); w.Write(r.Distance); w.Write(0); }
        return o.ToArray();
    }

    /// <summary>The three Action3DEffect tables (look.action.quality.plus=effect, 999 / 9999 for any), the
    /// soul parts, the actions that hide the armour's soul, and itemtype.txt.</summary>
    static void Gear(Folder f)
    {
        f.Text("ini/Action3DEffect.ini", $"""
            // weapons are looked up with look 0, armour with the body's number
            999.9999.410.5={Fx.WeaponGlow}
            999.9999.560.5={Fx.WeaponGlow}
            1.100.130.0={Fx.Glow}

            """);
        f.Text("ini/Action3DEffect1.ini", $"""
            ; the swing's spark
            999.401.410.5={Fx.Hit}
            999.403.560.5={Fx.Hit}

            """);
        f.Text("ini/Action3DEffect2.ini", $"""
            999.9999.130.0={Fx.Glow}~armour

            """);
        f.Text("ini/SoulPart.ini", """
            800005=130005
            800015=410005

            """);
        f.Text("ini/NoArmorSoulEffectAction.ini", "330 915 916 917\n");
        // @@-separated columns: 0 id, 1 name, 12 price, 32 range; the last one a description
        var items = new StringBuilder();
        foreach (var (id, name, price, range) in Items)
        {
            var c = Enumerable.Repeat("0", 35).ToArray();
            c[0] = id.ToString(); c[1] = name; c[12] = price.ToString(); c[32] = range.ToString(); c[34] = name + "~of~the~stand-in";
            items.Append(string.Join("@@", c)).Append('\n');
        }
        f.Text("ini/itemtype.txt", items.ToString());
    }

    /// <summary>WeaponEffect.ini (hit and block sparks by weapon kind, four rows each in this order) and
    /// ActionDelay.ini (wound, block and die delays by direction, distance, look, weapon kind and action).</summary>
    static void Hits(Folder f)
    {
        var fx = new StringBuilder();
        foreach (int kind in new[] { 0, 410, 420, 560, 500, 741, 700 })
            fx.Append($"[{kind}]\nHitEffect={Fx.Hit}\nHitSound=sound/hit{kind}.wav\nBlkEffect={(kind == 500 ? "none" : Fx.Glow)}\nBlkSound=sound/block.wav\n\n");
        f.Text("ini/WeaponEffect.ini", fx.ToString());
        var delays = new StringBuilder();
        for (int dir = 0; dir < 8; dir++)
            for (int look = 1; look <= 4; look++)
                foreach (int kind in new[] { 0, 410 })
                    for (int action = 401; action <= 404; action++)
                    {
                        long key = ((dir * 10L + 1) * 10 + look) * 1000L * 10000 + kind * 10000L + action;
                        delays.Append($"[{key}]\nWoundDelay={150 + dir * 10}\nBlockDelay={120 + action % 10 * 20}\nDieDelay={400 + look * 10}\n\n");
                    }
        f.Text("ini/ActionDelay.ini", delays.ToString());
    }

    /// <summary>The ground item icons of ani/MapItemIcon.Ani (pictures only in the extra pack) and its
    /// coloured key form.</summary>
    static void Ground(Folder f)
    {
        var ani = new StringBuilder();
        (uint Key, int Frames, (int, int, int) Colour)[] icons =
            [(1088000, 2, (250, 160, 30)), (723700, 1, (120, 200, 250)), (3130005, 1, (150, 100, 60)), (410005, 1, (200, 200, 210)), (1000000, 1, (230, 40, 40))];
        foreach (var (key, frames, colour) in icons)
        {
            ani.Append($"[{key}]\nFrameAmount={frames}\n");
            for (int i = 0; i < frames; i++)
            {
                string path = $"icon/mapitem/{key}_{i}.dds";
                int size = 24 + i * 4;
                f.Pack(path, Dds(size, size, i == 0 ? "DXT1" : "DXT5", Blob(size, size * 2 / 3, colour)));
                ani.Append($"Frame{i}={path}\n");
            }
            ani.Append('\n');
        }
        f.Text("ani/MapItemIcon.Ani", ani.ToString());
    }

    /// <summary>terrainnpc.ini (the scene a terrain NPC stands as, per direction) and npcex.ini (the whole
    /// look a kind-10 NPC is drawn with).</summary>
    static void Npcs(Folder f)
    {
        f.Text("ini/terrainnpc.ini", $"""
            [NpcType{StallLook}]
            Dir0=map/scene/stall.scene
            Dir2=map/scene/stall2.scene

            """);
        f.Text("ini/npcex.ini", $"""
            [NpcType{ExGuardLook}]
            Look0=200

            [NpcType{ExClerkLook}]
            Look0=104

            """);
    }

    /// <summary>StrRes.ini and Cn_Res.ini (key=text lines) and synmembertitle.ini (rank and title, ~ for a
    /// space, in [Type0]).</summary>
    static void Strings(Folder f)
    {
        f.Text("ini/StrRes.ini", """
            100123=Shop
            100124='s Booth

            """);
        f.Text("ini/Cn_Res.ini", """
            STR_FAMILY_RANK_MEMBER=Member
            STR_FAMILY_RANK_LEADER=Clan Leader

            """);
        f.Text("ini/synmembertitle.ini", """
            [Type0]
            1000 Guild~Leader
            990 Deputy~Leader
            50 Member

            [Type1]
            1000 Leader

            """);
    }
}
