namespace LanvoLix.Core;

/// <param name="Key">The config.toml `[ports]` key.</param>
public sealed record PortSpec(string Key, int Port, string Role);
