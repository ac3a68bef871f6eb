// Stand-in for the game's server, for runs and tests: the sign-in port, the game port and the
// relay port on 127.0.0.1, all serving one world (World.cs) through ZALBENEX's own protocol
// classes.
namespace StubGameServer;

using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using TerrainHost;
using ZALBENEX;

/// <summary>The three ports and the world behind them; Dispose ends every connection cleanly.</summary>
public sealed class Server : IDisposable
{
    // The 1024-bit MODP group of RFC 2409 (a safe prime) with generator 2.
    private static readonly BigInteger Prime = BigInteger.Parse("0FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD1"
        + "29024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245"
        + "E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381"
        + "FFFFFFFFFFFFFFFF", System.Globalization.NumberStyles.HexNumber);
    private static readonly BigInteger Generator = 2;
    private const int TimeoutMs = 15_000;

    public int AuthPort => ((IPEndPoint)_auth.LocalEndpoint).Port;
    public int GamePort => ((IPEndPoint)_game.LocalEndpoint).Port;
    public int RelayPort => ((IPEndPoint)_relay.LocalEndpoint).Port;

    private readonly World _world;
    private readonly TcpListener _auth, _game, _relay;
    private readonly Action<string> _log;
    private readonly ManualResetEvent _stop = new(false);
    private readonly Dictionary<uint, string?> _tokens = new();
    private readonly List<IDisposable> _open = new();

    private Server(World world, int authPort, int gamePort, int relayPort, Action<string> log)
    {
        _world = world;
        _log = log;
        _auth = new TcpListener(IPAddress.Loopback, authPort);
        _game = new TcpListener(IPAddress.Loopback, gamePort);
        _relay = new TcpListener(IPAddress.Loopback, relayPort);
    }

    /// <summary>Loads the world and its maps, binds the three ports (0 takes any free one) and
    /// starts the world moving.</summary>
    public static Server Start(string worldFile, string gameDir, int authPort = 0, int gamePort = 0, int relayPort = 0,
        Action<string>? log = null)
    {
        var server = new Server(World.Load(worldFile, gameDir), authPort, gamePort, relayPort, log ?? (_ => { }));
        try
        {
            server._auth.Start();
            server._game.Start();
            server._relay.Start();
        }
        catch { server.Dispose(); throw; }
        server.Serve(server._auth, server.SignInPort);
        server.Serve(server._game, server.GamePortIn);
        server.Serve(server._relay, server.RelayIn);
        new Thread(server.Turn) { IsBackground = true, Name = "world" }.Start();
        return server;
    }

    private void Turn()
    {
        while (!_stop.WaitOne(_world.StepMs))
            lock (_world.Gate) _world.Step();
    }

    /// <summary>Accepts on a thread of its own and gives each connection one more.</summary>
    private void Serve(TcpListener listener, Action<Socket> handle)
    {
        new Thread(() =>
        {
            while (true)
            {
                Socket s;
                try { s = listener.AcceptSocket(); }
                catch (Exception) { return; }     // stopped
                s.NoDelay = true;
                s.ReceiveTimeout = TimeoutMs;
                s.SendTimeout = TimeoutMs;
                new Thread(() =>
                {
                    try { handle(s); }
                    catch (Exception e) { _log("connection dropped: " + e.Message); s.Dispose(); }
                }) { IsBackground = true }.Start();
            }
        }) { IsBackground = true, Name = "accept " + ((IPEndPoint)listener.LocalEndpoint).Port }.Start();
    }

