/*
 * Feeds a damage meter a scripted stream of game messages and checks what it reports: the fight
 * list, per-fight and all-fight snapshots, per-player details, rankings per meter mode and the cap
 * on kept fights. Meter builds a fresh meter for each test and applies the messages in order, so
 * the name and party messages arrive before the hits they label. Hit and Effects turn a second
 * offset from T0 into a timestamped message, which lets the script read as a timeline.
 */
using BrineLio.Core.DamageMeter;
using BrineLio.Core.Items;
using BrineLio.Protocol.Albion;

namespace BrineLio.Tests;

public class MeterViewTests
{
    static readonly DateTimeOffset T0 = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Mob never gets a CharacterAppeared message, so it stays nameless and shows up as a null
    /// source in the taken-from list.
    /// </summary>
    const long Me = 1, Ally = 2, Stranger = 3, Mob = 100;

    /// <summary>
    /// A negative change is damage and a positive one healing; every hit leaves the target at 1000
    /// health unless NewHealth is overridden, as for the killing blow at second 7.
    /// </summary>
    static HealthChanged Hit(int second, long target, long? causer, double change, int? spell = null) =>
        new(T0.AddSeconds(second), target, causer, 1000, change, spell);

    static SpellEffectsUpdated Effects(int second, long target, params ActiveSpellEffect[] effects) => new(T0.AddSeconds(second), target, effects);

    // Fight 1 (seconds 0..7): Me hits the mob, Ally heals Me, the mob and a stranger hit Me.
    // Me stuns the mob (1..7, it dies); the stranger chills Me (2..6); Ally curses Me, and the curse spreads from Me to the mob (3..7).
    // Fight 2 (second 30): Ally alone.
    static DamageMeter Meter()
    {
        var meter = new DamageMeter();
        // Only Me and Ally are in the party, so the stranger's 100 on Me and 700 on the mob never
        // become rows or fight totals.
        GameMessage[] messages =
        [
            new LocalPlayerJoined(T0, Me, "Me"),
            new PartyJoined(T0, [new(Guid.NewGuid(), "Me"), new(Guid.NewGuid(), "Ally")]),
            new CharacterAppeared(T0, Ally, "Ally"),
            new CharacterAppeared(T0, Stranger, "Stranger"),
            Hit(0, Mob, Me, -300, 7), Effects(1, Mob, new(2, 1, Me), new(1, 1, Me)),
            Hit(2, Mob, Me, -500, 7), Effects(2, Me, new(5, 2, Ally), new(4, 2, Stranger)),
            Hit(3, Mob, Me, -200), Effects(3, Mob, new(2, 1, Me), new(6, 3, Me), new(6, 4, Me)),
            Hit(4, Me, Ally, 150, 9), Hit(5, Me, Mob, -400), Hit(6, Me, Stranger, -100), Hit(6, Mob, Stranger, -700), Effects(6, Me),
            Hit(7, Mob, Me, -400) with { NewHealth = 0 },
            Hit(30, Mob, Ally, -1000),
        ];
        foreach (var message in messages) meter.Apply(message);
        return meter;
    }

    [Fact]
    public void Fights_are_listed_newest_first_with_only_the_shown_players()
    {
        var meter = Meter();
        // Fight 1 sums Me's 300+500+200+400 = 1400 damage, Ally's 150 healing and the 400+100 =
        // 500 Me took; fight 2 is a single hit, hence its zero duration.
        Assert.Equal([new FightSummary(2, T0.AddSeconds(30), TimeSpan.Zero, 1000, 0, 0), new FightSummary(1, T0, TimeSpan.FromSeconds(7), 1400, 150, 500)],
            meter.GetFights());

        var first = meter.GetSnapshot(1);
        Assert.Equal([("Me", 1400.0, 0.0), ("Ally", 0, 150)], first.Players.Select(p => (p.Name, p.Damage, p.Healing)));
        Assert.Equal(TimeSpan.FromSeconds(7), first.Duration);
        // The local player keeps an empty row in a fight they sat out; an unknown fight is empty.
        Assert.Equal([("Ally", 1000.0), ("Me", 0)], meter.GetSnapshot(2).Players.Select(p => (p.Name, p.Damage)));
        Assert.Same(DamageMeterSnapshot.Empty, meter.GetSnapshot(99));
    }

