using BrineLio.Core.DamageMeter;
using BrineLio.Core.History;
using BrineLio.Core.Items;
using BrineLio.Core.Market;
using BrineLio.Core.World;
using BrineLio.Protocol.Albion;

namespace BrineLio.Core.Kills;

/// <summary>
/// Who died, to whom, with what loot - the raw PlayerDied
/// events turned into something readable with the fellow
/// party's knowledge in hand: your own deaths, your kills,
/// a fellow member's death, a member's kill. Everyone else's
/// battles are silence, the same as on the field.
/// </summary>
public sealed class KillTracker
{
    /// <summary>
    /// How long after a death a DeathRecap still counts as its:
    /// the server sends it moments later.
    /// </summary>
    public static readonly TimeSpan RecapWindow = TimeSpan.FromSeconds(5);
    private IPartyView _party;
    // A busy cluster, a full party of records and a little slack,
    // so a long session never grows the memory it is kept in.
    private const int MaxEquipment = 5000;

    private const string UnknownZone = "";
    /// <summary>Kept past this, the oldest falls away.</summary>
    public const int EventLimit = 500;
    private readonly Lock _lock = new();
    private readonly List<KillEvent> _events = [];
    // The gear of every character seen, by the server's object id,
    // with when it was seen: the book a kill's victim and killer
    // read their gear out of. Entries older than a zone entry are
    // dropped when the local player joins.
    private readonly Dictionary<long, (Equipment Equipment, DateTimeOffset When)> _equipment = new();
    private string _zone = UnknownZone;
    // The object id the server gave us, once seen as our own:
    // lets a kill be recognised by who it actually was, whatever
    // name the player goes under that month.
    private long? _localObjectId;

    // The records not yet taken for the history store. A recap
    // attached after a death adds a second record for the same
    // death, told apart from the first by the store.
    private readonly List<HistoryRecord> _outbox = [];
    private Guid _session = Guid.NewGuid();
    public KillTracker(IPartyView party) => _party = party;

    public void Apply(GameMessage message)
    {
        // Any id the server sends this cluster is ours to read
        // afterwards: the name a kill's victim comes out with,
        // and which side of a kill we were on.
        var local = _party.LocalPlayerName;

        // A name known for an id wins over the one the death
        // message carries; otherwise the message's name stays.
        if (message is PlayerDied died)
        {
            // Names are resolved before the lock is taken, so Classify and the stored participants
            // see the resolved names rather than the message's own.
            message = died with
            {
                VictimName = _party.NameOf(died.VictimId) ?? died.VictimName,
                KillerName = died.KillerId is { } id ? _party.NameOf(id) ?? died.KillerName : died.KillerName
            };
        }

        lock (_lock)
        {
            switch (message)
            {
                // Gear last seen earlier than the zone entry window before the join is dropped, so
                // a victim's gear is not read from a character seen in an earlier zone.
                case LocalPlayerJoined join: _localObjectId = join.ObjectId; ForgetEquipmentSeenBefore(join.Timestamp - DamageMeter.DamageMeter.ZoneEntryWindow); break;
                case LocalPlayerIdentified identified: _localObjectId = identified.ObjectId; break;
                case ZoneEntered zone: _zone = ClusterCatalog.NameOf(zone.Zone); break;
                case CharacterAppeared appeared when appeared.Equipment is { } equipping: RememberEquipment(appeared.ObjectId, equipping, appeared.Timestamp); break;
                case EquipmentChanged changed when changed.Equipment is { } wearing: RememberEquipment(changed.ObjectId, wearing, changed.Timestamp); break;
                case DeathRecapReceived recap: AttachRecap(recap); break;
                // Only deaths that Classify places are kept; a death it returns null for adds no
                // event and no record.
                case PlayerDied death when Classify(death, local) is { } kind:
                    var time = death.Timestamp;
                    var recorded = new KillEvent(time, kind,
                        new KillParticipant(death.VictimName, death.VictimGuild, EquipmentOf(death.VictimId)),
                        new KillParticipant(death.KillerName ?? "?", death.KillerGuild, death.KillerId is { } killer ? EquipmentOf(killer) : null), _zone, Recap: null, Combat: CombatOf(kind, death));
                    _events.Add(recorded);
                    _outbox.Add(new KillRecord(recorded.Time, _session, recorded));

                    // One event in, at most one out: the list holds no more than EventLimit, and
                    // the oldest leaves first since events are appended in arrival order.
                    if (_events.Count > EventLimit)
                    {
                        _events.RemoveAt(0);
                    }

                    break;
                default: break;
            }
        }
    }

