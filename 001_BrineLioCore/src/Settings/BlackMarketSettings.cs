using BrineLio.Core.Market;

namespace BrineLio.Core.Settings;

/// <summary>
/// The black-market page's narrowing controls in one value. <see cref="ToFilter"/> builds the
/// <see cref="BlackMarketFilter"/> the scan narrows by; <see cref="Sort"/> orders the result.
/// </summary>
public sealed record BlackMarketSettings
{
    public string City { get; init; } = "Martlock";

    /// <summary>
    /// How fresh a black-market offer must be.
    /// </summary>
    public int MaxAgeHours { get; init; } = 24;

    public int MinTier { get; init; } = 4;

    public int MaxTier { get; init; } = 8;

    /// <summary>
    /// With the defaults 4 and 4, only enchantment level 4 passes the filter.
    /// </summary>
    public int MinEnchantment { get; init; } = 4;

    public int MaxEnchantment { get; init; } = 4;

    /// <summary>
    /// Empty means no category filter.
    /// </summary>
    public IReadOnlyList<EquipmentCategory> Categories { get; init; } = [];

    /// <summary>
    /// Null is an unlimited budget.
    /// </summary>
    public double? Budget { get; init; } = null;

    /// <summary>
    /// Minimum absolute profit in silver.
    /// </summary>
    public double MinProfit { get; init; } = 100_000;

    /// <summary>
    /// Default 0 means any demand.
    /// </summary>
    public double MinSalesPerDay { get; init; } = 0;

    /// <summary>
    /// Becomes the sales window in the filter; with the default of 7, the window is
    /// TimeSpan.FromDays(7).
    /// </summary>
    public int SalesPeriodDays { get; init; } = 7;

    public MarketSort Sort { get; init; } = MarketSort.Silver;

    /// <summary>
    /// ScanDepth and Sort are not passed to ToFilter; ScanDepth only takes part in equality.
    /// </summary>
    public int ScanDepth { get; init; } = 200;

    /// <summary>
    /// Builds the <see cref="BlackMarketFilter"/> the scan narrows by.
    /// </summary>
    public BlackMarketFilter ToFilter() => new(
        City,
        TimeSpan.FromHours(MaxAgeHours),
        MinTier,
        MaxTier,
        MinEnchantment,
        MaxEnchantment,
        Categories,
        Budget,
        MinProfit,
        0,
        TimeSpan.FromDays(SalesPeriodDays),
        MinSalesPerDay);

    /// <summary>
    /// Categories is compared element by element in order, so the same categories in a different
    /// order count as different settings. New properties must be added here as well.
    /// </summary>
    public bool Equals(BlackMarketSettings? other) =>
        other is not null
        && City == other.City
        && MaxAgeHours == other.MaxAgeHours
        && MinTier == other.MinTier
        && MaxTier == other.MaxTier
        && MinEnchantment == other.MinEnchantment
        && MaxEnchantment == other.MaxEnchantment
        && Categories.SequenceEqual(other.Categories)
        && Budget == other.Budget
        && MinProfit == other.MinProfit
        && Sort == other.Sort
        && SalesPeriodDays == other.SalesPeriodDays
        && MinSalesPerDay == other.MinSalesPerDay
        && ScanDepth == other.ScanDepth;

    /// <summary>
    /// Categories is hashed by count only, consistent with the sequence comparison in Equals; the
    /// remaining compared fields are left out of the hash.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(City, MaxAgeHours, MinTier, MaxTier, Budget, MinProfit, Sort, Categories.Count);
}
