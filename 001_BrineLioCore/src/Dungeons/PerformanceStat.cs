namespace BrineLio.Core.Dungeons;

/// <summary>
/// One value of a finished performance group, with its personal
/// average, best and grade.
/// </summary>
public sealed record PerformanceStat(
    PerformanceMetric Metric,
    PerformanceGroup Group,
    double Value,
    double? Average,
    double? Best,
    PerformanceGrade? Grade,
    bool IsNewBest);
