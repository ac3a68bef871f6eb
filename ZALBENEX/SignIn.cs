/*
 * Signs a client into a game server and builds the binary packets it sends. Run first uses the
 * sign-in port: it sends a hello and a login record, then reads back a session token and the game
 * server's address. It then opens a second connection and agrees a key through modular
 * exponentiation. After that it sends a fingerprint and the token, and reads the connection's
 * inbox until the character record, an ANSWER_OK chat line and a position reply have all arrived.
 * Each packet builder frames its body through Packet with a 16-bit total length and a 16-bit id.
 * NpcTalk builds and parses dialogue packets, and Pk decides how an attack is refused under each
 * PK mode.
 */
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Concurrent;

namespace ZALBENEX;

/// <summary>
/// Gets a classic-protocol client that is standing in the world: logs in through the sign-in port,
/// opens the encrypted channel, says who it is, and stops once the character's map and position are known.
/// </summary>
public static class SignIn
{
    /// <summary>
    /// Prime, generator and server public value, all parsed from hex text in the key-exchange
    /// packet; Run raises both G and ServerKey to one random exponent mod P.
    /// </summary>
    private record Dh(BigInteger P, BigInteger G, BigInteger ServerKey);

    /// <summary>
    /// Shared limit of 15 seconds for connecting, for socket sends and reads, and for each wait on
    /// the game inbox.
    /// </summary>
    private const int TimeoutMs = 15_000;

    public const ushort NewClientHelloId = 8140;
    public const ushort ChangeAction = 81;
    public const int PingEveryMs = 10_000;
    public const ushort GetSurroundings = 114;
    public const ushort Teleport = 86;
    public const ushort RemoveEntity = 135;

    public const ushort Jump = 137;
    public const ushort PkMode = 96;
    public const ushort UsePortal = 85;
    public const ushort Revive = 94;
    public const ushort OpenCustom = 116;

    public const ushort ShowRevive = 1053;
    public const ushort HideRevive = 1054;

