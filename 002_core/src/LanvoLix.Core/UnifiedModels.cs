/*
 * Enums shared by the install, upgrade, uninstall and purge flows, covering scope, scenario, step,
 * path problem, purge phase and database kind.
 */
namespace LanvoLix.Core;

/// <summary>Akışlar arası ortak sözleşme.</summary>
public enum RemovalScope { Program, Full, Backup }
public enum ProgressScenario { Install, Upgrade, Modify, Uninstall, Purge }
public enum RemovalKind { SameLine, OtherLine, Legacy }

/// <summary>
/// Members map to ints in declaration order, so inserting one in the middle renumbers every later
/// member.
/// </summary>
public enum InstallStep {
    Preparing, StoppingAltelor, RemovingOld, CopyingFiles,
    Registering, Configuring, Restoring, StartingService,
    RemovingFiles, BackingUp, DroppingDatabases, DeletingFolder, Finishing
}

/// <summary>Yolla ilgili kabul-edilemez durumlar.</summary>
public enum PathIssue {
    /// <summary>
    /// None is the default value 0, so an unset PathIssue reads as no issue.
    /// </summary>
    None, Empty, NotAbsolute, Network, InvalidChars,
    DriveRoot, ProgramFiles, Windows, NoDrive
}

/// <summary>Purge adımları.</summary>
public enum PurgePhase { Stop, Backup, Msi, Db, Files, Done }

/// <summary>Veritabanı kimlikleri (0=proje-1=geçmiş-2=ayarlar).</summary>
public enum LineDbKind { Project, History, Registry }
