namespace BrineLio.Core.Market;

/// <summary>
/// Everything the black-market tab needs for one item: the tradeable flips (a city's
/// price below the black-market price), the black-market sales per quality (kept even when
/// no city currently undercuts it), and the raw city prices behind the "check it yourself"
/// list.
/// </summary>
public sealed record BlackMarketItemScan(string UniqueName, System.Collections.Generic.IReadOnlyList<BlackMarketOffer> Offers, System.Collections.Generic.IReadOnlyList<BlackMarketSales> Sales, System.Collections.Generic.IReadOnlyList<ScannedPrice>? Prices = null);

/// <summary>
/// One entry per black-market quality, with Days holding that quality's recent sales; it may exist
/// for an item with no current offer.
/// </summary>
public sealed record BlackMarketSales(int Quality, System.Collections.Generic.IReadOnlyList<MarketDay> Days);
