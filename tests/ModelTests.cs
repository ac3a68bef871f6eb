namespace Tests;

using System.Numerics;
using System.Text;
using StubGameFolder;
using TerrainHost;
using Xunit;
using ZALBENEX;

/// <summary>A model folder written once for the class, read through the index and through the loose tables.</summary>
public sealed class ModelFolder : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("models").FullName;
    public readonly GameFiles Files;
    public readonly RoleTables Index, Loose;

    public ModelFolder()
    {
        Models.Write(Dir);
        Files = new GameFiles(Dir);
        Index = new RoleTables(Files);
        Loose = new RoleTables(Files, useIndex: false);
    }

    public void Dispose() { Files.Dispose(); Directory.Delete(Dir, true); }
}

public class ModelTests(ModelFolder folder) : IClassFixture<ModelFolder>
{
    // what a pose draws: each piece's name, picture and posed corners, then the points
    static string Drawn(Role r, int action, int frame) =>
        string.Join("; ", r.Pose(action, frame).Select(m => $"{m.Phy.Name} {m.Texture} {string.Join(",", m.Positions)}"))
        + " | " + string.Join("; ", r.Points(action, frame).OrderBy(p => p.Key).Select(p => $"{p.Key} {p.Value}"));

    static string[] Names(Role r) => r.Pose(Role.ActionStand, 0).Select(m => m.Phy.Name).ToArray();

    [Theory]
    [InlineData(0u, 0u, 0u, 0u, 0u, 0, "v_body hair", "c3/texture/body1.dds")]
    [InlineData(130005u, 0u, 0u, 0u, 0u, 0, "v_body hair", "c3/texture/armor130_1.dds")]
    [InlineData(130005u, 0u, 0u, 0u, 181305u, 0, "v_body hair", "c3/texture/garment181_1.dds")]
    [InlineData(0u, 111003u, 0u, 0u, 0u, 0, "v_body helmet", "c3/texture/body1.dds")]
    [InlineData(0u, 0u, 410005u, 900005u, 0u, 410, "v_body hair blade shield", "c3/texture/body1.dds")]
    [InlineData(0u, 0u, 410005u, 0u, 0u, 410, "v_body hair blade", "c3/texture/body1.dds")]
    [InlineData(0u, 0u, 500005u, 0u, 0u, 500, "v_body hair bow", "c3/texture/body1.dds")]
    [InlineData(0u, 0u, 420005u, 0u, 0u, 0, "v_body hair sword", "c3/texture/body1.dds")]
    public void PlayerIsDressedAlikeFromBothTables(uint armor, uint helmet, uint right, uint left, uint garment, int code, string pieces, string texture)
    {
        var gear = new Gear(armor, helmet, right, left, garment);
        var a = Role.Load(folder.Index, 2001, 310, gear);
        var b = Role.Load(folder.Loose, 2001, 310, gear);
        Assert.Equal(pieces, string.Join(" ", Names(a)));
        Assert.Equal(texture, a.Pose(Role.ActionStand, 0)[0].Texture);
        Assert.Equal(code, a.WeaponCode);
        Assert.Equal((a.Body, a.WeaponCode), (b.Body, b.WeaponCode));
        Assert.Equal(a.Notes, b.Notes);
        foreach (int action in new[] { 100, 401, 330 }) Assert.Equal(Drawn(a, action, 5), Drawn(b, action, 5));
    }

    [Fact]
    public void WeaponsHangOnTheirHandsAndTheHeadItemOnTheHead()
    {
        var r = Role.Load(folder.Index, 1001, 310, new Gear(0, 111003, 410005, 900005));
        var bow = Role.Load(folder.Index, 1001, 310, new Gear(0, 0, 500005, 0));
        foreach (var (role, piece, point) in new[] { (r, "blade", "v_r_weapon"), (r, "shield", "v_l_weapon"), (r, "helmet", "v_armet"), (bow, "bow", "v_l_weapon") })
        {
            var m = role.Pose(401, 6).Single(p => p.Phy.Name == piece);
            var at = role.Points(401, 6)[point];
            Assert.Equal(Vector3.Transform(m.Phy.Pos[0], at), m.Positions[0]);
        }
        // the hair is not hung under a helmet
        Assert.DoesNotContain("hair", Names(r));
    }

    [Fact]
    public void WeaponCodeWithoutMotionsFallsBackToBareHands()
    {
        var bare = Role.Load(folder.Index, 1001, 0);
        var sword = Role.Load(folder.Index, 1001, 0, new Gear(0, 0, 420005, 0));
        Assert.Contains(sword.Notes, n => n.StartsWith("no motions for weapons 420005/0"));
        // a stance with no motions of its own plays the bare-hand ones, action by action
        var stance = Role.Load(folder.Index, 1001, 0, stance: 741);
        var blade = Role.Load(folder.Index, 1001, 0, new Gear(0, 0, 410005, 0));
        Assert.Equal(741, stance.WeaponCode);
        Assert.Equal(Drawn(bare, 401, 7), Drawn(stance, 401, 7));
        Assert.NotEqual(Drawn(bare, 401, 7), Drawn(blade, 401, 7));
    }

