/*
 * Handles what the setup wizard does once the host reports what is installed, and the choices that
 * follow: closing or cancelling, install folder and ports, maintenance mode, the list of removal
 * targets, the welcome choice and the purge scope. OnDetected picks an action from the detection
 * result and the host's requested action. It then reloads ports, rebuilds the removal items, the
 * page flow and the welcome text, and raises the properties that depend on them. The fields
 * _selfUnreg and _freshPending steer OnDetected into a different path when a detection follows an
 * unregistration or a clear install. Bool properties bound as radio buttons write into enum fields
 * through setters that raise dependent properties and rebuild the flow. Stopping running programs
 * goes through an elevated PowerShell script, after which running states and checks are refreshed.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using LanvoLix.Bootstrapper;
using LanvoLix.Core;
using LanvoLix.Services;

namespace LanvoLix.ViewModels;

/// <summary>Setup wizard view model.</summary>
public sealed partial class MainViewModel : Observable
{
    // --------------------------------------------------------------- window
    private void AskCancel()
    {
        // Does nothing while the cancel button is hidden; the prompt key depends on whether an
        // apply is under way, because ConfirmYes treats the two cases differently.
        if (!CancelVisible) return;
        ConfirmText = L[_applying ? "CancelAskApply" : "CancelAsk"];
        Raise("ConfirmText");
        ConfirmVisible = true;
    }

    /// <summary>
    /// During an apply, confirming only marks Cancelling and asks the host to cancel, leaving the
    /// window open for the outcome; otherwise it requests a close with 1602, the same code Close
    /// uses for a missing or cancelled outcome.
    /// </summary>
    private void ConfirmYes()
    {
        ConfirmVisible = false;
        if (_applying) { Cancelling = true; _host.Cancel(); return; }
        _closing = true;
        CloseRequested?.Invoke(1602);
    }

    private void Close()
    {
        _closing = true;
        // Exit code mapping: no outcome or a cancelled one gives 1602; success gives 0, or 3010
        // when a restart is required; any other failure passes Status through. E.g. Success with
        // RestartRequired closes with 3010.
        int code = _outcome is null ? 1602
            : _outcome.Success ? (_outcome.RestartRequired ? 3010 : 0)
            : _outcome.Cancelled ? 1602 : _outcome.Status;
        CloseRequested?.Invoke(code);
    }

    // --------------------------------------------------------------- location
    public bool Detected => _detect is not null;
    // True when an older version (not the same one) is installed.
    public bool IsUpgrade => _detect?.OlderVersion is not null && !_detect.SameVersionInstalled;
    /// <summary>Version of a newer installed product (downgrade); the setup does not downgrade.</summary>
    public string? NewerVersion => _detect?.NewerVersion;
    /// <summary>
    /// Set only by UpdateWelcome, alongside WelcomeStatus.
    /// </summary>
    public CheckLevel WelcomeLevel { get; private set; }

    /// <summary>
    /// Only forwards the window handle to the host; the result arrives as a DetectResult handled by
    /// OnDetected.
    /// </summary>
    public void StartDetect() => _host.Detect(Hwnd);

    private void OnDetected(DetectResult r)
    {
        // Unregistration pass: this detection, taken after the script side has run, decides
        // whether Burn's own uninstall still has to run.
        if (_selfUnreg)
        {
            _selfUnreg = false;
            _detect = r;
            if (r.SameVersionInstalled)
            {
                // The program still appears installed: Burn's uninstall is skipped;
                // rely on script side results.
                _host.Log("paket kaydi: program hala kurulu gorunuyor, Burn kaldirmasi atlandi");
                // The script outcome is used as the final result, so no Burn apply follows.
                OnApplied(_scriptOutcome);
                return;
            }
            _host.Log("paket kaydi: Burn kaldirmasi (program zaten kaldirildi)");
            // Marks the apply started below as the unregistration pass.
            _selfUnregApplying = true;
            // Uses the previous folder when known, else the chosen folder, trimmed; the string set
            // passed is empty and compares case-insensitively.
            _host.Start(new InstallRequest(SetupAction.Uninstall, (PrevDir ?? InstallFolder).Trim(), null, null,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase), null, null, null, null), Hwnd);
            return;
        }
        // Clear install path, taken only when the refreshed detection no longer sees the same
        // version.
        if (_freshPending && !r.SameVersionInstalled)
        {
            // Clear install: detection refreshed after purge — the installed surface is gone, so run it as a
            // fresh location/features/install flow (no older-version purge or complex flow to apply).
            _freshPending = false;
            _detect = r;
            _action = SetupAction.Install;
            _maint = MaintenanceChoice.Modify;
            // Every removal and purge field is reset so the fresh flow carries nothing over: purge
            // choices and results, recorded runs, scope back to Program and an empty confirmation
            // text.
            _purgeOlder = _welcomeRemove = false;
            _purge = null; _purgeResult = null; _outcome = null;
            _purgeRuns.Clear(); _scope = RemovalScope.Program; _purgeConfirm = "";
            // All drivers selected with Typical on, as for a first install.
            foreach (var d in Drivers) d.IsSelected = true;
            Typical = true;
            LoadPorts();
            BuildRemovalItems();
            BuildFlow();
            UpdateWelcome();
            // An empty property name is conventionally read by bindings as every property,
            // covering the many derived values that depend on the reset fields.
            Raise(string.Empty);
            UpdateButtons();
            Page = Page.Location;
            return;
        }
        if (_freshPending)
        {
            // The clear uninstall was cancelled or failed to remove everything; stay in maintenance so the
            // user keeps a consistent installed view instead of a half-wiped fresh install surface.
            _host.Log("temiz kurulum: surum hala kurulu gorunuyor, bakim sayfasina donuluyor");
        }
        // Cleared on both remaining paths, so a later detection takes the normal route.
        _freshPending = false;
        _detect = r;
        // Starters choose the action explicitly. Same-version is still valid for
        // modify/repair, but must not be inferred as modify when another action was requested.
        if (r.SameVersionInstalled && (_host.RequestedAction is null or SetupAction.Modify))
        {
            // Same version installed with no action or Modify requested: drivers mirror the
            // installed features and Typical is off so that selection stays. E.g. a driver whose
            // Id is not in InstalledFeatures shows unselected.
            _action = SetupAction.Modify;
            // The MaintChoice setter also sets _action and rebuilds the flow, but only when the
            // choice actually changes.
            MaintChoice = MaintenanceChoice.Modify;
            foreach (var d in Drivers) d.IsSelected = r.InstalledFeatures.Contains(d.Id);
            Typical = false;
        }
        else if (_host.RequestedAction is SetupAction.Repair)
        {
            // An explicit Repair request lands here whether or not the same version is detected;
            // any other requested action leaves _action unchanged.
            _action = SetupAction.Repair;
            MaintChoice = MaintenanceChoice.Repair;
        }
        // Installing in an upgrade (other version or migration) proceeds into the old folder.
        if ((r.SameVersionInstalled || r.OlderVersion is not null) && PrevDir is not null)
            InstallFolder = PrevDir;
        // Runs after the folder is settled, so ports.toml is read from the folder the install will
        // use.
        LoadPorts();
        BuildRemovalItems();
        BuildFlow();
        UpdateWelcome();
        // Each property derived from _detect is raised by name, since none of them are stored.
        Raise(nameof(Detected));
        Raise(nameof(IsUpgrade));
        Raise(nameof(NewerVersion));
        Raise(nameof(LocationLocked));
        Raise(nameof(MaintTitle));
        Raise(nameof(ShowWelcomeChoice));
        Raise(nameof(WelcomeUpgradeHint));
        Raise(nameof(WelcomeRemoveHint));
        UpdateButtons();
        // Silent and passive runs continue from here without user input.
        if (_host.Silent || _host.Passive) StartSilent();
    }

    private void UpdateWelcome()
    {
        // Cases are checked in priority order: still detecting, a newer version installed (Block),
        // upgrade, same version, other product lines side by side, and fresh install.
        if (_detect is null) { WelcomeStatus = L["WelcomeDetecting"]; WelcomeLevel = CheckLevel.Running; }
        else if (NewerVersion is not null)
        {
            WelcomeStatus = L.F("WelcomeDowngrade", NewerVersion);
            WelcomeLevel = CheckLevel.Block;
        }
        else if (IsUpgrade)
        {
            WelcomeStatus = L.F("WelcomeUpgrade", _detect.OlderVersion, Version);
            WelcomeLevel = CheckLevel.Info;
        }
        else if (IsSameVersion) { WelcomeStatus = MaintTitle; WelcomeLevel = CheckLevel.Info; }
        else if (OtherLines.Count > 0)
        {
            // Other lines are joined as "Id (Version)", or the Id alone when the version is null;
            // e.g. Id v14 with version 1.4.2100 gives "v14 (1.4.2100)".
            WelcomeStatus = L.F("WelcomeSideBySide",
                string.Join(", ", OtherLines.Select(o => o.Version is null ? o.Id : $"{o.Id} ({o.Version})")),
                ProductLine.DisplayVersion(Version), ServiceName);
            WelcomeLevel = CheckLevel.Info;
        }
        else { WelcomeStatus = L["WelcomeFresh"]; WelcomeLevel = CheckLevel.Ok; }

        if (LegacyDir is not null && _detect is not null && NewerVersion is null)
        {
            // The legacy note goes on a new line once detection is done, unless a downgrade block
            // is shown; the text key depends on whether LegacyClash reports that the target folder
            // clashes with the legacy folder.
            WelcomeStatus += "\n" + L.F(
                ProductLine.LegacyClash(InstallFolder, LegacyDir) ? "WelcomeLegacyClash" : "WelcomeLegacy",
                LegacyDir);
        }
        Raise(nameof(WelcomeStatus));
        Raise(nameof(WelcomeLevel));
    }

    private void LoadPorts()
    {
        try
        {
            string p = Path.Combine(InstallFolder, "config", "ports.toml");
            // A missing file gives the defaults, and any read or parse exception also falls back
            // to them, so _ports is always set after this call.
            _ports = File.Exists(p) ? PortMap.FromToml(File.ReadAllText(p)) : PortMap.Defaults;
        }
        catch { _ports = PortMap.Defaults; }
    }

    /// <summary>Resolved web UI port (for the link).</summary>
    private int UiPort => WantedPorts.FirstOrDefault(p => p.Key == "ui_web")?.Port ?? 8773;

    /// <summary>Ports given by this setup: the accepted shifted block, or the current solution.</summary>
    private IReadOnlyList<PortSpec>? WantedPorts => _acceptedBlock ?? _ports;
    /// <summary>
    /// _suggested holds a proposed port block; AcceptPorts moves it to _acceptedBlock, which then
    /// takes precedence over _ports in WantedPorts and so in UiPort and UiUrl.
    /// </summary>
    public bool HasPortSuggestion => _suggested is not null;
    public string PortSuggestionText => _suggested is null
        ? "" : L.F("ChkPortsSuggest", string.Join(", ", _suggested.Select(p => $"{p.Key} {p.Port}")));
    public Command AcceptPortsCommand { get; }
    private void AcceptPorts()
    {
        if (_suggested is null) return;
        _acceptedBlock = _suggested;
        _suggested = null;
        Raise(nameof(HasPortSuggestion));
        Raise(nameof(PortSuggestionText));
        Raise(nameof(UiUrl));
        // Checks are restarted with the accepted ports without awaiting, so AcceptPorts returns at
        // once.
        RunChecksAsync();
    }

    public Command StopAltelorCommand { get; }
    private async Task StopAltelorAsync()
    {
        // Stop services, managers and processes running from our install dirs, including a
        // ALTELOR process launched by desktop shortcut even with the service manually stopped.
        var roots = new[] { PrevDir, InstallFolder, LegacyDir }
            .Concat(RemovalItems.Select(i => i.Target.Dir))
            .Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r!.Trim().TrimEnd('\\'))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Folders come from the previous, chosen and legacy folders plus each removal target's
        // folder, with blanks dropped and trailing backslashes stripped so duplicates compare
        // equal. Services are the current one, the legacy one only when a legacy folder exists,
        // and each removal target's service, deduplicated case-insensitively.
        var svcs = new[] { ServiceName }
            .Concat(LegacyDir is null ? Array.Empty<string>() : [SystemProbe.LegacyService])
            .Concat(RemovalItems.Select(i => i.Target.Service))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The script runs three passes in order: stop each service; per folder, run the first
        // *-manager.exe under target\release with 'stop' and wait up to 20 seconds; then
        // force-stop any process whose path starts with a folder plus a backslash, so C:\x does
        // not match C:\x2. Errors are silenced so one failed step does not stop the rest.
        string script =
            "$ErrorActionPreference='SilentlyContinue';" +
            string.Concat(svcs.Select(s => $"Stop-Service -Name {PurgeService.Sq(s)} -Force;")) +
            string.Concat(roots.Select(r =>
                $"$m=Get-ChildItem -LiteralPath (Join-Path {PurgeService.Sq(r)} 'target\\release') -Filter '*-manager.exe' -File | Select-Object -First 1 -ExpandProperty FullName; " +
                "if ($m) { $p=Start-Process $m -ArgumentList 'stop' -WindowStyle Hidden -PassThru; $p.WaitForExit(20000) | Out-Null };")) +
            string.Concat(roots.Select(r =>
                $"Get-Process | Where-Object {{ $_.Path -and $_.Path.StartsWith({PurgeService.Sq(r + "\\")}, [StringComparison]::OrdinalIgnoreCase) }} | Stop-Process -Force;"));
        // PowerShell's -EncodedCommand takes Base64 of UTF-16LE text, hence Encoding.Unicode; this
        // keeps the script's quotes out of the command line.
        string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        // The busy flag and status are set and buttons updated before the elevated process starts.
        _stoppingAltelor = true;
        StopAltelorStatus = L["ChkAltelorStopping"];
        Raise(nameof(StopAltelorStatus));
        UpdateButtons();
        try
        {
            // The runas verb with shell execute asks for elevation; if the prompt is declined,
            // Process.Start throws and the message lands in StopAltelorStatus.
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded)
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            using var p = Process.Start(psi);
            // The wait is capped at 150 seconds; on timeout WaitForExitAsync throws into the same
            // catch and the process itself keeps running.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(150));
            if (p is not null) await p.WaitForExitAsync(timeout.Token);
            StopAltelorStatus = "";
        }
        catch (Exception e) { StopAltelorStatus = L.F("ChkAltelorStopFailed", e.Message); }
        // Afterwards each removal item's running state is probed again, texts are rebuilt and, on
        // the Checks page, the checks run again.
        _stoppingAltelor = false;
        Raise(nameof(StopAltelorStatus));
        foreach (var it in RemovalItems)
            it.Running = SystemProbe.Service(it.Target.Service) == SvcState.Running;
        RefreshRemovalTexts();
        Raise(nameof(AnyRunning));
        if (Page == Page.Checks) await RunChecksAsync();
        UpdateButtons();
    }

    /// <summary>Ports declared by other installed ALTELOR lines and the legacy install.</summary>
    private List<ForeignPort> OtherInstallPorts()
    {
        // Each block is labelled with the line's Id and folder, or the localized legacy name; a
        // missing file adds nothing, and read or parse errors are swallowed so one broken config
        // does not drop the others.
        var list = new List<ForeignPort>();
        void Read(string name, string dir)
        {
            try
            {
                string p = Path.Combine(dir, "config", "ports.toml");
                if (File.Exists(p)) list.AddRange(PortBlock.FromToml(name, File.ReadAllText(p)));
            }
            catch { }
        }
        foreach (var o in OtherLines) Read($"ALTELOR {o.Id} ({o.Dir})", o.Dir);
        if (LegacyDir is not null) Read(L.F("LegacyName", LegacyDir), LegacyDir);
        return list;
    }

    public string UiUrl => $"http://localhost:{UiPort}/";

    // --------------------------------------------------------------- maintenance
    public MaintenanceChoice MaintChoice
    {
        get => _maint;
        set
        {
            // Set returns false for an unchanged value, which skips every raise and the flow
            // rebuild below.
            if (!Set(ref _maint, value)) return;
            _action = value switch
            {
                MaintenanceChoice.Repair => SetupAction.Repair,
                MaintenanceChoice.Remove => SetupAction.Uninstall,
                _ => SetupAction.Modify,
            };
            // Only Remove turns on the removal list and the welcome removal flag; Repair and
            // Modify turn both off.
            _purgeOlder = _welcomeRemove = value == MaintenanceChoice.Remove;
            Raise("MaintModify");
            Raise("MaintRepair");
            Raise("MaintRemove");
            Raise("ShowRemovalList");
            Raise("RemovalNoneSelected");
            BuildFlow();
        }
    }
    /// <summary>
    /// Radio-style bools: setting true selects that choice, while false is ignored because the
    /// newly checked button drives the change.
    /// </summary>
    public bool MaintModify { get => _maint == MaintenanceChoice.Modify; set { if (value) MaintChoice = MaintenanceChoice.Modify; } }
    public bool MaintRepair { get => _maint == MaintenanceChoice.Repair; set { if (value) MaintChoice = MaintenanceChoice.Repair; } }
    public bool MaintRemove { get => _maint == MaintenanceChoice.Remove; set { if (value) MaintChoice = MaintenanceChoice.Remove; } }

    public string MaintTitle => L.F("MaintTitle", Version);
    // Uninstall page (combined removal + mode selection)
    /// <summary>True when a selected removal target is still running.</summary>
    public bool UninstallRunning { get; private set; }
    /// <summary>
    /// The multi-target text is used when the removal list is active; otherwise the body names the
    /// previous folder, or the chosen one.
    /// </summary>
    public string UninstallBody => _purgeOlder ? L["UnBodyMulti"] : L.F("UnBody", PrevDir ?? InstallFolder, Version);
    public string PurgeFolderNote => L.F("UnFolderList", string.Join(", ", SelectedTargets().Select(t => t.Dir)));

    /// <summary>
    /// Hidden when the same version is installed, because that case goes to maintenance rather than
    /// the welcome choice.
    /// </summary>
    public bool ShowWelcomeChoice => ShowExisting && _detect?.SameVersionInstalled != true;
    /// <summary>
    /// Needs finished detection, no newer version, and either the same version installed or at
    /// least one removal item.
    /// </summary>
    public bool ShowExisting => _detect is not null && NewerVersion is null && (_detect.SameVersionInstalled || RemovalItems.Count > 0);
    public bool IsSameVersion => _detect?.SameVersionInstalled ?? false;
    public string ExStopHint => L.F("ExStopHint", StopMinutes);
    public bool AnyRunning => RemovalItems.Any(i => i.Running);
    // --- removal target list (one or many; each with detail).
    public bool ShowRemovalList => _purgeOlder;
    /// <summary>
    /// Only meaningful with the removal list active; blocks proceeding through PurgeReady.
    /// </summary>
    public bool RemovalNoneSelected => _purgeOlder && !RemovalItems.Any(i => i.IsSelected);
    public string WelcomeFirstTitle => L[IsUpgrade ? "WelcomeChoiceUpgrade" : "WelcomeChoiceInstall"];

    /// <summary>
    /// The list is cleared and rebuilt; it stays empty until detection is done, and also when a
    /// newer version is installed. The current product and an older same-line product are
    /// preselected, other lines are not, and legacy is preselected only on a folder clash. When a
    /// preselected legacy item exists outside same-version maintenance, the welcome choice switches
    /// to removal.
    /// </summary>
    private void BuildRemovalItems()
    {
        // Rebuilt on detection; RefreshRemovalTexts only refreshes the texts.
        RemovalItems.Clear();
        if (_detect is not null && NewerVersion is null)
        {
            if (_detect.SameVersionInstalled)
            {
                if (SystemProbe.InstalledProduct(ProductLine.UpgradeCodeFor(Line)) is { } c)
                {
                    // The host variable supplies the bundle upgrade code; when it is blank, the
                    // code derived from the line is used.
                    string bundle = _host.GetVariable("AltelorBundleUpgrade");
                    Add(new RemovalTarget(RemovalKind.SameLine, Line,
                        PrevDir ?? InstallFolder, c.Version ?? Version, c.Code,
                        string.IsNullOrWhiteSpace(bundle) ? ProductLine.BundleUpgradeCodeFor(Line) : bundle), true);
                }
            }
            // The older entry needs a previous folder and an older product code; without either,
            // no upgrade entry is listed.
            if (IsUpgrade && PrevDir is not null && _detect.OlderProductCode is not null)
            {
                string olderBundle = _host.GetVariable("AltelorBundleUpgrade");
                Add(new RemovalTarget(RemovalKind.SameLine, Line, PrevDir, _detect.OlderVersion,
                    _detect.OlderProductCode,
                    string.IsNullOrWhiteSpace(olderBundle) ? ProductLine.BundleUpgradeCodeFor(Line) : olderBundle), true);
            }

            foreach (var o in OtherLines)
                if (SystemProbe.InstalledProduct(ProductLine.UpgradeCodeFor(o.Id)) is { } c)
                    Add(new RemovalTarget(RemovalKind.OtherLine, o.Id, o.Dir,
                        c.Version ?? o.Version, c.Code, ProductLine.BundleUpgradeCodeFor(o.Id)), false);

            // Legacy install: preselected only when it clashes with the target folder.
            if (LegacyDir is not null)
                if (SystemProbe.InstalledProduct(ProductLine.LegacyUpgradeCode) is { } c)
                    Add(new RemovalTarget(RemovalKind.Legacy, ProductLine.LegacyId, LegacyDir, c.Version,
                        c.Code, ProductLine.LegacyBundleUpgradeCode), ProductLine.LegacyClash(InstallFolder, LegacyDir));

            // Screenshot-only preview fallback: surface a sample removal list so listed states need no VM.
            if (RemovalItems.Count == 0 && _host.IsPreview && _host.ScreenshotDir is not null
                && (IsUpgrade || _detect.SameVersionInstalled))
            {
                // Preview with a screenshot folder and no real entries: fixed sample items of each
                // kind are listed so the removal states can be captured.
                Add(new RemovalTarget(RemovalKind.SameLine, Line, @"C:\altelor\" + Line,
                    _detect.OlderVersion ?? Version, "{8D2F4A60-0000-4000-8000-000000000001}", ""), true);
                Add(new RemovalTarget(RemovalKind.OtherLine, "v14", @"C:\altelor\v14", "1.4.2100",
                    "{8D2F4A60-0000-4000-8000-000000000002}", ""), false);
                Add(new RemovalTarget(RemovalKind.Legacy, ProductLine.LegacyId, @"C:\ALTELOR", "1.5.2835",
                    "{8D2F4A60-0000-4000-8000-000000000003}", ""), true);
            }
        }

        RefreshRemovalTexts();
        Raise(nameof(ShowWelcomeChoice));
        Raise(nameof(ShowExisting));
        Raise(nameof(IsSameVersion));
        Raise(nameof(AnyRunning));
        Raise(nameof(WelcomeFirstTitle));
        Raise(nameof(WelcomeUpgradeHint));
        Raise(nameof(WelcomeRemoveHint));

        // A selected legacy target switches the welcome choice to removal.
        if (!IsSameVersion && RemovalItems.Any(i => i.Target.Kind == RemovalKind.Legacy && i.IsSelected)
            && !_welcomeRemove)
            SetWelcomeRemove(true);

        // Each item records the service state probed now and calls OnRemovalChanged when its
        // selection changes.
        void Add(RemovalTarget t, bool selected) => RemovalItems.Add(new RemovalItem
        {
            Target = t, IsSelected = selected,
            Running = SystemProbe.Service(t.Service) == SvcState.Running, Changed = OnRemovalChanged,
        });
    }

    // Localized title/detail for the removal items, rebuilt when the language changes — no registry probes.
    private void RefreshRemovalTexts()
    {
        foreach (var it in RemovalItems)
        {
            var t = it.Target;
            // Title by kind; versions that are unknown show as "?". For another line,
            // DisplayVersion of its version leads the text, falling back to the Id when that
            // returns null.
            it.Title = t.Kind switch
            {
                RemovalKind.SameLine when IsSameVersion => L.F("RmCurrent", t.Version ?? Version, t.Id),
                RemovalKind.SameLine => L.F("RmSame", t.Version ?? "?", t.Id),
                RemovalKind.Legacy => L.F("RmLegacy", t.Version ?? "?"),
                _ => L.F("RmLine", ProductLine.DisplayVersion(t.Version) ?? t.Id, t.Id, t.Version ?? "?"),
            };
            // The detail key changes when the target's service is running, so the user sees why
            // stopping is needed.
            it.Detail = L.F(it.Running ? "RmDetailRunning" : "RmDetail", t.Dir, t.Service);
        }
    }

    private void OnRemovalChanged()
    {
        Raise(nameof(RemovalNoneSelected));
        Raise(nameof(WelcomeRemoveHint));
        // The running-selection flag and the purge preview are refreshed only on the Uninstall
        // page; the preview load is started without awaiting.
        if (Page == Page.Uninstall)
        {
            UninstallRunning = RemovalItems.Any(i => i.IsSelected && i.Running);
            Raise(nameof(UninstallRunning));
            _ = LoadPurgePreviewAsync();
        }
        UpdateButtons();
    }

    // --------------------------------------------------------------- welcome
    public bool WelcomeUpgrade { get => !_welcomeRemove; set { if (value) SetWelcomeRemove(false); } }
    public bool WelcomeRemove { get => _welcomeRemove; set { if (value) SetWelcomeRemove(true); } }
    public string WelcomeUpgradeHint => IsUpgrade
        ? L.F("WelcomeChoiceUpgradeHint", _detect?.OlderVersion, Version)
        : L["WelcomeChoiceInstallHint"];
    public string WelcomeRemoveHint =>
        L.F("WelcomeChoiceRemoveHint", string.Join(", ", RemovalItems.Select(i => i.Title)));

    private void SetWelcomeRemove(bool remove)
    {
        // No-op when unchanged or when the welcome choice is hidden, so with the same version
        // installed this never switches. The action becomes Uninstall or Install here, not Modify
        // as MaintChoice sets.
        if (_welcomeRemove == remove || !ShowWelcomeChoice) return;
        _welcomeRemove = remove;
        _purgeOlder = remove;
        _action = remove ? SetupAction.Uninstall : SetupAction.Install;
        Raise(nameof(WelcomeUpgrade));
        Raise(nameof(WelcomeRemove));
        Raise(nameof(ShowRemovalList));
        Raise(nameof(RemovalNoneSelected));
        BuildFlow();
    }

    /// <summary>Level of the backup check; Block stops a purge with backup.</summary>
    public CheckLevel PurgeBackupLevel { get; private set; }

    // --------------------------------------------------------------- purge scope
    public bool ScopeProgram { get => _scope == RemovalScope.Program; set { if (value) SetScope(RemovalScope.Program); } }
    public bool ScopeFull { get => _scope == RemovalScope.Full; set { if (value) SetScope(RemovalScope.Full); } }
    public bool ScopeBackup { get => _scope == RemovalScope.Backup; set { if (value) SetScope(RemovalScope.Backup); } }
    public bool ScopeIsPurge => _scope != RemovalScope.Program;
    public bool ScopeIsBackup => _scope == RemovalScope.Backup;
    private void SetScope(RemovalScope s)
    {
        // Unchanged scope returns early; otherwise all three radio bools and both derived flags
        // are raised before the purge texts are rebuilt.
        if (_scope == s) return;
        _scope = s;
        Raise("ScopeProgram"); Raise("ScopeFull"); Raise("ScopeBackup");
        Raise(nameof(ScopeIsPurge)); Raise(nameof(ScopeIsBackup));
        BuildPurgeTexts(); UpdateButtons();
    }
    public string PurgeConfirm
    {
        get => _purgeConfirm;
        // Null is stored as an empty string, so PurgeConfirmOk never sees null.
        set { if (Set(ref _purgeConfirm, value ?? "")) { Raise(nameof(PurgeConfirmOk)); UpdateButtons(); } }
    }
    /// <summary>
    /// Program scope ignores this; Full and Backup scopes need it before PurgeReady allows
    /// proceeding.
    /// </summary>
    public bool PurgeConfirmOk => PurgeRules.ConfirmOk(_purgeConfirm);

    /// <summary>True when the removal selection, scope and confirmation allow proceeding.</summary>
    private bool PurgeReady =>
        (!_purgeOlder || RemovalItems.Any(i => i.IsSelected)) &&
        _scope switch
        {
            RemovalScope.Program => true,
            RemovalScope.Full => !_purgePreviewRunning && PurgeConfirmOk,
            _ => !_purgePreviewRunning && PurgeConfirmOk && PurgeBackupLevel != CheckLevel.Block,
        };

    /// <summary>Targets the removal page would service (empty when the product is not installed, outside preview).</summary>
    private IReadOnlyList<RemovalTarget> SelectedTargets()
    {
        // With the removal list active, the selected targets come ordered by RemovalPlan.Order.
        // Otherwise a single same-line target is built from the installed product; with nothing
        // installed the result is empty, except in preview, where the fixed sample code and this
        // setup's Version are used.
        if (_purgeOlder)
            return RemovalPlan.Order(RemovalItems.Where(i => i.IsSelected).Select(i => i.Target));
        var primary = SystemProbe.InstalledProduct(ProductLine.UpgradeCodeFor(Line));
        // The list is empty when the product is not installed outside preview, so the folder note
        // lists no folders.
        if (primary is null && !_host.IsPreview) return [];
        string bundle = _host.GetVariable("AltelorBundleUpgrade");
        return [new RemovalTarget(RemovalKind.SameLine, Line, PrevDir ?? InstallFolder,
            primary?.Version ?? Version, primary?.Code ?? "{8D2F4A60-0000-4000-8000-000000000001}",
            string.IsNullOrWhiteSpace(bundle) ? ProductLine.BundleUpgradeCodeFor(Line) : bundle)];
    }
}
