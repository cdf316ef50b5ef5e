/*
 * Builds the purge preview shown before cleanup: it picks a backup folder on the system drive,
 * gathers per-target previews, merges them into _purgePreview and rebuilds PurgeProjects while
 * keeping earlier checkbox choices. A generation counter lets only the latest call publish
 * results. The nested enums hold database test, maintenance and startup states.
 */
using System.Windows;
using System.Windows.Threading;
using LanvoLix.Core;
using LanvoLix.Services;

namespace LanvoLix.ViewModels;

public sealed partial class MainViewModel : Observable
{
    // ==================== Temizlik önizlemesi ====================

    private async Task LoadPurgePreviewAsync()
    {
        // Keeps only the drive letter and colon, so "C:\" becomes "C:"; "C:\\" is the fallback
        // when no root is found.
        string drive = (Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\")[..2];
        PurgeDir = PurgeRules.BackupDir(drive, DateTime.Now);
        _purgePreviewRunning = true;
        PurgeBackupLevel = CheckLevel.Running;
        PurgeBackupInfo = L["UnBackupReading"];
        Raise(nameof(PurgeDir));
        Raise(nameof(PurgeBackupInfo));
        Raise(nameof(PurgeBackupLevel));
        UpdateButtons();
        // Incremented before the await, so any earlier call still awaiting sees a mismatch when it
        // resumes.
        int gen = ++_previewGen;

        List<(string Id, PurgePreview Preview)> previews;
        // Screenshot mode skips real queries; the two per-project sizes add up to the
        // 186,000,000-byte estimate.
        if (_host.IsPreview && _host.ScreenshotDir != null)
        {
            previews = new List<(string Id, PurgePreview Preview)>
            {
                (Line, new PurgePreview(
                    new[] { "depo", "saha1" },
                    new[]
                    {
                        $"scada_{Line}_proj_depo",
                        $"scada_{Line}_proj_saha1",
                        $"scada_{Line}_hist_depo",
                        $"scada_{Line}_hist_saha1",
                        PurgeRules.RegistryDb(Line),
                    },
                    186000000L,
                    null,
                    new long[] { 61000000L, 125000000L },
                    null)),
            };
        }
        else
        {
            previews = await PreviewTargetsAsync();
        }

        // Daha yeni bir önizleme başladıysa bu sonuç atılır.
        if (gen != _previewGen) return;

        // With one target, titles stay bare slugs; with two or more, each gets its target id as a
        // prefix, e.g. "A: depo".
        bool multi = previews.Count > 1;
        // The merged preview keeps only the first non-null error and treats missing protected
        // lists as empty. It leaves per-project byte counts out, since each ProjectPick carries
        // its own.
        _purgePreview = new PurgePreview(
            previews.SelectMany(x => multi ? x.Preview.Projects.Select(p => x.Id + ": " + p) : x.Preview.Projects).ToList(),
            previews.SelectMany(x => x.Preview.Databases).ToList(),
            previews.Sum(x => x.Preview.EstimatedBytes),
            previews.Select(x => x.Preview.Error).FirstOrDefault(e => e != null),
            null,
            previews.SelectMany(x => x.Preview.Protected ?? Array.Empty<string>()).ToList());

        _previewFailedIds.Clear();
        foreach (var failed in previews.Where(x => x.Preview.Error != null))
            _previewFailedIds.Add(failed.Id);

        // Selections are remembered by target id plus slug before the list is cleared, so a
        // refresh does not reset the user's choices.
        var wasSelected = PurgeProjects.ToDictionary(pp => pp.TargetId + "/" + pp.Slug, pp => pp.IsSelected);
        PurgeProjects.Clear();
        foreach (var (id, preview) in previews)
        {
            for (int i = 0; i < preview.Projects.Count; i++)
            {
                string slug = preview.Projects[i];
                var pick = new ProjectPick { TargetId = id, Slug = slug };
                pick.Title = multi ? id + ": " + slug : slug;
                var bytes = preview.ProjectBytes;
                // A missing or shorter byte list gives the project 0 bytes.
                pick.Bytes = bytes != null && i < bytes.Count ? bytes[i] : 0L;
                // Projects not seen before start selected; known ones keep their previous state.
                pick.IsSelected = !wasSelected.TryGetValue(id + "/" + slug, out bool selected) || selected;
                pick.Changed = () => { BuildPurgeTexts(); UpdateButtons(); };
                PurgeProjects.Add(pick);
            }
        }

        _purgePreviewRunning = false;
        BuildPurgeTexts();
        UpdateButtons();
    }

    // ==================== Durumlar ====================

    public enum DbState
    {
        None,
        Testing,
        Ok,
        Fail,
    }

    public enum MaintenanceChoice
    {
        Modify,
        Repair,
        Remove,
    }

    public enum StartingState
    {
        Waiting,
        Ready,
        Timeout,
    }
}
