/*
 * Reads a project backup zip and reduces its manifest.json to a BackupSummary. Read opens the
 * archive, finds and size-checks the entry, parses it as JSON, and passes the root to FromJson
 * together with the zip's size on disk. FromJson checks the format marker and version, totals the
 * table rows, counts tables and file entries, and pulls out the text fields. Failures surface as
 * InvalidDataException with a short code, while absent optional fields become empty strings or
 * zero.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace LanvoLix.Core;

/// <summary>Yedek (zip) dosyasının üst özeti.</summary>
public sealed record BackupSummary(string ProjectName, string Slug, string AppVersion, long SchemaVersion,
                                   string CreatedAt, long Rows, int Tables, int Files, long ZipBytes);

/// <summary>Proje yedeği (zip) içindeki manifest.json ayrıştırıcı.</summary>
public static class BackupManifest
{
    public const string Format = "altelor-project-backup";
    /// <summary>Okunabilen en yeni manifest sürümü.</summary>
    public const int MaxFormatVersion = 1;

    /// <summary>Yedek zip'inden manifest.json'u okur; ad/slug/boyut/satır/tablo/dosya sayılarını döndürür. Manifest okunamazsa <see cref="InvalidDataException"/> fırlatır.</summary>
    public static BackupSummary Read(string zipPath)
    {
        // Only the archive's byte length is used from this, and it passes through as ZipBytes.
        var fi = new FileInfo(zipPath);
        using var fs = File.OpenRead(zipPath);
        ZipArchive zip;
        // A non-zip stream makes the constructor throw InvalidDataException, which is replaced by
        // the short code "not-zip" so callers see a single message.
        try { zip = new ZipArchive(fs, ZipArchiveMode.Read); }
        catch (InvalidDataException) { throw new InvalidDataException("not-zip"); }
        using (zip)
        {
            var entry = zip.GetEntry("manifest.json")
                        ?? throw new InvalidDataException("no-manifest");
            // The entry's declared uncompressed size is capped at 64 MiB (67,108,864 bytes) before
            // the entry is opened.
            if (entry.Length > 64L * 1024 * 1024) throw new InvalidDataException("manifest-too-big");
            using var s = entry.Open();
            JsonDocument doc;
            try { doc = JsonDocument.Parse(s); }
            catch (JsonException e) { throw new InvalidDataException(e.Message, e); }
            using (doc) return FromJson(doc.RootElement, fi.Length);
        }
    }

    /// <summary>Manifest JSON belgesini özete dönüştürür.</summary>
    public static BackupSummary FromJson(JsonElement root, long zipBytes)
    {
        if (Str(root, "format") != Format) throw new InvalidDataException("not-altelor");
        // A missing, non-numeric or out-of-int version falls back to 0, which the next check also
        // rejects, so such manifests also report "format-too-new". While MaxFormatVersion is 1,
        // only 1 passes.
        int fmt = root.TryGetProperty("format_version", out var v) && v.TryGetInt32(out var i) ? i : 0;
        if (fmt <= 0 || fmt > MaxFormatVersion) throw new InvalidDataException("format-too-new");

        var project = root.TryGetProperty("project", out var p) ? p : default;
        long rows = 0; int tables = 0;
        // Every array element counts as a table, but rows are summed only from integer values:
        // [{rows:10},{rows:"x"},{}] gives 3 tables and 10 rows.
        if (root.TryGetProperty("db", out var db) && db.TryGetProperty("tables", out var tabs) && tabs.ValueKind == JsonValueKind.Array)
            foreach (var t in tabs.EnumerateArray())
            {
                tables++;
                if (t.TryGetProperty("rows", out var r) && r.TryGetInt64(out var n)) rows += n;
            }
        int files = root.TryGetProperty("files", out var fl) && fl.ValueKind == JsonValueKind.Object
                        ? fl.EnumerateObject().Count() : 0;
        return new BackupSummary(
            ProjectName: project.ValueKind == JsonValueKind.Object ? Str(project, "name") : "",
            Slug: project.ValueKind == JsonValueKind.Object ? Str(project, "slug") : "",
            AppVersion: Str(root, "app_version"),
            SchemaVersion: root.TryGetProperty("schema_version", out var sv) && sv.TryGetInt64(out var schema) ? schema : 0,
            CreatedAt: Str(root, "created_at"),
            Rows: rows, Tables: tables, Files: files, ZipBytes: zipBytes);
    }

    private static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
}
