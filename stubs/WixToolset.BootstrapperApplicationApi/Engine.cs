// A plain stand-in for the WiX Burn engine, which no registry serves here: only what AltelorBootstrapper.cs
// calls. It installs nothing: Detect finds nothing installed, Plan plans nothing, Apply changes nothing.

using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;

namespace WixToolset.BootstrapperApplicationApi;

/// <summary>Display mode and action from the command-line switches.</summary>
public interface IBootstrapperCommand
{
    Display Display { get; }
    LaunchAction Action { get; }
    ParsedCommandLine ParseCommandLine();
}

/// <summary>The command line's NAME=value variables and the arguments the engine does not know.</summary>
public sealed class ParsedCommandLine
{
    private readonly List<KeyValuePair<string, string>> _variables;

    internal ParsedCommandLine(List<KeyValuePair<string, string>> variables, string[] unknown) =>
        (_variables, UnknownCommandLineArgs) = (variables, unknown);

    public string[] UnknownCommandLineArgs { get; }

    /// <summary>Sets the NAME=value variables named in <paramref name="overridableVariables"/> (null: all).</summary>
    public void SetOverridableVariables(IReadOnlyCollection<string>? overridableVariables, Engine engine)
    {
        foreach (var (name, value) in _variables)
            if (overridableVariables is null || overridableVariables.Contains(name, StringComparer.OrdinalIgnoreCase))
                engine.SetVariableString(name, value, false);
    }
}

public sealed class BootstrapperApplicationData
{
    public BundleData Bundle { get; } = new();
}

public sealed class BundleData
{
    /// <summary>The stand-in reads no bundle manifest: null, the command line may set any variable.</summary>
    public IReadOnlyCollection<string>? OverridableVariables => null;
}

internal sealed record BootstrapperCommand(Display Display, LaunchAction Action, ParsedCommandLine Parsed) : IBootstrapperCommand
{
    public ParsedCommandLine ParseCommandLine() => Parsed;
}

/// <summary>Variables live in a dictionary; Detect/Plan/Apply answer on a background thread.</summary>
public sealed class Engine
{
    private readonly BootstrapperApplication _app;
    private readonly ConcurrentDictionary<string, string> _variables = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _logPath = Path.Combine(Path.GetTempPath(), $"ALTELOR-stand-in-engine_{DateTime.Now:yyyyMMdd_HHmmss}_{Environment.ProcessId}.log");
    private readonly Lock _logLock = new();

    internal Engine(BootstrapperApplication app, string[] args)
    {
        _app = app;
        var display = Display.Full;
        var action = LaunchAction.Install;
        var variables = new List<KeyValuePair<string, string>>();
        var unknown = new List<string>();
        foreach (var arg in args)
        {
            var eq = arg.IndexOf('=');
            if (arg.Length > 1 && arg[0] is '/' or '-')
            {
                switch (arg[1..].ToLowerInvariant())
                {
                    case "quiet" or "q" or "silent": display = Display.None; break;
                    case "passive": display = Display.Passive; break;
                    case "uninstall": action = LaunchAction.Uninstall; break;
                    case "repair": action = LaunchAction.Repair; break;
                    case "modify": action = LaunchAction.Modify; break;
                    case "help" or "h" or "?": action = LaunchAction.Help; break;
                    // Switches this stub does not name, such as /log or /norestart, end up in
                    // UnknownCommandLineArgs, unlike Burn, which handles them itself.
                    default: unknown.Add(arg); break;
                }
            }
            else if (eq > 0) variables.Add(new(arg[..eq], arg[(eq + 1)..]));
            else unknown.Add(arg);
        }
        Command = new BootstrapperCommand(display, action, new ParsedCommandLine(variables, unknown.ToArray()));
        _variables["WixBundleLog"] = _logPath;
        // This stub takes WixBundleVersion from the entry assembly's version, or "0.0.0" if there
        // is none; Burn sets it from the bundle's own version.
        _variables["WixBundleVersion"] = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";
        Log(LogLevel.Standard, $"stand-in for the WiX Burn engine, installs nothing; action {action}, display {display}");
    }

    internal IBootstrapperCommand Command { get; }

    internal int ExitCode { get; private set; }

    public bool ContainsVariable(string name) => _variables.ContainsKey(name);

    public string GetVariableString(string name) =>
        _variables.TryGetValue(name, out var value) ? value : throw new KeyNotFoundException("variable not set: " + name);

    public string GetVariableVersion(string name) => GetVariableString(name);

    /// <param name="formatted">Ignored: the value is kept as given.</param>
    public void SetVariableString(string name, string value, bool formatted) => _variables[name] = value;

    public void Detect(nint hwnd) => Answer("detect", () =>
    {
        _app.OnDetectBegin(new DetectBeginEventArgs());
        _app.OnDetectComplete(new DetectCompleteEventArgs(0));
    });

    public void Plan(LaunchAction action) => Answer("plan " + action, () => _app.OnPlanComplete(new PlanCompleteEventArgs(0)));

    public void Apply(nint hwnd) => Answer("apply", () =>
    {
        _app.OnApplyBegin(new ApplyBeginEventArgs());
        var progress = new ProgressEventArgs(100);
        _app.OnProgress(progress);
        _app.OnApplyComplete(new ApplyCompleteEventArgs(progress.Cancel ? unchecked((int)0x80070642) : 0, ApplyRestart.None));
    });

    /// <summary>
    /// This only records and logs the exit code; Burn's Quit also tells the engine to shut down the
    /// application.
    /// </summary>
    public void Quit(int exitCode)
    {
        ExitCode = exitCode;
        Log(LogLevel.Standard, "quit " + exitCode);
    }

    /// <summary>
    /// This stub does nothing here; Burn closes the bundle's splash screen window.
    /// </summary>
    public void CloseSplashScreen() { }

    /// <summary>Appends to the <c>WixBundleLog</c> file.</summary>
    public void Log(LogLevel level, string message)
    {
        lock (_logLock)
            try { File.AppendAllText(_logPath, $"[{DateTime.Now:HH:mm:ss.fff}] {level}: {message}{Environment.NewLine}"); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Compares dotted versions ("1.5.2741", optional leading v): -1, 0 or 1.</summary>
    public int CompareVersions(string version1, string version2)
    {
        string[] a = version1.Trim().TrimStart('v', 'V').Split('.'), b = version2.Trim().TrimStart('v', 'V').Split('.');
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            string x = i < a.Length ? a[i] : "0", y = i < b.Length ? b[i] : "0";
            var c = long.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out var nx)
                    && long.TryParse(y, NumberStyles.None, CultureInfo.InvariantCulture, out var ny)
                ? nx.CompareTo(ny) : string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            if (c != 0) return Math.Sign(c);
        }
        return 0;
    }

    // Like Burn, answer on another thread; the application dispatches what it shows.
    private void Answer(string what, Action callbacks)
    {
        Log(LogLevel.Standard, what);
        Task.Run(() =>
        {
            try { callbacks(); }
            catch (Exception ex) { Log(LogLevel.Standard, $"{what}: the application threw {ex}"); }
        });
    }
}
