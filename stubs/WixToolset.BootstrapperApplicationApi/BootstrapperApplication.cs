// A plain stand-in for the WiX Burn engine, which no registry serves here: only what AltelorBootstrapper.cs
// calls. It installs nothing.

namespace WixToolset.BootstrapperApplicationApi;

/// <summary>Base of a bootstrapper application: the engine calls the <c>On…</c> methods, then <see cref="Run"/>.</summary>
public abstract class BootstrapperApplication
{
    protected internal Engine engine = null!;

    /// <summary>Runs the application, which ends with <c>engine.Quit(exitCode)</c>.</summary>
    protected abstract void Run();

    internal void RunApplication() => Run();

    /// <summary>
    /// These On… bodies are empty in this stub; in WiX the base On… methods raise the matching
    /// event, so only overrides react here.
    /// </summary>
    protected internal virtual void OnCreate(CreateEventArgs args) { }
    protected internal virtual void OnStartup(StartupEventArgs args) { }
    protected internal virtual void OnDetectBegin(DetectBeginEventArgs args) { }
    protected internal virtual void OnDetectRelatedMsiPackage(DetectRelatedMsiPackageEventArgs args) { }
    protected internal virtual void OnDetectRelatedBundle(DetectRelatedBundleEventArgs args) { }
    protected internal virtual void OnDetectMsiFeature(DetectMsiFeatureEventArgs args) { }
    protected internal virtual void OnDetectPackageComplete(DetectPackageCompleteEventArgs args) { }
    protected internal virtual void OnDetectComplete(DetectCompleteEventArgs args) { }
    protected internal virtual void OnPlanMsiFeature(PlanMsiFeatureEventArgs args) { }
    protected internal virtual void OnPlanRelatedBundle(PlanRelatedBundleEventArgs args) { }
    protected internal virtual void OnPlanComplete(PlanCompleteEventArgs args) { }
    protected internal virtual void OnApplyBegin(ApplyBeginEventArgs args) { }
    protected internal virtual void OnExecutePackageBegin(ExecutePackageBeginEventArgs args) { }
    protected internal virtual void OnExecuteProgress(ExecuteProgressEventArgs args) { }
    protected internal virtual void OnElevateBegin(ElevateBeginEventArgs args) { }
    protected internal virtual void OnElevateComplete(ElevateCompleteEventArgs args) { }
    protected internal virtual void OnCacheBegin(CacheBeginEventArgs args) { }
    protected internal virtual void OnCacheComplete(CacheCompleteEventArgs args) { }
    protected internal virtual void OnCacheAcquireProgress(CacheAcquireProgressEventArgs args) { }
    protected internal virtual void OnCacheVerifyProgress(CacheVerifyProgressEventArgs args) { }
    protected internal virtual void OnCachePayloadExtractProgress(CachePayloadExtractProgressEventArgs args) { }
    protected internal virtual void OnProgress(ProgressEventArgs args) { }
    protected internal virtual void OnExecuteMsiMessage(ExecuteMsiMessageEventArgs args) { }
    protected internal virtual void OnExecuteFilesInUse(ExecuteFilesInUseEventArgs args) { }
    protected internal virtual void OnError(ErrorEventArgs args) { }
    protected internal virtual void OnApplyComplete(ApplyCompleteEventArgs args) { }
}

/// <summary>Starts a bootstrapper application under the stand-in engine.</summary>
public static class ManagedBootstrapperApplication
{
    /// <summary>Reads the process command line, then create → startup → <c>Run()</c>; returns the code
    /// given to <c>engine.Quit</c> (0 if none).</summary>
    public static int Run(BootstrapperApplication app)
    {
        var engine = app.engine = new Engine(app, Environment.GetCommandLineArgs()[1..]);
        app.OnCreate(new CreateEventArgs(engine.Command));
        app.OnStartup(new StartupEventArgs());
        app.RunApplication();
        return engine.ExitCode;
    }
}
