// A plain stand-in for the WiX Burn engine, which no registry serves here: the callback arguments and enums
// AltelorBootstrapper.cs uses, with only the members it reads or sets. It installs nothing.

namespace WixToolset.BootstrapperApplicationApi;

/// <summary>
/// Burn's Display also has Unknown, and the numbers differ: Full is 0 here but not in Burn. A
/// stored or cast number therefore means something else there.
/// </summary>
public enum Display { Full, Passive, None, Embedded }

/// <summary>
/// Burn's LaunchAction has more members, such as Unknown, Layout and Cache, and other numbers:
/// Install is 0 here but not in Burn.
/// </summary>
public enum LaunchAction { Install, Uninstall, UnsafeUninstall, Repair, Modify, Help }

public enum RelatedOperation { None, MajorUpgrade, Downgrade }

public enum RelationType { None, Upgrade }

public enum FeatureState { Absent, Local }

public enum PackageState { Absent, Present }

public enum RequestState { None }

public enum InstallMessage { ActionStart }

/// <summary>
/// Burn's Result has many more members, such as Ok, Abort and Retry. Here only these three can be
/// returned from the callbacks.
/// </summary>
public enum Result { None, Ignore, Cancel }

public enum LogLevel { Standard }

public enum ApplyRestart { None, RestartRequired, RestartInitiated }

public sealed class CreateEventArgs(IBootstrapperCommand command) : EventArgs
{
    public IBootstrapperCommand Command { get; } = command;
}

public sealed class StartupEventArgs : EventArgs;

public sealed class DetectBeginEventArgs : EventArgs;

public sealed class DetectRelatedMsiPackageEventArgs : EventArgs
{
    public string PackageId { get; init; } = "";
    public string ProductCode { get; init; } = "";
    public string Version { get; init; } = "";
    public RelatedOperation Operation { get; init; }
}

public sealed class DetectRelatedBundleEventArgs : EventArgs
{
    public string ProductCode { get; init; } = "";
    public string Version { get; init; } = "";
    public RelationType RelationType { get; init; }
}

public sealed class DetectMsiFeatureEventArgs : EventArgs
{
    public string PackageId { get; init; } = "";
    public string FeatureId { get; init; } = "";
    public FeatureState State { get; init; }
}

public sealed class DetectPackageCompleteEventArgs : EventArgs
{
    public string PackageId { get; init; } = "";
    public PackageState State { get; init; }
}

public sealed class DetectCompleteEventArgs(int status) : EventArgs
{
    /// <summary>HRESULT (also in the other Status members): negative on failure.</summary>
    public int Status { get; } = status;
}

public sealed class PlanMsiFeatureEventArgs : EventArgs
{
    public string PackageId { get; init; } = "";
    public string FeatureId { get; init; } = "";
    public FeatureState State { get; set; }
}

public sealed class PlanRelatedBundleEventArgs : EventArgs
{
    public string BundleId { get; init; } = "";
    public RequestState RecommendedState { get; init; }
    public RequestState State { get; set; }
}

public sealed class PlanCompleteEventArgs(int status) : EventArgs
{
    public int Status { get; } = status;
}

public sealed class ApplyBeginEventArgs : EventArgs;

public sealed class ExecutePackageBeginEventArgs : EventArgs
{
    public string PackageId { get; init; } = "";
}

public sealed class ExecuteProgressEventArgs : EventArgs
{
    public string PackageId { get; init; } = "";
    public int ProgressPercentage { get; init; }
    public bool Cancel { get; set; }
}

public sealed class ElevateBeginEventArgs : EventArgs;

public sealed class ElevateCompleteEventArgs : EventArgs;

public sealed class CacheBeginEventArgs : EventArgs
{
    public bool Cancel { get; set; }
}

public sealed class CacheCompleteEventArgs : EventArgs;

public sealed class CacheAcquireProgressEventArgs : EventArgs
{
    public long Progress { get; init; }
    public long Total { get; init; }
    public int OverallPercentage { get; init; }
    public bool Cancel { get; set; }
}

public sealed class CacheVerifyProgressEventArgs : EventArgs
{
    public long Progress { get; init; }
    public long Total { get; init; }
    public int OverallPercentage { get; init; }
    public bool Cancel { get; set; }
}

public sealed class CachePayloadExtractProgressEventArgs : EventArgs
{
    public bool Cancel { get; set; }
}

public sealed class ProgressEventArgs(int overallPercentage) : EventArgs
{
    public int OverallPercentage { get; } = overallPercentage;
    /// <summary>Set to stop: the apply then completes with 0x80070642 (ERROR_INSTALL_USEREXIT).</summary>
    public bool Cancel { get; set; }
}

public sealed class ExecuteMsiMessageEventArgs : EventArgs
{
    public InstallMessage MessageType { get; init; }
    public string Message { get; init; } = "";
    public IList<string> Data { get; init; } = [];
    public Result Result { get; set; }
}

public sealed class ExecuteFilesInUseEventArgs : EventArgs
{
    public IReadOnlyList<string> Files { get; init; } = [];
    public Result Result { get; set; }
}

public sealed class ErrorEventArgs : EventArgs
{
    public int ErrorType { get; init; }
    public string? PackageId { get; init; }
    public int ErrorCode { get; init; }
    public string ErrorMessage { get; init; } = "";
}

public sealed class ApplyCompleteEventArgs(int status, ApplyRestart restart) : EventArgs
{
    public int Status { get; } = status;
    public ApplyRestart Restart { get; } = restart;
}
