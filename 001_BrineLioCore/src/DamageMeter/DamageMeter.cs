using BrineLio.Protocol.Albion;

using BrineLio.Core.Items;
using BrineLio.Core.Performance;

namespace BrineLio.Core.DamageMeter;

/// <summary>
/// Adds up damage, healing, damage taken and applied effects per player from game messages,
/// split into fights, and tells the local player's group apart from everybody else. What the
/// meter knows about that group comes from party messages; without them it is a guess.
/// </summary>
public sealed class DamageMeter : IPartyView
{
    private enum PartyKnowledge
    {
        Unknown,
        InParty,
        Solo,
    }

    /// <summary>
    /// A pause longer than this ends a fight, and is left out of combat time.
    /// </summary>
    public static readonly TimeSpan CombatGap = TimeSpan.FromSeconds(10);

    /// <summary>Names that appeared within this time before a zone join are kept; older ones are forgotten.</summary>
    public static readonly TimeSpan ZoneEntryWindow = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Caps each registry of not-yet-named ids, so messages for ids that never get named cannot
    /// grow it without bound.
    /// </summary>
    private const int MaxPending = 1000;

    private readonly Lock _lock = new();

    private PartyKnowledge _party;

    private readonly Dictionary<long, string> _playerNamesById = [];
    private readonly Dictionary<long, DateTimeOffset> _appearedAt = [];
    private readonly Dictionary<string, Totals> _totalsByName = new(StringComparer.Ordinal);

    private readonly HashSet<string> _partyNames = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, string> _partyNamesById = [];

    /// <summary>
    /// Weapon catalogue indexes by player name; only indexes WeaponCatalog knows are ever stored.
    /// </summary>
    private readonly Dictionary<string, int?> _weaponByName = new(StringComparer.Ordinal);

    // Allies, learned from who heals and who attacks whom while no party is known.
    private readonly HashSet<string> _allies = new(StringComparer.Ordinal);
    private readonly HashSet<long> _namedByPickUp = [];
    private readonly Dictionary<long, HashSet<string>> _attackersByTarget = [];
    private readonly HashSet<long> _alliedTargets = [];
    private readonly Dictionary<string, HashSet<string>> _healLinks = new(StringComparer.Ordinal);

    // Weapons seen on ids not yet named, and anonymous characters waiting for a party member's id,
    // kept until a name arrives for them.
    private readonly Dictionary<long, int?> _pendingWeaponById = [];
    /// <summary>
    /// Anonymous characters by object id, with the party player id that will name them.
    /// </summary>
    private readonly Dictionary<long, (Guid PlayerId, int? WeaponIndex, DateTimeOffset SeenAt)> _anonymousById = [];

    // Damage dealt before the local player's name is known is held back by caster id, and merged
    // under that name the moment it arrives.
    private readonly Dictionary<long, Totals> _unnamedTotals = [];

    // Open effect instances per target, with the player each one is counted for.
    private readonly Dictionary<long, Dictionary<EffectKey, OpenEffect>> _effectsByTarget = [];

    // The spells and casters of the effects on each named player, from SpellEffectsUpdated. See GrantedBy.
    private readonly Dictionary<long, (int Spell, long Caster)[]> _grantedByPlayer = [];

    private readonly List<Fight> _fights = [];
    private int _nextFightId = 1;
    public const int FightLimit = 30;

    // Caps the per-target registries.
    private const int MaxTrackedTargets = 2000;

    // The latest message timestamp seen.
    private DateTimeOffset _now;

    private const int MaxLocalTargets = 2000;

    private readonly HashSet<int> _sampledFights = [];

    public System.Func<string, CombatRole> RoleOf { get; set; } = CombatRoles.Default;

    /// <summary>The name used for the local player until the game names them.</summary>
    public string UnknownLocalName { get; set; } = "You";
    private string? _localPlayerName;
    private Guid? _localPlayerId;

    /// <summary>False while we only believe the name we were given: it is remembered across sessions, but the game may not be calling us that right now.</summary>
    private bool _localNameConfirmed;
    private string? _rememberedLocalName;
    private string? _rememberedLocalWeapon;

    /// <summary>True once a known weapon has been seen on the local player's own id.</summary>
    private bool _localWeaponConfirmed;

    /// <summary>
    /// Samples by fight id, kept while the fight is in the history. The outbox holds those not yet
    /// taken.
    /// </summary>
    private readonly Dictionary<int, FightSample> _samples = [];
    private readonly List<FightSample> _sampleOutbox = [];

    /// <summary>
    /// The local player's damage on each target, and when the first of those hits landed.
    /// </summary>
    private readonly Dictionary<long, (DateTimeOffset FirstHitAt, double Damage)> _localHitsByTarget = [];

    public DamageMeter(string? rememberedLocalName = null, string? rememberedLocalWeapon = null)
    {
        _rememberedLocalName = rememberedLocalName;
        _rememberedLocalWeapon = rememberedLocalWeapon;
    }

    public string? LocalPlayerName
    {
        get
        {
            lock (_lock)
            {
                return _localPlayerName;
            }
        }
    }

    public string? NameOf(long objectId)
    {
        lock (_lock)
        {
            return _playerNamesById.GetValueOrDefault(objectId);
        }
    }

    /// <summary>Whether this player is with us right now. Read by the UI for the Grouped view.</summary>
    public bool IsPartyMember(string name)
    {
        lock (_lock)
        {
            // The local player is never a party member of their own. While Unknown, guessed allies
            // count as well as any names learned from party messages.
            return name != _localPlayerName && _party switch
            {
                PartyKnowledge.InParty => _partyNames.Contains(name),
                PartyKnowledge.Solo => false,
                _ => _allies.Contains(name) || _partyNames.Contains(name),
            };
        }
    }

    /// <summary>Party size: the local player and everyone we could hear. What the party queue asks about.</summary>
    public int PartySize
    {
        get
        {
            lock (_lock)
            {
                if (_party == PartyKnowledge.Solo)
                {
                    return 1;
                }

                if (_party != PartyKnowledge.InParty)
                {
                    // Only names that have dealt damage or healed count.
                    return 1 + _allies.Union(_partyNames).Count(name =>
                        name != _localPlayerName &&
                        _totalsByName.TryGetValue(name, out var totals) &&
                        (totals.Damage > 0 || totals.Healing > 0));
                }

                // Before the local name is known, _partyNames may already hold us, so its count
                // stands in, with at least 1. Once the name is known it is taken out of the count
                // and added back once.
                return _localPlayerName is null
                    ? Math.Max(1, _partyNames.Count)
                    : _partyNames.Count(name => name != _localPlayerName) + 1;
            }
        }
    }

    /// <summary>The name once LocalPlayerJoined has confirmed it, null while it is only remembered.</summary>
    public string? ConfirmedLocalPlayerName
    {
        get
        {
            lock (_lock)
            {
                return _localNameConfirmed ? _localPlayerName : null;
            }
        }
    }

