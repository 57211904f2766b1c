using BrineLio.Core.Performance;

namespace BrineLio.Core.Dungeons;

/// <param name="IsSolo">Run was made alone (party size of one), compared against solo runs only.</param>
/// <param name="ComparedRuns">How many earlier runs the grading was based on — the grading is skipped while
/// this stays under <see cref="CalibrationRuns"/>.</param>
/// <param name="Stats">Every metric of the run with the average and best value of the comparable
/// runs, which grade applies (none for a metric that is not graded) and whether this run beat that best.</param>
public sealed record DungeonPerformance(
    string Weapon,
    bool IsSolo,
    int ComparedRuns,
    IReadOnlyList<PerformanceStat> Stats)
{
    /// <summary>The grading only starts once at least this many earlier runs exist — the grade before shifts
    /// a lot.</summary>
    public const int CalibrationRuns = 5;

    public GradeReference Reference { get; init; }
    public bool AloneInRole { get; init; }

    /// <summary>Graded against too few earlier runs, no grades yet.</summary>
    public bool IsCalibrating => Reference == GradeReference.Personal && ComparedRuns < CalibrationRuns;

    /// <summary>Grades the run against the other party members: damage, healing and damage taken per second
    /// and as party share, and deaths.</summary>
    public static DungeonPerformance? EvaluateAgainstGroup(
        DungeonRun run,
        CombatRole role)
    {
        // Only finished runs are graded, and only when the own player also appears by name in the
        // party list; otherwise the result is null.
        if (run.IsCurrent || run.Me is not { } me ||
            run.Players.FirstOrDefault(p => p.Name == me.Name) is not { } own)
            return null;

        // Clamped to at least one second, so a zero-length run gives finite per-second values.
        var seconds = Math.Max(1, run.Duration.TotalSeconds);
        // Recomputed on every use. A zero total makes Share return 0 rather than dividing by zero.
        double Total(Func<DungeonPlayer, double> pick) => run.Players.Sum(pick);

        // The other party members, each with the default role of their weapon.
        var peers = run.Players
            .Where(p => p.Name != me.Name)
            .Select(p => (Role: CombatRoles.Default(p.Weapon), Player: p))
            .ToList();

        // The own player is matched and excluded by name, so the peers list never holds the own
        // entry.
        var (stats, comparedCount, aloneInRole) = GroupGrading.Grade(role, GroupMetrics, own, peers, (metric, p) => metric switch
        {
            PerformanceMetric.Dps => p.DamagePerSecond,
            PerformanceMetric.DamageShare => Share(p.Damage, Total(x => x.Damage)),
            PerformanceMetric.HealingPerSecond => p.Healing / seconds,
            PerformanceMetric.HealingShare => Share(p.Healing, Total(x => x.Healing)),
            PerformanceMetric.DamageTakenPerSecond => p.DamageTaken / seconds,
            PerformanceMetric.DamageTakenShare => Share(p.DamageTaken, Total(x => x.DamageTaken)),
            PerformanceMetric.Deaths => run.Deaths.Count(d => d == p.Name),
            _ => 0
        });

        // A party size of one or less counts as solo, the same test Evaluate uses.
        return new DungeonPerformance(me.Weapon, me.PartySize <= 1, comparedCount, stats)
        {
            Reference = GradeReference.Group,
            AloneInRole = aloneInRole
        };
    }

    /// <param name="history">All runs, any order; every earlier run of the same kind with the same weapon and
    /// the same solo/party setup is compared.</param>
    public static DungeonPerformance? Evaluate(DungeonRun run, IEnumerable<DungeonRun> history)
    {
        // Runs under MinCombatTime return null here and are also dropped from the history below,
        // so they neither get graded nor count as comparisons.
        if (run.IsCurrent || run.Me is not { } me || me.CombatTime < MinCombatTime)
            return null;

        // Solo and party runs are never mixed in one comparison.
        var solo = me.PartySize <= 1;
        // Without a weapon nothing can match, so the list stays empty and the run stays
        // calibrating. Earlier runs that share a start time are counted once.
        var recent = me.Weapon is null
            ? []
            : history
                .Where(r => !r.IsCurrent && r.Start < run.Start && r.Kind == run.Kind &&
                            r.Me is { } earlier && earlier.Weapon == me.Weapon && (earlier.PartySize <= 1) == solo &&
                            earlier.CombatTime >= MinCombatTime)
                .DistinctBy(r => r.Start)
                .ToList();
        var comparedRuns = recent.Count;
        // Under five comparable runs, averages and bests are still reported but no grade is given.
        var calibrating = comparedRuns < CalibrationRuns;

        var stats = new List<PerformanceStat>();
        foreach (var (metric, group, higher, graded, partyOnly) in Metrics)
            // Party shares are left out of solo runs.
            if (!(partyOnly & solo))
            {
                // The same ValueOf is applied to this run and to each earlier run, so all values
                // share one scale.
                var value = ValueOf(metric, run);
                var values = recent.Select(r => ValueOf(metric, r)).ToList();
                // Deaths are kept even at zero, since zero deaths is a real result and not missing
                // data.
                if (metric != PerformanceMetric.Deaths && value == 0 && values.All(v => v == 0))
                    // No data at all, not a bad run
                    continue;
                // Null when there are no earlier runs. Then isBest is false and no grade is set.
                var avg = values.Count > 0 ? values.Average() : (double?)null;
                var best = values.Count > 0 ? (double?)(higher ? values.Max() : values.Min()) : null;
                // A new record must strictly beat the best; a tie is not flagged.
                var isBest = best is { } bestValue && (higher ? value > bestValue : value < bestValue);
                // Grading only from CalibrationRuns recent runs, before only the best comparison
                var gradeValue = graded && !calibrating && avg is not null && best is not null
                    ? (PerformanceGrade?)Rate(value, avg.Value, best.Value, higher)
                    : null;
                stats.Add(new PerformanceStat(metric, group, value, avg, best, gradeValue, isBest));
            }

        return new DungeonPerformance(me.Weapon, solo, comparedRuns, stats);
    }

    /// <summary>Grades a value against the average and best of the earlier runs: S, A, B or C.</summary>
    public static PerformanceGrade Rate(double value, double average, double best, bool higherIsBetter) => higherIsBetter
        ? value > 0 && value >= Math.Max(best * 0.95, average * 1.25) ? PerformanceGrade.S
          : value >= average * 1.10 ? PerformanceGrade.A
          : value >= average * 0.90 ? PerformanceGrade.B
          : PerformanceGrade.C
        : value <= best && (value < average || value == 0) ? PerformanceGrade.S
          : value <= average ? PerformanceGrade.A
          : value <= average * 1.5 + 0.5 ? PerformanceGrade.B
          : PerformanceGrade.C;

    /// <summary>
    /// A total of zero or less gives a share of 0 instead of a division error.
    /// </summary>
    private static double Share(double part, double total) => total > 0 ? part / total : 0;

    private static double ValueOf(PerformanceMetric metric, DungeonRun run)
    {
        var own = run.Me;
        // The own player may be missing from the list; damage, healing and damage taken then count
        // as 0.
        var player = run.Players.FirstOrDefault(p => p.Name == own.Name);
        // Per-second values use the own combat time, not the run duration, with a floor of one
        // second.
        var seconds = Math.Max(1, own.CombatTime.TotalSeconds);
        // Floored at one minute so very short runs don't inflate hourly rates. For example, 1000
        // fame in a 30 s run gives 1000 / (1/60) = 60000 per hour, not 120000.
        var hours = Math.Max(1 / 60.0, run.Duration.TotalHours);
        return metric switch
        {
            PerformanceMetric.Dps => (player?.Damage ?? 0) / seconds,
            PerformanceMetric.HealingPerSecond => (player?.Healing ?? 0) / seconds,
            PerformanceMetric.DebuffsPerSecond => own.Debuffs / seconds,
            PerformanceMetric.DamageShare => Share(player?.Damage ?? 0, run.Players.Sum(p => p.Damage)),
            PerformanceMetric.HealingShare => Share(player?.Healing ?? 0, run.Players.Sum(p => p.Healing)),
            PerformanceMetric.DamageTakenPerSecond => (player?.DamageTaken ?? 0) / seconds,
            PerformanceMetric.DamageTakenShare => Share(player?.DamageTaken ?? 0, run.Players.Sum(p => p.DamageTaken)),
            PerformanceMetric.Deaths => run.Deaths.Count(d => d == own.Name),
            PerformanceMetric.BiggestHitTaken => own.BiggestHitTaken,
            PerformanceMetric.FamePerHour => run.Fame / hours,
            PerformanceMetric.FameCreditsPerHour => run.FameCredits / hours,
            PerformanceMetric.SilverPerHour => run.Silver / hours,
            PerformanceMetric.Chests => run.Chests.Sum(c => c.Count),
            PerformanceMetric.Duration => run.Duration.TotalSeconds,
            PerformanceMetric.CombatShare => Share(own.CombatTime.TotalSeconds, run.Duration.TotalSeconds),
            _ => 0
        };
    }

    /// <summary>
    /// Each metric is listed with the roles it is graded for against the party.
    /// </summary>
    private static readonly (PerformanceMetric Metric, PerformanceGroup Group, bool Higher,
        CombatRole[] Roles)[] GroupMetrics =
    [
        (PerformanceMetric.Dps, PerformanceGroup.Combat, true,
            [CombatRole.Dps, CombatRole.Tank, CombatRole.Pierce]),
        (PerformanceMetric.DamageShare, PerformanceGroup.Combat, true, [CombatRole.Dps]),
        (PerformanceMetric.HealingPerSecond, PerformanceGroup.Combat, true, [CombatRole.Healer]),
        (PerformanceMetric.HealingShare, PerformanceGroup.Combat, true, [CombatRole.Healer]),
        (PerformanceMetric.DamageTakenPerSecond, PerformanceGroup.Survival, true, [CombatRole.Tank]),
        (PerformanceMetric.DamageTakenShare, PerformanceGroup.Survival, true, [CombatRole.Tank]),
        (PerformanceMetric.Deaths, PerformanceGroup.Survival, false,
            [CombatRole.Dps, CombatRole.Tank, CombatRole.Healer, CombatRole.Pierce])
    ];

    /// <summary>The own combat time under which a run is not graded: shorter runs have no usable
    /// per-second values. 30 s.</summary>
    public static readonly TimeSpan MinCombatTime = TimeSpan.FromSeconds(30);

    /// <summary>Flags: higher is better, graded, only meaningful in a party.</summary>
    private static readonly (PerformanceMetric Metric, PerformanceGroup Group, bool Higher, bool Graded,
        bool PartyOnly)[] Metrics =
    [
        (PerformanceMetric.Dps, PerformanceGroup.Combat, true, true, false),
        (PerformanceMetric.HealingPerSecond, PerformanceGroup.Combat, true, true, false),
        (PerformanceMetric.DebuffsPerSecond, PerformanceGroup.Combat, true, true, false),
        (PerformanceMetric.DamageShare, PerformanceGroup.Combat, true, true, true),
        (PerformanceMetric.HealingShare, PerformanceGroup.Combat, true, true, true),
        (PerformanceMetric.DamageTakenPerSecond, PerformanceGroup.Combat, true, false, false),
        (PerformanceMetric.DamageTakenShare, PerformanceGroup.Combat, true, false, true),
        (PerformanceMetric.Deaths, PerformanceGroup.Survival, false, true, false),
        (PerformanceMetric.BiggestHitTaken, PerformanceGroup.Survival, true, false, false),
        (PerformanceMetric.FamePerHour, PerformanceGroup.Gains, true, true, false),
        (PerformanceMetric.FameCreditsPerHour, PerformanceGroup.Gains, true, true, false),
        (PerformanceMetric.SilverPerHour, PerformanceGroup.Gains, true, true, false),
        (PerformanceMetric.Chests, PerformanceGroup.Gains, true, true, false),
        (PerformanceMetric.Duration, PerformanceGroup.Pace, false, false, false),
        (PerformanceMetric.CombatShare, PerformanceGroup.Pace, true, false, false)
    ];
}
