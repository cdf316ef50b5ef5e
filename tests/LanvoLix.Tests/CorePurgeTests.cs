using System.Text.RegularExpressions;
using LanvoLix.Core;

namespace LanvoLix.Tests;

public class CorePurgeTests
{
    /// <summary>
    /// Makes paths comparable whatever separator BackupDir joins with: backslashes become slashes
    /// and runs of slashes collapse.
    /// </summary>
    static string N(string p) => Regex.Replace(p.Replace('\\', '/'), "/+", "/");

    [Fact]
    public void Purge_of_a_line_backs_up_then_drops_its_databases()
    {
        // The stamp is yyyyMMdd-HHmmss, so 2025-03-07 14:05:09 becomes 20250307-140509.
        var dir = PurgeRules.BackupDir("C:", new DateTime(2025, 3, 7, 14, 5, 9));
        // Only this line's databases are dropped, and a project only if it was backed up. postgres
        // and the v263 registry are left alone.
        var drop = PurgeRules.SelectDroppable(
            ["postgres", "scada_v273_registry", "scada_v273_hist_hat1", "scada_v273_proj_hat1", "scada_v263_registry"],
            "v273", backedProjectDbs: ["scada_v273_proj_hat1"]);

        Assert.Equal("C:/altelor-yedek/20250307-140509", N(dir));
        // Projects come first, then histories, then the registry.
        Assert.Equal(["scada_v273_proj_hat1", "scada_v273_hist_hat1", "scada_v273_registry"], drop);
        Assert.True(PurgeRules.IsOtherRegistry("scada_v263_registry", "v273"));
        Assert.True(PurgeRules.ConfirmOk("sil"));
    }

    /// <summary>
    /// An empty or null drive falls back to C:. 23:00 shows as 230000, not as a 12-hour value.
    /// </summary>
    [Theory]
    [InlineData("D:\\", "D:/altelor-yedek/20251231-230000")]
    [InlineData("", "C:/altelor-yedek/20251231-230000")]
    [InlineData(null, "C:/altelor-yedek/20251231-230000")]
    public void Backup_dir_is_under_the_system_drive_with_a_24h_stamp(string? drive, string expected)
        => Assert.Equal(expected, N(PurgeRules.BackupDir(drive!, new DateTime(2025, 12, 31, 23, 0, 0))));

    /// <summary>
    /// The legacy line has no line segment in its prefix.
    /// </summary>
    [Theory]
    [InlineData("v273", "scada_v273_")]
    [InlineData("legacy", "scada_")]
    public void Db_prefix_is_per_line(string line, string prefix) => Assert.Equal(prefix, PurgeRules.DbPrefix(line));

    /// <summary>
    /// A line id with a character such as ';' is refused with ArgumentException rather than built
    /// into a prefix.
    /// </summary>
    [Fact]
    public void Db_prefix_of_a_bad_line_throws() => Assert.Throws<ArgumentException>(() => PurgeRules.DbPrefix("v273;drop"));

    /// <summary>
    /// Matching is case-sensitive and needs a known kind right after this line's exact prefix.
    /// Project names may hold underscores but not uppercase letters. The legacy line never claims a
    /// versioned line's database.
    /// </summary>
    [Theory]
    [InlineData("scada_v273_registry", "v273", LineDbKind.Registry)]
    [InlineData("scada_v273_proj_hat_1", "v273", LineDbKind.Project)]
    [InlineData("scada_v273_hist_hat1", "v273", LineDbKind.History)]
    [InlineData("scada_registry", "legacy", LineDbKind.Registry)]
    [InlineData("scada_v273_proj_hat1", "legacy", null)]   // legacy never claims a line's database
    [InlineData("scada_v263_proj_hat1", "v273", null)]
    [InlineData("scada_v273_config", "v273", null)]
    [InlineData("scada_v273_proj_Hat1", "v273", null)]
    [InlineData("SCADA_v273_registry", "v273", null)]
    [InlineData("scada_v273_registry", "bogus", null)]
    public void Classify_knows_only_this_lines_databases(string name, string line, LineDbKind? kind)
        => Assert.Equal(kind, PurgeRules.Classify(name, line));

    /// <summary>
    /// "scada_v273_proj_" is 16 characters, so a 47-character tail makes 63 and a 48-character tail
    /// makes 64.
    /// </summary>
    [Theory]
    [InlineData(47, LineDbKind.Project)]   // 63 characters, the PostgreSQL limit
    [InlineData(48, null)]
    public void Classify_ignores_names_past_the_identifier_limit(int tail, LineDbKind? kind)
        => Assert.Equal(kind, PurgeRules.Classify("scada_v273_proj_" + new string('a', tail), "v273"));