    /// <summary>The local player's damage in the fight going on at this time, and when that fight began. Null without a name or a fight.</summary>
    (DateTimeOffset Start, double Damage)? IPartyView.LocalFightAt(DateTimeOffset time)
    {
        lock (_lock)
        {
            if (_localPlayerName is { } name
                && _fights.FindLast(fight => fight.Start <= time && time - fight.End <= CombatGap) is { } fight)
            {
                // The newest fight that had begun by that time and was still within the combat gap
                // of it. A player with no row in it gets 0 rather than null.
                return (fight.Start, fight.Totals.TryGetValue(name, out var own) ? own.Damage : 0);
            }

            return null;
        }
    }

    /// <summary>The local player's damage on this target so far, and when the first hit landed.</summary>
    (DateTimeOffset Start, double Damage)? IPartyView.LocalDamageOn(long targetId)
    {
        lock (_lock)
        {
            // FirstHitAt holds the time of the first hit on the target; later hits only add damage
            // (see ApplyHealthChange).
            return _localHitsByTarget.TryGetValue(targetId, out var tally) ? (tally.FirstHitAt, tally.Damage) : null;
        }
    }

    /// <summary>The weapon a player is holding right now, by name.</summary>
    string? IPartyView.WeaponOf(string name)
    {
        lock (_lock)
        {
            return WeaponOf(name)?.UniqueName;
        }
    }
    public string? LocalWeapon
    {
        get
        {
            lock (_lock)
            {
                return _localPlayerName is { } name ? WeaponOf(name)?.UniqueName : null;
            }
        }
    }

    /// <summary>Effects the local player has applied.</summary>
    public int LocalDebuffsApplied
    {
        get
        {
            lock (_lock)
            {
                return _localDebuffsApplied;
            }
        }
    }

    /// <summary>The local player's weapon, once it has been seen on the local player's own id.</summary>
    public string? ConfirmedLocalWeapon
    {
        get
        {
            lock (_lock)
            {
                return _localWeaponConfirmed && _localPlayerName is { } name
                    ? WeaponOf(name)?.UniqueName
                    : null;
            }
        }
    }

    /// <summary>Gives the meter back the bindings learned in earlier sessions, read at startup before the game has named anybody again.</summary>
    public void UseRememberedLocalPlayer(string name, string? weaponUniqueName)
    {
        lock (_lock)
        {
            _rememberedLocalName = name;
            _rememberedLocalWeapon = weaponUniqueName;
        }
    }

    public void Apply(GameMessage message)
    {
        lock (_lock)
        {
            // Sampling runs only when message time moves forward. Messages arriving out of order
            // never end a fight early.
            if (message.Timestamp > _now)
            {
                _now = message.Timestamp;
                SampleFinishedFights();
            }

            switch (message)
            {
                case HealthChanged health:
                    ApplyHealthChange(health);
                    break;

                case SpellEffectsUpdated effects:
                    ApplyEffects(effects);
                    break;

                case ObjectLeft left:
                    // Gone from the zone: its effects end, and its id may come back as somebody else.
                    UpdateEffects(left.ObjectId, [], left.Timestamp);
                    _grantedByPlayer.Remove(left.ObjectId);
                    break;

                // The order of these three cases matters. An anonymous character whose player id
                // is already a party member's is named at once. Otherwise it waits in
                // _anonymousById, up to MaxPending, until AddPartyMember sees that id. Only
                // characters that are not anonymous are named from the message itself.
                case CharacterAppeared {IsAnonymous: true } appeared
                    when appeared.PlayerId is { } playerId && _partyNamesById.TryGetValue(playerId, out var partyName):
                    {
                        NameObject(appeared.ObjectId, partyName, appeared.Timestamp, appeared.WeaponIndex);
                        break;
                    }

                case CharacterAppeared {IsAnonymous: true } anonymous
                    when anonymous.PlayerId is { } playerId && _anonymousById.Count < MaxPending:
                    {
                        _anonymousById[anonymous.ObjectId] = (playerId, anonymous.WeaponIndex, anonymous.Timestamp);
                        break;
                    }

                case CharacterAppeared appeared and not { IsAnonymous: true }:
                    NameObject(appeared.ObjectId, appeared.Name, appeared.Timestamp, appeared.WeaponIndex);
                    break;

                // A looter nothing else has named yet is named by the pseudo name the loot carries.
                case LootGrabbed { LooterName: { } looter } grabbed
                    when !_playerNamesById.ContainsKey(grabbed.LooterId) && CharacterAppeared.IsPseudo(looter):
                    {
                        NameObject(grabbed.LooterId, looter, grabbed.Timestamp, null);
                        _namedByPickUp.Add(grabbed.LooterId);
                        break;
                    }

                case ItemLooted { LooterName: { } looter } itemLooted
                    when !_playerNamesById.ContainsKey(itemLooted.LooterId)
                         && CharacterAppeared.IsPseudo(looter):
                    {
                        NameObject(itemLooted.LooterId, looter, itemLooted.Timestamp, null);
                        _namedByPickUp.Add(itemLooted.LooterId);
                        break;
                    }

                case EquipmentChanged equipmentChanged
                    when _playerNamesById.TryGetValue(equipmentChanged.ObjectId, out var equippedName):
                    {
                        RememberWeapon(equippedName, equipmentChanged.WeaponIndex);

                        // A known weapon seen on the local player confirms it.
                        _localWeaponConfirmed |= equippedName == _localPlayerName
                                                 && WeaponCatalog.Find(equipmentChanged.WeaponIndex ?? -1) is not null;
                        break;
                    }

                // Only reached for ids that are not yet named, because the case above takes named
                // ones. Past MaxPending, new weapons are dropped.
                case EquipmentChanged equipmentChanged
                    when _pendingWeaponById.Count < MaxPending:
                    {
                        _pendingWeaponById[equipmentChanged.ObjectId] = equipmentChanged.WeaponIndex;
                        break;
                    }

                // Entering a zone: ids from before may now belong to other players, and the
                // combat clues, effect registries and held-back hits start over.
                case LocalPlayerJoined joined:
                    // Forgetting comes before the joined id is named below, so that name survives.
                    // Names given without an appearance time, such as by a join or by
                    // LocalPlayerIdentified, are dropped by the next zone join.
                    ForgetObjectsSeenBefore(joined.Timestamp - ZoneEntryWindow);
                    ClearCombatClues();
                    _unnamedTotals.Clear();
                    _localHitsByTarget.Clear();
                    _effectsByTarget.Clear();
                    _grantedByPlayer.Clear();

                    // A remembered name is only a guess; the game's own name replaces it and takes
                    // over its totals.
                    if (!_localNameConfirmed && _localPlayerName is { } carried && carried != joined.Name)
                    {
                        RenameLocalPlayer(carried, joined.Name);
                    }
                    else if (joined.Name != _localPlayerName)
                    {
                        _allies.Clear();
                    }

                    _localPlayerName = joined.Name;
                    _localNameConfirmed = true;
                    // A join without a player id keeps the id already known, so RemovePartyMember
                    // can still recognise the local player leaving.
                    _localPlayerId = joined.PlayerId ?? _localPlayerId;
                    if (joined.ObjectId is { } joinedId)
                    {
                        _playerNamesById[joinedId] = joined.Name;

                        // A weapon already seen on this id is the local player's own.
                        if (_pendingWeaponById.Remove(joinedId, out var starterWeapon)
                            && WeaponCatalog.Find(starterWeapon ?? -1) is not null)
                        {
                            RememberWeapon(joined.Name, starterWeapon);
                            _localWeaponConfirmed = true;
                        }
                    }

                    // Weapons seen under ids from before the join are not kept.
                    _pendingWeaponById.Clear();

                    break;

                // The local player's own id: named from a looting event on it, from the remembered
                // name, or with the unknown name.
                case LocalPlayerIdentified identified when !_playerNamesById.ContainsKey(identified.ObjectId) || _namedByPickUp.Contains(identified.ObjectId):
                    {
                        // ??= keeps a name that is already known, from a join or from earlier;
                        // only a missing name is filled in. A pseudo name from looting wins over
                        // the remembered one.
                        _localPlayerName ??= _namedByPickUp.Contains(identified.ObjectId)
                                                 ? _playerNamesById[identified.ObjectId]
                                                 : _rememberedLocalName ?? UnknownLocalName;
                        _playerNamesById[identified.ObjectId] = _localPlayerName;

                        if (_pendingWeaponById.Remove(identified.ObjectId, out var pickerWeapon)
                            && WeaponCatalog.Find(pickerWeapon ?? -1) is not null)
                        {
                            RememberWeapon(_localPlayerName, pickerWeapon);
                            _localWeaponConfirmed = true;
                        }

                        // Without a weapon seen, the remembered one stands in.
                        if (WeaponOf(_localPlayerName) is null && _rememberedLocalWeapon is { } remembered)
                        {
                            RememberWeapon(_localPlayerName, WeaponCatalog.IndexOf(remembered));
                        }

                        // Hits dealt under this id before the name was known join the local player's totals.
                        if (_unnamedTotals.Remove(identified.ObjectId, out var early))
                        {
                            TotalsOf(_localPlayerName).Add(early);
                        }

                        // Held-back hits from other ids are dropped once the local name is known.
                        // From then on unnamed casters are not tallied at all (see
                        // ApplyHealthChange).
                        _unnamedTotals.Clear();
                        break;
                    }

                case PartyJoined partyJoined:
                    ClearParty();
                    _party = PartyKnowledge.InParty;
                    foreach (var member in partyJoined.Members)
                    {
                        AddPartyMember(member);
                    }

                    break;

                case PartyMemberJoined memberJoined:
                    AddPartyMember(memberJoined.Member);
                    // A member joining while the party state is Unknown leaves it Unknown; only
                    // Solo turns into InParty here.
                    if (_party == PartyKnowledge.Solo)
                    {
                        _party = PartyKnowledge.InParty;
                    }

                    break;

                case PartyMemberLeft memberLeft:
                    RemovePartyMember(memberLeft);
                    break;

                case PartyDisbanded: LeaveParty(); break;
            }
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _totalsByName.Clear();
            _now = default;
            _fights.Clear();
            _allies.Clear();
            _effectsByTarget.Clear();
            _grantedByPlayer.Clear();
            ClearCombatClues();
        }
    }

