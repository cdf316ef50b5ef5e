using LanvoLix.Core;

namespace LanvoLix.Services;

/// <summary>Parameters of a removal run.</summary>
public sealed record RemovalRun(
    RemovalTarget Target, string Out, RemovalScope Scope, IReadOnlyList<string> Projects);
