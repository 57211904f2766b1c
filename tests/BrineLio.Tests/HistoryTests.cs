/*
 * Tests for the history journal and the views built on it. Each record kind is written to a single
 * text line and read back, and a malformed line reads as null. Periods start at local midnight and
 * sessions count for at least a minute. Meters restored from stored records keep extending with
 * live play until they are reset. `HistoryViews` caches one tracker per period and rebuilds it
 * only when the source's `Version` changes.
 */
using BrineLio.Core.Dungeons;
using BrineLio.Core.Gains;
using BrineLio.Core.Gathering;
using BrineLio.Core.History;
using BrineLio.Core.Items;
using BrineLio.Core.Kills;
using BrineLio.Core.Loot;
using BrineLio.Core.Market;
using BrineLio.Core.Performance;
using BrineLio.Core.Profits;
using BrineLio.Protocol.Albion;

namespace BrineLio.Tests;

public class HistoryTests
{
    /// <summary>
    /// Fixed instant, so every test dates its records against the same clock; `Session` is a fresh
    /// id for each test run.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 12, 10, 15, 0, 0, TimeSpan.Zero);
    static readonly Guid Session = Guid.NewGuid();

    /// <summary>
    /// Writes the record to its journal line and parses that line back. The `!` is there because
    /// `Read` returns null for a line it rejects.
    /// </summary>
    static HistoryRecord RoundTrip(HistoryRecord record) => HistoryJournal.Read(HistoryJournal.Write(record))!;

    /// <summary>
    /// A fixed run whose deaths, chests and players are collections. Record equality compares those
    /// by reference, so tests check them one by one.
    /// </summary>
    static DungeonRun Run(DateTimeOffset start) =>
        new(DungeonKind.Static, "Run", start, TimeSpan.FromSeconds(90), false, 1000, 50, 300, ["Me"], [new(ChestRarity.Rare, 2)],
            [new("Me", 9000, 100, 100, 50, "T4_MAIN_SWORD"), new("Ally", 900, 0, 10)])
        { Me = new("Me", "T4_MAIN_SWORD", 2, TimeSpan.FromSeconds(60), 400, 3) };

    /// <summary>
    /// The kill view's combat and the victim's gear are optional, so one helper makes both the bare
    /// kill and the detailed kill.
    /// </summary>
    static KillRecord Kill(DateTimeOffset time, KillCombat? combat = null, Equipment? gear = null) =>
        new(time, Session, new KillEvent(time, KillKind.GroupDeath, new("Vic", "Guild", gear), new("Kil", null!), "Zone", Combat: combat));

    [Fact]
    public void Each_record_kind_reads_back_as_written()
    {
        var t = Now.AddMilliseconds(123);
        HistoryRecord[] plain =
        [
            new HarvestRecord(t, Session, "T4_ORE", 3, "Zone"),
            new LootRecord(t, Session, "Me", "T4_BAG", 2, 150.5, 3),
            new LootRecord(t, Session, "Me", "T4_BAG", 1, 0, null),
            new GainMinuteRecord(t, Session, ContentKind.Hellgate, 100, 5, 2, 1, 30, 20),
            new TradeRecord(t, Session, TradeSource.BlackMarket, "Caerleon", false, "T5_BAG", 2, 4, 1000, 40, 25, 77),
            new TradeRecord(t, Session, TradeSource.Market, "Lymhurst", true, "T5_BAG", 1, 1, 10, 0, 0),
            new ChestRecord(t, Session, ContentKind.Avalon, ChestRarity.Legendary),
            Kill(t, new KillCombat(1234, 5.5), Equipment.FromSlots([2008, 2101, 2201, 2202, 2203, 2301, 0, 2401, 2511, 2502])),
        ];
        // These records hold only value members, so plain record equality proves every field
        // survived the round trip, including the null quality and the missing mail id.
        Assert.All(plain, record => Assert.Equal(record, RoundTrip(record)));

        // The recap is a collection, so it is compared element by element rather than through the
        // record.
        var recap = Kill(t) with { Event = Kill(t).Event with { Recap = [new("A", "G", null, 1200, 800.5, 3), new("B", null, 2007, 900, 10, 1)] } };
        Assert.Equal(recap.Event.Recap!, ((KillRecord)RoundTrip(recap)).Event.Recap!);
        // A kill written without combat reads back with `Combat` null, not as a default value.
        Assert.Null(((KillRecord)RoundTrip(Kill(t))).Event.Combat);

        var fight = new FightSample(t, CombatRole.Tank, "T4_MAIN_SWORD", 61.2, 123.4, 0, 5.5, 0.125, 0.4567, 0, 0.25, 900, 2000)
        { Peers = [new FightSample(t, CombatRole.Healer, null, 61.2, 0, 80, 0, 0, 0, 1, 0, 0, 0)] };
        var fightBack = ((FightRecord)RoundTrip(new FightRecord(t, Session, fight))).Fight;
        // Swaps the original `Peers` list into the read-back sample so that record equality checks
        // every other member. The next line then compares the peers themselves.
        Assert.Equal(fight, fightBack with { Peers = fight.Peers });
        Assert.Equal(fight.Peers, fightBack.Peers);

        var run = Run(t);
        var runBack = ((DungeonRecord)RoundTrip(new DungeonRecord(t, Session, run))).Run;
        // Same technique as for the fight sample: the three list members are copied over, then
        // each is compared on its own.
        Assert.Equal(run, runBack with { Deaths = run.Deaths, Chests = run.Chests, Players = run.Players });
        Assert.Equal(run.Deaths, runBack.Deaths);
        Assert.Equal(run.Chests, runBack.Chests);
        Assert.Equal(run.Players, runBack.Players);
    }

