using BrineLio.Core.DamageMeter;
using BrineLio.Core.History;
using BrineLio.Core.World;
using BrineLio.Protocol.Albion;

namespace BrineLio.Core.Dungeons;

/// <summary>
/// Watches the event stream for dungeon runs. Entering a cluster that classifies as a dungeon
/// opens a run, and entering any other zone closes it. Each chest is counted once by its object
/// id. Its rarity comes from the tag it appeared with.
/// </summary>
public sealed class DungeonTracker(IPartyView party)
{
    /// <summary>How many finished runs are kept.</summary>
    public const int RunLimit = 100;

    private readonly Lock _lock = new();
    private readonly List<DungeonRun> _finished = [];
    private RunInProgress? _current;
    private readonly Dictionary<long, string> _chestTypes = [];
    private DateTimeOffset _latest;
    private long? _localObjectId;
    private readonly List<HistoryRecord> _outbox = [];
    private Guid _session = Guid.NewGuid();

    /// <summary>Feeds a decoded message; call it for every message parsed off the wire.</summary>
    public void Apply(GameMessage message)
    {
        // Party lookups happen before the lock is taken, so the party view is never read while the
        // tracker holds it.
        var local = party.LocalPlayerName;
        string? actor = null;
        string? victim = null;
        RunPresence? presence = null;

        if (message is HealthChanged hit)
        {
            // A hit whose cause is its own target counts for neither side.
            if (hit.CauserId != hit.TargetId)
            {
                if (hit.CauserId is { } causerId)
                {
                    actor = party.NameOf(causerId);
                }
                // A negative change is a hit; only then does the target count as a victim. Healing
                // never credits its target.
                if (hit.Change < 0)
                {
                    victim = party.NameOf(hit.TargetId);
                }
            }
        }
        else
        switch (message)
        {
            case ZoneEntered entry:
                // Presence is captured here, outside the lock, so a run that closes in EnterZone
                // records the party as it stood at the zone change.
                presence = Presence(local);
                break;
            case PlayerDied death:
                // The party's name wins; the name carried by the death message is the fallback for
                // an id the party view cannot name.
                victim = party.NameOf(death.VictimId) ?? death.VictimName;
                break;
        }

        // Only the party's fighting counts toward a run; the local player always does.
        var actorIsParty = actor is not null && (actor == local || party.IsPartyMember(actor));
        var victimIsParty = victim is not null && (victim == local || party.IsPartyMember(victim));

        using (_lock.EnterScope())
        {
            switch (message)
            {
                case LocalPlayerJoined joined:
                    _localObjectId = joined.ObjectId;
                    break;
                case LocalPlayerIdentified identified:
                    _localObjectId = identified.ObjectId;
                    break;
                case ZoneEntered zone:
                    // Presence is always set above for a zone entry, so the null-forgiving
                    // operator holds.
                    EnterZone(zone, presence!);
                    break;
                case FameGained fame when fame.Amount > 0:
                    if (_current is { } run)
                    {
                        run.Fame += fame.Amount;
                    }
                    break;
                case FameCreditsGained credits when credits.Amount > 0:
                    if (_current is { } running)
                    {
                        running.FameCredits += credits.Amount;
                    }
                    break;
                case SilverGained silver when silver.Amount > 0:
                    // Silver counts unless both the local id and the collector id are known and
                    // differ; before the local player is identified, all silver in the run counts.
                    if (_current is { } inRun
                        && (_localObjectId is null
                            || silver.CollectorId is null
                            || silver.CollectorId == _localObjectId))
                    {
                        inRun.Silver += silver.Amount;
                    }
                    break;
                case HealthChanged change when _current is { } fight && (actorIsParty || victimIsParty):
                    if (actorIsParty)
                    {
                        var totals = fight.TotalsOf(actor!);
                        if (change.Change < 0)
                        {
                            // Change is negative for damage, so subtracting it adds a positive
                            // amount: a change of -250 adds 250.
                            totals.Damage -= change.Change;
                        }
                        else
                        {
                            totals.Healing += change.Change;
                        }
                    }
                    if (victimIsParty)
                    {
                        // Damage taken uses the same sign trick; this branch runs only for
                        // negative changes because a victim is set only then.
                        fight.TotalsOf(victim!).DamageTaken -= change.Change;
                    }
                    if (local is not null && (actor == local || victim == local))
                    {
                        // Seconds go into a set, so many hits in the same second count once toward
                        // combat time.
                        fight.LocalSeconds.Add(change.Timestamp.ToUnixTimeSeconds());
                    }
                    if (local is not null && victim == local)
                    {
                        // Negating the change gives the hit's size: -900 becomes 900.
                        fight.BiggestHitTaken = Math.Max(fight.BiggestHitTaken, -change.Change);
                    }
                    break;
                case ChestAppeared chest:
                    // The chest table is capped at 1000 entries; a new chest past the cap is not
                    // stored, so its open is not counted, while a known id may still update its
                    // type.
                    if (_chestTypes.Count < 1000 || _chestTypes.ContainsKey(chest.ObjectId))
                    {
                        _chestTypes[chest.ObjectId] = chest.Type;
                    }
                    break;
                // An opened chest is counted only if its appearance was seen since the last zone
                // change, because that is where its rarity comes from.
                case ChestOpened opened when _current is { } openRun && _chestTypes.TryGetValue(opened.ObjectId, out var type):
                    openRun.OpenChest(opened.ObjectId, ChestRarities.Of(type));
                    break;
                case PlayerDied when _current is { } dyingRun && victimIsParty:
                    dyingRun.Deaths.Add(victim!);
                    break;
            }
            // _latest only moves forward, so an out-of-order message cannot pull the run's end
            // time back.
            if (message.Timestamp > _latest)
            {
                _latest = message.Timestamp;
            }
        }
    }

