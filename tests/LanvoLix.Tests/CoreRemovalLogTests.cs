using LanvoLix.Core;

namespace LanvoLix.Tests;

public class CoreRemovalLogTests
{
    /// <summary>
    /// Flattens an error for comparison as number, step, item or "-", then detail, or "null" when
    /// there is none.
    /// </summary>
    static string Show(PurgeError? e) => e is null ? "null" : $"{e.Number} {e.Step} {e.Item ?? "-"} {e.Detail}".TrimEnd();

    /// <summary>
    /// DroppedDbs carries the status, so the merge order can be checked.
    /// </summary>
    static PurgeResult R(string status, long bytes = 0, string[]? projects = null, string[]? warnings = null,
        string? error = null, PurgeError? pending = null, params PurgeError[] errors)
        => new(status, "X:\\line", bytes, projects ?? [], ["dropped_" + status], [], warnings ?? [], error)
        { Errors = errors, Pending = pending };

    [Fact]
    public void Progress_window_draws_the_last_step_line()
    {
        // The last line that parses wins. Tool output and blank lines are skipped, and no lines at
        // all give null.
        var tick = PurgeLog.LastTick(["ADIM durdur", "ADIM yedek 2/5 hat1", "pg_dump: bilgi", ""]);
        Assert.Equal(new PurgeTick(PurgePhase.Backup, 2, 5, "hat1"), tick);
        Assert.Null(PurgeLog.LastTick([]));
    }

    /// <summary>
    /// The form is "ADIM &lt;step&gt; [i/n] [detail]", where the detail runs to the end of the
    /// trimmed line, spaces included. "BITTI &lt;code&gt;" ends the run, and negative codes are
    /// allowed.
    /// </summary>
    [Theory]
    [InlineData("ADIM durdur", PurgePhase.Stop, 0, 0, null, null)]
    [InlineData("  ADIM msi 1/1  ", PurgePhase.Msi, 1, 1, null, null)]
    [InlineData("ADIM db scada_v273_proj_a", PurgePhase.Db, 0, 0, "scada_v273_proj_a", null)]
    [InlineData("ADIM dosya 3/10 C:\\ALTELOR v273", PurgePhase.Files, 3, 10, "C:\\ALTELOR v273", null)]
    [InlineData("BITTI 0", PurgePhase.Done, 0, 0, null, 0)]
    [InlineData("BITTI -1", PurgePhase.Done, 0, 0, null, -1)]
    public void Progress_line_is_parsed(string line, PurgePhase phase, int i, int n, string? detail, int? exit)
        => Assert.Equal(new PurgeTick(phase, i, n, detail!, exit), PurgeLog.ParseTick(line));

    /// <summary>
    /// Step words are lowercase and come from a fixed set. BITTI needs an exit code.
    /// </summary>
    [Theory]
    [InlineData("ADIM")]
    [InlineData("ADIM YEDEK 1/2")]
    [InlineData("ADIM geri 1/2")]
    [InlineData("BITTI")]
    public void Unknown_progress_line_is_null(string line) => Assert.Null(PurgeLog.ParseTick(line));

    [Fact]
    public void Result_file_is_read_with_its_error_records()
    {
        // Only the HATA line with a numbered record enters Errors, and the first HATA supplies
        // Error. The DURDU record has no detail of its own and takes it from the matching HATA
        // line. The "(3 tablo)" suffix is dropped from the project name.
        var r = PurgeLog.ParseResult([
            "SONUC: DURDU",
            "YEDEK: C:\\altelor-yedek\\20250307-140509",
            "YEDEK_BOYUT: 123456",
            "PROJE: hat1 (3 tablo)",
            "PROJE: hat2",
            "DB_SILINDI: scada_v273_proj_hat1",
            "DB_KALDI: scada_v273_registry",
            "UYARI: disk yavas",
            "HATA: ALTELOR-UNI-041 db scada_v273_proj_hat2 | 2 oturum",
            "HATA: beklenmeyen durum",
            "DURDU: ALTELOR-UNI-041 db scada_v273_proj_hat2",
        ])!;

        Assert.Equal(("DURDU", true, false), (r.Status, r.Paused, r.Ok));
        Assert.Equal(("C:\\altelor-yedek\\20250307-140509", 123456L), (r.BackupDir, r.BackupBytes));
        Assert.Equal("hat1,hat2|scada_v273_proj_hat1|scada_v273_registry|disk yavas",
            string.Join("|", new[] { r.Projects, r.DroppedDbs, r.KeptDbs, r.Warnings }.Select(l => string.Join(",", l))));
        Assert.Equal("ALTELOR-UNI-041: 2 oturum", r.Error);
        Assert.Equal("41 db scada_v273_proj_hat2 2 oturum", Show(Assert.Single(r.Errors)));
        Assert.Equal("41 db scada_v273_proj_hat2 2 oturum", Show(r.Pending));   // enriched from the HATA line
    }