    public DamageMeterSnapshot GetSnapshot()
    {
        lock (_lock)
        {
            return Build(_totalsByName);
        }
    }

    /// <summary>What one fight added up to. Empty once it has dropped out of the history.</summary>
    public DamageMeterSnapshot GetSnapshot(int fightId)
    {
        lock (_lock)
        {
            return _fights.Find(fight => fight.Id == fightId) is { } fight
                ? Build(fight.Totals)
                : DamageMeterSnapshot.Empty;
        }
    }

    /// <summary>Several fights together; ids that fell off the end of the history are quietly left out.</summary>
    public DamageMeterSnapshot GetSnapshot(IReadOnlyCollection<int> fightIds)
    {
        lock (_lock)
        {
            var totals = Merge(fightIds);
            return totals.Count == 0 ? DamageMeterSnapshot.Empty : Build(totals);
        }
    }

    private Dictionary<string, Totals> Merge(IReadOnlyCollection<int> fightIds)
    {
        var totals = new Dictionary<string, Totals>(StringComparer.Ordinal);
        foreach (var fight in _fights.Where(fight => fightIds.Contains(fight.Id)))
        {
            foreach (var (name, value) in fight.Totals)
            {
                if (!totals.TryGetValue(name, out var sum))
                {
                    totals[name] = sum = new Totals();
                }

                sum.Add(value);
            }
        }

        return totals;
    }

    /// <summary>Finished fights not yet handed over, in the order they finished. Empty afterwards.</summary>
    public IReadOnlyList<FightSample> TakeSamples()
    {
        lock (_lock)
        {
            var taken = _sampleOutbox.ToList();
            _sampleOutbox.Clear();
            return taken;
        }
    }

    /// <summary>The sample kept for a finished fight, or null.</summary>
    public FightSample? SampleOf(int fightId)
    {
        lock (_lock)
        {
            return _samples.GetValueOrDefault(fightId);
        }
    }

    /// <summary>Samples each fight that ended more than the combat gap ago, once.</summary>
    private void SampleFinishedFights()
    {
        foreach (var fight in _fights)
        {
            // Still fighting: a lull is not the end of the fight.
            if (_now - fight.End <= CombatGap || !_sampledFights.Add(fight.Id))
            {
                continue;
            }

            // Too short to rate.
            if (fight.End - fight.Start < FightPerformance.MinDuration)
            {
                continue;
            }

            // Logging a fight is about the one doing it: only fights the local player took part in.
            if (_localPlayerName is not { } me || !fight.Totals.TryGetValue(me, out var own)
                                              || own.Damage + own.Healing + own.DamageTaken <= 0)
            {
                continue;
            }

            var snapshot = Build(fight.Totals);
            // Peers always get their roles from the default rule, even when RoleOf has been
            // replaced for the local player.
            static CombatRole PeerRole(PlayerStats p) => CombatRoles.Default(p.Weapon?.UniqueName);
            // A local name that is not shown gets no row in the snapshot, and that fight is not
            // sampled.
            var mine = snapshot.Players.FirstOrDefault(p => p.Name == me);
            if (mine is null)
            {
                continue;
            }

            // One player's sample, from their row and their totals in this fight.
            FightSample? Sample(PlayerStats p, CombatRole role) =>
                fight.Totals.TryGetValue(p.Name, out var totals)
                    ? new FightSample(fight.End, role, p.Weapon?.UniqueName, snapshot.Duration.TotalSeconds,
                        p.DamagePerSecond, p.HealingPerSecond, p.DamageTakenPerSecond, p.DebuffsPerSecond,
                        p.DamageShare, p.HealingShare, p.DamageTakenShare, totals.BiggestHit, totals.Burst(5))
                    : null;

            if (Sample(mine, RoleOf(mine.Weapon?.UniqueName)) is not { } sample)
            {
                continue;
            }

            // The other players' samples go along with it; their roles come from their weapons.
            var peers = snapshot.Players.Where(p => p.Name != me).Select(p => Sample(p, PeerRole(p)))
                .OfType<FightSample>().ToList();
            // Peers are attached only to the local player's sample; the peer samples themselves
            // carry none.
            sample = sample with {
                Peers = peers
            };

            // Kept for the details window, which explains the rating with them and has no history entry.
            _samples[fight.Id] = sample;
            _sampleOutbox.Add(sample);
        }

        // Samples of fights that dropped out of the history are forgotten.
        if (_sampledFights.Count > _fights.Count || _samples.Count > _fights.Count)
        {
            _sampledFights.RemoveWhere(id => _fights.TrueForAll(f => f.Id != id));
            foreach (var id in _samples.Keys.Where(id => _fights.TrueForAll(f => f.Id != id)).ToList())
            {
                _samples.Remove(id);
            }
        }
    }