    /// <summary>
    /// Clears the finished runs and starts a new session. A run in progress starts over from
    /// the last known event.
    /// </summary>
    public void Reset()
    {
        var debuffs = party.LocalDebuffsApplied;
        using (_lock.EnterScope())
        {
            _finished.Clear();
            _session = Guid.NewGuid();
            if (_current is { } current)
            {
                // The run keeps its kind and name but drops its totals; its debuff baseline is
                // taken again so later counts start from zero.
                _current = new RunInProgress(current.Kind, current.Name, _latest, debuffs);
            }
        }
    }

    /// <summary>
    /// Hands over the records of runs finished since the last call. When closing, the run in
    /// progress is included too.
    /// </summary>
    public IReadOnlyList<HistoryRecord> TakeRecords(bool closing = false)
    {
        // The party view is read outside the tracker's lock.
        var presence = closing ? Presence(party.LocalPlayerName) : null;
        using (_lock.EnterScope())
        {
            var records = _outbox.ToList();
            _outbox.Clear();
            if (closing && _current is { } run)
            {
                // The closing run is reported but not moved to the finished list and stays
                // current.
                var finished = run.ToRun(_latest, isCurrent: false, presence, party.WeaponOf);
                records.Add(new DungeonRecord(finished.Start, _session, finished));
            }
            return records;
        }
    }

    /// <summary>Rebuilds the finished runs from saved history.</summary>
    public static DungeonTracker FromHistory(IReadOnlyList<DungeonRecord> records)
    {
        // A restored tracker has no party to read.
        var tracker = new DungeonTracker(NoParty.Instance);
        // Records are sorted by start so the oldest run sits first, matching the order EnterZone
        // appends and trims; like there, only the newest RunLimit runs are kept.
        tracker._finished.AddRange(records.OrderBy(r => r.Run.Start).Select(r => r.Run).TakeLast(RunLimit));
        return tracker;
    }

    public DungeonsSnapshot GetSnapshot()
    {
        using (_lock.EnterScope())
        {
            var runs = new List<DungeonRun>(_finished.Count + 1);
            if (_current is { } current)
            {
                runs.Add(current.ToRun(_latest, isCurrent: true, weaponOf: party.WeaponOf));
            }
            // The list is kept oldest first; the snapshot shows the current run, then newest to
            // oldest.
            runs.AddRange(_finished.AsEnumerable().Reverse());
            return new DungeonsSnapshot(runs);
        }
    }

private RunPresence Presence(string? localName) =>
        new(localName, party.LocalWeapon, party.PartySize, party.LocalDebuffsApplied);

