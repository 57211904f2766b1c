using BrineLio.Core.Crafting;
using BrineLio.Core.Market;

namespace BrineLio.Core.Settings;

/// <summary>
/// The user settings behind the craft tab, carried as one value: its <see cref="ToCalculator"/>
/// builds the <see cref="CraftSettings"/> the analytics run through and its <see cref="ToFilter"/>
/// builds the <see cref="CraftFilter"/> narrowing candidates by cost and slot.
/// </summary>
public sealed record CraftTabSettings
{
    /// <summary>
    /// Upper bound on Quantity; nothing in this record clamps to it, so whatever sets Quantity must
    /// enforce the limit.
    /// </summary>
    public const int MaxQuantity = 100_000;

    public string City { get; init; } = "Martlock";

    /// <summary>
    /// The quantity to craft.
    /// </summary>
    public int Quantity { get; init; } = 1;

    /// <summary>
    /// The crafting specialization level every recipe runs at.
    /// </summary>
    public int SpecLevel { get; init; }

    /// <summary>
    /// Report per-item economy instead of the totals across the whole quantity.
    /// </summary>
    public bool UnitPrices { get; init; }

    /// <summary>
    /// Empty means every family.
    /// </summary>
    public IReadOnlyList<CraftFamily> Families { get; init; } = [];

    /// <summary>
    /// MinTier and MaxTier pass to the filter unchecked; a minimum above the maximum is not
    /// rejected here.
    /// </summary>
    public int MinTier { get; init; } = CraftScan.MinTier;

    public int MaxTier { get; init; } = CraftScan.MaxTier;

    /// <summary>
    /// In silver.
    /// </summary>
    public double MinProfit { get; init; } = 0;

    public bool UseFocus { get; init; }

    /// <summary>
    /// StationFee passes straight into the calculator input with no range check.
    /// </summary>
    public double StationFee { get; init; }

    public CraftSort Sort { get; init; } = CraftSort.ProfitPerDay;

    /// <summary>
    /// ScanDepth feeds neither ToCalculator nor ToFilter; it only takes part in equality.
    /// </summary>
    public int ScanDepth { get; init; } = 200;

    /// <summary>
    /// Days of sales behind the volume and profit-per-day readouts.
    /// </summary>
    public int SalesPeriodDays { get; init; } = 7;

    /// <summary>
    /// Transport goes into the calculator input only, not the filter.
    /// </summary>
    public bool Transport { get; init; } = true;

    /// <summary>
    /// Null means every category.
    /// </summary>
    public string? EquipmentCategory { get; init; }

    /// <summary>
    /// Only the subset returned by CurrentDailyBonuses reaches the calculator, so stored bonuses
    /// can be ignored once they have lapsed.
    /// </summary>
    public IReadOnlyList<DailyCraftBonus> DailyBonuses { get; init; } = [];

    /// <summary>
    /// The moment the player confirmed <see cref="DailyBonuses"/>.
    /// </summary>
    public DateTimeOffset? DailyBonusesChosenAt { get; init; } = null;

    /// <summary>
    /// The moment the confirmed bonuses stop holding.
    /// </summary>
    public DateTimeOffset? DailyBonusesUntil { get; init; } = null;

    /// <summary>
    /// True when no end is known or <paramref name="now"/> is past it.
    /// </summary>
    public bool DailyBonusesMissed(DateTimeOffset now) =>
        !DailyBonusesUntil.HasValue || now >= DailyBonusesUntil.Value;

    /// <summary>
    /// The bonuses in force at <paramref name="now"/>.
    /// </summary>
    public IReadOnlyList<DailyCraftBonus> CurrentDailyBonuses(DateTimeOffset now) =>
        DailyCraftBonuses.Current(DailyBonuses, DailyBonusesChosenAt, now, DailyBonusesUntil);

    /// <summary>
    /// The calculator input: the sales window starts at <paramref name="now"/> minus the sales period.
    /// </summary>
    public CraftSettings ToCalculator(DateTimeOffset now, bool premium) =>
        new(City, now - TimeSpan.FromDays(SalesPeriodDays), UseFocus, StationFee, premium,
            MarketSellMode.Listing,
            CurrentDailyBonuses(now),
            Transport,
            SpecLevel);

    /// <summary>
    /// The filter the candidates narrow by; a null category folds to no filtering.
    /// </summary>
    public CraftFilter ToFilter(IReadOnlyCollection<string>? only = null) => new(
        Families, MinTier, MaxTier, MinProfit, only,
        TimeSpan.FromDays(SalesPeriodDays),
        EquipmentCategory is null ? null : [EquipmentCategory]);

    /// <summary>
    /// Records compare lists by reference by default, so this override compares Families and
    /// DailyBonuses element by element in order. Any new property must be added here, or two
    /// settings differing only in it would compare equal.
    /// </summary>
    public bool Equals(CraftTabSettings? other) =>
        other is not null
        && City == other.City
        && Families.SequenceEqual(other.Families)
        && MinTier == other.MinTier
        && MaxTier == other.MaxTier
        && MinProfit == other.MinProfit
        && UseFocus == other.UseFocus
        && StationFee == other.StationFee
        && Sort == other.Sort
        && ScanDepth == other.ScanDepth
        && SalesPeriodDays == other.SalesPeriodDays
        && Quantity == other.Quantity
        && EquipmentCategory == other.EquipmentCategory
        && DailyBonuses.SequenceEqual(other.DailyBonuses)
        && DailyBonusesChosenAt == other.DailyBonusesChosenAt
        && DailyBonusesUntil == other.DailyBonusesUntil
        && Transport == other.Transport
        && SpecLevel == other.SpecLevel
        && UnitPrices == other.UnitPrices;

    /// <summary>
    /// Hashes a subset of what Equals compares, which stays consistent because equal values always
    /// agree on these fields. Families is hashed by count only, since its contents are compared by
    /// sequence.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(City, EquipmentCategory, MinTier, MaxTier, UseFocus, StationFee, Sort, Families.Count);
}
