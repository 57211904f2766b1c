using BrineLio.Core.Dungeons;
using BrineLio.Core.History;
using BrineLio.Core.Items;
using BrineLio.Core.Localization;
using BrineLio.Protocol.Albion;
using System.Diagnostics.CodeAnalysis;

namespace BrineLio.Core.Gains;

/// <summary>Thread-safe accumulation of fame and silver over the current play session.</summary>
public sealed class GainsMeter
{
    /// <summary>
    /// Rates divide by at least this span, so a first gain seconds ago cannot produce an enormous
    /// hourly figure.
    /// </summary>
    public static readonly TimeSpan MinimumDuration = TimeSpan.FromMinutes(1);

    private readonly Lock _lock = new();
    private readonly GainsBreakdown _breakdown = new();
    private readonly List<HistoryRecord> _outbox = new();
    /// <summary>
    /// Open per-minute buckets keyed by Unix minute and the content kind active when each gain
    /// arrived; a content change inside one minute yields two records.
    /// </summary>
    private readonly Dictionary<(long Minute, ContentKind Content), double[]> _pendingMinutes = new();
    private Guid _session = Guid.NewGuid();

    private double _fame;
    private double _fameCredits;
    private double _might;
    private double _favor;
    private double _silver;
    private DateTimeOffset? _firstGain;
    private DateTimeOffset _latest;
    private long? _localObjectId;
    private TimeSpan? _historyDuration;
    private const int MaxKnown = 2_000;

    // Silver picked up before the local player was identified, keyed by collector.
    private readonly Dictionary<long, (double Value, DateTimeOffset Time)> _pendingSilver = new();

    // Recently appeared items which could be silver bags, keyed by object id.
    private readonly Dictionary<long, ItemAppeared> _silverBags = new();

    // Recently appeared objects a player could have picked items out of.
    private readonly HashSet<long> _lootSources = new();

    // Open item containers, keyed by container id, with the owner of everything in them.
    private readonly Dictionary<Guid, long> _containerOwners = new();

    public void Apply(GameMessage message)
    {
        using var _ = _lock.EnterScope();
        switch (message)
        {
            // Non-positive amounts fall through to the default branch and reach RememberLoot,
            // where they match nothing.
            case FameGained fame when fame.Amount > 0:
                _fame += fame.Amount;
                _breakdown.Fame(fame.Amount, fame.Timestamp);
                Record(fame.Timestamp, Gain.Fame, fame.Amount);
                Started(fame.Timestamp);
                break;
            case FameCreditsGained credits when credits.Amount > 0:
                _fameCredits += credits.Amount;
                _breakdown.FameCredits(credits.Amount, credits.Timestamp);
                Record(credits.Timestamp, Gain.FameCredits, credits.Amount);
                Started(credits.Timestamp);
                break;
            // Only one of the two may be positive; the other is clamped to zero, and Record
            // ignores zero amounts.
            case MightAndFavorGained renown when renown.Might > 0 || renown.Favor > 0:
                _might += Math.Max(0, renown.Might);
                _favor += Math.Max(0, renown.Favor);
                Record(renown.Timestamp, Gain.Might, Math.Max(0, renown.Might));
                Record(renown.Timestamp, Gain.Favor, Math.Max(0, renown.Favor));
                Started(renown.Timestamp);
                break;
            case LocalPlayerJoined local:
                Identify(local.ObjectId);
                break;
            case LocalPlayerIdentified local:
                Identify(local.ObjectId);
                break;
            case SilverGained silver when silver.Amount > 0:
                CountSilver(silver);
                break;
            case ItemsMoved moved:
                CountSilverBags(moved);
                break;
            default:
                RememberLoot(message);
                break;
        }

        // Messages can arrive out of order, so the latest time only ever moves forward.
        if (message.Timestamp > _latest)
        {
            _latest = message.Timestamp;
        }
    }

    public void Reset()
    {
        using var _ = _lock.EnterScope();
        _fame = _fameCredits = _might = _favor = _silver = 0;
        _firstGain = null;
        _historyDuration = null;
        _breakdown.Reset();
        // Every pending minute is queued under the old session id before the new id is issued, so
        // no minute mixes two sessions.
        FlushMinutes(long.MaxValue);
        _session = Guid.NewGuid();
        // _localObjectId is kept on purpose: a play-area change resets the meter,
        // and the player object id is unchanged.
    }

    /// <summary>Finished records, to be appended to the local history.
    /// Passing <c>closing: true</c> also closes the minute in progress.</summary>
    public IReadOnlyList<HistoryRecord> TakeRecords(bool closing = false)
    {
        using var _ = _lock.EnterScope();
        // Without closing, only minutes before the one holding the latest message are flushed,
        // since that minute may still receive gains.
        FlushMinutes(closing ? long.MaxValue : _latest.ToUnixTimeSeconds() / 60);
        var records = _outbox.ToList();
        _outbox.Clear();
        return records;
    }

