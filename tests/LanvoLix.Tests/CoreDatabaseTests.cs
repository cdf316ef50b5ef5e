/*
 * Checks how database settings, the Node and page gates and stored PostgreSQL password hashes are
 * read. The verifier tests build md5 and SCRAM-SHA-256 hashes locally with the helpers below, then
 * expect true, false, or null when the stored text can't be checked.
 */
using System.Security.Cryptography;
using System.Text;
using LanvoLix.Core;

namespace LanvoLix.Tests;

public class CoreDatabaseTests
{
    [Fact]
    public void Settings_are_read_from_the_manager_and_secrets_files()
    {
        // Only config_db_url under [db] is read; its URL carries no password, which comes from the
        // secrets text with its escaped quote undone.
        var url = PgUrl.FromManagerToml("[db]\nconfig_db_url = \"postgresql://altelor@db.local:6543/scada_cfg\"\n");
        var pw = PgUrl.PasswordFromSecretsToml("# secrets\npg_password = \"s3cr\\\"et\"\n");

        Assert.Equal(new PgUrl("altelor", "", "db.local", 6543, "scada_cfg"), url);
        Assert.Equal("s3cr\"et", pw);
    }

    /// <summary>
    /// Percent escapes are decoded; a missing port gives 5432, a missing database "postgres", and
    /// the query and outer spaces are dropped. The third row keeps "a:b/c" whole, so the user ends
    /// at the first colon and the host follows the "@".
    /// </summary>
    [Theory]
    [InlineData("postgres://u:p%40ss%21@h:6000/my%20db?sslmode=disable", "u", "p@ss!", "h", 6000, "my db")]
    [InlineData("postgresql://us%3Aer@h", "us:er", "", "h", 5432, "postgres")]
    [InlineData(" postgres://u:a:b/c@h/ ", "u", "a:b/c", "h", 5432, "postgres")]
    public void Url_is_decoded_and_defaulted(string url, string user, string pw, string host, int port, string db)
        => Assert.Equal(new PgUrl(user, pw, host, port, db), PgUrl.Parse(url));

    [Theory]
    [InlineData("")]
    [InlineData("postgres://h:5432/db")]
    public void Url_that_is_not_postgres_with_a_user_is_null(string url) => Assert.Null(PgUrl.Parse(url));

    [Theory]
    [InlineData("pg_password = \"a\\\\b\\n\\t\\u00e7\"", "a\\b\n\tç")]
    [InlineData("pg_password = \"\\\\n\"", "\\n")]
    [InlineData("pg_password = 'C:\\raw\\n\"'", "C:\\raw\\n\"")]
    [InlineData("# pg_password = \"no\"", null)]
    [InlineData("", null)]
    public void Password_is_unescaped_in_basic_strings_only(string toml, string? expected)
        => Assert.Equal(expected, PgUrl.PasswordFromSecretsToml(toml));

    [Theory]
    [InlineData("")]
    [InlineData("config_db_url = \"mysql://u@h/db\"")]
    public void Manager_toml_without_a_usable_url_is_null(string toml) => Assert.Null(PgUrl.FromManagerToml(toml));

    /// <summary>
    /// Node that isn't found is never ready; major 20 is, 18 is not, and an empty version string
    /// counts as ready.
    /// </summary>
    [Theory]
    [InlineData(false, "v22.1.0", false)]
    [InlineData(true, "v20.0.0", true)]
    [InlineData(true, "v18.19.1", false)]
    [InlineData(true, "", true)]
    public void Node_is_ready_from_major_20_or_when_unreadable(bool found, string version, bool ready)
        => Assert.Equal(ready, DbGate.NodeReady(found, version));

    /// <summary>
    /// Testing blocks even after a pass; a pass alone is enough; with an empty password and an
    /// existing database, continuing needs that database to be untestable; every other untested row
    /// blocks.
    /// </summary>
    [Theory]
    // testing, passed, pwEmpty, existing, canTestExisting
    [InlineData(true, true, true, true, false, false)]
    [InlineData(false, true, false, false, true, true)]
    [InlineData(false, false, true, true, false, true)]
    [InlineData(false, false, true, true, true, false)]
    [InlineData(false, false, false, true, false, false)]
    [InlineData(false, false, true, false, false, false)]
    public void Page_continues_only_when_safe(bool testing, bool passed, bool empty, bool existing, bool canTest, bool ok)
        => Assert.Equal(ok, DbGate.CanContinue(testing, passed, empty, existing, canTest));

