using System.Numerics;

namespace ZALBENEX;

/// <summary>A character built from the game's own parts: the body mesh with armour or garment over
/// it, hair or head item from armet.ini, weapons hung on hand points, and the motions for the
/// weapon code.</summary>
public sealed class Role
{
    /// <summary>The standing action every body has.</summary>
    public const int ActionStand = 100;
    public const int ActionRunL = 120, ActionRunR = 121;

    public int WeaponCode { get; private set; }
    public int Body => _body;

    /// <summary>A mesh id at or above this builds the monster at mesh / TransformKey.</summary>
    public const uint TransformKey = 10_000_000;

    /// <summary>A monster: one mesh and texture from armor.ini, motions from 3dmotion.ini.</summary>
    static Role LoadMonster(RoleTables t, int look)
    {
        // A monster's armor.ini key is its look times 1,000,000, so look 12 reads [12000000].
        var model = t.TryPart("ini/armor.ini", look * 1_000_000L)
            ?? throw new InvalidDataException($"monster look {look}: [{look * 1_000_000L}] not in ini/armor.ini");
        var role = new Role(t, look, model.Mesh, model.Texture);
        if (role.Motion(ActionStand) == null)
            throw new InvalidDataException($"monster look {look}: no standing motion in ini/3dmotion.ini");
        return role;
    }

    /// <summary>An NPC's look: the simple object its npc.ini entry names, drawn whole, with its
    /// standing motion where it has one.</summary>
    public static Role LoadNpc(RoleTables t, int look)
    {
        if (!t.Part("ini/npc.ini").TryGetValue("NpcType" + look, out var npc)
            || !npc.TryGetValue("SimpleObjID", out var simple)
            || !uint.TryParse(simple, out var simpleId))
            throw new InvalidDataException($"npc look {look}: no [NpcType{look}] SimpleObjID in ini/npc.ini");
        var m = t.SimpleObject(simpleId)
            ?? throw new InvalidDataException($"npc look {look}: simple object {simpleId} has no model");
        string? meshPath = t.MeshPath(m.Mesh);
        if (meshPath == null) throw new InvalidDataException($"npc look {look}: simple object {simpleId} has no model");
        var meshBytes = t.Files.Read(meshPath);
        if (meshBytes == null) throw new InvalidDataException($"npc look {look}: {meshPath} missing");
        string texture = t.TexturePath(m.Texture) ?? "";

        var mesh = C3File.Parse(meshBytes);
        var role = new Role(t, -1, mesh, texture);
        // Without a usable StandByMotion file, the model's own motions pose it.
        var motion = mesh;
        // StandByMotion must be exactly ten ASCII digits, and the file name drops the seventh:
        // 1234567890 reads c3/npc/123456890.c3.
        if (npc.TryGetValue("StandByMotion", out var anim) && anim.Length == 10 && anim.All(char.IsAsciiDigit))
        {
            var standBytes = t.Files.Read("c3/npc/" + anim[..6] + anim[7..] + ".c3");
            if (standBytes != null)
            {
                var stand = C3File.Parse(standBytes);
                if (stand != null && stand.Motions is { Count: > 0 })
                    motion = stand;
            }
        }
        // Cached here, so the standing action is never looked up in 3dmotion.ini for this role.
        role._motions[ActionStand] = motion;
        return role;
    }
    public List<string> Notes { get; } = new();

    readonly List<(C3File, string, string)> _hung = new(); // parts bolted to points, pose-transformed
    readonly Dictionary<int, C3File?> _motions = new();
    readonly Dictionary<(int, int), List<PosedMesh>> _poses = new();
    readonly Dictionary<(int, int), Dictionary<string, Matrix4x4>> _points = new();

    private readonly RoleTables _t;
    private readonly int _body;
    private readonly C3File _mesh;
    private readonly string _bodyTexture;

    Role(RoleTables t, int body, C3File mesh, string bodyTexture)
    { _t = t; _body = body; _mesh = mesh; _bodyTexture = bodyTexture; }