    [Theory]
    [InlineData(131005u, 0u, 0u, "armour 131005 has no model; the bare body drawn")]
    [InlineData(130005u, 112003u, 0u, "head item 112003 has no model, hair drawn")]
    [InlineData(0u, 0u, 480005u, "item 480005 has no model in weapon.ini")]
    public void MissingPartsAreNoted(uint armor, uint helmet, uint weapon, string note)
    {
        var r = Role.Load(folder.Index, 1001, 310, new Gear(armor, helmet, weapon, 0));
        Assert.Contains(note, r.Notes);
        Assert.Contains(helmet != 0 ? "hair" : "v_body", Names(r));
    }

    [Fact]
    public void MonstersAndNpcsLoad()
    {
        foreach (var t in new[] { folder.Index, folder.Loose })
        {
            var m = Role.Load(t, 120_000_000, 0);
            Assert.Equal(Drawn(m, 401, 3), Drawn(Role.Load(t, 12, 0), 401, 3));
            Assert.Equal("c3/monster/12/12.dds", m.Pose(100, 0).Single().Texture);
            Assert.Throws<InvalidDataException>(() => Role.Load(t, 13, 0));
            // look 10 has no motion of its own: its StandByMotion file (12 frames) poses it
            var clerk = Role.LoadNpc(t, 10);
            Assert.Equal(12, clerk.Frames(100));
            Assert.NotEqual(Drawn(clerk, 100, 0), Drawn(clerk, 100, 3));
            Assert.Equal(20, Role.LoadNpc(t, 20).Frames(100));
        }
    }

    // every motion layout is skinned: the frame count is the header's, the pose moves, and between two keys
    // the pose is the blend of the keys' poses
    [Fact]
    public void PosesAreSkinnedForEveryMotionLayout()
    {
        var r = Role.Load(folder.Index, 1001, 0);
        var seen = new HashSet<string>();
        foreach (var line in File.ReadAllLines(Path.Combine(folder.Dir, "ini/3dmotion.ini")).Where(l => l.StartsWith("0001000")))
        {
            int action = int.Parse(line[7..10]);
            var motion = File.ReadAllBytes(Path.Combine(folder.Dir, line[11..]));
            string tag = Encoding.ASCII.GetString(motion, 32, 4) is var t && t.EndsWith("KEY") ? t : "dense";
            if (!seen.Add(tag)) continue;
            var track = C3File.Parse(motion).Motions[0];
            Assert.Equal(track.Frames, r.Frames(action));
            var first = r.Pose(action, 0)[0].Positions;
            var later = r.Pose(action, 4)[0].Positions;
            Assert.All(later, p => Assert.True(p.Length() < 200));
            Assert.NotEqual(first, later);
            Assert.Equal(3, r.Points(action, 2).Count);
            var mid = r.Pose(action, 2)[0].Positions;
            for (int i = 0; i < mid.Length; i++)
            {
                var blend = (first[i] + later[i]) / 2;
                Assert.True(tag == "dense" || Vector3.Distance(blend, mid[i]) < 1e-3f, $"{tag} vertex {i}");
            }
        }
        Assert.Equal(4, seen.Count);
    }

    [Fact]
    public void InPlainOrderPutsPiecesInTheBodysOrder()
    {
        C3File Read(string p) => C3File.Parse(folder.Files.Read(p));
        var plain = Read("c3/mesh/body1/bare.c3");
        var armour = Read("c3/mesh/body1/armor130.c3");
        Assert.Equal("v_armet", armour.Phys[0].Name);
        Assert.Equal(plain.Phys.Select(p => p.Name), Role.InPlainOrder(armour, plain).Phys.Select(p => p.Name));
        var blade = Read("c3/weapon/410005.c3");
        Assert.Same(blade, Role.InPlainOrder(blade, plain));
        // two body pieces: each is taken once, in the model's own order
        C3File Of(params string[] names) { var f = new C3File(); foreach (var n in names) f.Phys.Add(new C3Phy { Name = n }); return f; }
        var split = Of("v_armet", "v_body0", "v_body1");
        Assert.Equal(["v_body0", "v_body1", "v_armet"], Role.InPlainOrder(split, Of("v_body0", "v_body1", "v_armet")).Phys.Select(p => p.Name));
        // so the armour's pieces take the body's tracks: its points are the bare body's
        var bare = Role.Load(folder.Index, 1001, 0);
        var armoured = Role.Load(folder.Index, 1001, 0, new Gear(130005, 0, 0, 0));
        Assert.Equal(bare.Points(401, 5).OrderBy(p => p.Key), armoured.Points(401, 5).OrderBy(p => p.Key));
    }