    /// <summary>
    /// "md5" plus lowercase hex of MD5 over the password followed by the role name, so the role
    /// acts as the salt.
    /// </summary>
    static string Md5Hash(string password, string role)
        => "md5" + Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(password + role))).ToLowerInvariant();

    // PBKDF2-HMAC-SHA256, one 32-byte block, as RFC 8018 writes it.
    static byte[] SaltedPassword(string password, byte[] salt, int iterations)
    {
        // Each U is HMAC keyed by the password over the previous U; the first input is the salt
        // plus block index 1 as a big-endian 32-bit integer, and one 32-byte block fills the key.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(password));
        var u = hmac.ComputeHash([.. salt, 0, 0, 0, 1]);
        var result = (byte[])u.Clone();
        for (var i = 1; i < iterations; i++)
        {
            u = hmac.ComputeHash(u);
            for (var j = 0; j < result.Length; j++) result[j] ^= u[j];
        }
        return result;
    }

    static string B64(byte[] b) => Convert.ToBase64String(b);

    static string ScramHash(string password, byte[] salt, int iterations)
    {
        var s = SaltedPassword(password, salt, iterations);
        // StoredKey is SHA-256 of HMAC(salted, "Client Key"); ServerKey is HMAC(salted, "Server
        // Key").
        var stored = SHA256.HashData(HMACSHA256.HashData(s, "Client Key"u8));
        var server = HMACSHA256.HashData(s, "Server Key"u8);
        return $"SCRAM-SHA-256${iterations}:{B64(salt)}${B64(stored)}:{B64(server)}";
    }

    /// <summary>
    /// The hash is always made for role "altelor", so asking as "postgres" fails even with the
    /// right password.
    /// </summary>
    [Theory]
    [InlineData("Gizli-123", "altelor", "Gizli-123", true)]
    [InlineData("Gizli-123", "altelor", "gizli-123", false)]
    [InlineData("Gizli-123", "postgres", "Gizli-123", false)]
    public void Md5_hash_is_checked_against_password_and_role(string real, string role, string typed, bool match)
        => Assert.Equal(match, PgPasswordVerifier.Matches(Md5Hash(real, "altelor"), role, typed));

    [Theory]
    [InlineData("Gizli-123", "Gizli-123", true)]
    [InlineData("Gizli-123", "Gizli-124", false)]
    [InlineData("şifre", "şifre", true)]
    [InlineData("pass", "ｐａｓｓ", true)] // SASLprep: the server stores the NFKC form
    public void Scram_hash_is_checked_against_the_password(string real, string typed, bool match)
    {
        var stored = ScramHash(real, Encoding.ASCII.GetBytes("0123456789abcdef"), 4096);
        Assert.Equal(match, PgPasswordVerifier.Matches(stored, "altelor", typed));
    }

    /// <summary>
    /// Null means the stored text can't be checked, unlike false: null, plain text, a short md5
    /// value, missing key parts, a non-numeric or zero iteration count, or a salt that isn't
    /// base64.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("Gizli-123")]
    [InlineData("md5abc")]
    [InlineData("SCRAM-SHA-256$4096:c2FsdA==")]
    [InlineData("SCRAM-SHA-256$4096:c2FsdA==$AAAA")]
    [InlineData("SCRAM-SHA-256$x:c2FsdA==$AAAA:AAAA")]
    [InlineData("SCRAM-SHA-256$0:c2FsdA==$AAAA:AAAA")]
    [InlineData("SCRAM-SHA-256$4096:!!!$AAAA:AAAA")]
    public void Unknown_or_malformed_hash_is_null(string? stored)
        => Assert.Null(PgPasswordVerifier.Matches(stored, "altelor", "Gizli-123"));
}
