/*
 * Picks history records inside a calendar window ending now and totals the time they span;
 * InPeriod takes its lower bound from Start, and Duration sums per-session extents.
 */
using System.Linq;
namespace BrineLio.Core.History;
public static class HistoryPeriods
{
    public const int RetentionDays = 90;

    public static DateTimeOffset? Start(HistoryPeriod period, DateTimeOffset now)
    {
        // Windows begin at midnight in now's offset, so Week spans seven calendar days including
        // today.
        DateTimeOffset midnight = new(now.Date, now.Offset);
        return period switch
        {
            HistoryPeriod.Today => midnight,
            HistoryPeriod.Week => midnight.AddDays(-6),
            HistoryPeriod.Month => midnight.AddDays(-29),
            HistoryPeriod.All => midnight.AddDays(-RetentionDays + 1),
            _ => null
        };
    }

    public static IReadOnlyList<T> InPeriod<T>(IEnumerable<HistoryRecord> records, HistoryPeriod period, DateTimeOffset now) where T : HistoryRecord
    {
        // An unrecognized period gives MaxValue, filtering out every earlier record.
        DateTimeOffset start = Start(period, now) ?? DateTimeOffset.MaxValue;
        return [.. records.OfType<T>().Where(r => r.Time >= start).OrderBy(r => r.Time)];
    }

    public static readonly TimeSpan MinimumDuration = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Each session spans its earliest Time to its latest Time plus span, floored at one minute, so
    /// a 20-second session adds 1:00.
    /// </summary>
    public static TimeSpan Duration<T>(IEnumerable<T> records, Func<T, TimeSpan>? span = null) where T : HistoryRecord =>
        records.GroupBy(r => r.Session).Select(session => TimeSpan.FromTicks(Math.Max((session.Max(r => r.Time + (span?.Invoke(r) ?? TimeSpan.Zero)) - session.Min(r => r.Time)).Ticks, MinimumDuration.Ticks))).Aggregate(TimeSpan.Zero, (total, duration) => total + duration);
}
