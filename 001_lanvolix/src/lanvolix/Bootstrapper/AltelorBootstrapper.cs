/*
 * Drives the Burn engine for the installer wizard. OnStartup reads the launch command into flags,
 * and Run hands control to App.RunWizard, then quits the engine with the wizard's exit code.
 * During detection, the callbacks collect whether this MSI is present, the highest older and newer
 * related versions, the older bundle ids and the locally installed features, and OnDetectComplete
 * publishes them as one DetectResult. Start writes the request into engine variables and plans;
 * the plan callbacks choose feature and bundle states, OnPlanComplete starts Apply, and the cache
 * and execute callbacks turn engine progress into ProgressChanged events. Cancel only sets a flag
 * that later callbacks pass back to the engine, and OnApplyComplete reports the outcome together
 * with the first recorded error.
 */
using System.Globalization;
using WixToolset.BootstrapperApplicationApi;
using LanvoLix.Core;

namespace LanvoLix.Bootstrapper;

/// <summary>
/// ALTELOR kurulumunun WiX tabanli arka ucu: algilama, ozellik/surucu secimli plan, kilitli dosya, eski surum yukseltme ve
/// ilerleme.
/// </summary>
public sealed class AltelorBootstrapper : BootstrapperApplication, IInstallerHost
{
    public const string MsiPackageId = "AltelorMsi";

    /// <summary>
    /// Holds the feature ids the main MSI reports as installed locally. The set is cleared at each
    /// detection start and copied when published.
    /// </summary>
    private readonly HashSet<string> _installedFeatures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the product codes of upgrade-related bundles older than this bundle.
    /// OnPlanRelatedBundle uses this set to keep those bundles from running.
    /// </summary>
    private readonly HashSet<string> _olderBundles = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _unknownArgs = new();
    private IBootstrapperCommand? _command;
    private InstallRequest? _request;
    /// <summary>
    /// Cancel sets this flag and each progress or message callback reads it and passes it back to
    /// the engine. It is volatile so that a write made on another thread is seen.
    /// </summary>
    private volatile bool _cancel;
    /// <summary>
    /// True when the main MSI package is detected as already present.
    /// </summary>
    private bool _same;
    /// <summary>
    /// _older and _newer hold the highest older and newer related versions. _olderProduct holds the
    /// product code of the highest older major-upgrade MSI.
    /// </summary>
    private string? _older, _newer, _olderProduct;
    /// <summary>
    /// Hold the first non-blank error message and its package; later errors are only logged.
    /// </summary>
    private string? _errorMessage, _errorPackage;
    /// <summary>
    /// _caching is true between cache begin and cache complete, so an error can be tagged as raised
    /// while caching.
    /// </summary>
    private bool _caching, _errorWhileCaching;
    /// <summary>
    /// The last overall percent and step, reused by events that only carry a package-level or cache
    /// fraction.
    /// </summary>
    private int _lastPercent;
    private InstallStep? _lastStep;
    /// <summary>
    /// The MSI log path, refreshed at apply begin and at package begin; it keeps its previous value
    /// when the variable is missing at package begin.
    /// </summary>
    private volatile string? _packageLog;
    private nint _hwnd;

    public event Action<DetectResult>? DetectCompleted;
    public event Action<ProgressInfo>? ProgressChanged;
    public event Action<ApplyOutcome>? ApplyCompleted;

    public SetupAction? RequestedAction { get; private set; }

    public bool HelpRequested { get; private set; }

    public bool Silent { get; private set; }

    public bool Passive { get; private set; }

    public bool IsPreview => false;

    public string? ScreenshotDir { get; private set; }

    /// <summary>
    /// Yields an empty string, not null, when the engine has no bundle log variable.
    /// </summary>
    public string LogPath => SafeVar("WixBundleLog") ?? "";

    public string? PackageLogPath => _packageLog ?? SafeVar("WixBundleLog_AltelorMsi");

    public string? GetVariable(string name) => SafeVar(name);

    private string? SafeVar(string name)
    {
        // Any engine exception while reading becomes null, so a missing variable and an unreadable
        // one look the same to callers.
        try { return engine.ContainsVariable(name) ? engine.GetVariableString(name) : null; } catch { return null; }
    }

