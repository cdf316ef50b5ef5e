using System.Text.RegularExpressions;

namespace LanvoLix.Core;

/// <summary>A Postgres URL, decomposed. User, password and database are
/// percent-DECODED, so `p%40ss%21` in the URL is the password `p@ss!` here.</summary>
public sealed record PgUrl(string User, string Password, string Host, int Port, string Database)
{
    // user:password@host:port/db   — password is optional, port defaults to 5432,
    // db defaults to "postgres". User must not contain ':', '/' or '@'; host must not contain ':' or '/'.
    static readonly Regex Url = new(
        @"^postgres(?:ql)?://(?<u>[^:/@]+)(?::(?<p>[^@]*))?@(?<h>[^:/]+)(?::(?<port>\d+))?(?:/(?<db>[^?]*))?",
        RegexOptions.Compiled);

    public static PgUrl? Parse(string url)
    {
        // Blank or whitespace-only input gives null without trying the pattern.
        if (string.IsNullOrWhiteSpace(url)) return null;
        // The pattern is anchored only at the start. The database stops at '?', so a query string
        // is dropped.
        var m = Url.Match(url.Trim());
        if (!m.Success) return null;

        // A port too large for int fails TryParse and falls back to 5432, just like a missing one.
        var port = m.Groups["port"].Success && int.TryParse(m.Groups["port"].Value, out var p) ? p : 5432;
        // A trailing '/' with nothing after it also gets "postgres".
        var db = m.Groups["db"].Success && m.Groups["db"].Value.Length > 0 ? m.Groups["db"].Value : "postgres";
        // A missing password comes out as an empty string. The host is used as matched, without
        // percent-decoding.
        return new PgUrl(
            Uri.UnescapeDataString(m.Groups["u"].Value),
            Uri.UnescapeDataString(m.Groups["p"].Value),
            m.Groups["h"].Value,
            port,
            Uri.UnescapeDataString(db));
    }

    /// <summary>`pg_password` out of secrets.env.toml. In a basic string the
    /// escapes `\"`, `\\`, `\n`, `\r`, `\t`, `\b`, `\f` and `\uXXXX` are unescaped.
    /// Literal strings (`'...'`) are taken raw.</summary>
    public static string? PasswordFromSecretsToml(string toml)
    {
        if (string.IsNullOrEmpty(toml)) return null;

        // Prefer the basic string: `pg_password = "..."` (may contain escapes).
        var m = Regex.Match(toml, @"(?m)^\s*pg_password\s*=\s*""((?:[^""\\]|\\.)*)""");
        if (m.Success)
            return Regex.Replace(m.Groups[1].Value, @"\\(u[0-9A-Fa-f]{4}|[""\\nrtbf])",
                x => x.Groups[1].Value switch
                {
                    "\"" => "\"",
                    "\\" => "\\",
                    "n" => "\n",
                    "r" => "\r",
                    "t" => "\t",
                    "b" => "\b",
                    "f" => "\f",
                    var u => ((char)Convert.ToInt32(u[1..], 16)).ToString(),
                });

        // Literal string: `pg_password = '...'` — no escapes.
        m = Regex.Match(toml, @"(?m)^\s*pg_password\s*=\s*'([^']*)'");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>config.toml's `config_db_url`, parsed.</summary>
    public static PgUrl? FromManagerToml(string toml)
    {
        if (string.IsNullOrEmpty(toml)) return null;
        // Only the double-quoted form is read, and escapes are not processed. An empty value
        // doesn't match and gives null.
        var m = Regex.Match(toml, @"(?m)^\s*config_db_url\s*=\s*""([^""]+)""");
        return m.Success ? Parse(m.Groups[1].Value) : null;
    }
}
