/*
 * Exercises the chat helpers with frames, lines and packets built in the tests. Frame packs a
 * server chat frame for Read to parse. Line and Message turn fields into coloured runs, which Rows
 * wraps to a pixel width and Hidden filters by channel switches and a blacklist. The remaining
 * tests pin fixed results: log heights, world-chat waits, notice places, channel settings,
 * colours, the pigeon row and packet layouts, and which windows drag together and how far.
 */
namespace Tests;

using System.Text;
using Xunit;
using ZALBENEX;

/// <summary>The chat jobs: reading frames, log lines, smileys and item links, rows, channels,
/// windows, broadcast packets and dragging.</summary>
public class LibraryChatTests
{
    // A chat frame as the server packs it: the type at 8, a field count at 24, then length-prefixed fields.
    static byte[] Frame(uint type, params string[] fields)
    {
        // Twenty-four zero bytes, then the field count at index 24; each field follows as a
        // one-byte length and its Latin-1 bytes.
        var d = new List<byte>(new byte[24]) { (byte)fields.Length };
        foreach (var f in fields) { d.Add((byte)f.Length); d.AddRange(Encoding.Latin1.GetBytes(f)); }
        var a = d.ToArray();
        // The type overwrites bytes 8 to 11 of the zeroed header once the list is an array.
        BitConverter.GetBytes(type).CopyTo(a, 8);
        return a;
    }

    [Fact]
    public void ReadTakesSpeakerListenerAndCleanedMessage()
    {
        // The third field is skipped, and the tab in the fourth becomes a space, giving "hi you".
        var r = ChatText.Read(Frame(2001, "Ann", "Bob", "x", "hi\tyou"));
        Assert.Equal((2001u, "Ann", "Bob", "hi you"), r);
    }

    [Fact]
    public void ReadRefusesShortFramesAndCutsATruncatedField()
    {
        // A bare 24-byte header lacks even the field count, and a three-field frame lacks the
        // message.
        Assert.Null(ChatText.Read(new byte[24]));
        Assert.Null(ChatText.Read(Frame(2000, "Ann", "Bob", "x")));
        var cut = Frame(2000, "Ann", "Bob", "x", "hello");
        // Dropping two bytes leaves three of the five bytes of "hello". Read keeps those three
        // rather than refusing the frame.
        Assert.Equal("hel", ChatText.Read(cut[..^2])!.Value.message);
    }

    [Fact]
    public void LineReadsSpeakerSpeaksToListener()
    {
        // A whisper reads "Ann speaks to Bob: hi". The names take the name colour, the joining
        // text is plain, the message takes the colour passed in, and the tag is the personal
        // button.
        var l = ChatText.Line(ChatText.Whisper, "Ann", "Bob", "hi", 0x123456);
        Assert.Equal(("Shortcut_PersonalBtn", "Ann"), (l.Tag, l.Speaker));
        Assert.Equal(new ChatRun[] { new("Ann", ChatText.Name), new(" speaks to ", ChatText.Plain), new("Bob", ChatText.Name),
            new(": ", ChatText.Plain), new("hi", 0x123456) }, l.Runs);
        // A talk line to allusers shows "All " where the listener would be. An action line's
        // message, the fifth run, takes Colour8 instead of a passed colour.
        Assert.Equal("All ", ChatText.Line(ChatText.Talk, "Ann", "allusers", "hi").Runs[2].Text);
        Assert.Equal(ChatText.Colour8, ChatText.Line(ChatText.Action, "Ann", "", "hi").Runs[4].Rgb);
    }

    [Theory]
    [InlineData(2001u, "")]
    [InlineData(2001u, "System")]
    [InlineData(2011u, "Ann")]
    public void SystemLinesHaveNoSpeakerAndTheServerColour(uint type, string speaker)
    {
        // Type 2001 with an empty or "System" speaker, and type 2011 with any speaker, become
        // system lines: one server-coloured run, the system tag and no speaker. Hidden keeps them
        // with all nine switches off and the speaker blacklisted.
        var l = ChatText.Line(type, speaker, "Bob", "news", 0x123456);
        Assert.Equal((ChatText.SystemTag, ""), (l.Tag, l.Speaker));
        Assert.Equal(new ChatRun[] { new("news", ChatText.Server) }, l.Runs);
        Assert.False(ChatGui.Hidden(l, new bool[9], ["Ann"]));
    }

    [Fact]
    public void MessageShortensItemLinksAndMakesSmileys()
    {
        // "[Item Sword 3 1]" shrinks to "[Sword] ", and "#05" becomes an empty run carrying icon
        // 5. "#70" stays text, while "#123" gives icon 12 followed by the text "3".
        Assert.Equal(new ChatRun[] { new("[Sword] ", 5), new("", 5, 5), new("x#70", 5), new("", 5, 12), new("3", 5) },
            ChatText.Message("[Item Sword 3 1] #05x#70#123", 5));
    }

