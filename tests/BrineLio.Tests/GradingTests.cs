/*
 * Tests how fights and dungeon runs are graded, either against the player's own earlier history or
 * against the group played with. Each evaluation returns stats per metric with a value, average,
 * best, grade and new-best flag. With too little history the stats come back without grades, and
 * some runs give no evaluation at all. The last test covers combat roles chosen per weapon, which
 * are stored under the weapon name without its tier and enchantment.
 */
using BrineLio.Core.Dungeons;
using BrineLio.Core.Performance;
using BrineLio.Core.Settings;

namespace BrineLio.Tests;

public class GradingTests
{
    static readonly DateTimeOffset T0 = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Between samples only the end time, role, dps and damage share vary; the other fields stay
    /// fixed, so the grades follow from those four alone.
    /// </summary>
    static FightSample Fight(int minute, double dps, CombatRole role = CombatRole.Dps, double share = 0.5) =>
        new(T0.AddMinutes(minute), role, null, 60, dps, 0, 0, 0, share, 0, 0, 900, 2000);

    static PerformanceStat Stat(IEnumerable<PerformanceStat> stats, PerformanceMetric metric) => stats.Single(s => s.Metric == metric);

    [Fact]
    public void A_fight_is_graded_against_distinct_earlier_fights_of_its_role()
    {
        // Five earlier fights of 300 dps, ending at minutes 0 to 4.
        var history = Enumerable.Range(0, 5).Select(i => Fight(i, 300)).ToList();
        // Ignored: a second copy of one end time, a later fight, another role.
        List<FightSample> noise = [Fight(0, 9000), Fight(20, 9000), Fight(3, 9000, CombatRole.Tank) with { End = T0.AddMinutes(4.5) }];

        var graded = FightPerformance.Evaluate(Fight(10, 400), [.. history, .. noise]);

        // Only the five history fights count: the second fight ending at minute 0, the fight
        // ending at minute 20 and the tank all drop out.
        Assert.Equal(5, graded.ComparedFights);
        Assert.False(graded.IsCalibrating);
        // A damage dealer gets these four metrics, in this order.
        Assert.Equal([PerformanceMetric.Dps, PerformanceMetric.DamageShare, PerformanceMetric.Burst5, PerformanceMetric.BiggestHitDealt],
            graded.Stats.Select(s => s.Metric));
        var dps = Stat(graded.Stats, PerformanceMetric.Dps);
        // 400 against an average and a best of 300 grades S and sets a new best.
        Assert.Equal((300, 300, PerformanceGrade.S, true), (dps.Average!.Value, dps.Best!.Value, dps.Grade!.Value, dps.IsNewBest));
        // A share of 0.5 equal to every earlier fight's grades B.
        Assert.Equal(PerformanceGrade.B, Stat(graded.Stats, PerformanceMetric.DamageShare).Grade);

        // Calibrating keeps average and best but withholds every grade.
        var early = FightPerformance.Evaluate(Fight(10, 400), history.Skip(1));
        Assert.All(early.Stats, s => Assert.Null(s.Grade));
        Assert.Equal(300, Stat(early.Stats, PerformanceMetric.Dps).Average);

        // A metric nobody ever scored is left out: a tank with no damage has only its survival stats.
        var tank = FightPerformance.Evaluate(Fight(10, 0, CombatRole.Tank) with { Dtps = 50 }, history.Select(f => f with { Role = CombatRole.Tank, Dps = 0 }));
        Assert.Equal([PerformanceMetric.DamageTakenPerSecond], tank.Stats.Select(s => s.Metric));
    }