    /// <summary>The history of fights, newest first, for a fight picker. Only fights with somebody shown in them.</summary>
    public IReadOnlyList<FightSummary> GetFights()
    {
        lock (_lock)
        {
            var summaries = new List<FightSummary>();
            summaries.AddRange(
                _fights.Reverse<Fight>()
                .Select(fight => (Fight: fight, Totals: fight.Totals
                    .Where(totals => IsShown(totals.Key)).Select(totals => totals.Value).ToList()))
                .Where(fight => fight.Totals.Count > 0)
                .Select(fight => new FightSummary(fight.Fight.Id, fight.Fight.Start,
                    fight.Fight.End - fight.Fight.Start,
                    fight.Totals.Sum(totals => totals.Damage),
                    fight.Totals.Sum(totals => totals.Healing),
                    fight.Totals.Sum(totals => totals.DamageTaken))));

            return summaries;
        }
    }

    /// <summary>Spells, hit sizes and damage sources of one player: for everything, or just for the given fights.</summary>
    public PlayerDetails? GetDetails(string name, IReadOnlyCollection<int>? fightIds = null)
    {
        lock (_lock)
        {
            var totals = fightIds is null ? _totalsByName
                : fightIds.Count == 1 ? _fights.Find(fight => fight.Id == fightIds.First())?.Totals
                : Merge(fightIds);

            if (totals is null || !totals.TryGetValue(name, out var player))
            {
                return null;
            }

            // The busiest stretch of these fights, over everybody shown.
            var peak = fightIds is null ? null
                : Totals.PeakStart(totals.Where(entry => IsShown(entry.Key)).Select(entry => entry.Value), PeakWindowSeconds);
            return player.Details(name, peak);
        }
    }

    private DamageMeterSnapshot Build(Dictionary<string, Totals> totalsByName)
    {
        List<KeyValuePair<string, Totals>> rows =
            [.. totalsByName.Where(entry => IsShown(entry.Key))];

        // Party members and the local player get a row even before they have done anything.
        IEnumerable<string> teammates = _party switch
        {
            PartyKnowledge.InParty => _partyNames,
            PartyKnowledge.Unknown when _localPlayerName is not null => _partyNames.Concat(_allies),
            _ => [],
        };

        // The local name is appended even when null; both the null and names that already have a
        // row are filtered out, so nobody appears twice.
        var expected = teammates.OfType<string>().Append(_localPlayerName)
                                .Where(name => name is not null && !totalsByName.ContainsKey(name)).Distinct(StringComparer.Ordinal);
        // When the party is known to be Solo, nobody gets an empty row, not even the local player.
        if (_party != PartyKnowledge.Solo)
        {
            rows.AddRange(expected.Select(name => new KeyValuePair<string, Totals>(name, new Totals())));
        }

        // Without party messages, who belongs to the group is a guess.
        var isGuess = _party == PartyKnowledge.Unknown;

        // An empty result still says whether the party is guessed.
        if (rows.Count == 0)
        {
            return DamageMeterSnapshot.Empty with { IsPartyGuessed = isGuess };
        }

        // Rates are per second of combat, pauses longer than the combat gap excluded.
        var duration = CombatDuration(rows.SelectMany(entry => entry.Value.HitSeconds));
        // Keeps every rate finite when all activity falls in one second, since CombatDuration is
        // then zero. A fight shorter than a second is rated as if it lasted one.
        var seconds = Math.Max(duration.TotalSeconds, 1);
        var totalDamage = rows.Sum(entry => entry.Value.Damage);
        var totalHealing = rows.Sum(entry => entry.Value.Healing);
        var totalTaken = rows.Sum(entry => entry.Value.DamageTaken);
        double totalDebuffs = rows.Sum(entry => entry.Value.Debuffs);

        var players = rows.Select(entry => new PlayerStats(
            entry.Key,
            entry.Key == _localPlayerName,
            entry.Value.Damage,
            entry.Value.Healing,
            entry.Value.Damage / seconds,
            totalDamage > 0 ? entry.Value.Damage / totalDamage : 0,
            entry.Value.Healing / seconds,
            totalHealing > 0 ? entry.Value.Healing / totalHealing : 0,
            WeaponOf(entry.Key),
            entry.Value.DamageTaken,
            entry.Value.DamageTaken / seconds,
            totalTaken > 0 ? entry.Value.DamageTaken / totalTaken : 0,
            entry.Value.Debuffs,
            entry.Value.Debuffs / seconds,
            totalDebuffs > 0 ? entry.Value.Debuffs / totalDebuffs : 0))
            .OrderByDescending(p => p.Damage)
            .ThenByDescending(p => p.Healing)
            .ThenBy(p => p.Name, StringComparer.Ordinal)
            .ToList();

        return new DamageMeterSnapshot(players, duration, totalDamage, totalHealing)
        {
            IsPartyGuessed = isGuess,
            TotalDamageTaken = totalTaken,
            TotalDebuffs = totalDebuffs,
        };
    }

    /// <summary>Time the party spent actually fighting, pauses longer than the combat gap excluded.</summary>
    internal static TimeSpan CombatDuration(IEnumerable<long> activeSeconds)
    {
        // Each distinct second is counted once, however many hits or players fall in it. Only the
        // steps between neighbouring seconds that are no longer than the combat gap are added.
        // Seconds 100, 101, 103, 120 and 121 give steps of 1, 2, 17 and 1; the 17 is longer than
        // the gap and is left out, so the result is 4 seconds.
        var seconds = activeSeconds.Distinct().Order().ToList();
        long spanSeconds = 0;
        for (var index = 1; index < seconds.Count; index++)
        {
            var step = seconds[index] - seconds[index - 1];
            if (step <= CombatGap.TotalSeconds)
            {
                spanSeconds += step;
            }
        }

        return TimeSpan.FromSeconds(spanSeconds);
    }

