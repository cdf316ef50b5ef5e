namespace LanvoLix.ViewModels;

/// <summary>The wizard pages.</summary>
public enum Page
{
    /// <summary>Install: Welcome. Modify/Repair: re-pick the install folder.</summary>
    Welcome,
    /// <summary>Modify: the maintenance menu (Modify / Repair / Uninstall).</summary>
    Maintenance,
    /// <summary>Install: configure where the folders go.</summary>
    Location,
    /// <summary>Install: restore the backup? (hidden when there is no backup.)</summary>
    Restore,
    /// <summary>Install: does the server have a database yet?</summary>
    Database,
    /// <summary>Install: optional device drivers.</summary>
    Drivers,
    /// <summary>Install: pre-flight checks.</summary>
    Checks,
    /// <summary>Install: review and go.</summary>
    Ready,
    /// <summary>Modify &gt; Uninstall: are you sure?</summary>
    Uninstall,
    /// <summary>All operations: progress with a live log.</summary>
    Progress,
    /// <summary>Before the bootstrapper has applied the MSI.</summary>
    Starting = 11,
    /// <summary>The plan aborted (e.g. blocked on a version downgrade).</summary>
    Failed = 12,
    /// <summary>After success (finish) or after rollback (exit).</summary>
    Finish = 10,
}
