using BrineLio.Core.Items;

namespace BrineLio.Core.DamageMeter;

/// <summary>Per-member detail behind the party's own numbers: the biggest hit, the burst
/// windows, what each spell did and how much came in from each source.
/// <see cref="Applied"/> and <see cref="Suffered"/> hold spell effect uptimes, by the member's
/// own spells and by effects put on the member.</summary>
public sealed record PlayerDetails(
    string Name,
    double BiggestHit,
    double Burst5,
    double Burst10,
    IReadOnlyList<SpellBreakdown> Spells,
    IReadOnlyList<SourceAmount> TakenFrom)
{
    /// <summary>
    /// Defaults to an empty list rather than null, so readers can enumerate it without a null check
    /// when a record is built without setting it.
    /// </summary>
    public IReadOnlyList<EffectBreakdown> Applied { get; init; } = Array.Empty<EffectBreakdown>();
    /// <summary>
    /// Same empty default as Applied: a member with no effects put on them reads as zero entries,
    /// never null.
    /// </summary>
    public IReadOnlyList<EffectBreakdown> Suffered { get; init; } = Array.Empty<EffectBreakdown>();
}

/// <summary>One spell effect's uptime on a member: how many times it landed and for how
/// long. <see cref="BeforePeak"/> is an optional second duration, null when not known.</summary>
public sealed record EffectBreakdown(int SpellIndex, SpellEffect Kind, int Count, TimeSpan Uptime, TimeSpan? BeforePeak = null);

/// <summary>What one of a member's spells did: damage dealt, healing done and the number of hits.
/// <see cref="SpellIndex"/> is null when no spell is named.</summary>
public sealed record SpellBreakdown(int? SpellIndex, double Damage, double Healing, int Hits);

/// <summary>How much the member took from one named source.</summary>
public sealed record SourceAmount(string Source, double Amount);
