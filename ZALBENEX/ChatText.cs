/*
 * Turns raw chat frames and message fields into coloured log lines and lays them out in rows. Read
 * pulls the type and text fields out of a frame, then Line picks a channel tag and builds coloured
 * runs through Message, which shortens item links and splits out smiley icons. Rows wraps those
 * runs into pixel rows using a measuring function from the caller. The rest works out
 * world-channel wait times and their tip text, and converts between the log's height in lines and
 * the jewel position above the shortcut bar.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ZALBENEX;

// Chat log text: channel tags and colours, raw chat frame parsing, smiley and
// item markers, and wrapping into rows.
public static class ChatText
{
    /// <summary>
    /// Name colours the speaker and listener runs, Plain the joining words and Server whole system
    /// lines; Channel hands out Colour7 and Colour8 per channel.
    /// </summary>
    public const uint Name = 0xAAFFAA, Plain = 0xFFFFFF, Server = 0xFFFF00, Colour7 = 0xF1FF00, Colour8 = 0xEAE9E9;

    /// <summary>
    /// Message type codes; only those that Channel maps get a channel tag, so Register, Dialog and
    /// Broadcast lines come out as system lines in Line.
    /// </summary>
    public const uint Talk = 2000, Whisper = 2001, Action = 2002, Team = 2003, Guild = 2004,
        Family = 2006, Friend = 2009, Service = 2014, Ally = 2016, World = 2021, Register = 2100,
        Dialog = 2101, Broadcast = 2500;

    /// <summary>
    /// Two-digit markers #00 to #67 become icons, and #68 and above stay in the text.
    /// </summary>
    public const int Smileys = 68;
    /// <summary>
    /// Pitch is the row height in pixels that the jewel and line-count arithmetic below steps by.
    /// </summary>
    public const int TagX = 0, TextX = 52, Pitch = 14, NewestTagAboveBar = 13, TextAboveTag = 1, LeftButtonAboveBar = 2;
    public const int StripTextX = 45, IconAdvance = 18, IconRaise = 4, WrapWidth = 600;

    /// <summary>
    /// Level needed for the world channel; WorldWait gives 60 s below it, 30 s below level 100 and
    /// 15 s from level 100.
    /// </summary>
    public const int WorldLevel = 70;
    public const string WorldTooLow = "(You haven`t reached level 70, and so you can`t use the World Channel.)",
        WorldWaitTip1 = "(You should wait %dm%ds to speak again.)",
        WorldWaitTip2 = "(You should wait %dm%ds to speak again. If you level up to level %d, you only need to wait %dm%ds to speak again.)";

    public const uint CentreColour = 0xFF00FF;
    public const double CentreSeconds = 3;
    public const int CentreWidth = 300;
    public const int BroadcastLevel = 50, BroadcastMax = 80;

    // seconds between two world channel messages, by level
    public static int WorldWait(int level) => level < WorldLevel ? 60 : level < 100 ? 30 : 15;

    /// <summary>
    /// Both templates take minutes and then seconds of the wait left in their first two %d slots,
    /// so left 75 gives 1m15s. Below level 100 the longer tip also fills in level 100 and the 15 s
    /// wait at that level, written as 0m15s.
    /// </summary>
    public static string WorldWaitText(int left, int level)
    {
        string Ms(string s, int secs) => ReplaceFirst(ReplaceFirst(s, "%d", (secs / 60).ToString()), "%d", (secs % 60).ToString());
        string tip = Ms(WorldWaitTip1, left);
        if (level >= 100) return tip;
        int fastest = WorldWait(100);
        return ReplaceFirst(ReplaceFirst(ReplaceFirst(Ms(WorldWaitTip2, left), "%d", "100"), "%d", (fastest / 60).ToString()), "%d", (fastest % 60).ToString());
    }

    /// <summary>
    /// Replaces only the first ordinal match, and a string without a match comes back unchanged.
    /// This is how the %d slots above are filled one at a time, left to right.
    /// </summary>
    public static string ReplaceFirst(string s, string what, string replacement)
    {
        int at = s.IndexOf(what, StringComparison.Ordinal);
        return at >= 0 ? s[..at] + replacement + s[(at + what.Length)..] : s;
    }

    // where each notice type is shown
    public static string Notice(uint type) => type switch
    {
        2011 => "in the middle",
        2012 => "at the top left",
        2108 or 2109 => "at the top right",
        2112 => "in a message box",
        _ => null
    };

    // shortcut-bar tag and text colour per channel
    public static (string tag, uint colour)? Channel(uint type) => type switch
    {
        2000 or 2002 => ("Shortcut_PublicBtn", Colour8),
        2001 => ("Shortcut_PersonalBtn", Colour7),
        2003 => ("Shortcut_TeamBtn", Colour7),
        2004 or 2016 => ("Shortcut_FactionBtn", Colour7),
        2006 => ("Shortcut_FamilyBtn", Colour7),
        2009 => ("Shortcut_FriendBtn", Colour7),
        2014 => ("Shortcut_ServerBtn", Colour7),
        2021 => ("Shortcut_WorldBtn", Colour7),
        _ => null
    };

    public const string SystemTag = "Shortcut_SystemBtn";
    /// <summary>
    /// Byte 24 holds the field count, and each field follows as a length byte and then Latin-1
    /// text; a length that runs past the end is cut to what is left. The type is the 32-bit value
    /// at offset 8. Frames under 25 bytes or with fewer than four fields give null. The third field
    /// is skipped, and only the fourth, the message, has its control characters replaced.
    /// </summary>
    public static (uint type, string speaker, string listener, string message)? Read(byte[] d)
    {
        if (d.Length < 25) return null;
        var f = new List<string>();
        int j = 24;
        for (int n = d[j++], i = 0; i < n && j < d.Length; i++)
        {
            int l = Math.Min(d[j++], d.Length - j);
            f.Add(Encoding.Latin1.GetString(d, j, l));
            j += l;
        }
        return f.Count < 4 ? null : (BitConverter.ToUInt32(d, 8), f[0], f[1], Clean(f[3]));

    }

    // control characters print as spaces
    public static string Clean(string s) => new(s.Select(c => c < 0x20 ? ' ' : c).ToArray());

    // one log line from raw message fields: system lines get the system tag and
    // the server colour, channel lines read "speaker speaks to listener: message"
    public static ChatLine Line(uint type, string speaker, string listener, string message, uint? colour = null)
    {
        var line = new ChatLine { Type = type, Listener = listener, Message = message };
        var ch = Channel(type);
        // An unknown channel type, an empty speaker or SYSTEM in any case all give a system line,
        // so a null from Channel never reaches ch.Value below.
        if (ch is null || speaker.Length == 0 || speaker.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase))
        {
            line.Tag = SystemTag;
            line.Runs.AddRange(Message(message, Server));
        }
        else
        {
            line.Tag = ch.Value.tag;
            line.Speaker = speaker;
            // An empty listener, ALL or ALLUSERS is shown as "All ".
            bool all = listener.Length == 0 || listener.Equals("ALL", StringComparison.OrdinalIgnoreCase) || listener.Equals("ALLUSERS", StringComparison.OrdinalIgnoreCase);
            // Icon -1 marks a text run.
            line.Runs.Add(new(speaker, Name, -1));
            line.Runs.Add(new(" speaks to ", Plain, -1));
            line.Runs.Add(new(all ? "All " : listener, Name, -1));
            line.Runs.Add(new(": ", Plain, -1));
            // A colour passed by the caller overrides the channel's own colour.
            line.Runs.AddRange(Message(message, colour ?? ch.Value.colour));
        }
        return line;
    }

    // item links shortened to "[name]", "#NN" (below Smileys) turned into icons
    static readonly Regex ItemLink = new(@"\[Item (\S+) \d+ \d+\]");
    /// <summary>
    /// Yields text and icon runs in order, all in the given colour. For example, "hi#05!" gives
    /// "hi", then an empty-text run with icon 5, then "!"; "#70" stays in the text because 70 is
    /// not below Smileys. Item links are collapsed first, so "[Item Sword 1 2]" reads "[Sword]".
    /// </summary>
    public static IEnumerable<ChatRun> Message(string message, uint rgb)
    {
        string text = ItemLink.Replace(message, "[$1]");
        int from = 0;
        // The bound leaves room for two digits after each '#'; from marks the start of text not
        // yet yielded.
        for (int i = 0; i + 2 < text.Length; i++)
        {
            if (text[i] != '#' || !char.IsAsciiDigit(text[i + 1]) || !char.IsAsciiDigit(text[i + 2])) continue;
            int icon = (text[i + 1] - '0') * 10 + (text[i + 2] - '0');
            if (icon >= Smileys) continue;
            if (i > from) yield return new(text[from..i], rgb, -1);
            yield return new("", rgb, icon);
            // Steps past the two digits so they are not scanned again.
            i += 2;
            from = i + 1;
        }
        if (from < text.Length) yield return new(text[from..], rgb, -1);
    }

    /// <summary>
    /// Places runs left to right, each with its x offset in pixels within its row, and starts a new
    /// row when the next piece would pass width. Icons take IconAdvance pixels. Text is cut into
    /// chunks made of leading spaces plus one word, or trailing spaces at the very end. A chunk
    /// that does not fit starts a new row with its leading spaces dropped, so width 600, x at 580
    /// and " hello" measuring 40 puts "hello" at x 0 on the next row.
    /// </summary>
    public static List<List<(int px, ChatRun run)>> Rows(IReadOnlyList<ChatRun> runs, Func<string, int> measure, int width)
    {
        var rows = new List<List<(int, ChatRun)>> { new() };
        int x = 0;
        void Put(ChatRun r, int w)
        {
            if (x > 0 && x + w > width)
            {
                rows.Add(new()); x = 0;
            }
            rows[^1].Add((x, r)); x += w;
        }
        foreach (var run in runs)
        {
            if (run.Icon >= 0) { Put(run, IconAdvance); continue; }
            foreach (Match chunk in Regex.Matches(run.Text, @"\s*\S+|\s+$"))
            {
                string word = chunk.Value;
                int w = measure(word);
                if (x + w <= width) { rows[^1].Add((x, run with { Text = word })); x += w; continue; }
                if (x > 0)
                {
                    rows.Add(new()); x = 0;
                    word = word.TrimStart(); if (word.Length == 0) continue; w = measure(word);
                }
                // A word still wider than the row is cut into the longest prefixes that fit, each
                // on its own row at x 0. A prefix never shrinks below one character, so a single
                // character that is too wide still lands on a row.
                while (word.Length > 1 && w > width)
                {
                    int n = word.Length - 1; while (n > 1 && measure(word[..n]) > width) n--;
                    rows[^1].Add((0, run with { Text = word[..n] })); rows.Add(new()); word = word[n..]; w = measure(word);
                }
                rows[^1].Add((x, run with { Text = word })); x += w;
            }
        }
        // Empty rows are dropped, so no runs at all give an empty list.
        return rows.Where(r => r.Count > 0).ToList();
    }

    // The jewel's top steps Pitch px per line above DefaultLines; MaxLines is
    // the tallest the log can grow before it would overlap the bar.
    public const int DefaultLines = 17, JewelAboveBarAtDefault = 280, ButtonAboveJewel = 21;
    /// <summary>
    /// Each line above DefaultLines raises the jewel by Pitch; barTop 700 gives 420 at 17 lines and
    /// 378 at 20 lines.
    /// </summary>
    public static int JewelTop(int barTop, int lines) => barTop - JewelAboveBarAtDefault + Pitch * (DefaultLines - lines);
    /// <summary>
    /// Keeps JewelTop at least ButtonAboveJewel pixels from the top edge. For example, barTop 700
    /// gives 17 + 399 / 14 = 45 lines and a jewel at 28; the result is never below 1.
    /// </summary>
    public static int MaxLines(int barTop) => Math.Max(1, DefaultLines + (barTop - JewelAboveBarAtDefault - ButtonAboveJewel) / Pitch);
    /// <summary>
    /// The inverse of JewelTop for a dragged top, rounded to the nearest line and clamped to
    /// 1..MaxLines; barTop 700 and top 378 give 20.
    /// </summary>
    public static int LinesAt(int barTop, int top) => Math.Clamp((int)Math.Round(DefaultLines - (top - (barTop - JewelAboveBarAtDefault)) / (double)Pitch), 1, MaxLines(barTop));

    /// <summary>
    /// Message templates keyed by numeric or named ids; %s and %u mark slots for values.
    /// </summary>
    public static readonly Dictionary<string, string> Texts = new()
    {
        ["11016"] = "The team channel cannot be added to the black list. ",
        ["11017"] = "Are you sure you want to add %s to your black list?",
        ["11024"] = "(Cost 5 CPs)",
        ["11026"] = "The message is too long to broadcast.",
        ["11029"] = "You haven`t broadcasted any messages.",
        ["11032"] = "Would you like to pay %u CPs to make your message to be the %u one to be broadcasted?",
        ["11033"] = "Would you like to pay 15 CPs to make your message to be the 1st one to be broadcasted?",
        ["11035"] = "You can use the Broadcast channel right after you reach level 50.",
        ["11037"] = "You didn`t enter anything to broadcast.",
        ["11043"] = "Are you sure you want to broadcast it?",
        ["10372"] = "Are you sure you want to drop it?",
        ["10358"] = "Activate the PK mode to attack your target.",
        ["100029"] = "Hold the Ctrl key and left click to attack the guard.",
        ["100061"] = "You can`t attack the target in this PK mode!",
        ["100126"] = "Hold the Ctrl key and left click to attack your guild members.",
        ["STR_BUY_ITEM_MONEY_CONFIRM"] = "Do you want to pay %u silver to buy a %s?",
        ["STR_BLACK_NAME_FULL"] = "Your Black List is full. Delete some names to add a new one.",
        ["STR_DEL_CHATLOG"] = "Are you sure you want to delete the chat log?"
    };

}