    private void EnterZone(ZoneEntered zone, RunPresence presence)
    {
        // Chest ids are only meaningful within one zone, so every zone change forgets them.
        _chestTypes.Clear();
        var kind = DungeonKinds.Classify(zone.Zone);
        // A dungeon zone entered while a run is open does not start a new run; the open run
        // continues across dungeon zones.
        if (kind is { } found && _current is null)
        {
            // The catalog returns the id itself for a cluster it doesn't know, and such a
            // cluster gets no name.
            var cluster = ClusterCatalog.NameOf(zone.Zone);
            _current = new RunInProgress(
                found, cluster == zone.Zone ? null : cluster, zone.Timestamp, presence.Debuffs);
        }
        else if (kind is null && _current is { } run)
        {
            var finished = run.ToRun(zone.Timestamp, isCurrent: false, presence, party.WeaponOf);
            _finished.Add(finished);
            _outbox.Add(new DungeonRecord(finished.Start, _session, finished));
            // Only the in-memory list is trimmed to RunLimit; the record already in the outbox
            // still reaches history.
            if (_finished.Count > RunLimit)
            {
                _finished.RemoveAt(0);
            }
            _current = null;
        }
    }

    private sealed class RunInProgress(
        DungeonKind kind, string? name, DateTimeOffset start, int debuffsAtStart)
    {
        private DateTimeOffset _start = start;
        private readonly Dictionary<string, PlayerTotals> _players = new(StringComparer.Ordinal);
        private readonly Dictionary<ChestRarity, int> _chests = [];
        private readonly HashSet<long> _openedChests = [];

        /// <summary>Lifetime debuffs at the run's start, so the run's own count is the rest.</summary>
        public int DebuffsAtStart { get; } = debuffsAtStart;

        /// <summary>The instants of the local player's own combat, one per second, so idling
        /// in a run does not count.</summary>
        public HashSet<long> LocalSeconds { get; } = [];

        public double BiggestHitTaken { get; set; }

        public DungeonKind Kind { get; } = kind;

        public string? Name { get; } = name;

        public double Fame { get; set; }

        public double FameCredits { get; set; }

        public double Silver { get; set; }

        public List<string> Deaths { get; } = [];

        /// <summary>Every chest id observed once, so a re-sent open event is not counted again.</summary>
        public void OpenChest(long objectId, ChestRarity rarity)
        {
            if (_openedChests.Add(objectId))
            {
                _chests[rarity] = _chests.GetValueOrDefault(rarity) + 1;
            }
        }

        public PlayerTotals TotalsOf(string player)
        {
            if (!_players.TryGetValue(player, out var totals))
            {
                totals = new PlayerTotals();
                _players[player] = totals;
            }
            return totals;
        }

        public DungeonRun ToRun(DateTimeOffset end, bool isCurrent, RunPresence? presence = null, Func<string, string?>? weaponOf = null)
        {
            // An end before the start gives zero duration rather than a negative one.
            var duration = end > _start ? end - _start : TimeSpan.Zero;
            // At least one second, so a run that ends at once still divides.
            var seconds = Math.Max(1d, duration.TotalSeconds);
            var run = new DungeonRun(
                Kind,
                Name,
                _start,
                duration,
                isCurrent,
                Fame,
                FameCredits,
                Silver,
                [.. Deaths],
                [.. _chests.OrderBy(c => c.Key).Select(c => new DungeonChests(c.Key, c.Value))],
                [.. _players
                    .Select(p => new DungeonPlayer(
                        p.Key,
                        p.Value.Damage,
                        p.Value.Healing,
                        p.Value.Damage / seconds,
                        p.Value.DamageTaken,
                        weaponOf?.Invoke(p.Key)))
                    .OrderByDescending(p => p.Damage)
                    .ThenByDescending(p => p.Healing)
                    .ThenBy(p => p.Name, StringComparer.Ordinal)]);

            // Only the debuffs applied since the run began count toward it.
            return run with { Me = presence?.LocalName is { } name
                ? new DungeonPersonal(
                    name,
                    presence.Weapon,
                    Math.Max(presence.PartySize, _players.Count),
                    DamageMeter.DamageMeter.CombatDuration(LocalSeconds),
                    BiggestHitTaken,
                    Math.Max(0, presence.Debuffs - DebuffsAtStart))
                : null };
        }
    }

    /// <summary>
    /// What the party view reports about the local player. It is read outside the tracker's
    /// lock.
    /// </summary>
    private sealed record RunPresence(
        string? LocalName, string? Weapon, int PartySize, int Debuffs);

    private sealed class PlayerTotals
    {
        public double Damage { get; set; }
        public double Healing { get; set; }
        public double DamageTaken { get; set; }
    }
}
