using System.Globalization;

namespace LanvoLix.Core;

/// <summary>Bayt sayısını okunur boyut metnine çevirir.</summary>
public static class SizeFormat
{
    /// <summary>KB ve MB yukarı yuvarlanır, GB bir ondalıkla yazılır; biçim <paramref name="culture"/>'a göredir.</summary>
    public static string Format(long bytes, CultureInfo culture)
    {
        // KB and MB round up, so 1 byte shows as "1 KB", 1500 bytes as "2 KB", and 0 as "0 KB".
        if (bytes < 1024L * 1024)
            return string.Format(culture, "{0:0} KB", Math.Ceiling(bytes / 1024.0));
        if (bytes < 1024L * 1024 * 1024)
            return string.Format(culture, "{0:0} MB", Math.Ceiling(bytes / 1048576.0));
        // GB is not rounded up. Its decimal separator follows the culture, so tr-TR writes "1,5
        // GB".
        return string.Format(culture, "{0:0.0} GB", bytes / 1073741824.0);
    }
}

/// <summary>Kurulum klasörünün varsayılanı ve geçerlilik kuralları.</summary>
public static class InstallPath
{
    /// <summary>Varsayılan kurulum klasörü: <c>{sistem sürücüsü}\YTCC</c>.</summary>
    public static string Default(string systemDrive) => Path.Combine(systemDrive.TrimEnd('\\') + "\\", "ALTELOR");

    /// <summary>Kurulum yolundaki ilk sorunu döndürür (yoksa <see cref="PathIssue.None"/>): boş yol, ağ yolu,
    /// geçersiz karakter, mutlak olmayan yol, sürücü kökü, olmayan sürücü, Windows klasörü ya da Program Files altı.
    /// <paramref name="driveExists"/> sürücü kökünün var olup olmadığını söyler.
    /// </summary>
    public static PathIssue Validate(string path, IEnumerable<string> programFiles, string windowsDir, Func<string, bool> driveExists)
    {
        var p = (path ?? "").Trim();
        if (p.Length == 0) return PathIssue.Empty;
        // This is checked before the absolute-path rule, so a UNC path is reported as Network
        // rather than NotAbsolute.
        if (p.StartsWith(@"\\") || p.StartsWith("//")) return PathIssue.Network;
        if (p.IndexOfAny(Path.GetInvalidPathChars()) >= 0
            || p.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|' }) >= 0) return PathIssue.InvalidChars;
        // Only the "X:\" form is accepted. A drive-relative "C:foo" counts as NotAbsolute.
        if (p.Length < 3 || !char.IsLetter(p[0]) || p[1] != ':' || (p[2] != '\\' && p[2] != '/'))
            return PathIssue.NotAbsolute;
        if (p.IndexOf(':', 2) >= 0) return PathIssue.InvalidChars;      // "C:\a:b"

        var full = Normalize(p);
        if (full.Length <= 3) return PathIssue.DriveRoot;               // "C:"/"C:\"
        // The drive root is passed upper-cased as "C:\".
        if (!driveExists(full.Substring(0, 3))) return PathIssue.NoDrive;
        if (IsUnder(full, windowsDir)) return PathIssue.Windows;
        // Empty entries are skipped because Normalize indexes the first character and would throw
        // on "".
        if (programFiles.Any(pf => !string.IsNullOrEmpty(pf) && IsUnder(full, pf))) return PathIssue.ProgramFiles;
        return PathIssue.None;
    }

    /// <summary>Eğik çizgileri ters çevirir, yinelenen ve sondaki ayırıcıları atar, sürücü harfini büyütür.</summary>
    public static string Normalize(string p)
    {
        var s = p.Trim().Replace('/', '\\');
        while (s.Contains("\\\\")) s = s.Replace("\\\\", "\\");
        if (s.Length > 3) s = s.TrimEnd('\\');          // "C:\" köküyle bırak
        // The input must be non-empty, since s[0] throws otherwise.
        return char.ToUpperInvariant(s[0]) + s[1..];
    }

    /// <summary>Bu <paramref name="path"/> <paramref name="parent"/>'ın içinde (ya da ona eşit) mi.
    /// Ayırıcıyla karşılaştırıldığı için <c>"C:\Releases-Old"</c>, <c>"C:\Releases"</c> altında sayılmaz.</summary>
    public static bool IsUnder(string path, string parent)
    {
        var p = Normalize(path).TrimEnd('\\') + "\\";
        var pr = Normalize(parent).TrimEnd('\\') + "\\";
        return p.StartsWith(pr, StringComparison.OrdinalIgnoreCase);
    }
}