    /// <summary>
    /// An unknown head reads as HATA. A count after UYARI and a missing space are both tolerated.
    /// An unnumbered HATA line becomes Error verbatim and adds no record.
    /// </summary>
    [Theory]
    [InlineData("SONUC: OK", "OK", true)]
    [InlineData("SONUC: UYARI (2)", "UYARI", true)]
    [InlineData("SONUC:DURDU", "DURDU", false)]
    [InlineData("SONUC: ???", "HATA", false)]
    public void Result_status_is_one_of_four(string head, string status, bool ok)
    {
        var r = PurgeLog.ParseResult([head, "HATA: ham ileti"])!;
        Assert.Equal((status, ok), (r.Status, r.Ok));
        Assert.Equal("ham ileti", r.Error);
        Assert.Empty(r.Errors);
    }

    /// <summary>
    /// Without a SONUC head there is no result, even when other lines exist.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("RESULT: OK")]
    public void Result_without_a_status_head_is_null(params string[] lines) => Assert.Null(PurgeLog.ParseResult(lines));

    /// <summary>
    /// The code needs three digits, the step must be lowercase and an item is required. " | "
    /// splits off the detail, and both ends are trimmed.
    /// </summary>
    [Theory]
    [InlineData("ALTELOR-UNI-042 db scada_v273_proj_a | Oturum var ", "42 db scada_v273_proj_a Oturum var")]
    [InlineData(" ALTELOR-UNI-031 msi - ", "31 msi -")]
    [InlineData("ALTELOR-UNI-42 db x", "null")]
    [InlineData("ALTELOR-UNI-042 DB x", "null")]
    [InlineData("ALTELOR-UNI-042 db", "null")]
    public void Error_record_is_parsed(string? line, string expected) => Assert.Equal(expected, Show(PurgeError.Parse(line)));

    /// <summary>
    /// A detail wins. With none, table text in Turkish or English is used, and an unknown number
    /// shows only the zero-padded code.
    /// </summary>
    [Theory]
    [InlineData(42, "ayrinti", false, "ALTELOR-UNI-042: ayrinti")]
    [InlineData(31, "", false, "ALTELOR-UNI-031: Program kaldırılamadı (msiexec)")]
    [InlineData(31, "", true, "ALTELOR-UNI-031: The program could not be removed (msiexec)")]
    [InlineData(99, "", false, "ALTELOR-UNI-099")]
    public void Error_display_is_code_and_detail_or_table_text(int number, string detail, bool english, string expected)
        => Assert.Equal(expected, new PurgeError(number, "db", null, detail).Display(english));

    [Fact]
    public void State_file_tells_what_is_left_to_resume()
    {
        // Repeated TAMAM lines count once. GERI msi cancels TAMAM msi, so the program counts as
        // not removed and msi is still to run. Unknown lines are ignored.
        var s = PurgeState.Parse([
            "KAPSAM backup", "SERVIS 1",
            "TAMAM durdur", "TAMAM yedek", "TAMAM yedek", "OGE yedek hat1",
            "TAMAM msi", "GERI msi",
            "ATLA db scada_v273_proj_a ALTELOR-UNI-042",
            "BEKLE ALTELOR-UNI-041 db scada_v273_proj_b",
            "gurultu", "BITTI 10",
        ]);

        Assert.Equal(("backup", true, 10), (s.Scope, s.ServiceWasRunning, s.ExitCode));
        Assert.Equal(["durdur", "yedek"], s.DoneSteps);
        Assert.Equal(["yedek hat1"], s.DoneItems);
        Assert.Equal("42 db scada_v273_proj_a", Show(Assert.Single(s.Skipped)));
        Assert.Equal("41 db scada_v273_proj_b", Show(s.Pending));
        Assert.False(s.ProgramRemoved);
        // Remaining keeps the scope's order and drops only the done steps.
        Assert.Equal(["msi", "db", "kayit", "dosya"], s.Remaining(RemovalModes.Steps(RemovalScope.Backup)));
    }

