/*
 * Reads PostgreSQL connection details from an install's config, previews which databases named
 * with the 'scada' prefix a removal would drop or keep, and runs an elevated PowerShell removal
 * script for a list of targets. Credentials supplies the server address and optional password to
 * PreviewAsync, which opens unpooled connections built by Cs. PreviewAsync lists candidate
 * databases, reads project slugs and sizes from the line's registry database, and collects names
 * referenced by other registry databases into a protection set for PurgeRules.SelectDroppable.
 * RunTargetsElevatedAsync does not depend on the preview: it builds one script that calls
 * msi-kaldir.ps1 once per RemovalRun and launches it through a UAC prompt, with every argument
 * quoted by Sq.
 */
using System.Diagnostics;
using Npgsql;
using LanvoLix.Core;

namespace LanvoLix.Services;

/// <summary>Kurulum+veri kaldırma: veritabanı önizlemesi (projeler, silinecek ve korunacak DB'ler),
/// sonra hedef başına msi-kaldir.ps1'in yönetici olarak çalıştırılması.</summary>
public static class PurgeService
{
    /// <summary>Bağlantı bilgisi: manager.toml + secrets.toml (parola orada; okunamazsa
    /// parolasız döner).</summary>
    public static PgUrl? Credentials(string installDir)
    {
        // Any failure reading or parsing manager.toml yields null, which PreviewAsync reports as
        // an unreadable config.
        try
        {
            var cfg = Path.Combine(installDir, "config", "manager.toml");
            var url = File.Exists(cfg) ? PgUrl.FromManagerToml(File.ReadAllText(cfg)) : null;
            if (url is null) return null;
            // The password is optional: an unreadable secrets.toml leaves the URL without one
            // instead of failing the whole lookup.
            try
            {
                var secrets = Path.Combine(installDir, "config", "secrets.toml");
                if (File.Exists(secrets))
                {
                    var pw = PgUrl.PasswordFromSecretsToml(File.ReadAllText(secrets));
                    // `with` builds a copy of the record in which only Password differs.
                    if (pw is not null) url = url with { Password = pw };
                }
            }
            catch (UnauthorizedAccessException) { }  // doğal yasak (Users secrets.toml'u okuyamaz)
            catch (IOException) { }
            return url;
        }
        catch { return null; }
    }

    /// <summary>Güvenli bağlantı dizgisi oluşturucu (Pooling=false =&gt;
    /// kaldırma anında kalan bağlantı yok, DROP DATABASE engellenmez).</summary>
    private static string Cs(PgUrl u, string db) => new NpgsqlConnectionStringBuilder
    {
        Host = u.Host, Port = u.Port, Username = u.User, Password = u.Password,
        Database = db, Timeout = 5, CommandTimeout = 10, Pooling = false,
        ApplicationName = "lanvolix"
    }.ConnectionString;

