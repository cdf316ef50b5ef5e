/*
 * Carries the outcome of a database check, including server version and error details.
 */
namespace LanvoLix.Services;

public sealed record DbResult(bool Ok, string ServerVersion, string ErrorKind, string Error, string? Info = null);