    protected override void OnCreate(CreateEventArgs args)
    {
        base.OnCreate(args);
        // Kept for OnStartup, which reads the display mode, the action and the command line from
        // it.
        _command = args.Command;
    }

    protected override void OnStartup(StartupEventArgs args)
    {
        var command = _command!;
        BundleVersion = engine.GetVariableVersion("WixBundleVersion");

        // Display modes None and Embedded both count as silent; Passive is tracked separately.
        Silent = command.Display is Display.None or Display.Embedded;
        Passive = command.Display == Display.Passive;
        HelpRequested = command.Action == LaunchAction.Help;
        // UnsafeUninstall is shown to the wizard as a normal uninstall. Install and any other
        // action map to null, which leaves the choice to the wizard.
        RequestedAction = command.Action switch
        {
            LaunchAction.Uninstall or LaunchAction.UnsafeUninstall => SetupAction.Uninstall,
            LaunchAction.Repair => SetupAction.Repair,
            LaunchAction.Modify => SetupAction.Modify,
            _ => null,
        };

        try
        {
            var data = new BootstrapperApplicationData();
            var cmd = command.ParseCommandLine();
            // Lets name=value command-line pairs override the bundle's overridable variables
            // before detection runs.
            cmd.SetOverridableVariables(data.Bundle.OverridableVariables, engine);
            foreach (var unknown in cmd.UnknownCommandLineArgs)
            {
                _unknownArgs.Add(unknown);
                // Leading dashes and slashes are stripped, so -screenshots=, /screenshots= and
                // screenshots= all work. For example, /screenshots="C:\shots" sets C:\shots.
                var name = unknown.TrimStart('-', '/');
                if (name.StartsWith("screenshots=", StringComparison.OrdinalIgnoreCase))
                    ScreenshotDir = name["screenshots=".Length..].Trim('"');
            }
        }
        catch (Exception ex)
        {
            // A parse failure is only logged; startup continues with the flags already read from
            // the command.
            Log("komut satiri cozulemedi: " + ex.Message);
        }

        Log($"ALTELOR kurulum arayuzu: surum {BundleVersion}, eylem {command.Action}, gorunum {command.Display}");
        base.OnStartup(args);
    }

    protected override void Run()
    {
        // Blocks until the wizard closes, and the wizard's exit code becomes the engine's exit
        // code.
        var exitCode = App.RunWizard(this);
        engine.Quit(exitCode);
    }

    public void Detect(nint hwnd) => engine.Detect(hwnd);

