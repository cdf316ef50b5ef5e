/*
 * Reads the port for each known service. FromToml starts from the Defaults table and replaces a
 * port only where a known key gets a valid number inside the [ports] section. It returns the list
 * in Defaults order. Busy pairs each wanted port with the owner already listening on it, and
 * IsAltelorProcess sorts process names by fixed names and prefix/suffix patterns.
 */
using System.Text.RegularExpressions;

namespace LanvoLix.Core;

public static class PortMap
{
    public static IReadOnlyList<PortSpec> Defaults { get; } = new[]
    {
        new PortSpec("ui_web",   8773, "ui"),
        new PortSpec("gateway",  8770, "gateway"),
        new PortSpec("projects", 8771, "projects"),
        new PortSpec("bridge",   8772, "bridge"),
        new PortSpec("mcp",      8774, "mcp"),
        new PortSpec("manager",  5000, "manager"),
        new PortSpec("nats",     4222, "nats"),
    };

    /// <summary>
    /// The trailing \b rejects numbers longer than five digits, so "gateway = 123456" gives no
    /// match at all.
    /// </summary>
    private static readonly Regex Line = new(@"^\s*([A-Za-z_][A-Za-z0-9_]*)\s*=\s*(\d{1,5})\b",
        RegexOptions.Compiled);

    public static List<PortSpec> FromToml(string toml)
    {
        var m = Defaults.ToDictionary(p => p.Key, p => p);
        if (!string.IsNullOrEmpty(toml))
        {
            bool section = false;
            foreach (var raw in toml.Split('\n'))
            {
                var line = raw.Trim();
                if (line.StartsWith('['))
                {
                    // Any other header ends the [ports] section.
                    section = line.StartsWith("[ports]");
                    continue;
                }
                if (!section) continue;
                var mt = Line.Match(line);
                if (!mt.Success) continue;
                var key = mt.Groups[1].Value;
                // Unknown keys, and ports outside 1–65535, keep the default. "gateway = 9000"
                // replaces 8770.
                if (m.TryGetValue(key, out var spec) && int.TryParse(mt.Groups[2].Value, out var p) && p > 0 && p < 65536)
                    m[key] = spec with { Port = p };
            }
        }
        // Rebuilding from Defaults keeps the default order whatever order the TOML uses.
        return Defaults.Select(d => m[d.Key]).ToList();
    }

    /// <summary>Dinlenen portlardan yalnizca ALTELOR olanlarla cakisanlar.</summary>
    public static List<(PortSpec Spec, string Owner)> Busy(
        IEnumerable<PortSpec> wanted, IReadOnlyDictionary<int, string> listening)
        => wanted.Where(w => listening.ContainsKey(w.Port))
                 .Select(w => (w, listening[w.Port]))
                 .ToList();

    public static bool IsAltelorProcess(string processName)
    {
        // The name is lowercased before ".exe" is removed, so "NODE.EXE" becomes "node".
        var n = processName.ToLowerInvariant().Replace(".exe", "");
        return n is "nats-server" or "api-gateway" or "scada-projects-bridge" or "node" or "altelor-service"
            || n.EndsWith("-manager") || n.StartsWith("driver-")
            || n is "alarm-engine" or "historian-writer" or "script-host";
    }
}
