using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LanvoLix.Core;

/// <summary>
/// Es-zamanli urun cizgisi ("line") kimligi.
///  • Kimlik:    v + major + minor (27.3 kurulumu = "v273") | "legacy".
///  • Kurulum:   &lt;kok&gt;\&lt;line&gt;   kok = "altelor"
///  • Kayit:     SOFTWARE\TelleLix\ALTELOR\&lt;line&gt;
///  • Servis:    altelor-&lt;line&gt;
///  • UpgradeCode: "ALTELOR-&lt;kimlik&gt;" adindan DETERMINISTIK guid (Guid.NewGuid() KULLANILMAZ).
///  • Legacy UpgradeCode sabitleri DEGISMEZ: CCDC4410-… / 5B0D6E1A-….
/// </summary>
public static class ProductLine
{
    public const string RegistryRoot = @"SOFTWARE\TelleLix\ALTELOR";
    public const string RootName = "altelor";
    public const string LegacyUpgradeCode = "CCDC4410-C52D-4EBA-9AEB-B6D9F58793DF";
    public const string LegacyBundleUpgradeCode = "5B0D6E1A-7C3F-4E8B-9A21-3D6F0C4B8E57";
    public const string LegacyId = "legacy";

    private static readonly Regex Ver = new(@"^v?(\d+)\.(\d+)", RegexOptions.Compiled);
    private static readonly Regex Id = new(@"^v[0-9]+[a-z0-9]{0,15}$", RegexOptions.Compiled);

    /// <summary>"26.3" / "v26.3" → "v263"; minor 9'dan buyukse veya surumsuz → null.</summary>
    public static string? FromVersion(string version)
    {
        // Trailing text after major.minor is ignored. A minor of 10 or more is rejected because
        // "26.10" would give "v2610", the same id as "261.0".
        var m = Ver.Match((version ?? "").Trim());
        return m.Success && int.TryParse(m.Groups[1].Value, out var maj)
            && int.TryParse(m.Groups[2].Value, out var min) && min <= 9
            ? $"v{maj}{min}" : null;
    }

    public static bool IsLineId(string? s) => s is not null && Id.IsMatch(s);

    /// <summary>"26.3" / "v26.3-x64" → "26.3"; surumsuz → null.</summary>
    public static string? DisplayVersion(string version)
    {
        var m = Ver.Match((version ?? "").Trim());
        return m.Success ? $"{int.Parse(m.Groups[1].Value)}.{int.Parse(m.Groups[2].Value)}" : null;
    }

    public static string ServiceName(string line) => "altelor-" + line;

    public static string RegistryKey(string line) => RegistryRoot + @"\" + line;

