using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace LanvoLix.Core;

/// <summary>Kurulum günlüklerinin son satırlarını önekleri atılmış, okunur biçimde verir.</summary>
public static class LogTail
{
    /// <summary>Günlük dosyasının sonundan okunacak en fazla bayt.</summary>
    public const int TailBytes = 16384;

    /// <summary>Son <paramref name="count"/> anlamlı satırı sırasıyla verir; <paramref name="maxWidth"/>'den uzun
    /// satırlar kısaltılır. Metin satır sonuyla bitmiyorsa son (yarım) satır atlanır.</summary>
    public static IReadOnlyList<string> LastLines(string text, int count, int maxWidth = 160)
    {
        if (string.IsNullOrEmpty(text) || count <= 0) return Array.Empty<string>();
        var all = text.Replace("\r\n", "\n").Split('\n');
        var outList = new List<string>(count);
        // Text ending in a newline yields an empty last element, which Clean drops. Otherwise the
        // last element is a partial line and is skipped. "a\nb" returns only "a", and text with no
        // newline returns nothing.
        int last = text.EndsWith('\n') ? all.Length - 1 : all.Length - 2;
        for (int i = last; i >= 0 && outList.Count < count; i--)
        {
            var c = Clean(all[i]);
            if (c == null) continue;
            // The line keeps maxWidth-1 characters plus the ellipsis, so the result is exactly
            // maxWidth long. For example, 160 gives 159 characters and "…". maxWidth must be at
            // least 1.
            outList.Add(c.Length > maxWidth ? c[..(maxWidth - 1)] + "…" : c);
        }
        // Lines are gathered newest first, and reversing restores file order.
        outList.Reverse();
        return outList;
    }

    /// <summary>Satırdan günlük önekini atar; boş, <c>Property(</c> ve <c>=== </c> ile başlayan satırlar için null döndürür.</summary>
    public static string? Clean(string line)
    {
        if (line == null) return null;
        var s = MsiPrefix.Replace(line.TrimEnd(), "").Trim();
        if (s.Length == 0) return null;
        if (s.StartsWith("Property(", StringComparison.Ordinal)) return null;
        if (s.StartsWith("=== ", StringComparison.Ordinal)) return null;
        return s;
    }

    /// <summary>Dosyanın son <see cref="TailBytes"/> baytını, başka bir süreç yazarken de okuyup çözer; okunamazsa null.
    /// UTF-16LE ve UTF-8 günlükler çözülür.</summary>
    public static string? ReadTail(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            // Sharing ReadWrite and Delete lets the open succeed while the installer still writes
            // to, renames or deletes the log.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite | FileShare.Delete);
            long len = fs.Length;
            int want = (int)Math.Min(len, TailBytes);
            // UTF-16 karakterini ortadan bölmemek için okuma çift konumdan başlar.
            if ((len - want) % 2 == 1) want--;
            // Example: with len 20001, the start at 3617 is odd, so want becomes 16383 and reading
            // starts at 3618.
            fs.Seek(len - want, SeekOrigin.Begin);
            var buf = new byte[want];
            int total = 0;
            // Read may return fewer bytes than asked. If the file shrinks, total stays below want
            // and only total bytes are decoded.
            while (total < want)
            {
                int n = fs.Read(buf, total, want - total);
                if (n <= 0) break;
                total += n;
            }
            return Decode(buf, total);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Baytların UTF-16LE mi UTF-8 mi olduğunu tek konumlardaki sıfır baytlardan kestirip çözer; BOM atılır.</summary>
    public static string Decode(byte[] buf, int count)
    {
        if (count <= 0) return "";
        int zeros = 0;
        // Because reading starts at an even offset, odd indexes are UTF-16LE high bytes, which are
        // zero for ASCII text. With 16384 bytes, more than 4096 of the 8192 odd bytes must be
        // zero.
        for (int i = 1; i < count; i += 2) if (buf[i] == 0) zeros++;
        bool utf16 = zeros > count / 4;
        // A trailing odd byte is dropped for UTF-16. The BOM is present only when the tail starts
        // at the file's beginning.
        return (utf16 ? Encoding.Unicode.GetString(buf, 0, count - count % 2)
                         : Encoding.UTF8.GetString(buf, 0, count)).TrimStart('\uFEFF');
    }

    // "MSI (s) (6E:9C) [14:03:02]: " ve "[0978:4B2C][...]i001: " biçimindeki satır önekleri.
    private static readonly Regex MsiPrefix = new(
        @"^(?:MSI \([sc]\) \([0-9A-F]{2}[:!][0-9A-F]{2}\) \[[0-9:]+\]: |\[[0-9A-F]{4}:[0-9A-F]{4}\]\[[^\]]+\][a-z]\d{3}: )",
        RegexOptions.Compiled);
}
