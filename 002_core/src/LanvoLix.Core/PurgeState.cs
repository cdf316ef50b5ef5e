/*
 * Rebuilds a purge's progress by replaying a line-based log in order, where each line is a keyword
 * followed by space-separated fields and later lines can cancel earlier ones. Parse folds the
 * lines into one record of finished steps, items, skipped errors, a still-pending error and an
 * exit code. Remaining then filters a plan against the finished steps.
 */
using System.Globalization;

namespace LanvoLix.Core;

public sealed record PurgeState(string Scope, bool ServiceWasRunning,
    IReadOnlyList<string> DoneSteps, IReadOnlyList<string> DoneItems,
    IReadOnlyList<PurgeError> Skipped, PurgeError? Pending, int? ExitCode) {

    public const string FileName = "kaldirma-durum.txt";
    public const int PausedExitCode = 10;

    public static PurgeState Parse(IEnumerable<string> lines) {
        string? scope = null; var svc = false;
        var done = new List<string>(); var items = new List<string>();
        var skipped = new List<PurgeError>(); PurgeError? pending = null;
        int? exit = null;

        foreach (var raw in lines) {
            // Null lines count as empty, and lines with fewer than two fields are skipped.
            var p = (raw ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length < 2) continue;
            switch (p[0]) {
                case "KAPSAM": scope = p[1]; break;
                case "SERVIS": svc = p[1] == "1"; break;
                // Repeated steps are stored once, and a later GERI line removes the step again.
                case "TAMAM": if (!done.Contains(p[1])) done.Add(p[1]); break;
                case "GERI": done.Remove(p[1]); break;
                // Only the two fields after the keyword are kept, joined by one space, and any
                // further fields are dropped.
                case "OGE": if (p.Length >= 3) items.Add(p[1] + " " + p[2]); break;
                case "ATLA":
                    if (p.Length < 4) break;
                    // Field order is step, item ("-" for none), then kind, and a kind that fails
                    // to parse drops the whole line.
                    var kind = UninstallErrors.Parse(p[3]);
                    if (kind is int code) {
                        skipped.Add(new PurgeError(code, p[1], p[2] == "-" ? null : p[2], ""));
                        // A skip clears the pending error when the step and item match, with a
                        // null item compared as "-"; for example, "BEKLE k msi -" followed by
                        // "ATLA msi - k" leaves no pending error.
                        if (pending is not null && pending.Step == p[1] && (pending.Item ?? "-") == p[2]) pending = null;
                    }
                    break;
                case "BEKLE":
                    if (p.Length >= 4) {
                        // Unlike ATLA, BEKLE puts the kind first, then step and item.
                        var k = UninstallErrors.Parse(p[1]);
                        if (k is int code2) pending = new PurgeError(code2, p[2], p[3] == "-" ? null : p[3], "");
                    }
                    break;
                case "SURDUR": pending = null; exit = null; break;   // bekleme cevaplanınca
                case "BITTI":
                    // A non-integer value leaves any earlier exit code in place.
                    if (int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) exit = n;
                    break;
            }
        }
        return new PurgeState(scope!, svc, done, items, skipped, pending, exit);
    }

    /// <summary>Plandakilerden, tamamlanmamış olanları (sırasıyla).</summary>
    public IReadOnlyList<string> Remaining(IEnumerable<string> plan) =>
        plan.Where(s => !DoneSteps.Contains(s)).ToList();

    /// <summary>Program bileşeni çıktı mı.</summary>
    public bool ProgramRemoved => DoneSteps.Contains("msi");
}