    public void Start(InstallRequest request, nint hwnd)
    {
        // Earlier cancel and error state is reset so a retried run does not report the previous
        // run's error.
        _request = request;
        _hwnd = hwnd;
        _cancel = false;
        _errorMessage = _errorPackage = null;
        _errorWhileCaching = false;

        // Every variable is written, even when empty, so a value from an earlier Start cannot leak
        // into this plan. The false argument stores the value as unformatted.
        engine.SetVariableString("INSTALLFOLDER", request.InstallFolder, false);
        engine.SetVariableString("PGPASS", request.PgPassword ?? "", false);
        engine.SetVariableString("RESTOREZIP", request.RestoreZip ?? "", false);
        engine.SetVariableString("PORTSET", request.PortSet ?? "", false);
        // The port is written with invariant culture, so no locale formatting reaches the MSI; a
        // null port gives an empty string.
        engine.SetVariableString("UIPORT", request.UiPort?.ToString(CultureInfo.InvariantCulture) ?? "", false);
        if (!string.IsNullOrEmpty(request.PortSet)) Log("port blogu: " + request.PortSet);

        // Kaldirma ilkeleri MSI'a gecirilir: veri silme ve yedek konumu.
        var purge = request.Action == SetupAction.Uninstall ? request.Purge : null;
        // Both policies are null unless the action is Uninstall, so every variable below ends up
        // empty for the other actions.
        var removal = request.Action == SetupAction.Uninstall ? request.Removal : null;
        var scope = "";
        var projects = "";
        var purgeEarly = "";
        var purgeDb = "";
        // A purge removal with Backup scope and no database drop only sets PURGE=1. Any other
        // purge removal passes MODE, plus PROJECTS for Backup scope. Without a purge-type removal,
        // PURGE=1 is set and PURGEDB follows DropDatabases. For example, Backup scope with
        // DropDatabases gives MODE=ScopeArg and PROJECTS=ProjectsArg, with PURGE left empty.
        if (purge is not null && removal is not null && removal.IsPurge)
        {
            if (removal.Scope == RemovalScope.Backup && !removal.DropDatabases)
                purgeEarly = "1";
            else { scope = removal.ScopeArg; projects = removal.Scope == RemovalScope.Backup ? removal.ProjectsArg : ""; }
        }
        else if (purge is not null)
        {
            purgeEarly = "1";
            purgeDb = purge.DropDatabases ? "1" : "";
        }
        engine.SetVariableString("MODE", scope, false);
        engine.SetVariableString("PROJECTS", projects, false);
        // Set to 1 only for an uninstall that has purge options and whose removal policy asks to
        // continue on error.
        engine.SetVariableString("CONTINUEONERROR", removal?.ContinueOnError == true && purge is not null ? "1" : "", false);
        engine.SetVariableString("PURGE", purgeEarly, false);
        engine.SetVariableString("PURGEDB", purgeDb, false);
        engine.SetVariableString("PURGEDIR", purge?.BackupDir ?? "", false);
        if (purge is not null)
            Log($"kaldirma: kapsam {(scope.Length > 0 ? scope : "eski PURGE")}, projeler {(projects.Length > 0 ? projects : "tumu")}, yedek/gunluk {purge.BackupDir}, " +
                $"veritabani {(purge.DropDatabases ? "silinecek" : "kalacak")}{(removal?.ContinueOnError == true ? ", hatada devam" : "")}");
        Log($"plan: {request.Action}, yer {request.InstallFolder}, surucu {request.Drivers.Count}, yedek {(string.IsNullOrEmpty(request.RestoreZip) ? "yok" : request.RestoreZip)}, sifre {(string.IsNullOrEmpty(request.PgPassword) ? "yok" : "var")}");
        // Uninstall is planned as UnsafeUninstall, and anything other than uninstall, repair or
        // modify is planned as Install. The plan callbacks follow, then OnPlanComplete.
        engine.Plan(request.Action switch
        {
            SetupAction.Uninstall => LaunchAction.UnsafeUninstall,
            SetupAction.Repair => LaunchAction.Repair,
            SetupAction.Modify => LaunchAction.Modify,
            _ => LaunchAction.Install,
        });
    }

    /// <summary>
    /// Only raises the flag; the engine sees it at the next progress, cache or MSI message
    /// callback.
    /// </summary>
    public void Cancel() => _cancel = true;

    public void Quit(int exitCode)
    {
    }

    /// <summary>Bootstrapper penceresi gorunmeden once acilan Burn acilis ekranini kapatir.</summary>
    public void CloseSplash()
    {
        try { engine.CloseSplashScreen(); } catch { /* gorunur olmayabilir */ }
    }

    public void Log(string message)
    {
        // Logging failures are swallowed so that a log call never breaks an engine callback.
        try { engine.Log(WixToolset.BootstrapperApplicationApi.LogLevel.Standard, "ALTELOR: " + message); }
        catch { }
    }

    protected override void OnDetectBegin(DetectBeginEventArgs args)
    {
        base.OnDetectBegin(args);
        // Clears the previous detection's results so a repeated Detect starts from nothing.
        _same = false;
        _older = _newer = _olderProduct = null;
        _installedFeatures.Clear();
        _olderBundles.Clear();
    }