    /// <summary><paramref name="stance"/> overrides the weapon code picked from the gear (null =
    /// the weapons decide).</summary>
    public static Role Load(RoleTables t, uint mesh, ushort hair, Gear gear = default, int? stance = null)
    {
        // Monsters: ids at or above TransformKey, and ids below 1000.
        if (mesh >= TransformKey) return LoadMonster(t, (int)(mesh / TransformKey));
        // Only the last four digits pick the body: mesh 2001003 gives id 1003 and body 3.
        int id = (int)(mesh % 10_000);
        if (id < 1000) return LoadMonster(t, id);

        int body = id % 10;
        if (body is < 1 or > 4) throw new InvalidDataException($"mesh {mesh}: body {body} is not 1-4");

        var plain = t.TryPart("ini/armor.ini", body * 1_000_000L)
            ?? throw new InvalidDataException($"[{body * 1_000_000}] not in ini/armor.ini");
        var notes = new List<string>();
        (C3File, string)? GearPart(uint item, string what)
        {
            if (item == 0) return null;
            // Gear keys drop the item's last digit: body 2 with item 130005 reads [2130000].
            var p = t.TryPart("ini/armor.ini", body * 1_000_000L + item / 10 * 10);
            if (p == null) { notes.Add($"{what} {item} has no model"); return null; }
            return (InPlainOrder(p.Value.Mesh, plain.Mesh), p.Value.Texture);
        }
        // The garment wins over the armour, and the armour over the bare body.
        var (top, path) = GearPart(gear.Garment, "garment") ?? GearPart(gear.Armor, "armour") ?? plain;
        var role = new Role(t, body, top, path);
        foreach (var n in notes)
            role.Notes.Add(n + "; " + (top == plain.Mesh ? "the bare body" : "his armour") + " drawn");

        // The head item replaces the hair.
        var head = gear.Helmet != 0 ? t.TryPart("ini/armet.ini", body * 1_000_000L + gear.Helmet / 10 * 10) : null;
        if (gear.Helmet != 0 && head == null) role.Notes.Add($"head item {gear.Helmet} has no model, hair drawn");
        // Hair keys sit 119000 past the body's block: body 1 with hair 310 reads [1119310].
        head ??= hair != 0 ? t.TryPart("ini/armet.ini", body * 1_000_000L + 119_000 + hair) : null;
        if (head is { } h) role._hung.Add((h.Mesh, h.Texture, "v_armet"));

        // Weapons bolt onto the hand points; the hand codes below decide the motion.
        bool left = gear.WeaponR % 1_000_000 / 1000 is 370 or 500;
        foreach (var (item, point) in left
            ? new[] { (gear.WeaponR, "v_l_weapon"), (gear.WeaponL, "v_r_weapon") }
            : new[] { (gear.WeaponR, "v_r_weapon"), (gear.WeaponL, "v_l_weapon") })
            if (item != 0)
            {
                // Weapon keys keep only the item's last six digits.
                if (t.TryPart("ini/weapon.ini", item % 1_000_000) is { } w) role._hung.Add((w.Mesh, w.Texture, point));
                // A missing model on a 105xxxx item is not noted.
                else if (item / 10_000 != 105) role.Notes.Add($"item {item} has no model in weapon.ini");
            }

        // This must be set before the first Motion call. Motions are cached per action, so an
        // earlier call would fix the bare-hand motion.
        role.WeaponCode = stance ?? role.PickCode(gear.WeaponR, gear.WeaponL);
        if (role.Motion(ActionStand) == null)
            throw new InvalidDataException($"no standing motion for body {body} in ini/3dmotion.ini");
        return role;
    }

    static bool IsBody(string name) => name.StartsWith("v_body");

    /// <summary>Returns the model with its pieces in the plain body's order when both hold the same
    /// pieces (all v_body* names counted as one) in another order, otherwise the model unchanged.</summary>
    public static C3File InPlainOrder(C3File model, C3File plain)
    {
        string Part(C3Phy p) => IsBody(p.Name) ? "v_body" : p.Name;
        var have = plain.Phys.Select(Part).ToList();
        var got = model.Phys.Select(Part).ToList();
        // The model comes back unchanged when the order already matches or the two hold different
        // pieces.
        if (got.SequenceEqual(have) || !got.Order().SequenceEqual(have.Order())) return model;
        var o = new C3File();
        // Each piece is taken once, so the model's body pieces keep their own order.
        foreach (string name in have) { int i = got.IndexOf(name); o.Phys.Add(model.Phys[i]); got[i] = ""; }
        o.Motions.AddRange(model.Motions);
        return o;
    }

