/*
 * Immutable records that carry detection state, install and purge requests, apply outcomes and
 * progress updates; they hold data only, and trailing optional parameters default to null or false
 * so callers can omit them.
 */
using LanvoLix.Core;

namespace LanvoLix.Bootstrapper;

/// <summary>
/// Record equality compares InstalledFeatures with the set's own Equals, so two results listing the
/// same features need not compare equal.
/// </summary>
public sealed record DetectResult(
    bool SameVersionInstalled,
    string? OlderVersion,
    string? NewerVersion,
    IReadOnlySet<string> InstalledFeatures,
    string? OlderProductCode = null);

public sealed record PurgeRequest(string BackupDir, bool DropDatabases);

public sealed record InstallRequest(
    SetupAction Action,
    string InstallFolder,
    string? PgPassword,
    string? RestoreZip,
    IReadOnlySet<string> Drivers,
    string? PortSet = null,
    int? UiPort = null,
    PurgeRequest? Purge = null,
    RemovalOptions? Removal = null);

public sealed record ApplyOutcome(
    bool Success,
    bool Cancelled,
    int Status,
    string? ErrorMessage,
    string? FailedPackage,
    bool FailedWhileCaching,
    bool RestartRequired);

public sealed record ProgressInfo(
    int Percent,
    InstallStep? Step,
    string? Detail,
    bool Elevating = false,
    double? Fraction = null,
    int? MsiPercent = null);
