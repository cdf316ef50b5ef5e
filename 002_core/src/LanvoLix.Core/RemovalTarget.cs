namespace LanvoLix.Core;

/// <summary>A detected production that Purge would remove — its kind, id, folder, version and codes.</summary>
public sealed record RemovalTarget(RemovalKind Kind, string Id, string Dir, string Version, string ProductCode,
    string BundleUpgradeCode)
{
    /// <summary>Its service, for the running-service check.</summary>
    public string Service => ProductLine.ServiceFor(Id);
}