    protected override void OnDetectRelatedMsiPackage(DetectRelatedMsiPackageEventArgs args)
    {
        base.OnDetectRelatedMsiPackage(args);
        // Only products related to the main MSI package are counted.
        if (args.PackageId != MsiPackageId) return;
        Log($"ilgili MSI: {args.ProductCode} {args.Version} ({args.Operation})");
        if (args.Operation == RelatedOperation.MajorUpgrade)
        {
            // The product code follows the highest major-upgrade version, and it is replaced on an
            // equal or higher version. For example, 1.2 then 1.4 keeps the 1.4 code, and 1.4 then
            // 1.2 also keeps the 1.4 code.
            if (_older is null || engine.CompareVersions(args.Version, _older) >= 0) _olderProduct = args.ProductCode;
            _older = Max(_older, args.Version);
        }
        else if (args.Operation == RelatedOperation.Downgrade)
            _newer = Max(_newer, args.Version);
    }

    protected override void OnDetectRelatedBundle(DetectRelatedBundleEventArgs args)
    {
        base.OnDetectRelatedBundle(args);
        Log($"ilgili paket: {args.ProductCode} {args.Version} ({args.RelationType})");
        // Only upgrade relations count. A lower version is recorded as older and its id is kept
        // for planning, a higher one is recorded as newer, and an equal one is ignored.
        if (args.RelationType != RelationType.Upgrade) return;
        var comparison = engine.CompareVersions(args.Version, BundleVersion);
        if (comparison < 0) { _older = Max(_older, args.Version); _olderBundles.Add(args.ProductCode); }
        else if (comparison > 0) _newer = Max(_newer, args.Version);
    }

    protected override void OnDetectMsiFeature(DetectMsiFeatureEventArgs args)
    {
        base.OnDetectMsiFeature(args);
        // Only features of the main MSI in the Local state are recorded.
        if (args.PackageId == MsiPackageId && args.State == FeatureState.Local)
            _installedFeatures.Add(args.FeatureId);
    }

    protected override void OnDetectPackageComplete(DetectPackageCompleteEventArgs args)
    {
        base.OnDetectPackageComplete(args);
        if (args.PackageId == MsiPackageId)
            _same = args.State == PackageState.Present;
    }

    protected override void OnDetectComplete(DetectCompleteEventArgs args)
    {
        base.OnDetectComplete(args);
        Log($"algilama: ayni={_same} eski={_older ?? "-"} yeni={_newer ?? "-"} status=0x{args.Status:X8}");
        // The features are copied into a new set, so clearing the field on the next detection does
        // not alter a result already handed out.
        DetectCompleted?.Invoke(new DetectResult(_same, _older, _newer, new HashSet<string>(_installedFeatures, StringComparer.OrdinalIgnoreCase), _olderProduct));
    }

    protected override void OnPlanMsiFeature(PlanMsiFeatureEventArgs args)
    {
        base.OnPlanMsiFeature(args);
        // Without a request from Start, or for any other package, the engine's own feature choice
        // stands.
        if (_request is not { } request || args.PackageId != MsiPackageId) return;
        // For install and modify, features starting with Drv are installed only if they appear in
        // request.Drivers and are removed otherwise; all other features are installed. Repair and
        // uninstall keep the engine's states. For example, with Drivers {DrvModbus}, DrvModbus is
        // Local and DrvOpcUa is Absent.
        if (request.Action is SetupAction.Install or SetupAction.Modify)
        {
            if (args.FeatureId.StartsWith("Drv", StringComparison.Ordinal))
                args.State = request.Drivers.Contains(args.FeatureId) ? FeatureState.Local : FeatureState.Absent;
            else
                args.State = FeatureState.Local;
        }
    }

    protected override void OnPlanRelatedBundle(PlanRelatedBundleEventArgs args)
    {
        base.OnPlanRelatedBundle(args);
        // On uninstall, older bundles keep the state the engine planned.
        if (_request?.Action == SetupAction.Uninstall) return;
        // Older bundles found during detection are set to None, so install, repair and modify do
        // not run them.
        if (_olderBundles.Contains(args.BundleId))
        {
            Log($"eski paket calistirilmaz (kaydi MSI temizler): {args.BundleId} (oneri {args.RecommendedState})");
            args.State = RequestState.None;
        }
    }