    [Fact]
    public void AWeaponIdWithAMillionsDigitStillTakesItsSoul()
    {
        // weapon 1410005 (a 4xxxxx blade) in the right hand at 54, soul 360001 (kind 15) at 62
        var record = new byte[192];
        BitConverter.GetBytes(1410005u).CopyTo(record, 54);
        BitConverter.GetBytes(360001u).CopyTo(record, 62);
        var g = GearParts.From(record, new GearBook(folder.Files), 1);
        Assert.Equal(360001u, g.ShownR);
    }

    [Fact]
    public void EffectBookAnswers()
    {
        var book = new EffectBook(folder.Index, folder.Files);
        var fire = book.Def("fire")!;
        Assert.Equal((50, 2, 100, 2), (fire.FrameInterval, fire.LoopTime, fire.LoopInterval, fire.Parts.Length));
        Assert.NotNull(book.Def("LevelUp"));
        Assert.Null(new EffectBook(folder.Loose, folder.Files).Def("fire"));
        var flame = book.Model(fire.Parts[0].Obj)!;
        Assert.Equal((1, 1, 0, 10), (flame.Meshes.Count, flame.Particles.Count, flame.Shapes.Count, flame.Frames));
        var thunder = book.Model(book.Def("thunder")!.Parts[0].Obj)!;
        Assert.Equal((1, 8), (thunder.Shapes.Count, thunder.Shapes[0].Motion.Length));
        Assert.Equal(14, book.Frames(fire));
        Assert.Equal("c3/effect/texture/fire.dds", book.TexturePath(fire.Parts[0].Texture));
        var arrow = book.Simple(Models.ArrowObject)!;
        Assert.Equal("arrow", book.Model(arrow.Parts[0].Obj)!.Meshes.Single().Mesh.Name);
        Assert.Equal("c3/effect/arrow.dds", book.TexturePath(arrow.Parts[0].Texture));
        Assert.Null(book.Simple(4321));
    }

    [Fact]
    public void FailedEffectLoadIsCached()
    {
        string path = Path.Combine(folder.Dir, "c3/effect/flash.c3");
        var good = File.ReadAllBytes(path);
        var book = new EffectBook(folder.Index, folder.Files);
        File.WriteAllBytes(path, good[..40]);
        try { Assert.Null(book.Model(4)); }
        finally { File.WriteAllBytes(path, good); }
        Assert.Null(book.Model(4));
        Assert.NotNull(new EffectBook(folder.Index, folder.Files).Model(4));
    }

    // The pillar's one PHY block ends with its fade, draw and cell tracks, then 2SID (it has no STEP); cut
    // short, the tracks that no longer fit are left empty.
    [Theory]
    [InlineData(0, 2, 4, true)]
    [InlineData(4, 2, 4, false)]
    [InlineData(8, 2, 0, false)]
    [InlineData(4 + 4 * 16 + 4, 2, 0, false)]
    public void TracksAreReadWithinTheBlock(int cut, int alphaKeys, int cellKeys, bool twoSided)
    {
        var b = folder.Files.Read("c3/effect/pillar.c3");
        int size = BitConverter.ToInt32(b, 20) - cut;
        var c = b[..(24 + size)];
        BitConverter.TryWriteBytes(c.AsSpan(20), size);
        var phy = C3File.Parse([.. c, .. b[(24 + size + cut)..]]).Phys.Single();
        Assert.Equal((alphaKeys, cellKeys, twoSided), (phy.AlphaKeys.Count, phy.CellKeys.Count, phy.TwoSided));
        Assert.Equal(2, phy.Grid);
    }

    [Fact]
    public void IndexRejectsTruncatedData()
    {
        var wdb = folder.Files.Read("ini/c3.wdb");
        Assert.Throws<InvalidDataException>(() => new ModelIndex(wdb[..(wdb.Length - 3)]));
        Assert.Throws<InvalidDataException>(() => C3File.Parse(folder.Files.Read("c3/effect/flash.c3")[..60]));
    }

    [Fact]
    public void SelfCheckWithoutIndexWritesOneLine()
    {
        var dir = Directory.CreateTempSubdirectory("noindex").FullName;
        try
        {
            string report = Path.Combine(dir, "report.txt");
            Assert.Equal(1, TerrainHost.Program.Run(["--selfcheck", report, "--game", dir]));
            Assert.Equal(["no model index (ini/c3.wdb): nothing checked"], File.ReadAllLines(report));
        }
        finally { Directory.Delete(dir, true); }
    }
}