    /// <summary>
    /// Fails with <see cref="InvalidOperationException"/> carrying the server's own words when the
    /// sign-in is refused.
    /// </summary>
    public static SignInResult Run(string host, int authPort, string account, string password,
        string fingerprint, uint build, Action<string> log)
    {
        // The sign-in port first: it answers with where the game lives and with session proof.
        uint token;
        string gameHost;
        int gamePort;

        // The sign-in socket is disposed when this block ends, whether sign-in succeeds or throws;
        // only the token, host and port are carried out of it.
        using (var authSocket = Connect(host, authPort))
        {
            // One cipher object decrypts the hello, encrypts the request and decrypts the answer,
            // in that order.
            var sign = new AuthCipher();
            var stream = new NetworkStream(authSocket);

            // The server speaks first with 8 bytes: length, id 1059, then a 32-bit seed at offset
            // 4 that the password field is built from.
            var hello = ReadExact(stream, 8);
            sign.Decrypt(hello);
            if (BitConverter.ToUInt16(hello, 2) != 1059)
                throw new InvalidDataException("sign-in port did not open with 1059");
            int seed = BitConverter.ToInt32(hello, 4);
            log("sign-in port: seed received");

            // Client hello: length 8, id 8140, build number at offset 4.
            var ask = new byte[8];
            BitConverter.GetBytes((ushort)8).CopyTo(ask, 0);
            BitConverter.GetBytes(NewClientHelloId).CopyTo(ask, 2);
            BitConverter.GetBytes(build).CopyTo(ask, 4);

            // 276 bytes.
            var login = new byte[276];
            // Layout: header at 0, account in 16 bytes at 4, password field at 132 (4 + 16 + 112),
            // server name in 16 bytes at 260; bytes from 20 up to 132 stay zero.
            BitConverter.GetBytes((ushort)login.Length).CopyTo(login, 0);
            BitConverter.GetBytes((ushort)1086).CopyTo(login, 2);
            Ascii(account, 16).CopyTo(login, 4);
            PasswordField.Build(account, password, seed).CopyTo(login, 4 + 16 + 112);
            Ascii("ClassicLords", 16).CopyTo(login, 260);

            // Hello and login are joined, encrypted in one call and written together.
            var both = ask.Concat(login).ToArray();
            sign.Encrypt(both);
            stream.Write(both);

            // Exactly 52 bytes: id 1055 required, token at 4, result code at 8, game port at 12,
            // and the game host as a zero-padded 16-byte ASCII field at 20.
            var answer = ReadExact(stream, 52);
            sign.Decrypt(answer);
            if (BitConverter.ToUInt16(answer, 2) != 1055)
                throw new InvalidDataException("sign-in port answered " + BitConverter.ToUInt16(answer, 2));

            token = BitConverter.ToUInt32(answer, 4);
            uint result = BitConverter.ToUInt32(answer, 8);
            gamePort = BitConverter.ToInt32(answer, 12);
            gameHost = Encoding.ASCII.GetString(answer, 20, 16).TrimEnd('\0');

            log($"sign-in port: answer {result} ({ResultText(result)}), game server {gameHost}:{gamePort}");
            // Only result 2 counts as success; any other code throws with its text, so 12 gives
            // "banned" and 7 gives "code 7".
            if (result != 2) throw new InvalidOperationException("the server refused the sign-in: " + ResultText(result));
        }

        // The game port on its own connection, in its own encryption run.
        var socket = Connect(gameHost, gamePort);
        // If any step below throws, the game socket is disposed and the exception rethrown; on
        // success it stays open inside the returned GameConnection.
        try
        {
            var stream = new NetworkStream(socket);
            var session = new GameCipher();

            var dh = ReadDhPacket(stream, session);
            log("game port: key exchange packet received");

            // 64 random bytes make a 512-bit exponent; pubkey = G^random mod P goes to the server,
            // and shared = ServerKey^random mod P becomes the session key.
            var random = RandomBig(64);
            var pubkey = BigInteger.ModPow(dh.G, random, dh.P);
            var shared = BigInteger.ModPow(dh.ServerKey, random, dh.P);

            // TrimStart removes the leading 0 that the X format adds when the top hex digit is 8
            // to F, so 255 would give "FF" before padding to 128 characters.
            var answerDh = DhAnswer(pubkey.ToString("X").TrimStart('0').PadLeft(128, '0'));
            // The answer is encrypted and sent before SetKey, so the agreed key only applies to
            // packets after it.
            session.Encrypt(answerDh);
            stream.Write(answerDh);
            session.SetKey(shared.ToByteArray(isUnsigned: true, isBigEndian: true));

            var game = new GameConnection(socket, session);

            // Each fingerprint byte is XORed with 0xAB before it goes out under id 8060.
            var fp = Encoding.ASCII.GetBytes(fingerprint);
            for (int i = 0; i < fp.Length; i++) fp[i] ^= 0xAB;
            game.Send(Packet(8060, fp));

            // 13-byte body: the sign-in token in its first four bytes, the rest zero.
            var hero = new byte[13];
            BitConverter.GetBytes(token).CopyTo(hero, 0);
            game.Send(Packet(1052, hero));
            log("game port: token sent");

            var result = new SignInResult { Connection = game };

            // The loop ends only once a record with a nonzero hero id and an ANSWER_OK line have
            // both arrived, in either order; each wait can throw TimeoutException.
            bool ready = false;
            while (result.HeroId == 0 || !ready)
            {
                var p = Next(game);
                // Chat: the text is the fourth chunk; NEW_ROLE and a 32-bit 2101 at offset 8 end
                // sign-in, and any other chat is kept.
                if (p.Id == 1004)
                {
                    string text = ChatText(p.Data);
                    if (text == "ANSWER_OK") { ready = true; continue; }
                    if (text == "NEW_ROLE")
                        throw new InvalidOperationException("this account has no character yet");
                    if (BitConverter.ToUInt32(p.Data, 8) == 2101)
                        throw new InvalidOperationException("the server said: " + text);
                    result.Early.Add(p);
                }
                else if (p.Id == 1006)
                {
                    // Fixed offsets into the record; Level is read only when byte 66 exists, and
                    // Name is the first chunk starting at 108, or "" when there is none.
                    result.HeroId = BitConverter.ToUInt32(p.Data, 4);
                    result.Mesh = BitConverter.ToUInt32(p.Data, 8);
                    result.Hair = BitConverter.ToUInt16(p.Data, 12);
                    result.Health = BitConverter.ToUInt16(p.Data, 60);
                    result.Mana = BitConverter.ToUInt16(p.Data, 62);
                    result.Level = p.Data.Length > 66 ? p.Data[66] : (byte)0;
                    result.Name = Strings(p.Data, 108).FirstOrDefault() ?? "";
                    result.Hero = p.Data;
                }
                else
                {
                    // Packets not consumed here go to Early in arrival order, for the caller to
                    // handle.
                    result.Early.Add(p);
                }
            }
            log($"game port: character {result.Name} (look {result.Mesh}, hair {result.Hair})");

            // 74 asks where the character is standing.
            game.Send(Action(result.HeroId, 74));
            while (true)
            {
                var p = Next(game);
                // Only a 10010 whose type at offset 20 is 74 ends the wait; other packets,
                // including other 10010 replies, go to Early.
                if (p.Id == 10010 && BitConverter.ToUInt16(p.Data, 20) == 74)
                {
                    result.MapId = BitConverter.ToUInt32(p.Data, 8);
                    result.X = BitConverter.ToUInt16(p.Data, 24);
                    result.Y = BitConverter.ToUInt16(p.Data, 26);
                    break;
                }
                result.Early.Add(p);
            }
            log($"game port: standing on map {result.MapId} at {result.X},{result.Y}");

            // These two actions are sent without waiting; their replies arrive later on the
            // returned connection.
            game.Send(Action(result.HeroId, GetSurroundings));
            game.Send(Action(result.HeroId, 75));
            return result;
        }
        catch { socket.Dispose(); throw; }
    }

