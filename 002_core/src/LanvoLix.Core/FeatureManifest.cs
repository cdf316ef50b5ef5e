/*
 * Holds the feature list read from JSON: a version, installer and core sizes, per-driver sizes,
 * and optional prerequisite versions with download URLs. Parse builds it with System.Text.Json and
 * rejects empty content or a non-positive core size. TotalBytes then adds the sizes of the
 * selected drivers to the core size.
 */
using System.Text.Json.Serialization;
using System.Text.Json;

namespace LanvoLix.Core;

/// <summary>
/// <c>altelor-features.json</c> içeriği: <c>version, msiBytes, coreBytes, drivers[{id,title,bytes}], prereq{node,pg}</c>.
/// </summary>
public sealed class FeatureManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("msiBytes")] public long MsiBytes { get; set; }
    [JsonPropertyName("coreBytes")] public long CoreBytes { get; set; }
    [JsonPropertyName("drivers")] public List<FeatureSize> Drivers { get; set; } = new();
    [JsonPropertyName("prereq")] public PrereqSet? Prereq { get; set; }

    /// <summary>Ayrıştırır; belge boşsa ya da <c>coreBytes</c> 0 veya negatifse <see cref="JsonException"/> fırlatır.</summary>
    public static FeatureManifest Parse(string json)
    {
        // A JSON literal null deserializes to null and is caught here, while malformed text throws
        // JsonException from the serializer itself.
        var m = JsonSerializer.Deserialize<FeatureManifest>(json)
                ?? throw new JsonException("features.json boş");
        // A missing coreBytes key leaves the default 0, so it is rejected here as well.
        if (m.CoreBytes <= 0) throw new JsonException("features.json: coreBytes yok");
        return m;
    }

    /// <summary>Çekirdek + seçili sürücülerin toplam baytı.</summary>
    public long TotalBytes(IEnumerable<string> selectedIds)
    {
        var set = new HashSet<string>(selectedIds, StringComparer.OrdinalIgnoreCase);
        // Selection matching ignores case and duplicates: with core 100 and drivers a=20 and b=30,
        // the selection {"A","a"} totals 120.
        return CoreBytes + Drivers.Where(d => set.Contains(d.Id)).Sum(d => d.Bytes);
    }
}

public sealed class PrereqSet
{
    [JsonPropertyName("node")] public PrereqInfo? Node { get; set; }
    [JsonPropertyName("pg")] public PrereqInfo? Pg { get; set; }
}

public sealed class PrereqInfo
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
}

public sealed class FeatureSize
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("bytes")] public long Bytes { get; set; }
}
