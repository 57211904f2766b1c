using BrineLio.Core.Dungeons;
using BrineLio.Core.Gains;
using BrineLio.Core.Gathering;
using BrineLio.Core.Kills;
using BrineLio.Core.Loot;

namespace BrineLio.Core.History;

/// <summary>
/// The one place that turns the ledger into the trackers the UI binds to. Each view is cached by
/// its type and period and rebuilt only when the ledger's version or the local date changes.
/// The live period has no history view and yields null.
/// </summary>
public sealed class HistoryViews
{
    private IHistorySource _source;
    private TimeProvider _time;
    /// <summary>
    /// Keyed by view type and period, so the same tracker for two periods is cached separately.
    /// </summary>
    private readonly Dictionary<(Type View, HistoryPeriod Period), (long Version, DateTime Date, object View)> _cache = [];

    /// <summary>Per-view snapshots memoized against the price table that produced them, so repeated
    /// requests recompute nothing between price updates.</summary>
    private readonly Dictionary<object, (object Prices, object Snapshot)> _snapshots
        = new(ReferenceEqualityComparer.Instance);

    public HistoryViews(IHistorySource source, TimeProvider time)
    {
        _source = source;
        _time = time;
    }

    public GatheringTracker Gathering(HistoryPeriod period)
        => View(period, records => GatheringTracker.FromHistory(In<HarvestRecord>(records, period)));

    public LootTracker Loot(HistoryPeriod period)
        => View(period, records => LootTracker.FromHistory(In<LootRecord>(records, period)));

    public KillTracker Kills(HistoryPeriod period)
        => View(period, records => KillTracker.FromHistory(In<KillRecord>(records, period)));

    public DungeonTracker Dungeons(HistoryPeriod period)
        => View(period, records => DungeonTracker.FromHistory(In<DungeonRecord>(records, period)));

    public GainsMeter Gains(HistoryPeriod period)
        => View(period, records => GainsMeter.FromHistory(
            In<GainMinuteRecord>(records, period), In<ChestRecord>(records, period)));

    /// <summary>The snapshot built from <paramref name="view"/>, cached against the price table
    /// (by reference) until the view is replaced or the prices change.</summary>
    public TSnapshot? Snapshot<TSnapshot>(object view, object prices, Func<TSnapshot?> build)
        where TSnapshot : class
    {
        // A price table that is equal in value but a different object still counts as a miss and
        // rebuilds the snapshot.
        if (_snapshots.TryGetValue(view, out var hit) && ReferenceEquals(hit.Prices, prices) && hit.Snapshot is TSnapshot cached)
            return cached;
        var snapshot = build();
        // A null result is cached too, but the type test above never matches null, so null
        // snapshots are rebuilt on every call.
        _snapshots[view] = (prices, snapshot);
        return snapshot;
    }

    /// <summary>Forgets every cached view and snapshot — for when records have been edited
    /// in place (a repair, a deletion) without the ledger's version changing, which the
    /// version-keyed cache alone would never notice.</summary>
    public void Clear()
    {
        _cache.Clear();
        _snapshots.Clear();
    }

    private T? View<T>(HistoryPeriod period, Func<IReadOnlyList<HistoryRecord>, T> build) where T : class
    {
        // The live period has no history view, so nothing is built or cached for it.
        if (period == HistoryPeriod.Session) return null;

        var version = _source.Version;
        // Keying on the local date makes day-relative periods roll over at midnight even when the
        // ledger version is unchanged.
        var date = _time.GetLocalNow().Date;
        if (_cache.TryGetValue((typeof(T), period), out var hit)
            && hit.Version == version
            && hit.Date == date)
            return (T)hit.View;

        // The stale view is replaced below, so any snapshot
        // pinned to it is dropped here.
        if (hit.View is { } stale) _snapshots.Remove(stale);
        // Every view reads the whole record list and filters it by period itself.
        var view = build(_source.Records);
        _cache[(typeof(T), period)] = (version, date, view);
        return view;
    }

    private IReadOnlyList<TRecord> In<TRecord>(IReadOnlyList<HistoryRecord> records, HistoryPeriod period) where TRecord : HistoryRecord
        => HistoryPeriods.InPeriod<TRecord>(records, period, _time.GetLocalNow());
}