    /// <summary>An action packet (10010) of the given type for the character.</summary>
    public static byte[] Action(uint heroId, ushort type)
    {
        // Body layout: hero id at 0, a value slot at 8 left zero, tick count at 12, type at 16;
        // Packet then adds a 4-byte header.
        var action = new byte[33];
        BitConverter.GetBytes(heroId).CopyTo(action, 0);
        BitConverter.GetBytes(Environment.TickCount).CopyTo(action, 12);
        BitConverter.GetBytes(type).CopyTo(action, 16);
        return Packet(10010, action);
    }

    /// <summary>An action that carries a number.</summary>
    public static byte[] Action(uint heroId, ushort type, uint value)
    {
        var a = Action(heroId, type);
        // The array already includes the 4-byte header, so offset 8 here is body offset 4.
        BitConverter.GetBytes(value).CopyTo(a, 8);
        return a;
    }

    public static byte[] Ping(uint heroId)
    {
        // 76-byte body under id 1009 with hero id at 0, the value 27 at 8 and tick count at 12;
        // Equip and DropMoney use the same layout with 4 and 12.
        var p = new byte[76];
        BitConverter.GetBytes(heroId).CopyTo(p, 0);
        BitConverter.GetBytes(27u).CopyTo(p, 8);
        BitConverter.GetBytes(Environment.TickCount).CopyTo(p, 12);
        return Packet(1009, p);
    }

    /// <summary>Asks the server about the entity with the given id.</summary>
    public static byte[] RequestEntity(uint heroId, uint id)
    {
        // Offset 8 counts the header, so the entity id lands at body offset 4.
        var p = Action(heroId, 102);
        BitConverter.GetBytes(id).CopyTo(p, 8);
        return p;
    }

    /// <summary>A swing with a weapon.</summary>
    public static byte[] Melee(uint heroId, uint target) => Attack(heroId, 2, target);

    /// <summary>An arrow.</summary>
    public static byte[] Shoot(uint heroId, uint target) => Attack(heroId, 28, target);

    /// <summary>
    /// Body: tick count at 0, attacker at 4, target at 8, type at 16; Melee passes 2 and Shoot 28.
    /// </summary>
    private static byte[] Attack(uint heroId, uint type, uint target)
    {
        var a = new byte[36];
        BitConverter.GetBytes(Environment.TickCount).CopyTo(a, 0);
        BitConverter.GetBytes(heroId).CopyTo(a, 4);
        BitConverter.GetBytes(target).CopyTo(a, 8);
        BitConverter.GetBytes(type).CopyTo(a, 16);
        return Packet(1022, a);
    }

