using BrineLio.Core.Market;

namespace BrineLio.Core.Crafting;

/// <summary>
///     The market picture of one item for the crafting screen: its quotes and its recent sales.
/// </summary>
public sealed record CraftItemScan(
    string UniqueName, IReadOnlyList<MarketQuote> Quotes, IReadOnlyList<MarketHistory> Sales);

/// <summary>One pick of the crafting best lists: a craft result with its sales rates in the city and the Black Market.</summary>
public sealed record CraftPick(CraftResult Result, SalesRate CitySales, SalesRate BlackMarketSales)
{
    /// <summary>The sales rate of the market the item is sold at.</summary>
    public SalesRate SalesWhereSold =>
        Result.SoldAt == CraftSaleSite.City ? CitySales : BlackMarketSales;

    /// <summary>What the pick yields over a day of its sales: the profit per item sold and how often it sells.</summary>
    public double ProfitPerDay => Result.ProfitPerItem * SalesWhereSold.PerDay;
}