    /// <summary>
    /// Never throws. It returns either a filled preview or one with empty lists, zero bytes and the
    /// error text.
    /// </summary>
    public static async Task<PurgePreview> PreviewAsync(string installDir, string? line)
    {
        var cred = Credentials(installDir);
        if (cred is null)
            return new PurgePreview(Array.Empty<string>(), Array.Empty<string>(), 0,
                @"config\manager.toml okunamadi", null, null);
        try
        {
            var all = new List<string>();
            // Database names are listed through the "postgres" maintenance database. Only names
            // matching 'scada%' can end up in the droppable or preserved lists.
            await using (var con = new NpgsqlConnection(Cs(cred, "postgres")))
            {
                await con.OpenAsync();
                await using var q = new NpgsqlCommand(
                    "SELECT datname FROM pg_database WHERE datname LIKE 'scada%' ORDER BY datname", con);
                await using var r = await q.ExecuteReaderAsync();
                while (await r.ReadAsync()) all.Add(r.GetString(0));
            }
            // Projeler ve boyutları bu hattın kayıt veritabanındaki t_projects tablosundan.
            var registry = PurgeRules.RegistryDb(line);
            var projects = new List<string>();
            var sizes = new List<long>();
            long bytes = 0;
            // If the line's registry database is not in the list, or it has no t_projects table,
            // projects and sizes stay empty and bytes stays 0, but the preview still continues.
            if (all.Contains(registry))
            {
                await using var con = new NpgsqlConnection(Cs(cred, registry));
                await con.OpenAsync();
                await using var chk = new NpgsqlCommand(
                    "SELECT to_regclass('public.t_projects') IS NOT NULL", con);
                // to_regclass yields NULL for a missing table, so this check avoids a query error
                // on older schemas.
                if (await chk.ExecuteScalarAsync() is bool present && present)
                {
                    // The LEFT JOIN with COALESCE gives size 0 to a project whose database no
                    // longer exists. Rows in the 'importing' status are left out. For example,
                    // sizes 100 and 0 give bytes = 100.
                    await using var q = new NpgsqlCommand(
                        "SELECT p.slug, COALESCE(pg_database_size(d.datname), 0) "
                      + "FROM t_projects p LEFT JOIN pg_database d ON d.datname = p.db_name "
                      + "WHERE p.status <> 'importing' ORDER BY p.slug", con);
                    await using var r = await q.ExecuteReaderAsync();
                    while (await r.ReadAsync())
                    { projects.Add(r.GetString(0)); sizes.Add(r.GetInt64(1)); bytes += r.GetInt64(1); }
                }
            }
            // Koruma kümesi (hist_db_name dahil): diğer kayıt veritabanlarının başvurduğu DB'ler.
            var prot = new HashSet<string>(StringComparer.Ordinal);
            // Each other registry database is opened in turn. A connection failure here reaches
            // the outer catch, so the whole preview becomes an error.
            foreach (var n in all.Where(n => PurgeRules.IsOtherRegistry(n, line)))
            {
                await using var con = new NpgsqlConnection(Cs(cred, n));
                await con.OpenAsync();
                bool tp, pj, hc, ch;
                await using (var chk = new NpgsqlCommand(
                    "SELECT to_regclass('public.t_projects') IS NOT NULL, "
                  + "to_regclass('public.project') IS NOT NULL, "
                  + "EXISTS (SELECT 1 FROM information_schema.columns WHERE table_name = 't_projects' "
                  + "AND column_name = 'hist_db_name'), "
                  + "to_regclass('public.t_project_hist_chain') IS NOT NULL", con))
                await using (var r = await chk.ExecuteReaderAsync())
                {
                    await r.ReadAsync();
                    // The column order matches the SELECT: t_projects, project, hist_db_name
                    // column, t_project_hist_chain.
                    tp = r.GetBoolean(0); pj = r.GetBoolean(1); hc = r.GetBoolean(2); ch = r.GetBoolean(3);
                }
                // Only tables and columns found by the probe are queried, so a registry with any
                // subset of these layouts still contributes names.
                var sqls = new List<string>();
                if (tp) sqls.Add("SELECT db_name FROM t_projects WHERE db_name IS NOT NULL");
                if (pj) sqls.Add("SELECT db_name FROM project WHERE db_name IS NOT NULL");
                if (hc) sqls.Add("SELECT hist_db_name FROM t_projects WHERE hist_db_name IS NOT NULL");
                if (ch) sqls.Add("SELECT db_name FROM t_project_hist_chain WHERE db_name IS NOT NULL");
                foreach (var sql in sqls)
                {
                    await using var q = new NpgsqlCommand(sql, con);
                    await using var r2 = await q.ExecuteReaderAsync();
                    while (await r2.ReadAsync()) prot.Add(r2.GetString(0));
                }
            }
            // preserved is every listed name not chosen as droppable, so each name appears in
            // exactly one of the two lists.
            var droppable = PurgeRules.SelectDroppable(all, line, prot);
            var preserved = all.Where(n => !droppable.Contains(n)).ToList();
            return new PurgePreview(projects, droppable, bytes, null, sizes, preserved);
        }
        catch (Exception e) { return new PurgePreview(Array.Empty<string>(), Array.Empty<string>(), 0, e.Message, null, null); }
    }