    public KillsSnapshot GetSnapshot(PriceBook prices)
    {
        // Newest first, to the screen.
        List<KillEvent> all;

        lock (_lock)
        {
            all = [.. _events];
        }

        // Reversed after the copy leaves the lock, so the stored order is never touched.
        all.Reverse();

        // Prices are applied on each snapshot with the given book, so the same event can show a
        // different value from one call to the next.
        var events = all.Select(e => e with { Value = ValueOf(e.Victim.Equipment, prices) }).ToList();
        var yourKills = events.Count(e => e.Kind == KillKind.YourKill);
        var yourDeaths = events.Count(e => e.Kind == KillKind.YourDeath);
        var groupKills = events.Count(e => e.Kind == KillKind.GroupKill);
        var groupDeaths = events.Count(e => e.Kind == KillKind.GroupDeath);
        // A kill with no priced gear adds zero. Only the player's own kills and deaths count
        // toward gains and losses; party events are left out.
        var killedValue = events.Where(e => e.Kind == KillKind.YourKill).Sum(e => e.Value?.Silver ?? 0);
        var lostValue = events.Where(e => e.Kind == KillKind.YourDeath).Sum(e => e.Value?.Silver ?? 0);
        var unpriced = new List<string>();

        unpriced.AddRange(all.SelectMany(e => e.Victim.Equipment?.Items ?? []).Select(ItemCatalog.Find).OfType<Item>().Select(item => item.UniqueName).Where(name => prices.Find(name) is null).Distinct());

        return new KillsSnapshot(yourKills, yourDeaths, groupKills, groupDeaths, killedValue, lostValue, [.. unpriced], events);
    }

    /// <summary>The worth of the gear worn at death, at today's prices.</summary>
    private static EquipmentValue? ValueOf(Equipment? equipment, PriceBook prices)
    {
        if (equipment is not { } gear)
        {
            return null;
        }

        var priced = gear.Items.Select(index => ItemCatalog.Find(index)?.UniqueName)
                .Select(name => name is { } found ? prices.Find(found) : null).ToList();

        // Gear with no priced item at all has no value rather than a value of zero. When some
        // items are priced, for example 2 of 3 at 1000 and 500, the value is 1500 and marked
        // incomplete.
        if (!priced.Any(price => price != null))
        {
            return null; // Nothing it wears is priced.
        }

        return new EquipmentValue(priced.Sum(price => price?.Silver ?? 0), priced.Any(price => price == null));
    }

    /// <summary>Forget everything.</summary>
    public void Reset()
    {
        lock (_lock)
        {
            // Only the events and session are cleared; gear, zone, local id and unsent records
            // stay.
            _events.Clear();
            _session = Guid.NewGuid();
        }
    }

    /// <summary>
    /// The records made since the last call, to be written to
    /// the history store.
    /// </summary>
    public IReadOnlyList<HistoryRecord> TakeRecords()
    {
        lock (_lock)
        {
            // Copied and cleared under the lock, so each record is handed out once.
            var records = _outbox.ToList();
            _outbox.Clear();
            return records;
        }
    }

    /// <summary>
    /// A tracker rebuilt from stored records. One death stored
    /// twice comes in twice, and only the later sighting of it
    /// is kept.
    /// </summary>
    public static KillTracker FromHistory(IReadOnlyList<KillRecord> records)
    {
        var tracker = new KillTracker(NoParty.Instance);
        var seen = new List<KillRecord>();

        foreach (var record in records)
        {
            // The last earlier record of the same death is replaced in place: the death keeps its
            // first position while the later copy, such as one carrying a recap, supplies the
            // data.
            var duplicate = seen.FindLastIndex(k => k.SameDeath(record));

            if (duplicate >= 0)
                seen[duplicate] = record;
            else
                seen.Add(record);
        }

        // The rebuilt tracker has no party and a fresh session, and its outbox starts empty, so
        // reloaded events are not queued for the store again. Like Apply, it keeps the newest
        // EventLimit events.
        tracker._events.AddRange(seen.Select(k => k.Event).TakeLast(EventLimit));
        return tracker;
    }

