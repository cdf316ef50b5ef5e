namespace LanvoLix.Core;

/// <summary>
/// Which lines to remove and in what order — the hub executes it, one purge call per line.
/// </summary>
public static class RemovalPlan
{
    /// <summary>The detected productions, ordered by kind (other lines, this line, the rest), then by id.</summary>
    public static IReadOnlyList<RemovalTarget> Order(IEnumerable<RemovalTarget> targets) =>
        targets.OrderBy(t => t.Kind switch
        {
            RemovalKind.SameLine => 1,
            RemovalKind.OtherLine => 0,
            _ => 2
        }).ThenBy(t => t.Id, StringComparer.Ordinal).ToList();

    /// <summary>Each target in removal order, with its run directory.</summary>
    public static IReadOnlyList<(RemovalTarget, string)> Runs(IEnumerable<RemovalTarget> targets, string baseDir) =>
        Order(targets).Select(t => (t, PurgeRules.RunDir(baseDir, t.Id))).ToList();

    /// <summary>
    /// Per-line results folded together: the overall status is the worst per-line one, sizes
    /// add, projects and warnings concatenate with the line as context, the first failure
    /// message rides along. Ordered by <paramref name="parts"/> — the caller's order is the run order.
    /// </summary>
    public static PurgeResult? Merge(IReadOnlyList<(string Id, PurgeResult? Result)> parts, string? backupRoot)
    {
        // A null result is a line that never ran.
        var done = parts.Where(p => p.Result is not null).ToList();
        if (done.Count == 0) return null;
        // A single part comes back unchanged, keeping its own backup path instead of backupRoot.
        if (parts.Count == 1) return done[0].Result;
        // HATA wins over DURDU: a stopped remainder does not make a real failure look like a pause.
        string status = done.Any(p => p.Result!.Status == "HATA") ? "HATA"
            : done.Any(p => p.Result!.Status == "DURDU") ? "DURDU"
            : done.Any(p => p.Result!.Status == "UYARI") ? "UYARI"
            : "OK";
        // A line that never ran: unless something already failed or paused, the whole run is a failure.
        if (done.Count < parts.Count && status != "HATA" && status != "DURDU") status = "HATA";
        // Example: with "v273" failing and "v263" only warned, status is "HATA" and Error reads
        // "v273: <its message>". DB names are joined without the line prefix.
        return new PurgeResult(status,
            backupRoot,
            done.Sum(p => p.Result!.BackupBytes),
            done.SelectMany(p => p.Result!.Projects.Select(x => $"{p.Id}: {x}")).ToList(),
            done.SelectMany(p => p.Result!.DroppedDbs).ToList(),
            done.SelectMany(p => p.Result!.KeptDbs).ToList(),
            done.SelectMany(p => p.Result!.Warnings.Select(w => $"{p.Id}: {w}")).ToList(),
            done.Select(p => p.Result!.Error is not null ? $"{p.Id}: {p.Result!.Error}" : null)
                .FirstOrDefault(e => e is not null))
        {
            // Errors keep every line's records; Pending is the first line's in run order that has
            // one.
            Errors = done.SelectMany(p => p.Result!.Errors).ToList(),
            Pending = done.Select(p => p.Result!.Pending).FirstOrDefault(e => e is not null),
        };
    }
}
