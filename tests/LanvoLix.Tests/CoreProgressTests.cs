using LanvoLix.Core;
using S = LanvoLix.Core.InstallStep;
using Sc = LanvoLix.Core.ProgressScenario;

namespace LanvoLix.Tests;

public class CoreProgressTests
{
    [Fact]
    public void Msi_action_moves_the_bar_into_its_step()
    {
        // Only upgrade is set, so the upgrade table applies.
        var scenario = PhaseProgress.ScenarioFor(uninstall: false, purge: false, upgrade: true, modify: false);
        // With no data field, the action name is cut from the message text. Here that gives
        // "InstallFiles".
        var step = MsiSteps.FromAction(MsiSteps.ParseActionName("Action 14:03:02: InstallFiles. Copying new files", null)!);

        Assert.Equal(S.CopyingFiles, step);
        // In the upgrade table, entering copying from RemovingOld counts as forward.
        // MsiFraction(60, 20) is (60 − 20) / (100 − 20) = 0.5.
        Assert.True(PhaseProgress.IsForward(scenario, S.RemovingOld, step!.Value));
        // Upgrade: Preparing 12, Stopping 10, RemovingOld 18 → copying spans 40..80.
        Assert.Equal(60, PhaseProgress.Percent(scenario, step.Value, PhaseProgress.MsiFraction(60, 20)));
    }

    /// <summary>
    /// Install copying spans 18..80, so 0.5 gives 18 + 31 = 49. 0.999 gives 79.9, which is cut to
    /// 79. NaN counts as zero. A step the scenario lacks gives null rather than a percent.
    /// </summary>
    [Theory]
    [InlineData(Sc.Install, S.CopyingFiles, 0.5, 49)]
    [InlineData(Sc.Install, S.CopyingFiles, 0.999, 79)]  // rounds toward zero
    [InlineData(Sc.Upgrade, S.RemovingOld, 1.0, 40)]
    [InlineData(Sc.Modify, S.StartingService, 0.0, 87)]
    [InlineData(Sc.Uninstall, S.RemovingFiles, 0.5, 62)]
    [InlineData(Sc.Purge, S.BackingUp, 1.0, 45)]
    [InlineData(Sc.Purge, S.DeletingFolder, 0.0, 77)]
    [InlineData(Sc.Install, S.CopyingFiles, 2.0, 80)]    // fraction clamped
    [InlineData(Sc.Install, S.CopyingFiles, double.NaN, 18)]
    [InlineData(Sc.Purge, S.RemovingFiles, 0.5, 66)]     // borrows RemovingOld's 55..77
    [InlineData(Sc.Install, S.RemovingOld, 0.5, null)]   // not in the scenario
    [InlineData(Sc.Uninstall, S.CopyingFiles, 0.5, null)]
    public void Percent_is_step_start_plus_weight_times_fraction(Sc sc, S step, double f, int? expected)
        => Assert.Equal(expected, PhaseProgress.Percent(sc, step, f));

    [Theory]
    [InlineData(Sc.Install)]
    [InlineData(Sc.Upgrade)]
    [InlineData(Sc.Modify)]
    [InlineData(Sc.Uninstall)]
    [InlineData(Sc.Purge)]
    public void Every_scenario_ends_at_the_ceiling(Sc sc)
    {
        // Finishing starts at 97 in every scenario.
        Assert.Equal(97, PhaseProgress.Percent(sc, S.Finishing, 0));
        Assert.Equal(PhaseProgress.Ceiling, PhaseProgress.Percent(sc, S.Finishing, 1));
    }

    /// <summary>
    /// A null current step always counts as forward, and so does repeating a step. A step outside
    /// the table on either side is never held back. In Purge, RemovingFiles uses RemovingOld's
    /// slot, so moving between them is forward, but going from DeletingFolder back to RemovingFiles
    /// is not.
    /// </summary>
    [Theory]
    [InlineData(Sc.Install, null, S.Finishing, true)]
    [InlineData(Sc.Install, S.Registering, S.CopyingFiles, false)]
    [InlineData(Sc.Install, S.CopyingFiles, S.CopyingFiles, true)]
    [InlineData(Sc.Install, S.RemovingOld, S.Preparing, true)]     // current outside table
    [InlineData(Sc.Install, S.Finishing, S.BackingUp, true)]       // next outside table
    [InlineData(Sc.Purge, S.RemovingOld, S.RemovingFiles, true)]
    [InlineData(Sc.Purge, S.RemovingFiles, S.DeletingFolder, true)]
    [InlineData(Sc.Purge, S.DeletingFolder, S.RemovingFiles, false)]
    public void Forward_follows_the_scenario_table(Sc sc, S? current, S next, bool forward)
        => Assert.Equal(forward, PhaseProgress.IsForward(sc, current, next));

