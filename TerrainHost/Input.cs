namespace TerrainHost;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ZALBENEX;

/// <summary>Carries the spectated hero's map and position from pass to game.</summary>
internal sealed class Link : IDisposable
{
    /// <summary>
    /// This bounds every connect, socket read and send, and each wait for the next sign-in packet.
    /// </summary>
    private const int TimeoutMs = 15_000;
    public GameConnection? Conn;
    public RelayFeed? Feed;
    public uint MapId;
    public uint HeroId;
    public ushort X, Y;
    /// <summary>The packets that ride along with the hero's own.</summary>
    public readonly List<Packet> Early = new();

    /// <summary>Whatever the connection delivers, direct or through the relay.</summary>
    public BlockingCollection<Packet> Inbox => Conn?.Inbox ?? Feed!.Inbox;
    /// <summary>
    /// Exactly one of Conn and Feed is set, so a null Conn means the relay's reason is the one to
    /// report.
    /// </summary>
    public string? Closed => Conn == null ? Feed!.Closed : Conn.Closed;

    /// <summary>Sends a packet on a direct link; a relay link sends nothing.</summary>
    public void Send(byte[] packet) => Conn?.Send(packet);
    public void Dispose() { Conn?.Dispose(); Feed?.Dispose(); }

    /// <summary>Reads a watching link that the relay handed over already in the hero's
    /// game, so there is nothing to log in or check: one frame of hello, then the same
    /// packets a direct link would carry.</summary>
    public static Link OpenRelay(string host, int port)
    {
        Socket s = Connect(host, port);
        try
        {
            NetworkStream n = new(s);
            byte[] hello = RelayFeed.ReadFrame(n);
            if (hello.Length < 16 || Encoding.ASCII.GetString(hello, 0, 4) != RelayFeed.Magic)
                throw new InvalidDataException("the relay did not say hello");
            Link link = new()
            {
                MapId = BitConverter.ToUInt32(hello, 4),
                HeroId = BitConverter.ToUInt32(hello, 8),
                X = BitConverter.ToUInt16(hello, 12),
                Y = BitConverter.ToUInt16(hello, 14),
            };
            // The feed starts its reader thread, so the hello frame has to be off the stream
            // before this line or it would be queued as a packet.
            link.Feed = new RelayFeed(s, n);
            Log.Line($"watching map {link.MapId} from {link.X},{link.Y} through the relay {host}:{port}");
            return link;
        }
        catch { s.Dispose(); throw; }
    }

    /// <summary>Logs in, finds the hero and where he stands.
    /// Null if the sign-in server gave no token.</summary>
    public static Link? Open(string host, int port)
    {
        // ---- pass
        uint token;
        string gameIp;
        int gamePort;
        using (Socket s = Connect(host, port))
        {
            AuthCipher a = new();
            NetworkStream n = new(s);
            byte[] hello = ReadExact(n, 8); a.Decrypt(hello);
            if (BitConverter.ToUInt16(hello, 2) != 1059) throw new InvalidDataException("sign-in port did not open with 1059");
            byte[] account = new byte[8];
            BitConverter.GetBytes((ushort)8).CopyTo(account, 0);
            BitConverter.GetBytes((ushort)8087).CopyTo(account, 2);
            a.Encrypt(account); n.Write(account);
            byte[] got = ReadExact(n, 40); a.Decrypt(got);
            if (BitConverter.ToUInt16(got, 2) != 8087)
                throw new InvalidDataException($"sign-in port answered {BitConverter.ToUInt16(got, 2)}");
            // Reply layout: token at 4, map at 8, game port at 12, X at 16, Y at 18, then the game
            // address as 16 NUL-padded ASCII bytes at 20.
            token = BitConverter.ToUInt32(got, 4);
            gamePort = BitConverter.ToInt32(got, 12);
            gameIp = Encoding.ASCII.GetString(got, 20, 16).TrimEnd('\0');
            Log.Line($"pass: token {(token == 0 ? "none (the server said no)" : "received")}, map {BitConverter.ToUInt32(got, 8)} at {BitConverter.ToUInt16(got, 16)},{BitConverter.ToUInt16(got, 18)}, game {gameIp}:{gamePort}");
            // A zero token is a refusal; returning null lets the caller count refusals apart from
            // errors.
            if (token == 0) return null;
        }

        // ---- game
        Socket g = Connect(gameIp, gamePort);
        try
        {
            NetworkStream n = new(g);
            GameCipher c = new();
            var (p, gBase, gPublic) = ReadDhPacket(n, c);
            // 64 random bytes give a 512-bit private exponent, read unsigned so it is never
            // negative.
            BigInteger mine = new(RandomNumberGenerator.GetBytes(64), isUnsigned: true, isBigEndian: true);
            BigInteger answerInt = BigInteger.ModPow(gBase, mine, p);    // what we send back
            BigInteger key = BigInteger.ModPow(gPublic, mine, p);        // what both ends share
            // The field is fixed at 128 hex digits, so the value is left-padded with zeros.
            // TrimStart first drops the extra leading '0' that the "X" format adds when the top
            // bit is set.
            byte[] answer = DhAnswer(answerInt.ToString("X").TrimStart('0').PadLeft(128, '0'));
            c.Encrypt(answer); n.Write(answer);      // still under the key exchange's own permute
            c.SetKey(key.ToByteArray(isUnsigned: true, isBigEndian: true));

            // From here on, packets are taken only from conn's Inbox through Next, never from n
            // directly.
            GameConnection conn = new(g, c);
            Link link = new() { Conn = conn };
            byte[] join = new byte[13];
            BitConverter.GetBytes(token).CopyTo(join, 0);
            conn.Send(SignIn.Packet(1052, join));

            // The two replies may come in either order, so the loop waits for both. Anything else
            // arriving meanwhile goes to Early, not dropped.
            bool answered = false;
            while (link.HeroId == 0 || !answered)
            {
                Packet pkt = Next(conn);
                if (pkt.Id == 1004 && ChatText(pkt.Data) == "ANSWER_OK") answered = true;
                else if (pkt.Id == 1006) link.HeroId = BitConverter.ToUInt32(pkt.Data, 4);
                else link.Early.Add(pkt);
            }

            conn.Send(SignIn.Action(link.HeroId, 74));      // ask where they are
            while (true)
            {
                Packet pkt = Next(conn);
                // The length check guards the reads at 20, 24 and 26, since 28 bytes is the least
                // that holds Y. Other 10010 packets fall through to Early.
                if (pkt.Id == 10010 && pkt.Data.Length >= 28 && BitConverter.ToUInt16(pkt.Data, 20) == 74)
                {
                    link.MapId = BitConverter.ToUInt32(pkt.Data, 8);
                    link.X = BitConverter.ToUInt16(pkt.Data, 24);
                    link.Y = BitConverter.ToUInt16(pkt.Data, 26);
                    break;
                }
                link.Early.Add(pkt);
            }
            conn.Send(SignIn.Action(link.HeroId, SignIn.GetSurroundings));
            Log.Line($"watching map {link.MapId} from {link.X},{link.Y} (watcher id {link.HeroId:X8})");
            return link;
        }
        catch { g.Dispose(); throw; }
    }