    [Fact]
    public void A_broken_line_reads_as_nothing()
    {
        // Valid lines that the broken variants below are derived from by small text edits.
        var harvest = HistoryJournal.Write(new HarvestRecord(Now, Session, "T4_ORE", 3, "Zone"));
        var trade = HistoryJournal.Write(new TradeRecord(Now, Session, TradeSource.Market, "Lymhurst", true, "T5_BAG", 1, 1, 10, 0, 0));
        var chest = HistoryJournal.Write(new ChestRecord(Now, Session, ContentKind.Avalon, ChestRarity.Rare));
        // Each entry must make `Read` return null: empty text, non-JSON, a bare array, a truncated
        // line, zero quantity or price, an unknown kind, rarity or content kind, a non-guid
        // session, a missing or string time, a numeric session, or a string inside the chest list.
        string[] broken =
        [
            "", "not json", "[1]", harvest[..^1], harvest.Replace("\"q\":3", "\"q\":0"), harvest.Replace("harvest", "bogus"),
            harvest.Replace(Session.ToString(), "x"), harvest.Replace("\"t\":", "\"u\":"), trade.Replace("\"p\":10", "\"p\":0"),
            chest.Replace("rare", "epic"), chest.Replace("avalon", "99"), harvest.Replace($"{Now.ToUnixTimeMilliseconds()}", "\"x\""),
            harvest.Replace($"\"{Session}\"", "1"), HistoryJournal.Write(new DungeonRecord(Now, Session, Run(Now))).Replace("\"ch\":[", "\"ch\":[\"x\","),
        ];
        Assert.All(broken, line => Assert.Null(HistoryJournal.Read(line)));
        // An optional number of another kind reads as missing.
        var loot = HistoryJournal.Write(new LootRecord(Now, Session, "Me", "T4_BAG", 2, 150.5, 3)).Replace("\"ql\":3", "\"ql\":\"3\"");
        // A required field of the wrong kind rejects the whole line, but an optional one only
        // drops to null while the rest of the record reads.
        Assert.Null(((LootRecord)HistoryJournal.Read(loot)!).Quality);
        var mail = HistoryJournal.Write(new TradeRecord(Now, Session, TradeSource.Market, "Lymhurst", true, "T5_BAG", 1, 1, 10, 0, 0, 77)).Replace("\"m\":77", "\"m\":null");
        Assert.Null(((TradeRecord)HistoryJournal.Read(mail)!).MailId);
    }

