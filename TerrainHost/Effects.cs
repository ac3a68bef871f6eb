/*
 * Loads the game's effect-related ini and text tables and answers lookups against them. EffectBook
 * parses status, map-action, magic, flying-object, title and peerage tables into dictionaries. It
 * resolves effect parts to parsed models and texture paths through per-id caches, turns effect
 * timing into a frame index, and turns blend codes into cached BlendStates. GearBook parses three
 * Action3DEffect tables plus item, soul-part and no-soul-action lists, and finds a detail effect
 * id by trying wildcard keys in a fixed order. Apart from EffectBook's lazy Simple and Model
 * loading, files are read only in the constructors.
 */
namespace TerrainHost;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using ZALBENEX;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BlendMode = Microsoft.Xna.Framework.Graphics.Blend;

/// <summary>Status effects, map spells, 2D text and 3D objects, magic schools, detail sprites.</summary>
internal sealed record Flat(string Ani, int FrameMs, int ShowWay, int OffsetX, int OffsetY, int Delay);

internal sealed class EffectBook
{
    /// <summary>
    /// Parsed models keyed by effect-part id, or by SimpleKey-tagged mesh id for simple objects;
    /// null entries record failed loads so they are not retried.
    /// </summary>
    private readonly Dictionary<uint, EffectModel> _models = new();
    private readonly RoleTables _tables;
    /// <summary>
    /// An id maps to an empty array when the effect column is NULL, otherwise to a one-element
    /// array.
    /// </summary>
    public readonly Dictionary<int, string[]> Status = new(); // StatusEffect.ini: Id,Effect,2DEffect
    public readonly Dictionary<int, string> Status2D = new();
    public readonly Dictionary<string, Flat> Flats = new(StringComparer.OrdinalIgnoreCase); // effect.ini sections with AniTitle
    /// <summary>
    /// Keyed by the bracketed section number, which MapEffect rebuilds from look, action and
    /// ground.
    /// </summary>
    public readonly Dictionary<long, (string Name, int MapColor)> MapFx = new();
    public readonly Dictionary<string, Dictionary<string, string>> Magic; // key = skill*10+level
    public readonly Dictionary<int, string> Peerage = new(); // nobility rank icon effect
    public readonly Dictionary<int, string> Titles = new(); // title id → 3D effect
    public readonly Dictionary<string, (uint Obj, string Effect, string Target)> Flying = new(StringComparer.OrdinalIgnoreCase); // projectiles