    [Fact]
    public void Details_tell_biggest_hit_bursts_spells_sources_and_effects()
    {
        var meter = Meter();
        // The hits at seconds 0, 2 and 3 (300+500+200) make the best 5-second burst of 1000, and
        // all four hits the 10-second burst of 1400.
        var me = meter.GetDetails("Me")!;
        // Seconds 3 and 7 share a 5-second window, 2 and 7 do not.
        Assert.Equal((500, 1000, 1400), (me.BiggestHit, me.Burst5, me.Burst10));
        // Spell 7 covers the 300 and 500 hits, 800 over 2; the hits without a spell, 200 and 400,
        // make 600 over 2.
        Assert.Equal([new SpellBreakdown(7, 800, 0, 2), new SpellBreakdown(null, 600, 0, 2)], me.Spells);
        Assert.Equal([new SourceAmount(null!, 400), new SourceAmount("Stranger", 100)], me.TakenFrom);
        // A spell without an effect is no effect; the spread curse cast under Me's id is Ally's.
        Assert.Equal([new EffectBreakdown(2, SpellEffect.CrowdControl, 1, TimeSpan.FromSeconds(6))], me.Applied);
        // The chill runs from second 2 until the empty effect list at second 6 clears it: 4
        // seconds.
        Assert.Equal([new EffectBreakdown(4, SpellEffect.Debuff, 1, TimeSpan.FromSeconds(4))], me.Suffered);
        // Two curse instances on the mob, each from second 3 to its death at 7, give a count of 2
        // and 4+4 = 8 seconds.
        Assert.Equal([new EffectBreakdown(6, SpellEffect.Debuff, 2, TimeSpan.FromSeconds(8))], meter.GetDetails("Ally")!.Applied);

        // A list of fight ids limits details to those fights: fight 2 holds only Ally's 1000 hit,
        // fight 1 only the 150 heal with spell 9.
        Assert.Equal(1000, meter.GetDetails("Ally", [2])!.BiggestHit);
        Assert.Equal([new SpellBreakdown(9, 0, 150, 1)], meter.GetDetails("Ally", [1])!.Spells);
        // Me has no activity in fight 2, so there are no details, even though that fight's
        // snapshot keeps an empty row for Me.
        Assert.Null(meter.GetDetails("Me", [2]));
        Assert.Null(meter.GetDetails("Nobody"));
    }

    [Fact]
    public void Each_mode_ranks_its_own_amount_and_always_keeps_the_local_player()
    {
        // GetSnapshot without ids covers both fights, so damage totals 1400+1000 = 2400.
        var snapshot = Meter().GetSnapshot();
        string[] Ranked(MeterMode mode) => [.. snapshot.RankedBy(mode).Select(p => p.Name)];
        Assert.Equal(["Me", "Ally"], Ranked(MeterMode.Damage));
        Assert.Equal(["Ally", "Me"], Ranked(MeterMode.Healing));
        // Ally took no damage, so only Me is ranked by tanking.
        Assert.Equal(["Me"], Ranked(MeterMode.Tanking));
        Assert.Equal(["Ally", "Me"], Ranked(MeterMode.Pierce));
        Assert.Equal((2400, 150, 500, 3),
            (snapshot.Total(MeterMode.Damage), snapshot.Total(MeterMode.Healing), snapshot.Total(MeterMode.Tanking), snapshot.Total(MeterMode.Pierce)));
    }

    [Fact]
    public void Only_the_newest_fights_are_kept()
    {
        var meter = new DamageMeter();
        meter.Apply(new LocalPlayerJoined(T0, Me, "Me"));
        // Hits 20 seconds apart land in FightLimit+1 separate fights, one more than the meter
        // keeps.
        for (var i = 0; i <= DamageMeter.FightLimit; i++) meter.Apply(Hit(i * 20, Mob, Me, -10));

        var fights = meter.GetFights();
        Assert.Equal(DamageMeter.FightLimit, fights.Count);
        Assert.Equal(DamageMeter.FightLimit + 1, fights[0].Id);
        // Fight 1 has been dropped, so its id behaves like an unknown fight.
        Assert.Same(DamageMeterSnapshot.Empty, meter.GetSnapshot(1));
        // Asking for a dropped id together with kept ones sums only fights 2 and 3: 10+10 = 20.
        Assert.Equal(20, meter.GetSnapshot([1, 2, 3]).TotalDamage);
    }
}
