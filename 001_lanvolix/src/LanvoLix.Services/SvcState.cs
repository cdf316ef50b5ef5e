/*
 * Declares three service states: Missing, Running and Stopped.
 */
namespace LanvoLix.Services;

public enum SvcState { Missing, Running, Stopped }