    /// <summary>Puts an item that is in the bag on.</summary>
    public static byte[] Equip(uint uniqueId)
    {
        var a = new byte[76];
        BitConverter.GetBytes(uniqueId).CopyTo(a, 0);
        BitConverter.GetBytes(4u).CopyTo(a, 8);
        BitConverter.GetBytes(Environment.TickCount).CopyTo(a, 12);
        return Packet(1009, a);
    }

    /// <summary>Drops the given amount of silver.</summary>
    public static byte[] DropMoney(uint amount)
    {
        var a = new byte[76];
        BitConverter.GetBytes(amount).CopyTo(a, 0);
        BitConverter.GetBytes(12u).CopyTo(a, 8);
        BitConverter.GetBytes(Environment.TickCount).CopyTo(a, 12);
        return Packet(1009, a);
    }

    /// <summary>Picks up the item lying at the given place.</summary>
    public static byte[] PickUp(uint itemId, uint raw, int x, int y)
    {
        // Coordinates are cut to 16 bits; the value 3 goes at offset 14.
        var a = new byte[20];
        BitConverter.GetBytes(itemId).CopyTo(a, 0);
        BitConverter.GetBytes(raw).CopyTo(a, 4);
        BitConverter.GetBytes((ushort)x).CopyTo(a, 8);
        BitConverter.GetBytes((ushort)y).CopyTo(a, 10);
        BitConverter.GetBytes((ushort)3).CopyTo(a, 14);
        return Packet(1101, a);
    }

    public static byte[] JumpTo(uint heroId, int x, int y, int fromX, int fromY, uint mapId)
    {
        // Offsets count the 4-byte header: destination at 8 and 10, origin at 24 and 26, map at
        // 28, and all ones at 32, the last four bytes of the 37.
        var p = Action(heroId, Jump);
        BitConverter.GetBytes((ushort)x).CopyTo(p, 8);
        BitConverter.GetBytes((ushort)y).CopyTo(p, 10);
        BitConverter.GetBytes((ushort)fromX).CopyTo(p, 24);
        BitConverter.GetBytes((ushort)fromY).CopyTo(p, 26);
        BitConverter.GetBytes(mapId).CopyTo(p, 28);
        BitConverter.GetBytes(uint.MaxValue).CopyTo(p, 32);
        return p;
    }

    /// <summary>Changes the character's pose and facing, sent with his position.</summary>
    public static byte[] Pose(uint heroId, int pose, int facing, int x, int y)
    {
        // Offsets count the header: pose at 8, facing at 22, X and Y at 24 and 26.
        var p = Action(heroId, ChangeAction);
        BitConverter.GetBytes((uint)pose).CopyTo(p, 8);
        BitConverter.GetBytes((ushort)facing).CopyTo(p, 22);
        BitConverter.GetBytes((ushort)x).CopyTo(p, 24);
        BitConverter.GetBytes((ushort)y).CopyTo(p, 26);
        return p;
    }

    /// <summary>
    /// Tells the server he steps in <paramref name="direction"/> (0..7), walking or running.
    /// </summary>
    public static byte[] Walk(uint heroId, int direction, bool run, uint mapId)
    {
        var p = new byte[20];
        // The low three bits hold the direction, so 9 is sent as 1; the bits above get a random
        // multiple of 8 below 256, so direction 3 with random 5 gives 43.
        BitConverter.GetBytes((uint)((direction & 7) + 8 * Random.Shared.Next(32))).CopyTo(p, 0);
        BitConverter.GetBytes(heroId).CopyTo(p, 4);
        BitConverter.GetBytes((uint)(run ? 1 : 0)).CopyTo(p, 8);
        BitConverter.GetBytes(Environment.TickCount).CopyTo(p, 12);
        BitConverter.GetBytes(mapId).CopyTo(p, 16);
        return Packet(10005, p);
    }

