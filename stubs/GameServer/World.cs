// Stand-in for the game's server, for runs and tests: the world it serves. The world file
// (settings, see world.ini) names the accounts, the watched hero, the characters, NPCs, ground
// items, traps and skills and what each does; this class keeps their state as it changes and
// builds every packet from that state.
namespace StubGameServer;

using System.Globalization;
using ZALBENEX;

/// <summary>Something a viewer can have in view: a character, NPC, ground item or trap.</summary>
internal abstract class Thing
{
    public uint Id;
    public uint Map;
    public int X, Y;
    /// <summary>False while it is out of the world (left, lifted, a trap switched off).</summary>
    public abstract bool Present { get; }
    /// <summary>What makes a viewer's scene show it.</summary>
    public abstract IEnumerable<byte[]> Spawn();
    /// <summary>What takes it off a viewer's scene.</summary>
    public virtual byte[] Removal() => Wire.Action(Id, SignIn.RemoveEntity);
}

/// <summary>A character or NPC and what it does.</summary>
internal sealed class Being : Thing
{
    public bool Npc;
    public string Name = "";
    public uint HomeMap;
    public int HomeX, HomeY;
    /// <summary>The place it roams around now: home, or the other place after a teleport.</summary>
    public uint AnchorMap;
    public int AnchorX, AnchorY;
    public (uint Map, int X, int Y)? Away;
    public int Facing, Pose, Level;
    public uint Look, Mesh, Transform;
    public ushort Hair, NpcKind, GuildId, Title;
    public uint Noble;
    public string Guild = "";
    public int Health, MaxHealth, Mana;
    public uint Helmet, Armor, Garment, Right, Left;
    public readonly uint[] Status = new uint[4];
    public int[] Statuses = [], Poses = [];
    public uint[] Skills = [], Drops = [];
    public string[] Effects = [], Does = [];
    public int Every = 1500, Roam = 8;
    public long NextAct;
    public bool Dead, Gone;

    public override bool Present => !Gone;

    public override IEnumerable<byte[]> Spawn()
    {
        if (Npc) { yield return Wire.Npc(this); yield break; }
        yield return Wire.Spawn(this);
        // the guild's name follows its id, as the scene keeps names by guild id
        if (GuildId != 0) yield return Wire.GuildName(GuildId, Guild);
    }
}

internal sealed class Item : Thing
{
    public uint Type;
    public ushort Colour;
    public override bool Present => true;
    public override IEnumerable<byte[]> Spawn() { yield return Wire.Ground(this, 1); }
}

/// <summary>A trap that is set for <see cref="On"/> ms, then cleared for <see cref="Off"/> ms.</summary>
internal sealed class Trap : Thing
{
    public uint Graphic;
    public int On = 4000, Off = 3000;
    public bool Set;
    public long Flip;
    public override bool Present => Set;
    public override IEnumerable<byte[]> Spawn() { yield return Wire.Trap(this, 10); }
    public override byte[] Removal() => Wire.Trap(this, 12);
}

internal sealed record Account(string Name, string Password, uint Character, bool Banned, string Refuse);

/// <summary>How a skill picks its targets: one in range, all around a spot, or a heal.</summary>
internal sealed record Skill(uint Type, string Aim, int Power, int Range, int Level);

/// <summary>One connection's view of the world around the character it follows.</summary>
internal sealed class Viewer
{
    public uint Follow;
    /// <summary>Views are kept up to date only once the viewer has entered (the 74 answer).</summary>
    public bool Seeing;
    public bool Dead;
    public readonly HashSet<uint> Known = new();
    public required Action<byte[]> Write;
    public required Action Close;

    public void Send(byte[] packet)
    {
        if (Dead) return;
        // A viewer that cannot take a packet is dropped rather than stopping the world.
        try { Write(packet); }
        catch (Exception) { Dead = true; Close(); }
    }
}

internal sealed class World
{
    public readonly object Gate = new();
    public readonly Dictionary<uint, Thing> Things = new();
    public readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<uint, Skill> Skills = new();
    public readonly List<Viewer> Viewers = new();
    public readonly Dictionary<uint, GameMap> Maps = new();
    public uint Hero;
    public bool Watchers = true;
    public string Greeting = "";
    public int StepMs = 250, View = 18;

