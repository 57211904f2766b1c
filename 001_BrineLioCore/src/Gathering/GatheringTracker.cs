using BrineLio.Core.History;
using BrineLio.Core.Items;
using BrineLio.Core.Market;
using BrineLio.Core.World;
using BrineLio.Protocol.Albion;

namespace BrineLio.Core.Gathering;

/// <summary>
/// A harvest: a gatherer bagged an item or resource. Takes in the same
/// <see cref="GameMessage"/>s the radar protocol parses, and answers live
/// snapshots for the gathering page. Holds the whole session, so statistics
/// span however long you played with it.
/// </summary>
/// <remarks>
/// <see cref="LocalPlayerJoined.ObjectId"/> is the identity test: a
/// <see cref="ResourceGathered.HarvesterId"/> that is on the wire must match
/// the local player's object for the harvest to count. While either id is
/// unknown, the harvest counts.
/// </remarks>
public sealed class GatheringTracker
{
    private readonly Lock _lock = new();
    private readonly List<HistoryRecord> _outbox = [];

    /// <summary>One harvest, as the session heard it.
    /// <see cref="Zone"/> is <c>null</c> when the id is not catalogued:
    /// harvests are kept regardless, so a missing zone name is never the
    /// reason one is dropped. <see cref="Session"/> is the visit that
    /// heard it.</summary>
    private sealed record Harvest(
        DateTimeOffset Time,
        Resource Resource,
        int Quantity,
        string? Zone,
        Guid Session = default);

    private readonly List<Harvest> _harvests = [];
    private DateTimeOffset _latest;
    private Guid _session = Guid.NewGuid();
    private string _zone = UnknownZone;
    private long? _localObjectId;
    private TimeSpan? _historyDuration;

    /// <summary>Most recent harvests carried in each snapshot.</summary>
    public const int RecentLimit = 50;

    /// <summary>
    /// Base granularity of the timeline: one slice per five minutes of
    /// gathering.
    /// </summary>
    public static readonly TimeSpan TimelineSlice = TimeSpan.FromMinutes(5);

    /// <summary>Most slices the series carries; past it the slice widens,
    /// so an unbounded session stays a fixed reply.</summary>
    public const int MaxTimelineSlices = 300;

    /// <summary>Shortest span rates are computed over, so a brief session
    /// does not divide by (nearly) zero.</summary>
    public static readonly TimeSpan MinimumDuration = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The slice a span is drawn at: a multiple of <see cref="TimelineSlice"/>
    /// wide enough that at most <see cref="MaxTimelineSlices"/> cover it.
    /// </summary>
    public static TimeSpan SliceFor(TimeSpan span)
    {
        // Ticks per slice times the cap gives the multiplier, rounded up. A 30-hour span is 360
        // base slices, so ceil(1.2) = 2 and slices are ten minutes wide, 180 in all.
        double multiplier = Math.Ceiling(span.Ticks / (double)TimelineSlice.Ticks / MaxTimelineSlices);
        // A zero or short span still yields at least one base slice, so SliceStart never divides
        // by zero.
        return TimeSpan.FromTicks(TimelineSlice.Ticks * (long)Math.Max(1, multiplier));
    }

    /// <summary>The zone recorded for a harvest made but not yet zoned in.</summary>
    public const string UnknownZone = "";

    /// <summary>Fold one message into the session.</summary>
    public void Apply(GameMessage message)
    {
        using var scope = _lock.EnterScope();
        switch (message)
        {
            case ZoneEntered entered:
                // Later harvests carry this name until the next zone change. An uncatalogued id
                // yields whatever NameOf returns.
                _zone = ClusterCatalog.NameOf(entered.Zone);
                break;

            case LocalPlayerJoined joined:
                _localObjectId = joined.ObjectId;
                break;

            case LocalPlayerIdentified identified:
                // Either message sets the id, and the last one to arrive wins.
                _localObjectId = identified.ObjectId;
                break;

            // A gatherer's own bag is the only yield. When both the local
            // player's id and the harvester's id are known, the event is the
            // local player's only when it was attributed to the object the
            // radar said was theirs.
            case ResourceGathered gathered when gathered.Quantity > 0:
                // Unknown item indices are dropped without a record. A known harvester id that
                // differs from the local player's also drops it.
                if (ResourceCatalog.Find(gathered.ItemIndex) is { } resource
                    && (_localObjectId is null
                        || gathered.HarvesterId is null
                        || gathered.HarvesterId == _localObjectId))
                {
                    Add(new Harvest(gathered.Timestamp, resource, gathered.Quantity, _zone, _session));
                }

                break;

            // A fish on the line arrives as a reward: the fishing path never
            // sends ResourceGathered. Fish only.
            case ItemRewarded reward when ResourceCatalog.Find(reward.ItemIndex)
                is { Kind: ResourceKind.Fish } fish:
                Add(new Harvest(reward.Timestamp, fish, reward.Quantity, _zone, _session));
                break;
        }

        // Every message advances the clock, not only harvests, so the live span keeps growing
        // while the player is idle.
        if (message.Timestamp > _latest)
        {
            _latest = message.Timestamp;
        }
    }

