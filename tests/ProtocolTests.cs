namespace Tests;

using System.Net;
using System.Net.Sockets;
using System.Text;
using StubGameServer;
using TerrainHost;
using Xunit;
using ZALBENEX;

/// <summary>The sign-in, the watcher's link and the relay feed against the stand-in server, and
/// the protocol's error paths against raw sockets that send what a test wants.</summary>
public class ProtocolTests : IClassFixture<StubFolder>
{
    private const string World = """
        [world]
        hero = 1000001
        greeting = Hello there.
        {0}
        [account demo]
        password = secret
        character = 1000002
        [account newbie]
        password = newbie
        [account banned]
        password = banned
        character = 1000002
        banned = yes
        [account full]
        password = full
        character = 1000002
        refuse = The server is full.
        [character 1000001]
        name = Wanderer
        map = 1002
        cell = 60, 60
        look = 1003
        [character 1000002]
        name = Archer
        map = 1002
        cell = 63, 58
        look = 1002
        hair = 311
        level = 70
        health = 900
        """;

    /// <summary>The stand-in game folder, for the maps.</summary>
    private readonly StubFolder _folder;

    public ProtocolTests(StubFolder folder) => _folder = folder;

    /// <summary>The stand-in server on a world file with the given extra [world] lines.</summary>
    private Server Start(string world = "")
    {
        string file = Path.Combine(_folder.Dir, $"world-{Guid.NewGuid():N}.ini");
        File.WriteAllText(file, string.Format(World, world));
        return Server.Start(file, _folder.Dir);
    }

    [Fact]
    public void SignInRunSignsTheCharacterIn()
    {
        using var server = Start();
        var r = SignIn.Run("127.0.0.1", server.AuthPort, "demo", "secret", "fp", 1, _ => { });
        using var _ = r.Connection;
        Assert.Equal((1000002u, 1002u, (ushort)311, "Archer", 70, 900), (r.HeroId, r.Mesh, r.Hair, r.Name, r.Level, r.Health));
        Assert.Equal((1002u, 63, 58), (r.MapId, r.X, r.Y));
        // the greeting is a talk line that came before ANSWER_OK
        var line = Assert.Single(r.Early, p => p.Id == 1004);
        Assert.Contains("Hello there.", Encoding.Latin1.GetString(line.Data));
    }

    [Theory]
    [InlineData("demo", "wrong", "the server refused the sign-in: wrong account or refused")]
    [InlineData("newbie", "newbie", "this account has no character yet")]
    [InlineData("full", "full", "the server said: The server is full.")]
    public void SignInRunEndsInTheServersRefusal(string account, string password, string message)
    {
        using var server = Start();
        var e = Assert.Throws<InvalidOperationException>(() => SignIn.Run("127.0.0.1", server.AuthPort, account, password, "fp", 1, _ => { }));
        Assert.Equal(message, e.Message);
    }

    [Fact]
    public void LinkOpenGetsAWatcherIn()
    {
        using var server = Start();
        using var link = Link.Open("127.0.0.1", server.AuthPort);
        Assert.NotNull(link);
        Assert.Equal((1002u, 1000001u, (ushort)60, (ushort)60), (link.MapId, link.HeroId, link.X, link.Y));
        // the 114 it sends last is answered with what the hero has in view
        Assert.True(link.Inbox.TryTake(out var spawn, 5000));
        Assert.Equal(((ushort)10014, 1000002u), (spawn.Id, BitConverter.ToUInt32(spawn.Data, 8)));
    }

    [Fact]
    public void LinkOpenGivesNullWhenTheServerRefusesWatchers()
    {
        using var server = Start("watchers = no");
        Assert.Null(Link.Open("127.0.0.1", server.AuthPort));
    }

    [Fact]
    public void LinkOpenRelayReadsTheHelloAndThePackets()
    {
        using var server = Start();
        using var link = Link.OpenRelay("127.0.0.1", server.RelayPort);
        Assert.Equal((1002u, 1000001u, (ushort)60, (ushort)60), (link.MapId, link.HeroId, link.X, link.Y));
        Assert.True(link.Inbox.TryTake(out var spawn, 5000));
        Assert.Equal(((ushort)10014, 1000002u, "Archer"), (spawn.Id, BitConverter.ToUInt32(spawn.Data, 8), Encoding.Latin1.GetString(spawn.Data, 213, 6)));
    }

    [Fact]
    public void AServerThatClosesEndsTheInboxAndSaysSo()
    {
        var server = Start();
        using var link = Link.Open("127.0.0.1", server.AuthPort)!;
        server.Dispose();
        while (link.Inbox.TryTake(out _, 5000)) { }
        Assert.True(link.Inbox.IsCompleted);
        Assert.Equal("the server closed the connection", link.Closed);
    }

    [Theory]
    [InlineData(false, 1060, 1055, "sign-in port did not open with 1059")]
    [InlineData(true, 1060, 8087, "sign-in port did not open with 1059")]
    [InlineData(false, 1059, 1056, "sign-in port answered 1056")]
    [InlineData(true, 1059, 8088, "sign-in port answered 8088")]
    public void BadSignInPortsAreRefused(bool link, int hello, int answer, string message)
    {
        int port = SignInPort((ushort)hello, (ushort)answer, 1);
        var e = Assert.Throws<InvalidDataException>(() => Connect(link, port));
        Assert.Equal(message, e.Message);
    }

