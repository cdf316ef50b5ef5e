/*
 * Drives a multi-page setup wizard that installs, upgrades, repairs or removes a product line.
 * Host notifications for detection, progress and completion are queued onto the UI dispatcher, and
 * each handler updates the bound state there. BuildFlow picks the ordered list of pages for the
 * run. Setting Page refreshes the step strip and the buttons, then runs that page's entry work,
 * such as validation, probes or checks. Next and Back walk that list, and RefreshTexts rebuilds
 * every localized string when the language changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using LanvoLix.Bootstrapper;
using LanvoLix.Core;
using LanvoLix.Services;

namespace LanvoLix.ViewModels;

public sealed partial class MainViewModel : Observable
{
    private readonly IInstallerHost _host;
    private readonly Dispatcher _ui;
    private readonly FeatureManifest _features;
    /// <summary>
    /// Holds the 64-bit and 32-bit Program Files paths, in that order, as reported by the OS.
    /// </summary>
    private readonly string?[] _programFiles;

    // ---- installer state ----------------------------------------------
    private Page _page;
    private DetectResult? _detect;
    private SetupAction _action;
    private bool _applying;
    private ApplyOutcome? _outcome;
    private bool _confirmVisible;
    /// <summary>
    /// Pages of the current run in wizard order; Next, Back, the step strip and the button rules
    /// all index into this list.
    /// </summary>
    private List<Page> _flow = new();
    private bool _closing;
    private IReadOnlyList<PortSpec> _ports = PortMap.Defaults;
    private IReadOnlyList<PortSpec>? _suggested;
    private IReadOnlyList<PortSpec>? _acceptedBlock;
    private bool _stoppingAltelor;
    private MaintenanceChoice _maint;
    private bool _welcomeRemove;
    private bool _freshPending;
    private bool _purgeOlder;
    private PurgePreview? _purgePreview;
    private bool _purgePreviewRunning;
    private RemovalScope _scope;
    private PurgeRequest? _purge;
    private PurgeResult? _purgeResult;
    /// <summary>
    /// Counter kept alongside the purge preview state.
    /// </summary>
    private int _previewGen;
    /// <summary>
    /// Set together with the location check that ValidateLocation runs on entering the Location
    /// page and on every text refresh.
    /// </summary>
    public string LocationMessage { get; private set; } = "";
    public string LocationFree { get; private set; } = "";
    private string _installFolder;
    private string? _restoreZip;
    public ObservableCollection<SummaryRow> RestoreRows { get; } = new();
    public ObservableCollection<string> RestoreNotes { get; } = new();
    private string? _restoreErrorKey;
    private string? _restoreErrorArg;
    private string _password = "";
    private DbState _dbState;
    private DbResult? _dbResult;
    private bool _dbResultFromExisting;
    private string? _dbTestedPassword;
    /// <summary>
    /// Starts as Running until the database probe reports otherwise.
    /// </summary>
    public SvcState PgService { get; private set; } = SvcState.Running;
    public string DbMessage { get; private set; } = "";
    public CheckLevel DbLevel { get; private set; } = CheckLevel.Info;
    private bool _showPassword;
    private (string Path, string? Ver)? _node;
    private bool? _restoreExists;
    private bool _typical = true;
    public ObservableCollection<DriverItem> Drivers { get; } = new();
    public string TotalText { get; private set; } = "";
    public string FreeText { get; private set; } = "";
    public string AfterText { get; private set; } = "";
    public string SelectedCountText { get; private set; } = "";
    public ObservableCollection<CheckItem> Checks { get; } = new();
    public string ChecksSummary { get; private set; } = "";
    /// <summary>
    /// Starts at 5 before any other value is set.
    /// </summary>
    public int StopMinutes { get; private set; } = 5;
    private bool _stopAck;
    private bool _cancelling;
    private InstallStep? _step;
    private bool _elevating;
    public ObservableCollection<SummaryRow> Summary { get; } = new();
    public ObservableCollection<string> Warnings { get; } = new();
    public string ProgressStep { get; private set; } = "";
    public string ProgressDetail { get; private set; } = "";
    public ObservableCollection<StepItem> ProgressSteps { get; } = new();
    /// <summary>
    /// Background-priority timer bound to the UI dispatcher, so OnProgressTick runs on the UI
    /// thread every 400 ms.
    /// </summary>
    private readonly DispatcherTimer _progressTimer;
    private ProgressScenario _scenario;
    private readonly System.Diagnostics.Stopwatch _phaseClock = new();
    private double _phaseFraction;
    private int _msiNow;
    private int _msiAtPhase;
    private int _purgeLinesSeen;
    public string LiveLog { get; private set; } = "";
    private bool _showLog;
    public string FinishTitle { get; private set; } = "";
    public string FinishBody { get; private set; } = "";
    public ObservableCollection<SummaryRow> FinishNotes { get; } = new();
    private bool _openUi = true;
    private RemovalOptions? _removal;
    private bool _viaScript;
    public string FailTitle { get; private set; } = "";
    public string FailWhat { get; private set; } = "";
    public string FailWhy { get; private set; } = "";
    public string FailState { get; private set; } = "";
    public string StartElapsed { get; private set; } = "";
    private bool _stoppedByUser;

    // ---- çağıran commands ---------------------------------------------
    public Command NextCommand { get; }
    public Command BackCommand { get; }
    public Command CancelCommand { get; }
    public Command ConfirmYesCommand { get; }
    public Command ConfirmNoCommand { get; }
    public Command BrowseFolderCommand { get; }
    public Command ChooseBackupCommand { get; }
    public Command ClearBackupCommand { get; }
    public Command TestDbCommand { get; }
    public Command RecheckDbCommand { get; }
    public Command RecheckCommand { get; }
    public Command SelectAllCommand { get; }
    public Command SelectNoneCommand { get; }
    public Command OpenLogCommand { get; }
    public Command OpenLogFolderCommand { get; }
    public Command OpenBrowserCommand { get; }
    public Command SetLangCommand { get; }
    public Command OpenBackupCommand { get; }
    public Command FreshInstallCommand { get; }
    // duraklama & sonuç ekranı
    private int _pausedRunIdx = -1;
    public string PausedError { get; private set; } = "";
    public string PausedStep { get; private set; } = "";
    public string PausedWarn { get; private set; } = "";
    public string PausedNote { get; private set; } = "";
    public string PausedLog { get; private set; } = "";
    public Command ContinueAfterErrorCommand { get; }
    public Command StopAfterErrorCommand { get; }
    private bool _selfUnreg;
    private bool _selfUnregApplying;
    private bool _resuming;
    private List<RemovalRun> _purgeRuns = new();
    private ApplyOutcome? _scriptOutcome;
    private PurgeError? _pausedError;
    private int _purgeRunIdx;

    public string Version => _host.BundleVersion;
    public string Line { get; }
    public string ServiceName => ProductLine.ServiceName(Line);
    public IReadOnlyList<InstalledLine> OtherLines { get; private set; }
    public string? LegacyDir { get; private set; }
    public string BandVersion => L.F("BandVersion", Version);
    public bool IsPreview => _host.IsPreview;

    public event Action<int>? CloseRequested;

    public Loc L { get; } = new();
    public ObservableCollection<StepItem> Steps { get; } = new();
    public string NextText { get; private set; } = "";
    public bool ButtonsVisible { get; private set; } = true;
    public string ConfirmText { get; private set; } = "";
    public string WelcomeStatus { get; private set; } = "";
    public string StopAltelorStatus { get; private set; } = "";
    public ObservableCollection<RemovalItem> RemovalItems { get; } = new();
    private readonly HashSet<string> _previewFailedIds = new(StringComparer.Ordinal);
    private string _purgeConfirm = "";
    public string PurgeDir { get; private set; } = "";
    public string PurgeBackupInfo { get; private set; } = "";
    public ObservableCollection<ProjectPick> PurgeProjects { get; } = new();
    public string PurgeProjectsNote { get; private set; } = "";
    public string PurgeProtectedNote { get; private set; } = "";
    public ObservableCollection<string> PurgeDbs { get; } = new();
    public string PurgeDbNote { get; private set; } = "";

    /// <summary>
    /// Wiring order matters: the host events are subscribed before BuildFlow, and the commands
    /// exist before the first RefreshTexts raises change notifications for them.
    /// </summary>
    public MainViewModel(IInstallerHost host, Dispatcher ui, FeatureManifest features)
    {
        _host = host;
        _ui = ui;
        _features = features;
        _programFiles = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        };
        // Takes the system drive's root, for example "C:\" from "C:\Windows\System32", and falls
        // back to "C:\" when no root is found; only its first two characters ("C:") are passed on
        // when a default folder is built.
        string drive = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        var ask = _host.GetVariable("AltelorLine");
        // The line comes from the AltelorLine variable when it is a valid line id, otherwise from
        // the bundle version, and "v15" is used when the version maps to no line.
        Line = ProductLine.IsLineId(ask) ? ask! : ProductLine.FromVersion(host.BundleVersion) ?? "v15";
        OtherLines = SystemProbe.InstalledLines().Where(l => l.Id != Line).ToList();
        LegacyDir = SystemProbe.LegacyInstallDir();
        PrevDir = SystemProbe.PreviousInstallDir(Line);
        // A previous install folder of this line wins; only without one is a default folder built,
        // using the other installed lines.
        _installFolder = PrevDir
                         ?? ProductLine.DefaultFolder(drive[..2], Line, OtherLines);
        // Each driver item calls OnDriversChanged when it changes, so size totals can be
        // recomputed from any selection.
        foreach (var d in _features.Drivers)
            Drivers.Add(new DriverItem { Id = d.Id, Bytes = d.Bytes, Changed = OnDriversChanged });
        // Host events may arrive on other threads, so each handler is queued through BeginInvoke
        // to run on the UI dispatcher instead.
        host.DetectCompleted += r => _ui.BeginInvoke(() => OnDetected(r));
        host.ProgressChanged += p => _ui.BeginInvoke(() => OnProgress(p));
        host.ApplyCompleted += o => _ui.BeginInvoke(() => OnApplied(o));
        NextCommand = new Command(_ => Next());
        BackCommand = new Command(_ => Back());
        CancelCommand = new Command(_ => AskCancel());
        ConfirmYesCommand = new Command(_ => ConfirmYes());
        AcceptPortsCommand = new Command(_ => AcceptPorts());
        // Stopping is offered only while something is running, no check is in progress and no stop
        // is already under way.
        StopAltelorCommand = new Command(
            _ => _ = StopAltelorAsync(),
            () => (AltelorRunning || AnyRunning) && !ChecksRunning && !_stoppingAltelor);
        ConfirmNoCommand = new Command(_ => ConfirmVisible = false);
        BrowseFolderCommand = new Command(_ => BrowseFolder());
        ChooseBackupCommand = new Command(_ => ChooseBackup());
        ClearBackupCommand = new Command(_ => SetBackup(null));
        TestDbCommand = new Command(_ => _ = TestDbAsync(), () => DbTestState != DbState.Testing);
        RecheckDbCommand = new Command(_ => _ = ProbeDbAsync());
        RecheckCommand = new Command(_ => _ = RunChecksAsync(), () => !ChecksRunning);
        SelectAllCommand = new Command(_ => SetAllDrivers(true));
        SelectNoneCommand = new Command(_ => SetAllDrivers(false));
        OpenLogCommand = new Command(_ => OpenPath(BestLog()));
        OpenLogFolderCommand = new Command(_ => OpenPath(Path.GetDirectoryName(BestLog())));
        OpenBrowserCommand = new Command(_ => OpenPath(UiUrl));
        // Any parameter other than the string "en", including null, selects Turkish.
        SetLangCommand = new Command(p => SetLanguage(p as string == "en" ? Loc.Lang.En : Loc.Lang.Tr));
        // Opens the backup folder from the purge result when there is one, otherwise the purge
        // folder.
        OpenBackupCommand = new Command(_ => OpenPath(_purgeResult?.BackupDir ?? PurgeDir));
        FreshInstallCommand = new Command(_ => ContinueFreshInstall());
        ContinueAfterErrorCommand = new Command(_ => ContinueAfterError(), () => PausedVisible && !_resuming);
        StopAfterErrorCommand = new Command(_ => StopAfterError(), () => PausedVisible && !_resuming);

        // Only the MODE variable is given here; when it yields a mode, its removal scope becomes
        // the starting scope.
        var mode = RemovalModes.FromVariables(host.GetVariable("MODE"), null, null, null, null, out _);
        if (mode is not null) _scope = mode.Scope;
        _progressTimer = new DispatcherTimer(DispatcherPriority.Background, ui) { Interval = TimeSpan.FromMilliseconds(400) };
        _progressTimer.Tick += (_, _) => OnProgressTick();
        // Any property change on the localizer triggers a full text refresh.
        L.PropertyChanged += (_, _) => RefreshTexts();
        BuildFlow();
        RefreshTexts();
    }

    public nint Hwnd { get; set; }

    public Page Page
    {
        get => _page;
        private set
        {
            // Set returns false when the value is unchanged, so reselecting the current page does
            // not repeat the entry work.
            if (!Set(ref _page, value, nameof(Page))) return;
            UpdateSteps();
            UpdateButtons();
            // Entry work runs last, after the step strip and buttons already show the new page.
            OnEnter(value);
        }
    }

    public bool IsTr => L.Current == Loc.Lang.Tr;
    public bool IsEn => L.Current == Loc.Lang.En;

    private void SetLanguage(Loc.Lang lang) => L.Current = lang;

    /// <summary>
    /// Rebuilds every culture-dependent string. Sections tied to a state (restore rows, summary,
    /// outcome, purge, paused, progress texts) are rebuilt only while that state applies.
    /// </summary>
    private void RefreshTexts()
    {
        foreach (var s in Steps) s.Title = L[StepKey(s.Page)];
        foreach (var d in Drivers)
        {
            var feature = _features.Drivers.First(x => x.Id == d.Id);
            // A lookup that returns the key itself counts as missing. The title then falls back to
            // the feature's own title, or to the driver id when that is empty, and a missing
            // description becomes empty.
            var title = L[d.Id + ".T"];
            d.Title = title != d.Id + ".T" ? title : string.IsNullOrEmpty(feature.Title) ? d.Id : feature.Title;
            var description = L[d.Id + ".D"];
            d.Description = description != d.Id + ".D" ? description : "";
            d.SizeText = SizeFormat.Format(d.Bytes, L.Culture);
        }
        foreach (var c in Checks) c.Refresh(L);
        RefreshRemovalTexts();
        RecomputeDrivers();
        ValidateLocation();
        if (RestoreSummary is not null || _restoreErrorKey != null) BuildRestoreRows();
        if (Page == Page.Ready) BuildSummary();
        UpdateDbTexts();
        UpdateWelcome();
        UpdateButtons();
        if (_outcome is not null) BuildOutcomeTexts();
        if (Page == Page.Uninstall) BuildPurgeTexts();
        if (PausedVisible) BuildPausedTexts();
        if (_applying) UpdateProgressTexts();
        // An empty property name tells WPF bindings that all properties changed, so every bound
        // text re-reads at once.
        Raise(string.Empty);
    }

    private static string StepKey(Page p) => p switch
    {
        Page.Welcome => "StepWelcome",
        Page.Maintenance => "StepMaintenance",
        Page.Location => "StepLocation",
        Page.Restore => "StepRestore",
        Page.Database => "StepDatabase",
        Page.Drivers => "StepDrivers",
        Page.Checks => "StepChecks",
        Page.Ready => "StepReady",
        Page.Uninstall => "StepUninstall",
        Page.Progress => "StepProgress",
        _ => "StepFinish",
    };

    /// <summary>
    /// Chooses the page list. An uninstall request gives three pages; an existing install
    /// (ShowExisting) gives Welcome and Maintenance followed by a list picked from the maintenance
    /// choice; otherwise a fresh install gives nine pages.
    /// </summary>
    private void BuildFlow()
    {
        if (_host.RequestedAction == SetupAction.Uninstall)
        {
            _action = SetupAction.Uninstall;
            _flow = new List<Page> { Page.Uninstall, Page.Progress, Page.Finish };
        }
        else if (ShowExisting)
        {
            bool same = _detect!.SameVersionInstalled;
            // Purging older lines runs removal pages; a same-version repair skips location,
            // restore, drivers and checks; a same-version modify keeps drivers and checks; a
            // different version goes through every setup page.
            List<Page> rest = _purgeOlder
                ? new List<Page> { Page.Uninstall, Page.Progress, Page.Finish }
                : same && _maint == MaintenanceChoice.Repair
                    ? new List<Page> { Page.Database, Page.Ready, Page.Progress, Page.Finish }
                    : same
                        ? new List<Page> { Page.Database, Page.Drivers, Page.Checks, Page.Ready, Page.Progress, Page.Finish }
                        : new List<Page> { Page.Location, Page.Restore, Page.Database, Page.Drivers, Page.Checks, Page.Ready, Page.Progress, Page.Finish };
            _flow = new List<Page> { Page.Welcome, Page.Maintenance }.Concat(rest).ToList();
        }
        else
        {
            _flow = new List<Page>
            {
                Page.Welcome, Page.Location, Page.Restore, Page.Database, Page.Drivers,
                Page.Checks, Page.Ready, Page.Progress, Page.Finish,
            };
        }
        Steps.Clear();
        foreach (var p in _flow) Steps.Add(new StepItem { Page = p, Title = L[StepKey(p)] });
        // When the current page is no longer in the new flow, the field is reset to the first page
        // directly, bypassing the Page setter, so no entry work runs. Starting and Failed lie
        // outside every flow and are kept.
        if (!_flow.Contains(_page) && _page != Page.Starting && _page != Page.Failed) _page = _flow[0];
        UpdateSteps();
        UpdateButtons();
    }

    /// <summary>
    /// Starting is shown as the Finish step and Failed as the Progress step, because neither has a
    /// step of its own. For a page outside the flow IndexOf gives -1, and every step becomes
    /// Future.
    /// </summary>
    private void UpdateSteps()
    {
        var shown = _page == Page.Starting ? Page.Finish : _page == Page.Failed ? Page.Progress : _page;
        int current = _flow.IndexOf(shown);
        for (int i = 0; i < Steps.Count; i++)
        {
            // Example with flow Welcome, Location, Restore: on Location, Welcome is Done, Location
            // is Current and Restore is Future. The current step shows Error on Failed, Done after
            // a successful finish, and Busy while applying on Progress.
            Steps[i].State = i < current ? StepState.Done
                : i == current
                    ? _page == Page.Failed ? StepState.Error
                      : (_page == Page.Finish || _page == Page.Starting) && (_outcome?.Success ?? false) ? StepState.Done
                      : _page == Page.Progress && _applying ? StepState.Busy
                      : StepState.Current
                : StepState.Future;
        }
    }

    /// <summary>
    /// Ready and Uninstall start the apply instead of advancing. Finish either moves to Starting or
    /// closes. The terminal pages close.
    /// </summary>
    private void Next()
    {
        if (!NextEnabled) return;
        switch (_page)
        {
            case Page.Ready:
            case Page.Uninstall:
                StartApply();
                return;
            case Page.Finish:
                // Moving to Starting happens only when the user chose to open the UI, the outcome
                // succeeded and the run was not an uninstall.
                if (OpenUi && (_outcome?.Success ?? false) && _action != SetupAction.Uninstall)
                {
                    Page = Page.Starting;
                    return;
                }
                Close();
                return;
            case Page.Starting:
            case Page.Failed:
                Close();
                return;
            case Page.Maintenance:
                // The flow is rebuilt from the maintenance choice before advancing, so the next
                // page is looked up in the new list, where Maintenance is still the second page.
                BuildFlow();
                break;
        }
        int i = _flow.IndexOf(_page);
        // On the last page, or on a page outside the flow, nothing happens.
        if (i >= 0 && i + 1 < _flow.Count) Page = _flow[i + 1];
    }

    private void Back()
    {
        if (!BackVisible) return;
        int i = _flow.IndexOf(_page);
        if (i > 0) Page = _flow[i - 1];
    }

    /// <summary>
    /// The async probes and checks started here are not awaited; they report back through their own
    /// property updates.
    /// </summary>
    private void OnEnter(Page p)
    {
        switch (p)
        {
            case Page.Location:
                ValidateLocation();
                break;
            case Page.Database:
                ProbeDbAsync();
                break;
            case Page.Drivers:
                RecomputeDrivers();
                break;
            case Page.Checks:
                RunChecksAsync();
                break;
            case Page.Ready:
                BuildSummary();
                break;
            case Page.Uninstall:
                // When purging older lines, only selected removal items that are running count;
                // otherwise this line's service state decides.
                UninstallRunning = _purgeOlder
                    ? RemovalItems.Any(i => i.IsSelected && i.Running)
                    : SystemProbe.Service(ServiceName) == SvcState.Running;
                Raise(nameof(UninstallRunning));
                Raise(nameof(UninstallBody));
                LoadPurgePreviewAsync();
                break;
            case Page.Starting:
                PollReadyAsync();
                break;
        }
    }

    public bool NextEnabled { get; private set; }
    public bool BackVisible { get; private set; }
    public bool CancelVisible { get; private set; }

    /// <summary>
    /// Recomputes the button captions and the gating from the current page and state, then raises
    /// change notifications for all four properties.
    /// </summary>
    private void UpdateButtons()
    {
        NextText = _page switch
        {
            Page.Ready => L[_action switch
            {
                SetupAction.Modify => "Modify",
                SetupAction.Repair => "Repair",
                _ => IsUpgrade ? "Upgrade" : "Install",
            }],
            Page.Uninstall => L["Remove"],
            Page.Finish => L["Finish"],
            Page.Starting or Page.Failed => L["Close"],
            _ => L["Next"],
        };
        NextEnabled = _page switch
        {
            Page.Welcome => _detect is not null && NewerVersion == null,
            Page.Location => LocationOk,
            Page.Database => DbGate.CanContinue(
                                 _dbState == DbState.Testing,
                                 _dbState == DbState.Ok,
                                 Password.Length == 0,
                                 ExistingDb is not null,
                                 CanTestExisting) && NodeReady,
            Page.Restore => _restoreErrorKey == null,
            Page.Drivers => !NotEnoughSpace,
            Page.Checks => !ChecksRunning && !ChecksBlocked,
            Page.Ready => !NeedStopAck || StopAck,
            Page.Uninstall => PurgeReady,
            Page.Progress => false,
            _ => true,
        };
        // Back is hidden on the first page and on the Progress, Finish, Starting and Failed pages.
        BackVisible = _flow.IndexOf(_page) > 0
                      && _page != Page.Progress && _page != Page.Finish
                      && _page != Page.Starting && _page != Page.Failed;
        bool ended = _page == Page.Finish || _page == Page.Starting || _page == Page.Failed;
        // Cancel stays visible on Progress only while no purge request is set.
        CancelVisible = !ended && (_page != Page.Progress || _purge is null);
        Raise(nameof(NextText));
        Raise(nameof(NextEnabled));
        Raise(nameof(BackVisible));
        Raise(nameof(CancelVisible));
    }

    public bool ConfirmVisible
    {
        get => _confirmVisible;
        set => Set(ref _confirmVisible, value, nameof(ConfirmVisible));
    }

    /// <summary>
    /// The return value tells the window whether to close. The closing window always closes on a
    /// terminal page or once _closing is set; on any other page the cancel prompt is shown and
    /// closing is blocked.
    /// </summary>
    public bool OnWindowClosing()
    {
        if (_closing) return true;
        if (_page == Page.Finish || _page == Page.Starting || _page == Page.Failed)
        {
            Close();
            return true;
        }
        AskCancel();
        return false;
    }
}