    /// <summary>Restores a persisted history so a restart continues the previous total.</summary>
    public static GainsMeter FromHistory(
        IReadOnlyList<GainMinuteRecord> minutes, IReadOnlyList<ChestRecord> chests)
    {
        var meter = new GainsMeter();
        foreach (var minute in minutes)
        {
            meter._fame += minute.Fame;
            meter._fameCredits += minute.FameCredits;
            meter._might += minute.Might;
            meter._favor += minute.Favor;
            meter._silver += minute.Silver;
            meter._breakdown.AddMinute(minute.Content, minute.Time, minute.Fame, minute.FameCredits,
                minute.SilverPickedUp, minute.SilverBags);
        }
        foreach (var chest in chests)
        {
            meter._breakdown.CountChest(chest.Content, chest.Rarity);
        }
        if (minutes.Count > 0)
        {
            meter._firstGain = minutes.Min(minute => minute.Time);
            // The last stored minute is counted as fully played, so its end becomes the latest
            // time seen.
            meter._latest = minutes.Max(minute => minute.Time) + TimeSpan.FromMinutes(1);
            // A restored meter keeps this duration for its rates instead of first-to-latest time,
            // so gaps between earlier sessions do not dilute the per-hour values. Live gains add
            // their own span to it (see Started).
            meter._historyDuration = HistoryPeriods.Duration(minutes, _ => TimeSpan.FromMinutes(1));
        }
        return meter;
    }

    // ---- history recording -------------------------------------------------------

    private enum Gain { Fame, FameCredits, Might, Favor, SilverPickedUp, SilverBags }

    private void Record(DateTimeOffset time, Gain gain, double amount)
    {
        if (amount <= 0)
        {
            return;
        }
        // Integer division floors to the whole Unix minute, e.g. 125 seconds gives minute 2.
        var minute = time.ToUnixTimeSeconds() / 60;
        // Flushing earlier minutes first keeps the outbox in time order when time advances; a late
        // gain for an already flushed minute opens a new bucket for it.
        FlushMinutes(minute);
        // The array length follows the Gain enum, so adding a member widens every bucket.
        var values = _pendingMinutes.GetValueOrDefault((minute, _breakdown.Content)) ?? new double[Enum.GetValues<Gain>().Length];
        values[(int)gain] += amount;
        _pendingMinutes[(minute, _breakdown.Content)] = values;
    }

    /// <summary>Queues the minutes before <paramref name="before"/> for storing.</summary>
    private void FlushMinutes(long before)
    {
        // The keys are copied to a list before removal because the dictionary cannot change while
        // it is being enumerated.
        foreach (var key in _pendingMinutes.Keys.Where(key => key.Minute < before).OrderBy(key => key.Minute).ToList())
        {
            var values = _pendingMinutes[key];
            _pendingMinutes.Remove(key);
            _outbox.Add(new GainMinuteRecord(
                DateTimeOffset.FromUnixTimeSeconds(key.Minute * 60), _session, key.Content,
                values[(int)Gain.Fame], values[(int)Gain.FameCredits],
                values[(int)Gain.Might], values[(int)Gain.Favor],
                values[(int)Gain.SilverPickedUp], values[(int)Gain.SilverBags]));
        }
    }

    public GainsSnapshot GetSnapshot()
    {
        using var _ = _lock.EnterScope();
        if (_firstGain is not DateTimeOffset first)
        {
            // Chests can be seen before any gain, so they are reported even when no gain has
            // started the session.
            return _breakdown.HasChests ? GainsSnapshot.Empty with { Chests = _breakdown.Chests } : GainsSnapshot.Empty;
        }

        var duration = _historyDuration ?? (_latest > first ? _latest - first : TimeSpan.Zero);
        // Example: 30 seconds of play is treated as 1 minute, so 600 fame gives 36,000 per hour
        // rather than 72,000.
        var hours = TimeSpan.FromTicks(Math.Max(duration.Ticks, MinimumDuration.Ticks)).TotalHours;
        return new GainsSnapshot(
            new GainRate(_fame, _fame / hours),
            new GainRate(_fameCredits, _fameCredits / hours),
            new GainRate(_silver, _silver / hours),
            duration)
        {
            Might = new GainRate(_might, _might / hours),
            Favor = new GainRate(_favor, _favor / hours),
            FameByContent = _breakdown.FameByContent,
            SilverBySource = _breakdown.SilverBySource,
            Chests = _breakdown.Chests,
            History = _breakdown.History()
        };
    }

