namespace ZALBENEX;

using System.Buffers.Binary;
using System.Text;

/// <summary>The chat windows: settings, blacklist, name list, action tabs, actions and smileys, the log, the broadcast list and its confirmation, and the message box.</summary>
public static class ChatGui
{
    /// <summary>Each channel's tick, its colour well and the packet types it carries.</summary>
    public static readonly ChannelSetting[] ChannelSettings =
    [
        new("Talk",    1338, false, 1339, [2000]),
        new("Whisper", 1343, false, 1346, [2001]),
        new("Team",    1341, false, 1345, [2003]),
        new("Guild",   1340, false, 1347, [2004, 2016]),
        new("Clan",    2447, false, 1361, [2006]),
        new("Friend",  1342, false, 1348, [2009]),
        new("World",   2445, false, 2446, [2021]),
        new("Action",  1357, true,  1358, [2002]),
        new("Filter",  1344, false, 0, []),
    ];

    /// <summary>
    /// Types lists every packet type the channel carries, and Guild has two. Because Filter's Types
    /// is empty, ChannelOf never returns Filter's index. Its Well of 0 matches the Settings window,
    /// which has no Filter colour control.
    /// </summary>
    public readonly record struct ChannelSetting(string Name, int Check, bool TickOnFrame0, int Well, uint[] Types);

    /// <summary>The colours a channel's well can show.</summary>
    public static readonly uint[] Colours =
    [
        14577196, 16756141, 1207036, 3469055, 16133406, 11403181, 15859456, 15395305,
    ];

    /// <summary>Each channel shown, in ChannelSettings order, the Filter off.</summary>
    public const string DefaultShow = "111111110";

    /// <summary>
    /// The smiley grid has 7 columns by 3 rows, so 21 cells, set 32 pixels apart with the first
    /// cell at (3, 3). Cell 9 sits in column 2, row 1, at (67, 35).
    /// </summary>
    public const int SmileyPitch = 32;
    public const int SmileyCols = 7;
    public const int SmileyRows = 3;
    public const int SmileyX = 3;
    public const int SmileyY = 3;

    /// <summary>A colour by 1-based index, Colours[6] for anything outside 1-8.</summary>
    public static uint Colour(int n) => n is >= 1 and <= 8 ? Colours[n - 1] : Colours[6];

    /// <summary>The colour indexes against Colours, 1-based.</summary>
    public static readonly int[] Palette = [1, 2, 5, 4, 3, 6, 7, 8];

    /// <summary>The channel a packet type belongs to, by index into ChannelSettings; -1 for a type no channel carries.</summary>
    public static int ChannelOf(uint type) =>
        Array.FindIndex(ChannelSettings, c => ((ReadOnlySpan<uint>)c.Types).Contains(type));

    public const int BlackMax = 20;
    public const int NamesMax = 20;

    /// <summary>A speaker's line is hidden when its channel is switched off or the speaker is blacklisted.</summary>
    public static bool Hidden(ChatLine l, bool[] show, IEnumerable<string> black)
    {
        // A line with no speaker is never hidden, whatever its channel or the blacklist.
        if (l.Speaker.Length == 0) return false;
        // A type that no channel carries gives -1 and skips the channel test.
        int c = ChannelOf(l.Type);
        // A show array shorter than ChannelSettings leaves the missing channels shown. DefaultShow
        // has one digit for each of the nine channels.
        if (c >= 0 && c < show.Length && !show[c]) return true;
        // Blacklisted names are compared ordinally and ignoring case, so "Bob" also hides "BOB".
        return black.Contains(l.Speaker, StringComparer.OrdinalIgnoreCase);
    }

    private static Hud.Piece Back(string section, int frame = 0, int x = 0, int y = 0) =>
        new(section, frame, 0, 512, x, y);

    private static Hud.Control K(int id, int x, int y, int w, int h, string section = "", string name = "") =>
        new(id, x, y, w, h, section, name);

