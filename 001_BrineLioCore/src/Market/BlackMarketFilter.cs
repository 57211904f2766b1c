using BrineLio.Core.Items;
using BrineLio.Protocol;

namespace BrineLio.Core.Market;

/// <summary>
/// The criteria a black-market flip must meet. Every date a flip carries must lie within the maximum
/// age, which is 24 hours unless stated.
/// </summary>
public sealed record BlackMarketFilter(
    // The trading city is the one filter that cannot be optional.
    string City,
    TimeSpan? MaxAge = null,
    int MinTier = 4,
    int MaxTier = 8,
    int MinEnchantment = 0,
    int MaxEnchantment = 4,
    IReadOnlyCollection<EquipmentCategory>? Categories = null,
    double? Budget = null,
    double MinProfit = 0,
    double MinShare = 0,
    TimeSpan? SalesPeriod = null,
    double MinSalesPerDay = 0)
{
    /// <summary>True if a flip satisfies every criterion, evaluated against <paramref name="now"/> as the clock.</summary>
    public bool Accepts(BlackMarketOffer offer, DateTimeOffset now, bool premium) =>
        Accepts((IBlackMarketFlip)offer, now, premium);

    /// <summary>
    /// True if a flip satisfies every criterion, evaluated against <paramref name="now"/> as the clock.
    /// </summary>
    public bool Accepts(IBlackMarketFlip flip, DateTimeOffset now, bool premium)
    {
        // An unset age limit defaults to 24 hours, and a flip with no dates passes the age check
        // because All is true on an empty sequence.
        var maxAge = MaxAge ?? TimeSpan.FromHours(24);
        var (tier, enchantment) = BlackMarketScan.TierOf(flip.SaleName);
        var profit = flip.Profit(premium);
        // A flip is rejected for a non-positive profit even when MinProfit is zero or negative, so
        // losses never pass. An empty category list means any category, but once categories are
        // given, a sale name with no known category is rejected.
        return flip.Dates.All(date => now - date <= maxAge)
            && tier >= MinTier && tier <= MaxTier
            && enchantment >= MinEnchantment && enchantment <= MaxEnchantment
            && (Categories is not { Count: > 0 } || BlackMarketScan.CategoryOf(flip.SaleName) is { } category
                && Categories.Contains(category))
            && (Budget is not { } cap || flip.Cost <= cap)
            && profit is > 0 && profit >= MinProfit
            && flip.ProfitShare(premium) >= MinShare;
    }
}
