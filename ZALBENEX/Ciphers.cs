using System.Security.Cryptography;
using System.Text;

namespace ZALBENEX;

/// <summary>
/// The game port's byte-stream cipher: one keystream per direction, from a fixed key until the key
/// exchange and from the shared secret after <see cref="SetKey"/>. Encrypting or decrypting in
/// pieces gives what one piece gives.
/// </summary>
public sealed class GameCipher
{
    // Both ends know this key; it only hides the key exchange itself.
    private static readonly byte[] FixedKey = Encoding.ASCII.GetBytes("game port, before the key exchange");
    private readonly bool _server;
    private KeyStream _out, _in;

    /// <summary><paramref name="server"/> picks the server's end, whose directions are the client's
    /// swapped.</summary>
    public GameCipher(bool server = false)
    {
        _server = server;
        (_out, _in) = KeyStream.Pair(FixedKey, server);
    }

    public void Encrypt(byte[] data) => _out.Apply(data);
    public void Decrypt(byte[] data) => _in.Apply(data);

    /// <summary>Both directions start again from the shared secret.</summary>
    public void SetKey(byte[] key) => (_out, _in) = KeyStream.Pair(key, _server);
}

/// <summary>The sign-in port's byte-stream cipher: one keystream per direction from a fixed key.</summary>
public sealed class AuthCipher
{
    private static readonly byte[] FixedKey = Encoding.ASCII.GetBytes("sign-in port");
    private readonly KeyStream _out, _in;

    public AuthCipher(bool server = false) => (_out, _in) = KeyStream.Pair(FixedKey, server);

    public void Encrypt(byte[] data) => _out.Apply(data);
    public void Decrypt(byte[] data) => _in.Apply(data);
}

/// <summary>
/// A keystream of SHA-256 blocks over a direction label, the key and a block counter, XORed over
/// the bytes. The position carries over between calls, which makes the cipher a byte stream.
/// </summary>
internal sealed class KeyStream
{
    private readonly byte[] _input;
    private readonly byte[] _block = new byte[32];
    private long _counter;
    private int _used = 32;

    private KeyStream(string label, byte[] key)
    {
        // label, a zero, the key, then 8 bytes of counter filled in per block
        _input = new byte[label.Length + 1 + key.Length + 8];
        Encoding.ASCII.GetBytes(label).CopyTo(_input, 0);
        key.CopyTo(_input, label.Length + 1);
    }

    /// <summary>The (outgoing, incoming) streams of one end. The two directions get different
    /// labels, so no keystream byte is ever used twice under one key.</summary>
    public static (KeyStream Out, KeyStream In) Pair(byte[] key, bool server)
    {
        KeyStream up = new("to the server", key), down = new("to the client", key);
        return server ? (down, up) : (up, down);
    }

    public void Apply(byte[] data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            if (_used == _block.Length)
            {
                BitConverter.GetBytes(_counter++).CopyTo(_input, _input.Length - 8);
                SHA256.HashData(_input, _block);
                _used = 0;
            }
            data[i] ^= _block[_used++];
        }
    }
}