    /// <summary>
    /// Within each kind, names come out ordered: proj_a comes before proj_b although it is listed
    /// after. A duplicate server entry appears once, and kept names are left out. A null backed
    /// list admits every project and an empty one admits none; histories and the registry go either
    /// way.
    /// </summary>
    [Theory]
    [InlineData(null, null, "proj_a,proj_b,hist_a,hist_b,registry")]
    [InlineData("proj_b,registry", null, "proj_a,hist_a,hist_b")]
    [InlineData(null, "proj_b", "proj_b,hist_a,hist_b,registry")]
    [InlineData(null, "", "hist_a,hist_b,registry")]
    public void Droppable_are_projects_then_histories_then_registry(string? kept, string? backed, string expected)
    {
        string[]? L(string? s) => s?.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => "scada_v273_" + x).ToArray();
        var server = L("registry,hist_b,proj_b,proj_a,proj_a,hist_a")!.Concat(["scada_v263_proj_a", "postgres"]);
        Assert.Equal(L(expected), PurgeRules.SelectDroppable(server, "v273", L(kept), L(backed)));
    }

    /// <summary>
    /// Seen from the legacy line, versioned registries count as other. Databases that are not
    /// registries never do.
    /// </summary>
    [Theory]
    [InlineData("scada_v263_registry", "v273", true)]
    [InlineData("scada_registry", "v273", true)]
    [InlineData("scada_v273_registry", "legacy", true)]
    [InlineData("scada_v273_registry", "v273", false)]
    [InlineData("scada_v263_proj_a", "v273", false)]
    public void Other_registry_is_any_line_registry_but_this_one(string name, string line, bool expected)
        => Assert.Equal(expected, PurgeRules.IsOtherRegistry(name, line));

    /// <summary>
    /// Input is trimmed and compared without case, with the Turkish capital İ taken as I.
    /// </summary>
    [Theory]
    [InlineData("SIL", true)]
    [InlineData(" Sil ", true)]
    [InlineData("SİL", true)]
    [InlineData("", false)]
    [InlineData(null, false)]
    [InlineData("SILL", false)]
    public void Confirmation_accepts_sil_in_any_case_and_dotted_i(string? typed, bool ok)
        => Assert.Equal(ok, PurgeRules.ConfirmOk(typed));

    [Fact]
    public void Command_line_backup_mode_gives_the_steps_to_run()
    {
        // Backup scope drops databases, and "yes" turns on continue-on-error. The raw scope and
        // project strings are kept as given.
        var o = RemovalModes.FromVariables("backup", "hat1,hat2", "yes", null, null, out var error);

        Assert.Null(error);
        Assert.Equal(("backup", "hat1,hat2", true, true), (o!.ScopeArg, o.ProjectsArg, o.DropDatabases, o.ContinueOnError));
        Assert.Equal(["durdur", "yedek", "msi", "db", "kayit", "dosya"], RemovalModes.Steps(o.Scope));
    }

    /// <summary>
    /// An empty mode falls back to the purge flags: purge "1" or " TRUE " means a backup of all
    /// projects, ignoring the project list. A given mode wins over purge and is read without case.
    /// Program never drops databases, even with purgeDb set.
    /// </summary>
    [Theory]
    // mode, projects, continue, purge, purgeDb → scope, projects ("*" = all), drop, continue
    [InlineData(null, null, null, null, null, RemovalScope.Program, "", false, false)]
    [InlineData("", "hat1", "1", "0", "1", RemovalScope.Program, "", false, true)]
    [InlineData(null, null, null, "1", "yes", RemovalScope.Backup, "*", true, false)]
    [InlineData(null, "hat1", "no", " TRUE ", null, RemovalScope.Backup, "*", false, false)]
    [InlineData("FULL", "hat1", null, null, null, RemovalScope.Full, "", true, false)]
    [InlineData("program", null, "true", "1", "1", RemovalScope.Program, "", false, true)]
    public void Options_follow_mode_or_the_old_purge_flags(string? mode, string? projects, string? cont, string? purge,
        string? purgeDb, RemovalScope scope, string projectsArg, bool drop, bool continueOnError)
    {
        var o = RemovalModes.FromVariables(mode, projects, cont, purge, purgeDb, out var error);
        Assert.Null(error);
        Assert.Equal((scope, projectsArg, drop, continueOnError), (o!.Scope, o.ProjectsArg, o.DropDatabases, o.ContinueOnError));
    }

    /// <summary>
    /// An unknown mode gives 090 and an uppercase project name gives 093. Both return null options.
    /// </summary>
    [Theory]
    [InlineData("remove", null, "ALTELOR-UNI-090")]
    [InlineData("backup", "Hat1", "ALTELOR-UNI-093")]
    public void Bad_options_give_a_numbered_error(string mode, string? projects, string code)
    {
        Assert.Null(RemovalModes.FromVariables(mode, projects, null, "1", null, out var error));
        Assert.StartsWith(code, error);
    }

    /// <summary>
    /// "*" or no spec means all projects, returned as null. Commas and semicolons both split the
    /// list, empty pieces are dropped, and a repeated name keeps only its first place.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData(" * ", null)]
    [InlineData(" hat1 , hat_2;hat1;", "hat1,hat_2")]
    public void Project_list_is_split_trimmed_and_deduplicated(string? spec, string? expected)
    {
        var list = RemovalModes.ParseProjects(spec, out var error);
        Assert.Null(error);
        Assert.Equal(expected, list is null ? null : string.Join(",", list));
    }

    /// <summary>
    /// A hyphen or a space inside a name is not accepted.
    /// </summary>
    [Theory]
    [InlineData("hat-1")]
    [InlineData("hat1 hat2")]
    public void Project_name_that_is_not_a_slug_is_error_93(string spec)
    {
        Assert.Null(RemovalModes.ParseProjects(spec, out var error));
        Assert.StartsWith("ALTELOR-UNI-093", error);
    }

    /// <summary>
    /// Program scope skips backup, databases and files. Full skips only the backup.
    /// </summary>
    [Theory]
    [InlineData(RemovalScope.Program, "durdur,msi,kayit")]
    [InlineData(RemovalScope.Full, "durdur,msi,db,kayit,dosya")]
    public void Steps_follow_the_scope(RemovalScope scope, string steps)
        => Assert.Equal(steps, string.Join(",", RemovalModes.Steps(scope)));
}