    public static byte[] Report(uint sequence, byte[] text, bool newFile)
    {
        // Text over 1000 bytes is cut to 1000; its length goes in 16 bits at 4 and the new-file
        // flag at 6, and byte 7 stays zero.
        int n = Math.Min(text.Length, 1000);
        var p = new byte[8 + n];
        BitConverter.GetBytes(sequence).CopyTo(p, 0);
        BitConverter.GetBytes((ushort)n).CopyTo(p, 4);
        p[6] = (byte)(newFile ? 1 : 0);
        Array.Copy(text, 0, p, 8, n);
        return Packet(10099, p);
    }

    /// <summary>
    /// The length counts the 4-byte header, so a 10-byte body gives 14.
    /// </summary>
    public static byte[] Packet(ushort id, byte[] body)
    {
        var p = new byte[4 + body.Length];
        BitConverter.GetBytes((ushort)p.Length).CopyTo(p, 0);
        BitConverter.GetBytes(id).CopyTo(p, 2);
        body.CopyTo(p, 4);
        return p;
    }

    private static string ResultText(uint r) => r switch
    {
        1 => "wrong account or refused",
        2 => "ok",
        12 => "banned",
        13 => "email not verified",
        _ => "code " + r,
    };

    private static Packet Next(GameConnection c)
    {
        // Waits up to TimeoutMs; on timeout the message is the connection's Closed text when that
        // is set.
        if (c.Inbox.TryTake(out var p, TimeoutMs)) return p;
        throw new TimeoutException(c.Closed ?? "the game server went quiet");
    }

    private static Dh ReadDhPacket(NetworkStream s, GameCipher c)
    {
        // Size is an int32 at offset 11 and must lie in 100..2048; size - 4 more bytes follow, so
        // a size of 200 gives 211 bytes in total.
        var head = ReadExact(s, 15);
        c.Decrypt(head);
        int size = BitConverter.ToInt32(head, 11);
        if (size is < 100 or > 2048) throw new InvalidDataException("key exchange size " + size);
        var rest = ReadExact(s, size - 4);
        c.Decrypt(rest);
        var packet = head.Concat(rest).ToArray();

        // Parsing starts after the 15-byte head: three length-prefixed fields are skipped, then
        // Text reads P, G and the server key, moving at past each one.
        int at = 15;
        string Text() { int n = BitConverter.ToInt32(packet, at); string text = Encoding.ASCII.GetString(packet, at + 4, n); at += 4 + n; return text; }
        at += 4 + BitConverter.ToInt32(packet, at);
        at += 4 + BitConverter.ToInt32(packet, at);
        at += 4 + BitConverter.ToInt32(packet, at);
        BigInteger p = Hex(Text());
        BigInteger g = Hex(Text());
        BigInteger serverKey = Hex(Text());

        // The 8 bytes right after the server key must read TQServer.
        if (Encoding.ASCII.GetString(packet, at, 8) != "TQServer")
            throw new InvalidDataException("key exchange packet has no TQServer seal");
        return new Dh(p, g, serverKey);
    }

    private static byte[] DhAnswer(string key128)
    {
        // Letters gives random lowercase letters; layout is 7 letters, an int32 slot at 7, 12, the
        // 12-letter secret, the key length, the key, then TQClient.
        byte[] Letters(int n) => RandomNumberGenerator.GetBytes(n).Select(x => (byte)(97 + x % 26)).ToArray();
        var secret = Letters(12);
        using var packet = new MemoryStream();
        var writer = new BinaryWriter(packet);
        writer.Write(Letters(7));
        writer.Write(0);
        writer.Write(secret.Length);
        writer.Write(secret);
        writer.Write(key128.Length);
        writer.Write(Encoding.ASCII.GetBytes(key128));
        writer.Write(Encoding.ASCII.GetBytes("TQClient"));
        var data = packet.ToArray();
        // The zero slot at 7 gets the length counted from byte 7; a 128-character key gives 167
        // bytes, so it holds 160.
        BitConverter.GetBytes(data.Length - 7).CopyTo(data, 7);
        return data;
    }

    /// <summary>
    /// The leading "0" keeps the value positive, since HexNumber otherwise reads a top digit of 8
    /// to F as a negative sign.
    /// </summary>
    private static BigInteger Hex(string h) => BigInteger.Parse("0" + h, System.Globalization.NumberStyles.HexNumber);
    private static BigInteger RandomBig(int bytes)
        => new BigInteger(RandomNumberGenerator.GetBytes(bytes), isUnsigned: true, isBigEndian: true);

