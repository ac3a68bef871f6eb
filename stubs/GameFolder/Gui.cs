// Stand-in for the game folder's window data: the bar's pictures and regions, the shop, dialogue places and magic types, for runs and tests (part of stubs/GameFolder).
using System.Text;
using ZALBENEX;
using static StubGameFolder.Pictures;

namespace StubGameFolder;

/// <summary>What the library's window jobs read: ani/Control.Ani with the bar's and the windows' pictures, the
/// HP and MP level regions (.rgn), ini/Shop.dat, ini/info.ini and the magic type data file.</summary>
static class Gui
{
    /// <summary>The shops of Shop.dat by their NPC's id, with the items each sells.</summary>
    public static readonly (uint Npc, string Name, uint[] Items)[] Shops =
    [
        (2001, "Blacksmith", [410005, 420005, 560005, 500005, 900005, 130005, 111003]),
        (2002, "Grocer", [1000000, 723700]),
    ];

    /// <summary>The magic type data file; nothing in the code names its path.</summary>
    public const string MagicTypes = "ini/MagicType.dat";

    /// <summary>Sections with a plain button picture (frames 0 to 2: up, down, off).</summary>
    static readonly string[] Buttons =
    [
        "Button3", "Button4", "Button5", "Button40", "Button41", "Button42", "Button43", "Button45", "Button46",
        "Button47", "Button48", "Button49", "Button50", "Button57", "Button110", "Button121", "Button150", "Button151",
        "Button173", "Button174", "Button360", "Button361", "Button362", "Button363", "Button410", "Button411",
        "Button412", "Button500", "Button501", "Button510", "Button511", "Button512", "Button513", "Button514",
        "Check40", "Check43", "Check46", "Check61", "Check63", "Check64", "Check65", "Check360", "Check361", "Check362",
        "Check363", "Check364", "Check365", "Check366", "Edit230", "Image36", "Image37", "Image160", "Image360",
        "Image361", "Image362", "Image363", "Image364", "Image365", "Image366", "Image367", "Main3_OrganiseBtn",
        "Public_LeftBtn", "Public_RightBtn",
    ];

    static readonly string[] Dialogs = ["Dialog11", "Dialog12", "Dialog15", "Dialog18", "Dialog23", "Dialog24", "Dialog36", "Dialog50"];

    public static void Write(Folder f)
    {
        Control(f);
        // the ball's two halves, under the HP and MP fills (48 x 128 each, from (4, 54) and (52, 54))
        f.Loose("ini/ProgressHp.rgn", Region(52, 118, 48, 64, false));
        f.Loose("ini/ProgressMp.rgn", Region(52, 118, 48, 64, true));

        var shop = new StringBuilder($"[Header]\nAmount={Shops.Length}\n\n");
        for (int i = 0; i < Shops.Length; i++)
        {
            var (npc, name, items) = Shops[i];
            shop.Append($"[Shop{i}]\nID={npc}\nName={name}\nType=1\nItemAmount={items.Length}\n");
            for (int k = 0; k < items.Length; k++) shop.Append($"Item{k}={items[k]}\n");
            shop.Append('\n');
        }
        f.Text("ini/Shop.dat", shop.ToString());
        f.Text("ini/info.ini", """
            [TaskDlg]
            FaceX=12
            TextX=88
            OddX=24
            EvenX=284

            """);
        f.Loose(MagicTypes, MagicFile());
    }

    /// <summary>ani/Control.Ani: the bar (Dialog4) and the talk line (Dialog5) with pictures of their own, the
    /// level balls, a shared picture for every button and one for every window.</summary>
    static void Control(Folder f)
    {
        const string Dir = "data/interface/control/";
        // The bar's back is clear in its top-left corner, so Solid has both answers.
        f.Loose(Dir + "bar0.dds", Dds(256, 256, "DXT5", (x, y) => x < 64 && y < 140 ? Clear : Box(256, 256, (70, 60, 50))(x, y)));
        f.Loose(Dir + "bar1.tga", Tga(256, 120, Box(256, 120, (80, 70, 60))));
        string[] talk = ["RGBA32", "DXT1", "DXT3", "DXT5"];
        for (int i = 0; i < talk.Length; i++)
            f.Loose($"{Dir}talk{i}.dds", Dds(256, 32, talk[i], Box(256, 32, (40, 40, 60), 200)));
        f.Loose(Dir + "ball.dds", Dds(128, 256, "DXT5", Blob(120, 120, (30, 30, 30))));
        f.Loose(Dir + "hp.dds", Dds(48, 128, "DXT1", Blob(96, 128, (200, 20, 20))));
        f.Loose(Dir + "mp.dds", Dds(48, 128, "DXT1", (x, y) => Blob(96, 128, (20, 40, 200))(x + 48, y)));
        f.Loose(Dir + "button.tga", Tga(64, 24, Box(64, 24, (120, 100, 60))));
        f.Loose(Dir + "button_down.tga", Tga(64, 24, Box(64, 24, (90, 70, 40))));
        f.Loose(Dir + "button_off.dds", Dds(64, 24, "DXT1", Box(64, 24, (90, 90, 90))));
        f.Loose(Dir + "dialog.dds", Dds(256, 512, "DXT1", Box(256, 512, (50, 50, 70))));

        string P(string name) => (Dir + name).Replace('/', '\\');
        var ani = new StringBuilder();
        // a value may carry a trailing comment, as the game's own does
        ani.Append($"[Dialog4]\nFrameAmount=2\nFrame0={P("bar0.dds")}\nFrame1={P("bar1.tga")} //the right half\n\n");
        ani.Append("[Dialog5]\nFrameAmount=4\n");
        for (int i = 0; i < talk.Length; i++) ani.Append($"Frame{i}={P($"talk{i}.dds")}\n");
        ani.Append($"\n[Progress45]\nFrameAmount=1\nFrame0={P("ball.dds")}\n\n");
        ani.Append($"[Progress40]\nFrameAmount=1\nFrame0={P("hp.dds")}\n\n");
        ani.Append($"[Progress41]\nFrameAmount=1\nFrame0={P("mp.dds")}\n\n");
        foreach (string d in Dialogs) ani.Append($"[{d}]\nFrameAmount=1\nFrame0={P("dialog.dds")}\n\n");
        foreach (string b in Buttons)
            ani.Append($"[{b}]\nFrameAmount=3\nFrame0={P("button.tga")}\nFrame1={P("button_down.tga")}\nFrame2={P("button_off.dds")}\n\n");
        f.Text("ani/Control.Ani", ani.ToString());
    }