    /// <summary>Settings: the channel ticks, their colour wells, the buttons and the colour frames.</summary>
    public static readonly GuiWindow Settings = new(139, "chat settings", 388, 266, 248, 235,
    [
        Back("Dialog36"), Back("Image36", 0, 87, 20),
    ],
    [
        K(1338,  35,  43, 55, 20, "Check360", "Talk"), K(1340, 136,  43, 55, 20, "Check361", "Guild"),
        K(1341,  35,  67, 55, 20, "Check362", "Team"), K(2447, 136,  67, 55, 20, "Main3_FamilyPic", "Clan"),
        K(1343,  35,  93, 55, 20, "Check364", "Whisper"), K(1342, 136,  93, 55, 20, "Check363", "Friend"),
        K(1344,  35, 119, 55, 20, "Check365", "Filter"), K(2445, 136, 119, 55, 20, "Main3_WorldPic", "World"),
        K(1357,  35, 145, 55, 20, "Check366", "Action"),
        K(1339,  93,  45, 16, 16, "", "Talk colour"), K(1347, 194,  45, 16, 16, "", "Guild colour"),
        K(1345,  93,  69, 16, 16, "", "Team colour"), K(1361, 194,  69, 16, 16, "", "Clan colour"),
        K(1346,  93,  95, 16, 16, "", "Whisper colour"), K(1348, 194,  95, 16, 16, "", "Friend colour"),
        K(2446, 194, 120, 16, 16, "", "World colour"), K(1358,  93, 147, 16, 16, "", "Action colour"),
        K(1336,  39, 168, 59, 20, "Button360", "Chat Log"), K(1337, 148, 168, 59, 20, "Button361", "Msg Filter"),
        K(1667,  39, 196, 64, 22, "Button4", "Help"),   K(1334, 148, 196, 64, 22, "Button3", "Close"),
        K(1335, 214,  23, 14, 12, "Button5", "X"),
        K(1349, 116,  40, 16, 16, "Image360"), K(1350, 116,  56, 16, 16, "Image361"),
        K(1351, 116,  72, 16, 16, "Image362"), K(1352, 116,  86, 16, 16, "Image363"),
        K(1353, 116, 102, 16, 16, "Image364"), K(1354, 116, 118, 16, 16, "Image365"),
        K(1355, 116, 134, 16, 16, "Image366"), K(1356, 116, 150, 16, 16, "Image367"),
    ]);

    /// <summary>
    /// There is one 1-based colour index for each of the first eight channels in ChannelSettings
    /// order, and Filter has none. Palette maps 7 and 8 to themselves, so whether these are read
    /// directly or through Palette, Talk gets Colour(8) = 15395305 and the rest get Colour(7) =
    /// 15859456.
    /// </summary>
    public const string DefaultColours = "87777777";

    /// <summary>Black: the list, its scroll buttons, the name box and the buttons.</summary>
    public static readonly GuiWindow Black = new(239, "black list", 388, 280, 248, 238,
    [
        Back("Dialog36"), Back("Image37", 0, 81, 21), Back("Image37", 1, 29, 120),
    ],
    [
        K(1695,  25, 41, 196, 75, "", "list"), K(1, 205,  41, 16, 16, "Button173", "up"), K(2, 205,  97, 16, 16, "Button174", "down"),
        K(1700, 102, 122, 108, 16, "", "name box"),
        K(1697,  39, 160, 59, 19, "Button363", "Delete"), K(1698, 148, 160, 59, 19, "Button362", "Add"),
        K(1667,  39, 195, 60, 22, "Button4", "Help"), K(1699, 148, 195, 60, 22, "Button3", "Close"),
        K(1696, 214,  23, 14, 12, "Button5", "X"),
    ]);

    /// <summary>Names: the list and its scroll buttons.</summary>
    public static readonly GuiWindow Names = new(148, "name list", 117, 404, 110, 300,
    [
        Back("Dialog24"),
    ],
    [
        K(1099, 0, 0, 110, 300, "", "list"),
        K(1, 94,   0, 16, 16, "Button173", "up"),
        K(2, 94, 281, 16, 16, "Button174", "down"),
    ]);

    /// <summary>Tabs: the action and emotion tabs above the Actions and Smileys panels.</summary>
    public static readonly GuiWindow Tabs = new(367, "action tabs", 574, 520, 250, 20, [],
    [
        K(2475,   0, 0, 63, 20, "Action_ActBtn", "Action"),
        K(2476,  63, 0, 63, 20, "Action_PhizBtn", "Emotion"),
    ]);