    [Fact]
    public void A_fight_against_its_group_uses_peers_of_its_role_else_the_whole_group()
    {
        // Against the group, the one dps peer at 200 is the reference, and the healer peer is left
        // out.
        var me = Fight(10, 400) with { Peers = [Fight(10, 200), Fight(10, 50, CombatRole.Healer)] };
        var graded = FightPerformance.EvaluateAgainstGroup(me);
        Assert.Equal((GradeReference.Group, 1, false), (graded.Reference, graded.ComparedFights, graded.AloneInRole));
        Assert.Equal((200, PerformanceGrade.S), (Stat(graded.Stats, PerformanceMetric.Dps).Average!.Value, Stat(graded.Stats, PerformanceMetric.Dps).Grade!.Value));

        // A healer whose only peer deals damage is alone in its role, so it is compared with the
        // whole group of one.
        var healer = FightPerformance.EvaluateAgainstGroup(Fight(10, 0, CombatRole.Healer) with { Hps = 100, Peers = me.Peers.Take(1).ToList() });
        Assert.Equal((1, true), (healer.ComparedFights, healer.AloneInRole));
        Assert.Equal(PerformanceGrade.S, Stat(healer.Stats, PerformanceMetric.HealingPerSecond).Grade);

        // With no peers nothing is compared and no grade is given.
        var alone = FightPerformance.EvaluateAgainstGroup(Fight(10, 400));
        Assert.Equal((0, false), (alone.ComparedFights, alone.AloneInRole));
        Assert.All(alone.Stats, s => Assert.Null(s.Grade));
    }

    /// <summary>
    /// Builds a ten-minute run where Me deals the given damage and an ally 6000; by default Me dies
    /// once and plays a sword in a party of two with 60 combat seconds.
    /// </summary>
    static DungeonRun Run(int minute, double damage, int partySize = 2, DungeonKind kind = DungeonKind.Static, string weapon = "T4_MAIN_SWORD",
        int combatSeconds = 60, string[]? deaths = null) =>
        new(kind, "Run", T0.AddMinutes(minute), TimeSpan.FromMinutes(10), false, 10_000, 0, 5_000, deaths ?? ["Me"], [],
            [new("Me", damage, 0, damage / 600), new("Ally", 6000, 0, 10)])
        { Me = new("Me", weapon, partySize, TimeSpan.FromSeconds(combatSeconds), 0, 0) };

    [Fact]
    public void A_dungeon_run_is_graded_against_comparable_earlier_runs()
    {
        // Five earlier runs of 6000 damage, one every 20 minutes.
        var history = Enumerable.Range(0, 5).Select(i => Run(i * 20, 6000)).ToList();
        // Each noise run differs in one way that leaves it out: the same start as a history run, a
        // later start, another kind, another weapon, a solo party, 10 combat seconds, or still
        // running.
        List<DungeonRun> noise = [Run(0, 1), Run(500, 1), Run(5, 1, kind: DungeonKind.Random), Run(6, 1, weapon: "T4_MAIN_AXE"),
            Run(7, 1, partySize: 1), Run(8, 1, combatSeconds: 10), Run(9, 1) with { IsCurrent = true }];
        var run = Run(200, 12000, deaths: []);

        var graded = DungeonPerformance.Evaluate(run, [.. history, .. noise])!;

        Assert.Equal((5, false, false), (graded.ComparedRuns, graded.IsCalibrating, graded.IsSolo));
        var dps = Stat(graded.Stats, PerformanceMetric.Dps);
        // Dps divides damage by the 60 combat seconds: 12000 gives 200, against 100 from each 6000
        // run.
        Assert.Equal((200, 100, PerformanceGrade.S), (dps.Value, dps.Average!.Value, dps.Grade!.Value));
        var deaths = Stat(graded.Stats, PerformanceMetric.Deaths);
        // No deaths beats the history's best of 1 and counts as a new best.
        Assert.Equal((0, 1, PerformanceGrade.S, true), (deaths.Value, deaths.Best!.Value, deaths.Grade!.Value, deaths.IsNewBest));
        // Fame per hour, the same as in every earlier run, grades B.
        Assert.Equal(PerformanceGrade.B, Stat(graded.Stats, PerformanceMetric.FamePerHour).Grade);
        var duration = Stat(graded.Stats, PerformanceMetric.Duration);
        // Duration shows a value and an average but gets no grade.
        Assert.Equal((600.0, 600.0, (PerformanceGrade?)null), (duration.Value, duration.Average!.Value, duration.Grade));

        // Four runs calibrate; solo runs carry no party shares; current or short runs are not graded.
        Assert.All(DungeonPerformance.Evaluate(run, history.Skip(1))!.Stats, s => Assert.Null(s.Grade));
        Assert.DoesNotContain(DungeonPerformance.Evaluate(Run(200, 1, partySize: 1), history)!.Stats, s => s.Metric == PerformanceMetric.DamageShare);
        Assert.Null(DungeonPerformance.Evaluate(run with { IsCurrent = true }, history));
        // 29 combat seconds is too short to evaluate.
        Assert.Null(DungeonPerformance.Evaluate(Run(200, 1, combatSeconds: 29), history));
    }

