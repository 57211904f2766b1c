namespace BrineLio.Core.Performance;

/// <summary>
/// Ein abgeschlossener Kampf, reduziert: Dauer, Raten, Anteile und der Scheitel aus dem Gefecht selbst.
/// </summary>
public sealed record FightSample(
   DateTimeOffset End,
   CombatRole Role,
   string? Weapon,
   double Seconds,
   double Dps,
   double Hps,
   double Dtps,
   double DebuffsPerSecond,
   double DamageShare,
   double HealingShare,
   double DamageTakenShare,
   double BiggestHit,
   double Burst5)
{
   /// <summary>
   /// Was die Gruppe im selben Kampf so geliefert hat.
   /// </summary>
   public IReadOnlyList<FightSample> Peers { get; init; } = [];
}
