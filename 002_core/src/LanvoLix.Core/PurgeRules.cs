using System.Text.RegularExpressions;

namespace LanvoLix.Core;

/// <summary>"SCADA Sunucusunu Sifirla" isleminin SAF cekirdegi:
///  • Yedek dizini: &lt;sistem surucusu&gt;\ytcc-yedek\&lt;yyyyMMdd-HHmmss&gt; (yerel saat)
///  • Cizgi DB'leri scada_&lt;kimlik&gt;_ ONEKLI; legacy icin onek scada_.</summary>
public static class PurgeRules
{
    public const string BackupRootName = "altelor-yedek";
    /// <summary>Onay kutusunda yazilmasi gereken kelime; Turkce 'İ' ile yazilani da kabul edilir.</summary>
    public const string ConfirmWord = "SIL";
    /// <summary>PG tanimlayici siniri; daha uzun adlar siniflandirilmaz.</summary>
    public const int MaxIdent = 63;

    /// <summary>
    /// Lowercase ASCII only, so a name with uppercase letters is never classified; "proj_" and
    /// "hist_" need at least one more character.
    /// </summary>
    private static readonly Regex Tail = new(@"^(registry|proj_[a-z0-9_]+|hist_[a-z0-9_]+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches the legacy "scada_registry" as well as any line's, e.g. "scada_v273_registry".
    /// </summary>
    private static readonly Regex AnyRegistry = new(@"^scada_(v[0-9]+[a-z0-9]{0,15}_)?registry$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string BackupDir(string systemDrive, DateTime localNow)
    {
        // A null or blank drive becomes "C:", and "D:\" becomes "D:", so the result is
        // "D:\altelor-yedek\<yyyyMMdd-HHmmss>".
        var d = (systemDrive ?? "C:").Trim().TrimEnd('\\');
        if (d.Length == 0) d = "C:";
        return Path.Combine(d + "\\", BackupRootName, localNow.ToString("yyyyMMdd-HHmmss",
            System.Globalization.CultureInfo.InvariantCulture));
    }

    // scada_<kimlik>_ oneki; legacy icin scada_.
    public static string DbPrefix(string line)
    {
        // Throws for an id that is not removable, so callers that must not throw check
        // IsRemovableId first, as Classify does.
        if (!ProductLine.IsRemovableId(line)) throw new ArgumentException("gecersiz cizgi: " + line, nameof(line));

        // The legacy prefix "scada_" also begins every other line's names; Tail keeps it off them,
        // since a tail such as "v273_registry" does not match.
        return line == ProductLine.LegacyId ? "scada_" : "scada_" + line + "_";
    }

    // Cizgi calisma dizini: <baseDir>-<kimlik>.
    public static string RunDir(string baseDir, string id)
    {
        if (!ProductLine.IsRemovableId(id)) throw new ArgumentException("gecersiz kimlik: " + id, nameof(id));
        // Example: "C:\ALTELOR\" and "v273" give "C:\ALTELOR-v273".
        return baseDir.TrimEnd('\\') + "-" + id;
    }

    public static string RegistryDb(string line) => DbPrefix(line) + "registry";

    /// <summary>Ad bu cizginin DB'si ise turu (registry → Registry, proj_ → Project, hist_ → History);
    /// degilse null.</summary>
    public static LineDbKind? Classify(string name, string line)
    {
        if (string.IsNullOrEmpty(name) || !ProductLine.IsRemovableId(line)) return null;
        // Names over 63 characters are never classified, even with a matching prefix.
        if (name.Length > MaxIdent) return null;
        var prefix = DbPrefix(line);
        if (!name.StartsWith(prefix, StringComparison.Ordinal)) return null;
        var tail = name[prefix.Length..];
        if (!Tail.IsMatch(tail)) return null;
        return tail == "registry" ? LineDbKind.Registry : tail.StartsWith("proj_", StringComparison.Ordinal) ? LineDbKind.Project : LineDbKind.History;
    }

    /// <summary>Sunucudaki DB'lerden bu cizgiye ait ve korunmayanlar; backedProjectDbs verilmisse
    /// proje DB'lerinden yalnizca yedegi alinmis olanlar. Sira: Project, History, sonra digerleri;
    /// her grupta ad sirali.</summary>
    public static IReadOnlyList<string> SelectDroppable(IEnumerable<string> serverDbs, string line,
        IEnumerable<string>? protectedNames = null, IEnumerable<string>? backedProjectDbs = null)
    {
        var keep = new HashSet<string>(protectedNames ?? Array.Empty<string>(), StringComparer.Ordinal);
        // A null list leaves project DBs unfiltered; an empty list makes no project DB droppable.
        var backed = backedProjectDbs is null ? null : new HashSet<string>(backedProjectDbs, StringComparer.Ordinal);
        // Null names and ordinal duplicates are left out. Project DBs come first and history
        // second, so the registry is dropped last.
        return serverDbs.Where(n => n is not null).Distinct(StringComparer.Ordinal)
            .Select(n => (Name: n, Kind: Classify(n, line)))
            .Where(x => x.Kind is not null && !keep.Contains(x.Name))
            .Where(x => backed is null || x.Kind is not LineDbKind.Project || backed.Contains(x.Name))
            .OrderBy(x => x.Kind switch
            {
                LineDbKind.Project => 0, LineDbKind.History => 1, _ => 2,
            }).ThenBy(x => x.Name, StringComparer.Ordinal)
            .Select(x => x.Name).ToList();
    }

    /// <summary>
    /// IsRemovableId is tested before RegistryDb, which would throw on a bad line. The result is
    /// true for the legacy registry or another line's, never for this line's own.
    /// </summary>
    public static bool IsOtherRegistry(string name, string line) =>
        name is not null && AnyRegistry.IsMatch(name) && ProductLine.IsRemovableId(line)
        && !string.Equals(name, RegistryDb(line), StringComparison.Ordinal);

    /// <summary>Yazilan metin (bosluklar atilarak, buyuk/kucuk harf duyarsiz) "SIL" veya "SİL" ise true.</summary>
    public static bool ConfirmOk(string? typed)
    {
        var t = (typed ?? "").Trim();
        if (t.Length == 0) return false;
        // tr-TR uppercases "sil" to "SİL" and the invariant culture to "SIL"; testing both accepts
        // either spelling.
        var a = t.ToUpper(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        var b = t.ToUpperInvariant();
        return a is ConfirmWord or "SİL" || b is ConfirmWord or "SİL";
    }
}

public sealed record PurgeTick(PurgePhase Phase, int Index, int Count, string Detail, int? ExitCode = null);
