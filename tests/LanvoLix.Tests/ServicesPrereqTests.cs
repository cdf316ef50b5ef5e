/*
 * Checks that the Pg download link comes from the manifest only when it has a version and an https
 * URL, and otherwise falls back to the EnterpriseDB downloads page. Node has no manifest record,
 * so it keeps its nodejs.org link.
 */
using LanvoLix.Core;
using LanvoLix.Services;

namespace LanvoLix.Tests;

/// <summary>Download links of the prerequisites: the manifest's, unless unusable (no version, not https).</summary>
public sealed class ServicesPrereqTests
{
    [Theory]
    [InlineData("18.1", "https://example.test/pg.exe", "https://example.test/pg.exe")]
    [InlineData("18.1", "http://example.test/pg.exe", "https://www.enterprisedb.com/downloads/postgres-postgresql-downloads")]
    [InlineData("18.1", "file:///C:/Windows/System32/calc.exe", "https://www.enterprisedb.com/downloads/postgres-postgresql-downloads")]
    [InlineData("", "https://example.test/pg.exe", "https://www.enterprisedb.com/downloads/postgres-postgresql-downloads")]
    public void Pg_link_comes_from_the_manifest_only_when_usable(string version, string url, string expected)
    {
        // Only Pg is given a record in the prerequisite set, so Node falls back to its built-in
        // link.
        var m = new FeatureManifest { CoreBytes = 1, Prereq = new PrereqSet { Pg = new PrereqInfo { Version = version, Url = url } } };

        // An http URL, a file URL and an empty version each give the same fallback page.
        Assert.Equal(expected, Prereq.Pg(m).Url);
        Assert.Equal("https://nodejs.org/en/download", Prereq.Node(m).Url);   // no node record: built-in
    }
}
