namespace LanvoLix.Core;

/// <summary>
/// Real-phase progress. Each scenario has an ordered table of step weights; a
/// step's percent is its start plus its weight times the step's own fraction.
/// 99 is the ceiling.
/// </summary>
public static class PhaseProgress
{
    /// <summary>Weights per scenario per step, ordered.</summary>
    static readonly Dictionary<ProgressScenario, (InstallStep S, int W)[]> Tables = new()
    {
        [ProgressScenario.Install] = new (InstallStep, int)[]
        {
            (InstallStep.Preparing, 15), (InstallStep.StoppingAltelor, 3), (InstallStep.CopyingFiles, 62),
            (InstallStep.Registering, 5), (InstallStep.Configuring, 3), (InstallStep.Restoring, 2),
            (InstallStep.StartingService, 7), (InstallStep.Finishing, 2),
        },
        [ProgressScenario.Upgrade] = new (InstallStep, int)[]
        {
            (InstallStep.Preparing, 12), (InstallStep.StoppingAltelor, 10), (InstallStep.RemovingOld, 18),
            (InstallStep.CopyingFiles, 40), (InstallStep.Registering, 5), (InstallStep.Configuring, 3),
            (InstallStep.Restoring, 2), (InstallStep.StartingService, 7), (InstallStep.Finishing, 2),
        },
        [ProgressScenario.Modify] = new (InstallStep, int)[]
        {
            (InstallStep.Preparing, 10), (InstallStep.StoppingAltelor, 10), (InstallStep.CopyingFiles, 55),
            (InstallStep.Registering, 7), (InstallStep.Configuring, 5), (InstallStep.StartingService, 10),
            (InstallStep.Finishing, 2),
        },
        [ProgressScenario.Uninstall] = new (InstallStep, int)[]
        {
            (InstallStep.Preparing, 8), (InstallStep.StoppingAltelor, 20),
            (InstallStep.RemovingFiles, 69), (InstallStep.Finishing, 2),
        },
        [ProgressScenario.Purge] = new (InstallStep, int)[]
        {
            (InstallStep.Preparing, 4), (InstallStep.StoppingAltelor, 8), (InstallStep.BackingUp, 33),
            (InstallStep.DroppingDatabases, 10), (InstallStep.RemovingOld, 22),
            // Purge's file phase maps to DeletingFolder (see StepFor), so
            // RemovingFiles carries no weight of its own here.
            (InstallStep.RemovingFiles, 0), (InstallStep.DeletingFolder, 20),
            (InstallStep.Finishing, 2),
        },
    };

    /// <summary>
    /// Every table's weights sum to exactly 99, so each scenario's last step ends at the ceiling.
    /// Changing one weight means rebalancing another.
    /// </summary>
    public const int Ceiling = 99;

    /// <summary>`[cum, cum+w]` for <paramref name="step"/>, or null if it isn't in the table.</summary>
    public static (int From, int To)? Range(ProgressScenario scenario, InstallStep step)
    {
        int cum = 0;
        // A scenario with no table throws KeyNotFoundException here. If a step is listed twice,
        // its first entry wins.
        foreach (var (s, w) in Tables[scenario])
        {
            // Install's CopyingFiles starts after 15+3, so its range is (18, 80).
            if (s == step) return (cum, cum + w);
            cum += w;
        }
        return null;
    }

    /// <summary>`from + (to − from) × fraction`, rounded toward zero and capped at
    /// <see cref="Ceiling"/>; null if the step isn't in the scenario's table.</summary>
    public static int? Percent(ProgressScenario scenario, InstallStep step, double fraction)
    {
        var r = Range(scenario, step);
        if (r is null) return null;
        var (from, to) = r.Value;
        // In purge, RemovingFiles has no weight of its own; it borrows RemovingOld's range.
        if (to <= from && scenario == ProgressScenario.Purge && step == InstallStep.RemovingFiles)
        {
            // Purge's RemovingOld spans 55–77, so RemovingFiles reports inside that span.
            var o = Range(scenario, InstallStep.RemovingOld)!.Value;
            (from, to) = (o.From, o.To);
        }
        var f = double.IsNaN(fraction) ? 0.0 : Math.Clamp(fraction, 0.0, 1.0);
        // Install CopyingFiles at fraction 0.5 gives 18 + trunc(62 × 0.5) = 49. At 1.0 it reaches
        // the step's end, never above 99.
        return Math.Min(Ceiling, from + (int)Math.Round((to - from) * f, MidpointRounding.ToZero));
    }

