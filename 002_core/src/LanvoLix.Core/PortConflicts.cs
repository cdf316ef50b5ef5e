using System.Text.RegularExpressions;

namespace LanvoLix.Core;

/// <summary>A clash between a port we want and a port someone else is using.</summary>
/// <param name="Holder">The other install's root, or whatever holds the listener.</param>
/// <param name="OtherInstall">True when the port is in another install's <c>[ports]</c>.
/// False when it's just TCP-listening.</param>
public sealed record PortClash(PortSpec Mine, string Holder, bool OtherInstall);

/// <summary>One port as recorded in another install's <c>[ports]</c>.</summary>
/// <param name="Install">The install root the port belongs to.</param>
public sealed record ForeignPort(string Install, string Key, int Port);

/// <summary>
/// The eight ALTELOR listener ports as a block, so a second install can take the
/// next free block instead of fighting the first.
/// </summary>
public static class PortBlock
{
    /// <summary>How far past block 0 to look before giving up.</summary>
    public const int MaxBlock = 50;

    /// <summary>The <paramref name="i"/>-th block: block 0 is the stock ports; each
    /// higher one adds another hundred to every port but the manager's.</summary>
    public static IReadOnlyList<PortSpec> Nth(int i)
    {
        // Block 2 gives ui_web 8973, nats 4422 and manager 5002.
        var off = 100 * i;
        // The manager port steps by one per block, and from block 20 on skips ahead by 8.
        var mgr = 5000 + i + (i >= 20 ? 8 : 0);

        // Block 19's manager is 5019 and block 20's is 5028, so 5020–5027 are never produced.
        return new[]
        {
            new PortSpec("ui_web",   8773 + off, "ui"),
            new PortSpec("gateway",  8770 + off, "gateway"),
            new PortSpec("projects", 8771 + off, "projects"),
            new PortSpec("bridge",   8772 + off, "bridge"),
            new PortSpec("mcp",      8774 + off, "mcp"),
            new PortSpec("manager",  mgr,        "manager"),
            new PortSpec("nats",     4222 + off, "nats"),
            new PortSpec("alarm",    8090 + off, "alarm"),
        };
    }

    /// <summary>Which part of <paramref name="mine"/> is already taken, by another
    /// install's <c>[ports]</c> or by a listener on this machine.
    /// <paramref name="listening"/> maps a port to its holder; holders for which
    /// <paramref name="isOwnProcess"/> returns true don't count as clashes.</summary>
    public static List<PortClash> Clashes(
        IEnumerable<PortSpec> mine,
        IEnumerable<ForeignPort> others,
        IReadOnlyDictionary<int, string> listening,
        Func<string, bool> isOwnProcess)
    {
        // Materialized once, because it is searched again for every port in mine.
        var otherList = others.ToList();
        var clash = new List<PortClash>();
        foreach (var p in mine)
        {
            // When several foreign entries share the port, only the first is reported.
            var foreign = otherList.FirstOrDefault(x => x.Port == p.Port);
            // A foreign-install clash skips the listener check, so each port yields at most one
            // clash.
            if (foreign is not null) { clash.Add(new PortClash(p, foreign.Install, true)); continue; }

            // A port nobody listens on never clashes here, and neither does one whose holder
            // isOwnProcess accepts.
            if (listening.TryGetValue(p.Port, out var holder) && !isOwnProcess(holder))
                clash.Add(new PortClash(p, holder, false));
        }
        return clash;
    }

    /// <summary>The first block that no other install holds and nothing is
    /// listening on; null if the first <see cref="MaxBlock"/> are all taken.</summary>
    public static IReadOnlyList<PortSpec>? Suggest(
        IEnumerable<ForeignPort> others,
        IReadOnlyDictionary<int, string> listening)
    {
        // Unlike Clashes, no holder is excused here. Any listener on any port of a block rules
        // that block out.
        var taken = new HashSet<int>(others.Select(x => x.Port));
        // The bound is inclusive, so blocks 0 through 50 are tried, 51 in all.
        for (int i = 0; i <= MaxBlock; i++)
        {
            var block = Nth(i);
            if (block.All(p => !taken.Contains(p.Port) && !listening.ContainsKey(p.Port)))
                return block;
        }
        return null;
    }

    /// <summary>`key=port;...` for the whole block.</summary>
    public static string ToPortSet(IEnumerable<PortSpec> block) =>
        string.Join(";", block.Select(p => $"{p.Key}={p.Port}"));

    /// <summary>The <c>[ports]</c> block out of another install's config.toml,
    /// for foreign-install conflict detection. Lines outside <c>[ports]</c> are
    /// ignored.</summary>
    public static List<ForeignPort> FromToml(string install, string toml)
    {
        var list = new List<ForeignPort>();
        if (string.IsNullOrEmpty(toml)) return list;

        var inPorts = false;
        // Trim also strips the '\r' of CRLF files. Keys before any section header are ignored.
        foreach (var line in toml.Split('\n'))
        {
            var l = line.Trim();
            // A header followed by a comment still starts with "[ports]" and counts.
            if (l.StartsWith("["))
            {
                // Exactly [ports] — not [ports.something]
                inPorts = l.StartsWith("[ports]");
                continue;
            }
            if (!inPorts) continue;

            // The value must be bare digits. Quoted values and six or more digits don't match, but
            // a trailing comment is fine.
            var m = Regex.Match(l, @"^([A-Za-z_][A-Za-z0-9_]*)\s*=\s*(\d{1,5})\b");
            // 0 and values above 65535 are dropped.
            if (m.Success && int.TryParse(m.Groups[2].Value, out var port) && port is > 0 and < 65536)
                list.Add(new ForeignPort(install, m.Groups[1].Value, port));
        }
        return list;
    }
}