    /// <summary>Actions, its ten action buttons.</summary>
    public static readonly GuiWindow Actions = new(140, "actions", 573, 550, 226, 140,
    [
        Back("Action_DialogActBG"),
    ],
    [
        K(1536,  10,  10, 36, 36, "Action_Act0Btn", "Cool"), K(1537,  60,  10, 36, 36, "Action_Act1Btn", "Kneel"),
        K(1538, 110,  10, 36, 36, "Action_Act2Btn", "Sad"), K(1539, 160,  10, 36, 36, "Action_Act3Btn", "Happy"),
        K(1540,  10,  50, 36, 36, "Action_Act4Btn", "Angry"), K(1541,  60,  50, 36, 36, "Action_Act5Btn", "Lie"),
        K(1088, 110,  50, 36, 36, "Action_Act6Btn", "Dance"), K(1726, 160,  50, 36, 36, "Action_Act7Btn", "Wave"),
        K(1090,  10,  90, 36, 36, "Action_Act8Btn", "Bow"), K(1091,  60,  90, 36, 36, "Action_Act9Btn", "Sit"),
    ]);

    /// <summary>Each action button's pose.</summary>
    public static readonly Dictionary<int, int> Poses = new()
    {
        [1536] = 230, [1537] = 210, [1538] = 170, [1539] = 150, [1540] = 160,
        [1541] = 270, [1088] = 280, [1726] = 190, [1090] = 200, [1091] = 250,
    };

    /// <summary>
    /// These are pose values from Poses, namely Kneel (210), Sit (250) and Lie (270).
    /// </summary>
    public static readonly HashSet<int> Holds = [250, 270, 210];

    /// <summary>Smileys, its help button and the two pages.</summary>
    public static readonly GuiWindow Smileys = new(274, "smileys", 574, 550, 226, 140,
    [
        Back("Dialog50"),
    ],
    [
        K(1719,  21, 120, 59, 17, "Button4", "Help"),
        K(1721,  71, 119, 40, 20, "Button500", "Last"), K(1722, 116, 119, 40, 20, "Button501", "Next"),
    ]);

    /// <summary>Every window.</summary>
    public static readonly GuiWindow[] All;

    /// <summary>The log view's channel tabs, each with the packet types it shows; null shows every type.</summary>
    public static readonly (int Id, uint[] Types)[] LogTabs =
    [
        (1658, null),     (1572, null),
        (1659, [2000]),   (1660, [2001]),
        (1571, [2110]),   (1661, [2004, 2016]), (2448, [2006]), (1662, [2009]),
        (1663, [2003]),   (2447, [2021]),
        (1570, [2500]),
    ];

    /// <summary>The chat log window.</summary>
    public static readonly GuiWindow Log = new(218, "chat log", 200, 100, 680, 446,
    [
        Back("Log_LogBG"), Back("Log_LogBG", 1, 512, 0),
    ],
    [
        K(2403,  17,  32, 123, 23, "Log_AllMessageBtn", "All Messages"), K(2404,  17,  55, 123, 23, "Log_SystemBtn", "System Messages"),
        K(1568,  17,  78, 123, 23, "Log_LinkManBtn", "Contacts"),    K(2416,  17, 100, 126, 312, "", "contacts"),
        K(1658, 150,  30,  62, 22, "Log_LogAllBtn", "All"),     K(1572, 212,  30,  62, 22, "Log_WithMeBtn", "With me"),
        K(1659, 274,  30,  46, 22, "Log_LogGBtn", "Talk"),       K(1660, 313,  30,  38, 22, "Log_LogSBtn", "Whisper"),
        K(1571, 352,  30,  38, 22, "Log_LeaveWordBtn", "Leave word"),  K(1661, 391,  30,  38, 22, "Log_LogFacBtn", "Guild"),
        K(2448, 430,  30,  38, 22, "Log_FamilyBtn", "Clan"),     K(1662, 469,  30,  38, 22, "Log_LogFrdBtn", "Friend"),
        K(1663, 508,  30,  38, 22, "Log_LogTeamBtn", "Team"),    K(2447, 547,  30,  38, 22, "Log_WorldBtn", "World"),
        K(1570, 586,  30,  62, 22, "Log_LongSoundBtn", "Broadcast"),
        K(1653, 150,  55, 470, 330, "", "text"),
        K(1573, 630,  58, 19, 19, "Button173", "up"), K(2408, 630, 390, 19, 19, "Button174", "down"),
        K(2406, 200, 418, 25, 19, "Public_LeftBtn", "page up"), K(2405, 252, 418, 20, 20, "", "page"),
        K(1569, 300, 418, 25, 19, "Public_RightBtn", "page down"),
        K(1654,  22, 420, 14, 14, "", "record"),
        K(1655, 450, 415, 92, 22, "Log_LogDelBtn", "Delete"), K(1656, 550, 415, 92, 22, "Log_DeletTodayBtn", "Delete today"),
        K(1657, 585,   5, 45, 20, "Button3", "Close"),
    ]);

