namespace BrineLio.Core.Dungeons;

/// <summary>
/// Twenty-two performance metrics numbered without gaps from 0 to 21, so KilledGearValue is the
/// highest value and Dps the default.
/// </summary>
public enum PerformanceMetric
{
    Dps = 0,
    HealingPerSecond = 1,
    DebuffsPerSecond = 2,
    DamageShare = 3,
    HealingShare = 4,
    DamageTakenPerSecond = 5,
    DamageTakenShare = 6,
    Deaths = 7,
    BiggestHitTaken = 8,
    FamePerHour = 9,
    FameCreditsPerHour = 10,
    SilverPerHour = 11,
    Chests = 12,
    Duration = 13,
    CombatShare = 14,
    Burst5 = 15,
    BiggestHitDealt = 16,
    DamageBeforeDeath = 17,
    SurvivalTime = 18,
    TimeToKill = 19,
    DamageOnVictim = 20,
    KilledGearValue = 21
}
