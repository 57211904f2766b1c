using BrineLio.Core.Dungeons;

namespace BrineLio.Core.Gains;

/// <summary>
/// What a session's fame and silver went into and what it earned out of. Every figure accrues to the zone it was
/// earned in, so leaving one (main city, dungeon portal) returns to open world instead of discarding the haul. Kept
/// apart from the tile grid on purpose: the grid ages out cleared cells after an hour, a breakdown has to cover the
/// whole session, and a dungeon tour must not overwrite the grid of the world it left.
/// </summary>
internal sealed class GainsBreakdown
{
    /// <summary>One day of per-minute buckets, enough to chart the session without growing forever.</summary>
    public const int MaxHistoryMinutes = 1440;

    private const int MaxChestsKnown = 2000;

    public ContentKind Content { get; private set; }

    private readonly Dictionary<ContentKind, double> _fameByContent = [];
    private readonly Dictionary<SilverSource, double> _silverBySource = [];
    private readonly Dictionary<ContentKind, int[]> _chests = [];

    // Chest objects the zone already contained (the server does not re-broadcast those on zone-in) and the ones
    // already counted (help chat, silver picking and screen taps can all report the same open).
    private readonly Dictionary<long, ChestRarity> _chestRarities = [];
    private readonly HashSet<long> _openedChests = [];

    // Capped rather than allowed to grow for days on a long session: the sum of what the log no longer holds lives in
    // _base, so the wall-clock chart keeps running no matter how long the player stays.
    private readonly SortedDictionary<long, (double Fame, double Credits, double Silver)> _minutes = [];
    private (double Fame, double Credits, double Silver) _base;

    /// <summary>Switches the zone everything from now on is credited to.</summary>
    public void EnterZone(string clusterId) => Content = DungeonKinds.Classify(clusterId) switch
    {
        DungeonKind.Static => ContentKind.StaticDungeon,
        DungeonKind.Random => ContentKind.RandomDungeon,
        DungeonKind.Hellgate => ContentKind.Hellgate,
        DungeonKind.Expedition => ContentKind.Expedition,
        DungeonKind.Avalon => ContentKind.Avalon,
        DungeonKind.Mists => ContentKind.Mists,
        _ => ContentKind.OpenWorld,
    };

    public void Fame(double amount, DateTimeOffset time)
    {
        // Fame is credited to whichever zone EnterZone last set. Before any call, that is the
        // default ContentKind.
        _fameByContent[Content] = _fameByContent.GetValueOrDefault(Content) + amount;
        AddToMinute(time, fame: amount);
    }

    /// <summary>
    /// Credits are Fame granted for playing (daily activity milestones and the like). Only the chart needs the
    /// per-minute credit split.
    /// </summary>
    public void FameCredits(double amount, DateTimeOffset time) => AddToMinute(time, credits: amount);

    public void Silver(double amount, SilverSource source, DateTimeOffset time)
    {
        _silverBySource[source] = _silverBySource.GetValueOrDefault(source) + amount;
        AddToMinute(time, silver: amount);
    }

    /// <summary>
    /// Remembers a chest object spawned in the loaded zone. The server does not re-broadcast chests that were already
    /// there when the player zoned in, so this is the only place their rarity is learned before they are opened.
    /// </summary>
    public void ChestAppeared(long objectId, string type)
    {
        // Clearing everything at once forgets rarities of chests still in the zone, so opening one
        // of them afterwards is not counted.
        if (_chestRarities.Count >= MaxChestsKnown) // a zone can only hold so many; never grow for a whole session
        {
            _chestRarities.Clear();
        }
        _chestRarities[objectId] = ChestRarities.Of(type);
    }

    /// <summary>Counts an open once, for however many reports it arrives as. Returns the rarity when counted.</summary>
    public ChestRarity? ChestOpened(long objectId)
    {
        // The rarity lookup runs first, so an object never seen appearing is not marked as opened.
        // Only the first report of a known chest passes the Add, and any later report returns
        // null.
        if (!_chestRarities.TryGetValue(objectId, out var rarity) || !_openedChests.Add(objectId))
        {
            return null;
        }
        CountChest(Content, rarity);
        return rarity;
    }

    /// <summary>Counts an open directly, for replays of captured chat.</summary>
    public void CountChest(ContentKind content, ChestRarity rarity)
    {
        if (!_chests.TryGetValue(content, out var counts))
        {
            // The array is sized by the number of enum values, so rarities must be numbered
            // contiguously from zero for the index below to stay in range.
            _chests[content] = counts = new int[Enum.GetValues<ChestRarity>().Length];
        }
        counts[(int)rarity]++;
    }

