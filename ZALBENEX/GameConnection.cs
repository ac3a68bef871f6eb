using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;

namespace ZALBENEX;

/// <summary>
/// The game port after the key exchange: a thread of its own reads the encrypted stream into
/// <see cref="Inbox"/>, one packet per frame whose length word counts the whole packet.
/// </summary>
public sealed class GameConnection : IDisposable
{
    public readonly BlockingCollection<Packet> Inbox = new();
    /// <summary>Why the connection ended, or null while it is open. It is set before the inbox
    /// completes, so a reader that sees the inbox end can already read why.</summary>
    public volatile string? Closed;

    private readonly Socket _socket;
    private readonly NetworkStream _stream;
    private readonly GameCipher _cipher;
    private readonly object _sending = new();
    private volatile bool _disposed;

    /// <summary>Takes over a socket whose key exchange is done. Reads wait as long as the socket's
    /// ReceiveTimeout allows.</summary>
    public GameConnection(Socket socket, GameCipher cipher)
    {
        _socket = socket;
        _stream = new NetworkStream(socket);
        _cipher = cipher;
        new Thread(ReadLoop) { IsBackground = true, Name = "game-reader" }.Start();
    }

    private void ReadLoop()
    {
        try
        {
            while (true)
            {
                byte[] head = new byte[4];
                _stream.ReadExactly(head);
                _cipher.Decrypt(head);
                int length = BitConverter.ToUInt16(head, 0);
                // The length word counts the whole packet, so anything under the 4-byte header means
                // the stream has lost its place.
                if (length < 4) throw new InvalidDataException("the game server sent a packet of length " + length);
                byte[] data = new byte[length];
                head.CopyTo(data, 0);
                byte[] body = new byte[length - 4];
                _stream.ReadExactly(body);
                _cipher.Decrypt(body);
                body.CopyTo(data, 4);
                Inbox.Add(new Packet(BitConverter.ToUInt16(head, 2), data));
            }
        }
        catch (Exception e)
        {
            Closed = _disposed ? "the connection was closed here"
                : e is EndOfStreamException ? "the server closed the connection"
                : e is IOException { InnerException: SocketException { SocketErrorCode: SocketError.TimedOut } }
                    ? "the game server sent nothing for "
                        + (_socket.ReceiveTimeout / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + " s"
                : e is InvalidDataException ? e.Message
                : "the connection failed: " + e.Message;
            Inbox.CompleteAdding();
        }
    }

    /// <summary>Encrypts and writes one whole packet (length word, type word, body). The caller's
    /// array is left as it was.</summary>
    public void Send(byte[] packet)
    {
        byte[] wire = (byte[])packet.Clone();
        // The cipher's outgoing state moves with every byte, so packets must go out whole and one
        // at a time in the order they were encrypted.
        lock (_sending)
        {
            _cipher.Encrypt(wire);
            _stream.Write(wire);
        }
    }

    public void Dispose()
    {
        _disposed = true;
        // Shutdown can throw on a socket that is no longer connected; the socket is still disposed.
        try { _socket.Shutdown(SocketShutdown.Both); } catch { }
        _socket.Dispose();
    }
}
