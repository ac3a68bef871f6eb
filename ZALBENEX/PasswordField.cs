using System.Security.Cryptography;
using System.Text;

namespace ZALBENEX;

/// <summary>The password as the 1086 login carries it.</summary>
public static class PasswordField
{
    /// <summary>
    /// 32 bytes: an HMAC-SHA256 keyed by the password over the hello's seed and the account, so the
    /// plain text never travels and a field caught once is no good for another seed. The server
    /// checks it by building its own from the password it holds.
    /// </summary>
    public static byte[] Build(string account, string password, int seed)
    {
        var data = BitConverter.GetBytes(seed).Concat(Encoding.UTF8.GetBytes(account)).ToArray();
        return HMACSHA256.HashData(Encoding.UTF8.GetBytes(password), data);
    }
}