    [Theory]
    [InlineData(false, 50, "TQServer", "key exchange size 50")]
    [InlineData(true, 3000, "TQServer", "key exchange size 3000")]
    [InlineData(false, 0, "XXServer", "key exchange packet has no TQServer seal")]
    [InlineData(true, 0, "XXServer", "key exchange packet has no TQServer seal")]
    public void BadKeyExchangesAreRefused(bool link, int size, string seal, string message)
    {
        var offer = Offer(size, seal);
        int game = Once(n => { new GameCipher(server: true).Encrypt(offer); n.Write(offer); });
        var e = Assert.Throws<InvalidDataException>(() => Connect(link, SignInPort(1059, link ? (ushort)8087 : (ushort)1055, game)));
        Assert.Equal(message, e.Message);
    }

    [Fact]
    public void GameConnectionReadsWholePacketsAndNamesABadLength()
    {
        var cipher = new GameCipher(server: true);
        var good = SignIn.Action(7, 74, 1002);
        int port = Once(n =>
        {
            var wire = good.Concat(new byte[] { 2, 0, 0, 0 }).ToArray();
            // two writes cut across the packet: the stream cipher and the reader must not care
            cipher.Encrypt(wire);
            n.Write(wire, 0, 10);
            n.Flush();
            Thread.Sleep(50);
            n.Write(wire, 10, wire.Length - 10);
        });
        using var conn = new GameConnection(Connected(port, 5000), new GameCipher());
        Assert.True(conn.Inbox.TryTake(out var p, 5000));
        Assert.Equal(10010, p.Id);
        Assert.Equal(good, p.Data);
        Assert.False(conn.Inbox.TryTake(out _, 5000));
        Assert.Equal("the game server sent a packet of length 2", conn.Closed);
    }

    [Fact]
    public void GameConnectionNamesTheTimeoutWhenTheServerGoesQuiet()
    {
        int port = Once(_ => Thread.Sleep(3000));
        using var conn = new GameConnection(Connected(port, 300), new GameCipher());
        Assert.False(conn.Inbox.TryTake(out _, 5000));
        Assert.True(conn.Inbox.IsCompleted);
        Assert.Equal("the game server sent nothing for 0.3 s", conn.Closed);
    }

    private static void Connect(bool link, int port)
    {
        if (link) Link.Open("127.0.0.1", port)?.Dispose();
        else SignIn.Run("127.0.0.1", port, "demo", "secret", "fp", 1, _ => { }).Connection.Dispose();
    }

    /// <summary>A sign-in port that opens with the given hello type and answers the watcher's ask or
    /// the login with the given type, token 1, result 2 and the game port.</summary>
    private static int SignInPort(ushort hello, ushort answer, int gamePort) => Once(n =>
    {
        var c = new AuthCipher(server: true);
        var open = SignIn.Packet(hello, BitConverter.GetBytes(7));
        c.Encrypt(open);
        n.Write(open);
        var ask = new byte[8];
        n.ReadExactly(ask);
        c.Decrypt(ask);
        // the login's 276 bytes follow the 8140 ask
        if (BitConverter.ToUInt16(ask, 2) == SignIn.NewClientHelloId) n.ReadExactly(new byte[276]);
        var reply = new byte[BitConverter.ToUInt16(ask, 2) == 8087 ? 40 : 52];
        BitConverter.GetBytes((ushort)reply.Length).CopyTo(reply, 0);
        BitConverter.GetBytes(answer).CopyTo(reply, 2);
        BitConverter.GetBytes(1).CopyTo(reply, 4);
        BitConverter.GetBytes(2).CopyTo(reply, 8);
        BitConverter.GetBytes(gamePort).CopyTo(reply, 12);
        Encoding.ASCII.GetBytes("127.0.0.1").CopyTo(reply, 20);
        c.Encrypt(reply);
        n.Write(reply);
    });

    /// <summary>A key exchange packet with small numbers, its size (0: the true one) and seal.</summary>
    private static byte[] Offer(int size, string seal)
    {
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(new byte[11]);
        w.Write(0);
        foreach (var field in new[] { new string('j', 80), "iv", "iv", "FFFFFFFB", "2", "3" })
        {
            w.Write(field.Length);
            w.Write(Encoding.ASCII.GetBytes(field));
        }
        w.Write(Encoding.ASCII.GetBytes(seal));
        var b = ms.ToArray();
        BitConverter.GetBytes(size != 0 ? size : b.Length - 11).CopyTo(b, 11);
        return b;
    }

    /// <summary>A loopback port that takes one connection, runs 'talk' on it, then holds it until
    /// the other end closes.</summary>
    private static int Once(Action<NetworkStream> talk)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        new Thread(() =>
        {
            using var s = listener.AcceptSocket();
            listener.Stop();
            s.ReceiveTimeout = 10_000;
            try { talk(new NetworkStream(s)); s.Receive(new byte[1]); } catch (Exception) { }
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static Socket Connected(int port, int receiveTimeout)
    {
        var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = receiveTimeout };
        s.Connect(IPAddress.Loopback, port);
        return s;
    }
}
