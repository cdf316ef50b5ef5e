using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace LanvoLix.Core;

/// <summary>
/// PostgreSQL'in saklı parola özetini verilen parolayla bağlantı kurmadan karşılaştırır.
/// <para>md5 özeti <c>'md5' + Lower(Hex(MD5(parola + rol)))</c>; SCRAM-SHA-256 özeti
/// <c>SCRAM-SHA-256$iter:Base64(salt)$Base64(StoredKey):Base64(ServerKey)</c> biçimindedir ve
/// <c>StoredKey = SHA256(HMAC(PBKDF2(parola, salt, iter), "Client Key"))</c> olarak hesaplanır.</para>
/// </summary>
public static class PgPasswordVerifier
{
    /// <summary>Eşleşirse true, eşleşmezse false; özet boşsa ya da biçimi tanınmıyorsa null.</summary>
    public static bool? Matches(string? stored, string role, string password)
    {
        if (string.IsNullOrEmpty(stored)) return null;
        if (stored.StartsWith("SCRAM-SHA-256$", StringComparison.Ordinal))
            return MatchesScram(stored, password);
        // 35 is "md5" plus 32 hex characters.
        if (stored.Length == 35 && stored.StartsWith("md5", StringComparison.Ordinal))
        {
            // Password comes first, then role.
            var md5 = MD5.HashData(Encoding.UTF8.GetBytes(password + role));
            var expected = Encoding.ASCII.GetBytes(Convert.ToHexString(md5).ToLowerInvariant());
            // The expected value is lower-case hex, so an upper-case stored digest does not match.
            // Differing lengths give false.
            return CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(stored[3..]));
        }
        return null;
    }

    /// <summary>SCRAM özetinde yalnızca StoredKey karşılaştırılır; biçim bozuksa null.</summary>
    private static bool? MatchesScram(string stored, string password)
    {
        var parts = stored.Split('$');
        // "SCRAM-SHA-256$iter:salt$stored:server" splits into exactly three parts.
        if (parts.Length != 3) return null;
        var head = parts[1].Split(':');
        var keys = parts[2].Split(':');
        if (head.Length != 2 || keys.Length != 2
            || !int.TryParse(head[0], NumberStyles.None, CultureInfo.InvariantCulture, out int iterations)
            || iterations <= 0) return null;
        byte[] salt, storedKey;
        // Bad Base64 gives null rather than an exception. ServerKey in keys[1] is never decoded.
        try { salt = Convert.FromBase64String(head[1]); storedKey = Convert.FromBase64String(keys[0]); }
        catch (FormatException) { return null; }
        // Any stops at the first match, but each candidate costs a full PBKDF2 run.
        return Candidates(password).Any(p => CryptographicOperations.FixedTimeEquals(StoredKey(p, salt, iterations), storedKey));
    }

    private static byte[] StoredKey(byte[] password, byte[] salt, int iterations)
    {
        // 32 bytes is the SHA-256 output length.
        var salted = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);
        var clientKey = HMACSHA256.HashData(salted, "Client Key"u8);
        return SHA256.HashData(clientKey);
    }

    /// <summary>Denenecek parola baytları: önce parolanın kendisi, NFKC ile farklılaşıyorsa normalize hali.</summary>
    private static IEnumerable<byte[]> Candidates(string password)
    {
        yield return Encoding.UTF8.GetBytes(password);
        string? normalized = null;
        // Normalize throws ArgumentException on invalid text such as a lone surrogate.
        try { normalized = password.Normalize(NormalizationForm.FormKC); }
        catch (ArgumentException) { }   // Geçersiz dizge: yalnızca ilk aday denenir.
        // When NFKC changes nothing, no second PBKDF2 run happens.
        if (normalized != null && normalized != password)
            yield return Encoding.UTF8.GetBytes(normalized);
    }
}