    public EffectBook(RoleTables tables, GameFiles files)
    {
        _tables = tables;
        var se = files.Read("ini/StatusEffect.ini");
        if (se != null)
            foreach (var line in Encoding.Latin1.GetString(se).Split('\n'))
            {
                // Columns split on any run of spaces or tabs; lines with fewer than two tokens or
                // a non-numeric first token are skipped.
                var t = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length >= 2 && int.TryParse(t[0], out var id))
                {
                    Status[id] = t[1].Equals("NULL", StringComparison.OrdinalIgnoreCase) ? [] : [t[1]];
                    if (t.Length >= 3 && !t[2].Equals("NULL", StringComparison.OrdinalIgnoreCase)) Status2D[id] = t[2];
                }
            }
        var eff = files.Read("ini/effect.ini");
        if (eff != null)
            foreach (var (name, keys) in Ini.Parse(eff))
                if (keys.TryGetValue("AniTitle", out var a))
                {
                    // Missing or non-numeric keys become 0.
                    int I(string k) => keys.TryGetValue(k, out var v) && int.TryParse(v, out var n) ? n : 0;
                    Flats[name] = new Flat(a, I("FrameInterval"), I("ShowWay"), I("OffsetX"), I("OffsetY"), I("Delay"));
                }
        // Each match takes a bracketed number followed by Effect= and ShowTime= in that order; the
        // ShowTime number goes into the tuple's second item, and a later duplicate section
        // overwrites an earlier one.
        var aff = files.Read("ini/ActionMap3DEffect.ini");
        if (aff != null)
            foreach (Match m in Regex.Matches(Encoding.Latin1.GetString(aff), @"\[(\d+)\]\s*Effect=(\S+)\s*ShowTime=(\d+)"))
                MapFx[long.Parse(m.Groups[1].Value)] = (m.Groups[2].Value, int.Parse(m.Groups[3].Value));
        var mg = files.Read("ini/MagicEffect.ini");
        // An absent file leaves Magic empty rather than null.
        Magic = mg != null ? Ini.Parse(mg) : [];
        var fly = files.Read("ini/3DFlyingObj.ini");
        // Only sections with a numeric SimpleObjID are kept; missing effect names default to the
        // text NULL.
        if (fly != null)
            foreach (var (name, keys) in Ini.Parse(fly))
                if (keys.TryGetValue("SimpleObjID", out var s) && uint.TryParse(s, out var obj))
                    Flying[name] = (obj, keys.GetValueOrDefault("EffectIndex", "NULL"), keys.GetValueOrDefault("TargetEffect", "NULL"));
        var ttl = files.Read("ini/Title.ini");
        if (ttl != null)
            foreach (var (id, keys) in Ini.Parse(ttl))
                if (int.TryParse(id, out var n) && keys.TryGetValue("3DEffect", out var e) && e.Length > 0)
                    Titles[n] = e;
        var per = files.Read("ini/peerage.ini");
        if (per != null)
            foreach (var (id, keys) in Ini.Parse(per))
                if (int.TryParse(id, out var n) && keys.TryGetValue("StatusIconEffect", out var e)) Peerage[n] = e;
    }

    public (string Name, int MapColor)? MapEffect(int look, int action, int ground)
    {
        // Widened to long because the composed keys reach ten digits, past the range of int.
        long L = look, A = action, G = ground;
        // Keys go from most to least specific, with 999 meaning any look, 9999 any action and 999
        // any ground: exact, any look, any action, any ground, any look and action, any look and
        // ground, then any action and ground. For look 12, action 100 and ground 3, the first key
        // is 120100003.
        foreach (var k in new[]
        {
            (L * 10000 + A) * 1000 + G, (9990000 + A) * 1000 + G, (L * 10000 + 9999) * 1000 + G,
            (L * 10000 + A) * 1000 + 999, 9999999000 + G, (9990000 + A) * 1000 + 999, L * 10000000 + 9999999,
        })
            if (MapFx.TryGetValue(k, out var e)) return e;
        return null;
    }

    private readonly Dictionary<uint, EffectDef?> _simpleDefs = new();

    /// <summary>
    /// The high bit tags simple-object mesh and texture ids so they share _models with effect parts
    /// without clashing, and so TexturePath looks them up in _simpleTex.
    /// </summary>
    private const uint SimpleKey = 0x8000_0000;

    /// Simple object by id → EffectDef built around its mesh and texture.
    public EffectDef? Simple(uint id)
    {
        // Results are cached, including null for unknown or unloadable objects, so each id is
        // resolved at most once.
        if (_simpleDefs.TryGetValue(id, out var cached)) return cached;
        EffectDef? def = null;
        try
        {
            if (_tables.SimpleObject(id) is var (mesh, tex))
                if (_tables.MeshPath(mesh) is { } mp && _tables.Files.Read(mp.Replace('\\', '/').ToLowerInvariant()) is { } mb)
                {
                    // The mesh is parsed here so that Model later finds it in the cache under the
                    // tagged id.
                    _models[SimpleKey | mesh] = EffectModel.Parse(mb);
                    // A missing texture path is stored as an empty string.
                    _simpleTex[SimpleKey | tex] = (_tables.TexturePath(tex) ?? "").Replace('\\', '/').ToLowerInvariant();
                    def = new EffectDef("simple" + id, 0, 99999, 33, 0, 0, 0, 0, [new(SimpleKey | mesh, SimpleKey | tex, 5, 6)]);
                }
        }
        catch (Exception e) { Log.Line($"simple object {id}: {e.Message}"); }
        return _simpleDefs[id] = def;
    }

    private readonly Dictionary<uint, string> _simpleTex = new();

    /// <summary>
    /// Null when the table index is not loaded or has no effect of that name.
    /// </summary>
    public EffectDef? Def(string name) => _tables.Index != null && _tables.Index.Effects.TryGetValue(name, out var d) ? d : null;

    public EffectModel? Model(uint obj)
    {
        // A cached null means an earlier load failed or found no path, and it is returned without
        // retrying.
        if (_models.TryGetValue(obj, out var m)) return m;
        try
        {
            if (ModelPath(obj) is { } p)
                m = _tables.Files.Read(p) is { } b ? EffectModel.Parse(b) : null;
            else m = null;
        }
        catch (Exception e) { Log.Line($"effect part {obj}: {e.Message}"); m = null; }
        return _models[obj] = m;
    }

    /// <summary>An effect part's model file as the game folder names it: 3deffectobj's path, lower-cased with '/'.</summary>
    public string? ModelPath(uint obj) => _tables.Index?.Path("3deffectobj", obj)?.Replace('\\', '/').ToLowerInvariant();

    /// <summary>
    /// Tagged ids resolve only through the simple-object cache, giving null until Simple has
    /// registered them; other ids go through the role tables and are normalised like model paths.
    /// </summary>
    public string? TexturePath(uint id) =>
        (id & SimpleKey) != 0 ? _simpleTex.GetValueOrDefault(id) : _tables.TexturePath(id)?.Replace('\\', '/').ToLowerInvariant();

    /// <summary>
    /// The longest part sets the length; a part whose model cannot be loaded counts as 100 frames,
    /// and an effect with no parts counts as 1.
    /// </summary>
    public int Frames(EffectDef d) => d.Parts.Length == 0 ? 1 : d.Parts.Max(p => Model(p.Obj)?.Frames ?? 100);

    /// <summary>
    /// Returns -1 while nothing should be drawn and null once a non-looping effect has ended. A
    /// cycle is frames times FrameInterval plus LoopInterval, with intervals below 1 treated as 1;
    /// the last cycle ends without its trailing gap.
    /// </summary>
    public static int? FrameAt(EffectDef d, int frames, double ms, bool forever)
    {
        if (ms <= d.Delay) return -1;
        long t = (long)(ms - d.Delay), cycle = Math.Max(1L, (long)Math.Max(1, d.FrameInterval) * frames + d.LoopInterval);
        if (!forever && t > (long)Math.Max(1, d.LoopTime) * cycle - d.LoopInterval) return null;
        // Example: Delay 0, FrameInterval 33, 10 frames and LoopInterval 100 give a 430 ms cycle.
        // At 340 ms the index is 10, which falls in the gap and yields -1. With LoopTime 2, any
        // time past 760 ms yields null.
        var f = (int)(t % cycle / Math.Max(1, d.FrameInterval));
        return f >= frames ? -1 : f;
    }

    /// MagicEffect.ini lookup by skill and level with fallback to the base id.
    public string? MagicKey(int skill, int level, string key)
    {
        // The level-specific key is skill*10+level, so skill 1000 at level 3 gives 10003. A
        // missing or empty value falls back to 10000, and the result is null if that is missing or
        // empty too.
        if (!Magic.TryGetValue((skill * 10 + level).ToString(), out var d) || !d.TryGetValue(key, out var v) || v.Length <= 0)
            return Magic.TryGetValue((skill * 10).ToString(), out var b) && b.TryGetValue(key, out var bv) && bv.Length > 0 ? bv : null;
        return v;
    }

    /// <summary>
    /// Shared across instances and filled lazily, holding one BlendState per code pair.
    /// </summary>
    private static readonly Dictionary<(int, int), BlendState> Blends = new();

    public static BlendState Blend(int src, int dst)
    {
        if (Blends.TryGetValue((src, dst), out var b)) return b;
        // Codes 7 and 8 give the same factors as 2 and 1; unknown codes, including 0, take the
        // fallback.
        static BlendMode Mode(int code, BlendMode fallback) => code switch
        {
            1 => BlendMode.Zero, 2 => BlendMode.One, 3 => BlendMode.SourceColor, 4 => BlendMode.InverseSourceColor,
            5 => BlendMode.SourceAlpha, 6 => BlendMode.InverseSourceAlpha, 7 => BlendMode.One,
            8 => BlendMode.Zero, 9 => BlendMode.DestinationColor, 10 => BlendMode.InverseDestinationColor, 11 => BlendMode.SourceAlphaSaturation, _ => fallback,
        };
        var source = Mode(src, BlendMode.SourceAlpha);
        var destination = Mode(dst, BlendMode.InverseSourceAlpha);
        // Color and alpha get the same factors, so two unknown codes produce ordinary alpha
        // blending.
        return Blends[(src, dst)] = new BlendState { ColorSourceBlend = source, AlphaSourceBlend = source, ColorDestinationBlend = destination, AlphaDestinationBlend = destination };
    }
}

