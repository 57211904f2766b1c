namespace BrineLio.Core.Crafting;

/// <summary>
/// What a craft ranking keeps: families, a tier window, a minimum profit per item, an explicit
/// item list (<c>--only</c>), the sales period and equipment categories (<c>--category</c>).
/// Empty or null collections mean "no restriction".
/// </summary>
public sealed record CraftFilter(
    IReadOnlyCollection<CraftFamily>? Families = null,
    int MinTier = CraftScan.MinTier,
    int MaxTier = CraftScan.MaxTier,
    double MinProfit = 0d,
    IReadOnlyCollection<string>? Only = null,
    TimeSpan? SalesPeriod = null,
    IReadOnlyCollection<string>? Categories = null);
