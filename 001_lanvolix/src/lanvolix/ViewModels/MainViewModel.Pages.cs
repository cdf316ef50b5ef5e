/*
 * Computes the text, check levels and button gating behind the installer wizard's pages: the purge
 * preview, the install location, restoring a backup, the database checks and the driver selection.
 * Setters such as InstallFolder, Password and Typical call the matching validate or recompute
 * method. That method fills the derived properties, raises change notifications for them and then
 * calls UpdateButtons. The purge texts read _purgePreview, the restore rows read _restoreZip and
 * the error key, and the database texts read _dbState and _dbResult, so those fields must be set
 * before their builder runs.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using LanvoLix.Bootstrapper;
using LanvoLix.Core;
using LanvoLix.Services;

namespace LanvoLix.ViewModels;

/// <summary>Whole wizard state.</summary>
public sealed partial class MainViewModel : Observable
{
    /// <summary>
    /// With no purge folder or no selected targets, this is the bare PurgeDir. With one target it
    /// is PurgeRules.RunDir for that id. With several it is PurgeDir plus the ids in braces, so ids
    /// a and b give PurgeDir + "-{a,b}".
    /// </summary>
    private string ShownBackupDir
    {
        get
        {
            if (PurgeDir.Length == 0) return PurgeDir;
            var ids = SelectedTargets().Select(t => t.Id).ToList();
            if (ids.Count == 0) return PurgeDir;
            if (ids.Count == 1) return PurgeRules.RunDir(PurgeDir, ids[0]);
            return PurgeDir + "-{" + string.Join(",", ids) + "}";
        }
    }

    /// <summary>
    /// Previews the targets one after another, awaiting each call in SelectedTargets order, and
    /// pairs each result with its target id.
    /// </summary>
    private async Task<List<(string, PurgePreview)>> PreviewTargetsAsync()
    {
        var parts = new List<(string, PurgePreview)>();
        foreach (var t in SelectedTargets())
            parts.Add((t.Id, await PurgeService.PreviewAsync(t.Dir, t.Id)));
        return parts;
    }

    /// <summary>
    /// Does nothing until a preview exists.
    /// </summary>
    private void BuildPurgeTexts()
    {
        var p = _purgePreview;
        if (p == null) return;
        // Free space is measured on the first three characters (a drive root such as "C:\"). A
        // shorter PurgeDir leaves free as null, which shows as "—" and never blocks.
        long? free = PurgeDir.Length < 3 ? null : SystemProbe.FreeBytes(PurgeDir[..3]);
        var freeText = free == null ? "—" : Sz(free.Value, L);
        var picked = PurgeProjects.Where(x => x.IsSelected).ToList();
        // When the preview failed and no projects are listed, the backup size is unknown, so this
        // is only an Info note and not a space check.
        if (p.Error != null && PurgeProjects.Count == 0)
        {
            PurgeBackupLevel = CheckLevel.Info;
            PurgeBackupInfo = L.F("UnBackupUnknown", ShownBackupDir, freeText);
        }
        else
        {
            var bytes = picked.Sum(x => x.Bytes);
            // The backup needs twice the picked project bytes plus 200 MiB of headroom. For 1 GiB
            // picked, that is 2,147,483,648 + 209,715,200 = 2,357,198,848 bytes. It blocks only
            // when free space is known and smaller.
            var need = bytes * 2 + 200L * 1024 * 1024;
            PurgeBackupLevel = free != null && free.Value < need ? CheckLevel.Block : CheckLevel.Ok;
            PurgeBackupInfo = L.F(PurgeBackupLevel == CheckLevel.Block ? "UnBackupNoSpace" : "UnBackupInfo", picked.Count, Sz(bytes, L), ShownBackupDir, freeText);
        }
        // Precedence: an unknown project list first, then no projects, then none picked. Otherwise
        // the note is empty.
        PurgeProjectsNote = p.Error != null && PurgeProjects.Count == 0 ? L["UnProjectsUnknown"]
            : PurgeProjects.Count == 0 ? L["UnProjectsNone"]
            : picked.Count == 0 ? L["UnProjectsNonePicked"] : "";
        PurgeDbs.Clear();
        foreach (var n in p.Databases) PurgeDbs.Add(n);
        // A preview error makes the database list unknown; the note then names the database prefix
        // for this Line instead of a count.
        PurgeDbNote = p.Error != null ? L.F("UnDbUnknown", PurgeRules.DbPrefix(Line))
            : p.Databases.Count == 0 ? L["UnDbNone"] : L.F("UnDbList", p.Databases.Count);
        var prot = p.Protected;
        PurgeProtectedNote = prot != null && prot.Count > 0 ? L.F("UnDbProtected", string.Join(", ", prot)) : "";
        // Raises change notifications for every text set above, so bound views refresh after one
        // rebuild.
        Raise(nameof(PurgeBackupInfo)); Raise(nameof(PurgeBackupLevel)); Raise(nameof(PurgeDbNote));
        Raise(nameof(PurgeProjectsNote)); Raise(nameof(PurgeProtectedNote)); Raise(nameof(PurgeFolderNote));
    }

    /// <summary>What was recorded for this line. Null = fresh install.</summary>
    public string? PrevDir { get; private set; }

    public string InstallFolder
    {
        get => _installFolder;
        set
        {
            // Only a real change revalidates. The driver space figures are recomputed as well,
            // because free space depends on the folder's drive.
            if (Set(ref _installFolder, value))
            {
                ValidateLocation();
                RecomputeDrivers();
            }
        }
    }

    /// <summary>Repair / upgrade: where to install is determined elsewhere, so show it as such.</summary>
    public bool LocationLocked => (_detect?.SameVersionInstalled == true || IsUpgrade) && PrevDir != null;
    /// <summary>
    /// True when an earlier install folder is known but the user may still change it.
    /// </summary>
    public bool LocationRemembered => PrevDir != null && !LocationLocked;

    public CheckLevel LocationLevel { get; private set; } = CheckLevel.Ok;
    /// <summary>
    /// Warn and Info still let the user continue; any other level does not.
    /// </summary>
    private bool LocationOk => LocationLevel is CheckLevel.Ok or CheckLevel.Warn or CheckLevel.Info;

    private void ValidateLocation()
    {
        // Rejects the location based on the Program Files and Windows folders and on whether the
        // drive exists.
        var issue = InstallPath.Validate(InstallFolder, _programFiles,
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), SystemProbe.DriveExists);
        // The network check runs only when the path passed every other rule.
        if (issue == PathIssue.None && SystemProbe.IsNetworkPath(InstallFolder)) issue = PathIssue.Network;
        (LocationLevel, LocationMessage) = issue switch
        {
            PathIssue.None => NonEmptyNote(),
            PathIssue.Empty => (CheckLevel.Block, L["PathEmpty"]),
            PathIssue.NotAbsolute => (CheckLevel.Block, L["PathNotAbsolute"]),
            PathIssue.Network => (CheckLevel.Block, L["PathNetwork"]),
            PathIssue.InvalidChars => (CheckLevel.Block, L["PathInvalidChars"]),
            PathIssue.DriveRoot => (CheckLevel.Block, L.F("PathDriveRoot", InstallFolder.Trim()[..Math.Min(3, InstallFolder.Trim().Length)])),
            PathIssue.ProgramFiles => (CheckLevel.Block, L["PathProgramFiles"]),
            PathIssue.Windows => (CheckLevel.Block, L["PathWindows"]),
            _ => (CheckLevel.Block, L["PathNoDrive"]),
        };
        // Free space is shown for a valid path and for one under Program Files, and is blanked for
        // every other issue.
        if (issue is PathIssue.None or PathIssue.ProgramFiles)
        {
            var f = SystemProbe.FreeBytes(InstallFolder);
            LocationFree = f == null ? "" : L.F("LocationFree", TargetDrive, SizeFormat.Format(f.Value, L.Culture));
        }
        else LocationFree = "";

        Raise(nameof(LocationMessage)); Raise(nameof(LocationLevel)); Raise(nameof(LocationFree));
        // Buttons are refreshed only while the location page is current.
        if (_page == Page.Location) UpdateButtons();
    }

    /// <summary>
    /// Returns Warn for a non-empty folder that isn't the earlier install, Info when other lines
    /// sit under a different root, and Ok otherwise.
    /// </summary>
    private (CheckLevel, string) NonEmptyNote()
    {
        try
        {
            // Re-install into your own folder — not a foreign one, so no note.
            if (!(PrevDir != null && InstallPath.IsUnder(InstallFolder, PrevDir) && InstallPath.IsUnder(PrevDir, InstallFolder))
                && Directory.Exists(InstallFolder) && Directory.EnumerateFileSystemEntries(InstallFolder).Any())
                return (CheckLevel.Warn, L["PathNotEmpty"]);
        }
        catch { /* unreadable folder — no note */ }
        // Other lines installed under another root — don't mix siblings in one place. A notice, not a block.
        if (ProductLine.RootDiffersFromOthers(InstallFolder, OtherLines))
            return (CheckLevel.Info, L.F("PathOtherRoot", Path.GetDirectoryName(OtherLines[0].Dir.TrimEnd('\\'))));
        // Reached after an unreadable folder too, because the catch above falls through to the
        // other-root check.
        return (CheckLevel.Ok, L["PathOk"]);
    }

    private string? TargetDrive
    {
        // "D:\Apps\X" gives "D:". An unparsable path gives "" instead of throwing.
        get { try { return (Path.GetPathRoot(InstallFolder) ?? "").TrimEnd('\\'); } catch { return ""; } }
    }

    private void BrowseFolder()
    {
        var dlg = new OpenFolderDialog { Title = L["Browse.FolderTitle"] };
        try { if (Directory.Exists(InstallFolder)) dlg.InitialDirectory = InstallFolder; } catch { }
        // The chosen folder goes through ProductLine.WithLineLeaf before it is assigned, so the
        // setter validates the adjusted path.
        if (dlg.ShowDialog() == true) InstallFolder = ProductLine.WithLineLeaf(dlg.FolderName, Line);
    }

    public string? RestoreZip { get => _restoreZip; }

    public BackupSummary? RestoreSummary { get; private set; }
    public bool HasBackup => _restoreZip != null;

    public bool RestoreHasError => _restoreErrorKey != null;

    private void ChooseBackup()
    {
        var dlg = new OpenFileDialog { Filter = L["Browse.BackupFilter"], Title = L["Browse.BackupTitle"], CheckFileExists = true };
        if (dlg.ShowDialog() == true) SetBackup(dlg.FileName);
    }

    /// <summary>
    /// Clears the old summary and error first, so a null path or a failed read leaves no stale
    /// data.
    /// </summary>
    public void SetBackup(string? path)
    {
        _restoreZip = path;
        RestoreSummary = null;
        _restoreErrorKey = null; _restoreErrorArg = null;
        if (path != null) try { RestoreSummary = BackupManifest.Read(path); }
        catch (InvalidDataException e)
        { _restoreErrorKey = e.Message switch { "not-zip" => "RestoreErrNotZip", "no-manifest" => "RestoreErrNoManifest", "not-altelor" => "RestoreErrNotAltelor", "format-too-new" => "RestoreErrTooNew", _ => "RestoreErrRead" }; _restoreErrorArg = e.Message; }
        catch (Exception e) { _restoreErrorKey = "RestoreErrRead"; _restoreErrorArg = e.Message; }
        // Rows are built only after the summary or the error key is settled, because
        // BuildRestoreRows reads both.
        BuildRestoreRows(); Raise(nameof(RestoreZip)); Raise(nameof(HasBackup)); Raise(nameof(RestoreSummary)); Raise(nameof(RestoreHasError)); UpdateButtons();
    }

    private void BuildRestoreRows()
    {
        RestoreRows.Clear(); RestoreNotes.Clear();
        if (_restoreZip == null) return;
        RestoreRows.Add(new SummaryRow(L["RestoreFile"], _restoreZip));
        // On a read error only the file row and the error note are shown.
        if (_restoreErrorKey != null) { RestoreNotes.Add(L.F(_restoreErrorKey, _restoreErrorArg)); return; }
        // No error key with a non-null path means SetBackup stored the summary read from that
        // file.
        var s = RestoreSummary!;
        RestoreRows.Add(new SummaryRow(L["RestoreProject"], s.ProjectName + "  (" + s.Slug + ")", true));
        RestoreRows.Add(new SummaryRow(L["RestoreAppVersion"], s.AppVersion));
        RestoreRows.Add(new SummaryRow(L["RestoreSchema"], s.SchemaVersion.ToString(L.Culture)));
        RestoreRows.Add(new SummaryRow(L["RestoreCreated"], FormatTime(s.CreatedAt)));
        RestoreRows.Add(new SummaryRow(L["RestoreContent"], L.F("RestoreContentFmt", s.Tables, s.Rows, s.Files)));
        RestoreRows.Add(new SummaryRow(L["RestoreSize"], SizeFormat.Format(s.ZipBytes, L.Culture)));
        // Warns when the backup's app version is newer than this installer's Version. Versions
        // that can't be parsed compare as equal, so they give no warning.
        if (!string.IsNullOrEmpty(s.AppVersion) && CompareVersions(s.AppVersion, Version) > 0)
            RestoreNotes.Add(L.F("RestoreNewer", s.AppVersion));
        if (SystemProbe.IsNetworkPath(_restoreZip)) RestoreNotes.Add(L["RestoreNetwork"]);
    }
    /// <summary>
    /// Shows a parsed timestamp in local time using the short culture format, and falls back to the
    /// raw string when parsing fails.
    /// </summary>
    private string FormatTime(string rfc3339) => DateTimeOffset.TryParse(rfc3339, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d.ToLocalTime().ToString("g", L.Culture) : rfc3339;
    /// <summary>
    /// Returns 0 unless both strings yield a version.
    /// </summary>
    private static int CompareVersions(string a, string b) { var va = ParseVersion(a); var vb = ParseVersion(b); return va is not null && vb is not null ? va.CompareTo(vb) : 0; }
    /// <summary>
    /// Takes the first two- to four-part numeric run, so "v1.4.2-beta" gives 1.4.2.
    /// </summary>
    private static Version? ParseVersion(string s) { var m = System.Text.RegularExpressions.Regex.Match(s ?? "", @"\d+(\.\d+){1,3}"); return m.Success && System.Version.TryParse(m.Value, out var v) ? v : null; }

    // ---------------------------------------------------------------- database

    public string? Password
    {
        get => _password;
        // Editing the password drops the last test result unless a test is running or the box
        // again holds the value just tested.
        set { if (!Set(ref _password, value)) return; if (_dbState != DbState.Testing && value != _dbTestedPassword) { _dbState = DbState.None; _dbResult = null; } UpdateDbTexts(); }
    }

    public bool ShowPassword { get => _showPassword; set => Set(ref _showPassword, value); }

    public string PgServiceText => L[PgService switch { SvcState.Running => "DbServiceRunning", SvcState.Stopped => "DbServiceStopped", _ => "DbServiceMissing" }];
    public CheckLevel PgServiceLevel => PgService == SvcState.Running ? CheckLevel.Ok : CheckLevel.Block;

    public bool? PgPortOpen { get; private set; }
    /// <summary>
    /// A null PgPortOpen means the probe is still running. It shows "…" with the Running level.
    /// </summary>
    public string PgPortText => PgPortOpen switch { true => L["DbPortOpen"], false => L["DbPortClosed"], _ => "…" };
    public CheckLevel PgPortLevel => PgPortOpen switch { true => CheckLevel.Ok, false => CheckLevel.Warn, _ => CheckLevel.Running };

    public DbState DbTestState => _dbState;
    public string DbPasswordHint => L[ExistingDb != null ? "DbKeepExisting" : "DbFreshEmpty"];

    /// <summary>The manager's existing DB, if it was installed before — take it over rather than create.</summary>
    public PgUrl? ExistingDb { get; private set; }
    /// <summary>
    /// True only when the existing connection carries a non-empty password.
    /// </summary>
    private bool CanTestExisting => ExistingDb is { Password.Length: > 0 };

    /// <summary>
    /// A node without a version string falls back to its path for the "found" text.
    /// </summary>
    public string NodeText => _node is { } n ? NodeReady ? L.F("DbNodeFound", n.Ver ?? n.Path) : L.F("DbNodeOld", n.Ver) : L["DbNodeMissing"];
    public CheckLevel NodeLevel => NodeReady ? CheckLevel.Ok : CheckLevel.Block;
    public bool NodeReady => DbGate.NodeReady(_node is not null, _node?.Ver ?? "");
    public string PgDownloadUrl => Prereq.Pg(_features).Url;
    public string NodeDownloadUrl => Prereq.Node(_features).Url;

    private void ProbeNode() { _node = SystemProbe.Node(); Raise(nameof(NodeReady)); Raise(nameof(NodeText)); Raise(nameof(NodeLevel)); UpdateButtons(); }

    /// <summary>Service + port + node.</summary>
    private async Task ProbeDbAsync()
    {
        // Node and service state are read at once. The port is reset to null so the UI shows a
        // running check during the awaits.
        ProbeNode();
        PgService = SystemProbe.Service(SystemProbe.PgService);
        Raise(nameof(PgService)); Raise(nameof(PgServiceText)); Raise(nameof(PgServiceLevel));
        PgPortOpen = null; Raise(nameof(PgPortOpen)); Raise(nameof(PgPortText)); Raise(nameof(PgPortLevel));

        // Tries IPv4 loopback first, and IPv6 loopback only if that fails.
        var open = await SystemProbe.TcpOpenAsync("127.0.0.1", 5432, 1500);
        if (!open) open = await SystemProbe.TcpOpenAsync("::1", 5432, 800);
        PgPortOpen = open;
        Raise(nameof(PgPortOpen)); Raise(nameof(PgPortText)); Raise(nameof(PgPortLevel));

        // The existing configuration is read after the port probe, so the automatic test below
        // knows whether the server answers.
        ReadExistingDb();
        // Tests automatically only with stored credentials, an empty box, no earlier result and an
        // open port.
        if (CanTestExisting && Password.Length == 0 && _dbState == DbState.None && PgPortOpen == true)
            await TestDbAsync();
    }

    private void ReadExistingDb()
    {
        try
        {
            // Looks for config/manager.toml under the earlier install folder, or else the chosen
            // one. A missing file or any read or parse failure gives null.
            var f = Path.Combine(PrevDir ?? InstallFolder, "config", "manager.toml");
            ExistingDb = File.Exists(f) ? PgUrl.FromManagerToml(File.ReadAllText(f)) : null;
        }
        catch { ExistingDb = null; }
        Raise(nameof(ExistingDb)); Raise(nameof(DbPasswordHint)); UpdateButtons();
    }

    public async Task TestDbAsync()
    {
        // Ignores a second call while a test is in flight.
        if (_dbState == DbState.Testing) return;
        // Empty box + an existing manager = test with the manager's own connection;
        // the box stays empty either way — "no password" and "not entered" are the same thing here.
        var useExisting = Password.Length == 0 && CanTestExisting;
        if (Password.Length == 0 && !useExisting) return;
        _dbState = DbState.Testing; UpdateDbTexts();
        // Captures the password before awaiting, so the Password setter can tell later edits from
        // the value that was tested.
        var tested = Password;
        var r = useExisting
            ? await DbProbe.TestAsync(ExistingDb!.Host, ExistingDb.Port, ExistingDb.User, ExistingDb.Password, "postgres")
            : await DbProbe.TestAsync("localhost", 5432, "postgres", tested, "postgres", verifyPassword: true);
        // All result fields are stored together before the texts are rebuilt. The
        // existing-connection flag picks which success message is used.
        _dbResult = r; _dbResultFromExisting = useExisting; _dbTestedPassword = tested; _dbState = r.Ok ? DbState.Ok : DbState.Fail;
        UpdateDbTexts();
    }

    private void UpdateDbTexts()
    {
        (DbLevel, DbMessage) = _dbState switch
        {
            DbState.Testing => (CheckLevel.Running, L["DbTesting"]),
            DbState.Ok => (CheckLevel.Ok, L.F(_dbResultFromExisting ? "DbExistingOk" : "DbOk", _dbResult?.ServerVersion)),
            DbState.Fail => (CheckLevel.Block, L.F("DbFail", DbErrorText(_dbResult))),
            _ => (CheckLevel.Info, ""),
        };
        Raise(nameof(DbLevel)); Raise(nameof(DbMessage)); Raise(nameof(DbTestState)); Raise(nameof(DbPasswordHint));
        // Also asks WPF to requery command CanExecute, because the test state affects which
        // commands are enabled.
        UpdateButtons(); CommandManagerInvalidate();
    }

    /// <summary>
    /// The auth, refused and timeout kinds map to fixed texts; any other kind shows the raw error
    /// or "".
    /// </summary>
    private string DbErrorText(DbResult? r) => r?.ErrorKind switch
    {
        "auth" => L["DbAuthFailed"],
        "refused" => L["DbRefused"],
        "timeout" => L["DbTimeout"],
        _ => r?.Error ?? "",
    };

    private static void CommandManagerInvalidate() => CommandManager.InvalidateRequerySuggested();

    // ---------------------------------------------------------------- drivers

    public bool Typical
    {
        get => _typical;
        set
        {
            // Returns early when unchanged. Switching to typical reselects every driver, and
            // custom keeps the current picks.
            if (!Set(ref _typical, value)) return;
            Raise(nameof(Custom));
            if (value) foreach (var d in Drivers) d.IsSelected = true;
            RecomputeDrivers();
        }
    }
    public bool Custom { get => !_typical; set => Typical = !value; }

    public string CoreSize => SizeFormat.Format(_features.CoreBytes, L.Culture);
    public string FreeLabel => L.F("DrvFree", TargetDrive ?? "");
    public bool NotEnoughSpace { get; private set; }
    public bool NoDriverWarning => Drivers.All(d => !d.IsSelected);
    public double SpaceRatio { get; private set; }
    private IEnumerable<string> SelectedIds => Drivers.Where(d => d.IsSelected).Select(d => d.Id);
    private long RequiredBytes => _features.TotalBytes(SelectedIds);

    private void SetAllDrivers(bool on) { foreach (var d in Drivers) d.IsSelected = on; }
    private void OnDriversChanged() => RecomputeDrivers();

    /// <summary>
    /// Driver checkboxes are editable only in custom mode.
    /// </summary>
    private void RecomputeDrivers()
    {
        foreach (var d in Drivers) d.IsEnabled = Custom;
        var required = RequiredBytes;
        var free = SystemProbe.FreeBytes(InstallFolder);
        TotalText = SizeFormat.Format(required, L.Culture);
        FreeText = free == null ? "—" : SizeFormat.Format(free.Value, L.Culture);
        // Free space that can't be read never counts as too little.
        NotEnoughSpace = free != null && required > free.Value;
        AfterText = free == null ? "—" : NotEnoughSpace ? L["DrvNotEnough"] : SizeFormat.Format(free.Value - required, L.Culture);
        // The share of free space needed, capped at 1. For 3 GB required and 12 GB free this is
        // 0.25. Unknown or zero free space gives 0.
        SpaceRatio = free == null || free.Value <= 0 ? 0 : Math.Min(1, (double)required / free.Value);
        SelectedCountText = L.F("DrvSelected", Drivers.Count(d => d.IsSelected), Drivers.Count);
        Raise(nameof(TotalText)); Raise(nameof(FreeText)); Raise(nameof(AfterText)); Raise(nameof(NotEnoughSpace));
        Raise(nameof(SelectedCountText)); Raise(nameof(NoDriverWarning)); Raise(nameof(SpaceRatio)); Raise(nameof(FreeLabel)); Raise(nameof(CoreSize));
        // Buttons are refreshed only while the driver page is current.
        if (_page == Page.Drivers) UpdateButtons();
    }

    // ---------------------------------------------------------------- checks / gating

    public bool ChecksRunning { get; private set; }
    public bool ChecksBlocked { get; private set; }
    public CheckLevel ChecksLevel { get; private set; }
    /// <summary>The manager is running — its files can't be replaced.</summary>
    public bool AltelorRunning { get; private set; }
}
