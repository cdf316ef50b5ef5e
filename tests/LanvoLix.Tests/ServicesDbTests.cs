using LanvoLix.Services;
using static LanvoLix.Tests.PgTestServer;

namespace LanvoLix.Tests;

/// <summary>Database test step of the wizard: DbProbe.TestAsync.</summary>
public sealed class ServicesDbProbeTests : IDisposable
{
    readonly string _role = "lanvolix_t_" + NewLine();

    public void Dispose() => Exec("postgres", $"DROP ROLE IF EXISTS \"{_role}\"");

    // verifyPassword: the wizard's call additionally checks the password against pg_authid's SCRAM hash.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RightPassword_IsOk_WithTheServerVersion(bool verifyPassword)
    {
        var r = await DbProbe.TestAsync(Host, Port, User, Password, "postgres", verifyPassword);

        Assert.True(r.Ok, r.Error);
        Assert.Equal((string)Scalar("postgres", "SHOW server_version")!, r.ServerVersion);
        Assert.Equal("", r.ErrorKind);
    }

    // Doc: the password check fails "only if proven wrong"; a role that cannot read pg_authid gets no verdict.
    [Fact]
    public async Task VerifyPassword_WithoutPgAuthidAccess_IsOk()
    {
        Exec("postgres", $"CREATE ROLE \"{_role}\" LOGIN PASSWORD 'role-pw'");

        var r = await DbProbe.TestAsync(Host, Port, _role, "role-pw", "postgres", verifyPassword: true);

        Assert.True(r.Ok, r.Error);
    }

    [Theory]
    [InlineData("wrong password", "auth")]
    [InlineData("nothing listening", "refused")]
    public async Task Failure_IsNotOk_WithTheErrorKind(string situation, string kind)
    {
        var r = situation == "wrong password"
            ? await DbProbe.TestAsync(Host, Port, User, Password + "-wrong")
            : await DbProbe.TestAsync(Host, DeadPort(), User, Password);

        Assert.False(r.Ok);
        Assert.Equal(kind, r.ErrorKind);
        Assert.NotEqual("", r.Error);
    }
}

/// <summary>Backup clash check: DbProbe.ProjectExistsAsync against the fixed `scada_registry`.</summary>
[Collection(RegistryCollection)]
public sealed class ServicesDbRegistryTests : IDisposable
{
    const string Registry = "scada_registry";

    public ServicesDbRegistryTests() => DropDbs([Registry]);
    public void Dispose() => DropDbs([Registry]);

    static Task<bool?> Exists(string slug, int? port = null) =>
        DbProbe.ProjectExistsAsync(Host, port ?? Port, User, Password, slug);

    [Fact]
    public async Task RegisteredSlug_True_UnlessMissingOrImporting()
    {
        CreateDb(Registry,
            "CREATE TABLE t_projects (slug text PRIMARY KEY, status text NOT NULL)",
            "INSERT INTO t_projects VALUES ('depo', 'active'), ('saha1', 'importing')");

        Assert.True(await Exists("depo"));
        Assert.False(await Exists("saha2"));
        Assert.False(await Exists("saha1"));
    }

    // TestAsync: a server where the registry database exists has been set up before.
    [Fact]
    public async Task ConnectionTest_SaysWhenTheRegistryExists()
    {
        Assert.Null((await DbProbe.TestAsync(Host, Port, User, Password)).Info);
        CreateDb(Registry);
        Assert.Equal("уже запускали", (await DbProbe.TestAsync(Host, Port, User, Password)).Info);
    }

    // No registry to read: false when the server says so, null when the server can't be asked.
    [Theory]
    [InlineData("no registry database", false)]
    [InlineData("registry without t_projects", false)]
    [InlineData("nothing listening", null)]
    public async Task WithoutReadableRegistry(string situation, bool? expected)
    {
        if (situation == "registry without t_projects") CreateDb(Registry);

        Assert.Equal(expected, await Exists("depo", situation == "nothing listening" ? DeadPort() : null));
    }
}