    [Fact]
    public void Periods_start_at_local_midnight_and_sessions_last_at_least_a_minute()
    {
        var now = new DateTimeOffset(2026, 12, 10, 15, 0, 0, TimeSpan.FromHours(2));
        var midnight = new DateTimeOffset(2026, 12, 10, 0, 0, 0, TimeSpan.FromHours(2));
        // With now at 15:00 at +02:00, Today starts at that local midnight. Week, Month and All go
        // back 6, 29 and 89 days from it, so each span includes today. Session has no start.
        Assert.Equal([midnight, midnight.AddDays(-6), midnight.AddDays(-29), midnight.AddDays(-89), null],
            new[] { HistoryPeriod.Today, HistoryPeriod.Week, HistoryPeriod.Month, HistoryPeriod.All, HistoryPeriod.Session }.Select(p => HistoryPeriods.Start(p, now)));

        var other = Guid.NewGuid();
        HistoryRecord[] records =
        [
            new HarvestRecord(now.AddHours(-1), Session, "A", 1, null), new HarvestRecord(midnight.AddDays(-6), Session, "B", 1, null),
            new HarvestRecord(midnight.AddDays(-6).AddTicks(-1), other, "C", 1, null), new ChestRecord(now, other, ContentKind.Avalon, ChestRarity.Rare),
        ];
        // B, stamped exactly at the week start, is kept, while C, one tick earlier, is not. The
        // chest is filtered out by type, and the result comes oldest first.
        Assert.Equal(["B", "A"], HistoryPeriods.InPeriod<HarvestRecord>(records, HistoryPeriod.Week, now).Select(h => h.Resource));
        Assert.Empty(HistoryPeriods.InPeriod<HarvestRecord>(records, HistoryPeriod.Session, now));

        HistoryRecord[] timed = [new ChestRecord(Now, Session, 0, 0), new ChestRecord(Now.AddMinutes(10), Session, 0, 0), new ChestRecord(Now, other, 0, 0)];
        // The ten-minute session and the other session's single record add up to 11 minutes, the
        // lone record counting as one minute. A function that returns two minutes raises the total
        // to 14.
        Assert.Equal(TimeSpan.FromMinutes(11), HistoryPeriods.Duration(timed));
        Assert.Equal(TimeSpan.FromMinutes(14), HistoryPeriods.Duration(timed, _ => TimeSpan.FromMinutes(2)));
    }

    [Fact]
    public void A_restored_meter_adds_live_play_to_its_stored_span_until_a_reset()
    {
        // Each stored gain record is one minute of play, so the restored meter starts with 100
        // fame over one minute.
        var gains = GainsMeter.FromHistory([new GainMinuteRecord(Now.AddDays(-1), Session, ContentKind.OpenWorld, 100, 0, 0, 0, 0, 0)], []);
        var gathering = GatheringTracker.FromHistory([new HarvestRecord(Now.AddDays(-1), Session, "T4_ORE", 1, "Zone")]);
        foreach (var minutes in new[] { 0, 10 })
        {
            gains.Apply(new FameGained(Now.AddMinutes(minutes), 100));
            gathering.Apply(new ResourceGathered(Now.AddMinutes(minutes), 1000, 1));
        }
        // Live events at minutes 0 and 10 add a ten-minute span to the stored minute: 11 minutes.
        // Fame is 100 stored plus 2 × 100 live, and gathering is 1 stored plus 2 live.
        Assert.Equal((300, TimeSpan.FromMinutes(11)), (gains.GetSnapshot().Fame.Total, gains.GetSnapshot().Duration));
        Assert.Equal((3, TimeSpan.FromMinutes(11)), (gathering.GetSnapshot(PriceBook.Empty).TotalQuantity, gathering.GetSnapshot(PriceBook.Empty).Duration));

        gains.Reset();
        gathering.Reset();
        foreach (var minutes in new[] { 20, 25 })
        {
            gains.Apply(new FameGained(Now.AddMinutes(minutes), 100));
            gathering.Apply(new ResourceGathered(Now.AddMinutes(minutes), 1000, 1));
        }
        // `Reset` drops the stored span as well, so only the live play from minute 20 to 25
        // remains.
        Assert.Equal(TimeSpan.FromMinutes(5), gains.GetSnapshot().Duration);
        Assert.Equal(TimeSpan.FromMinutes(5), gathering.GetSnapshot(PriceBook.Empty).Duration);
    }

    /// <summary>
    /// Test ledger in which records can be added without bumping `Version`. This shows that views
    /// rebuild on a version change only, not on content changes.
    /// </summary>
    sealed class Source : IHistorySource
    {
        public List<HistoryRecord> List { get; } = [];
        /// <summary>
        /// Returns a copy, so the views never see a list that the test later mutates.
        /// </summary>
        public IReadOnlyList<HistoryRecord> Records => [.. List];
        public long Version { get; set; }
    }