    /// <summary>The chat line among its chunks.</summary>
    private static string ChatText(byte[] d)
    {
        // Chunks start at offset 24 and the chat line is the fourth one; fewer than four chunks
        // give "".
        var chunks = Strings(d, 24);
        return chunks.Length > 3 ? chunks[3] : "";
    }

    /// <summary>Byte-counted chunks as the server packs them: a count, then a length and a text each.</summary>
    private static string[] Strings(byte[] d, int at)
    {
        // Reading stops at the end of the data, and each length is clamped to what remains, so a
        // short packet gives fewer or shorter chunks instead of throwing.
        if (at >= d.Length) return [];
        var result = new List<string>();
        byte count = d[at++];
        for (int i = 0; i < count && at < d.Length; i++)
        {
            int n = Math.Min((int)d[at++], d.Length - at);
            result.Add(Encoding.Latin1.GetString(d, at, n));
            at += n;
        }
        return result.ToArray();
    }

    /// <summary>
    /// Keeps at most size - 1 characters, so at least one zero byte ends the field; a 20-character
    /// account keeps 15 in 16 bytes.
    /// </summary>
    private static byte[] Ascii(string s, int size)
    {
        var b = new byte[size];
        Encoding.ASCII.GetBytes(s.Length > size - 1 ? s[..(size - 1)] : s).CopyTo(b, 0);
        return b;
    }

    private static Socket Connect(string host, int port)
    {
        // ReceiveTimeout also limits blocking reads on a NetworkStream over this socket, so a
        // stalled ReadExact fails instead of waiting forever.
        var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
        { NoDelay = true, ReceiveTimeout = TimeoutMs, SendTimeout = TimeoutMs };
        // IPv4 only. On a timeout or a failed connect the socket is disposed before throwing.
        try { if (!s.ConnectAsync(host, port).Wait(TimeoutMs)) throw new TimeoutException($"no answer from {host}:{port}"); }
        catch { s.Dispose(); throw; }
        return s;
    }

    /// <summary>
    /// ReadExactly throws EndOfStreamException if the peer closes before n bytes arrive.
    /// </summary>
    private static byte[] ReadExact(NetworkStream s, int n)
    { var b = new byte[n]; s.ReadExactly(b); return b; }
}

/// <summary>One piece of an NPC dialogue packet.</summary>
public sealed record NpcPart(byte Type, byte Id, ushort Param, string Text);

/// <summary>
/// Builds the open (2031) and reply (2032) dialogue packets and reads one dialogue part from a
/// received packet.
/// </summary>
public static class NpcTalk
{
    public const byte Text = 1, Choice = 2, Input = 3, Face = 4, End = 100;
    public const byte Answer = 101, Leave = 255;
    public const string OkSection = "Button230", BoxSection = "Edit230";

    /// <summary>Starts talking to an NPC.</summary>
    public static byte[] Talk(uint npc)
    {
        var p = new byte[12];
        BitConverter.GetBytes(npc).CopyTo(p, 0);
        return SignIn.Packet(2031, p);
    }

    public static byte[] Reply(uint npc, byte choice, string typed = "")
    {
        // Typed text is cut to 255 characters so its length fits the byte at 9; bytes 4 and 5 stay
        // zero.
        var box = Encoding.Latin1.GetBytes(typed.Length > 255 ? typed[..255] : typed);
        var p = new byte[10 + box.Length];
        BitConverter.GetBytes(npc).CopyTo(p, 0);
        p[6] = choice;
        p[7] = Answer;
        p[8] = 1;
        p[9] = (byte)box.Length;
        box.CopyTo(p, 10);
        return SignIn.Packet(2032, p);
    }

    /// <summary>
    /// Needs 12 bytes: type at 11, id at 10, param at 8; text comes only when byte 12 is nonzero
    /// and 14 bytes exist, with its length at 13 clamped and each ~ turned into a space.
    /// </summary>
    public static NpcPart? Read(byte[] d) => d.Length < 12 ? null : new NpcPart(
        d[11], d[10], BitConverter.ToUInt16(d, 8),
        d.Length < 14 || d[12] == 0 ? "" : Encoding.Latin1.GetString(d, 14, Math.Min(d[13], d.Length - 14)).Replace('~', ' '));