    /// <summary>
    /// Codes are item / 1000, and a left 1050 counts as empty. A 4xx right with a left 900 gives
    /// 740 plus its tens digit (410 gives 741). Two 4xx give 600 plus both tens digits (420 and 480
    /// give 628). An empty right with a left 900 gives 700. Then come the right code, then the left
    /// unless it is 900. The first with a standing motion for this body wins, else 0.
    /// </summary>
    int PickCode(uint r, uint l)
    {
        int rc = (int)(r / 1000), lc = (int)(l / 1000);
        if (lc == 1050) lc = 0;
        var ranked = new List<int>();
        if (rc / 100 == 4 && lc == 900) ranked.Add(740 + rc / 10 % 10);
        if (rc / 100 == 4 && lc / 100 == 4) ranked.Add(600 + rc / 10 % 10 * 10 + lc / 10 % 10);
        if (rc == 0 && lc == 900) ranked.Add(700);
        if (rc != 0) ranked.Add(rc);
        if (lc is not (0 or 900)) ranked.Add(lc);
        foreach (int code in ranked)
            if (_t.MotionPath(_body, code, ActionStand) != null) return code;
        if (ranked.Count > 0) Notes.Add($"no motions for weapons {r}/{l} (tried {string.Join(",", ranked)}), bare-hand motions used");
        return 0;
    }

    /// <summary>
    /// Results are cached per action, null included. The weapon code is tried first and bare hands
    /// (0) second.
    /// </summary>
    C3File? Motion(int action)
    {
        if (_motions.TryGetValue(action, out var m)) return m;
        m = null;
        foreach (int code in WeaponCode == 0 ? new[] { 0 } : new[] { WeaponCode, 0 })
        {
            string? path = _t.MotionPath(_body, code, action);
            if (path == null) continue;
            var bytes = _t.Files.Read(path);
            if (bytes != null) { m = C3File.Parse(bytes); break; }
        }
        return _motions[action] = m;
    }

    /// <summary>
    /// The ! holds because Load and LoadNpc only return a role that has a standing motion.
    /// </summary>
    C3File MotionOrStand(int action) => Motion(action) ?? Motion(ActionStand)!;

    public int Frames(int action)
    {
        var m = MotionOrStand(action);
        // Never below 1, so a motion with no tracks still has one frame.
        return m.Motions.Count == 0 ? 1 : Math.Max(1, m.Motions.Max(x => x.Frames));
    }

    /// <summary>Each action and frame is posed once and the result reused.</summary>
    public List<PosedMesh> Pose(int action, int frame)
    {
        var motion = MotionOrStand(action);
        // The frame is clamped before the cache lookup, so out-of-range frames share the last
        // frame's entry.
        frame = Math.Clamp(frame, 0, Math.Max(0, Frames(action) - 1));
        if (_poses.TryGetValue((action, frame), out var reused)) return reused;
        // The points dictionary is registered before posing fills it, and Points reads it under
        // the same clamped key.
        _poses[(action, frame)] = PoseNow(motion, frame, _points[(action, frame)] = new());
        return _poses[(action, frame)];
    }

    /// <summary>The attachment points of the pose at this action and frame.</summary>
    public IReadOnlyDictionary<string, Matrix4x4> Points(int action, int frame)
    { Pose(action, frame); return _points[(action, Math.Clamp(frame, 0, Math.Max(0, Frames(action) - 1)))]; }

    private List<PosedMesh> PoseNow(C3File motion, int frame, Dictionary<string, Matrix4x4> points)
    {
        var result = new List<PosedMesh>();
        for (int i = 0; i < _mesh.Phys.Count; i++)
        {
            var p = _mesh.Phys[i];
            // Pieces from the first one past the motion's track count on are neither drawn nor
            // used as points.
            if (i >= motion.Motions.Count) break;
            var mats = motion.Motions[i].At(frame);
            // v_ pieces other than v_body* are attachment points and are not drawn. A point is the
            // piece's Init times its first track matrix.
            if (p.Name.StartsWith("v_") && !IsBody(p.Name))
                points[p.Name] = p.Init * mats[0];
            else
                result.Add(new PosedMesh(p, p.Pose(mats), _bodyTexture));
        }
        // A hung part is left out when this pose lacks its point. System.Numerics multiplies row
        // vectors, so x * m applies the part's matrix first, then the point's.
        foreach (var (w, tex, point) in _hung)
            if (points.TryGetValue(point, out var m))
            {
                // the hung part's first frame, carried by its point
                var wm = (w.Motions.Count > 0 ? w.Motions[0].At(0) : new[] { Matrix4x4.Identity })
                    .Select(x => x * m).ToArray();
                foreach (var piece in w.Phys) result.Add(new PosedMesh(piece, piece.Pose(wm), tex));
            }
        return result;
    }
}