    /// <summary>The sign-in port: the 1059 hello with a seed, then either the watcher's 8087 ask or
    /// the 8140 + 1086 login.</summary>
    private void SignInPort(Socket s)
    {
        using var _ = s;
        var stream = new NetworkStream(s);
        var cipher = new AuthCipher(server: true);
        int seed = RandomNumberGenerator.GetInt32(int.MaxValue);
        Write(stream, cipher, SignIn.Packet(1059, BitConverter.GetBytes(seed)));

        var ask = Read(stream, cipher, 8);
        ushort type = BitConverter.ToUInt16(ask, 2);
        if (type == 8087)
        {
            Being hero;
            uint token = 0;
            lock (_world.Gate)
            {
                hero = (Being)_world.Things[_world.Hero];
                if (_world.Watchers) _tokens[token = NewToken()] = null;
            }
            var answer = SignIn.Packet(8087, new byte[36]);
            BitConverter.GetBytes(token).CopyTo(answer, 4);
            BitConverter.GetBytes(hero.Map).CopyTo(answer, 8);
            BitConverter.GetBytes(GamePort).CopyTo(answer, 12);
            BitConverter.GetBytes((ushort)hero.X).CopyTo(answer, 16);
            BitConverter.GetBytes((ushort)hero.Y).CopyTo(answer, 18);
            Encoding.ASCII.GetBytes("127.0.0.1").CopyTo(answer, 20);
            Write(stream, cipher, answer);
            _log(token == 0 ? "sign-in: a watcher refused" : "sign-in: a watcher let in");
            return;
        }
        if (type != SignIn.NewClientHelloId) throw new InvalidDataException("sign-in port: first message " + type);
        var head = Read(stream, cipher, 4);
        int length = BitConverter.ToUInt16(head, 0);
        if (BitConverter.ToUInt16(head, 2) != 1086 || length != 276) throw new InvalidDataException("sign-in port: no 1086 login");
        var login = head.Concat(Read(stream, cipher, length - 4)).ToArray();
        string name = Encoding.ASCII.GetString(login, 4, 16).Split('\0')[0];
        // 1 wrong account or password, 12 banned, 2 in: the token then names the account.
        uint result = 1, granted = 0;
        lock (_world.Gate)
            if (_world.Accounts.TryGetValue(name, out var account)
                && PasswordField.Build(name, account.Password, seed).AsSpan().SequenceEqual(login.AsSpan(132, 32)))
            {
                result = account.Banned ? 12u : 2u;
                if (result == 2) _tokens[granted = NewToken()] = account.Name;
            }
        var reply = SignIn.Packet(1055, new byte[48]);
        BitConverter.GetBytes(granted).CopyTo(reply, 4);
        BitConverter.GetBytes(result).CopyTo(reply, 8);
        BitConverter.GetBytes(GamePort).CopyTo(reply, 12);
        Encoding.ASCII.GetBytes("127.0.0.1").CopyTo(reply, 20);
        Write(stream, cipher, reply);
        _log($"sign-in: account '{name}' answered {result}");
    }

    /// <summary>The game port: the key exchange, then the token, the character, and the world.</summary>
    private void GamePortIn(Socket s)
    {
        var stream = new NetworkStream(s);
        var cipher = new GameCipher(server: true);
        var mine = new BigInteger(RandomNumberGenerator.GetBytes(64), isUnsigned: true, isBigEndian: true);
        var offer = KeyOffer(BigInteger.ModPow(Generator, mine, Prime));
        cipher.Encrypt(offer);
        stream.Write(offer);

        // The answer: 7 letters, its size (counting from itself), 12 letters, the key as hex, the seal.
        var head = new byte[11];
        stream.ReadExactly(head);
        cipher.Decrypt(head);
        int size = BitConverter.ToInt32(head, 7);
        if (size is < 100 or > 2048) throw new InvalidDataException("key exchange answer size " + size);
        var rest = new byte[size - 4];
        stream.ReadExactly(rest);
        cipher.Decrypt(rest);
        var answer = head.Concat(rest).ToArray();
        int at = 11;
        at += 4 + BitConverter.ToInt32(answer, at);
        int keyLength = BitConverter.ToInt32(answer, at);
        if (keyLength <= 0 || at + 4 + keyLength + 8 > answer.Length) throw new InvalidDataException("key exchange answer is cut");
        var theirs = BigInteger.Parse("0" + Encoding.ASCII.GetString(answer, at + 4, keyLength), System.Globalization.NumberStyles.HexNumber);
        if (Encoding.ASCII.GetString(answer, at + 4 + keyLength, 8) != "TQClient")
            throw new InvalidDataException("key exchange answer has no TQClient seal");
        cipher.SetKey(BigInteger.ModPow(theirs, mine, Prime).ToByteArray(isUnsigned: true, isBigEndian: true));

        // A watcher speaks only every 20 s (its 114 poke), so past the key exchange reads wait for good.
        s.ReceiveTimeout = 0;
        var conn = new GameConnection(s, cipher);
        Viewer? viewer = null;
        lock (_open) _open.Add(conn);
        try
        {
            foreach (var p in conn.Inbox.GetConsumingEnumerable())
            {
                if (p.Id == 1052 && viewer == null)
                {
                    viewer = Enter(conn, BitConverter.ToUInt32(p.Data, 4));
                    if (viewer == null) break;
                }
                else if (p.Id == 10010 && viewer != null && p.Data.Length >= 24)
                    Answer(viewer, BitConverter.ToUInt16(p.Data, 20));
            }
        }
        finally
        {
            if (viewer != null) lock (_world.Gate) _world.Viewers.Remove(viewer);
            lock (_open) _open.Remove(conn);
            conn.Dispose();
        }
    }