    /// <summary>A level region as the game saves one: the region data's size, then the region data itself (a
    /// 32-byte header: its size, the rectangle kind, the count, the rectangles' bytes, the bounds; then the
    /// rectangles, left, top, right, bottom). One rectangle a row: the left or right half of an upright
    /// ellipse.</summary>
    static byte[] Region(int cx, int cy, int rx, int ry, bool right)
    {
        var boxes = new List<(int L, int T, int R, int B)>();
        for (int y = cy - ry + 1; y < cy + ry; y++)
        {
            double dy = (y + 0.5 - cy) / ry;
            int half = (int)(rx * Math.Sqrt(Math.Max(0, 1 - dy * dy)));
            if (half > 0) boxes.Add(right ? (cx, y, cx + half, y + 1) : (cx - half, y, cx, y + 1));
        }
        var o = new MemoryStream();
        var w = new BinaryWriter(o);
        w.Write(32 + boxes.Count * 16);
        w.Write(32); w.Write(1); w.Write(boxes.Count); w.Write(boxes.Count * 16);
        w.Write(boxes.Min(b => b.L)); w.Write(boxes.Min(b => b.T)); w.Write(boxes.Max(b => b.R)); w.Write(boxes.Max(b => b.B));
        foreach (var (l, t, rr, b) in boxes) { w.Write(l); w.Write(t); w.Write(rr); w.Write(b); }
        return o.ToArray();
    }

    /// <summary>The magic types, @@-separated lines of 30 and more fields, encoded so that Magic.Open gives
    /// them back.</summary>
    static byte[] MagicFile()
    {
        // id, sort, name, crime, ground, target, mana, distance, xp use, weapon, passive, stamina
        (int Id, int Sort, string Name, int Crime, int Ground, int Target, int Mana, int Distance, int UseXp, int Weapon, int Passive, int Stamina)[] types =
        [
            (Tables.Thunder, 1, "Thunder", 1, 0, 1, 10, 12, 0, 0, 0, 0),
            (Tables.FireSkill, 4, "Fire", 1, 1, 8, 30, 10, 0, 0, 0, 20),
            (Tables.HealSkill, 7, "Healing~Rain", 0, 0, 2, 40, 8, 1, 0, 0, 0),
        ];
        var text = new StringBuilder();
        foreach (var t in types)
            for (int level = 0; level < 4; level++)
            {
                var c = Enumerable.Repeat("0", 32).ToArray();
                c[0] = (t.Id * 10 + level).ToString(); c[1] = t.Id.ToString(); c[2] = t.Sort.ToString(); c[3] = t.Name;
                c[4] = t.Crime.ToString(); c[5] = t.Ground.ToString(); c[7] = t.Target.ToString(); c[8] = level.ToString();
                c[9] = (t.Mana + level * 5).ToString(); c[15] = t.Distance.ToString(); c[21] = t.UseXp.ToString();
                c[22] = t.Weapon.ToString(); c[24] = t.Passive.ToString(); c[29] = t.Stamina.ToString(); c[31] = t.Name + "~spell";
                text.Append(string.Join("@@", c)).Append("\r\n");
            }
        byte[] plain = Encoding.Latin1.GetBytes(text.ToString());
        // Open XORs with a key and turns right by i % 8; what it makes of zeros is that key turned, so
        // turning (plain ^ that) left again undoes it: rotr(rotl(p ^ k', s) ^ key, s) = p.
        byte[] zeros = Magic.Open(new byte[plain.Length]);
        var o = new byte[plain.Length];
        for (int i = 0; i < plain.Length; i++)
        {
            int s = i % 8, m = plain[i] ^ zeros[i];
            o[i] = (byte)(m << s | m >> (8 - s));
        }
        return o;
    }
}
