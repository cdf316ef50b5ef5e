using LanvoLix.Core;

namespace LanvoLix.Bootstrapper;

public enum SetupAction { Install, Modify, Repair, Uninstall }

/// <summary>
/// Sihirbaz ile kurulum motoru arasindaki arayuz: Burn tabanli gercek motor ve Burn'suz onizleme motoru
/// ayni soyutlamanin arkasina konur.
/// </summary>
public interface IInstallerHost
{
    /// <summary>
    /// True for the preview engine that works without Burn, which sits behind this same interface.
    /// </summary>
    bool IsPreview { get; }
    string BundleVersion { get; }
    /// <summary>Burn'un baslatildigi eylem (/repair, /uninstall, /modify).</summary>
    SetupAction? RequestedAction { get; }
    bool HelpRequested { get; }
    bool Silent { get; }
    bool Passive { get; }
    string? ScreenshotDir { get; }
    /// <summary>Burn gunlugu.</summary>
    string LogPath { get; }
    string? PackageLogPath { get; }

    /// <summary>Burn degiskenini okur; yoksa null doner.</summary>
    string? GetVariable(string name);

    #region Olaylar

    /// <summary>
    /// Detect and Start only begin their work and report back through these events. Attach handlers
    /// before calling them, or a result raised earlier is missed.
    /// </summary>
    event Action<DetectResult> DetectCompleted;
    event Action<ProgressInfo> ProgressChanged;
    event Action<ApplyOutcome> ApplyCompleted;

    #endregion

    /// <summary>Kurulu urun ve daha yeni surum algilamasini baslatir.</summary>
    void Detect(nint hwnd);

    /// <summary>Secime gore planlar ve uygulamayi baslatir. Sonuc <see cref="ApplyCompleted"/> olayiyla doner.</summary>
    void Start(InstallRequest request, nint hwnd);

    /// <summary>Uygulamayi iptal eder.</summary>
    void Cancel();

    void Quit(int exitCode);

    /// <summary>Bootstrapper penceresi gorunmeden once acilan Burn acilis ekranini kapatir.</summary>
    void CloseSplash();

    void Log(string message);
}