    [Fact]
    public void RowsWrapWordsCutLongOnesAndWrapIcons()
    {
        // Each character measures 10 px, so a 50 px row holds five.
        static int M(string s) => s.Length * 10;
        var rows = ChatText.Rows([new("aa bb cc", 1)], M, 50);
        // " bb" at 20 px ends exactly at 50. "cc" then starts the next row at 0 without its
        // leading space.
        Assert.Equal([[(0, "aa"), (20, " bb")], [(0, "cc")]], rows.Select(r => r.Select(p => (p.px, p.run.Text)).ToList()).ToList());
        // A word longer than the row is cut every five characters, and the icon run joins the last
        // row after "kl".
        rows = ChatText.Rows([new("abcdefghijkl", 1), new("", 1, 3)], M, 50);
        Assert.Equal([["abcde"], ["fghij"], ["kl", ""]], rows.Select(r => r.Select(p => p.run.Text).ToList()).ToList());
        // After "abcd" (40 px) the icon run still wraps, so an icon takes more than the 10 px
        // left.
        Assert.Equal(2, ChatText.Rows([new("abcd", 1), new("", 1, 3)], M, 50).Count);
        Assert.Empty(ChatText.Rows([], M, 50));
    }

    [Fact]
    public void LogHeightRulesInvertEachOther()
    {
        // On a 700 px screen with 20 lines the jewel sits at 378, and LinesAt at 378 + 5 gives 20
        // back. Far-off heights clamp between 1 and MaxLines(700) = 45, and a zero screen still
        // allows one line.
        Assert.Equal(378, ChatText.JewelTop(700, 20));
        Assert.Equal((45, 1), (ChatText.MaxLines(700), ChatText.MaxLines(0)));
        Assert.Equal(20, ChatText.LinesAt(700, 378 + 5));
        Assert.Equal((1, 45), (ChatText.LinesAt(700, 5000), ChatText.LinesAt(700, -5000)));
    }

    [Theory]
    [InlineData(69, 60)]
    [InlineData(70, 30)]
    [InlineData(100, 15)]
    public void WorldWaitFallsWithLevel(int level, int wait) => Assert.Equal(wait, ChatText.WorldWait(level));

    [Fact]
    public void WorldWaitTextFillsMinutesSecondsAndTheLevel100Wait()
    {
        // 75 s prints as 1m15s with no padding, and 125 s as 2m5s. Below level 100 the text adds
        // the level-100 wait of 15 s; at level 100 it is left out.
        Assert.Equal("(You should wait 1m15s to speak again. If you level up to level 100, you only need to wait 0m15s to speak again.)",
            ChatText.WorldWaitText(75, 80));
        Assert.Equal("(You should wait 2m5s to speak again.)", ChatText.WorldWaitText(125, 100));
    }

    [Theory]
    [InlineData(2011u, "in the middle")]
    [InlineData(2012u, "at the top left")]
    [InlineData(2109u, "at the top right")]
    [InlineData(2112u, "in a message box")]
    [InlineData(2000u, null)]
    public void NoticePlaces(uint type, string? where) => Assert.Equal(where, ChatText.Notice(type));

    [Theory]
    [InlineData(2002u, "Shortcut_PublicBtn", 7)]
    [InlineData(2016u, "Shortcut_FactionBtn", 3)]
    [InlineData(2021u, "Shortcut_WorldBtn", 6)]
    [InlineData(2500u, null, -1)]
    public void ChannelsByType(uint type, string? tag, int setting)
    {
        Assert.Equal(tag, ChatText.Channel(type)?.tag);
        // The setting index ChannelOf returns must list the type in its Types, so both lookups
        // agree. Type 2500 has neither a tag nor a setting.
        int at = ChatGui.ChannelOf(type);
        Assert.Equal(setting, at);
        if (at >= 0) Assert.Contains(type, ChatGui.ChannelSettings[at].Types);
    }

    [Fact]
    public void HiddenBySwitchedOffChannelOrBlacklist()
    {
        var l = ChatText.Line(ChatText.Team, "Ann", "Bob", "hi");
        var show = ChatGui.DefaultShow.Select(c => c == '1').ToArray();
        Assert.False(ChatGui.Hidden(l, show, ["Bob"]));
        // The blacklist matches the speaker in any case ("ANN") but not the listener "Bob", and
        // switching off the team setting hides the line too.
        Assert.True(ChatGui.Hidden(l, show, ["ANN"]));
        show[ChatGui.ChannelOf(ChatText.Team)] = false;
        Assert.True(ChatGui.Hidden(l, show, []));
        Assert.False(ChatGui.Hidden(l, [true], []));
    }