    /// <summary>The token's character record and ANSWER_OK, or NEW_ROLE, or the world's refusal as
    /// a 2101 line. Null when the connection has nothing more to do.</summary>
    private Viewer? Enter(GameConnection conn, uint token)
    {
        lock (_world.Gate)
        {
            if (token == 0 || !_tokens.Remove(token, out var name)) { _log("game: unknown token"); return null; }
            var account = name == null ? null : _world.Accounts[name];
            if (account != null && account.Refuse.Length > 0)
            {
                conn.Send(Wire.Chat(ChatText.Dialog, account.Refuse));
                return null;
            }
            uint follow = account == null ? _world.Hero : account.Character;
            if (_world.Things.GetValueOrDefault(follow) is not Being { Npc: false } me)
            {
                conn.Send(Wire.Chat(ChatText.Dialog, "NEW_ROLE"));
                return null;
            }
            conn.Send(Wire.Hero(me));
            if (_world.Greeting.Length > 0) conn.Send(Wire.Chat(ChatText.Talk, _world.Greeting));
            conn.Send(Wire.Chat(ChatText.Dialog, "ANSWER_OK"));
            var viewer = new Viewer { Follow = follow, Write = conn.Send, Close = conn.Dispose };
            _world.Viewers.Add(viewer);
            _log($"game: {(account == null ? "a watcher" : "account " + account.Name)} in as {me.Name}");
            return viewer;
        }
    }

    /// <summary>74 asks where the character stands; 114 asks for everything in view.</summary>
    private void Answer(Viewer viewer, ushort kind)
    {
        lock (_world.Gate)
        {
            var me = (Being)_world.Things[viewer.Follow];
            if (kind == 74)
            {
                viewer.Send(Wire.Action(me.Id, 74, me.X, me.Y, me.Facing, me.Map));
                viewer.Seeing = true;
            }
            else if (kind == SignIn.GetSurroundings && viewer.Seeing)
            {
                viewer.Known.Clear();
                _world.Refresh(viewer);
            }
        }
    }

    /// <summary>The relay port: the CTR1 hello with the hero's map, id and cell, then the world
    /// around him, spawns first, each packet in a frame of its own.</summary>
    private void RelayIn(Socket s)
    {
        var stream = new NetworkStream(s);
        lock (_open) _open.Add(s);
        lock (_world.Gate)
        {
            var hero = (Being)_world.Things[_world.Hero];
            var hello = new byte[16];
            Encoding.ASCII.GetBytes(RelayFeed.Magic).CopyTo(hello, 0);
            BitConverter.GetBytes(hero.Map).CopyTo(hello, 4);
            BitConverter.GetBytes(hero.Id).CopyTo(hello, 8);
            BitConverter.GetBytes((ushort)hero.X).CopyTo(hello, 12);
            BitConverter.GetBytes((ushort)hero.Y).CopyTo(hello, 14);
            stream.Write(RelayFeed.Frame(hello));
            var viewer = new Viewer
            {
                Follow = hero.Id, Seeing = true,
                Write = p => stream.Write(RelayFeed.Frame(p)),
                Close = () => { lock (_open) _open.Remove(s); s.Dispose(); },
            };
            _world.Viewers.Add(viewer);
            _world.Refresh(viewer);
        }
        _log("relay: a viewer in");
    }

    /// <summary>The key exchange packet: 11 bytes, the size from there on, three fields the client
    /// passes over, then p, g and the server's key as hex, and the seal.</summary>
    private static byte[] KeyOffer(BigInteger key)
    {
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        void Field(byte[] b) { w.Write(b.Length); w.Write(b); }
        w.Write(RandomNumberGenerator.GetBytes(11));
        w.Write(0);
        Field(RandomNumberGenerator.GetBytes(12).Select(x => (byte)('a' + x % 26)).ToArray());
        Field(RandomNumberGenerator.GetBytes(8));
        Field(RandomNumberGenerator.GetBytes(8));
        Field(Encoding.ASCII.GetBytes(Prime.ToString("X").TrimStart('0')));
        Field(Encoding.ASCII.GetBytes(Generator.ToString("X").TrimStart('0')));
        Field(Encoding.ASCII.GetBytes(key.ToString("X").TrimStart('0')));
        w.Write(Encoding.ASCII.GetBytes("TQServer"));
        var packet = ms.ToArray();
        BitConverter.GetBytes(packet.Length - 11).CopyTo(packet, 11);
        return packet;
    }

    private uint NewToken()
    {
        uint t;
        do t = (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue); while (_tokens.ContainsKey(t));
        return t;
    }

    private static void Write(NetworkStream s, AuthCipher c, byte[] data)
    {
        c.Encrypt(data);
        s.Write(data);
    }

    private static byte[] Read(NetworkStream s, AuthCipher c, int n)
    {
        var b = new byte[n];
        s.ReadExactly(b);
        c.Decrypt(b);
        return b;
    }

    /// <summary>Stops the world and the ports and closes every connection, so each client sees
    /// the server close.</summary>
    public void Dispose()
    {
        _stop.Set();
        _auth.Stop(); _game.Stop(); _relay.Stop();
        List<IDisposable> open;
        lock (_open) open = _open.ToList();
        foreach (var c in open)
        {
            if (c is Socket s) try { s.Shutdown(SocketShutdown.Both); } catch (SocketException) { }
            c.Dispose();
        }
    }
}