    /// <summary>Pigeon's controls: the title, the close and scroll buttons, the four list tabs, then two urgency buttons for each of the ten rows.</summary>
    private static Hud.Control[] PigeonControls()
    {
        // The fixed controls come first, so the urgency buttons start at index 8 of the array.
        var list = new List<Hud.Control>
        {
            K(1524,  60, 10, 220, 32, "", "title"), K(1692, 304, 12, 20, 20, "Button5", "X"),
            K(1531, 302, 32, 20, 20, "Button173", "page up"),  K(1532, 302, 370, 20, 20, "Button174", "page down"),
            K(1899,  30, 395, 64, 20, "ad_queue", "to go out"),  K(1900,  93, 395, 80, 20, "ad_myqueue", "mine to go out"),
            K(1901, 168, 395, 64, 20, "ad_publish", "gone out"), K(1902, 231, 395, 80, 20, "ad_my", "mine gone out"),
        };
        // Row k takes ids 1906 + 5k and 1907 + 5k at y = 32 + 36k. Row 2, for example, gets 1916
        // and 1917 at y 104, and row 9 gets 1951 and 1952 at y 356.
        for (int k = 0; k < 10; k++)
        {
            list.Add(K(1906 + 5 * k, 153, 32 + 36 * k, 60, 18, "ad_urgent5", "urgent 5"));
            list.Add(K(1907 + 5 * k, 216, 32 + 36 * k, 60, 18, "ad_frist", "urgent 15"));
        }
        return [.. list];
    }

    /// <summary>Each pigeon row's layout values by row index.</summary>
    public static (int, int, int, int, int) PigeonRow(int k) => (30, 54, 286, 32 + 36 * k, 53 + 36 * k);

    public static readonly GuiWindow Pigeon = new(294, "broadcast list", 100, 35, 340, 450,
    [
        Back("ad_MainBG"),
    ], PigeonControls());

    /// <summary>The title frames for the four broadcast lists.</summary>
    public static readonly string[] PigeonTitles = ["Pic_notissue", "Pic_mynotissue", "Pic_issue", "Pic_myissue"];

    /// <summary>The broadcast confirmation, with OK and Cancel.</summary>
    public static readonly GuiWindow PigeonConfirm = new(296, "broadcast confirm", 378, 293, 268, 182,
    [
        Back("Dialog15"),
    ],
    [
        K(1522, 84, 80, 34, 17, "Button150", "OK"), K(1523, 175, 80, 34, 17, "Button151", "Cancel"),
    ]);

    /// <summary>The message box, with OK and Cancel.</summary>
    public static readonly GuiWindow Box = new(158, "message box", 365, 300, 290, 108,
    [
        Back("Dialog15"),
    ],
    [
        K(1665, 115, 67, 37, 19, "Button150", "OK"), K(1664, 215, 67, 37, 19, "Button151", "Cancel"),
    ]);

    /// <summary>
    /// All static field initializers run before this body, in declaration order, so none of the
    /// windows listed here is null yet. ChannelList is not part of All.
    /// </summary>
    static ChatGui() => All =
    [
        Settings, Black, Names, Tabs, Actions, Smileys, Log, Pigeon, PigeonConfirm, Box,
        Pk.Panel,
    ];