    /// <summary>
    /// Forget the session's harvests and start a new session.
    /// </summary>
    public void Reset()
    {
        using var scope = _lock.EnterScope();
        // The outbox is kept, so records not yet taken still reach storage after a reset. Zone,
        // player id and the latest time also carry over; a reloaded history's duration does not.
        _harvests.Clear();
        _historyDuration = null;
        // A fresh session id keeps later zone time from being measured against harvests from
        // before the reset.
        _session = Guid.NewGuid();
    }

    /// <summary>
    /// Everything made since the last take, oldest first, for the history
    /// store.
    /// </summary>
    public IReadOnlyList<HistoryRecord> TakeRecords()
    {
        using var scope = _lock.EnterScope();
        // The snapshot is copied before clearing, so the caller owns a list the tracker no longer
        // touches.
        var records = _outbox.ToList();
        _outbox.Clear();
        return records;
    }

    /// <summary>
    /// Seeds a tracker with a session reloaded from the history store, so the
    /// open gathering page shows what is on disk - the same statistics the
    /// live fold keeps.
    /// </summary>
    public static GatheringTracker FromHistory(IReadOnlyList<HarvestRecord> records)
    {
        var tracker = new GatheringTracker();
        foreach (HarvestRecord record in records)
        {
            // Records whose resource is no longer catalogued are skipped, but the duration below
            // still counts them.
            if (ResourceCatalog.Find(record.Resource) is { } resource)
            {
                tracker._harvests.Add(new Harvest(
                    record.Time, resource, record.Quantity, record.Zone, record.Session));
            }
        }
        // Reloaded harvests are not queued in the outbox, so they are never handed back to the
        // store a second time.
        tracker._historyDuration = HistoryPeriods.Duration(records);
        // With no records, _latest stays default and the first live message moves it forward.
        tracker._latest = records.Count > 0 ? records.Max(r => r.Time) : default;
        return tracker;
    }

    private void Add(Harvest harvest)
    {
        _harvests.Add(harvest);
        // Every live harvest is queued for storage as well as counted. TakeRecords drains the
        // queue, so each record leaves once.
        _outbox.Add(new HarvestRecord(
            harvest.Time, _session, harvest.Resource.UniqueName, harvest.Quantity, harvest.Zone));
    }

