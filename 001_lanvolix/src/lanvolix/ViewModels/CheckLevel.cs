/*
 * Lists five levels a check can report: Running, Ok, Info, Warn, Block.
 */
namespace LanvoLix.ViewModels;

public enum CheckLevel { Running, Ok, Info, Warn, Block }