    /// <summary>
    /// How hot the fight was and how long it had gone on: your own
    /// death from the local fight record, your kill from the damage
    /// you dealt to the victim. Nothing for anyone else's death.
    /// </summary>
    private KillCombat? CombatOf(KillKind kind, PlayerDied died)
    {
        return kind switch
        {
            KillKind.YourDeath when _party.LocalFightAt(died.Timestamp) is { } mine
                => new KillCombat(mine.Damage, Math.Max(0, (died.Timestamp - mine.Start).TotalSeconds)),
            KillKind.YourKill when _party.LocalDamageOn(died.VictimId) is { } dealt
                => new KillCombat(dealt.Damage, Math.Max(0, (died.Timestamp - dealt.Start).TotalSeconds)),
            _ => null
        };
    }

    /// <summary>
    /// Attaches a death recap to the player's latest death, if it
    /// arrives within the recap window after it.
    /// </summary>
    private void AttachRecap(DeathRecapReceived recap)
    {
        // The death it belongs to, if any: the newest of the
        // player's own deaths.
        var index = _events.FindLastIndex(e => e.Kind == KillKind.YourDeath);

        // The gap must be zero to five seconds inclusive. A recap stamped before the death, or
        // more than five seconds after it, leaves the event untouched, and only the newest of the
        // player's deaths is ever tried.
        if (index >= 0 && recap.Timestamp - _events[index].Time is var gap
            && gap >= TimeSpan.Zero && gap <= RecapWindow)
        {
            _events[index] = _events[index] with { Recap = recap.Attackers };

            // A fresh record of the same death, now with its recap.
            _outbox.Add(new KillRecord(_events[index].Time, _session, _events[index]));
        }
    }

    /// <summary>
    /// Remembers the gear a character was seen wearing. Once the
    /// book is full, only characters already in it are updated.
    /// </summary>
    private void RememberEquipment(long objectId, Equipment equipment, DateTimeOffset seenAt)
    {
        // Once full, new characters are not stored, but ones already known are still updated with
        // newer gear.
        if (_equipment.Count < MaxEquipment || _equipment.ContainsKey(objectId))
            _equipment[objectId] = (equipment, seenAt);
    }

    /// <summary>The newest gear the objectId was last seen in.</summary>
    private Equipment? EquipmentOf(long objectId)
        => _equipment.TryGetValue(objectId, out var gear) ? gear.Equipment : null;

    /// <summary>
    /// Forgets the gear of every character last seen before the limit.
    /// </summary>
    private void ForgetEquipmentSeenBefore(DateTimeOffset limit)
    {
        // Keys are listed first because a dictionary cannot be changed while it is being
        // enumerated.
        foreach (var objectId in _equipment.Where(entry => entry.Value.When < limit).Select(entry => entry.Key).ToList())
            _equipment.Remove(objectId);
    }

    /// <summary>
    /// What a death means, if anything it means: by the server's
    /// object id first, so a player who changed his name since the
    /// record was written is still himself - the name is only the
    /// fallback.
    /// </summary>
    private KillKind? Classify(PlayerDied died, string localName)
    {
        // The player's own death is checked before their kills, so a death where the player is
        // both victim and killer counts as YourDeath. Party deaths likewise win over party kills.
        if ((_localObjectId is { } victim && died.VictimId == victim) || died.VictimName == localName)
        {
            return KillKind.YourDeath;
        }

        // A null KillerName never matches, so a death with no named killer cannot be the player's
        // kill by name alone.
        if ((_localObjectId is { } killer && died.KillerId == killer) || (died.KillerName is { } name && name == localName))
        {
            return KillKind.YourKill;
        }

        if (_party.IsPartyMember(died.VictimName))
        {
            return KillKind.GroupDeath;
        }

        if (died.KillerName is { } killerName && _party.IsPartyMember(killerName))
        {
            return KillKind.GroupKill;
        }

        return null; // Someone else's fight.
    }
}
