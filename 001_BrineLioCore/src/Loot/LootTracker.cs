using BrineLio.Core.DamageMeter;
using BrineLio.Core.History;
using BrineLio.Core.Items;
using BrineLio.Core.Market;
using BrineLio.Protocol.Albion;

namespace BrineLio.Core.Loot;

/// <summary>Party loot totals, rebuilt from scratch on every snapshot, so every silver figure reflects
/// today's prices instead of the prices from when the drop landed. Turning object ids into anything human
/// is the <see cref="IPartyView"/>'s job.</summary>
public sealed class LootTracker(IPartyView party)
{
    public const int EntryLimit = 500;
    private const int MaxKnown = 5000;

    private readonly Lock _lock = new();
    private readonly List<LootEntry> _entries = [];
    private readonly Dictionary<string, int> _itemCounts = new(StringComparer.Ordinal);
    private readonly Dictionary<long, ItemAppeared> _items = [];
    private readonly Dictionary<int, double> _estimates = [];
    private readonly HashSet<long> _lootSources = [];
    private readonly Dictionary<Guid, long> _containerOwners = [];
    private readonly List<HistoryRecord> _outbox = [];
    private Guid _session = Guid.NewGuid();
    private TimeSpan? _playTime;

    /// <summary>Who we are for name lookups while the local player's name is not known yet.</summary>
    public string UnknownLocalName { get; set; } = "You";

    /// <summary>Feeds a message. One message, one atomic update, one snapshot — never half of a loot.</summary>
    public void Apply(GameMessage message)
    {
        // Names are resolved before taking the lock, so party lookups never run while it is held.
        // The local name is only computed for ItemsMoved, which is why it can be passed on as
        // non-null there.
        var local = message is ItemsMoved ? party.LocalPlayerName ?? UnknownLocalName : null;
        var looter = message is ItemLooted looted ? GroupLooter(looted) : null;
        lock (_lock)
        {
            switch (message)
            {
                case ItemsMoved moved: ApplyItemsMoved(moved, local!); break;
                // An ItemLooted whose looter is not a party member falls through to Remember,
                // which has no case for it, so it is dropped.
                case ItemLooted loot when looter is not null: ApplyItemLooted(loot, looter); break;
                default: Remember(message); break;
            }
        }
    }

    private string? GroupLooter(ItemLooted looted)
    {
        var name = party.NameOf(looted.LooterId) ?? looted.LooterName;
        return name is not null && name != party.LocalPlayerName && party.IsPartyMember
            (name)
            ? name
            : null;
    }

    private void Remember(GameMessage message)
    {
        switch (message)
        {
            case ItemAppeared item:
                // Room is made before inserting, so a full map is wiped and then receives the new
                // item.
                MakeRoom(_items);
                _items[item.ObjectId] = item;
                if (item.EstimatedValue > 0)
                {
                    MakeRoom(_estimates);
                    // Only positive estimates are stored, so a later zero never overwrites a known
                    // estimate.
                    _estimates[item.ItemIndex] = item.EstimatedValue;
                }

                break;
            case LootContainerAppeared container:
                MakeRoom(_lootSources);
                _lootSources.Add(container.ObjectId);
                break;
            case ChestAppeared chest:
                MakeRoom(_lootSources);
                _lootSources.Add(chest.ObjectId);
                break;
            case ItemContainerOpened opened:
                MakeRoom(_containerOwners);
                _containerOwners[opened.ContainerId] = opened.OwnerObjectId;
                break;
            // Object ids are only meaningful within a zone. Estimates are keyed by item index
            // instead, so they survive zone changes.
            case ZoneEntered:
                _items.Clear();
                _lootSources.Clear();
                _containerOwners.Clear();
                break;
        }
    }

    private static void MakeRoom<T>(ICollection<T> known)
    {
        // When memory fills up, forget everything at once rather than dripping away entries one by one.
        if (known.Count >= MaxKnown)
        {
            known.Clear();
        }
    }

    /// <summary>Forgets the loot but keeps counting the party.</summary>
    public void Reset()
    {
        lock (_lock)
        {
            _entries.Clear();
            _itemCounts.Clear();
            // A new session id keeps later records apart from earlier ones. Records already in the
            // outbox are kept.
            _session = Guid.NewGuid();
        }
    }

    /// <summary>What just happened, unsaved. Empty list if asked twice.</summary>
    public IReadOnlyList<HistoryRecord> TakeRecords()
    {
        lock (_lock)
        {
            // The outbox is copied before clearing, so the caller's list is unaffected by later
            // loot.
            var records = _outbox.ToList();
            _outbox.Clear();
            return records;
        }
    }

    /// <summary>Rebuilds earlier loot from history records.</summary>
    public static LootTracker FromHistory(IReadOnlyList<LootRecord> records)
    {
        // A rebuilt tracker has no live party, so it only reflects the records it was given.
        var tracker = new LootTracker(NoParty.Instance);
        foreach (var record in records)
        {
            // Items the catalog doesn't know are skipped rather than refusing to open everything else.
            if (ItemCatalog.Find(record.Item) is not { } item)
            {
                continue;
            }

            tracker._entries.Add(new LootEntry(record.Time, record.Player,
                new LootItem(item, record.Quantity, record.EstimatedUnitValue, record.Quality)));
            // Counts add quantities, so a stack of ten adds ten.
            tracker._itemCounts[record.Player] = tracker._itemCounts.GetValueOrDefault(record.Player) + record.Quantity;
        }

        // With no records there is no play time rather than a zero duration.
        tracker._playTime = records.Count > 0 ? HistoryPeriods.Duration(records) : null;
        return tracker;
    }