    /// <summary>
    /// Colour takes a one-based index; 0 still returns a value rather than failing.
    /// </summary>
    [Theory]
    [InlineData(1, 14577196u)]
    [InlineData(0, 15859456u)]
    public void ColourByOneBasedIndex(int n, uint rgb) => Assert.Equal(rgb, ChatGui.Colour(n));

    [Fact]
    public void ReadPigeonKeepsWholeRowsOnly()
    {
        // A 12-byte header (client at 4, total at 8, a row count of 3 at 10), then 112-byte rows.
        // The buffer holds two whole rows and 50 bytes of a third.
        var d = new byte[12 + 2 * 112 + 50];
        BitConverter.GetBytes(77u).CopyTo(d, 4);
        BitConverter.GetBytes((ushort)9).CopyTo(d, 8);
        BitConverter.GetBytes((ushort)3).CopyTo(d, 10);
        // Row 1 has three uints at 0, 4 and 8, a name from 12, an int at 28 and text from 32. Row
        // 0 stays zero and reads as zeros and empty strings.
        int r = 12 + 112;
        BitConverter.GetBytes(4u).CopyTo(d, r);
        BitConverter.GetBytes(10u).CopyTo(d, r + 4);
        BitConverter.GetBytes(20u).CopyTo(d, r + 8);
        Encoding.Latin1.GetBytes("Ann").CopyTo(d, r + 12);
        BitConverter.GetBytes(2).CopyTo(d, r + 28);
        Encoding.Latin1.GetBytes("sale").CopyTo(d, r + 32);
        var (client, total, rows) = ChatGui.ReadPigeon(d);
        // Only the two whole rows come back, although the header counts 3.
        Assert.Equal((77u, 9, 2), (client, total, rows.Count));
        Assert.Equal((0u, 0u, 0u, "", 0, ""), rows[0]);
        Assert.Equal((4u, 10u, 20u, "Ann", 2, "sale"), rows[1]);
        // Eleven bytes are short of the 12-byte header, so all reads as zero with no rows.
        var none = ChatGui.ReadPigeon(new byte[11]);
        Assert.Equal((0u, 0, 0), (none.Client, none.Total, none.Rows.Count));
    }

    [Fact]
    public void PigeonPacketLaysOutTypeParamAndText()
    {
        var p = ChatGui.PigeonPacket(2, 0x01020304, "hey");
        // 17 bytes: the length as a ushort, 0x0802 little-endian, the pigeon type as an int, the
        // param little-endian, then a 1, the text length and its bytes.
        Assert.Equal(new byte[] { 17, 0, 0x02, 0x08, 2, 0, 0, 0, 4, 3, 2, 1, 1, 3, (byte)'h', (byte)'e', (byte)'y' }, p);
    }

    [Fact]
    public void PigeonRowsStep36Pixels()
    {
        Assert.Equal((30, 54, 286, 104, 125), ChatGui.PigeonRow(2));
        // A point at offset (153, 104) inside the pigeon window falls on control 1916, "urgent 5".
        var urgent = ChatGui.Pigeon.At(ChatGui.Pigeon.X + 153, ChatGui.Pigeon.Y + 104);
        Assert.Equal((1916, "urgent 5"), (urgent?.Id, urgent?.Name));
    }

    [Fact]
    public void MovesWithGroupsTheTabsAndTheNameList()
    {
        // Dragging the smileys moves the tabs and actions, the channel list moves with the names,
        // and the log moves alone.
        Assert.Equal([ChatGui.Tabs, ChatGui.Actions, ChatGui.Smileys], ChatGui.MovesWith(ChatGui.Smileys));
        Assert.Equal([ChatGui.Names, ChatGui.ChannelList], ChatGui.MovesWith(ChatGui.ChannelList));
        Assert.Equal([ChatGui.Log], ChatGui.MovesWith(ChatGui.Log));
    }

    [Fact]
    public void ClampKeepsTheGroupOnScreen()
    {
        GuiWindow W(int x, int w) => new(1, "w", x, 10, w, 50, [], []);
        GuiWindow[] group = [W(10, 100), W(50, 200)];
        // The pair spans x 10 to 250 and y 10 to 60, so on 1024 x 768 a move clamps to -10 up and
        // left, and to 1024 - 250 = 774 and 768 - 60 = 708 down and right.
        Assert.Equal((-10, -10), ChatGui.Clamp(group, -100, -100, 1024, 768));
        Assert.Equal((774, 708), ChatGui.Clamp(group, 2000, 2000, 1024, 768));
        // A window already 50 px past the left edge may not move further left (-5 becomes 0) but
        // may move 30 right, and it is not pulled back by itself.
        Assert.Equal((0, 5), ChatGui.Clamp([W(-50, 100)], -5, 5, 1024, 768));
        Assert.Equal((30, 0), ChatGui.Clamp([W(-50, 100)], 30, 0, 1024, 768));
    }
}