    /// <summary>
    /// Pins both now and the local zone to UTC, so Today starts at midnight UTC on the day of
    /// `Now`.
    /// </summary>
    sealed class Clock : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => Now;
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }

    [Fact]
    public void Period_views_are_rebuilt_from_the_records_when_the_ledger_changes()
    {
        var source = new Source();
        source.List.AddRange([
            new DungeonRecord(Now.AddDays(-2), Session, Run(Now.AddDays(-2))), new DungeonRecord(Now.AddDays(-20), Session, Run(Now.AddDays(-20))),
            Kill(Now.AddHours(-1)), Kill(Now.AddHours(-1), new KillCombat(50, 2)),
            new GainMinuteRecord(Now.AddHours(-1), Session, ContentKind.OpenWorld, 100, 0, 0, 0, 10, 0),
            new GainMinuteRecord(Now.AddDays(-3), Session, ContentKind.OpenWorld, 900, 0, 0, 0, 0, 0),
            // Items the catalog lacks are left out; their time still counts.
            new HarvestRecord(Now.AddHours(-2), Session, "T4_ORE", 3, "Zone"), new HarvestRecord(Now.AddHours(-1), Session, "T4_FISH_FRESHWATER_ALL_COMMON", 2, "Zone"),
            new HarvestRecord(Now, Session, "T4_NOPE", 9, "Zone"), new HarvestRecord(Now.AddDays(-3), Session, "T4_ORE", 9, "Zone"),
            new LootRecord(Now.AddHours(-1), Session, "Ally", "T4_BAG", 2, 150, null), new LootRecord(Now, Session, "Me", "T4_ORE", 1, 0, 1),
            new LootRecord(Now, Session, "Me", "T4_NOPE", 9, 10, null), new LootRecord(Now.AddDays(-3), Session, "Me", "T4_BAG", 9, 10, null),
        ]);
        var views = new HistoryViews(source, new Clock());

        // The Session period gives no dungeon view here, while the other periods do.
        Assert.Null(views.Dungeons(HistoryPeriod.Session));
        var week = views.Dungeons(HistoryPeriod.Week);
        Assert.Equal([Now.AddDays(-2)], week.GetSnapshot().Runs.Select(r => r.Start));
        Assert.Equal([Now.AddDays(-2), Now.AddDays(-20)], views.Dungeons(HistoryPeriod.Month).GetSnapshot().Runs.Select(r => r.Start));
        // While `Version` is unchanged, the same tracker instance is returned rather than a
        // rebuilt one.
        Assert.Same(week, views.Dungeons(HistoryPeriod.Week));

        // The two kill records describe the same event; the view holds one event, and it carries
        // the combat data.
        var kill = Assert.Single(views.Kills(HistoryPeriod.Today).GetSnapshot(PriceBook.Empty).Events);
        Assert.Equal(new KillCombat(50, 2), kill.Combat);
        // With a price known for the sword only, the unpriced item found for 2101 is the only one
        // left to price.
        var geared = KillTracker.FromHistory([Kill(Now, gear: Equipment.FromSlots([2001, 2101]))]);
        Assert.Equal([ItemCatalog.Find(2101)!.UniqueName],
            geared.GetSnapshot(new PriceBook(new Dictionary<string, MarketPrice> { ["T4_MAIN_SWORD"] = new(500, Now) })).ItemsToPrice);
        var gains = views.Gains(HistoryPeriod.Today).GetSnapshot();
        // Only the record from an hour ago falls in Today. It gives 100 fame, 10 silver and one
        // minute; the record from three days ago is left out.
        Assert.Equal((100, 10, TimeSpan.FromMinutes(1)), (gains.Fame.Total, gains.Silver.Total, gains.Duration));
        var gathering = views.Gathering(HistoryPeriod.Today).GetSnapshot(PriceBook.Empty);
        // Ore 3 plus fish 2 makes 5 across 2 resources. The uncatalogued harvest adds no quantity
        // but stretches the span from two hours ago to now.
        Assert.Equal((5, 2, TimeSpan.FromHours(2)), (gathering.TotalQuantity, gathering.DistinctResources, gathering.Duration));
        var loot = views.Loot(HistoryPeriod.Today).GetSnapshot(PriceBook.Empty);
        // The ally's 2 bags at 150 each total 300. Catalog misses and the loot from three days ago
        // are dropped, and play time runs from one hour ago to now.
        Assert.Equal([new LootPlayerTotal("Ally", 2, 300), new LootPlayerTotal("Me", 1, 0)], loot.Players);
        Assert.Equal(TimeSpan.FromHours(1), loot.PlayTime);

        source.List.Add(new DungeonRecord(Now.AddHours(-3), Session, Run(Now.AddHours(-3))));
        // Adding a record without bumping `Version` leaves the cached view in place.
        Assert.Same(week, views.Dungeons(HistoryPeriod.Week));
        source.Version++;
        Assert.Equal(2, views.Dungeons(HistoryPeriod.Week).GetSnapshot().Runs.Count);

        var builds = 0;
        object prices = new();
        string Build() => $"built {++builds}";
        // `Snapshot` reuses the built value while both the view and the prices object are the
        // same. A different prices object runs `Build` again.
        Assert.Equal("built 1", views.Snapshot(week, prices, Build));
        Assert.Equal("built 1", views.Snapshot(week, prices, Build));
        Assert.Equal("built 2", views.Snapshot(week, new object(), Build));
    }
}