/// <summary>Purge preview: PurgeService.PreviewAsync(installDir, line) with Credentials from the install's config.</summary>
[Collection(RegistryCollection)]
public sealed class ServicesDbPurgeTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("lanvolix-purge-").FullName;
    readonly List<string> _dbs = new();

    public void Dispose()
    {
        Directory.Delete(_dir, recursive: true);
        DropDbs(_dbs);
    }

    void Db(string name, params string[] sql) { _dbs.Add(name); CreateDb(name, sql); }

    /// <summary>config/manager.toml with <paramref name="urlPassword"/> in the URL; config/secrets.toml with the real one.</summary>
    void WriteConfig(string urlPassword, int? port = null)
    {
        var cfg = Directory.CreateDirectory(Path.Combine(_dir, "config")).FullName;
        File.WriteAllText(Path.Combine(cfg, "manager.toml"),
            $"[db]\nconfig_db_url = \"postgres://{Uri.EscapeDataString(User)}:{urlPassword}@{Host}:{port ?? Port}/postgres\"\n");
        File.WriteAllText(Path.Combine(cfg, "secrets.toml"),
            $"pg_password = \"{Password.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"\n");
    }

    [Fact]
    public async Task Preview_ListsProjectsAndDroppableDatabases_KeepsOtherLinesReferences()
    {
        string line = NewLine(), other = NewLine();
        string P(string tail) => $"scada_{line}_{tail}";
        Db(P("registry"),
            "CREATE TABLE t_projects (slug text, db_name text, status text)",
            $"INSERT INTO t_projects VALUES ('saha', '{P("proj_saha")}', 'active'), ('depo', '{P("proj_depo")}', 'active'),"
            + $" ('eski', '{P("proj_eski")}', 'active'), ('yeni', '{P("proj_yeni")}', 'importing')");
        Db(P("proj_depo"), "CREATE TABLE t AS SELECT g FROM generate_series(1, 20000) g", "VACUUM ANALYZE t");
        Db(P("proj_saha"));
        Db(P("hist_saha"));
        // Another line's registry names some of this line's databases, through each table it may have.
        Db($"scada_{other}_registry",
            "CREATE TABLE t_projects (slug text, db_name text, status text, hist_db_name text)",
            $"INSERT INTO t_projects VALUES ('ortak', '{P("proj_ortak")}', 'active', '{P("hist_ortak")}')",
            "CREATE TABLE project (db_name text)",
            $"INSERT INTO project VALUES ('{P("proj_v1")}')",
            "CREATE TABLE t_project_hist_chain (db_name text)",
            $"INSERT INTO t_project_hist_chain VALUES ('{P("hist_zincir")}')");
        string[] kept = [P("proj_ortak"), P("hist_ortak"), P("proj_v1"), P("hist_zincir"), $"scada_{other}_registry"];
        foreach (var k in kept.SkipLast(1)) Db(k);
        WriteConfig(urlPassword: "not-the-password");   // Credentials must take secrets.toml's password

        var p = await PurgeService.PreviewAsync(_dir, line);

        Assert.Null(p.Error);
        Assert.Equal(new[] { "depo", "eski", "saha" }, p.Projects);           // 'importing' left out; slug order
        long depo = DbSize(P("proj_depo")), saha = DbSize(P("proj_saha"));
        Assert.Equal(new[] { depo, 0L, saha }, p.ProjectBytes);               // proj_eski does not exist: 0
        Assert.Equal(depo + saha, p.EstimatedBytes);
        Assert.Equal(new[] { P("proj_depo"), P("proj_saha"), P("hist_saha"), P("registry") }, p.Databases);
        Assert.All(kept, k => Assert.Contains(k, p.Protected!));
    }

    [Fact]
    public async Task Preview_LineWithoutRegistry_ListsItsDatabasesOnly()
    {
        var line = NewLine();
        Db($"scada_{line}_proj_saha");
        WriteConfig(urlPassword: "");

        var p = await PurgeService.PreviewAsync(_dir, line);

        Assert.Null(p.Error);
        Assert.Empty(p.Projects);
        Assert.Equal(new[] { $"scada_{line}_proj_saha" }, p.Databases);
    }

    [Theory]
    [InlineData("no manager.toml")]
    [InlineData("nothing listening")]
    public async Task Preview_Unreadable_ReportsErrorAndDropsNothing(string situation)
    {
        if (situation == "nothing listening") WriteConfig(urlPassword: "", port: DeadPort());

        var p = await PurgeService.PreviewAsync(_dir, NewLine());

        Assert.False(string.IsNullOrEmpty(p.Error));
        if (situation == "no manager.toml") Assert.Contains("manager.toml", p.Error);
        Assert.Empty(p.Databases);
        Assert.Empty(p.Projects);
    }
}