    /// <summary>
    /// Whether moving <paramref name="current"/> to <paramref name="next"/> is
    /// going forward in the scenario's table. A missing current step, or a step
    /// outside the table, counts as forward.
    /// </summary>
    public static bool IsForward(ProgressScenario scenario, InstallStep? current, InstallStep next)
    {
        if (current is null) return true;
        var cur = Range(scenario, current.Value);
        var nxt = Range(scenario, next);
        if (cur is null || nxt is null) return true;
        // Purge's RemovingFiles is placed at RemovingOld's start (55), matching Percent, not at
        // its zero-width slot at 77.
        var nextFrom = scenario == ProgressScenario.Purge && next == InstallStep.RemovingFiles
            ? Range(scenario, InstallStep.RemovingOld)!.Value.From
            : nxt.Value.From;
        var curFrom = scenario == ProgressScenario.Purge && current == InstallStep.RemovingFiles
            ? Range(scenario, InstallStep.RemovingOld)!.Value.From
            : cur.Value.From;
        // An equal start counts as forward, so repeating a step passes. In purge, moving between
        // RemovingOld and RemovingFiles in either direction also passes.
        return nextFrom >= curFrom;
    }

    /// <summary>`0.9 × (1 − e^(−elapsed/expected))` — about 57% after one expected
    /// duration, asymptoting to 0.9, never reaching 1 on its own.</summary>
    public static double Creep(double elapsedSeconds, double expectedSeconds)
    {
        // Zero or negative elapsed or expected time gives no progress rather than dividing by
        // zero.
        if (elapsedSeconds <= 0 || expectedSeconds <= 0) return 0;
        // At twice the expected duration this is 0.9 × (1 − e^−2) ≈ 0.78.
        return 0.9 * (1 - Math.Exp(-elapsedSeconds / expectedSeconds));
    }

    /// <summary>
    /// Typical seconds per step, for Creep's expectedSeconds. Unlisted steps get 10.
    /// </summary>
    public static double ExpectedSeconds(InstallStep step) => step switch
    {
        InstallStep.Preparing => 60,
        InstallStep.StoppingAltelor => 45,
        InstallStep.RemovingOld => 90,
        InstallStep.CopyingFiles => 120,
        InstallStep.RemovingFiles => 60,
        InstallStep.Restoring => 60,
        InstallStep.BackingUp => 60,
        InstallStep.DeletingFolder => 40,
        InstallStep.StartingService => 20,
        InstallStep.DroppingDatabases => 20,
        _ => 10,
    };

    /// <summary>
    /// The share of the remaining 0–100 covered since atStart, with both inputs clamped first.
    /// atStart 40, now 70 gives 30/60 = 0.5. No movement, or going back, gives 0.
    /// </summary>
    public static double MsiFraction(int now, int atStart)
    {
        var start = Math.Clamp(atStart, 0, 100);
        var current = Math.Clamp(now, 0, 100);
        return current <= start
            ? 0
            : (double)(current - start) / Math.Max(1, 100 - start);
    }

    public static ProgressScenario ScenarioFor(bool uninstall, bool purge, bool upgrade, bool modify)
    {
        // Uninstall beats every other flag, and purge only counts together with it. Modify beats
        // upgrade.
        if (uninstall) return purge ? ProgressScenario.Purge : ProgressScenario.Uninstall;
        if (modify) return ProgressScenario.Modify;
        return upgrade ? ProgressScenario.Upgrade : ProgressScenario.Install;
    }

    /// <summary>
    /// Files maps to DeletingFolder, which is why RemovingFiles weighs 0 in the purge table. Any
    /// phase not listed maps to Finishing.
    /// </summary>
    public static InstallStep StepFor(PurgePhase p) => p switch
    {
        PurgePhase.Stop => InstallStep.StoppingAltelor,
        PurgePhase.Backup => InstallStep.BackingUp,
        PurgePhase.Msi => InstallStep.RemovingOld,
        PurgePhase.Db => InstallStep.DroppingDatabases,
        PurgePhase.Files => InstallStep.DeletingFolder,
        _ => InstallStep.Finishing,
    };
}