    // Before the local player is named, and outside a known party, everybody is shown; otherwise
    // the local player and whoever belongs to their group.
    private bool IsShown(string name)
    {
        // && binds tighter than ||. Everybody is shown while no local name is known and the party
        // is not InParty; the local player always is.
        if (_localPlayerName is null && _party != PartyKnowledge.InParty || name == _localPlayerName)
        {
            return true;
        }

        return _party switch
        {
            PartyKnowledge.InParty => _partyNames.Contains(name),
            PartyKnowledge.Solo => false,
            _ => _allies.Contains(name) || _partyNames.Contains(name),
        };
    }

    private void NameObject(long objectId, string name, DateTimeOffset seenAt, int? weaponIndex)
    {
        _playerNamesById[objectId] = name;
        _appearedAt[objectId] = seenAt;
        RememberWeapon(name, weaponIndex);

        if (_pendingWeaponById.Remove(objectId, out var pending))
        {
            RememberWeapon(name, pending);
        }
    }

    private void RememberWeapon(string name, int? weaponIndex)
    {
        if (weaponIndex is { } index && WeaponCatalog.Find(index) is not null)
        {
            _weaponByName[name] = index;
        }
    }

    private void RenameLocalPlayer(string from, string to)
    {
        if (_totalsByName.Remove(from, out var totals)) TotalsOf(to).Add(totals);

        foreach (var fight in _fights)
        {
            if (fight.Totals.Remove(from, out var fightTotals)) fight.TotalsOf(to).Add(fightTotals);
        }

        // The old name's weapon moves only if it was confirmed on our own id, and never over a
        // weapon already known for the new name.
        if (_weaponByName.Remove(from, out var weapon) && _localWeaponConfirmed && !_weaponByName.ContainsKey(to)) _weaponByName[to] = weapon;

        foreach (var objectId in _playerNamesById.Where(entry => entry.Value == from).Select(entry => entry.Key).ToList())
        {
            _playerNamesById[objectId] = to;
        }
    }

    /// <summary>
    /// Forgets anonymous characters and named ids that appeared before the limit, or whose
    /// appearance time is unknown: ids from an earlier zone may be reused by somebody else.
    /// </summary>
    private void ForgetObjectsSeenBefore(DateTimeOffset limit)
    {
        // Anonymous characters seen before the limit are forgotten. Named ids go too if they
        // appeared before the limit or have no recorded appearance time.
        foreach (var objectId in _anonymousById.Where(e => e.Value.SeenAt < limit).Select(e => e.Key).ToList())
        {
            _anonymousById.Remove(objectId);
        }

        foreach (var objectId in _playerNamesById.Keys.Where(id => !_appearedAt.TryGetValue(id, out var seen) || seen < limit).ToList())
        {
            _playerNamesById.Remove(objectId);
            _namedByPickUp.Remove(objectId);
            _appearedAt.Remove(objectId);
        }
    }

    private Weapon? WeaponOf(string name) =>
        _weaponByName.TryGetValue(name, out var index) && index is { } value ? WeaponCatalog.Find(value) : null;

    private bool IsLocalOrAlly(string name) => name == _localPlayerName || _allies.Contains(name);

    /// <summary>Tells allies from enemies without ever being told which side we are on.</summary>
    private void TrackAllies(HealthChanged health, string causerName)
    {
        // Only heals on named players link the two sides. When neither is known to be ours, a link
        // is kept both ways for MarkAlly to follow later.
        if (health.Change > 0)
        {
            // Healing always goes to somebody's own side, whoever the sender happens to be.
            if (!_playerNamesById.TryGetValue(health.TargetId, out var healed))
            {
                return;
            }

            if (IsLocalOrAlly(causerName))
            {
                MarkAlly(healed);
                return;
            }

            if (IsLocalOrAlly(healed))
            {
                MarkAlly(causerName);
                return;
            }

            Link(causerName, healed);
            Link(healed, causerName);
            return;
        }

        // Attackers of the same target are on the same side.
        if (!_attackersByTarget.TryGetValue(health.TargetId, out var attackers))
        {
            attackers = new HashSet<string>(StringComparer.Ordinal);
            _attackersByTarget[health.TargetId] = attackers;
        }

        attackers.Add(causerName);

        // Once a target is ours to attack, everyone else who attacks it, before or after, is
        // marked as an ally.
        if (IsLocalOrAlly(causerName))
        {
            MarkAlliedTarget(health.TargetId);
        }
        else if (_alliedTargets.Contains(health.TargetId))
        {
            MarkAlly(causerName);
        }
    }

    private void Link(string from, string to)
    {
        if (!_healLinks.TryGetValue(from, out var targets))
        {
            targets = new HashSet<string>(StringComparer.Ordinal);
            _healLinks[from] = targets;
        }

        targets.Add(to);
    }

    private void MarkAlly(string name)
    {
        // Add returning false stops the recursion on names already known, so chains of links and
        // shared targets end. The local player is never added.
        if (name == _localPlayerName || !_allies.Add(name))
        {
            return;
        }

        foreach (var target in _attackersByTarget.Where(entry => entry.Value.Contains(name)).Select(entry => entry.Key).ToList())
        {
            MarkAlliedTarget(target);
        }

        // Links are removed as they are followed, so each one is taken only once.
        if (_healLinks.Remove(name, out var healed))
        {
            foreach (var link in healed)
            {
                MarkAlly(link);
            }
        }
    }

    private void MarkAlliedTarget(long target)
    {
        // A target already marked returns at once, which also ends the recursion with MarkAlly.
        if (!_alliedTargets.Add(target) || !_attackersByTarget.TryGetValue(target, out var attackers))
        {
            return;
        }

        // Copied because MarkAlly can reach this target again while the loop runs.
        foreach (var attacker in attackers.ToList())
        {
            MarkAlly(attacker);
        }
    }

    /// <summary>Forgets the clues that told allies from enemies.</summary>
    private void ClearCombatClues()
    {
        _attackersByTarget.Clear();
        _alliedTargets.Clear();
        _healLinks.Clear();
    }