    private static Packet Next(GameConnection c)
    {
        if (c.Inbox.TryTake(out Packet p, TimeoutMs)) return p;
        throw new TimeoutException(c.Closed ?? "the game server went quiet");
    }

    /// <summary>Parses the key exchange packet: Diffie-Hellman parameters as hex text,
    /// every field a 4-byte length followed by its bytes, after the header.</summary>
    private static (BigInteger p, BigInteger g, BigInteger gPublic) ReadDhPacket(NetworkStream s, GameCipher c)
    {
        // The size at offset 11 counts from offset 11 onward, so its own 4 bytes are already read
        // and only size - 4 remain.
        byte[] head = ReadExact(s, 15); c.Decrypt(head);
        int size = BitConverter.ToInt32(head, 11);
        // This bounds the allocation: a size outside 100..2048 is not treated as a key exchange.
        if (size < 100 || size > 2048) throw new InvalidDataException($"key exchange size {size}");
        byte[] rest = ReadExact(s, size - 4); c.Decrypt(rest);
        byte[] all = head.Concat(rest).ToArray();
        int at = 15;
        // one number, read where the byte runs say it is
        BigInteger Text()
        {
            int len = BitConverter.ToInt32(all, at);
            string t = Encoding.ASCII.GetString(all, at + 4, len);
            at += 4 + len;
            // The leading "0" keeps HexNumber parsing from reading a first digit of 8 or above as
            // a negative two's-complement value.
            return BigInteger.Parse("0" + t, System.Globalization.NumberStyles.HexNumber);
        }
        // The first three length-prefixed fields are skipped unread; the next three are p, g and
        // the server's public value, in that order.
        at += 4 + BitConverter.ToInt32(all, at);
        at += 4 + BitConverter.ToInt32(all, at);
        at += 4 + BitConverter.ToInt32(all, at);
        BigInteger prime = Text();
        BigInteger g = Text();
        BigInteger gPublic = Text();
        // at now sits just past the third number, where the 8-byte seal must follow.
        if (Encoding.ASCII.GetString(all, at, 8) != "TQServer")
            throw new InvalidDataException("key exchange packet has no TQServer seal");
        return (prime, g, gPublic);
    }

