using BrineLio.Core.Dungeons;

namespace BrineLio.Core.Performance;

// A grade scales relative to a <see cref="GradeReference"/>:
//   Personal - your own earlier pulls
//   Group    - the rest of the group on the same pull
// The report picks which one to display and never blends them.
public sealed record FightPerformance(CombatRole Role, int ComparedFights, IReadOnlyList<PerformanceStat> Stats)
{
    // The minimum fight duration for a simple 'is it real data' check.
    public static readonly TimeSpan MinDuration = TimeSpan.FromSeconds(15);

    // How many other same-role fights are needed before a Personal grade is
    // considered established. Below this the report calibrates (see
    // IsCalibrating) rather than reading either scale.
    public const int CalibrationFights = 5;

    // Metric configuration: the group each stat belongs to and the roles it
    // applies to.
    private static readonly (PerformanceMetric Metric, PerformanceGroup Group, CombatRole[] Roles)[] Metrics =
    {
        (PerformanceMetric.Dps, PerformanceGroup.Combat, new[] { CombatRole.Dps, CombatRole.Tank, CombatRole.Pierce }),
        (PerformanceMetric.DamageShare, PerformanceGroup.Combat, new[] { CombatRole.Dps }),
        (PerformanceMetric.Burst5, PerformanceGroup.Combat, new[] { CombatRole.Dps }),
        (PerformanceMetric.BiggestHitDealt, PerformanceGroup.Combat, new[] { CombatRole.Dps }),
        (PerformanceMetric.HealingPerSecond, PerformanceGroup.Combat, new[] { CombatRole.Healer }),
        (PerformanceMetric.HealingShare, PerformanceGroup.Combat, new[] { CombatRole.Healer }),
        (PerformanceMetric.DebuffsPerSecond, PerformanceGroup.Combat, new[] { CombatRole.Pierce }),
        (PerformanceMetric.DamageTakenPerSecond, PerformanceGroup.Survival, new[] { CombatRole.Tank }),
        (PerformanceMetric.DamageTakenShare, PerformanceGroup.Survival, new[] { CombatRole.Tank }),
    };

    // Personal-reference pass: grade this fight against the player's own
    // earlier recorded fights of the same role, one per end time.
    //
    // While fewer than CalibrationFights of those exist, no stat gets a grade.
    public static FightPerformance Evaluate(FightSample fight, IEnumerable<FightSample> history)
    {
        // Only strictly earlier fights of the same role count, so the current fight never grades
        // itself. DistinctBy keeps the first fight seen for each end time, so a fight recorded
        // twice counts once.
        var others = history
            .Where(f => f.Role == fight.Role && f.End < fight.End)
            .DistinctBy(f => f.End)
            .ToList();
        // Calibration only withholds the grade; average, best and IsNewBest are still filled in
        // from whatever history exists.
        bool calibrating = others.Count < CalibrationFights;

        var stats = new List<PerformanceStat>();
        foreach (var (metric, group, roles) in Metrics.Where(m => m.Roles.Contains(fight.Role)))
        {
            double value = ValueOf(metric, fight);
            var samples = others.Select(f => ValueOf(metric, f)).ToList();
            // A metric is dropped only when this fight and every earlier one read zero. With no
            // history, All is true for an empty list, so a zero value is skipped.
            if (value == 0 && samples.All(v => v == 0))
                continue; // nothing to grade, nobody else does it either
            // Both stay null with no history, and then no grade is given even after calibration.
            double? average = samples.Count > 0 ? samples.Average() : null;
            double? best = samples.Count > 0 ? samples.Max() : null;
            // Every metric in the Personal pass rates with higherIsBetter true, so the survival
            // metrics for tanks also treat a larger value as better.
            bool established = !calibrating && roles.Contains(fight.Role) && average.HasValue && best.HasValue;
            stats.Add(new PerformanceStat(
                metric, group, value, average, best,
                established ? DungeonPerformance.Rate(value, average!.Value, best!.Value, higherIsBetter: true) : null,
                IsNewBest: best.HasValue && value > best.Value));
        }
        // ComparedFights counts distinct earlier fights, which is the number IsCalibrating checks
        // against CalibrationFights.
        return new FightPerformance(fight.Role, others.Count, stats);
    }

    // Group-reference pass: grade this player's fight against the other
    // players on the same pull, using the peers of the same role, or the
    // whole group when the player is alone in that role.
    public static FightPerformance EvaluateAgainstGroup(FightSample fight)
    {
        // Every metric goes in with higherIsBetter true, so the group pass ranks damage taken the
        // same way as the Personal pass.
        var (stats, peerCount, aloneInRole) = GroupGrading.Grade(
            fight.Role,
            Metrics.Select(m => (m.Metric, m.Group, true, m.Roles)),
            fight,
            fight.Peers.Select(p => (p.Role, p)).ToList(),
            ValueOf);
        // Reference is set here; a fight built by Evaluate keeps the default value, which
        // IsCalibrating must read as Personal.
        return new FightPerformance(fight.Role, peerCount, stats)
        {
            Reference = GradeReference.Group,
            AloneInRole = aloneInRole,
        };
    }

    // Which reference scales this grade: the player's own earlier pulls
    // or the rest of the group on this pull.
    //
    // AloneInRole marks a Reference=Group pass that found no peers of the
    // same role and graded against the whole group instead.
    public GradeReference Reference { get; init; }
    /// <summary>
    /// This is false whenever the pull has no peers at all, since nothing was graded against the
    /// group then.
    /// </summary>
    public bool AloneInRole { get; init; }

    // IsCalibrating: the Personal pass found fewer than CalibrationFights
    // other fights of the same role to compare against, so none of its stats
    // carries a grade.
    public bool IsCalibrating => Reference == GradeReference.Personal && ComparedFights < CalibrationFights;

    /// <summary>
    /// Any metric without a mapping here reads as 0, and the grading loops then skip it when every
    /// sample is also 0.
    /// </summary>
    public static double ValueOf(PerformanceMetric metric, FightSample fight) => metric switch
    {
        PerformanceMetric.Dps => fight.Dps,
        PerformanceMetric.DamageShare => fight.DamageShare,
        PerformanceMetric.Burst5 => fight.Burst5,
        PerformanceMetric.BiggestHitDealt => fight.BiggestHit,
        PerformanceMetric.HealingPerSecond => fight.Hps,
        PerformanceMetric.HealingShare => fight.HealingShare,
        PerformanceMetric.DebuffsPerSecond => fight.DebuffsPerSecond,
        PerformanceMetric.DamageTakenPerSecond => fight.Dtps,
        PerformanceMetric.DamageTakenShare => fight.DamageTakenShare,
        _ => 0,
    };
}
