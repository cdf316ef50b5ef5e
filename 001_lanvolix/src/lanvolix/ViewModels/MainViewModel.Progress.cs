/*
 * Runs the progress, pause and outcome stages of the setup wizard's view model. Progress comes in
 * two ways: host callbacks through OnProgress, and a timer whose OnProgressTick polls the current
 * removal run's progress file. Both feed EnterPhase and RecomputePercent, which only let the
 * percentage grow. With several removal runs, _purgeRunIdx moves to the next run when a run's
 * progress file ends in Done without the paused exit code. EnterPaused stops the timer on an
 * error, and ContinueAfterError or StopAfterError leave that state. When applying ends, OnApplied
 * reads and merges the result files, and BuildOutcomeTexts fills the finish or failure page.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using LanvoLix.Bootstrapper;
using LanvoLix.Core;

namespace LanvoLix.ViewModels;

public sealed partial class MainViewModel : Observable
{
    /// <summary>Stopped on an error.</summary>
    private void EnterPaused()
    {

        // Polling stops first, so ticks cannot move _purgeRunIdx or overwrite the progress texts
        // while the pause is shown.
        _progressTimer.Stop();
        // Picks the first run whose state holds a pending error. FindIndex gives -1 when there is
        // none, and Math.Max turns that into 0. For example, runs [done, pending, not started]
        // give 1.
        _pausedRunIdx = Math.Max (0, _purgeRuns.FindIndex (r => StateOf (r)?.Pending is not null));
        _purgeRunIdx = _pausedRunIdx;
        var run = _purgeRuns[_pausedRunIdx];
        var result = ParseResultFile (run.Out);
        // The result file's pending error comes first. The state's pending error is used when
        // ParseResultFile returns null because the file is missing or unreadable.
        _pausedError = result?.Pending ?? StateOf (run)?.Pending;
        PausedLog = Path.Combine (run.Out, PurgeLog.ResultFile);
        PausedNote = "";
        BuildPausedTexts();
        PausedVisible = true;
        _host.Log ($"kaldirma durdu: {_pausedError?.Display (false) ?? "?"} ({run.Target.Id})");
        Raise (nameof (PausedVisible));
        Raise (nameof (PausedLog));
        Raise (nameof (PausedNote));
        // Command availability depends on PausedVisible, so WPF is asked to requery CanExecute.
        CommandManager.InvalidateRequerySuggested();
        UpdateProgressTexts();
    }

    private void BuildPausedTexts()
    {
        var p = _pausedError;
        // The target id prefix is added only when there is more than one run; a single removal
        // shows the bare error.
        var prefix = _purgeRuns.Count > 1 && _pausedRunIdx >= 0
                ? $"{_purgeRuns[_pausedRunIdx].Target.Id} — "
                : "";
        PausedError = p is null ? L["UnPauseUnknown"] : prefix + p.Display (L.Current == Loc.Lang.En);
        // The comparison treats a lookup that returns its own key as untranslated and shows the
        // raw step name in that case. A missing item shows as a dash.
        PausedStep = p is null ? ""
            : L.F ("UnPauseStep", L["UnStep." + p.Step] != "UnStep." + p.Step ? L["UnStep." + p.Step] : p.Step, p.Item ?? "—");
        // The warning follows the error's group. In group 2, numbers 21, 22 and 27 name the item,
        // but only when one is given. For example, 22 with no item falls through to the 25/26 test
        // and then to the backup-all text. In group 4, 40 gives the all-databases text, and any
        // other number names the database item.
        PausedWarn = p is null
            ? L["UnPauseWarnOther"]
            : UninstallErrors.Group (p.Number) switch {
                1 => L["UnPauseWarnStop"],
                2 => p.Item is not null && p.Number is 21 or 22 or 27
                    ? L.F ("UnPauseWarnBackup", p.Item)
                    : p.Number is 25 or 26
                        ? L["UnPauseWarnCopy"]
                        : L["UnPauseWarnBackupAll"],
                3 => L["UnPauseWarnMsi"],
                4 => p.Number == 40 ? L["UnPauseWarnDbAll"] : L.F ("UnPauseWarnDb", p.Item ?? "—"),
                _ => L["UnPauseWarnOther"],
            };
        Raise (nameof (PausedError));
        Raise (nameof (PausedStep));
        Raise (nameof (PausedWarn));
    }

    /// <summary>Resumes.</summary>
    private void ContinueAfterError()
    {
        // Returns when not paused, or when already resuming. _resuming is set just below, so
        // repeated clicks before the script restarts do nothing.
        if (!PausedVisible || _resuming)
        {
            return;
        }
        _host.Log ("kaldirma: isleme devam (" + (_pausedError?.Code ?? "?") + " atlanir)");
        _resuming = true;
        PausedVisible = false;
        PausedNote = "";
        Raise (nameof (PausedVisible));
        Raise (nameof (PausedNote));
        CommandManager.InvalidateRequerySuggested();
        // Points the current run back at the paused one, so progress reading and CurrentPurgeDir
        // resume in its folder.
        if (_pausedRunIdx >= 0)
        {
            _purgeRunIdx = _pausedRunIdx;
        }
        // Counts the lines already in the progress file, split the same way as in
        // ReadPurgeProgress. Only lines written after the resume then count as fresh, and a
        // missing file counts as 0.
        var progSnap = LogTail.ReadTail (Path.Combine (CurrentPurgeDir(), PurgeLog.ProgressFile));
        _purgeLinesSeen = progSnap is null ? 0
            : progSnap.Replace ("\r\n", "\n").Split ('\n', StringSplitOptions.RemoveEmptyEntries).Length;
        // The timer starts before the script is rerun, so polling is live when the run begins.
        _progressTimer.Start();
        RunScriptAsync (true);
    }

    /// <summary>Finishes at the point reached instead of retrying.</summary>
    private void StopAfterError()
    {
        // Same guard as ContinueAfterError, so stopping and resuming cannot both act on one pause.
        if (!PausedVisible || _resuming)
        {
            return;
        }
        _host.Log ("kaldirma: kullanici durdurdu (" + (_pausedError?.Code ?? "?") + ")");
        // Makes BuildOutcomeTexts show the stop texts and makes ReadPurgeResult pick the paused
        // run's folder.
        _stoppedByUser = true;
        PausedVisible = false;
        Raise (nameof (PausedVisible));
        CommandManager.InvalidateRequerySuggested();
        // The outcome is a failure that is not a cancellation. BuildOutcomeTexts enters its
        // removal branch only for outcomes that are not cancelled.
        FinishScript (new ApplyOutcome (Success: false, Cancelled: false,
            Status: 1603 /* ERROR_INSTALL_FAILURE */, ErrorMessage: null, FailedPackage: null,
            FailedWhileCaching: false, RestartRequired: false));
    }

    /// <summary>
    /// For each run, lists the steps done and the steps left among those its scope applies; a run
    /// with no state reads as not started. With several runs, lines carry the target id, and the
    /// "left" line is indented by the prefix width. For example, "db1: " is followed by five
    /// spaces.
    /// </summary>
    private string StoppedSummary()
    {
        string Names (IEnumerable<string> steps) => string.Join (", ",
            steps.Select (x => L["UnStep." + x]));
        var sb = new System.Text.StringBuilder();
        foreach (var run in _purgeRuns)
        {
            var applicable = RemovalModes.Steps (run.Scope);
            var st = StateOf (run);
            var pre = _purgeRuns.Count > 1 ? run.Target.Id + ": " : "";
            if (st is null)
            {
                sb.AppendLine (pre + L["UnStoppedNotStarted"]);
                continue;
            }
            // Filters the applicable list, so done steps keep the scope's step order, and steps
            // outside the scope are never listed.
            var done = applicable.Where (x => st.DoneSteps.Contains (x)).ToList();
            var left = st.Remaining (applicable);
            sb.AppendLine (pre + L.F ("UnStoppedDone", done.Count == 0 ? "—" : Names (done)));
            if (left.Count > 0)
            {
                sb.AppendLine (new string (' ', pre.Length) + L.F ("UnStoppedLeft", Names (left)));
            }
        }
        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    private void StartSilent()
    {
        // An explicit uninstall request wins. A same-version install with no requested action
        // becomes Modify. Otherwise _action keeps its current value.
        if (_host.RequestedAction == SetupAction.Uninstall)
        {
            _action = SetupAction.Uninstall;
        }
        else if (_detect?.SameVersionInstalled == true && _host.RequestedAction is null)
        {
            _action = SetupAction.Modify;
        }
        var place = _host.GetVariable ("INSTALLFOLDER");
        // A locked location ignores INSTALLFOLDER.
        if (!string.IsNullOrWhiteSpace (place) && !LocationLocked)
        {
            InstallFolder = place;
        }
        var pass = _host.GetVariable ("PGPASS");
        // Only an empty value is skipped, so a password made only of spaces is still taken.
        if (!string.IsNullOrEmpty (pass))
        {
            Password = pass;
        }
        var r = _host.GetVariable ("RESTOREZIP");
        if (!string.IsNullOrWhiteSpace (r))
        {
            SetBackup (r);
        }
        // Driver selection (DRIVERS, or ADDLOCAL)
        var addlocal = _host.GetVariable ("DRIVERS");
        // DRIVERS takes precedence; ADDLOCAL is read only when DRIVERS is blank.
        if (string.IsNullOrWhiteSpace (addlocal))
        {
            addlocal = _host.GetVariable ("ADDLOCAL");
        }
        if (!string.IsNullOrWhiteSpace (addlocal))
        {
            // Unknown ids are only logged. Every driver's selection is then replaced, so drivers
            // absent from the list become deselected.
            var pkgs = DriverSelection.Parse (
                addlocal, Drivers.Select (d => d.Id).ToList(), out var unknown);
            if (unknown.Count > 0)
            {
                _host.Log ("bilinmeyen surucu: " + string.Join (", ", unknown));
            }
            _typical = false;
            foreach (var d in Drivers)
            {
                d.IsSelected = pkgs.Contains (d.Id);
            }
        }
        // Removal (MODE PROJECTS CONTINUEONERROR PURGE PURGEDB PURGEDIR)
        _purge = null;
        _removal = null;
        if (_action == SetupAction.Uninstall)
        {
            _removal = RemovalModes.FromVariables (
                _host.GetVariable ("MODE"),
                _host.GetVariable ("PROJECTS"),
                _host.GetVariable ("CONTINUEONERROR"),
                _host.GetVariable ("PURGE"),
                _host.GetVariable ("PURGEDB"),
                out var err);
            // Invalid removal variables end the silent run with code 1639 before anything is
            // applied.
            if (_removal is null)
            {
                _host.Log ("sessiz kaldirma: " + err);
                _closing = true;
                CloseRequested?.Invoke (1639);
                return;
            }
            if (_removal.IsPurge)
            {
                var dir = _host.GetVariable ("PURGEDIR");
                if (string.IsNullOrWhiteSpace (dir))
                {
                    // The default folder uses the system drive: [..2] keeps the "X:" part. For
                    // example, a root of "C:\" gives "C:", and a null root falls back to "C:\".
                    dir = PurgeRules.BackupDir (
                        (Path.GetPathRoot (Environment.SystemDirectory) ?? "C:\\")[..2],
                        DateTime.Now);
                }
                _purge = new PurgeRequest (dir, _removal.DropDatabases);
                PurgeDir = dir;
            }
        }
        // Removal details are added to the log only for a purge removal.
        _host.Log (
            $"sessiz kurulum: {_action}, yer {InstallFolder}, surucu {Drivers.Count (d => d.IsSelected)}/{Drivers.Count}" +
            (_removal is not { IsPurge: true } ? ""
             : $", kaldirma {_removal.ScopeArg} projeler {_removal.ProjectsArg} " +
               $"veritabani {(_removal.DropDatabases ? "silinecek" : "kalacak")}" +
               (_removal.ContinueOnError ? " hatada devam" : "")));
        StartApply();
    }

    /// <summary>
    /// A step change is accepted only when PhaseProgress.IsForward allows it, or in preview.
    /// Fractions only grow. The MSI percent is always kept in _msiNow as the baseline for the next
    /// phase, but it drives the fraction only during copy or removal steps, measured from
    /// _msiAtPhase.
    /// </summary>
    private void OnProgress (ProgressInfo p)
    {
        _elevating = p.Elevating;
        if (p.Step is { } step && (step != _step
            && (_host.IsPreview || PhaseProgress.IsForward (_scenario, _step, step))))
        {
            EnterPhase (step);
        }
        if (p.Fraction is { } f)
        {
            _phaseFraction = Math.Max (_phaseFraction, f);
        }
        if (p.MsiPercent is { } msi)
        {
            _msiNow = msi;
            if (_step is InstallStep.CopyingFiles or InstallStep.RemovingOld or InstallStep.RemovingFiles)
            {
                _phaseFraction = Math.Max (_phaseFraction, PhaseProgress.MsiFraction (msi, _msiAtPhase));
            }
        }
        if (_host.IsPreview)
        {
            // Preview shows the host's own percentage, because RecomputePercent returns early in
            // preview.
            ProgressPercent = Math.Max (ProgressPercent, p.Percent);
        }
        if (p.Detail is not null)
        {
            ProgressDetail = p.Detail;
        }
        RecomputePercent();
        UpdateProgressTexts();
    }

    private void EnterPhase (InstallStep step)
    {
        // Records the step being left as Done, unless an entry with the same title already exists.
        // This keeps revisited or same-titled steps from appearing twice.
        if (_step is { } prev && ProgressSteps.All (s => s.Title != StepText (prev)))
        {
            ProgressSteps.Add (new StepItem { Title = StepText (prev), State = StepState.Done });
        }
        _step = step;
        _phaseFraction = 0;
        // The current MSI percent becomes the baseline, so the new phase's MSI fraction starts at
        // zero.
        _msiAtPhase = _msiNow;
        _phaseClock.Restart();
    }

    private void RecomputePercent()
    {
        if (_step is not { } step || _host.IsPreview)
        {
            return;
        }
        // The time-based creep keeps the bar moving when a phase reports nothing. For example, a
        // reported 0.2 against a creep of 0.35 uses 0.35. The final Math.Max keeps the bar from
        // ever going back.
        var fraction = Math.Max (_phaseFraction, PhaseProgress.Creep (_phaseClock.Elapsed.TotalSeconds, PhaseProgress.ExpectedSeconds (step)));
        if (PhaseProgress.Percent (_scenario, step, fraction) is { } pct)
        {
            ProgressPercent = Math.Max (ProgressPercent, pct);
        }
    }

    private void OnProgressTick()
    {
        // Ticks that arrive after applying ends stop the timer themselves.
        if (!_applying)
        {
            _progressTimer.Stop();
            return;
        }
        if (_purge is not null)
        {
            ReadPurgeProgress();
        }
        RecomputePercent();
        RefreshLiveLog();
        UpdateProgressTexts();
    }

    /// <summary>
    /// With no runs, this is the purge request's folder. Otherwise the index is clamped to the last
    /// run, so an index past the end cannot overflow the list.
    /// </summary>
    private string CurrentPurgeDir() =>
        _purgeRuns.Count == 0 ? _purge!.BackupDir
            : _purgeRuns[Math.Min (_purgeRunIdx, _purgeRuns.Count - 1)].Out;

    private void ReadPurgeProgress()
    {
        var raw = LogTail.ReadTail (Path.Combine (CurrentPurgeDir(), PurgeLog.ProgressFile));
        if (raw is null)
        {
            return;
        }
        var lines = raw.Replace ("\r\n", "\n").Split ('\n', StringSplitOptions.RemoveEmptyEntries);
        // Finished with one removal → switches to the next one.
        if (_purgeRunIdx < _purgeRuns.Count - 1)
        {
            var last = PurgeLog.LastTick (lines);
            if (last?.Phase == PurgePhase.Done && last.ExitCode is not PurgeState.PausedExitCode)
            {
                // Any result except an error halt (10) moves on to the next removal.
                _purgeRunIdx++;
                // The next run's file starts unread, so its line count restarts at zero.
                _purgeLinesSeen = 0;
                return;
            }
        }
        // There are no lines since the previous poll, so the texts keep their values.
        if (lines.Length <= _purgeLinesSeen)
        {
            return;
        }
        var fresh = lines.Skip (_purgeLinesSeen).ToList();
        _purgeLinesSeen = lines.Length;
        // Only the newest tick among the new lines counts. A Done tick changes nothing here.
        var tick = PurgeLog.LastTick (fresh);
        if (tick is null || tick.Phase == PurgePhase.Done)
        {
            return;
        }
        // A tick written by the script means elevation is over.
        _elevating = false;
        var step = PhaseProgress.StepFor (tick.Phase);
        if (step != _step && PhaseProgress.IsForward (_scenario, _step, step))
        {
            EnterPhase (step);
        }
        if (tick.Count > 0)
        {
            // The item being worked on counts as unfinished. For example, Index 3 of Count 4 gives
            // 2/4 = 0.5, and Index 0 is clamped to 0.
            _phaseFraction = Math.Max (_phaseFraction, (double)Math.Max (0, tick.Index - 1) / tick.Count);
        }
        if (tick.Detail is not null)
        {
            ProgressDetail = tick.Count > 0 ? $"{tick.Detail}  ({tick.Index}/{tick.Count})" : tick.Detail;
        }
        // With several runs, the detail gets a run position prefix such as "[2/3 db2] ". The '['
        // check stops a detail already prefixed on an earlier tick from being prefixed again.
        if (_purgeRuns.Count > 1 && ProgressDetail.Length > 0 && !ProgressDetail.StartsWith ('['))
        {
            ProgressDetail = $"[{_purgeRunIdx + 1}/{_purgeRuns.Count} {_purgeRuns[_purgeRunIdx].Target.Id}] {ProgressDetail}";
        }
    }

    private void RefreshLiveLog()
    {
        // Script-driven runs show the progress file; package runs show the host's package log.
        var path = _viaScript
            ? Path.Combine (CurrentPurgeDir(), PurgeLog.ProgressFile)
            : _host.PackageLogPath;
        var text = LogTail.ReadTail (path);
        if (text is null)
        {
            return;
        }
        var joined = string.Join ("\n", LogTail.LastLines (text, 8, 160));
        // Raises only when the text changed, to spare redundant binding updates every tick.
        if (joined == LiveLog)
        {
            return;
        }
        LiveLog = joined;
        Raise (nameof (LiveLog));
    }

    private string StepText (InstallStep s) => L["Step." + s];

    private void UpdateProgressTexts()
    {
        // Priority is cancelling, then paused, then elevating, then the current step.
        ProgressStep = _cancelling ? L["ProgCancelling"]
            : PausedVisible ? L["UnPauseTitle"]
            : _elevating ? L["ProgElevate"]
            : _step is { } step ? StepText (step)
            : "";
        Raise (nameof (ProgressPercent));
        Raise (nameof (ProgressStep));
        Raise (nameof (ProgressDetail));
    }

    private void OnApplied (ApplyOutcome o)
    {
        // The self-unregister package result is only logged. The earlier script outcome, when
        // there is one, is what gets reported.
        if (_selfUnregApplying)
        {
            _selfUnregApplying = false;
            _host.Log ("paket kaydi kaldirma sonucu: " + (o.Success ? "tamam" : "hata " + o.Status));
            o = _scriptOutcome ?? o;
        }
        // Clearing _applying also makes any tick already queued stop the timer.
        _applying = false;
        _progressTimer.Stop();
        _outcome = o;
        Cancelling = false;
        // Only success forces 100%; a failure keeps the last reached percentage.
        if (o.Success)
        {
            ProgressPercent = 100;
            Raise (nameof (ProgressPercent));
        }
        if (_purge is not null)
        {
            ReadPurgeResult();
        }
        BuildOutcomeTexts();
        // Silent and passive runs close without showing a result page, after the texts are built.
        if (_host.Silent || _host.Passive)
        {
            Close();
            return;
        }
        Page = o.Success ? Page.Finish : Page.Failed;
        UpdateSteps();
    }

    public bool OpenUi
    {
        get => _openUi;
        set => Set (ref _openUi, value);
    }

    /// <summary>
    /// The UI can be opened only after a successful run that was not an uninstall.
    /// </summary>
    public bool CanOpenUi =>
        _action != SetupAction.Uninstall && (_outcome?.Success == true);

    public StartingState StartState { get; private set; }

    public string StartTimeoutText => L.F ("StartTimeoutBody", Path.Combine (PrevDir ?? InstallFolder, "logs"));

    /// <summary>Starting page: waits up to 2 minutes for the user interface to answer, then opens it.</summary>
    private async Task PollReadyAsync()
    {
        // Any HTTP response counts as ready, even an error status, because GetAsync throws only
        // when there is no connection or the request times out. Each attempt has 3 seconds plus a
        // 1-second pause. The elapsed check runs before each attempt, so the last attempt may
        // start just before two minutes.
        StartState = StartingState.Waiting;
        Raise (nameof (StartState));
        var clock = System.Diagnostics.Stopwatch.StartNew();
        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds (3) };
        while (clock.Elapsed < TimeSpan.FromMinutes (2))
        {
            StartElapsed = L.F ("StartElapsed", (int)clock.Elapsed.TotalSeconds);
            Raise (nameof (StartElapsed));
            try
            {
                using var answer = await http.GetAsync (UiUrl);
                StartState = StartingState.Ready;
                Raise (nameof (StartState));
                OpenPath (UiUrl);
                return;
            }
            catch
            {
                // not answering yet
            }
            await Task.Delay (1000);
        }
        StartState = StartingState.Timeout;
        Raise (nameof (StartState));
        Raise (nameof (StartTimeoutText));
    }

    /// <summary>Opens a file, folder or address with the shell; null does nothing.</summary>
    private static void OpenPath (string? path)
    {
        // An empty string is treated like null.
        if (string.IsNullOrEmpty (path))
        {
            return;
        }
        try
        {
            System.Diagnostics.Process.Start (new System.Diagnostics.ProcessStartInfo (path) { UseShellExecute = true });
        }
        catch
        {
            // no shell, or nothing to open it with
        }
    }

    public string LogPath => BestLog() ?? "";

    private string? BestLog()
    {
        // Prefers the package log when it exists on disk, then the host's log path; null when
        // neither is set.
        var extracted = _host.PackageLogPath;
        if (!string.IsNullOrEmpty (extracted) && File.Exists (extracted))
        {
            return extracted;
        }
        return string.IsNullOrEmpty (_host.LogPath) ? null : _host.LogPath;
    }

    private void BuildOutcomeTexts()
    {
        var outcome = _outcome!;
        FinishNotes.Clear();
        if (outcome.Success)
        {
            FinishTitle = L[_action switch
                          {
                              SetupAction.Uninstall => "FinTitleUninstall",
                              SetupAction.Modify => "FinTitleModify",
                              SetupAction.Repair => "FinTitleRepair",
                              _ => IsUpgrade ? "FinTitleUpgrade" : "FinTitleInstall",
                          }];
            // With several runs, the body lists every run's target folder.
            var folder = _purgeRuns.Count == 0
                ? (PrevDir ?? InstallFolder)
                : string.Join (", ", _purgeRuns.Select (r => r.Target.Dir));
            // A purge removal picks its text by scope. A plain uninstall names InstallFolder.
            // Other actions show version, port and service name.
            FinishBody = _action == SetupAction.Uninstall && _purge is not null
                ? _removal?.Scope == RemovalScope.Program
                    ? L.F ("FinUninstallBody", folder)
                    : _removal?.Scope == RemovalScope.Full ? L.F ("FinPurgeFullBody", folder) : L.F ("FinPurgeBody", folder)
                : _action == SetupAction.Uninstall
                    ? L.F ("FinUninstallBody", InstallFolder)
                    : L.F ("FinBody", Version, UiPort, ServiceName);
            if (_action != SetupAction.Uninstall)
            {
                FinishNotes.Add (new SummaryRow ("›", L["FinCli"], false));
            }
            // Removal report.
            if (_action == SetupAction.Uninstall && _purge is not null)
            {
                foreach (var row in PurgeResultRows())
                {
                    FinishNotes.Add (row);
                }
            }
            // Restore result.
            if (_action == SetupAction.Install && RestoreSummary is not null)
            {
                FinishNotes.Add (RestoreResultRow());
            }
            // Configuration warnings.
            if (_action != SetupAction.Uninstall)
            {
                foreach (var row in ConfigResultRows())
                {
                    FinishNotes.Add (row);
                }
            }
            if (outcome.RestartRequired)
            {
                FinishNotes.Add (new SummaryRow ("!", L["FinReboot"], true));
            }
        }
        else
        {
            FailTitle = L[outcome.Cancelled ? "FailTitleCancelled" : "FailTitle"];
            // Checked in order: cancellation, the UAC status code, a caching failure, and a
            // failure before any package or step (planning). Anything else is an execute failure
            // naming the current step.
            FailWhat = outcome.Cancelled ? L["FailCancelled"]
                : outcome.Status == unchecked((int)0x800704C7u) ? L["FailUac"]
                : outcome.FailedWhileCaching ? L["FailPhaseCache"]
                : outcome.FailedPackage is null && _step is null
                    ? L["FailPhasePlan"]
                    : L.F ("FailPhaseExecute", _step is null ? "ALTELOR" : StepText (_step.Value));
            FailWhy = (string.IsNullOrWhiteSpace (outcome.ErrorMessage) ? L["FailUnknown"] : outcome.ErrorMessage)
                + "\n" + L.F ("FailCode", outcome.Status);
            FailState = L["FailRolledBack"];
            // A removal failure replaces these texts unless it was cancelled.
            if (_purge is not null && !outcome.Cancelled)
            {
                var result = _purgeResult;
                var en = L.Current == Loc.Lang.En;
                var failLog = Path.Combine (_purge.BackupDir, PurgeLog.ResultFile);
                if (_stoppedByUser)
                {
                    FailTitle = L["FailTitleStopped"];
                    // Names the error the run was paused on; FailWhy then lists done and remaining
                    // steps.
                    FailWhat = _pausedError is null ? L["FailStopped"] : L.F ("FailStoppedAt", _pausedError.Display (en));
                    FailWhy = StoppedSummary();
                    FailState = L.F ("FailStoppedState", failLog);
                }
                else
                {
                    FailWhat = L["FailPurge"];
                    // Uses the pending error first, then the last recorded error, then the
                    // result's own error text. With none of these, the generic FailWhy stays.
                    var error = result?.Pending ?? result?.Errors.LastOrDefault();
                    if (error is not null)
                    {
                        FailWhy = error.Display (en) + "\n" + L.F ("FailCode", outcome.Status);
                    }
                    else if (result?.Error is not null)
                    {
                        FailWhy = result.Error + "\n" + L.F ("FailCode", outcome.Status);
                    }
                    // A missing result file gets a different text from a partial removal; both
                    // point at the result log.
                    FailState = L.F (result is null ? "FailPurgeNoResult" : "FailPurgePartial", failLog);
                }
            }
        }
        // All texts are raised whatever the branch, so both pages stay current.
        Raise (nameof (FinishTitle));
        Raise (nameof (FinishBody));
        Raise (nameof (FailTitle));
        Raise (nameof (FailWhat));
        Raise (nameof (FailWhy));
        Raise (nameof (FailState));
        Raise (nameof (LogPath));
        Raise (nameof (CanOpenUi));
    }

    /// <summary>The removal report for the finish page, from the result file(s).</summary>
    private IEnumerable<SummaryRow> PurgeResultRows()
    {
        // With no parsed result, the report is a single warning pointing at the result log.
        var log = Path.Combine (_purge!.BackupDir, PurgeLog.ResultFile);
        var r = _purgeResult;
        if (r is null)
        {
            yield return new SummaryRow ("!", L.F ("FinPurgeUnknown", log), true);
            yield break;
        }
        if (r.Projects.Count > 0)
        {
            yield return new SummaryRow ("›", L.F ("FinPurgeBackup", r.Projects.Count,
                SizeFormat.Format (r.BackupBytes, L.Culture), r.BackupDir ?? _purge.BackupDir), false);
        }
        // A run not asked to drop databases reports them kept. A run asked to drop that dropped
        // none is flagged as a warning.
        if (_removal?.DropDatabases != true)
        {
            yield return new SummaryRow ("›", L["FinPurgeDbKept"], false);
        }
        else if (r.DroppedDbs.Count > 0)
        {
            yield return new SummaryRow ("›", L.F ("FinPurgeDropped", r.DroppedDbs.Count, string.Join (", ", r.DroppedDbs)), false);
        }
        else
        {
            yield return new SummaryRow ("!", L["FinPurgeNoneDropped"], true);
        }
        if (r.KeptDbs.Count > 0)
        {
            yield return new SummaryRow ("!", L.F ("FinPurgeKept", string.Join (", ", r.KeptDbs)), true);
        }
        // Skipped errors and warnings each become a flagged row; the log path always closes the
        // list.
        foreach (var e in r.Errors)
        {
            yield return new SummaryRow ("!", L.F ("FinPurgeSkipped", e.Display (L.Current == Loc.Lang.En)), true);
        }
        foreach (var w in r.Warnings)
        {
            yield return new SummaryRow ("!", w, true);
        }
        yield return new SummaryRow ("›", L.F ("FinPurgeLog", log), false);
    }

    /// <summary>The backup import's result, from the restore log's first line.</summary>
    private SummaryRow RestoreResultRow()
    {
        // The first line must start with "SONUC:", or the result is reported as unknown.
        var log = Path.Combine (InstallFolder, "logs", "kurulum-geri-yukleme.log");
        var lines = ReadLogLines (log);
        if (lines.Length == 0 || !lines[0].StartsWith ("SONUC:", StringComparison.Ordinal))
        {
            return new SummaryRow ("!", L.F ("FinRestoreUnknown", log), true);
        }
        if (lines[0].StartsWith ("SONUC: OK", StringComparison.Ordinal))
        {
            return new SummaryRow ("›", L.F ("FinRestoreOk", RestoreSummary!.ProjectName), false);
        }
        // The reason is the first later line starting with "HATA: " or "UYARI: ", taken after its
        // first colon. For example, "HATA: x" gives "x". Without such a line, the text after
        // "SONUC:" on the first line is used.
        var why = lines.Skip (1).FirstOrDefault (l => l.StartsWith ("HATA: ", StringComparison.Ordinal)
                                                    || l.StartsWith ("UYARI: ", StringComparison.Ordinal));
        return new SummaryRow ("!", L.F ("FinRestoreFail", why is null ? lines[0]["SONUC:".Length..].Trim() : why[(why.IndexOf (':') + 1)..].Trim()), true);
    }

    /// <summary>Warnings from the configuration log, when its first line reports them.</summary>
    private IEnumerable<SummaryRow> ConfigResultRows()
    {
        // Rows appear only when the first line starts with "SONUC: UYARI"; otherwise the list is
        // empty.
        var log = Path.Combine (InstallFolder, "logs", "kurulum-yapilandirma.log");
        var lines = ReadLogLines (log);
        if (lines.Length == 0)
        {
            yield break;
        }
        if (!lines[0].StartsWith ("SONUC: UYARI", StringComparison.Ordinal))
        {
            yield break;
        }
        foreach (var line in lines.Where (l => l.StartsWith ("UYARI: ", StringComparison.Ordinal)))
        {
            // Each "UYARI: " line becomes one flagged row with the prefix removed.
            yield return new SummaryRow ("!", L.F ("FinConfigWarn", line["UYARI: ".Length..].Trim()), true);
        }
        yield return new SummaryRow ("›", L.F ("FinConfigLog", log), false);
    }

    /// <summary>A log's lines; none when it is missing or unreadable.</summary>
    private static string[] ReadLogLines (string log)
    {
        try
        {
            // A missing file and any read exception both give an empty array, so callers only
            // check the length.
            return File.Exists (log) ? File.ReadAllLines (log) : [];
        }
        catch
        {
            return [];
        }
    }

    private static PurgeResult? ParseResultFile (string dir)
    {
        try
        {
            // Returns null when the file is missing or reading or parsing throws; callers treat
            // null as no result.
            var log = Path.Combine (dir, PurgeLog.ResultFile);
            var text = File.Exists (log) ? LogTail.ReadTail (log) : null;
            return text is null ? null
                : PurgeLog.ParseResult (text.Replace ("\r\n", "\n").Split ('\n'));
        }
        catch
        {
            return null;
        }
    }

    private void ReadPurgeResult()
    {
        // A single removal parses the purge request's folder directly.
        if (_purgeRuns.Count == 0)
        {
            _purgeResult = ParseResultFile (_purge!.BackupDir);
            Raise (nameof (HasPurgeBackup));
            Raise (nameof (CanFreshInstall));
            return;
        }
        var parts = _purgeRuns.Select (r => (r.Target.Id, r.Out, Parsed: ParseResultFile (r.Out))).ToList();
        // Per-run results are merged, with the parent of the first run's folder as the merged
        // backup root.
        _purgeResult = RemovalPlan.Merge (
            parts.Select (p => (p.Id, p.Parsed)).ToList(),
            Path.GetDirectoryName (_purgeRuns[0].Out) ?? _purge!.BackupDir);
        // Backup folder: the first failed run (or the one stopped at), else the last run.
        var mark = parts.FirstOrDefault (p => p.Parsed is null || !p.Parsed.Ok);
        if (_stoppedByUser && _pausedRunIdx >= 0)
        {
            mark = parts[_pausedRunIdx];
        }
        _purge = _purge! with { BackupDir = mark.Out ?? _purgeRuns[^1].Out! };
        Raise (nameof (HasPurgeBackup));
        Raise (nameof (CanFreshInstall));
    }

    public bool HasPurgeBackup =>
        _purge is not null && Directory.Exists (_purgeResult?.BackupDir ?? _purge.BackupDir);

    /// <summary>After a removal: detects again; <see cref="OnDetected"/> continues as a fresh install.</summary>
    private void ContinueFreshInstall()
    {
        // _freshPending tells OnDetected to carry on as a fresh install once detection finishes.
        _freshPending = true;
        _host.Detect (Hwnd);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||. So either an older version was purged, or a same-version
    /// uninstall ran that was not requested as an uninstall. In both cases the outcome must be a
    /// success and the run not silent.
    /// </summary>
    public bool CanFreshInstall =>
        (_purgeOlder
         || _action == SetupAction.Uninstall && _detect?.SameVersionInstalled == true
            && _host.RequestedAction != SetupAction.Uninstall)
        && _outcome?.Success == true
        && !_host.Silent;
}