    private void ApplyEffects(SpellEffectsUpdated update)
    {
        var targetId = update.TargetId;
        var previous = _effectsByTarget.GetValueOrDefault(targetId);
        var current = new Dictionary<EffectKey, OpenEffect>();

        // The target's name, if it is a named player.
        var targetName = _playerNamesById.GetValueOrDefault(targetId);

        // Only named players' effects are remembered for GrantedBy.
        if (targetName is not null)
        {
            RememberGranted(targetId, update.Effects);
        }

        foreach (var effect in update.Effects)
        {
            if (effect.CasterId is not { } casterId
                || SpellCatalog.Find(effect.SpellIndex) is not { Effect: not SpellEffect.None } spell)
            {
                continue;
            }

            // An effect cast under one player's id but granted by another named caster is keyed
            // and counted under the granter. Keying it this way makes a later snapshot of the same
            // instance match the same key.
            var owner = GrantedBy(casterId, spell) ?? casterId;

            var key = new EffectKey(effect.SpellIndex, effect.Start, owner);
            // An instance seen in the previous snapshot keeps its original open time and owner, so
            // uptime runs from when it first appeared.
            if (previous is not null && previous.TryGetValue(key, out var carried))
            {
                current[key] = carried;
                continue;
            }

            if (Open(key, targetName, update.Timestamp) is { } opened)
            {
                current[key] = opened;
            }
        }

        UpdateEffects(targetId, current, update.Timestamp);
    }

    private void RememberGranted(long player, IReadOnlyList<ActiveSpellEffect> effects)
    {
        var casters = effects.Where(e => e.CasterId is { } id && id != player)
                             .Select(e => (e.SpellIndex, e.CasterId!.Value))
                             .ToArray();
        if (casters.Length == 0)
        {
            _grantedByPlayer.Remove(player);
            return;
        }

        // Capped like the other per-target registries.
        if (_grantedByPlayer.ContainsKey(player) || _grantedByPlayer.Count < MaxTrackedTargets)
        {
            _grantedByPlayer[player] = casters;
        }
    }

    /// <summary>
    /// Who an effect cast under the holder's id really belongs to: when the holder carries an
    /// effect from another, named caster whose spell name this spell's name extends (the same
    /// name followed by an underscore and a suffix), that caster. Null otherwise.
    /// </summary>
    private long? GrantedBy(long holder, Spell spell)
    {
        if (!_grantedByPlayer.TryGetValue(holder, out var held))
        {
            return null;
        }

        foreach (var (spellIndex, id) in held)
        {
            // Matches by name prefix. A spell named A_2 held under the holder's id is credited to
            // whoever cast the effect named A on the holder. The first matching caster in stored
            // order wins.
            if (SpellCatalog.Find(spellIndex) is { } granted && _playerNamesById.ContainsKey(id)
                && spell.UniqueName.StartsWith(granted.UniqueName + "_", StringComparison.Ordinal))
            {
                return id;
            }
        }

        return null;
    }

    // Effects the local player has applied.
    private int _localDebuffsApplied;

    // Five seconds is the measure the Burst column uses, so the two read against each other.
    private const int PeakWindowSeconds = 5;

    private OpenEffect? Open(EffectKey key, string? targetName, DateTimeOffset time)
    {
        var casterName = _playerNamesById.GetValueOrDefault(key.Caster);

        // Between two named players, whose side the effect is on is only known once the party is.
        if (casterName is not null && targetName is not null && _party == PartyKnowledge.Unknown)
        {
            return null;
        }

        // The applying player owns it when shown and the target is not, or when the target is nobody
        // named; otherwise the target does, on the same terms.
        string? owner = null;
        var applied = false;
        // && binds tighter than ||. The caster owns the effect when the target is not a named
        // player, or when the caster is shown and the target is not. The target owns it in the
        // mirror case. When both or neither are shown, nobody does and it is not opened.
        if (casterName is not null && (targetName is null || IsShown(casterName) && !IsShown(targetName)))
        {
            owner = casterName;
            applied = true;
        }
        else if (targetName is not null && (casterName is null || IsShown(targetName) && !IsShown(casterName)))
        {
            owner = targetName;
        }

        if (owner is null)
        {
            return null;
        }

        // Counts applied effects of the local player across all fights, fed only by Open.
        if (applied && owner == _localPlayerName)
        {
            _localDebuffsApplied++;
        }

        // FightFor runs first so an applied effect can start a fight for a shown owner. The
        // fight's totals then get the same record as the all-time totals.
        var fight = FightFor(owner, time);
        TotalsOf(owner).RecordEffect(key.Spell, applied, time);
        fight?.TotalsOf(owner).RecordEffect(key.Spell, applied, time);

        // Kept open until it disappears, for its uptime.
        return new OpenEffect(owner, applied, time, fight?.Id);
    }

    private void UpdateEffects(long target, Dictionary<EffectKey, OpenEffect> current, DateTimeOffset time)
    {
        // Anything open before but missing from the new set has ended now and gets its uptime.
        // Passing an empty set closes every effect on the target.
        if (_effectsByTarget.TryGetValue(target, out var previous))
        {
            foreach (var (key, effect) in previous)
            {
                if (!current.ContainsKey(key))
                {
                    Close(key.Spell, effect, time);
                }
            }
        }

        if (current.Count == 0)
        {
            _effectsByTarget.Remove(target);
            return;
        }

        // Same cap: a tracked target is always updated, a new one only below MaxTrackedTargets.
        // Past the cap a new target's effects are counted when they open but never closed, so they
        // get no uptime.
        if (previous is not null || _effectsByTarget.Count < MaxTrackedTargets)
        {
            _effectsByTarget[target] = current;
        }
    }

    public static readonly TimeSpan MaxEffectDuration = TimeSpan.FromSeconds(60);

    private void Close(int spell, OpenEffect effect, DateTimeOffset time)
    {
        var elapsed = time - effect.Since;
        // Uptime per instance is clamped to between zero and MaxEffectDuration. An effect last
        // seen 90 seconds ago adds 60 seconds; a close time earlier than the open time adds
        // nothing.
        elapsed = elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed > MaxEffectDuration ? MaxEffectDuration : elapsed;

        TotalsOf(effect.Name).AddUptime(spell, effect.Applied, elapsed);
        // Uptime goes to the fight the effect opened in, if that fight is still in the history;
        // otherwise only the all-time totals get it.
        if (effect.FightId is { } id && _fights.Find(f => f.Id == id) is { } fight)
        {
            fight.TotalsOf(effect.Name).AddUptime(spell, effect.Applied, elapsed);
        }
    }

