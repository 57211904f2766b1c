namespace BrineLio.Core.Market;

/// <summary>One scanned order price: where it was seen, at which quality, for how much silver, and when.</summary>
public sealed record ScannedPrice(string Location, int Quality, double Silver, DateTimeOffset Date);

/// <summary>One pick out of a set of offers: the offer, and its sales per day.</summary>
public sealed record BlackMarketFlipPick<T>(T Offer, SalesRate Sales) where T : IBlackMarketFlip;

/// <summary>Picks the best Black Market flips out of a set of offers, and reads scanned order prices per item.</summary>
public static class BlackMarketFlips
{
    /// <summary>The best offers, one per item, selected from <paramref name="offers"/> given at the filter's city and accepted by
    /// <paramref name="filter"/> as of <paramref name="now"/>, scored with <paramref name="premium"/> and ordered by <paramref name="sort"/>.
    /// <paramref name="sales"/> looks up an offer's sales per day; picks selling less than the filter's minimum are dropped. At most
    /// <paramref name="count"/> picks are returned, best first.</summary>
    public static IReadOnlyList<BlackMarketFlipPick<T>> Top<T>(IEnumerable<T> offers, BlackMarketFilter filter, DateTimeOffset now, bool premium, MarketSort sort,
        Func<T, SalesRate>? sales = null, int count = int.MaxValue) where T : IBlackMarketFlip
    {
        // Filtering by sales happens before grouping, so an item's best offer is chosen only among
        // offers that already sell enough, and a low-selling offer cannot displace a qualifying
        // one. When sales is null, every offer gets the default SalesRate.
        return offers.Where(o => o.City == filter.City && filter.Accepts(o, now, premium))
                             .Select(o => new BlackMarketFlipPick<T>(o, sales?.Invoke(o) ?? default))
                             .Where(p => p.Sales.PerDay >= filter.MinSalesPerDay)
                             .GroupBy(p => p.Offer.UniqueName, StringComparer.Ordinal)
                             .Select(g => g.MaxBy(p => sort == MarketSort.Share ? p.Offer.ProfitShare(premium) : p.Offer.Profit(premium))!)
                             .OrderByDescending(p => sort switch
                             {
                                 MarketSort.Share => p.Offer.ProfitShare(premium),
                                 MarketSort.Sales => p.Sales.PerDay,
                                 MarketSort.BuyPrice => -p.Offer.Cost,
                                 MarketSort.BlackMarketPrice => p.Offer.SalePrice,
                                 _ => p.Offer.Profit(premium),
                             })
                             .ThenByDescending(p => p.Offer.Profit(premium))
                             .ThenBy(p => p.Offer.UniqueName, StringComparer.Ordinal)
                             .Take(count).ToList().AsReadOnly();
    }

    /// <summary>The scanned prices of each item, keyed by the item's unique name. Items without prices are dropped; when
    /// <paramref name="notBefore"/> is given, prices earlier than it are dropped too, and items left without prices with them.</summary>
    internal static Dictionary<string, IReadOnlyList<ScannedPrice>> PricesByItem(IEnumerable<BlackMarketItemScan> items, DateTimeOffset? notBefore)
        => items.Where(i => i.Prices is { Count: > 0 })
                .GroupBy(i => i.UniqueName, StringComparer.Ordinal)
                .Select(g => (Name: g.Key, Prices: g.SelectMany(i => i.Prices!)
                                                   .Where(p => notBefore is not { } t || p.Date >= t)
                                                   .ToList()))
                .Where(g => g.Prices.Count > 0)
                .ToDictionary(g => g.Name, g => (IReadOnlyList<ScannedPrice>)g.Prices, StringComparer.Ordinal);

    /// <summary>The highest-paying Black Market order at <paramref name="quality"/> or at any lower quality, which an item of
    /// <paramref name="quality"/> can fill; null when none match.</summary>
    internal static ScannedPrice? BestOrder(IReadOnlyList<ScannedPrice>? prices, int quality)
        => prices?.Where(p => p.Location == BlackMarketScan.BlackMarket && p.Quality <= quality).MaxBy(p => p.Silver);
}