    /// <summary>
    /// Adds a whole minute of gains while charting a stored session, laying the fame and silver down in separate
    /// buckets so the chart can tell them apart exactly as a live session does.
    /// </summary>
    public void AddMinute(ContentKind content, DateTimeOffset time, double fame, double credits, double silverPickedUp, double silverBags)
    {
        _fameByContent[content] = _fameByContent.GetValueOrDefault(content) + fame;
        _silverBySource[SilverSource.PickedUp] = _silverBySource.GetValueOrDefault(SilverSource.PickedUp) + silverPickedUp;
        _silverBySource[SilverSource.SilverBag] = _silverBySource.GetValueOrDefault(SilverSource.SilverBag) + silverBags;
        // Integer division by 60 floors the time to the start of its minute, the same key
        // AddToMinute uses, so stored and live gains share buckets.
        var minute = time.ToUnixTimeSeconds() / 60;
        var t = _minutes.GetValueOrDefault(minute);
        _minutes[minute] = (t.Fame + fame, t.Credits + credits, t.Silver + silverPickedUp + silverBags);
    }

    public void ForgetZoneObjects()
    {
        // Rarities and opened ids are only valid for the loaded zone. Totals already counted are
        // kept.
        _chestRarities.Clear();
        _openedChests.Clear();
    }

    /// <summary>Back to a clean slate for a fresh session.</summary>
    public void Reset()
    {
        _fameByContent.Clear();
        _silverBySource.Clear();
        _chests.Clear();
        _openedChests.Clear();
        _minutes.Clear();
        _base = default;
    }

    public bool HasChests => _chests.Count > 0;

    public IReadOnlyList<GainShare<ContentKind>> FameByContent =>
        [.. _fameByContent.Where(p => p.Value > 0).OrderByDescending(p => p.Value).Select(p => new GainShare<ContentKind>(p.Key, p.Value))];

    public IReadOnlyList<GainShare<SilverSource>> SilverBySource =>
        [.. _silverBySource.Where(p => p.Value > 0).OrderByDescending(p => p.Value).Select(p => new GainShare<SilverSource>(p.Key, p.Value))];

    public IReadOnlyList<ChestTally> Chests =>
        [.. _chests.OrderBy(p => p.Key).Select(p => new ChestTally(p.Key, [.. p.Value]))];

    /// <summary>
    /// The per-minute log that survived the cap, packed into at most <see cref="MaxHistoryMinutes"/> points while
    /// keeping the most recent minute exact. Empty when nothing has been recorded.
    /// </summary>
    public IReadOnlyList<GainPoint> History()
    {
        if (_minutes.Count == 0)
        {
            return [];
        }
        var points = new List<GainPoint>();
        // The points are running totals that start from what the cap already folded away, so the
        // first point includes everything before the surviving log.
        var (fame, credits, silver) = _base;
        var first = _minutes.Keys.First();
        var last = _minutes.Keys.Last();
        // Each point covers this many minutes, chosen so the chart never exceeds MaxHistoryMinutes
        // points. A span of up to 1439 minutes gives 1 (one point per minute), while a span of
        // 1440 gives (1440 + 1440) / 1440 = 2, so 721 points.
        var packed = Math.Max(1, ((last - first) + MaxHistoryMinutes) / MaxHistoryMinutes);
        using var entries = _minutes.GetEnumerator();
        var more = entries.MoveNext();
        for (var start = first; start <= last; start += packed)
        {
            // Buckets are visited in key order alongside the stepping window. Gap minutes with no
            // entry still produce a point that repeats the previous totals, so the chart's time
            // axis stays even.
            while (more && entries.Current.Key < start + packed)
            {
                var t = entries.Current.Value;
                fame += t.Fame;
                credits += t.Credits;
                silver += t.Silver;
                more = entries.MoveNext();
            }
            // Each point is stamped at the end of its window. The last window is clamped to just
            // past the last recorded minute, so the final point lands exactly on that minute's end
            // rather than on a padded future time.
            points.Add(new GainPoint(DateTimeOffset.FromUnixTimeSeconds(Math.Min(start + packed, last + 1) * 60), fame, credits, silver));
        }
        return points;
    }

    private void AddToMinute(DateTimeOffset time, double fame = 0, double credits = 0, double silver = 0)
    {
        var minute = time.ToUnixTimeSeconds() / 60;
        var t = _minutes.GetValueOrDefault(minute);
        _minutes[minute] = (t.Fame + fame, t.Credits + credits, t.Silver + silver);
        // This keeps the span between the oldest and newest key below MaxHistoryMinutes. For
        // example, with the oldest key at 100 and a new key at 1540, the difference is 1440, so
        // minute 100 is folded into _base. Folding instead of dropping keeps the cumulative totals
        // in History correct.
        while (_minutes.Count > 0 && _minutes.Keys.Last() - _minutes.Keys.First() >= MaxHistoryMinutes)
        {
            var oldest = _minutes.Keys.First();
            var (f, c, s) = _minutes[oldest];
            _base = (_base.Fame + f, _base.Credits + c, _base.Silver + s);
            _minutes.Remove(oldest);
        }
    }
}
