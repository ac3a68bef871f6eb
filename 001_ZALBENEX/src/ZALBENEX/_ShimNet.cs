// TEMPORARY compile shim: replaced by the real protocol classes (issue 5). Delete when written.
namespace ZALBENEX;
using System.Collections.Concurrent;
using System.Net.Sockets;
public class SignInResult {public GameConnection Connection = null!; public uint HeroId; public uint Mesh; public ushort Hair; public int Health, Mana, Level; public string Name=""; public object? Hero; public uint MapId; public int X, Y; public List<Packet> Early = new();}
public class GameConnection : IDisposable { public GameConnection(Socket s, GameCipher c) => throw new NotImplementedException(); public BlockingCollection<Packet> Inbox = new(); public string? Closed; public void Send(byte[] b){} public void Dispose(){} }
public record Packet(ushort Id, byte[] Data);
public class GameCipher { public void Encrypt(byte[] b){} public void Decrypt(byte[] b){} public void SetKey(byte[] b){} }
public class AuthCipher { public void Encrypt(byte[] b){} public void Decrypt(byte[] b){} }
public static class PasswordField { public static byte[] Build(string a, string p, int s) => throw new NotImplementedException(); }