    /// <summary>
    /// Creep is 0.9·(1 − e^(−elapsed/expected)), so it stays below 0.9. A zero expected duration
    /// yields 0.
    /// </summary>
    [Theory]
    [InlineData(0, 60, 0.0)]
    [InlineData(30, 0, 0.0)]
    [InlineData(60, 60, 0.568909)]   // 0.9·(1 − 1/e)
    [InlineData(1e6, 60, 0.9)]
    public void Creep_approaches_ninety_percent(double elapsed, double expected, double value)
    {
        var c = PhaseProgress.Creep(elapsed, expected);
        Assert.Equal(value, c, 5);
        Assert.InRange(c, 0, 0.9);
    }

    [Theory]
    [InlineData(60, 20, 0.5)]
    [InlineData(10, 20, 0.0)]
    [InlineData(100, 99, 1.0)]
    [InlineData(150, -10, 1.0)]
    public void Msi_fraction_counts_from_the_percent_at_phase_start(int now, int atStart, double expected)
        => Assert.Equal(expected, PhaseProgress.MsiFraction(now, atStart), 6);

    /// <summary>
    /// Purge applies only together with uninstall. Modify wins over upgrade. With neither set, the
    /// scenario is Install whatever purge says.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, true, Sc.Purge)]
    [InlineData(true, false, true, true, Sc.Uninstall)]
    [InlineData(false, true, true, true, Sc.Modify)]
    [InlineData(false, false, true, false, Sc.Upgrade)]
    [InlineData(false, true, false, false, Sc.Install)]
    public void Scenario_follows_the_wizard_flags(bool uninstall, bool purge, bool upgrade, bool modify, Sc expected)
        => Assert.Equal(expected, PhaseProgress.ScenarioFor(uninstall, purge, upgrade, modify));

    /// <summary>
    /// The MSI phase of a purge is drawn as RemovingOld.
    /// </summary>
    [Theory]
    [InlineData(PurgePhase.Stop, S.StoppingAltelor)]
    [InlineData(PurgePhase.Backup, S.BackingUp)]
    [InlineData(PurgePhase.Msi, S.RemovingOld)]
    [InlineData(PurgePhase.Db, S.DroppingDatabases)]
    [InlineData(PurgePhase.Files, S.DeletingFolder)]
    [InlineData(PurgePhase.Done, S.Finishing)]
    public void Purge_phase_maps_to_its_step(PurgePhase p, S expected) => Assert.Equal(expected, PhaseProgress.StepFor(p));

    /// <summary>
    /// Custom and standard action names both map. A null name maps to null instead of throwing.
    /// </summary>
    [Theory]
    [InlineData("AltelorStop", S.StoppingAltelor)]
    [InlineData("RemoveExistingProducts", S.RemovingOld)]
    [InlineData("RemoveFolders", S.RemovingFiles)]
    [InlineData("Wix4ConfigureServices_X64", S.Registering)]
    [InlineData("AltelorConfigure", S.Configuring)]
    [InlineData("AltelorRestore", S.Restoring)]
    [InlineData("AltelorPurge", S.BackingUp)]
    [InlineData("AltelorPurgeFiles", S.DeletingFolder)]
    [InlineData("StartServices", S.StartingService)]
    [InlineData("InstallFinalize", S.Finishing)]
    [InlineData(null, null)]
    public void Msi_action_maps_to_a_step(string? action, S? expected) => Assert.Equal(expected, MsiSteps.FromAction(action!));

    /// <summary>
    /// A data field that is not blank wins after trimming. Otherwise the name is the text after the
    /// "Action ...: " prefix, up to the first period. No separator, or nothing after it, gives
    /// null.
    /// </summary>
    [Theory]
    [InlineData("Action 14:03:02: InstallFiles. Copying new files", null, "InstallFiles")]
    [InlineData("Action: AltelorPurge", null, "AltelorPurge")]
    [InlineData("Action 14:03:02: InstallFiles. Copying", " RemoveFiles ", "RemoveFiles")]
    [InlineData("Action 14:03:02: InstallFiles. Copying", " ", "InstallFiles")]
    [InlineData("no separator here", null, null)]
    [InlineData("Action 14:03:02: ", null, null)]
    [InlineData(null, null, null)]
    public void Action_name_comes_from_data_or_the_message(string? message, string? data0, string? expected)
        => Assert.Equal(expected, MsiSteps.ParseActionName(message, data0 is null ? null : [data0]));
}
