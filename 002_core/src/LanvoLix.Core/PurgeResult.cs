namespace LanvoLix.Core;

/// <summary>
/// Purge result file. The model is pure; the file path and the reader are in the app.
/// </summary>
public sealed record PurgeResult(
    string Status,
    string? BackupDir,
    long BackupBytes,
    IReadOnlyList<string> Projects,
    IReadOnlyList<string> DroppedDbs,
    IReadOnlyList<string> KeptDbs,
    IReadOnlyList<string> Warnings,
    string? Error)
{
    /// <summary>Success: OK or UYARI.</summary>
    public bool Ok => Status is "OK" or "UYARI";

    /// <summary>Structured error records; error lines that don't parse reach only <see cref="Error"/>, raw.</summary>
    public IReadOnlyList<PurgeError> Errors { get; init; } = Array.Empty<PurgeError>();

    /// <summary>The DURDU record, enriched from the matching error record where there is one.</summary>
    public PurgeError? Pending { get; init; }

    /// <summary>Paused on an error.</summary>
    public bool Paused => Status == "DURDU";
}