    /// <summary>What a character can be told to do under 'does'.</summary>
    private static readonly string[] Acts = ["walk", "run", "jump", "dash", "turn", "pose", "swing", "shoot", "cast",
        "status", "look", "level", "effect", "drop", "lift", "leave", "teleport"];

    private readonly List<(long Due, Action Do)> _later = new();
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    private readonly Random _random = new();
    private uint _nextId;

    public long Now => _clock.ElapsedMilliseconds;

    /// <summary>Reads the world file and the maps its places name from the game folder.</summary>
    public static World Load(string worldFile, string gameDir)
    {
        var ini = Ini.Parse(File.ReadAllBytes(worldFile));
        var w = new World();
        var top = ini.GetValueOrDefault("world") ?? new();
        w.Hero = UInt(top, "hero");
        w.Watchers = !top.TryGetValue("watchers", out var watchers) || !IsNo(watchers);
        w.Greeting = top.GetValueOrDefault("greeting", "");
        w.StepMs = Math.Max(20, Int(top, "step", 250));
        w.View = Int(top, "view", 18);
        foreach (var (heading, s) in ini)
        {
            var parts = heading.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length != 2) continue;
            string what = parts[0].ToLowerInvariant(), name = parts[1];
            if (what == "account")
                w.Accounts[name] = new Account(name, s.GetValueOrDefault("password", ""), UInt(s, "character"),
                    IsYes(s.GetValueOrDefault("banned", "")), s.GetValueOrDefault("refuse", ""));
            else if (what == "skill")
                w.Skills[Number(name)] = new Skill(Number(name), s.GetValueOrDefault("aim", "one").ToLowerInvariant(),
                    Int(s, "power", 30), Int(s, "range", 8), Int(s, "level", 0));
            else if (what is "character" or "npc") w.Add(ReadBeing(Number(name), what == "npc", s));
            else if (what == "item")
            {
                var (map, x, y) = Place(s, "cell");
                w.Add(new Item { Id = Number(name), Type = UInt(s, "type"), Colour = (ushort)Int(s, "colour", 3), Map = map, X = x, Y = y });
            }
            else if (what == "trap")
            {
                var (map, x, y) = Place(s, "cell");
                w.Add(new Trap { Id = Number(name), Graphic = UInt(s, "type"), On = Int(s, "on", 4000), Off = Int(s, "off", 3000),
                    Set = true, Map = map, X = x, Y = y });
            }
        }
        if (w.Things.GetValueOrDefault(w.Hero) is not Being { Npc: false })
            throw new InvalidDataException($"{worldFile}: [world] hero = {w.Hero} names no character");
        using var files = new GameFiles(gameDir);
        foreach (var map in w.Things.Values.SelectMany(t => t is Being { Away: { } a } ? new[] { t.Map, a.Map } : [t.Map]).Distinct())
            w.Maps[map] = GameMap.Load(files, map);
        foreach (var t in w.Things.Values)
        {
            if (!w.Maps[t.Map].Walkable(t.X, t.Y) && t is Being)
                throw new InvalidDataException($"{worldFile}: {t.Id} stands on {t.X},{t.Y}, which is not walkable on map {t.Map}");
            if (t is Trap trap) trap.Flip = trap.On;
            if (t is not Being b) continue;
            b.NextAct = w._random.Next(b.Every);
            // A word the world does not know would make him stand idle without a word said.
            if (b.Does.FirstOrDefault(d => !Acts.Contains(d)) is { } odd)
                throw new InvalidDataException($"{worldFile}: {b.Id} does '{odd}', which is none of {string.Join(", ", Acts)}");
            if (b.Skills.FirstOrDefault(k => !w.Skills.ContainsKey(k)) is var k and not 0)
                throw new InvalidDataException($"{worldFile}: {b.Id} casts skill {k}, which has no [skill {k}]");
        }
        w._nextId = w.Things.Keys.Max() + 1;
        return w;
    }

    private static Being ReadBeing(uint id, bool npc, Dictionary<string, string> s)
    {
        var (map, x, y) = Place(s, "cell");
        uint look = UInt(s, "look");
        var b = new Being
        {
            Id = id, Npc = npc, Name = s.GetValueOrDefault("name", id.ToString(CultureInfo.InvariantCulture)),
            Map = map, X = x, Y = y, HomeMap = map, HomeX = x, HomeY = y, AnchorMap = map, AnchorX = x, AnchorY = y,
            Facing = Int(s, "facing", 0) & 7, Look = look, Mesh = look, Hair = (ushort)Int(s, "hair", 0),
            Level = Int(s, "level", 1), MaxHealth = Int(s, "health", 0), Mana = Int(s, "mana", 0),
            Helmet = UInt(s, "helmet"), Armor = UInt(s, "armor"), Garment = UInt(s, "garment"),
            Right = UInt(s, "right"), Left = UInt(s, "left"), NpcKind = (ushort)Int(s, "kind", 0),
            Noble = UInt(s, "noble"), Title = (ushort)Int(s, "title", 0),
            Transform = UInt(s, "transform"), Every = Math.Max(50, Int(s, "every", 1500)), Roam = Int(s, "roam", 8),
            Statuses = List(s, "statuses").Select(v => (int)Number(v)).ToArray(),
            Poses = List(s, "poses").Select(v => (int)Number(v)).ToArray(),
            Skills = List(s, "skills").Select(Number).ToArray(),
            Drops = List(s, "drops").Select(Number).ToArray(),
            Effects = List(s, "effects"),
            Does = List(s, "does").Select(d => d.ToLowerInvariant()).ToArray(),
        };
        b.Health = b.MaxHealth;
        foreach (var bit in List(s, "status").Select(Number)) b.Status[bit / 32 % 4] |= 1u << (int)(bit % 32);
        if (s.GetValueOrDefault("guild") is { Length: > 0 } guild)
        {
            var g = guild.Split(' ', 2, StringSplitOptions.TrimEntries);
            b.GuildId = (ushort)Number(g[0]);
            b.Guild = g.Length > 1 ? g[1] : "";
        }
        if (s.ContainsKey("away")) b.Away = Place(s, "away");
        return b;
    }

    private void Add(Thing t)
    {
        if (!Things.TryAdd(t.Id, t)) throw new InvalidDataException($"world file: id {t.Id} is used twice");
    }

    /// <summary>One world step: due acts, traps, the dead and the gone coming back.</summary>
    public void Step()
    {
        long now = Now;
        foreach (var (due, act) in _later.Where(l => l.Due <= now).ToList())
        {
            _later.Remove((due, act));
            act();
        }
        foreach (var trap in Things.Values.OfType<Trap>().Where(t => t.Flip <= now))
        {
            trap.Set = !trap.Set;
            trap.Flip = now + (trap.Set ? trap.On : trap.Off);
        }
        foreach (var b in Things.Values.OfType<Being>().Where(b => b.Does.Length > 0 && b.NextAct <= now).ToList())
        {
            b.NextAct = now + b.Every;
            if (b.Dead || b.Gone) continue;
            // A few tries, since an act can be impossible where he stands (no one near to hit).
            for (int i = 0; i < 3 && !Act(b, b.Does[_random.Next(b.Does.Length)]); i++) { }
        }
        RefreshAll();
        Viewers.RemoveAll(v => v.Dead);
    }

    private bool Act(Being b, string what)
    {
        switch (what)
        {
            case "walk" or "run":
            {
                bool run = what == "run";
                int steps = 1 + _random.Next(3);
                for (int i = 0; i < steps; i++)
                {
                    var dirs = Enumerable.Range(0, 8).Where(d => Free(b, b.X + Dir.X[d], b.Y + Dir.Y[d])).ToList();
                    if (dirs.Count == 0) return i > 0;
                    int dir = dirs[_random.Next(dirs.Count)];
                    Tell(b, SignIn.Walk(b.Id, dir, run, b.Map));
                    b.X += Dir.X[dir]; b.Y += Dir.Y[dir]; b.Facing = dir; b.Pose = 0;
                }
                return true;
            }
            case "jump":
                return Spot(b, 3, 7) is { } jump && JumpTo(b, jump.X, jump.Y);
            case "dash":
            {
                if (Spot(b, 2, 5) is not { } to) return false;
                Tell(b, Wire.Action(b.Id, 156, to.X, to.Y, b.Facing));
                Face(b, to.X, to.Y);
                b.X = to.X; b.Y = to.Y;
                return true;
            }
            case "turn":
                b.Facing = (b.Facing + 1 + _random.Next(7)) & 7;
                Tell(b, Wire.Action(b.Id, 79, b.X, b.Y, b.Facing));
                return true;
            case "pose":
                if (b.Poses.Length == 0) return false;
                b.Pose = b.Pose != 0 ? 0 : b.Poses[_random.Next(b.Poses.Length)];
                Tell(b, SignIn.Pose(b.Id, b.Pose, b.Facing, b.X, b.Y));
                return true;
            case "swing":
            {
                var foe = Near(b, 6, t => t != b && !t.Dead && t.Health > 0);
                if (foe == null) return false;
                // He closes in first when the foe is not already next to him.
                if (Cells(b, foe) > 1 && !(Beside(b, foe) is { } spot && JumpTo(b, spot.X, spot.Y))) return false;
                Face(b, foe.X, foe.Y);
                Hurt(b, foe, 2, _random.Next(4) == 0 ? 0 : 10 + _random.Next(20 + b.Level));
                return true;
            }
            case "shoot":
            {
                var prey = Near(b, 10, t => t != b && !t.Dead && t.Health > 0 && Cells(b, t) >= 2);
                if (prey == null) return false;
                Face(b, prey.X, prey.Y);
                Hurt(b, prey, 28, 5 + _random.Next(15 + b.Level));
                return true;
            }
            case "cast":
                return b.Skills.Length > 0 && Cast(b, b.Skills[_random.Next(b.Skills.Length)]);
            case "status":
            {
                if (b.Statuses.Length == 0) return false;
                int bit = b.Statuses[_random.Next(b.Statuses.Length)];
                b.Status[bit / 32 % 4] ^= 1u << bit % 32;
                Tell(b, Wire.Info(b.Id, 25, b.Status));
                return true;
            }
            case "look":
                if (b.Transform == 0) return false;
                b.Mesh = b.Mesh == b.Look ? b.Transform * 10_000_000 + b.Look : b.Look;
                Tell(b, Wire.Info(b.Id, 11, [b.Mesh]));
                return true;
            case "level":
                b.Level++;
                Tell(b, Wire.Action(b.Id, 92, b.X, b.Y, b.Facing, (uint)b.Level));
                return true;
            case "effect":
                if (b.Effects.Length == 0) return false;
                Tell(b, Wire.Effects(b.Id, b.Effects[_random.Next(b.Effects.Length)]));
                return true;
            case "drop":
            {
                // Not where something lies already, which also keeps the ground around him from filling up.
                if (b.Drops.Length == 0 || Things.Values.Any(t => t is Item && t.Map == b.Map && Cells(t, b) <= 2)) return false;
                var item = new Item { Id = _nextId++, Type = b.Drops[_random.Next(b.Drops.Length)], Colour = 3, Map = b.Map, X = b.X, Y = b.Y };
                Things[item.Id] = item;
                return true;
            }
            case "lift":
            {
                var item = Things.Values.OfType<Item>().Where(i => i.Map == b.Map && Cells(b, i) <= 6).MinBy(i => Cells(b, i));
                if (item == null || (Cells(b, item) > 0 && !JumpTo(b, item.X, item.Y))) return false;
                var gone = Wire.Ground(item, 2);
                foreach (var v in Viewers.Where(v => v.Known.Remove(item.Id))) v.Send(gone);
                Things.Remove(item.Id);
                return true;
            }
            case "leave":
                b.Gone = true;
                Later(5000, () => { b.Gone = false; Put(b, b.HomeMap, b.HomeX, b.HomeY); });
                return true;
            case "teleport":
            {
                if (b.Away is not { } away) return false;
                var (map, x, y) = b.AnchorMap == b.HomeMap && b.AnchorX == b.HomeX && b.AnchorY == b.HomeY
                    ? away : (b.HomeMap, b.HomeX, b.HomeY);
                Put(b, map, x, y);
                return true;
            }
        }
        return false;
    }

    private bool JumpTo(Being b, int x, int y)
    {
        if (!Maps[b.Map].Walkable(x, y)) return false;
        Tell(b, SignIn.JumpTo(b.Id, x, y, b.X, b.Y, b.Map));
        Face(b, x, y);
        b.X = x; b.Y = y; b.Pose = 0;
        return true;
    }

    /// <summary>A blow (2), an arrow (28) or a hit of a skill takes health; the last one kills.</summary>
    private void Hurt(Being attacker, Being target, uint type, int damage)
    {
        Tell(attacker, Wire.Blow(type, attacker.Id, target, damage), target);
        Harm(attacker, target, damage);
    }

    private void Harm(Being attacker, Being target, int damage)
    {
        target.Health = Math.Max(0, target.Health - damage);
        if (target.Health > 0) return;
        target.Dead = true;
        target.Status[0] |= Pk.Dead;
        Tell(attacker, Wire.Blow(14, attacker.Id, target, 0), target);
        // The body lies a while, then goes; the character comes back whole at home.
        Later(4000, () => target.Gone = true);
        Later(9000, () =>
        {
            target.Dead = false; target.Gone = false; target.Health = target.MaxHealth;
            target.Status[0] &= ~Pk.Dead;
            Put(target, target.HomeMap, target.HomeX, target.HomeY);
        });
    }

    private bool Cast(Being b, uint type)
    {
        if (!Skills.TryGetValue(type, out var skill)) return false;
        List<(Being Who, int Power)> hits;
        (int X, int Y) spot;
        if (skill.Aim == "heal")
        {
            var friend = Near(b, skill.Range, t => !t.Dead && t.Health > 0 && t.Health < t.MaxHealth && !t.Npc) ?? (b.Health < b.MaxHealth ? b : null);
            if (friend == null) return false;
            hits = [(friend, skill.Power)];
            spot = (friend.X, friend.Y);
        }
        else
        {
            var aim = Near(b, skill.Range, t => t != b && !t.Dead && t.Health > 0);
            if (aim == null) return false;
            spot = (aim.X, aim.Y);
            hits = (skill.Aim == "area"
                ? Things.Values.OfType<Being>().Where(t => t != b && t.Map == b.Map && !t.Dead && !t.Gone && t.Health > 0
                    && Math.Max(Math.Abs(t.X - spot.X), Math.Abs(t.Y - spot.Y)) <= 2)
                : [aim]).Select(t => (t, _random.Next(4) == 0 ? 0 : skill.Power + _random.Next(skill.Power / 2 + 1))).ToList();
        }
        Face(b, spot.X, spot.Y);
        var targets = hits.Select(h => h.Who).ToArray();
        Tell(b, Wire.Magic(b.Id, spot.X, spot.Y, skill, hits.Select(h => (h.Who.Id, h.Power)).ToArray()), targets);
        foreach (var (who, power) in hits)
            if (skill.Aim == "heal") who.Health = Math.Min(who.MaxHealth, who.Health + power);
            else if (power > 0 && !who.Dead) Harm(b, who, power);
        return true;
    }

    /// <summary>A walkable cell 'min' to 'max' away that keeps him near his anchor.</summary>
    private (int X, int Y)? Spot(Being b, int min, int max)
    {
        for (int i = 0; i < 12; i++)
        {
            int x = b.X + _random.Next(-max, max + 1), y = b.Y + _random.Next(-max, max + 1);
            if (Math.Max(Math.Abs(x - b.X), Math.Abs(y - b.Y)) >= min && Free(b, x, y)) return (x, y);
        }
        return null;
    }

    /// <summary>A walkable cell next to the other one, where he can stand to hit it.</summary>
    private (int X, int Y)? Beside(Being b, Being other)
    {
        var cells = Enumerable.Range(0, 8).Select(d => (X: other.X + Dir.X[d], Y: other.Y + Dir.Y[d]))
            .Where(c => Maps[b.Map].Walkable(c.X, c.Y)).ToList();
        return cells.Count == 0 ? null : cells.MinBy(c => Math.Max(Math.Abs(c.X - b.X), Math.Abs(c.Y - b.Y)));
    }

    private bool Free(Being b, int x, int y)
        => Maps[b.Map].Walkable(x, y) && (b.AnchorMap != b.Map || Math.Max(Math.Abs(x - b.AnchorX), Math.Abs(y - b.AnchorY)) <= b.Roam);

    private Being? Near(Being b, int range, Func<Being, bool> fits)
        => Things.Values.OfType<Being>().Where(t => t.Map == b.Map && !t.Gone && Cells(b, t) <= range && fits(t))
            .OrderBy(_ => _random.Next()).FirstOrDefault();

    private static int Cells(Thing a, Thing b) => Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    private static void Face(Being b, int x, int y)
    {
        int d = Dir.Toward(x - b.X, y - b.Y);
        if (d >= 0) b.Facing = d;
    }

    /// <summary>Sets him down somewhere new (a teleport, a return, a rebirth), which also becomes the
    /// place he roams around. Those who follow him see the far move, then the new place from scratch.</summary>
    private void Put(Being b, uint map, int x, int y)
    {
        var far = Wire.Action(b.Id, SignIn.Teleport, x, y, b.Facing, map);
        foreach (var v in Viewers.Where(v => v.Follow == b.Id && v.Seeing)) { v.Send(far); v.Known.Clear(); }
        b.Map = b.AnchorMap = map; b.X = b.AnchorX = x; b.Y = b.AnchorY = y; b.Pose = 0;
    }

    private void Later(int ms, Action act) => _later.Add((Now + ms, act));

    /// <summary>Sends an event to every viewer that has the actor (or one of the others) in view,
    /// and to those who follow the actor.</summary>
    private void Tell(Being actor, byte[] packet, params Being[] others)
    {
        foreach (var v in Viewers)
            if (v.Seeing && (v.Follow == actor.Id || v.Known.Contains(actor.Id) || others.Any(o => v.Known.Contains(o.Id))))
                v.Send(packet);
    }

    public void RefreshAll() { foreach (var v in Viewers.ToList()) if (v.Seeing) Refresh(v); }

    /// <summary>Spawns what came into the viewer's view and removes what left it.</summary>
    public void Refresh(Viewer v)
    {
        if (Things.GetValueOrDefault(v.Follow) is not Being me) return;
        foreach (var t in Things.Values)
            if (t != me && t.Present && t.Map == me.Map && Cells(t, me) <= View && v.Known.Add(t.Id))
                foreach (var p in t.Spawn()) v.Send(p);
        foreach (var id in v.Known.ToList())
        {
            var t = Things.GetValueOrDefault(id);
            if (t != null && t.Present && t.Map == me.Map && Cells(t, me) <= View) continue;
            v.Known.Remove(id);
            v.Send(t != null ? t.Removal() : Wire.Action(id, SignIn.RemoveEntity));
        }
    }

    private static (uint Map, int X, int Y) Place(Dictionary<string, string> s, string key)
    {
        // "map, x, y", or the cell alone with the map in its own key
        var v = List(s, key).Select(Number).ToArray();
        return v.Length == 3 ? (v[0], (int)v[1], (int)v[2])
            : v.Length == 2 ? (UInt(s, "map"), (int)v[0], (int)v[1])
            : throw new InvalidDataException($"world file: '{key} = {s.GetValueOrDefault(key)}' is not 'x, y' or 'map, x, y'");
    }

    private static string[] List(Dictionary<string, string> s, string key)
        => s.GetValueOrDefault(key, "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static uint Number(string v) => uint.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out uint n) ? n
        : throw new InvalidDataException($"world file: '{v}' is not a number");

    private static uint UInt(Dictionary<string, string> s, string key) => s.TryGetValue(key, out var v) ? Number(v) : 0;
    private static int Int(Dictionary<string, string> s, string key, int dflt) => s.TryGetValue(key, out var v) ? (int)Number(v) : dflt;
    private static bool IsYes(string v) => v.ToLowerInvariant() is "yes" or "true" or "1";
    private static bool IsNo(string v) => v.ToLowerInvariant() is "no" or "false" or "0";
}
