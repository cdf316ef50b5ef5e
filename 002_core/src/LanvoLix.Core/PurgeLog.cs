using System.Globalization;
using System.Text.RegularExpressions;

namespace LanvoLix.Core;

/// <summary>
/// Purge: the uninstaller script's side of the protocol — progress lines and the result
/// file. A pure model; the paths and readers are in the app.
/// </summary>
public static class PurgeLog
{
    /// <summary>Progress file name — the script appends to it, the app renders it.</summary>
    public const string ProgressFile = "kaldirma-ilerleme.txt";

    /// <summary>Result file name — the script writes it at the end, the app reads it.</summary>
    public const string ResultFile = "kaldirma.log";

    /// <summary>
    /// Case-sensitive. Example: "ADIM msi 2/5 urun kaldiriliyor" gives phase msi, 2 of 5, with the
    /// text as detail; "adim msi" is not a tick.
    /// </summary>
    private static readonly Regex Step = new(
        @"^ADIM\s+(?<k>[a-z]+)(?:\s+(?<i>\d+)/(?<n>\d+))?(?:\s+(?<d>.*))?$",
        RegexOptions.Compiled);
    /// <summary>
    /// Only the start is anchored, so text after the code is ignored; "BITTI -1" gives exit code
    /// -1.
    /// </summary>
    private static readonly Regex Done = new(@"^BITTI\s+(?<c>-?\d+)", RegexOptions.Compiled);

    /// <summary>Parses a progress line; unknown lines are <c>null</c>.</summary>
    public static PurgeTick? ParseTick(string line)
    {
        var t = (line ?? "").Trim();
        // BITTI is tried first. A code or counter beyond the int range makes int.Parse throw
        // OverflowException rather than return null.
        var done = Done.Match(t);
        if (done.Success)
            return new PurgeTick(PurgePhase.Done, 0, 0, null,
                int.Parse(done.Groups["c"].Value, CultureInfo.InvariantCulture));
        var m = Step.Match(t);
        if (!m.Success) return null;
        // A kind made only of lowercase letters but not listed here gives null, like an unreadable
        // line.
        PurgePhase? phase = m.Groups["k"].Value switch
        {
            "durdur" => PurgePhase.Stop,
            "yedek" => PurgePhase.Backup,
            "msi" => PurgePhase.Msi,
            "db" => PurgePhase.Db,
            "dosya" => PurgePhase.Files,
            _ => null
        };
        if (phase is null) return null;
        // A missing "i/n" part gives Index and Count 0.
        int i = m.Groups["i"].Success ? int.Parse(m.Groups["i"].Value, CultureInfo.InvariantCulture) : 0;
        int n = m.Groups["n"].Success ? int.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture) : 0;
        // A detail that is only whitespace becomes null.
        string? d = m.Groups["d"].Success && m.Groups["d"].Value.Trim().Length > 0
            ? m.Groups["d"].Value.Trim() : null;
        return new PurgeTick(phase.Value, i, n, d);
    }

    /// <summary>The last recognised tick in the file — what the progress window draws.</summary>
    public static PurgeTick? LastTick(IEnumerable<string> lines)
    {
        PurgeTick? last = null;
        // Unrecognised lines keep the previous tick instead of clearing it; no recognised line
        // gives null.
        foreach (var l in lines) last = ParseTick(l) ?? last;
        return last;
    }

    /// <summary>The result file: first line status, then labeled lines.</summary>
    public static PurgeResult? ParseResult(IReadOnlyList<string> lines)
    {
        if (lines.Count == 0) return null;
        var head = lines[0].Trim();
        // The "SONUC:" marker is case-sensitive and must be on the first line; without it the
        // whole file is unreadable, whatever follows.
        if (!head.StartsWith("SONUC:", StringComparison.Ordinal)) return null;
        var status = head["SONUC:".Length..].Trim();
        // Status goes by prefix, so "OK (3 proje)" is "OK"; an empty or unknown status counts as
        // "HATA".
        status = status.StartsWith("OK", StringComparison.Ordinal) ? "OK"
            : status.StartsWith("UYARI", StringComparison.Ordinal) ? "UYARI"
            : status.StartsWith("DURDU", StringComparison.Ordinal) ? "DURDU" : "HATA";
        string? backup = null, error = null;
        long bytes = 0;
        var projects = new List<string>();
        var dropped = new List<string>();
        var kept = new List<string>();
        var warnings = new List<string>();
        var errors = new List<PurgeError>();
        PurgeError? pending = null;
        // Repeated YEDEK or YEDEK_BOYUT lines: the last one wins, and an unreadable size sets
        // bytes to 0. PROJE keeps only its first word, "hat1 (12 MB)" giving "hat1". Lines with no
        // known label are skipped.
        foreach (var raw in lines.Skip(1))
        {
            var l = raw.Trim();
            string? V(string key) => l.StartsWith(key, StringComparison.Ordinal) ? l[key.Length..].Trim() : null;
            if (V("YEDEK_BOYUT:") is { } b) long.TryParse(b, NumberStyles.Integer, CultureInfo.InvariantCulture, out bytes);
            else if (V("YEDEK:") is { } y) backup = y;
            else if (V("PROJE:") is { } p) { var nm = p.Split(' ', 2)[0]; if (nm.Length > 0) projects.Add(nm); }
            else if (V("DB_SILINDI:") is { } y1) dropped.Add(y1);
            else if (V("DB_KALDI:") is { } y2) kept.Add(y2);
            else if (V("UYARI:") is { } w) warnings.Add(w);
            else if (V("HATA:") is { } e)
            {
                var err = PurgeError.Parse(e);   // structured; otherwise the raw message
                // Every structured HATA goes to Errors, but error keeps only the first HATA line's
                // text.
                if (err is not null) { errors.Add(err); error ??= err.Display(); }
                else error ??= e;
            }
            else if (V("DURDU:") is { } s) pending = PurgeError.Parse(s);
        }
        if (pending is not null)
        {
            // The DURDU line prints the error record's identity — enrich it from the matching
            // record, so Pending carries the full record too.
            var match = errors.LastOrDefault(e => e.Number == pending.Number && e.Step == pending.Step && e.Item == pending.Item);
            if (match is not null) pending = match;
        }
        return new PurgeResult(status, backup, bytes, projects, dropped, kept, warnings, error)
        { Errors = errors, Pending = pending };
    }
}