    private void Identify(long? objectId)
    {
        // A null id clears the known player, and later silver with a collector id is held back
        // again.
        _localObjectId = objectId;
        if (objectId is { } id && _pendingSilver.Remove(id, out var pending))
        {
            // Silver was picked up by the local player before that player was identified.
            _silver += pending.Value;
            _breakdown.Silver(pending.Value, SilverSource.PickedUp, pending.Time);
            Record(pending.Time, Gain.SilverPickedUp, pending.Value);
            Started(pending.Time);
        }
        // Silver held for any other collector belonged to other players and is dropped.
        _pendingSilver.Clear();
    }

    private void CountSilver(SilverGained silver)
    {
        // Silver without a collector id is always counted as the local player's.
        if (silver.CollectorId is not { } collector || collector == _localObjectId)
        {
            _silver += silver.Amount;
            _breakdown.Silver(silver.Amount, SilverSource.PickedUp, silver.Timestamp);
            Record(silver.Timestamp, Gain.SilverPickedUp, silver.Amount);
            Started(silver.Timestamp);
        }
        else if (_localObjectId is null)
        {
            // The player object id has not been seen yet - decided at Identify time.
            if (_pendingSilver.Count >= MaxKnown)
            {
                // The whole buffer is dropped at the cap rather than evicting single entries.
                _pendingSilver.Clear();
            }
            // The time of the first pickup is kept, and later amounts for the same collector are
            // added to it.
            var (value, time) = _pendingSilver.GetValueOrDefault(collector, (0, silver.Timestamp));
            _pendingSilver[collector] = (value + silver.Amount, time);
        }
    }

    private void CountSilverBags(ItemsMoved moved)
    {
        // Silver is only earned from a loot object which has been in view recently.
        if (!_containerOwners.TryGetValue(moved.From, out var owner) || !_lootSources.Contains(owner))
        {
            return;
        }
        foreach (var (objectId, count) in moved.Items)
        {
            if (_silverBags.TryGetValue(objectId, out var bag) && bag.EstimatedValue > 0)
            {
                // A bag counts once per moved item, multiplied by the stack count, e.g. an
                // estimate of 500 moved 3 times adds 1,500.
                _silver += bag.EstimatedValue * count;
                _breakdown.Silver(bag.EstimatedValue * count, SilverSource.SilverBag, moved.Timestamp);
                Record(moved.Timestamp, Gain.SilverBags, bag.EstimatedValue * count);
                Started(moved.Timestamp);
            }
        }
    }

    private void RememberLoot(GameMessage message)
    {
        switch (message)
        {
            case ItemAppeared { ObjectId: var objectId, ItemIndex: var index } item
                when ItemCatalog.Find(index)?.UniqueName.Contains("_SILVERBAG_", StringComparison.Ordinal) == true:
                MakeRoom(_silverBags);
                _silverBags[objectId] = item;
                break;
            case LootContainerAppeared { ObjectId: var objectId }:
                MakeRoom(_lootSources);
                _lootSources.Add(objectId);
                break;
            case ChestAppeared { ObjectId: var objectId, Type: var type }:
                MakeRoom(_lootSources);
                _lootSources.Add(objectId);
                _breakdown.ChestAppeared(objectId, type);
                break;
            // Only a chest that was recorded as appearing yields a rarity and a chest record.
            case ChestOpened { ObjectId: var objectId } when _breakdown.ChestOpened(objectId) is { } rarity:
                _outbox.Add(new ChestRecord(message.Timestamp, _session, _breakdown.Content, rarity));
                break;
            case ItemContainerOpened { ContainerId: var container, OwnerObjectId: var owner }:
                MakeRoom(_containerOwners);
                _containerOwners[container] = owner;
                break;
            case ZoneEntered { Zone: var zone }:
                _breakdown.EnterZone(zone);
                // Object ids are only valid within one zone, so loot tracking starts empty after a
                // zone change.
                _breakdown.ForgetZoneObjects();
                _silverBags.Clear();
                _lootSources.Clear();
                _containerOwners.Clear();
                break;
        }
    }

    // Guards against an unbounded dictionary; real loot places from long ago are simply forgotten.
    private static void MakeRoom<T>(ICollection<T> known)
    {
        if (known.Count >= MaxKnown)
        {
            known.Clear();
        }
    }

    private void Started(DateTimeOffset timestamp)
    {
        // A restored meter goes on from its stored duration: the start is moved back by it, so
        // the live span adds to it and the gap since the stored minutes does not.
        if (_historyDuration is { } stored)
        {
            _firstGain = timestamp - stored;
            _historyDuration = null;
        }
        // An earlier timestamp replaces the start, because Identify can add silver picked up
        // before the current first gain.
        else if (_firstGain is not DateTimeOffset first || timestamp < first)
        {
            _firstGain = timestamp;
        }
    }
}
