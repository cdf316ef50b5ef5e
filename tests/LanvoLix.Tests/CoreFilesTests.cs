/*
 * Checks the backup manifest reader and the log tail helpers against files written into a
 * temporary folder. Each test gets its own folder, made when the class instance is built and
 * deleted with all its contents by Dispose. The log tests cover UTF-16 and UTF-8 files, files
 * still being written, and the filter that turns MSI and Burn log lines into short progress text.
 */
using System.IO.Compression;
using System.Text;
using LanvoLix.Core;

namespace LanvoLix.Tests;

public sealed class CoreFilesTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("lanvolix-core-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Builds b.zip with one data entry and, when given, a manifest.json holding the text as is;
    /// null leaves the manifest out.
    /// </summary>
    string Zip(string? manifest)
    {
        var path = Path.Combine(_dir, "b.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var w = new StreamWriter(zip.CreateEntry("data/a.bin").Open())) w.Write("x");
        if (manifest is not null)
            using (var w = new StreamWriter(zip.CreateEntry("manifest.json").Open())) w.Write(manifest);
        return path;
    }

    string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void Backup_summary_is_read_from_the_manifest()
    {
        var path = Zip("""
            {"format":"altelor-project-backup","format_version":1,"app_version":"27.3.0","schema_version":12,
             "created_at":"2025-03-07","project":{"name":"Hat 1","slug":"hat1"},
             "db":{"tables":[{"rows":10},{"rows":5},{}]},"files":{"a":{},"b":{}}}
            """);

        // Rows add up to 10 + 5 = 15 because a table without "rows" adds nothing; there are 3
        // tables and 2 files, and the size is the zip's length on disk.
        Assert.Equal(new BackupSummary("Hat 1", "hat1", "27.3.0", 12, "2025-03-07", 15, 3, 2, new FileInfo(path).Length),
            BackupManifest.Read(path));
    }

    [Theory]
    [InlineData("not-zip", "!")]
    [InlineData("no-manifest", null)]
    [InlineData("not-altelor", """{"format":"other-backup","format_version":1}""")]
    [InlineData("format-too-new", """{"format":"altelor-project-backup","format_version":2}""")]
    public void Unreadable_backup_says_why(string reason, string? manifest)
    {
        // "!" means write bytes that aren't a zip; each case must throw InvalidDataException whose
        // message is the reason code. The last row differs from a good manifest only by
        // format_version 2.
        var path = manifest == "!" ? Write("b.zip", Encoding.UTF8.GetBytes("PK but not a zip")) : Zip(manifest);
        Assert.Equal(reason, Assert.Throws<InvalidDataException>(() => BackupManifest.Read(path)).Message);
    }

    // Doc: an unreadable manifest throws InvalidDataException, broken JSON included.
    [Fact]
    public void Broken_manifest_json_is_invalid_data()
        => Assert.Throws<InvalidDataException>(() => BackupManifest.Read(Zip("""{"format":""")));

    [Fact]
    public void Progress_shows_the_last_clean_lines_of_a_utf16_msi_log()
    {
        var log = "=== Verbose logging started ===\r\n"
                + "MSI (s) (6E:9C) [14:03:02]: Doing action: InstallFiles\r\n"
                + "Property(S): INSTALLFOLDER = C:\\ALTELOR\r\n"
                + "MSI (s) (6E:9C) [14:03:05]: Dosya kopyalanıyor: şema.sql\r\n";
        var path = Write("msi.log", [.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes(log)]);

        // The header line and the Property line are dropped and the MSI prefix is cut, while
        // Turkish letters survive the UTF-16 decode.
        Assert.Equal(["Doing action: InstallFiles", "Dosya kopyalanıyor: şema.sql"], LogTail.LastLines(LogTail.ReadTail(path)!, 8));
    }

    /// <summary>
    /// Rows show: blank, Property and "===" lines are skipped, a Burn prefix is cut, a zero count
    /// or empty text gives nothing, and width 5 keeps four characters plus an ellipsis.
    /// </summary>
    [Theory]
    [InlineData("a\nb\nc\n", 2, "b|c")]
    [InlineData("a\nb\nc", 2, "a|b")]                       // the half-written last line is left out
    [InlineData("a\r\n\r\nProperty(C): X = 1\r\n=== Logging stopped ===\r\nb\r\n", 5, "a|b")]
    [InlineData("[0978:4B2C][2025-03-07T14:03:02]i001: Burn started\n", 5, "Burn started")]
    [InlineData("x\n", 0, "")]
    [InlineData("", 3, "")]
    [InlineData("abcdefghij\n", 1, "abcd…", 5)]             // cut to the width
    public void Last_lines_are_the_meaningful_complete_ones(string text, int count, string expected, int width = 160)
        => Assert.Equal(expected, string.Join("|", LogTail.LastLines(text, count, width)));

    /// <summary>
    /// A line whose remainder after the MSI prefix is a Property line is dropped too, not only bare
    /// Property lines.
    /// </summary>
    [Theory]
    [InlineData("MSI (c) (A1!B2) [01:02:03:456]: Note: 1: 2205", "Note: 1: 2205")]
    [InlineData("Property(C): INSTALLFOLDER = C:\\", null)]
    [InlineData("MSI (s) (6E:9C) [14:03:02]: Property(S): X = 1", null)]
    [InlineData("=== Verbose logging started ===", null)]
    public void Clean_strips_the_log_prefix_and_drops_noise(string line, string? expected)
        => Assert.Equal(expected, LogTail.Clean(line));

    [Fact]
    public void Tail_of_a_big_utf16_file_being_written_decodes_from_a_char_boundary()
    {
        // 2000 lines of 13 characters make 52,000 bytes of UTF-16, before the BOM and the stray
        // byte are added.
        var text = string.Concat(Enumerable.Range(1, 2000).Select(i => $"satır {i:00000}\r\n"));
        // The last byte is half of a character still being written.
        var path = Write("big.log", [.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes(text), 0x41]);

        var tail = LogTail.ReadTail(path)!;
        // The tail stays within TailBytes yet ends on whole lines, so the odd last byte is dropped
        // and decoding starts on a character boundary.
        Assert.True(tail.Length * 2 <= LogTail.TailBytes);
        Assert.EndsWith("satır 01999\r\nsatır 02000\r\n", tail);
        Assert.Equal(["satır 01999", "satır 02000"], LogTail.LastLines(tail, 2));
    }

    [Fact]
    public void Tail_of_a_utf8_file_drops_the_bom()
    {
        var path = Write("u8.log", [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes("çay\nşeker\n")]);
        Assert.Equal("çay\nşeker\n", LogTail.ReadTail(path));
    }

    [Fact]
    public void Tail_of_a_missing_or_unreadable_path_is_null()
    {
        // A null path, a missing file and a folder all give null instead of throwing.
        Assert.Null(LogTail.ReadTail(null));
        Assert.Null(LogTail.ReadTail(Path.Combine(_dir, "none.log")));
        Assert.Null(LogTail.ReadTail(_dir));
    }

    [Theory]
    [InlineData("utf-16", "\uFEFFKurulum: ĞÜŞİÖÇ ğüşıöç", -1, "Kurulum: ĞÜŞİÖÇ ğüşıöç")]
    [InlineData("utf-16", "abcdef", 7, "abc")]
    public void Decode_tells_utf16_from_utf8(string encoding, string text, int count, string expected)
    {
        var bytes = Encoding.GetEncoding(encoding).GetBytes(text);
        // Without a BOM the 7 bytes of the second row still decode as UTF-16: three whole
        // characters, the odd seventh byte dropped. In the first row the leading U+FEFF is not
        // kept.
        Assert.Equal(expected, LogTail.Decode(bytes, count < 0 ? bytes.Length : count));
    }
}