    private void ApplyHealthChange(HealthChanged health)
    {
        // Death clears a target's effects without an update: every effect still standing on it ends here.
        if (health is { NewHealth: <= 0, Change: < 0 } && _effectsByTarget.ContainsKey(health.TargetId))
        {
            UpdateEffects(health.TargetId, [], health.Timestamp);
        }

        // Nothing changed, or the target did it to itself.
        if (health.Change == 0 || health.CauserId == health.TargetId)
        {
            return;
        }

        // Damage taken is recorded even when the attacker is unknown or unnamed; the attacker is
        // then kept as an unknown source.
        if (health.Change < 0 && _playerNamesById.TryGetValue(health.TargetId, out var defended))
        {
            var attacker = health.CauserId is { } attackerId ? _playerNamesById.GetValueOrDefault(attackerId) : null;
            TotalsOf(defended).RecordTaken(health, attacker);
            FightFor(defended, health.Timestamp)?.TotalsOf(defended).RecordTaken(health, attacker);
        }

        if (health.CauserId is not { } causerId)
        {
            return;
        }

        // The null default only makes GetValueOrDefault return null for an unnamed caster.
        var causerName = _playerNamesById.GetValueOrDefault(causerId, null!);
        if (causerName is null)
        {
            // Hits by unnamed casters are held back only until the local player is named; after
            // that they are dropped.
            if (_localPlayerName is null)
            {
                if (!_unnamedTotals.TryGetValue(causerId, out var early))
                {
                    // At most MaxPending unnamed casters are held back; hits from new ones beyond
                    // that are dropped.
                    if (_unnamedTotals.Count >= MaxPending)
                    {
                        return;
                    }

                    early = _unnamedTotals[causerId] = new Totals();
                }

                early.Record(health);
            }

            return;
        }

        TotalsOf(causerName).Record(health);
        FightFor(causerName, health.Timestamp)?.TotalsOf(causerName).Record(health);

        if (health.Change < 0 && causerName == _localPlayerName)
        {
            // Change is negative for damage, so subtracting it adds the hit's size. The first
            // hit's time stays; only the first MaxLocalTargets targets are tracked.
            if (_localHitsByTarget.TryGetValue(health.TargetId, out var tally))
            {
                _localHitsByTarget[health.TargetId] = (tally.FirstHitAt, tally.Damage - health.Change);
            }
            else if (_localHitsByTarget.Count < MaxLocalTargets)
            {
                _localHitsByTarget[health.TargetId] = (health.Timestamp, -health.Change);
            }
        }

        // Allies are only guessed while the party is unknown.
        if (_party == PartyKnowledge.Unknown && _localPlayerName is not null)
        {
            TrackAllies(health, causerName);
        }
    }

    private Fight? FightFor(string name, DateTimeOffset time)
    {
        var fight = _fights.Count > 0 ? _fights[^1] : null;
        // A time within the combat gap of the newest fight's end continues it; any other time
        // needs a new fight.
        var isContinuation = fight is not null && time - fight.End <= CombatGap;

        // Anyone not shown starts no fight of their own; they only count toward one still going on.
        if (!IsShown(name))
        {
            return isContinuation ? fight : null;
        }

        if (!isContinuation)
        {
            fight = new Fight(_nextFightId++, time);
            _fights.Add(fight);
            // The history keeps the newest FightLimit fights; the oldest one is dropped, with its
            // totals.
            if (_fights.Count > FightLimit)
            {
                _fights.RemoveAt(0);
            }
        }

        // End only moves forward, so a late message does not shorten a fight.
        if (time > fight!.End)
        {
            fight.End = time;
        }

        return fight;
    }

    private Totals TotalsOf(string name)
    {
        if (!_totalsByName.TryGetValue(name, out var totals))
        {
            totals = new Totals();
            _totalsByName[name] = totals;
        }

        return totals;
    }

    /// <summary>
    /// One spell effect instance, open between SpellEffectsUpdated snapshots. The owner is fixed
    /// when it opens: either the player who applied it or the player it landed on.
    /// </summary>
    private sealed record OpenEffect(string Name, bool Applied, DateTimeOffset Since, int? FightId);

    /// <summary>One effect instance: spell, start time and owner together.</summary>
    private readonly record struct EffectKey(int Spell, long Start, long Caster);

    private void AddPartyMember(PartyMember member)
    {
        _partyNames.Add(member.Name);
        if (member.Id is { } id)
        {
            _partyNamesById[id] = member.Name;

            // Copied to a list because entries are removed inside the loop.
            foreach (var (objectId, pending) in _anonymousById.Where(entry => entry.Value.PlayerId == id).ToList())
            {
                NameObject(objectId, member.Name, pending.SeenAt, pending.WeaponIndex);
                _anonymousById.Remove(objectId);
            }
        }
    }

    private void RemovePartyMember(PartyMemberLeft left)
    {
        // The local player's own id leaving means we left, whatever name the message carries.
        if (left.Id is { } leftId && leftId == _localPlayerId)
        {
            LeaveParty();
            return;
        }

        var name = left.Name;
        // A leave message without a name is resolved through the id, when that id was registered
        // by AddPartyMember.
        if (left.Id is { } id && _partyNamesById.Remove(id, out var known) && name is null)
            name = known;

        if (name is null)
        {
            return;
        }

        _partyNames.Remove(name);
        _allies.Remove(name);

        // Leaving ourselves, or the last other member leaving, ends the party.
        if (name == _localPlayerName || _party == PartyKnowledge.InParty && _partyNames.All(member => member == _localPlayerName))
        {
            LeaveParty();
        }
    }

    /// <summary>Known to be alone from now on.</summary>
    private void LeaveParty()
    {
        ClearParty();
        _party = PartyKnowledge.Solo;
    }

    private void ClearParty()
    {
        _partyNames.Clear();
        _partyNamesById.Clear();
        _allies.Clear();
        // Leaving a party or joining a new one drops all guessed allies and the clues they came
        // from.
        ClearCombatClues();
    }

    /// <summary>One fight: everybody's totals over its span.</summary>
    private sealed class Fight(int id, DateTimeOffset start)
    {
        public int Id { get; } = id;
        public DateTimeOffset Start { get; } = start;
        public DateTimeOffset End { get; set; } = start;

        public Dictionary<string, Totals> Totals { get; } = new(StringComparer.Ordinal);

        public Totals TotalsOf(string name)
        {
            if (!Totals.TryGetValue(name, out var totals))
            {
                totals = new Totals();
                Totals[name] = totals;
            }

            return totals;
        }
    }

    private sealed class Totals
    {
        /// <summary>Bounds how many times a row stores per spell; counts keep going.</summary>
        private const int MaxEffectTimes = 500;

        private readonly Dictionary<int, (double Damage, double Healing, int Count)> _spells = [];
        private readonly Dictionary<string, double> _takenFrom = new(StringComparer.Ordinal);
        private readonly Dictionary<int, EffectTally> _applied = [];
        private readonly Dictionary<int, EffectTally> _suffered = [];

        public double Damage { get; set; }
        public double Healing { get; set; }
        public double DamageTaken { get; set; }
        public double BiggestHit { get; set; }
        public int Debuffs { get; private set; }

        public HashSet<long> HitSeconds { get; } = [];
        private readonly Dictionary<long, double> _damageBySecond = [];

        public void Record(HealthChanged health)
        {
            var second = health.Timestamp.ToUnixTimeSeconds();
            // -1 marks a hit without a spell; Details turns any negative key back into null.
            var spell = health.SpellIndex ?? -1;
            var (damage, healing, count) = _spells.GetValueOrDefault(spell);

            if (health.Change < 0)
            {
                Damage -= health.Change;
                BiggestHit = Math.Max(BiggestHit, -health.Change);
                // Change is negative here, so subtracting adds the hit's size to that second.
                _damageBySecond[second] = _damageBySecond.GetValueOrDefault(second) - health.Change;
                _spells[spell] = (damage - health.Change, healing, count + 1);
            }
            else
            {
                Healing += health.Change;
                _spells[spell] = (damage, healing + health.Change, count + 1);
            }

            HitSeconds.Add(second);
        }