    /// <summary>Loot mode, silver measured against <paramref name="prices"/> as they are <em>now</em>. A drop that
    /// was worth millions landing and prices tanking mid-session means it no longer is — that's the
    /// point of doing it this way.</summary>
    public LootSnapshot GetSnapshot(PriceBook prices)
    {
        // Party size is read outside the lock, like the other party lookups.
        var partySize = party.PartySize;
        lock (_lock)
        {
            // Newest first. Each entry is revalued against the given prices, and the stored
            // entries are left unchanged.
            var entries = Enumerable.Reverse(_entries).Select(e => e with { Item = e.Item.Valued(prices) }).ToList();
            var values = entries.GroupBy(e => e.Player).ToDictionary(
                g => g.Key, g => g.Sum(e => e.Item.Value ?? 0), StringComparer.Ordinal);
            IReadOnlyList<LootPlayerTotal> totals =
            [
                .. _itemCounts
                    .Select(t => new LootPlayerTotal(t.Key, t.Value, values.GetValueOrDefault(t.Key)))
                    .OrderByDescending(p => p.ItemsValue)
                    .ThenBy(p => p.Name, StringComparer.Ordinal)
            ];

            return new LootSnapshot(totals,
                entries,
                [.. entries.Select(e => e.Item.Item.UniqueName).Distinct()])
                { PartySize = partySize, PlayTime = _playTime };
        }
    }

    private void ApplyItemsMoved(ItemsMoved moved, string you)
    {
        // Only moves out of a container owned by a known loot container or chest count as loot for
        // the local player.
        if (!_containerOwners.TryGetValue(moved.From, out var source) || !_lootSources.Contains(source))
        {
            return; // Ordinary inventory shuffling. Not our business.
        }

        foreach (var (objectId, amount) in moved.Items)
        {
            if (!_items.TryGetValue(objectId, out var known))
            {
                continue; // An item nobody told us the identity of cannot be credited to anyone.
            }

            if (ItemCatalog.Find(known.ItemIndex) is not { } item)
            {
                continue;
            }

            Add(new LootEntry(moved.Timestamp, you, new LootItem(item, amount, known.EstimatedValue, known.Quality)));
        }
    }

    private void ApplyItemLooted(ItemLooted looted, string name)
    {
        if (ItemCatalog.Find(looted.ItemIndex) is not { } item)
        {
            return;
        }

        // An item index never seen with an estimate gets 0, which Valued treats as having no
        // estimate.
        var estimate = _estimates.GetValueOrDefault(looted.ItemIndex);
        Add(new LootEntry(looted.Timestamp, name, new LootItem(item, looted.Quantity, estimate, null)));
    }

    private void Add(LootEntry entry)
    {
        _outbox.Add(new LootRecord
        (entry.Time,
            _session,
            entry.Player,
            entry.Item.Item.UniqueName,
            entry.Item.Quantity,
            entry.Item.EstimatedUnitValue,
            entry.Item.Quality));

        _entries.Add(entry);
        // Only the newest EntryLimit entries are kept, with the oldest evicted first. _itemCounts
        // is not reduced here, so item counts keep covering evicted entries while silver totals
        // only sum the entries still listed.
        if (_entries.Count > EntryLimit)
        {
            _entries.RemoveAt(0);
        }

        _itemCounts[entry.Player] = _itemCounts.GetValueOrDefault(entry.Player) + entry.Item.Quantity;
    }
}

/// <summary>Who got what, when, and for how much.</summary>
/// <param name="Player">Whose drop this was.</param>
/// <param name="Item">What was dropped. See <see cref="LootItem"/> for how its <see cref="LootItem.Value">value</see> gets
/// brought up to today's prices.</param>
public sealed record LootEntry(DateTimeOffset Time, string Player, LootItem Item);

/// <param name="EstimatedUnitValue">What the game itself estimated this item to be worth, which is a better
/// guess than nothing at all until real prices are known.</param>
/// <param name="Value">Silver at today's prices.</param>
public sealed record LootItem(Item Item, int Quantity, double EstimatedUnitValue, int? Quality, double? Value = null)
{
    /// <summary>The same items, but with their <see cref="Value"/>s recomputed against today's prices.</summary>
    /// <remarks>
    /// Any price we do know beats the <see cref="EstimatedUnitValue"/> taken when the drop landed.
    /// </remarks>
    public LootItem Valued(PriceBook prices)
    {
        var value = prices.Find(Item.UniqueName) is { } price
            ? price.Silver
            : EstimatedUnitValue > 0 ? EstimatedUnitValue : (double?) null;

        // A missing price and estimate gives null, and null times Quantity stays null. For
        // example, a price of 1200 with quantity 3 gives 3600.
        return this with { Value = value * Quantity };
    }
}

/// <summary>One party member's drops this session.</summary>
/// <param name="Items">How many things, counting stacks — a stack of ten is ten.</param>
public sealed record LootPlayerTotal(string Name, int Items, double ItemsValue);