    /// <summary>Hedefleri tek bir yönetici PowerShell oturumunda sırayla msi-kaldir.ps1 ile kaldırır;
    /// her hedef sonucunu kendi -Out dosyasına yazar. Yönetici izni verilmezse 1223 döner.</summary>
    public static async Task<int> RunTargetsElevatedAsync(IReadOnlyList<RemovalRun> runs, bool resume,
        bool skipFailed, string? keepBundle, Action<string> log)
    {
        // The script must sit beside the running executable. If it is missing, the method returns
        // -1 before any prompt.
        var ps1 = Path.Combine(AppContext.BaseDirectory, "msi-kaldir.ps1");
        if (!File.Exists(ps1)) { log("msi-kaldir.ps1 yok: " + ps1); return -1; }
        // Read before elevation, so the script receives the invoking user's SID. It becomes an
        // empty string when unavailable.
        var userSid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? "";
        var sys = Environment.SystemDirectory;
        var ps = Path.Combine(sys, "WindowsPowerShell", "v1.0", "powershell.exe");

        // Non-terminating errors don't stop the session. Ordering is enforced by the explicit
        // $LASTEXITCODE check after each target.
        var sb = new System.Text.StringBuilder("$ErrorActionPreference = 'Continue'\n");
        foreach (var run in runs)
        {
            var t = run.Target;
            // One bad id aborts the whole batch with -1 before anything is launched, so no target
            // runs partially.
            if (!ProductLine.IsRemovableId(t.Id))
            { log("gecersiz kurulum kimligi: " + t.Id); return -1; }
            // -Projects only carries a value for the Backup scope. It is "*" when Projects is
            // null, otherwise a comma-joined list, e.g. ["a","b"] gives 'a,b'.
            var projArg = run.Scope != RemovalScope.Backup ? "" :
                run.Projects is null ? "*" : string.Join(",", run.Projects);
            // -SkipFailed is appended only together with -Resume.
            sb.Append($"& {Sq(ps1)} -Root {Sq(t.Dir.TrimEnd('\\'))} -Line {Sq(t.Id)} -Mode Full " +
                      $"-Scope {Sq(RemovalModes.ScopeArg(run.Scope))} ")
              .Append($"-Projects {Sq(projArg)} -Out {Sq(run.Out)} -UserSid {Sq(userSid)} -ProductCode {Sq(t.ProductCode)} ")
              .Append($"-BundleUpgrade {Sq(t.BundleUpgradeCode)} -KeepBundle {Sq(keepBundle ?? "")}")
              .Append(resume ? " -Resume" : "").Append(resume && skipFailed ? " -SkipFailed" : "").Append('\n')
              .Append("if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }\n");
            log($"kaldirma: {t.Id} ({t.Version ?? "?"}, {t.ProductCode}) {t.Dir} -> {run.Out}, kapsam {RemovalModes.ScopeArg(run.Scope)}" +
                (run.Scope != RemovalScope.Backup ? "" : $", projeler {(projArg == "*" ? "tumu" : projArg)}") +
                (resume ? (skipFailed ? ", surdurme (hatali oge atlanir)" : ", surdurme") : ""));
        }
        // This line is reached only when every target exited with 0. Otherwise the session exits
        // with the first failing target's code.
        sb.Append("exit 0\n");
        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces.
        var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(sb.ToString()));
        var args = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}";

        try
        {
            // Verb "runas" requires UseShellExecute, which raises the UAC prompt. As a result,
            // output cannot be redirected and results come only from the -Out files and the exit
            // code.
            var psi = new ProcessStartInfo(ps, args)
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var p = Process.Start(psi);
            if (p is null) return -1;
            await p.WaitForExitAsync();
            log($"kaldirma betigi bitti: {p.ExitCode}");
            return p.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception x) when (x.NativeErrorCode == 1223)
        {
            // The native code 1223 means the elevation prompt was declined. It is returned as-is
            // so callers can tell it apart from a script failure. Other Win32Exceptions propagate.
            log("kaldirma: yonetici izni verilmedi");
            return 1223;
        }
    }

    /// <summary>
    /// Produces a PowerShell single-quoted literal in which embedded apostrophes are doubled, e.g.
    /// a'b becomes 'a''b'.
    /// </summary>
    internal static string Sq(string s) => "'" + s.Replace("'", "''") + "'";
}