    /// <summary>Diger cizgilerin kokleri icinde en cok kullanilan (esitlikte ad sirali ilki);
    /// hic kok yoksa &lt;sistem surucusu&gt;\ytcc. Sonuna &lt;line&gt; eklenir.</summary>
    public static string DefaultFolder(string systemDrive, string line,
        IEnumerable<InstalledLine> others)
    {
        // Take the parent of each other line's folder. The most frequent one wins, and ties go to
        // the first by name, ignoring case. For example, C:\a\v261, C:\a\v262 and D:\b\v263 give
        // C:\a\<line>.
        var root = others.Select(o => Path.GetDirectoryName(o.Dir.TrimEnd('\\')))
            .Where(r => !string.IsNullOrEmpty(r)).Select(r => r!)
            .GroupBy(r => r, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault()?.Key ?? Path.Combine(systemDrive.TrimEnd('\\') + "\\", RootName);
        return Path.Combine(root, line);
    }

    /// <summary>Secilen yol zaten bu cizginin klasoru ise KORUNUR; degilse altina &lt;line&gt; eklenir.</summary>
    public static string WithLineLeaf(string chosen, string line)
    {
        var c = chosen.TrimEnd('\\');
        // "D:\x\v273\" with line v273 stays "D:\x\v273", while "D:\x" becomes "D:\x\v273".
        return string.Equals(Path.GetFileName(c), line, StringComparison.OrdinalIgnoreCase)
            ? c : Path.Combine(c, line);
    }

    // ---- kaldirilabilir kimlikler (legacy + cizgi kimlikleri) ----

    public static bool IsRemovableId(string? s) => s == LegacyId || IsLineId(s);

    /// <summary>
    /// The legacy install uses a fixed service name outside the altelor-&lt;line&gt; scheme.
    /// </summary>
    public static string ServiceFor(string id) => id == LegacyId ? "ALTELOR" : ServiceName(id);

    // MSI GUID'leri deterministik olmak ZORUNDA (Guid.NewGuid() KULLANILMAZ). Turetme:
    // namespace GUID'in big-endian baytlari, SHA1(ns || ad), ilk 16 bayt → RFC 4122 v5 (0x50/0x80).

    public static string NameGuid(string name)
    {
        // Changing this namespace changes every derived UpgradeCode, so installed lines would no
        // longer match their upgrades.
        var ns = Guid.Parse("6F2B9C14-3A7E-4D51-B8C0-2E9A41D7F305").ToByteArray();
        // ToByteArray stores the first three fields little-endian. Reversing them gives RFC 4122
        // network byte order.
        Array.Reverse(ns, 0, 4); Array.Reverse(ns, 4, 2); Array.Reverse(ns, 6, 2);
        var hash = SHA1.HashData(ns.Concat(Encoding.UTF8.GetBytes(name)).ToArray());
        // Set version nibble 5 (name-based, SHA-1).
        hash[6] = (byte)((hash[6] & 0x0F) | 0x50);
        // Set the variant bits to 10.
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        // Only the first 16 of the 20 SHA-1 bytes are used.
        var h = Convert.ToHexString(hash, 0, 16);
        return $"{h[..8]}-{h[8..12]}-{h[12..16]}-{h[16..20]}-{h[20..]}";
    }

    public static string UpgradeCodeFor(string id)
        => id == LegacyId ? LegacyUpgradeCode : NameGuid("ALTELOR-" + id);

    public static string BundleUpgradeCodeFor(string id)
        => id == LegacyId ? LegacyBundleUpgradeCode : NameGuid("ALTELOR-" + id + "-bundle");

    /// <summary>Packed ("E280DB4...") → "{GUID}"; bozuksa null.</summary>
    public static string? UnpackGuid(string? packed)
    {
        string Rev(string s) { var a = s.ToCharArray(); Array.Reverse(a); return new string(a); }
        // Anything other than exactly 32 hex digits returns null.
        if (packed is not { Length: 32 } || !packed.All(Uri.IsHexDigit)) return null;
        var h = packed.ToUpperInvariant();
        // The first three groups are reversed character by character, so "3AEE44E8" becomes
        // "8E44EEA3".
        var sb = new StringBuilder(32)
            .Append(Rev(h[..8])).Append(Rev(h[8..12])).Append(Rev(h[12..16]));
        // The last 16 hex digits swap the two nibbles inside each byte.
        for (var i = 16; i < 32; i += 2) sb.Append(h[i + 1]).Append(h[i]);
        var g = sb.ToString();
        return $"{{{g[..8]}-{g[8..12]}-{g[12..16]}-{g[16..20]}-{g[20..]}}}";
    }

    /// <summary>Secilen klasor ile legacy kurulum dizini ic ice mi
    /// (case-insensitive onek + '\' siniri); bos girdide false.</summary>
    public static bool LegacyClash(string installFolder, string legacyDir)
    {
        static string Norm(string p)
        {
            // GetFullPath can throw on invalid paths. The trimmed input is then compared as is.
            try { p = Path.GetFullPath(p.Trim()); } catch { p = p.Trim(); }
            // The trailing separator keeps C:\app from matching C:\app2.
            return p.TrimEnd('\\', '/') + "\\";
        }
        if (string.IsNullOrWhiteSpace(installFolder) || string.IsNullOrWhiteSpace(legacyDir)) return false;
        var a = Norm(installFolder); var b = Norm(legacyDir);
        // Nesting in either direction counts as a clash.
        return a.StartsWith(b, StringComparison.OrdinalIgnoreCase)
            || b.StartsWith(a, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>"{8E44EEA3-…}" → "3AEE44E8…" (MSI packed GUID).</summary>
    public static string PackedGuid(string guid)
    {
        string Rev(string s) { var a = s.ToCharArray(); Array.Reverse(a); return new string(a); }
        // Guid.Parse throws on malformed input instead of returning null.
        var h = Guid.Parse(guid).ToString("N").ToUpperInvariant();
        var sb = new StringBuilder(32)
            .Append(Rev(h[..8])).Append(Rev(h[8..12])).Append(Rev(h[12..16]));
        for (var i = 16; i < 32; i += 2) sb.Append(h[i + 1]).Append(h[i]);
        return sb.ToString();
    }

    /// <summary>Secilen klasorun koku diger cizgilerin koklerinden hicbiriyle ayni degilse true;
    /// baska cizgi koku yoksa false.</summary>
    public static bool RootDiffersFromOthers(string folder, IEnumerable<InstalledLine> others)
    {
        var mine = Path.GetDirectoryName(folder.TrimEnd('\\'));
        var theirs = others.Select(o => Path.GetDirectoryName(o.Dir.TrimEnd('\\')))
            .Where(r => !string.IsNullOrEmpty(r)).ToList();
        // With no other lines' roots, this is false.
        return theirs.Count > 0 && !theirs.Any(r => string.Equals(r, mine, StringComparison.OrdinalIgnoreCase));
    }
}

public sealed record InstalledLine(string Id, string Dir, string Version);