    /// <summary>Where the dialogue window's picture, text and the two answer columns start.</summary>
    public static (int Face, int Text, int Odd, int Even) Places(GameFiles files)
    {
        // A missing file, section or key, or a value that is not an integer, falls back to its
        // default, so with no info.ini the result is (10, 84, 22, 282).
        var ini = files.Read("ini/info.ini");
        var section = ini != null ? Ini.Section(ini, "TaskDlg") : null;
        int V(string key, int fallback) =>
            section != null && section.TryGetValue(key, out var s) && int.TryParse(s, out int n) ? n : fallback;
        return (V("FaceX", 10), V("TextX", 84), V("OddX", 22), V("EvenX", 282));
    }

    /// <summary>The NPC dialogue window.</summary>
    public static readonly GuiWindow Window = new(173, "npc talk", 240, 60, 544, 200,
        [new Hud.Piece("Dialog23", 0, 0, 200, 0, 0)],
        [new Hud.Control(1180, 512, 8, 20, 20, "Button5", "X", 0)]);
}

public static class Pk
{
    public const uint ModePk = 0, ModePeace = 1, ModeTeam = 2, ModeCapture = 3;
    public const uint Blue = 1, Dead = 32, Ghost = 1024, Red = 16384, Black = 32768;
    public const string Walk = "walk";

    /// <summary>
    /// What an attack on another character is answered with under the given mode: <see cref="Walk"/>,
    /// a message id, or null when the attack goes ahead.
    /// </summary>
    public static string? Refusal(uint mode, bool player, bool guard, uint flags, bool guildMate, bool ctrl)
    {
        // Players: peace mode always walks; capture walks unless the target has Blue or Black;
        // team walks for guild mates; otherwise a guild mate is refused unless ctrl is held.
        if (player)
        {
            if (mode == ModePeace) return Walk;
            if (mode == ModeCapture && (flags & (Blue | Black)) == 0) return Walk;
            if (mode == ModeTeam && guildMate) return Walk;
            return guildMate && !ctrl ? "100126" : null;
        }
        // Guards: peace and capture refuse with their own message, and other modes refuse unless
        // ctrl is held, so PK mode without ctrl gives "100029".
        if (guard)
        {
            return mode switch
            {
                ModePeace => "10358",
                ModeCapture => "100061",
                _ => !ctrl ? "100029" : null,
            };
        }
        return null;
    }

    /// <summary>
    /// 24-byte body with 12 in its first four bytes, sent under id 1107.
    /// </summary>
    public static byte[] AskGuild() { var p = new byte[24]; BitConverter.GetBytes(12u).CopyTo(p, 0); return SignIn.Packet(1107, p); }

    /// <summary>The PK mode panel.</summary>
    public static readonly GuiWindow Panel = new(191, "PK modes", 734, 670, 200, 25,
        [],
        [new Hud.Control(1639, 0, 1, 43, 18, Hud.PkSections[0], "PK", 0),
         new Hud.Control(1637, 50, 1, 43, 18, Hud.PkSections[2], "Team", 0),
         new Hud.Control(1636, 100, 1, 43, 18, Hud.PkSections[1], "Peace", 0),
         new Hud.Control(1638, 150, 1, 43, 18, Hud.PkSections[3], "Capture", 0)]);

    /// <summary>
    /// Maps each Panel control id to the mode it selects.
    /// </summary>
    public static readonly Dictionary<int, uint> Modes = new()
    {
        [1639] = ModePk,
        [1637] = ModeTeam,
        [1636] = ModePeace,
        [1638] = ModeCapture,
    };

    /// <summary>
    /// Indexed by mode value, matching the constants: 0 PK, 1 Peace, 2 Team, 3 Capture.
    /// </summary>
    public static readonly string[] ModeNames = ["PK", "Peace", "Team", "Capture"];

    public static readonly string[] Guards = ["Guard", "Guard1", "Guard2", "Patrol"];
}