    protected override void OnPlanComplete(PlanCompleteEventArgs args)
    {
        base.OnPlanComplete(args);
        // A negative status means planning failed: Apply is not started, and the wizard gets a
        // failed, not-cancelled outcome with that status.
        if (args.Status < 0)
        {
            Log($"plan basarisiz 0x{args.Status:X8}");
            ApplyCompleted?.Invoke(new ApplyOutcome(false, false, args.Status, null, null, false, false));
            return;
        }
        // Start only plans, so Apply begins here. An exception while starting it becomes a failed
        // outcome carrying its HResult and message.
        try { engine.Apply(_hwnd); }
        catch (Exception ex)
        {
            Log("uygulama baslatilamadi: " + ex.Message);
            ApplyCompleted?.Invoke(new ApplyOutcome(false, false, ex.HResult, ex.Message, null, false, false));
        }
    }

    protected override void OnApplyBegin(ApplyBeginEventArgs args)
    {
        base.OnApplyBegin(args);
        // Re-read here and again at MSI package begin, so PackageLogPath follows the engine's
        // current value.
        _packageLog = SafeVar("WixBundleLog_AltelorMsi");
        Report(0, InstallStep.Preparing);
    }

    protected override void OnExecutePackageBegin(ExecutePackageBeginEventArgs args)
    {
        base.OnExecutePackageBegin(args);
        if (args.PackageId == MsiPackageId)
            _packageLog = SafeVar("WixBundleLog_AltelorMsi") ?? _packageLog;
    }

    protected override void OnExecuteProgress(ExecuteProgressEventArgs args)
    {
        base.OnExecuteProgress(args);
        if (args.PackageId == MsiPackageId)
            ProgressChanged?.Invoke(new ProgressInfo(_lastPercent, _lastStep, null, false, null, Math.Clamp(args.ProgressPercentage, 0, 100)));
        // OR-ing keeps any cancel already set by the base handler and adds the wizard's request.
        args.Cancel |= _cancel;
    }

    protected override void OnElevateBegin(ElevateBeginEventArgs args)
    {
        base.OnElevateBegin(args);
        // The true flag marks elevation as in progress; OnElevateComplete sends the same state
        // with it cleared.
        ProgressChanged?.Invoke(new ProgressInfo(_lastPercent, _lastStep, null, true));
    }

    protected override void OnElevateComplete(ElevateCompleteEventArgs args)
    {
        base.OnElevateComplete(args);
        ProgressChanged?.Invoke(new ProgressInfo(_lastPercent, _lastStep, null, false));
    }

    protected override void OnCacheBegin(CacheBeginEventArgs args)
    {
        base.OnCacheBegin(args);
        // Marks caching so an error raised meanwhile is recorded as a caching error.
        _caching = true;
        Report(_lastPercent, InstallStep.Preparing);
        args.Cancel |= _cancel;
    }

    protected override void OnCacheComplete(CacheCompleteEventArgs args)
    {
        base.OnCacheComplete(args);
        _caching = false;
    }

    protected override void OnCacheAcquireProgress(CacheAcquireProgressEventArgs args)
    {
        base.OnCacheAcquireProgress(args);
        ReportCache(args.OverallPercentage, args.Progress, args.Total);
        args.Cancel |= _cancel;
    }

    protected override void OnCacheVerifyProgress(CacheVerifyProgressEventArgs args)
    {
        base.OnCacheVerifyProgress(args);
        ReportCache(args.OverallPercentage, args.Progress, args.Total);
        args.Cancel |= _cancel;
    }

    private void ReportCache(int overall, long progress, long total)
    {
        // The detail is in whole megabytes by integer division. The fraction is progress/total, or
        // the overall percent divided by 100 when the total is 0. For example, 52428800 of
        // 104857600 bytes gives "50 / 100 MB" and 0.5.
        var detail = total > 0 ? $"{progress / (1024 * 1024)} / {total / (1024 * 1024)} MB" : null;
        // Sets Preparing as the remembered step only if no step was reported yet; the event itself
        // always says Preparing.
        _lastStep ??= InstallStep.Preparing;
        ProgressChanged?.Invoke(new ProgressInfo(_lastPercent, InstallStep.Preparing, detail, false,
            total > 0 ? (double)progress / total : Math.Clamp(overall, 0, 100) / 100.0));
    }

