/*
 * Loads the game's tables once and checks them in four passes: effect parts against model and
 * picture files, effect names that other tables refer to, every equippable item on four bodies,
 * and every monster and NPC look. All counts and capped samples go into a string buffer through W.
 * That buffer is written to outPath and a tab-separated per-item note list to outPath plus
 * ".gear.txt". The method returns 1, writing only a single line, when the model index is absent,
 * and 0 otherwise.
 */
using System.Text;
using ZALBENEX;

namespace TerrainHost;

/// <summary>Walks every table this renderer reads against the data the game ships, and says what it cannot
/// dress. Meant to find missing effects, unread models and unpaired heads without running the game.</summary>
internal static class SelfCheck
{
    /// <summary>
    /// Failures are caught per row, so one bad item, monster or NPC is counted and listed rather
    /// than stopping the run.
    /// </summary>
    public static int Run(string game, string outPath)
    {
        var sb = new StringBuilder();
        void W(string s) => sb.AppendLine(s);
        GameFiles files = new(game) { Fallback = ClPacks.Open(game) };
        RoleTables tables = new(files, true);
        var book = new EffectBook(tables, files);
        if (tables.Index is not { } idx)
        {
            W("no model index (ini/c3.wdb): nothing checked");
            File.WriteAllText(outPath, sb.ToString());
            return 1;
        }

        // 1. every effect row's meshes and pictures
        int parts = 0, noModelFile = 0, badEffect = 0, noPic = 0, badPic = 0, dds = 0;
        var modelsMissing = new List<string>();
        foreach (var (id, fx) in idx.Effects)
        foreach (var part in fx.Parts)
        {
            parts++;
            // An unread model is split two ways: if the path resolves and the file reads, the
            // reader failed (listed); if there is no path or no file, the data itself lacks it
            // (only counted).
            if (book.Model(part.Obj) == null)
            {
                string? path = book.ModelPath(part.Obj);
                if (path != null && files.Read(path) != null) { badEffect++; modelsMissing.Add($"  effect '{id}' part obj {part.Obj}: model file there ({path}) but not read"); }
                else noModelFile++;
            }
            // When the picture cannot be read, the same name with a .dds extension is tried;
            // success counts as dds, otherwise as badPic.
            string? pic = book.TexturePath(part.Texture);
            if (pic == null) noPic++;
            else if (files.Read(pic) == null) { if (files.Read(Path.ChangeExtension(pic, ".dds")) == null) badPic++; else dds++; }
        }
        W($"EFFECTS: {idx.Effects.Count} effects, {parts} parts; model not read but file there: {badEffect}; model file missing in the game too: {noModelFile}; picture with no row: {noPic}; picture missing in the game too: {badPic}; picture only as .dds: {dds}");
        // Counts cover every part, but only the first 60 detail lines are written.
        foreach (string s in modelsMissing.Take(60)) W(s);

        // 2. names other tables point at
        var asked = new List<(string, string)>();
        foreach (var (bit, names) in book.Status) foreach (string n in names) asked.Add(($"StatusEffect bit {bit}", n));
        foreach (var (title, name) in book.Titles) asked.Add(($"Title {title}", name));
        foreach (var (rank, name) in book.Peerage) asked.Add(($"peerage {rank}", name));
        foreach (var (key, effect) in book.MapFx) asked.Add(($"ActionMap3DEffect {key}", effect.Name));
        foreach (var (row, fly) in book.Flying)
        {
            if (fly.Effect.Length > 0) asked.Add(($"3DFlyingObj {row}", fly.Effect));
            if (fly.Target.Length > 0) asked.Add(($"3DFlyingObj {row} hit", fly.Target));
        }
        // Empty names and "none" in any case are treated as deliberate blanks, not missing
        // effects.
        var missing = asked.Where(a => a.Item2.Length > 0 && !a.Item2.Equals("none", StringComparison.OrdinalIgnoreCase) && book.Def(a.Item2) == null).ToList();
        W($"NAMES ASKED BY OTHER TABLES: {asked.Count}, not in the effect list: {missing.Count}");
        foreach ((string where, string name) in missing.Take(60)) W($"  {where}: '{name}'");

        // 3. every item in itemtype that maps to a gear slot through Role.Load
        var items = new List<uint>();
        // Only lines whose first "@@" field parses as an unsigned number are kept, which drops
        // headers and blank lines; a missing file reads as empty.
        foreach (string line in Encoding.Latin1.GetString(files.Read("ini/itemtype.txt") ?? []).Split('\n'))
        {
            var f = line.Split("@@");
            if (f is { Length: > 1 } && uint.TryParse(f[0], out uint id)) items.Add(id);
        }
        int ok = 0, threw = 0, drop = 0;
        var notes = new SortedDictionary<string, int>();
        var noHead = new List<string>();
        var sample = new List<string>();
        foreach (uint body in new uint[] { 1003, 1004, 2001, 2002 })
        foreach (uint item in items)
        {
            // The thousands part picks which Gear argument receives the item, e.g. 135001 gives
            // 135, so it goes first; categories outside every range are skipped.
            uint cat = item / 1000;
            Gear? gear = cat is >= 130 and < 140 ? new Gear(item, 0, 0, 0, 0)
                       : cat is >= 181 and < 200 ? new Gear(0, 0, 0, 0, item)
                       : cat is >= 111 and < 119 or >= 141 and < 145 ? new Gear(0, item, 0, 0, 0)
                       : cat is >= 410 and < 700 ? new Gear(0, 0, item, 0, 0)
                       : cat is >= 900 and < 901 ? new Gear(0, 0, 0, item, 0)
                       : null;
            if (gear == null) continue;
            // Counted before loading, so ok includes pairs that then threw.
            ok++;
            try
            {
                var r = Role.Load(tables, body, 310, gear.Value);
                foreach (string n in r.Notes)
                {
                    // strip the item id back out so identical notes collapse
                    string key = n.Split(';')[0].Replace(item.ToString(), "#");
                    notes[key] = notes.GetValueOrDefault(key) + 1;
                }
                if (r.Notes.Count > 0) sample.Add($"{item}\t{body}\t{string.Join(" | ", r.Notes)}");

                // a garment with no v_armet point leaves hair and helmet with nothing to hang from
                if (cat is >= 181 and < 200 && body == 1003 && !r.Points(Role.ActionStand, 0).ContainsKey("v_armet")) { drop++; noHead.Add(item.ToString()); }
            }
            catch (Exception e) { threw++; sample.Add($"{item}\t{body}\tTHREW {e.Message}"); }
        }
        W($"GEAR: {ok} item x body loads, {threw} threw; garments with no head point (hair / helmet not hung): {drop}");
        // The sorted dictionary orders reasons alphabetically, so these are the first 40 by text,
        // not the most frequent.
        foreach (var (reason, n) in notes.Take(40)) W($"  {n} x {reason}");
        W("  garments with no head point: " + string.Join(", ", noHead.Take(80)));

        // 4. every monster and NPC, since those read other tables
        int monsters = 0, monstersThrew = 0, npcs = 0, npcsThrew = 0;
        var badMonster = new List<string>();
        foreach (int id in Enumerable.Range(1, 998))
        {
            // A monster id counts only if armor.ini has an entry at id times one million, e.g. id
            // 5 probes 5000000.
            if (tables.TryPart("ini/armor.ini", id * 1000000L) == null) continue;
            monsters++;
            try { Role.Load(tables, (uint)id, 0, default); }
            catch (Exception e) { monstersThrew++; badMonster.Add($"  monster {id}: {e.Message}"); }
        }
        var badNpc = new List<string>();
        // Keys are copied to a list before iterating; section[7..] drops the seven-character
        // "NpcType" prefix, so "NpcType12" yields 12, and non-numeric suffixes are skipped.
        foreach (string section in tables.Part("ini/npc.ini").Keys.Where(k => k.StartsWith("NpcType")).ToList())
        if (int.TryParse(section[7..], out int npcId))
        {
            npcs++;
            try { Role.LoadNpc(tables, npcId); }
            catch (Exception e) { npcsThrew++; badNpc.Add($"  npc {npcId}: {e.Message}"); }
        }
        W($"MONSTERS: {monsters} looks, {monstersThrew} failed; NPCS: {npcs} looks, {npcsThrew} failed");
        foreach (string s in badMonster.Take(40)) W(s);
        foreach (string s in badNpc.Take(60)) W(s);

        // The per-item note file is written before the main report.
        File.WriteAllLines(outPath + ".gear.txt", sample);
        File.WriteAllText(outPath, sb.ToString());
        return 0;
    }
}
