using System.Diagnostics;
using LanvoLix.Core;

namespace LanvoLix.Services;

/// <summary>Prerequisites from the manifest, with built-in fallbacks.</summary>
public static class Prereq
{
    private static readonly PrereqInfo NodeFallback = new()
    { Version = "26", Url = "https://nodejs.org/en/download" };
    private static readonly PrereqInfo PgFallback = new()
    { Version = "18", Url = "https://www.enterprisedb.com/downloads/postgres-postgresql-downloads" };

    /// <summary>
    /// A missing or invalid manifest record falls back to the built-in default, so callers never
    /// receive null.
    /// </summary>
    public static PrereqInfo Node(FeatureManifest f) => Valid(f.Prereq?.Node) ?? NodeFallback;
    public static PrereqInfo Pg(FeatureManifest f) => Valid(f.Prereq?.Pg) ?? PgFallback;

    /// <summary>Record present but unusable (no version, or URL not <b>https</b>) -> null.
    /// Only https, otherwise ShellExecute could run a file: or other scheme link.</summary>
    private static PrereqInfo? Valid(PrereqInfo? p)
        => p is not null && p.Version.Length > 0 && p.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            ? p : null;

    /// <summary>Открыть страницу загрузки prerequisite. Только https (см. <see cref="Valid"/>);
    /// на падении Start — no-op.</summary>
    public static void Open(string url)
    {
        // Checked again because callers can pass any string, not only a URL filtered by Valid.
        // Non-https links are silently ignored.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { /* no desktop / invalid URL */ }
    }
}