    /// <summary>
    /// Totals as they stand. <paramref name="prices"/> supplies the values,
    /// and changing them re-renders without touching the gathering.
    /// </summary>
    public GatheringSnapshot GetSnapshot(PriceBook prices)
    {
        List<Harvest> harvests;
        DateTimeOffset latest;
        Guid session;
        using (var scope = _lock.EnterScope())
        {
            // Copied under the lock and priced outside it, so a slow price lookup never holds up
            // Apply.
            harvests = _harvests.ToList();
            latest = _latest;
            session = _session;
        }

        if (harvests.Count == 0)
        {
            return GatheringSnapshot.Empty;
        }

        var first = harvests.Min(h => h.Time);
        // A reloaded history supplies its own duration; the live span runs from
        // this session's first harvest to the latest message and adds to it.
        var liveFirst = harvests.Where(h => h.Session == session).Select(h => h.Time).DefaultIfEmpty(latest).Min();
        TimeSpan elapsed = (_historyDuration ?? TimeSpan.Zero)
            + (latest > liveFirst ? latest - liveFirst : TimeSpan.Zero);
        // Clamped to MinimumDuration, so a single harvest or an elapsed of zero still gives a
        // finite hourly rate.
        double hours = TimeSpan.FromTicks(Math.Max(elapsed.Ticks, MinimumDuration.Ticks)).TotalHours;

        // 0 where the price is unknown: a resource not yet exchanged still
        // counts what it yielded
        static double Value(MarketPrice? price, Harvest harvest) =>
            price is { } p ? p.Silver * harvest.Quantity : 0;

        double totalValue = harvests.Sum(h => Value(prices.Find(h.Resource.UniqueName), h));

        var resources = harvests.GroupBy(h => h.Resource)
            .Select(g => new ResourceTotal(
                g.Key,
                g.Sum(h => h.Quantity),
                g.Count(),
                prices.Find(g.Key.UniqueName) is { } p ? p.Silver * g.Sum(h => h.Quantity) : null,
                prices.Find(g.Key.UniqueName)?.IsEstimate ?? false))
            .OrderByDescending(r => r.Value ?? 0d)
            .ThenByDescending(r => r.Quantity)
            .ToList();

        var kinds = harvests.GroupBy(h => h.Resource.Kind)
            .Select(g =>
            {
                double value = g.Sum(h => Value(prices.Find(h.Resource.UniqueName), h));
                return new KindTotal(
                    g.Key,
                    g.Sum(h => h.Quantity),
                    value,
                    totalValue > 0 ? value / totalValue : 0);
            })
            .OrderByDescending(k => k.Value)
            .ThenByDescending(k => k.Quantity)
            .ToList();

        var zones = harvests.GroupBy(h => h.Zone)
            .Select(g =>
            {
                // time spent is each session's first-to-last span in the zone
                TimeSpan spent = g.GroupBy(h => h.Session)
                    .Aggregate(TimeSpan.Zero, (total, session) => total
                        + (session.Max(h => h.Time) - session.Min(h => h.Time)));
                return new ZoneTotal(
                    g.Key,
                    g.Sum(h => h.Quantity),
                    g.Count(),
                    g.Sum(h => Value(prices.Find(h.Resource.UniqueName), h)),
                    spent);
            })
            .OrderByDescending(z => z.Value)
            .ThenByDescending(z => z.Quantity)
            .ToList();

        // each class of resource gets its own band per slice
        var slice = SliceFor(harvests.Max(h => h.Time) - first);

        DateTimeOffset SliceStart(DateTimeOffset at) =>
            first + TimeSpan.FromTicks((at - first).Ticks / slice.Ticks * slice.Ticks);

        var timeline = harvests
            .GroupBy(h => SliceStart(h.Time))
            .OrderBy(g => g.Key)
            .Select(g => new TimelineSlice(
                g.Key,
                g.Sum(h => h.Quantity),
                g.Sum(h => Value(prices.Find(h.Resource.UniqueName), h)),
                new Dictionary<ResourceKind, int>(
                    g.GroupBy(h => h.Resource.Kind).Select(k => new KeyValuePair<ResourceKind, int>(
                        k.Key, k.Sum(h => h.Quantity))))))
            .ToList();

        // the most recent first: the page opens on the newest harvest
        var recent = harvests.OrderByDescending(h => h.Time).Take(RecentLimit)
            .Select(h =>
            {
                var price = prices.Find(h.Resource.UniqueName);
                return new RecentHarvest(
                    h.Time, h.Resource, h.Quantity,
                    price is { } p ? p.Silver * h.Quantity : null,
                    h.Zone,
                    price?.IsEstimate ?? false);
            })
            .ToList();

        // whether any harvest has no price, and whether any is valued by an
        // estimate
        bool unpriced = harvests.Any(h => prices.Find(h.Resource.UniqueName) is null);
        bool estimated = harvests.Any(h => prices.Find(h.Resource.UniqueName)?.IsEstimate ?? false);

        return new GatheringSnapshot(
            elapsed,
            harvests.Sum(h => h.Quantity),
            harvests.Select(h => h.Time).Distinct().Count(),
            resources.Count,
            totalValue,
            totalValue / hours,
            unpriced,
            estimated,
            kinds, resources, zones, timeline, recent);
    }
}