    protected override void OnCachePayloadExtractProgress(CachePayloadExtractProgressEventArgs args)
    {
        base.OnCachePayloadExtractProgress(args);
        args.Cancel |= _cancel;
    }

    protected override void OnProgress(ProgressEventArgs args)
    {
        base.OnProgress(args);
        // Only stores the clamped overall percent, which is sent with the next step or package
        // progress event.
        _lastPercent = Math.Clamp(args.OverallPercentage, 0, 100);
        args.Cancel |= _cancel;
    }

    protected override void OnExecuteMsiMessage(ExecuteMsiMessageEventArgs args)
    {
        base.OnExecuteMsiMessage(args);
        if (args.MessageType == InstallMessage.ActionStart)
        {
            // Only ActionStart messages are mapped to wizard steps, and actions with no mapped
            // step leave the step unchanged.
            var step = MsiSteps.FromAction(MsiSteps.ParseActionName(args.Message, args.Data));
            if (step != null) Report(_lastPercent, step.Value);
        }
        // For MSI messages, cancellation is returned through the message result.
        if (_cancel) args.Result = WixToolset.BootstrapperApplicationApi.Result.Cancel;
    }

    protected override void OnExecuteFilesInUse(ExecuteFilesInUseEventArgs args)
    {
        base.OnExecuteFilesInUse(args);
        // Up to eight file names are logged, then Ignore lets the install continue while those
        // files are in use.
        Log("kullanimdaki dosyalar: " + string.Join(", ", args.Files.Take(8)));
        args.Result = WixToolset.BootstrapperApplicationApi.Result.Ignore;
    }

    protected override void OnError(WixToolset.BootstrapperApplicationApi.ErrorEventArgs args)
    {
        base.OnError(args);
        Log($"hata: tur {args.ErrorType}, paket {args.PackageId}, kod {args.ErrorCode}: {args.ErrorMessage}");
        // Only the first non-blank message is kept, together with its package and whether caching
        // was running at that moment.
        if (_errorMessage is null && !string.IsNullOrWhiteSpace(args.ErrorMessage))
        {
            _errorMessage = args.ErrorMessage.Trim();
            _errorPackage = args.PackageId;
            _errorWhileCaching = _caching;
        }
    }

    protected override void OnApplyComplete(ApplyCompleteEventArgs args)
    {
        base.OnApplyComplete(args);
        var success = args.Status >= 0;
        // Counts as cancelled if the wizard asked to cancel or the status is 0x80070642, but it is
        // reported as cancelled only when apply did not succeed.
        var cancelled = _cancel || args.Status == unchecked((int)0x80070642);
        Log($"uygulama bitti: 0x{args.Status:X8}, yeniden baslatma {args.Restart}");
        // The stored error message is dropped when the status is 0x800704c7. A restart is flagged
        // when it is either required or already initiated.
        ApplyCompleted?.Invoke(new ApplyOutcome(success,
            !success && cancelled,
            args.Status,
            args.Status == unchecked((int)0x800704c7) ? null : _errorMessage,
            _errorPackage,
            _errorWhileCaching,
            args.Restart is ApplyRestart.RestartRequired or ApplyRestart.RestartInitiated));
    }

    private void Report(int percent, InstallStep? step, string? detail = null)
    {
        // Clamps to 0..100 and keeps the previous step when step is null, so each event carries
        // the latest known step.
        _lastPercent = Math.Clamp(percent, 0, 100);
        if (step is not null) _lastStep = step;
        ProgressChanged?.Invoke(new ProgressInfo(_lastPercent, _lastStep, detail));
    }

    /// <summary>
    /// Returns the higher version, or b when a is null; on a tie the current value a is kept. For
    /// example, Max("1.2","1.4") gives "1.4" and Max(null,"1.0") gives "1.0".
    /// </summary>
    private string? Max(string? a, string b) => a is not null && engine.CompareVersions(b, a) <= 0 ? a : b;

    /// <summary>Burn paketinin surumu (WixBundleVersion degiskeninden okunur).</summary>
    public string BundleVersion { get; private set; } = "";
}
