using BrineLio.Core.Dungeons;

namespace BrineLio.Core.Performance;

// Grading against the rest of the group on the same pull (Reference = Group),
// as opposed to the Personal scale (a player's own earlier pulls).
public static class GroupGrading
{
    // Grades each metric against the other players of the same role on this
    // pull. When nobody else has that role, the whole group is the reference
    // and AloneInRole is set. The bool tuple member carries higherIsBetter -
    // when false, lower values rate better and the best is the minimum.
    public static (List<PerformanceStat> Stats, int PeerCount, bool AloneInRole) Grade<T>(
        CombatRole role,
        IEnumerable<(PerformanceMetric Metric, PerformanceGroup Group, bool HigherIsBetter, CombatRole[] Roles)> metrics,
        T me,
        IReadOnlyList<(CombatRole Role, T Sample)> peers,
        Func<PerformanceMetric, T, double> valueOf)
    {
        // The player is not in peers, so when nobody else is on the pull the reference is empty
        // and no stat gets a grade.
        var peersOfRole = peers.Where(p => p.Role == role).Select(p => p.Sample).ToList();
        // This is true only when other players exist but none shares the role. An empty peer list
        // gives false.
        bool aloneInRole = peersOfRole.Count == 0 && peers.Count > 0;
        var reference = peersOfRole.Count > 0
            ? peersOfRole
            : peers.Select(p => p.Sample).ToList();

        var stats = new List<PerformanceStat>();
        // The Roles filter means a metric for another role is never graded against a
        // different-role reference.
        foreach (var (metric, group, higherIsBetter, roles) in metrics.Where(m => m.Roles.Contains(role)))
        {
            double value = valueOf(metric, me);
            var samples = reference.Select(p => valueOf(metric, p)).ToList();
            if (value == 0 && samples.All(v => v == 0))
                continue; // nothing to grade, nobody else does it either
            double? average = samples.Count > 0 ? samples.Average() : null;
            // When higherIsBetter is false the minimum is best, so IsNewBest means going under
            // every peer. A tie with the best is not a new best.
            double? best = samples.Count > 0
                ? (higherIsBetter ? samples.Max() : samples.Min())
                : null;
            // There is no calibration threshold here, so a single peer is enough for a grade.
            bool established = roles.Contains(role) && average.HasValue && best.HasValue;
            stats.Add(new PerformanceStat(
                metric, group, value, average, best,
                established ? DungeonPerformance.Rate(value, average!.Value, best!.Value, higherIsBetter) : null,
                IsNewBest: best.HasValue && (higherIsBetter ? value > best.Value : value < best.Value)));
        }
        // PeerCount is the size of the reference actually used, which is the whole group when the
        // player is alone in the role.
        return (stats, reference.Count, aloneInRole);
    }
}