    /// <summary>The channel list beside the name list.</summary>
    public static readonly GuiWindow ChannelList = new(174, "channel list", 254, 452, 56, 250, [], []);

    /// <summary>Reads a broadcast list packet: its client, its total and each row's type, times, name, copy count and message.</summary>
    public static (uint Client, int Total, List<(uint Type, uint Sent, uint Received, string Name, int Copy, string Message)> Rows) ReadPigeon(byte[] d)
    {
        // Each field has a fixed width and is cut at its first NUL, so padding bytes never reach
        // the text. A field that is all NUL gives "".
        static string Text(byte[] f, int at, int len) => Encoding.Latin1.GetString(f, at, len).Split('\0')[0];
        var rows = new List<(uint, uint, uint, string, int, string)>();
        // A packet shorter than the 12-byte header yields client 0, total 0 and no rows.
        if (d.Length < 12) return (0, 0, rows);
        // The row count is read at offset 10. Reading stops at the last row that fits whole, so a
        // truncated packet gives fewer rows instead of throwing. A 236-byte packet, for example,
        // holds 12 + 2 * 112 bytes and so gives at most two rows.
        int count = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(10));
        for (int i = 0; i < count && 12 + (i + 1) * 112 <= d.Length; i++)
        {
            // Each 112-byte row holds the type at 0, sent at 4, received at 8, the name in 16
            // bytes at 12, the copy count at 28 and the message in 80 bytes at 32.
            int at = 12 + i * 112;
            rows.Add((BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(at)),
                BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(at + 4)),
                BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(at + 8)),
                Text(d, at + 12, 16), BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(at + 28)),
                Text(d, at + 32, 80)));
        }
        // The header is at least 12 bytes at this point, so reading the client at offset 4 and the
        // total at offset 8 stays in bounds.
        return (BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4)), BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(8)), rows);
    }

    /// <summary>The broadcast packet 2050: a byte type, a uint param, the message's length and its text.</summary>
    public static byte[] PigeonPacket(byte type, uint param, string message = "")
    {
        byte[] msg = Encoding.Latin1.GetBytes(message);
        // The body holds the type at 0, bytes 1 to 3 left zero, param at 4 to 7, the value 1 at 8,
        // the length at 9 and the text from 10. An empty message gives a 10-byte body with length
        // 0.
        var body = new byte[10 + msg.Length];
        body[0] = type;
        BitConverter.GetBytes(param).CopyTo(body, 4);
        body[8] = 1;
        body[9] = (byte)msg.Length;
        msg.CopyTo(body, 10);
        return SignIn.Packet(2050, body);
    }

    /// <summary>The windows that move together with a window: the tabs with their two panels, the name list with the channel list, any other alone.</summary>
    public static GuiWindow[] MovesWith(GuiWindow w) =>
        ReferenceEquals(w, Tabs) || ReferenceEquals(w, Actions) || ReferenceEquals(w, Smileys) ? [Tabs, Actions, Smileys]
        : ReferenceEquals(w, Names) || ReferenceEquals(w, ChannelList) ? [Names, ChannelList]
        : [w];

    /// <summary>A group's drag, clamped so no member leaves the screen further than it already has.</summary>
    public static (int X, int Y) Clamp(GuiWindow[] group, int dx, int dy, int screenW, int screenH)
    {
        // minX is the largest leftward move every member can take, and maxX is the smallest
        // rightward room. For windows at X 10 and 50, with widths 100 and 200 on a 1024-wide
        // screen, minX is -10 and maxX is 774.
        int minX = group.Max(w => -w.X), maxX = group.Min(w => screenW - w.W - w.X);
        int minY = group.Max(w => -w.Y), maxY = group.Min(w => screenH - w.H - w.Y);
        // Widening each range to include 0 keeps min at or below max, which Math.Clamp needs, even
        // when a member is already off screen or wider than it. In that case the group can still
        // stay put, or move back towards the screen.
        return (Math.Clamp(dx, Math.Min(minX, 0), Math.Max(maxX, 0)), Math.Clamp(dy, Math.Min(minY, 0), Math.Max(maxY, 0)));
    }
}
