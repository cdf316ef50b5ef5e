/*
 * Turns installer progress messages into install steps. ParseActionName extracts an action name
 * from a message or its data fields, and FromAction classifies that name into an InstallStep.
 * Matching is exact and case-sensitive, and names not listed map to null.
 */
namespace LanvoLix.Core;

/// <summary>MSI eylem adlarını kurulum adımlarına eşler.</summary>
public static class MsiSteps
{
    public static InstallStep? FromAction(string action) => action switch
    {
        "AltelorHalt" or "AltelorStop" or "StopServices" => InstallStep.StoppingAltelor,
        "RemoveExistingProducts" => InstallStep.RemovingOld,
        "InstallFiles" or "MoveFiles" or "DuplicateFiles" or "PatchFiles" => InstallStep.CopyingFiles,
        "DeleteServices" or "RemoveFiles" or "RemoveFolders" => InstallStep.RemovingFiles,
        "InstallServices" or "CreateShortcuts" or "WriteRegistryValues"
            or "WriteEnvironmentStrings" or "Wix4ExecSecureObjects_X64"
            or "Wix4ConfigureServices_X64" or "Wix4SchedSecureObjects_X64"
            or "Wix4CreateInternetShortcuts_X64" => InstallStep.Registering,
        "AltelorConfigure" => InstallStep.Configuring,
        "AltelorRestore" => InstallStep.Restoring,
        "AltelorPurge" => InstallStep.BackingUp,
        "AltelorPurgeFiles" => InstallStep.DeletingFolder,
        "StartServices" => InstallStep.StartingService,
        "PublishProduct" or "RegisterProduct" or "InstallFinalize" => InstallStep.Finishing,
        _ => null
    };

    /// <summary>Eylem adını önce <paramref name="data"/>[0]'dan, yoksa iletideki son <c>": "</c> ile
    /// ardından gelen ilk nokta arasından alır; bulunamazsa null.</summary>
    public static string? ParseActionName(string? message, IList<string>? data)
    {
        // A non-blank first data field wins over the message text and is returned trimmed.
        if (data != null && data.Count > 0 && !string.IsNullOrWhiteSpace(data[0]))
            return data[0].Trim();
        if (string.IsNullOrEmpty(message)) return null;
        int i = message.IndexOf(": ", StringComparison.Ordinal);
        int j = message.LastIndexOf(": ", StringComparison.Ordinal);
        // With two or more ": " separators the name starts after the last one, otherwise after the
        // only one: "a: b: Name. rest" yields "Name".
        int start = j >= 0 && j != i ? j + 2 : i + 2;
        // With no separator, i is -1 and start becomes 1, so this check catches that case as well
        // as a separator at the very end.
        if (start <= 1 || start >= message.Length) return null;
        int end = message.IndexOf('.', start);
        return (end > start ? message[start..end] : message[start..]).Trim();
    }
}
