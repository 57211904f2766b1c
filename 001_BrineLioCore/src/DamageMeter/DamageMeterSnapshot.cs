/*
 * Holds a fixed view of a damage meter: per-player stats plus fight-wide totals, with helpers that
 * pick the right value for a MeterMode. RankedBy orders the players for a mode. Total and
 * PerSecond give the group figures. ToShareText chains RankedBy, PlayerStats.Amount/Share and
 * ShortAmount into a one-line ranking. Each mode switch sends Damage, Healing and Pierce to their
 * own fields and any other mode to damage taken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineLio.Core.DamageMeter;
using BrineLio.Core.Items;
using BrineLio.Core.Localization;

namespace BrineLio.Core.DamageMeter;

public sealed record DamageMeterSnapshot(
    IReadOnlyList<PlayerStats> Players,
    TimeSpan Duration,
    double TotalDamage,
    double TotalHealing)
{
    /// <summary>
    /// One shared instance with an empty player list and zero duration, so callers can show a meter
    /// before any fight without null checks.
    /// </summary>
    public static DamageMeterSnapshot Empty { get; } = new([], TimeSpan.Zero, 0, 0);
    public bool IsPartyGuessed { get; init; }
    public double TotalDamageTaken { get; init; }
    public double TotalDebuffs { get; init; }

    /// <summary>
    /// Rangliste für einen Modus. Im Schadensmodus bleibt die Reihenfolge der Spieler unverändert; sonst werden
    /// Spieler ohne Beitrag ausgeblendet, der lokale Spieler bleibt aber immer stehen.
    /// </summary>
    public IReadOnlyList<PlayerStats> RankedBy(MeterMode mode)
    {
        // Damage mode returns the list as stored, so its order and any zero-damage players come
        // straight from whoever built the snapshot.
        if (mode == MeterMode.Damage)
            return Players;
        // Ties in the amount fall back to ordinal name order, which keeps the ranking stable
        // between refreshes.
        return Players
            .Where(p => p.Amount(mode) > 0 || p.IsLocalPlayer)
            .OrderByDescending(p => p.Amount(mode))
            .ThenBy(p => p.Name, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Summe des Moduswertes aller Spieler.</summary>
    public double Total(MeterMode mode) => mode switch
    {
        MeterMode.Damage => TotalDamage,
        MeterMode.Healing => TotalHealing,
        MeterMode.Pierce => TotalDebuffs,
        _ => TotalDamageTaken,
    };

    /// <summary>Moduswert je verstrichener Sekunde.</summary>
    public double PerSecond(MeterMode mode) => Total(mode) / Math.Max(Duration.TotalSeconds, 1);

    public string ToShareText(MeterMode mode, TextCatalog texts)
    {
        // This filter runs after RankedBy, so even the local player drops out when the amount
        // rounds to 0 (for example 0.4).
        var visible = RankedBy(mode).Where(player => Math.Round(player.Amount(mode)) > 0).ToList();
        string ranking = visible.Count == 0
            ? texts.Get("share.meter.none")
            : string.Join(" | ", visible.Select((player, index) =>
                $"{index + 1}. {player.Name} {ShortAmount(player.Amount(mode), texts.Numbers)} " +
                $"({Math.Round(player.Share(mode) * 100):0}%)"));
        // Only the tanking label is looked up in the text catalog; the other three labels stay
        // fixed English.
        string label = mode switch
        {
            MeterMode.Damage => "(Damage)",
            MeterMode.Healing => "(Healing)",
            MeterMode.Pierce => "(Debuff)",
            _ => texts.Get("meter.tanking"),
        };
        return texts.Format("share.meter", ("mode", label), ("ranking", ranking));
    }

    /// <summary>
    /// Math.Abs only picks the bracket and the signed amount is divided, so negatives keep their
    /// sign. Examples: 1,234,567 gives "1.23M", 250,000 gives "250k", 1,500 gives "1.5k" and 999.6
    /// rounds to "1000".
    /// </summary>
    internal static string ShortAmount(double amount, System.Globalization.NumberFormatInfo numbers)
    {
        double value = Math.Abs(amount);
        return value switch
        {
            >= 1_000_000 => (amount / 1_000_000).ToString("0.##", numbers) + "M",
            >= 100_000 => (amount / 1000).ToString("0", numbers) + "k",
            >= 1000 => (amount / 1000).ToString("0.#", numbers) + "k",
            _ => Math.Round(amount).ToString("0", numbers),
        };
    }
}

/// <summary>
/// The three mode methods below return Debuffs for Pierce and the damage-taken fields for any mode
/// other than Damage, Healing or Pierce.
/// </summary>
public sealed record PlayerStats(
    string Name,
    bool IsLocalPlayer,
    double Damage,
    double Healing,
    double DamagePerSecond,
    double DamageShare,
    double HealingPerSecond = 0,
    double HealingShare = 0,
    Weapon? Weapon = null,
    double DamageTaken = 0,
    double DamageTakenPerSecond = 0,
    double DamageTakenShare = 0,
    double Debuffs = 0,
    double DebuffsPerSecond = 0,
    double DebuffShare = 0)
{
    /// <summary>Moduswert (Schaden, Heilung, DamageTaken oder Debuffs).</summary>
    public double Amount(MeterMode mode) => mode switch
    {
        MeterMode.Damage => Damage,
        MeterMode.Healing => Healing,
        MeterMode.Pierce => Debuffs,
        _ => DamageTaken,
    };

    /// <summary>Moduswert je Sekunde.</summary>
    public double PerSecond(MeterMode mode) => mode switch
    {
        MeterMode.Damage => DamagePerSecond,
        MeterMode.Healing => HealingPerSecond,
        MeterMode.Pierce => DebuffsPerSecond,
        _ => DamageTakenPerSecond,
    };

    /// <summary>Anteil am Gruppenwert (0..1).</summary>
    public double Share(MeterMode mode) => mode switch
    {
        MeterMode.Damage => DamageShare,
        MeterMode.Healing => HealingShare,
        MeterMode.Pierce => DebuffShare,
        _ => DamageTakenShare,
    };
}

public sealed record FightSummary(int Id, DateTimeOffset Start, TimeSpan Duration, double Damage, double Healing, double DamageTaken);
