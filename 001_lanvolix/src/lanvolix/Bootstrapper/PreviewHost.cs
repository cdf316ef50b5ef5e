/*
 * Lets the wizard run without Burn or package files by faking the engine. Constructor switches
 * choose the simulated state: an older version to upgrade from, an existing install, a forced
 * failure, screenshot and demo paths, or a start as uninstall. Detect answers after a short delay
 * from a pool thread. Start walks a fixed step list on another task, raising progress and then one
 * result. Events are raised on pool threads, and Cancel trips the token that the step loop checks
 * before each step.
 */
using LanvoLix.Core;

namespace LanvoLix.Bootstrapper;

/// <summary>
/// Paket dosyalari yokken sihirbazin arayuz akislarini simule eder:
/// algilama, ilerleme, hata, eski surum yukseltme ve kaldirma.
/// </summary>
public sealed class PreviewHost : IInstallerHost
{
    /// <summary>
    /// Holds the version given with upgrade=, reported as the older installed version.
    /// </summary>
    private readonly string? _upgradeFrom;
    /// <summary>
    /// Set by the installed switch; fakes the same version as present, with three driver features.
    /// </summary>
    private readonly bool _installed;
    /// <summary>
    /// Set by the fail switch; stops the simulated run at the restore step.
    /// </summary>
    private readonly bool _fail;
    private CancellationTokenSource? _run;

    public PreviewHost(string[] args)
    {
        foreach (var raw in args)
        {
            // Switches work with or without leading dashes or slashes, and each slice offset
            // equals its prefix length. For example, upgrade=1.4 gives 1.4, and backup="D:\b.zip"
            // gives D:\b.zip.
            var a = raw.TrimStart('-', '/');
            if (a.StartsWith("upgrade=", StringComparison.OrdinalIgnoreCase)) { _upgradeFrom = a[8..]; continue; }
            if (a.Equals("installed", StringComparison.OrdinalIgnoreCase)) { _installed = true; continue; }
            if (a.Equals("fail", StringComparison.OrdinalIgnoreCase)) { _fail = true; continue; }
            if (a.StartsWith("screenshots=", StringComparison.OrdinalIgnoreCase)) { ScreenshotDir = a[12..].Trim('"'); continue; }
            if (a.StartsWith("backup=", StringComparison.OrdinalIgnoreCase)) { DemoBackup = a[7..].Trim('"'); continue; }
            if (a.StartsWith("features=", StringComparison.OrdinalIgnoreCase)) { FeaturesJson = a[9..].Trim('"'); continue; }

            // Switches not matched above are ignored, except uninstall, which makes the wizard
            // start as an uninstall.
            if (a.Equals("uninstall", StringComparison.OrdinalIgnoreCase)) RequestedAction = SetupAction.Uninstall;
        }
        BundleVersion = "1.5.2741";
    }

    public string? DemoBackup { get; }

    public string? FeaturesJson { get; }

    public string BundleVersion { get; }

    public SetupAction? RequestedAction { get; }

    public bool HelpRequested => false;

    public bool Silent => false;

    public bool Passive => false;

    public bool IsPreview => true;

    public string? ScreenshotDir { get; }

    public string LogPath => Path.Combine(Path.GetTempPath(), "altelor-kurulum_onizleme.log");

    public string? PackageLogPath => null;

    public string? GetVariable(string name) => null;

    #region Olaylar (sihirbaz buna abone olur)

    public event Action<DetectResult>? DetectCompleted;
    public event Action<ProgressInfo>? ProgressChanged;
    public event Action<ApplyOutcome>? ApplyCompleted;

    #endregion

    /// <summary>
    /// Answers on a pool thread after 400 ms, and sends a fixed product code only when an older
    /// version was given.
    /// </summary>
    public void Detect(nint hwnd) => Task.Run(async () =>
    {
        await Task.Delay(400);
        var features = _installed
            ? new HashSet<string>(new[] { "DrvIec104", "DrvModbus", "DrvOpcUa" }, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        DetectCompleted?.Invoke(new DetectResult(_installed, _upgradeFrom, null, features,
            _upgradeFrom is null ? null : "{8D2F4A60-0000-4000-8000-000000000001}"));
    });

    public void Start(InstallRequest request, nint hwnd)
    {
        // Each Start gets its own token source, so Cancel targets the latest run.
        _run = new CancellationTokenSource();
        var ct = _run.Token;
        _ = Task.Run(async () =>
        {
            // An uninstall simulates four steps; every other action simulates eight.
            var steps = request.Action == SetupAction.Uninstall
                ? new[] { InstallStep.Preparing, InstallStep.StoppingAltelor, InstallStep.RemovingFiles, InstallStep.Finishing }
                : new[]
                {
                    InstallStep.Preparing, InstallStep.StoppingAltelor, InstallStep.CopyingFiles, InstallStep.Registering,
                    InstallStep.Configuring, InstallStep.Restoring, InstallStep.StartingService,
                    InstallStep.Finishing,
                };
            // Opens at 0 percent with the elevation flag set, then pauses before the first step.
            ProgressChanged?.Invoke(new ProgressInfo(0, InstallStep.Preparing, null, true));
            await Task.Delay(600);
            for (var i = 0; i < steps.Length; i++)
            {
                // Checked once before each step, so a cancel takes effect within one step delay.
                // It reports a cancelled outcome with the status OnApplyComplete also treats as
                // cancel.
                if (ct.IsCancellationRequested) { ApplyCompleted?.Invoke(new ApplyOutcome(false, true, unchecked((int)0x80070642), null, null, false, false)); return; }
                // With the fail switch, the run ends at the restore step with a failed,
                // not-cancelled outcome attributed to the MSI package.
                if (_fail && steps[i] == InstallStep.Restoring)
                {
                    ApplyCompleted?.Invoke(new ApplyOutcome(false, false, unchecked((int)0x80070643),
                        "Hata 1920. 'ALTELOR (YT Control Center)' (ALTELOR) servisi başlatılamadı. Sistem hizmetlerini başlatmak için yeterli ayrıcalığınız olduğunu doğrulayın.",
                        AltelorBootstrapper.MsiPackageId, false, false));
                    return;
                }
                // The percent is the share of steps already done; for example, index 3 of 8 gives
                // 37 by integer division.
                ProgressChanged?.Invoke(new ProgressInfo(i * 100 / steps.Length, steps[i], null));
                await Task.Delay(700);
            }
            // After the last step, progress jumps to 100 and success is reported.
            ProgressChanged?.Invoke(new ProgressInfo(100, InstallStep.Finishing, null));
            ApplyCompleted?.Invoke(new ApplyOutcome(true, false, 0, null, null, false, false));
        });
    }

    public void Cancel() => _run?.Cancel();

    public void Quit(int exitCode) { }

    public void CloseSplash() { }

    public void Log(string message) { }
}