    /// <summary>
    /// After BITTI, SURDUR clears both the pending record and the exit code. ATLA clears the
    /// pending record only when it names the same item. A new BEKLE replaces the record, but one
    /// without a full ALTELOR-UNI code is ignored.
    /// </summary>
    [Theory]
    [InlineData("SURDUR 1", "null", null)]
    [InlineData("ATLA db scada_v273_proj_b ALTELOR-UNI-041", "null", 10)]
    [InlineData("ATLA db scada_v273_proj_c ALTELOR-UNI-041", "41 db scada_v273_proj_b", 10)]
    [InlineData("BEKLE ALTELOR-UNI-031 msi -", "31 msi -", 10)]
    [InlineData("BEKLE 31 msi x", "41 db scada_v273_proj_b", 10)]
    public void Pending_record_follows_the_last_wait_answer_or_skip(string line, string pending, int? exit)
    {
        var s = PurgeState.Parse(["BEKLE ALTELOR-UNI-041 db scada_v273_proj_b", "BITTI 10", line]);
        Assert.Equal((pending, exit), (Show(s.Pending), s.ExitCode));
    }

    [Fact]
    public void Lines_are_removed_others_first_then_this_one_then_legacy()
    {
        // Other lines come first, with v253 ahead of v263 although it is listed after. Legacy
        // comes last.
        RemovalTarget T(RemovalKind k, string id) => new(k, id, "D:\\" + id, "1.0", "{P}", "{B}");
        var order = RemovalPlan.Order([
            T(RemovalKind.Legacy, "legacy"), T(RemovalKind.SameLine, "v273"),
            T(RemovalKind.OtherLine, "v263"), T(RemovalKind.OtherLine, "v253"),
        ]);
        Assert.Equal(["v253", "v263", "v273", "legacy"], order.Select(t => t.Id));
    }

    [Fact]
    public void Merged_result_adds_up_the_lines_with_the_line_as_context()
    {
        // Bytes add up, and BackupDir comes from the argument. Projects, warnings and the error
        // get the line id as a prefix; dropped databases do not. Error records and the pending
        // record keep their instances.
        var e1 = new PurgeError(42, "db", "x", "d");
        var p2 = new PurgeError(41, "db", "y", "");
        var m = RemovalPlan.Merge([
            ("v263", R("UYARI", 10, ["hat1"], ["yavas"], null, null, e1)),
            ("v273", R("OK", 5, ["hat2"], [], "bozuk", p2)),
        ], "C:\\yedek")!;

        Assert.Equal(("UYARI", "C:\\yedek", 15L), (m.Status, m.BackupDir, m.BackupBytes));
        Assert.Equal(["v263: hat1", "v273: hat2"], m.Projects);
        Assert.Equal(["dropped_UYARI", "dropped_OK"], m.DroppedDbs);
        Assert.Equal(["v263: yavas"], m.Warnings);
        Assert.Equal("v273: bozuk", m.Error);
        Assert.Equal([e1], m.Errors);
        Assert.Same(p2, m.Pending);
        Assert.Same(e1, RemovalPlan.Merge([("v263", R("OK", errors: e1))], "C:\\yedek")!.Errors[0]);
    }

    /// <summary>
    /// Severity runs OK &lt; UYARI &lt; DURDU &lt; HATA. A line with no result counts as HATA
    /// unless another line paused, in which case DURDU stands. With no results at all, the merge is
    /// null.
    /// </summary>
    [Theory]
    [InlineData("OK,OK", "OK")]
    [InlineData("OK,UYARI", "UYARI")]
    [InlineData("UYARI,DURDU", "DURDU")]
    [InlineData("DURDU,HATA,OK", "HATA")]
    [InlineData("OK,-", "HATA")]      // a line that never ran
    [InlineData("DURDU,-", "DURDU")]
    [InlineData("-,-", null)]
    public void Merged_status_is_the_worst_line(string statuses, string? expected)
    {
        var parts = statuses.Split(',').Select((s, i) => ("v26" + i, s == "-" ? null : R(s))).ToList();
        Assert.Equal(expected, RemovalPlan.Merge(parts, "C:\\yedek")?.Status);
    }
}
