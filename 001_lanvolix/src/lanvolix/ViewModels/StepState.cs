namespace LanvoLix.ViewModels;

/// <summary>The state of one step marker (number ring / check) in the step column.</summary>
public enum StepState
{
    /// <summary>
    /// Future is the enum's zero value, so an unset marker reads as not reached.
    /// </summary>
    Future,
    Current,
    Done,
    Error,
    Busy,
}