    /// <summary>Our side of the key exchange: random letters as padding, the key as
    /// hex text, then the client's seal.</summary>
    private static byte[] DhAnswer(string key128)
    {
        byte[] Letters(int n) => RandomNumberGenerator.GetBytes(n).Select(x => (byte)('a' + x % 26)).ToArray();
        byte[] junk = Letters(12);
        using MemoryStream ms = new();
        BinaryWriter w = new(ms);
        w.Write(Letters(7));
        w.Write(0);
        w.Write(junk.Length);
        w.Write(junk);
        w.Write(key128.Length);
        w.Write(Encoding.ASCII.GetBytes(key128));
        w.Write(Encoding.ASCII.GetBytes("TQClient"));
        byte[] packet = ms.ToArray();
        // The size at offset 7 counts every byte after the 7 leading letters, itself included:
        // 7+4+4+12+4+128+8 = 167 bytes in all, so 160 is written.
        BitConverter.GetBytes(packet.Length - 7).CopyTo(packet, 7);
        return packet;
    }

    /// <summary>The text out of a chat packet: a count byte, then length-prefixed strings.</summary>
    private static string ChatText(byte[] d)
    {
        // The strings start at offset 24; a shorter packet holds no text and gives "".
        int at = 24;
        if (at >= d.Length) return "";
        byte n = d[at++];
        for (int i = 0; i < n && at < d.Length; i++)
        {
            // Each length is clamped to what remains, so a short packet yields a cut string
            // instead of an exception.
            int len = Math.Min(d[at++], d.Length - at);
            string s = Encoding.Latin1.GetString(d, at, len);
            at += len;
            if (i == 3) return s;   // SAY's fourth string is what was said
        }
        return "";
    }

    private static Socket Connect(string host, int port)
    {
        Socket s = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
        { NoDelay = true, ReceiveTimeout = TimeoutMs, SendTimeout = TimeoutMs };
        // Waiting on the task bounds name lookup and connect, which ReceiveTimeout and SendTimeout
        // do not cover.
        // On a timeout or a failed connect the socket is disposed before throwing.
        try
        {
            if (!s.ConnectAsync(host, port).Wait(TimeoutMs))
                throw new TimeoutException($"no answer from {host}:{port}");
        }
        catch { s.Dispose(); throw; }
        return s;
    }

    private static byte[] ReadExact(NetworkStream s, int n)
    {
        byte[] b = new byte[n];
        // ReadExactly throws at end of stream, so callers never get a partly filled buffer.
        s.ReadExactly(b);
        return b;
    }
}

/// <summary>
/// What the relay sends a watcher: the game's own packets, one per length-prefixed
/// frame, on a connection that is already past the login.
/// </summary>
internal sealed class RelayFeed : IDisposable
{
    public const string Magic = "CTR1";
    public const int MaxFrame = 65535;
    public readonly BlockingCollection<Packet> Inbox = new();
    private readonly Socket _socket;
    private readonly NetworkStream _stream;
    public volatile string? Closed;

    public RelayFeed(Socket socket, NetworkStream stream)
    {
        _socket = socket;
        _stream = stream;
        // 60 s without a byte makes the read throw, which ReadLoop turns into Closed and the end
        // of Inbox.
        _socket.ReceiveTimeout = 60_000;
        new Thread(ReadLoop) { IsBackground = true, Name = "relay-reader" }.Start();
    }

    private void ReadLoop()
    {
        try
        {
            while (true)
            {
                byte[] frame = ReadFrame(_stream);
                Inbox.Add(new Packet(BitConverter.ToUInt16(frame, 2), frame));
            }
        }
        catch (Exception ex)
        {
            // Closed is set before CompleteAdding, so a consumer that sees the collection end can
            // already read why.
            Closed = "the relay closed or went quiet (" + ex.Message + ")";
            Inbox.CompleteAdding();
        }
    }

    /// <summary>One frame: a 4-byte length, then that many bytes. A length out of range
    /// means the stream has lost its place, and the right thing is to let go of it.</summary>
    public static byte[] ReadFrame(Stream s)
    {
        byte[] lenb = new byte[4];
        s.ReadExactly(lenb);
        int len = BitConverter.ToInt32(lenb, 0);
        // The 4-byte floor leaves room for the type read at offset 2. The ceiling stops a garbled
        // length from forcing a huge allocation.
        if (len < 4 || len > MaxFrame) throw new InvalidDataException("relay frame size " + len);
        byte[] b = new byte[len];
        s.ReadExactly(b);
        return b;
    }

    /// <summary>A payload, framed the way the relay reads one.</summary>
    public static byte[] Frame(byte[] payload)
    {
        byte[] f = new byte[4 + payload.Length];
        // The prefix counts only the payload, matching ReadFrame: a 10-byte payload becomes 14
        // bytes with length 10.
        BitConverter.GetBytes(payload.Length).CopyTo(f, 0);
        payload.CopyTo(f, 4);
        return f;
    }

    public void Dispose()
    {
        // Shutdown can throw on a socket that is no longer connected; ignoring that lets the
        // socket still be disposed.
        try { _socket.Shutdown(SocketShutdown.Both); } catch { }
        _socket.Dispose();
    }
}
