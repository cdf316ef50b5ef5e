/*
 * Runs the pre-install checks, builds the ready-page summary and starts the apply step.
 * RunChecksAsync first adds every CheckItem in a pending state, then probes disk, services,
 * database, Node.js, ports, antivirus, reboot and restore one by one. Between groups it yields to
 * the dispatcher. It then sorts the items by severity and publishes a summary level. BuildSummary
 * reads those same Checks to fill Warnings. StartApply resets all apply state, plans removal runs
 * for an interactive uninstall, then either runs the elevated purge script or passes BuildRequest
 * to the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using LanvoLix.Bootstrapper;
using LanvoLix.Core;
using LanvoLix.Services;

namespace LanvoLix.ViewModels;

public sealed partial class MainViewModel : Observable
{
    // —— Denetimler ————————————————————————————————————————————
    public async Task RunChecksAsync()
    {
        // ChecksRunning is set before the first await, so a second call made while checks are in
        // progress returns at once.
        if (ChecksRunning) return;
        ChecksRunning = true; Raise(nameof(ChecksRunning));
        ChecksSummary = L["ChkRunning"]; ChecksLevel = CheckLevel.Running;
        Raise(nameof(ChecksSummary)); Raise(nameof(ChecksLevel));
        UpdateButtons();
        // Every run rebuilds the list from empty, so items from an earlier run never carry over.
        Checks.Clear();

        // Hat çelişkisi.
        if (_action == SetupAction.Install && LegacyDir is not null &&
            ProductLine.LegacyClash(InstallFolder, LegacyDir))
        {
            // A folder clash alone is not enough; the block is only added when a legacy product is
            // actually detected.
            var (legacy, legacyVer) = SystemProbe.LegacyProduct();
            if (legacy)
                NewCheck().Update(CheckLevel.Block, l =>
                    (l.F("ChkLegacy", legacyVer), l.F("ChkLegacyClash", legacyVer, LegacyDir)), L);
        }

        // All rows are created up front, in this order, so the UI shows the full list as pending
        // before any probe runs. Creation order is the display order until the severity sort at
        // the end.
        var disk = NewCheck();
        var cache = NewCheck();
        var pg = NewCheck();
        var db = NewCheck();
        var node = NewCheck();
        var ports = NewCheck();
        var altelor = NewCheck();
        var av = NewCheck();
        var reboot = NewCheck();
        // The restore row exists only when both a restore zip and its parsed summary are present;
        // later steps test this for null.
        var restore = _restoreZip is not null && RestoreSummary is not null ? NewCheck() : null;
        var admin = NewCheck();

        var drive = TargetDrive;
        // Example: a system directory of C:\Windows\system32 gives the root "C:\", which is
        // trimmed to "C:". The fallback is used when no root can be found.
        string sysDrive = (Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\").TrimEnd('\\');
        Pending(disk, l => l.F("ChkDisk", drive));
        Pending(cache, l => l.F("ChkCache", sysDrive));
        Pending(pg, l => l["ChkPgService"]);
        Pending(db, l => l["ChkDb"]);
        Pending(node, l => l["ChkNode"]);
        Pending(ports, l => l["ChkPorts"]);
        Pending(altelor, l => l["ChkAltelor"]);
        Pending(av, l => l["ChkAv"]);
        Pending(reboot, l => l["ChkReboot"]);
        Pending(admin, l => l["ChkAdmin"]);
        if (restore is not null) Pending(restore, l => l["ChkRestore"]);

        // Yielding at Background priority lets the pending rows render before the synchronous
        // probes run.
        await Dispatcher.Yield(DispatcherPriority.Background);

        // 1. Kurulum yeri.
        long need = _action == SetupAction.Uninstall ? 0 : RequiredBytes;
        // A null result means free space could not be read, which gives a warning instead of a
        // block.
        long? free = SystemProbe.FreeBytes(InstallFolder);
        // Example: need 2 GB and free 1 GB gives Block. For an uninstall need is 0, so the row
        // passes whenever free space is known.
        disk.Update(free is null ? CheckLevel.Warn : need > free ? CheckLevel.Block : CheckLevel.Ok, l =>
        {
            if (free is null) return (l.F("ChkDisk", drive), l["ChkDiskNoFs"]);
            if (need > free) return (l.F("ChkDisk", drive),
                l.F("ChkDiskFail", Sz(need, l), Sz(free.Value, l), drive));
            return (l.F("ChkDisk", drive), l.F("ChkDiskOk", Sz(need, l), Sz(free.Value, l)));
        }, L);

        // 2. Sistem diski.
        long reserve = _features.MsiBytes;
        // The data copy counts against the system drive only when the install drive is the system
        // drive. Example: reserve 300 MB and need 2 GB on C: with system drive C: give fastNeed
        // 2.3 GB; on D: fastNeed is just 300 MB.
        long dataCopy = string.Equals(sysDrive, drive, StringComparison.OrdinalIgnoreCase) ? need : 0;
        long fastNeed = reserve + dataCopy;
        // The trailing backslash turns "C:" back into a root path for the free-space query.
        long? sysFree = SystemProbe.FreeBytes(sysDrive + "\\");
        var sev = sysFree is null ? CheckLevel.Warn : fastNeed > sysFree ? CheckLevel.Block : CheckLevel.Ok;
        cache.Update(sev, l => (l.F("ChkCache", sysDrive),
            sysFree is null ? l.F("ChkCacheUnclear", Sz(fastNeed, l), sysDrive)
            : fastNeed > sysFree ? l.F("ChkCacheNo", Sz(reserve, l), Sz(dataCopy, l),
                                       Sz(sysFree.Value, l), sysDrive)
            : l.F("ChkCacheOk", Sz(fastNeed, l), Sz(sysFree.Value, l), sysDrive)), L);

        await Dispatcher.Yield(DispatcherPriority.Background);

        // 3. PostgreSQL hizmeti.
        var svc = SystemProbe.Service(SystemProbe.PgService);
        // Only a running service passes. A stopped service still blocks but gets its own message.
        pg.Update(svc == SvcState.Running ? CheckLevel.Ok : CheckLevel.Block, l => (l["ChkPgService"], svc switch
        {
            SvcState.Running => l.F("ChkPgRunning", SystemProbe.PgService),
            SvcState.Stopped => l["ChkPgStopped"],
            _ => l.F("ChkPgMissing", SystemProbe.PgService),
        }), L);
        // A download link is attached only when the service is neither running nor stopped, that
        // is, missing or in another state.
        if (svc is not (SvcState.Running or SvcState.Stopped))
        {
            var pre = Prereq.Pg(_features);
            pg.LinkUrl = pre.Url;
            pg.LinkText = L.F("LinkPg", pre.Version);
        }

        // 4. Veritabanı.
        if (_dbState == DbState.None && (Password?.Length > 0 || CanTestExisting) && svc == SvcState.Running)
            await TestDbAsync();
        // The database is tested here only if it is still untested, a password or existing
        // connection is available, and the service runs. Otherwise the state stays None and the
        // row shows an untested warning instead of a block.
        db.Update(
            _dbState == DbState.Ok ? CheckLevel.Ok : _dbState == DbState.Fail ? CheckLevel.Block : CheckLevel.Warn,
            _dbState == DbState.Ok ? l => (l["ChkDb"], l.F("ChkDbOk", Version, ServiceName)) :
            _dbState == DbState.Fail ? l => (l["ChkDb"], l.F("ChkDbFail", DbErrorText(_dbResult))) :
            l => (l["ChkDb"], l["ChkDbUntested"]),
            L);

        await Dispatcher.Yield(DispatcherPriority.Background);

        // 5. Node.js
        var nv = SystemProbe.Node();
        // A missing Node.js blocks the install and, like PostgreSQL, gets a download link built
        // from the prerequisite data.
        node.Update(nv is null ? CheckLevel.Block : CheckLevel.Ok,
            nv is null ? l => (l["ChkNode"], l["ChkNodeMissing"]) :
            l => (l["ChkNode"], l.F("ChkNodeOk", nv)),
            L);
        if (nv is null)
        {
            var pre = Prereq.Node(_features);
            node.LinkUrl = pre.Url;
            node.LinkText = L.F("LinkNode", pre.Version);
        }

        await Dispatcher.Yield(DispatcherPriority.Background);

        // 6. ALTELOR.
        var altelorSvc = SystemProbe.Service(ServiceName);
        // The process scan runs on the thread pool so the UI stays responsive.
        List<string> procs = await Task.Run(() => SystemProbe.RunningAltelorProcesses(InstallFolder, false));
        // ALTELOR counts as running if its service runs or any matching process is found.
        // StopMinutes is fixed at 5 and shown in both the row text and StopAckText.
        AltelorRunning = altelorSvc is SvcState.Running || procs.Count > 0;
        StopMinutes = 5;
        // The service/process wording is used only when no process names were found; otherwise the
        // names themselves are listed.
        string how = altelorSvc == SvcState.Running ? "ChkAltelorService" : "ChkAltelorProcess";
        string procList = string.Join(", ", procs);
        altelor.Update(AltelorRunning ? CheckLevel.Warn : CheckLevel.Ok,
            l => (l["ChkAltelor"], AltelorRunning
                ? l.F("ChkAltelorRunning", procs.Count > 0 ? procList : l[how], StopMinutes)
                : l["ChkAltelorNone"]), L);

        // 7. İstenen adresler.
        var busy = await Task.Run(SystemProbe.ListeningPorts);
        // Ports held by postgres or node count as ours and are not conflicts. Clashes with other
        // installs' ports block. Busy ports held by any other known owner warn; an unknown owner
        // "?" is ignored.
        var wanted = WantedPorts;
        var busyHits = PortMap.Busy(wanted, busy);
        var ours = busyHits.Where(b => b.Owner is "postgres" or "node" or "postgresql").ToList();
        var others = OtherInstallPorts();
        var lineClash = PortBlock.Clashes(wanted, others, new Dictionary<int, string>(), _ => true);
        var foreign = busyHits.Except(ours).Where(b => b.Owner != "?").ToList();
        // The ports passed to Suggest are every busy port except ours, so a suggested block avoids
        // ports held by other programs.
        var taken = busy.Where(kv => !ours.Any(o => o.Item1.Port == kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        // A new port block is suggested only when none has been accepted yet and a clash or
        // foreign holder exists; otherwise any earlier suggestion is cleared.
        _suggested = _acceptedBlock is null && (lineClash.Count > 0 || foreign.Count > 0)
            ? PortBlock.Suggest(others, taken) : null;
        ports.Update(lineClash.Count > 0 ? CheckLevel.Block : foreign.Count > 0 ? CheckLevel.Warn : CheckLevel.Ok,
            l => (l["ChkPorts"],
                lineClash.Count > 0 ? l.F("ChkPortsLine", string.Join(", ", lineClash.Select(c => c.Mine.Port)), string.Join(", ", lineClash.Select(c => c.Holder).Distinct()))
                : foreign.Count > 0 ? l.F("ChkPortsBusy", string.Join(", ", foreign.Select(f => f.Spec.Port)), string.Join(", ", foreign.Select(f => f.Owner).Distinct()))
                : ours.Count > 0 ? l.F("ChkPortsAltelor", string.Join("; ", ours.Select(f => $"{f.Spec.Port}→{f.Owner}")))
                : l.F("ChkPortsOk", string.Join(", ", wanted.Select(p => p.Port)))),
            L);
        // These depend on the _suggested field, which raises no change itself.
        Raise(nameof(HasPortSuggestion)); Raise(nameof(PortSuggestionText));

        // 8. Antivirüs / kapsam dışı bırakma.
        var avs = await Task.Run(SystemProbe.Antivirus);
        string exclude = Path.Combine(InstallFolder, "target", "release");
        // The antivirus row is always Info. It names the build output folder to exclude, whether
        // or not any products were found.
        av.Update(CheckLevel.Info, l => (l["ChkAv"], avs is { Count: > 0 }
            ? l.F("ChkAvFound", string.Join(", ", avs), exclude) : l.F("ChkAvUnknown", exclude)), L);

        // 9. Yeniden başlatma.
        bool rb = SystemProbe.RebootPending();
        reboot.Update(rb ? CheckLevel.Warn : CheckLevel.Ok,
            l => (l["ChkReboot"], rb ? l["ChkRebootPending"] : l["ChkRebootNone"]), L);

        // 10. Geri yükleme projesi çakışması.
        if (restore is not null)
        {
            var s = RestoreSummary!;
            // The project lookup uses the existing connection when the successful test came from
            // it. Otherwise it uses local postgres on 5432 with the entered password. If the
            // database test did not pass, no lookup is made and the row shows Info.
            PgUrl? target = _dbState == DbState.Ok
                ? _dbResultFromExisting ? ExistingDb! : new PgUrl("postgres", Password!, "localhost", 5432, "postgres")
                : null;
            _restoreExists = target is null ? null
                : await DbProbe.ProjectExistsAsync(target.Host, target.Port, target.User, target.Password, s.Slug);
            bool? exists = _restoreExists;
            restore.Update(exists is null ? CheckLevel.Info : exists == true ? CheckLevel.Warn : CheckLevel.Ok,
                l => (l["ChkRestore"],
                exists is null ? l["ChkRestoreUnknown"]
                : exists == true ? l.F("ChkRestoreExists", s.Slug) : l.F("ChkRestoreOk", s.Slug)), L);
        }

        // 11. Yönetici.
        admin.Update(CheckLevel.Info, l => (l["ChkAdmin"], l["ChkAdminInfo"]), L);

        // Cleared here but raised together with the other results below, once the summary values
        // are final.
        ChecksRunning = false;

        // Önem sırasına göre sırala.
        var ordered = Checks.OrderBy(c => c.Level switch { CheckLevel.Block => 0, CheckLevel.Warn => 1, _ => 2 }).ToList();
        for (int i = 0; i < ordered.Count; i++)
        {
            int from = Checks.IndexOf(ordered[i]);
            if (from != i) Checks.Move(from, i);
        }

        // Every blocking title is named in the summary, while warnings are only counted.
        int blocks = Checks.Count(c => c.Level == CheckLevel.Block);
        int warns = Checks.Count(c => c.Level == CheckLevel.Warn);
        ChecksBlocked = blocks > 0;
        ChecksSummary = blocks > 0 ? L.F("ChkSummaryBlock", blocks,
            string.Join(", ", Checks.Where(c => c.Level == CheckLevel.Block).Select(c => c.Title)))
            : warns > 0 ? L.F("ChkSummaryWarn", warns) : L["ChkSummaryOk"];
        ChecksLevel = blocks > 0 ? CheckLevel.Block : warns > 0 ? CheckLevel.Warn : CheckLevel.Ok;

        Raise(nameof(ChecksRunning)); Raise(nameof(ChecksBlocked));
        Raise(nameof(ChecksSummary)); Raise(nameof(ChecksLevel));
        Raise(nameof(AltelorRunning)); Raise(nameof(NeedStopAck)); Raise(nameof(StopAckText));
        UpdateButtons();
        CommandManagerInvalidate();

        // Adds the item to Checks at once, which fixes its display position before the sort.
        CheckItem NewCheck()
        {
            var item = new CheckItem();
            Checks.Add(item);
            return item;
        }

        // Shows a pending row: Running level, the given title and an empty detail.
        void Pending(CheckItem item, Func<Loc, string> title) =>
            item.Update(CheckLevel.Running, l => (title(l), ""), L);
    }

    /// <summary>
    /// Sizes are formatted with the localizer's culture, so they follow the UI language.
    /// </summary>
    private static string Sz(long b, Loc l) => SizeFormat.Format(b, l.Culture);

    // —— Özet ——————————————————————————————————————————————
    public bool NeedStopAck => AltelorRunning && _action != SetupAction.Uninstall;
    /// <summary>
    /// Set returns true only on a real change, so buttons refresh only then.
    /// </summary>
    public bool StopAck
    {
        get => _stopAck;
        set { if (Set(ref _stopAck, value)) UpdateButtons(); }
    }
    public string StopAckText => L.F("ReadyStopAck", StopMinutes);

    /// <summary>
    /// Builds the ready-page rows and copies the Warn and Block items from the last check run into
    /// Warnings.
    /// </summary>
    private void BuildSummary()
    {
        Summary.Clear();
        Summary.Add(new SummaryRow(L["ReadyAction"],
            _action switch
            {
                SetupAction.Modify => L.F("ReadyActModify", Version),
                SetupAction.Repair => L.F("ReadyActRepair", Version),
                _ when IsUpgrade => L.F("ReadyActUpgrade", _detect.OlderVersion, Version),
                _ => L.F("ReadyActFresh", Version),
            }, true));
        Summary.Add(new SummaryRow(L["ReadyLocation"], InstallFolder, false));
        // Repair has no driver selection or size rows.
        if (_action != SetupAction.Repair)
        {
            var picked = Drivers.Where(d => d.IsSelected).ToList();
            Summary.Add(new SummaryRow(L["ReadyDrivers"],
                picked.Count == Drivers.Count ? L.F("ReadyDriversAll", picked.Count) :
                picked.Count == 0 ? L["ReadyDriversNone"] :
                L.F("DrvSelected", picked.Count, Drivers.Count) + " — "
                + string.Join(", ", picked.Select(d => d.Title)), false));
            Summary.Add(new SummaryRow(L["ReadyTotal"], $"{TotalText}  ({FreeLabel} {FreeText})", false));
        }
        if (_action == SetupAction.Install)
        {
            // An empty password keeps the existing database. "Tested" is shown only when the test
            // passed with the entered password, not with an existing connection.
            Summary.Add(new SummaryRow(L["ReadyDb"],
                Password!.Length == 0 ? L["ReadyDbKeep"] :
                _dbState == DbState.Ok && !_dbResultFromExisting ? L["ReadyDbTested"] : L["ReadyDbUntested"], false));
            Summary.Add(new SummaryRow(L["ReadyBackup"],
                RestoreSummary is null ? L["ReadyBackupNone"] :
                $"{RestoreSummary.ProjectName} ({RestoreSummary.Slug}) — {Path.GetFileName(_restoreZip)}", false));
            Summary.Add(new SummaryRow(L["ReadyService"], L["ReadyServiceText"], false));
        }
        Warnings.Clear();
        foreach (var c in Checks.Where(c => c.Level is CheckLevel.Warn or CheckLevel.Block))
            Warnings.Add($"{c.Title}: {c.Detail}");
        Raise(nameof(NeedStopAck)); Raise(nameof(StopAckText));
        UpdateButtons();
    }

    // —— İlerleme ————————————————————————————————————————
    public int ProgressPercent { get; private set; }
    public string ProgressTitle => L[_action switch
    {
        SetupAction.Modify => "ProgTitleModify",
        SetupAction.Uninstall => "ProgTitleUninstall",
        _ => "ProgTitleInstall",
    }];
    public bool Cancelling
    {
        get => _cancelling;
        private set { if (Set(ref _cancelling, value)) UpdateProgressTexts(); }
    }
    public bool ShowLog { get => _showLog; set => Set(ref _showLog, value); }

    // —— Kurulum ——————————————————————————————————————————————
    private InstallRequest BuildRequest()
    {
        // An empty password becomes null. The restore zip is sent only for an install with a
        // parsed summary. A typical install takes every driver id, otherwise the selected ids,
        // compared case-insensitively. UI port, purge and removal options depend on whether the
        // action is an uninstall.
        return new(_action, InstallFolder.Trim(), Password is { Length: > 0 } ? Password : null,
            _action == SetupAction.Install && RestoreSummary is not null ? _restoreZip : null,
            (Typical && _action == SetupAction.Install
                ? Drivers.Select(d => d.Id) : SelectedIds).ToHashSet(StringComparer.OrdinalIgnoreCase),
            _acceptedBlock is null ? null : PortBlock.ToPortSet(_acceptedBlock),
            _action == SetupAction.Uninstall ? null : UiPort,
            _action == SetupAction.Uninstall ? _purge : null,
            _action == SetupAction.Uninstall ? _removal : null);
    }

    private void StartApply()
    {
        // Resets every apply flag and counter so a second apply inherits nothing from the first.
        _applying = true; _outcome = null; _purgeResult = null; _purgeLinesSeen = 0;
        _viaScript = _stoppedByUser = _selfUnreg = _selfUnregApplying = false;
        _scriptOutcome = null; _purgeRuns = new(); _purgeRunIdx = 0;
        ClearPaused();
        IReadOnlyList<RemovalTarget> targetsToRun = [];
        // Removal planning happens only for an interactive uninstall; silent and passive runs keep
        // whatever _purge and _removal already hold.
        if (_action == SetupAction.Uninstall && !_host.Silent && !_host.Passive)
        {
            // The default backup folder uses the system drive letter, such as "C:", and the
            // current time.
            if (PurgeDir.Length == 0)
                PurgeDir = PurgeRules.BackupDir((Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\").Substring(0, 2), DateTime.Now);
            _removal = new RemovalOptions(_scope, null, _scope != RemovalScope.Program, false);
            targetsToRun = SelectedTargets();
            // The script path is used when older copies are purged or the scope goes beyond the
            // program, and only if at least one target was selected.
            _viaScript = (_purgeOlder || _scope != RemovalScope.Program) && targetsToRun.Count > 0;
            _purge = _viaScript || _scope != RemovalScope.Program ? new PurgeRequest(PurgeDir!, _scope != RemovalScope.Program) : null;
            if (_viaScript) _purgeRuns = BuildRuns(targetsToRun);
        }
        _scenario = PhaseProgress.ScenarioFor(
            _action == SetupAction.Uninstall, _purge is not null, IsUpgrade,
            _action is SetupAction.Uninstall or SetupAction.Modify);
        ProgressPercent = 0; _step = InstallStep.Preparing; ProgressDetail = "";
        LiveLog = ""; _phaseFraction = 0; _msiNow = _msiAtPhase = 0; _phaseClock.Restart();
        ProgressSteps.Clear();
        Page = Page.Progress;
        UpdateProgressTexts(); Raise(nameof(ProgressTitle)); Raise(nameof(LiveLog));
        _progressTimer.Start();

        // In preview the script is never run and control goes to the host. Otherwise the script
        // task is started without awaiting it, and its result comes back through FinishScript.
        if (_viaScript && !_host.IsPreview)
        {
            _ = RunScriptAsync(false);
            return;
        }
        _host.Start(BuildRequest(), Hwnd);
    }

    /// <summary>
    /// Each selected target becomes one run with its own output folder under PurgeDir.
    /// </summary>
    private List<RemovalRun> BuildRuns(IReadOnlyList<RemovalTarget> targets)
        => targets.Select(t =>
        {
            var scope = _scope;
            IReadOnlyList<string>? projects = null;
            if (scope == RemovalScope.Backup)
            {
                var previewFailed = _previewFailedIds.Contains(t.Id);
                // With Backup scope, the listed slugs are used unless the preview failed for this
                // target and no projects are listed. If none are selected the run widens to Full.
                // If the preview failed with nothing listed, scope stays Backup with null
                // projects.
                if (!previewFailed || !PurgeProjects.All(p => p.TargetId != t.Id))
                {
                    projects = [.. PurgeProjects.Where(p => p.TargetId == t.Id && p.IsSelected).Select(p => p.Slug)];
                    if (projects.Count == 0) scope = RemovalScope.Full;
                }
            }
            return new RemovalRun(t, PurgeRules.RunDir(PurgeDir!, t.Id), scope, projects);
        }).ToList();

    // —— Duraklatılmış kaldırma ——————————————————————————————————————————
    public bool PausedVisible { get; private set; }

    /// <summary>
    /// Hides the paused panel, clears the paused error and run index (-1 means none), and refreshes
    /// command states.
    /// </summary>
    private void ClearPaused()
    {
        PausedVisible = false;
        _pausedError = null; _pausedRunIdx = -1; PausedNote = "";
        Raise(nameof(PausedVisible)); Raise(nameof(PausedNote));
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task RunScriptAsync(bool resume)
    {
        // On resume the step is left null, so the current step display is not reset to Preparing.
        OnProgress(new ProgressInfo(0, resume ? null : InstallStep.Preparing, null, true));
        int code = await PurgeService.RunTargetsElevatedAsync(_purgeRuns, resume, resume,
            _host.GetVariable("WixBundleProviderKey"), _host.Log);
        _resuming = _elevating = false; OnProgressTick();
        // The script signals a pause with its own exit code; the run is then shown as paused
        // instead of finished.
        if (code == PurgeState.PausedExitCode) { EnterPaused(); return; }
        // 1223 is the Windows cancelled code returned when elevation is declined. On resume this
        // keeps the paused panel with a note and stops the timer instead of ending the run.
        if (code == 1223 && resume)                       // Devam'da vazgeçtiyse
        {
            PausedNote = L["UnPauseUac"];
            PausedVisible = true;
            _progressTimer.Stop();
            Raise(nameof(PausedNote)); Raise(nameof(PausedVisible));
            CommandManager.InvalidateRequerySuggested();
            UpdateProgressTexts();
            return;
        }
        bool ok = code == 0;
        // A first-run cancellation is reported as cancelled with HRESULT 0x800704C7, the HRESULT
        // form of 1223. An exit code of -1 names the script as the failure source.
        FinishScript(new ApplyOutcome(ok, code == 1223, code == 1223 ? unchecked((int)0x800704C7) : code,
            ok ? null : code == -1 ? "msi-kaldir.ps1" : null, null, false, false));
    }

    private void FinishScript(ApplyOutcome outcome)
    {
        // Aynı sürümün kaydı kaldırıldıysa yeniden algıla. (Önizleme bu dalı hiç uygulamıyor.)
        if (!_host.IsPreview && _detect?.SameVersionInstalled == true &&
            SystemProbe.InstalledProduct(ProductLine.UpgradeCodeFor(Line)) is null)
        {
            _scriptOutcome = outcome; _selfUnreg = true;
            _host.Detect(Hwnd);
            return;
        }
        OnApplied(outcome);
    }

    private PurgeState? StateOf(RemovalRun run)
    {
        try
        {
            // Reads only the end of the run's state file and normalizes CRLF before splitting into
            // lines. A missing tail or any read or parse exception yields null.
            string? tail = LogTail.ReadTail(Path.Combine(run.Out, PurgeState.FileName));
            return tail is null ? null : PurgeState.Parse(tail.Replace("\r\n", "\n").Split('\n'));
        }
        catch { return null; }
    }
}