        public void RecordEffect(int spell, bool applied, DateTimeOffset time)
        {
            var tally = TallyOf(applied ? _applied : _suffered, spell);
            tally.Count++;
            // Past MaxEffectTimes the count still rises, but no more times are stored.
            if (tally.Times.Count < MaxEffectTimes)
            {
                tally.Times.Add(time);
            }

            // An applied effect counts as a debuff and as a second of activity.
            if (applied)
            {
                // Effects suffered are not counted as debuffs and do not add to the player's
                // active seconds.
                Debuffs++;
                HitSeconds.Add(time.ToUnixTimeSeconds());
            }
        }

        public void AddUptime(int spell, bool applied, TimeSpan duration) =>
            TallyOf(applied ? _applied : _suffered, spell).Uptime += duration;

        private static EffectTally TallyOf(Dictionary<int, EffectTally> tallies, int spell)
        {
            if (!tallies.TryGetValue(spell, out var tally))
            {
                tallies[spell] = tally = new EffectTally();
            }

            return tally;
        }

        private sealed class EffectTally
        {
            public int Count { get; set; }
            public TimeSpan Uptime { get; set; }
            public List<DateTimeOffset> Times { get; } = [];
        }

        /// <summary>Where the busiest stretch of damage of these players together began, as a Unix second.</summary>
        public static long? PeakStart(IEnumerable<Totals> players, int seconds)
        {
            Dictionary<long, double> byTime = [];
            foreach (var player in players)
            {
                foreach (var (second, damage) in player._damageBySecond)
                {
                    byTime[second] = byTime.GetValueOrDefault(second) + damage;
                }
            }

            var hits = byTime.OrderBy(d => d.Key).ToList();
            double best = 0, sum = 0;
            long? start = null;
            var oldest = 0;
            for (var newest = 0; newest < hits.Count; newest++)
            {
                sum += hits[newest].Value;
                // Drops the oldest seconds until the window spans fewer than the given number of
                // seconds. With seconds 100, 102 and 105 and a window of 5, reaching 105 drops 100
                // (105 - 100 = 5), leaving 102 and 105.
                while (hits[newest].Key - hits[oldest].Key >= seconds)
                {
                    sum -= hits[oldest++].Value;
                }

                if (sum > best)
                {
                    best = sum;
                    start = hits[oldest].Key;
                }
            }

            return start;
        }

        /// <summary>The breakdown behind a player's row: biggest hit, bursts, spells, damage sources and effects.</summary>
        public PlayerDetails Details(string name, long? peak = null) => new(
            name,
            BiggestHit,
            Burst(5),
            Burst(10),
            [.. _spells.Select(s => new SpellBreakdown(s.Key >= 0 ? s.Key : null, s.Value.Damage, s.Value.Healing, s.Value.Count))
                .OrderByDescending(s => s.Damage + s.Healing)],
            [.. _takenFrom.Select(t => new SourceAmount(t.Key.Length > 0 ? t.Key : null, t.Value)).OrderByDescending(t => t.Amount)])
        {
            // Only applied effects are measured against the peak; suffered ones get none.
            Applied = Effects(_applied, peak),
            Suffered = Effects(_suffered, null),
        };

        private static List<EffectBreakdown> Effects(Dictionary<int, EffectTally> tallies, long? peak) =>
        [
            .. tallies.Select(t => new EffectBreakdown(t.Key, SpellCatalog.Find(t.Key)?.Effect ?? SpellEffect.None, t.Value.Count, t.Value.Uptime,
                    peak is { } second
                    ? t.Value.Times.Where(time => time <= DateTimeOffset.FromUnixTimeSeconds(second)) is { } before && before.Any()
                        ? DateTimeOffset.FromUnixTimeSeconds(second) - before.Max()
                        : null
                    : null))
                .OrderByDescending(e => e.Count)
                .ThenBy(e => e.SpellIndex),
        ];

        /// <summary>The most damage dealt within any window of this many seconds.</summary>
        public double Burst(int seconds)
        {
            // Same sliding window as PeakStart, but it keeps the best sum rather than where it
            // began. Damage of 30 at second 10, 50 at 12 and 40 at 16 gives a 5-second burst of
            // 90, from seconds 12 and 16.
            var hits = _damageBySecond.OrderBy(d => d.Key).ToList();
            double best = 0, sum = 0;
            var oldest = 0;
            for (var newest = 0; newest < hits.Count; newest++)
            {
                sum += hits[newest].Value;
                while (hits[newest].Key - hits[oldest].Key >= seconds)
                {
                    sum -= hits[oldest++].Value;
                }

                best = Math.Max(best, sum);
            }

            return best;
        }

        public void RecordTaken(HealthChanged health, string? attacker)
        {
            DamageTaken -= health.Change;
            // An unknown attacker is kept under the empty string, which Details turns back into
            // null.
            _takenFrom[attacker ?? string.Empty] = _takenFrom.GetValueOrDefault(attacker ?? string.Empty) - health.Change;
            HitSeconds.Add(health.Timestamp.ToUnixTimeSeconds());
        }

        public void Add(Totals other)
        {
            Damage += other.Damage;
            Healing += other.Healing;
            DamageTaken += other.DamageTaken;
            BiggestHit = Math.Max(BiggestHit, other.BiggestHit);
            HitSeconds.UnionWith(other.HitSeconds);
            foreach (var (second, damage) in other._damageBySecond)
            {
                _damageBySecond[second] = _damageBySecond.GetValueOrDefault(second) + damage;
            }

            foreach (var (spell, (damage, healing, count)) in other._spells)
            {
                var current = _spells.GetValueOrDefault(spell);
                _spells[spell] = (current.Damage + damage, current.Healing + healing, current.Count + count);
            }

            foreach (var (source, amount) in other._takenFrom)
            {
                _takenFrom[source] = _takenFrom.GetValueOrDefault(source) + amount;
            }

            Debuffs += other.Debuffs;

            // Effect tallies add up, keeping at most MaxEffectTimes times each.
            foreach (var (own, theirs) in new[] {
                    (_applied, other._applied), (_suffered, other._suffered)
                })
            {
                foreach (var (spell, tally) in theirs)
                {
                    var sum = TallyOf(own, spell);
                    sum.Count += tally.Count;
                    sum.Uptime += tally.Uptime;
                    // The sum never holds more than MaxEffectTimes times, so the number taken is
                    // never negative; only the other tally's earliest times fill what is left.
                    sum.Times.AddRange(tally.Times.Take(MaxEffectTimes - sum.Times.Count));
                }
            }
        }
    }
}