    [Fact]
    public void A_dungeon_run_against_its_group_compares_the_other_players()
    {
        var run = new DungeonRun(DungeonKind.Static, "Run", T0, TimeSpan.FromMinutes(1), false, 0, 0, 0, ["A"], [],
            [new("Me", 3000, 0, 100, 500), new("A", 1000, 0, 50), new("B", 2000, 0, 150)])
        { Me = new("Me", "T4_MAIN_SWORD", 3, TimeSpan.FromMinutes(1), 0, 0) };

        // Against the group, the two other players are the reference, so two runs are compared.
        var dps = DungeonPerformance.EvaluateAgainstGroup(run, CombatRole.Dps)!;
        Assert.Equal((GradeReference.Group, 2, false, false), (dps.Reference, dps.ComparedRuns, dps.AloneInRole, dps.IsSolo));
        Assert.Equal([(PerformanceMetric.Dps, PerformanceGrade.B), (PerformanceMetric.DamageShare, PerformanceGrade.S), (PerformanceMetric.Deaths, PerformanceGrade.S)],
            dps.Stats.Select(s => (s.Metric, s.Grade!.Value)));
        // A's 1000 and B's 2000 are 1/6 and 1/3 of the 6000 dealt, averaging 0.25.
        Assert.Equal(0.25, Stat(dps.Stats, PerformanceMetric.DamageShare).Average!.Value, 6);
        Assert.False(Stat(dps.Stats, PerformanceMetric.Deaths).IsNewBest);

        var tank = DungeonPerformance.EvaluateAgainstGroup(run, CombatRole.Tank)!;
        // Asked as a tank, Me has no other tank to compare with and is alone in the role.
        Assert.True(tank.AloneInRole);
        Assert.Equal(PerformanceGrade.S, Stat(tank.Stats, PerformanceMetric.DamageTakenShare).Grade);

        Assert.Null(DungeonPerformance.EvaluateAgainstGroup(run with { IsCurrent = true }, CombatRole.Dps));
        // Without Me among the players there is no evaluation.
        Assert.Null(DungeonPerformance.EvaluateAgainstGroup(run with { Players = run.Players.Skip(1).ToList() }, CombatRole.Dps));
    }

    [Fact]
    public void A_chosen_role_holds_for_every_tier_and_enchantment_of_the_weapon()
    {
        // A role chosen for the @1 sword is stored under MAIN_SWORD, so every tier and enchantment
        // of that weapon takes it.
        var roles = new CombatRoleSettings().With("T4_MAIN_SWORD@1", CombatRole.Tank);
        Assert.Equal(["MAIN_SWORD"], roles.ByWeapon.Keys);
        Assert.Equal(CombatRole.Tank, roles.For("T8_MAIN_SWORD@3"));
        Assert.Equal(CombatRole.Tank, CombatRoles.For("MAIN_SWORD", roles.ByWeapon));
        // A null weapon falls back to dps.
        Assert.Equal(CombatRole.Dps, CombatRoles.For(null, roles.ByWeapon));
        // A weapon nobody chose plays its catalog role, enchanted or not; a weapon the catalog lacks deals damage.
        Assert.Equal([CombatRole.Healer, CombatRole.Healer, CombatRole.Tank, CombatRole.Dps, CombatRole.Dps],
            new[] { "T4_MAIN_HOLYSTAFF", "T4_MAIN_NATURESTAFF@2", "T4_2H_HAMMER", "T4_2H_BOW", "T4_MAIN_AXE" }.Select(roles.For));
        // The mace was never chosen, so it plays its catalog role, tank; the sword's catalog role,
        // without the choice, is dps.
        Assert.Equal((CombatRole.Tank, CombatRole.Dps), (CombatRoles.For("T4_MAIN_MACE", roles.ByWeapon), CombatRoles.Default("T4_MAIN_SWORD@1")));
        // A name without a tier prefix, and a bare prefix, are kept as given, while an empty name
        // maps to the unknown-weapon key.
        Assert.Equal(["TX_FOO", "T4_", CombatRoles.UnknownWeapon], new[] { "TX_FOO", "T4_", "" }.Select(CombatRoles.Key));
    }
}
