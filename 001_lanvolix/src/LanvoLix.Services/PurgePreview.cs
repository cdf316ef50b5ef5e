namespace LanvoLix.Services;

/// <summary>What the purge is about to destroy. Error is set when the preview could not be built.</summary>
public sealed record PurgePreview(
    IReadOnlyList<string> Projects,
    IReadOnlyList<string> Databases,
    long EstimatedBytes,
    string? Error,
    // Parallel to Projects: the byte count per project.
    IReadOnlyList<long>? ProjectBytes = null,
    // Entries protected from the purge.
    IReadOnlyList<string>? Protected = null);