/// Action3DEffect tables: per (look, action, type, id) → detail effect id, plus soul parts and known item ids.
internal sealed class GearBook
{
    /// <summary>
    /// Index 0 holds Action3DEffect.ini, and indexes 1 and 2 hold the numbered files.
    /// </summary>
    private readonly Dictionary<long, string>[] _tables = [new(), new(), new()];
    private readonly Dictionary<uint, uint> _soulPart = new();
    private readonly HashSet<int> _noSoulActions = new();

    public GearBook(GameFiles files)
    {
        for (int t = 0; t < 3; t++)
        foreach (var line in Lines(files, t == 0 ? "ini/Action3DEffect.ini" : $"ini/Action3DEffect{t}.ini"))
        {
            // Lines starting with / or ; are treated as comments.
            if (line.Length == 0 || line[0] is '/' or ';') continue;
            var m = Line.Match(line);
            if (!m.Success) continue;
            // Only the text before any ~ is kept as the id.
            var id = m.Groups[5].Value;
            var cut = id.IndexOf('~');
            if (cut >= 0) id = id[..cut];
            // A later line with the same four numbers overwrites an earlier one.
            _tables[t][Key(long.Parse(m.Groups[1].Value), long.Parse(m.Groups[2].Value), long.Parse(m.Groups[3].Value), long.Parse(m.Groups[4].Value))] = id;
        }
        // Item ids listed in itemtype.txt.
        foreach (var line in Lines(files, "ini/itemtype.txt"))
        {
            var at = line.IndexOf("@@", StringComparison.Ordinal);
            // Skips lines without @@ and lines that start with it; a non-numeric prefix is ignored
            // as well.
            if (at <= 0) continue;
            if (uint.TryParse(line[..at], out var id)) { _items.Add(id); }
        }
        // SoulPart: soul item id → part id.
        foreach (var line in Lines(files, "ini/SoulPart.ini"))
        {
            var kv = line.Split('=');
            // Only lines with exactly one = and numeric text on both sides are kept.
            if (kv is [var k, var v] && uint.TryParse(k.Trim(), out var id) && uint.TryParse(v.Trim(), out var part))
                _soulPart[id] = part;
        }
        // NoArmorSoulEffectAction.ini: actions where the soul effect is not shown.
        foreach (var line in Lines(files, "ini/NoArmorSoulEffectAction.ini"))
            foreach (var t in line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
                if (int.TryParse(t, out var a)) _noSoulActions.Add(a);
    }

    private static IEnumerable<string> Lines(GameFiles files, string path)
    {
        // A missing file yields no lines; carriage returns are trimmed so CRLF files parse like LF
        // ones.
        if (files.Read(path) is not { } bytes) return [];
        return Encoding.Latin1.GetString(bytes).Split('\n').Select(l => l.TrimEnd('\r'));
    }

    /// <summary>
    /// Matches look.action.type.id=value, allowing negatives and spaces, and takes the value up to
    /// the first whitespace.
    /// </summary>
    private static readonly Regex Line = new(@"^\s*(-?\d+)\.\s*(-?\d+)\.\s*(-?\d+)\.\s*(-?\d+)=\s*(\S+)", RegexOptions.Compiled);

    /// <summary>
    /// Example: look 12, action 100, type 3 and id 5 give 120100003005; Find uses 9999 in the
    /// action slot and 999 in the type or id slot as wildcards.
    /// </summary>
    private static long Key(long look, long action, long type, long id) => (((look * 10000 + action) * 1000 + type) * 1000) + id;

    private readonly HashSet<uint> _items = new();
    public bool IsItem(uint id) => _items.Contains(id);
    public int Count => _tables.Sum(t => t.Count);

    /// Detail entry resolved through the fallback keys tried in order.
    public string? Find(long look, int action, long type, long id, int table)
    {
        // table must be 0, 1 or 2.
        var t = _tables[table];
        if (t.Count == 0) return null;
        // The look is rounded down to its thousand with 999 added, so 2345 becomes 2999 and stands
        // for the whole look group.
        long look1000 = look / 1000 * 1000 + 999;
        // Group-look keys come before exact-look wildcards: exact, group, group with any action,
        // type or id, then exact look with any action, type or id.
        foreach (var k in new[] { Key(look, action, type, id), Key(look1000, action, type, id), Key(look1000, 9999, type, id),
            Key(look1000, action, 999, id), Key(look1000, action, type, 999),
            Key(look, 9999, type, id), Key(look, action, 999, id), Key(look, action, type, 999) })
            if (t.TryGetValue(k, out var v)) return v;
        return null;
    }

    /// <summary>
    /// Unknown soul ids give 0.
    /// </summary>
    public uint SoulPart(uint soul) => _soulPart.GetValueOrDefault(soul);
    public bool SoulShows(int action) => !_noSoulActions.Contains(action);
}
